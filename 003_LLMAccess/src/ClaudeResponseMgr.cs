/*
 * Sends a conversation payload to the messages endpoint, either streamed or as one request, and
 * reshapes the reply into an assistant message. That message's content holds either the reply's
 * content blocks or the error text. CreateResponse then splits those blocks into response details,
 * and marks tool_use blocks as tool calls with their id, name and arguments. CreateFunctionReply
 * walks the collected details and turns each tool call's result into a tool_result block.
 * AppendFunctionReplyStructure wraps those blocks in a single user message appended to the message
 * list, while the base collection decides when each override runs.
 */
using Microsoft.Extensions.Logging;

using BelroMex.Json;
using BelroMex.Network;

using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json.Nodes;


namespace LLMAccess
{

   public class ClaudeResponseMgr : API.LLMResponseDetailCollectionBase<API.LLMResponseDetailBase>
   {
      public ClaudeResponseMgr(API.ChatAPIBase chat, ILogger logger)
         : base(chat, logger)
      {
      }


      /// <summary>
      /// Receives the rate-limit headers of each reply to the prompt being sent.
      /// </summary>
      internal ClaudeRateRequest? RateRequest { get; set; }

      /// <summary>
      /// The cast requires the chat object's CreateWebClient to return a WebClientEx, since chunked
      /// reading and RequestJson are called on it.
      /// </summary>
      protected override ResponseJson SendMessagePayload(JsonObject payload)
      {
         WPFExtensionLibrary.General.WebClientEx client = (WPFExtensionLibrary.General.WebClientEx)Chat.CreateWebClient();

         ResponseJson resp = null;

         if (Chat.StreamResponse)
         {
            // Each streamed chunk goes to the builder, which assembles them into one JSON payload;
            // when that payload has a "message" member, only that member becomes the response
            // body.
            ClaudeChunkBuilder claudeChunkBuilder = new ClaudeChunkBuilder();
            foreach (string next in client.ReadChunkedData(Chat.MethodToUrl("v1/messages"), payload, 5, 10000))
               claudeChunkBuilder.Add(next);
            JsonObject raw = claudeChunkBuilder.CreatePayload();
            if (raw["message"] != null)
               resp = new ResponseJson((int)HttpStatusCode.OK, "ok", raw["message"].ToString(), client.ResponseHeaders, null);
            else
               resp = new ResponseJson((int)HttpStatusCode.OK, "ok", raw.ToString(), client.ResponseHeaders, null);
         }
         else
         {
            resp = client.RequestJson(Chat.MethodToUrl("v1/messages"), payload, 5, 5000);
         }

         if (resp != null && resp.Payload.StartsWith("event:"))
         {
            Console.WriteLine("Got here");
         }

         // The reply is rebuilt as an assistant message. On error, or for a reply without
         // content, its content is the error text (or the reply's text) and OnInternalError is
         // raised. Otherwise it is a deep copy of the reply's "content" array, because a node
         // that already has a parent cannot be added to another.
         if (resp?.ResponseHeaders != null)
            RateRequest?.Add(resp.ResponseHeaders);

         JsonObject respPayload = new JsonObject();
         respPayload.Add("role", "assistant");

         if (resp?.Error != null || resp?.JPayload["content"] == null)
         {
            Chat.OnInternalError?.Invoke(resp.Error != null ? resp.ErrorText : resp.Payload);
            respPayload.Add("content", resp.Error?.ToString() ?? resp.Payload);
         }
         else
         {
            respPayload.Add("content", resp.JPayload["content"].DeepClone());
         }

         resp.JPayload = respPayload;

         return resp;
      }

      protected override void AppendFunctionReplyStructure(JsonArray messages, IEnumerable<JsonNode> functionResults)
      {
         // All tool results go into one user message, with the base class filling that message's
         // content array rather than the top-level message list.
         JsonObject user = new JsonObject();
         messages.Add(user);
         user.Add("role", "user");
         JsonArray content = new JsonArray();
         user.Add("content", content);
         base.AppendFunctionReplyStructure(content, functionResults);
      }

      protected override IEnumerable<API.LLMResponseDetailBase> CreateResponse(ResponseJson response)
      {
         JsonObject rawContents = (JsonObject?)JsonNode.Parse(response.Payload) ?? API.LLMResponseDetailBase.Empty;
         JsonArray? contents = (JsonArray?)rawContents["content"];

         if (contents != null)
         {
            foreach (JsonObject? content in contents)
            {
               if (content == null)
                  continue;

               API.LLMResponseDetailBase ret = new API.LLMResponseDetailBase();
               // Block types are lower-cased and default to "text" for the text and thinking
               // checks; a block of any other type, apart from tool_use, yields a detail with no
               // text set.
               string contentType = ((string?)content["type"] ?? "text").ToLower();

               if (contentType == "text")
                  ret.Text = (string?)content["text"] ?? "";
               else if (contentType == "thinking")
                  ret.ThinkingText = (string?)content["thinking"];

               // This check compares the raw type without lower-casing, so only an exact
               // "tool_use" is treated as a tool call.
               if ((string?)content["type"] == "tool_use")
               {

                  ret.IsToolResponse = true;
                  ret.Id = (string?)content["id"] ?? "";
                  ret.FunctionName = (string?)content["name"] ?? string.Empty;
                  ret.SetFunctionArgs((JsonObject?)content["input"]);
                  ret.Type = (string?)content["type"] ?? "";
                  ret.RawContent = (JsonObject?)content.DeepClone();
               }
               yield return ret;
            }
         }
      }

      protected override IEnumerable<JsonNode> CreateFunctionReply()
      {
         using (IEnumerator<API.LLMResponseDetailBase> e = GetEnumerator())
         {
            while (e.MoveNext())
            {
               API.LLMResponseDetailBase rdb = e.Current;
               if (rdb.IsToolResponse)
               {
                  JsonObject ret = new JsonObject();
                  ret.Add("type", "tool_result");
                  ret.Add("tool_use_id", rdb.Id);
                  // With attachments the content becomes an array: the result text first, then one
                  // base64 image block per attachment, using its DataClass as the media type.
                  // Without attachments the content is just the result string.
                  if(rdb.Attachments.Count > 0)
                  {
                     JsonArray contentArray = new JsonArray();
                     ret.Add("content", contentArray);
                     {
                        JsonObject textContent= new JsonObject();
                        textContent.Add("type", "text");
                        textContent.Add("text", rdb.Result);
                        contentArray.Add(textContent);
                     }

                     foreach (var att in rdb.Attachments)
                     {
                        JsonObject fileContent = new JsonObject();
                        fileContent.Add("type", "image");
                        JsonObject imageContent= new JsonObject();
                        fileContent.Add("source", imageContent);
                        imageContent.Add("type", "base64");
                        imageContent.Add("media_type", att.DataClass);
                        imageContent.Add("data", Convert.ToBase64String(att.Data));
                        contentArray.Add(fileContent);
                     }  
                  }
                  else
                  {
                     ret.Add("content", rdb.Result);
                  }
                  yield return ret;
               }
            }
         }
      }


   }
}
