/*
 * Runs a chat turn against a generateContent endpoint. The user message and its attachments are
 * added to History, and a payload is built from standing instructions, generation settings, the
 * full history and the tool declarations. Streamed replies arrive as "data: " lines whose segments
 * are merged into one reply object. Each reply's content goes through ProcessResponseGemini; tool
 * requests add the model turn and the tool replies to History and the loop sends again until the
 * processor signals Return, or until a reply holds no candidate content. AnnouncePayloadEx
 * announces each step and briefly exposes its text to GetIntrastepResponse.
 */
using BelroMex.Json;
using BelroMex.Network;

using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json.Nodes;

using WPFExtensionLibrary.General;


namespace LLMAccess
{
   public class GeminiAPI : API.ChatAPIBase
   {
      /// <summary>
      /// Replaced through APIKeyChanged; CreateWebClient sends it in the x-goog-api-key header.
      /// </summary>
      string mApiKey = "YOUR_GEMINI_API_KEY";

      /// <summary>
      /// Holds the text of the step being announced; only AnnouncePayloadEx sets and clears it.
      /// </summary>
      string mExtractedText = "";
      public GeminiAPI()
      {
         Model = "gemini-2.5-pro";
      }


      protected override void APIKeyChanged(string key)
      {
         mApiKey = key;
      }

      public override WebClient CreateWebClient()
      {
         WebClientEx ret = new WebClientEx();
         ret.Headers.Add("content-type", "application/json");
         ret.Headers.Add("x-goog-api-key", mApiKey);
         ret.Timeout = 1800000;

         return ret;
      }

      public override JsonObject CreateMessage(string role, string message)
      {
         JsonObject ret = new JsonObject();
         ret.Add("role", role);
         JsonArray parts = new JsonArray();
         ret.Add("parts", parts);
         JsonObject part = new JsonObject();
         part.Add("text", message);
         parts.Add(part);

         return ret;
      }



      /// <summary>
      /// Attachments are appended as inline_data parts after the text part in the message's parts
      /// array, each base64 encoded with its DataClass as the MIME type.
      /// </summary>
      private JsonObject CreateMessage(string role, string message, API.AttachmentCollection attachments)
      {
         JsonObject ret = CreateMessage(role, message);
         if (attachments.Count > 0)
         {
            JsonArray parts = (JsonArray?)ret["parts"] ?? new JsonArray();

            foreach (API.Attachment att in attachments)
            {
               JsonObject obj = new JsonObject();
               parts.Add(obj);
               obj.Add("inline_data", new JsonObject()
               {
                  {"mime_type", att.DataClass},
                  {"data", Convert.ToBase64String(att.Data)}
               });

            }
         }

         return ret;
      }

      /// <summary>
      /// Builds a single tools entry that holds all function declarations. Each schema's
      /// input_schema is renamed to parameters, and the entry is deep-copied before adding because
      /// a node that still has a parent cannot be added to another.
      /// </summary>
      private JsonArray CreateToolsNode()
      {
         JsonArray arr = new JsonArray();
         JsonObject arrObj = new JsonObject();
         JsonArray funcArr = new JsonArray();
         arrObj.Add("function_declarations", funcArr);
         arr.Add(arrObj);

         foreach (JsonObject? toolObj in Tools.GetSchema())
         {
            if (toolObj != null)
            {
               JsonObject? schemaObj = (JsonObject?)toolObj["input_schema"]?.DeepClone();
               if (schemaObj != null)
               {
                  toolObj.Remove("input_schema");
                  toolObj.Add("parameters", schemaObj);
               }
               funcArr.Add(toolObj.DeepClone());
            }
         }
         return arr;
      }





      protected override JsonObject CreatePayload()
      {
         JsonObject ret = new JsonObject();
         JsonArray contents = new JsonArray();
         JsonArray instructionParts = new JsonArray();
         JsonObject si = new JsonObject();
         si.Add("parts", instructionParts);
         JsonObject instructionText = new JsonObject();
         // When a handler is set, dynamic content is appended to the standing instructions on a
         // new line, and it is fetched again every time a payload is built.
         string systxt = StandingInstructions;
         if (DynamicContentHandler != null)
            systxt += "\r\n" + DynamicContentHandler();
         instructionText.Add("text", systxt);
         instructionParts.Add(instructionText);
         ret.Add("system_instruction", si);
         ret.Add("generationConfig", CreateConfigEntry());

         ret.Add("contents", contents);
         // History entries are deep-copied so the payload owns its own nodes and the stored
         // entries stay attached to History.
         foreach (API.LLMEntry entry in History)
         {
            contents.Add(entry.Content.DeepClone());
         }

         ret.Add("tools", CreateToolsNode());
         return ret;
      }

      JsonObject CreateConfigEntry()
      {
         JsonObject ret = new JsonObject();
         ret.Add("maxOutputTokens", 65536);
         JsonObject thinkingConfig = new JsonObject();
         ret.Add("thinkingConfig", thinkingConfig);
         thinkingConfig.Add("thinkingBudget", -1);
         return ret;
      }

      protected override string GetIntrastepResponse(API.LLMEntry entry)
      {
         return mExtractedText;
      }

      private string GetResponseNonStream(JsonObject payload)
      {
         WebClient client = CreateWebClient();
         // On an exception the error is reported through OnInternalError, and whatever Result
         // holds is still returned for parsing.
         var result = client.Execute(w => w.UploadString(GetBaseAPIUrl(), payload.ToString()));

         if (result.Exception != null)
            OnInternalError?.Invoke("An internal error occcured: " + result.Exception.Message + ": " + result.Result);

         return result.Result;
      }

      /// <summary>
      /// Merges one earlier segment into the accumulated reply: text parts are joined into the
      /// reply's first text part, and non-text parts such as function calls are copied in as they
      /// are. Text is prepended because segments are merged from last to first; with segments A, B
      /// and C the reply starts as C, becomes B+C, then A+B+C.
      /// </summary>
      private void MergeSegment(JsonObject source, JsonObject segment)
      {
         JsonArray srcParts = (JsonArray?)source["candidates"]?[0]?["content"]?["parts"] ?? new JsonArray();
         JsonObject? srcPartText = null;

         foreach (JsonObject? obj in srcParts)
         {
            if (obj?.ContainsKey("text") ?? false)
            {
               srcPartText= obj;
               break;
            }
         }
         JsonArray? segParts = (JsonArray?)segment["candidates"]?[0]?["content"]?["parts"];
         if (segParts != null)
         {
            foreach (JsonObject? part in segParts)
            {
               if (part != null)
               {
                  if (part.ContainsKey("text"))
                  {
                     if (srcPartText == null)
                     {
                        srcPartText = new JsonObject();
                        srcParts.Add(srcPartText);
                        srcPartText.Add("text", "");
                     }
                     srcPartText["text"] = (string?)part["text"] + (string?)srcPartText["text"];
                  }
                  else
                     srcParts.Add(part.DeepClone());
               }
            }
         }
      }

      private string GetResponseStream(JsonObject payload)
      {
         WebClientEx client = (WebClientEx)CreateWebClient();
         List<JsonObject> segments = new List<JsonObject>();
         foreach (string line in client.ReadChunkedData(GetBaseAPIUrl(), payload, 5, 10000))
         {
            // Only "data: " lines are parsed as JSON; every line is echoed to the console.
            if (line.StartsWith("data: "))
            {
               string payloadData = line.Trim().Substring("data: ".Length);

               segments.Add((JsonObject)JsonNode.Parse(payloadData)!);
            }
            Console.WriteLine(line);
         }

         // The last segment serves as the base, so its fields outside the parts, such as
         // usageMetadata, are the ones kept; at least one data line must have arrived.
         JsonObject response = (JsonObject)segments[segments.Count - 1].DeepClone();
         for (int i = segments.Count - 2; i >= 0; i--)
         {
            MergeSegment(response, segments[i]);
         }
         return response.ToString();
      }

      protected override string ExecuteSendMessage(API.MessageInfo mi)
      {
         // Instructions are appended to the message text with no separator, and the user turn
         // enters History before the first payload is built.
         JsonObject msgNode = CreateMessage("user", mi.Message + mi.Instructions, mi.Attachments);
         History.Add("user", msgNode);
         JsonObject? payload = CreatePayload();
         String result = "";

         AnnouncePayloadEx("user", mi.Message + mi.Instructions, payload);


         while(true)
         {
            Console.WriteLine("Sending message...");

            if (StreamResponse)
               result = GetResponseStream(payload);
            else
               result = GetResponseNonStream(payload);

            Console.WriteLine(result);

            // When the reply has no parseable root or no candidate content (an error object, or a
            // blocked or empty candidate), the loop ends and the reply is returned as it came.
            JsonObject? jsonRoot = (JsonObject?)JsonNode.Parse(result);
            JsonObject? usageMetadataNode = null;

            if (jsonRoot != null)
            {
               if (jsonRoot.ContainsKey("usageMetadata"))
               {
                  usageMetadataNode = (JsonObject?)jsonRoot["usageMetadata"];
               }

               JsonObject? contentNode = jsonRoot["candidates"]?[0]?["content"] as JsonObject;
               if (contentNode != null)
               {
                  ProcessResponseGemini rspProcessor = new ProcessResponseGemini(this, contentNode, Tools);
                  result = rspProcessor.Text;

                  // The model turn is stored in History whether or not it asks for tools, so the
                  // next payload carries it ahead of the tool replies.
                  History.Add("model", rspProcessor.HistoryPayload);

                  if (rspProcessor.Action == API.ResponseAction.Return)
                  {
                     AnnouncePayloadEx("ai", result, rspProcessor.HistoryPayload, usageMetadataNode);
                     break;
                  }

                  AnnouncePayloadEx("FuncReq", result, rspProcessor.HistoryPayload, usageMetadataNode);
                  AnnouncePayloadEx("FuncResp", "", rspProcessor.ReplyPayload);
                  Console.WriteLine($"reply payload is {rspProcessor.ReplyPayload}");
                  // Tool replies go back as a user turn, and the payload is rebuilt so that it
                  // contains both new History entries.
                  History.Add("user", rspProcessor.ReplyPayload);

                  payload = CreatePayload();
                  continue;
               }
            }
            OnInternalError?.Invoke("The reply holds no candidate content: " + result);
            break;
         }
         // After a Return, the result is the processor's text for the final step.
         return result;
      }

      /// <summary>
      /// The finally block clears mExtractedText even if an announcement handler throws, and
      /// user-role announcements leave it empty.
      /// </summary>
      private void AnnouncePayloadEx(string role, string text, JsonObject payload, JsonObject? usageData = null)
      {
         try
         {
            if (role != "user")
               mExtractedText = text;
            API.AnnouncePayloadArgs args = new API.AnnouncePayloadArgs()
            {
               Source = role,
               Message = text,
               OverrideDefaultContent = text,
               OverrideDefaultContentDisplay = true,
               Payload = payload,
               UsageData = usageData
            };
            AnnouncePayload(args);
         }
         finally
         {
            mExtractedText = "";
         }
      }



      /// <summary>
      /// The streaming URL asks for server-sent events, which GetResponseStream parses by their
      /// "data: " prefix.
      /// </summary>
      protected override string GetBaseAPIUrl()
      {
         if (StreamResponse)
            return ServiceUrl($"https://generativelanguage.googleapis.com/v1beta/models/{Model}:streamGenerateContent?alt=sse");
         else
            return ServiceUrl($"https://generativelanguage.googleapis.com/v1beta/models/{Model}:generateContent");
      }

   }
}
