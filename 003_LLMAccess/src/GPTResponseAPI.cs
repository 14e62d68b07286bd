/*
 * The OpenAI Responses API client (v1/responses); GPTUltra2 and GPTCodex52 derive from it.
 * CreatePayload reshapes GPT's chat-completions payload: the messages become input items (a
 * stored reply gives back its output items as they came), the function tools become flat, and
 * reasoning_effort becomes reasoning.effort. GPTResponseAPIManager reads the reply's output items:
 * message items give text, function_call items give tool calls, whose results go back as
 * function_call_output items tied to the call_id.
 */
using BelroMex.Network;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Net;
using System.Text.Json.Nodes;

namespace LLMAccess {
    public class GPTResponseAPI : GPT {
        public GPTResponseAPI()
            : base() {
        }

        public override string GetCompletionPath() {
            return "v1/responses";
        }

        /// <summary>
        /// The Responses API names the text part of an input message input_text.
        /// </summary>
        public override JsonObject CreateMessage(string role, string message, API.AttachmentCollection attachements) {
            JsonObject ret = base.CreateMessage(role, message, attachements);
            ret["content"]![0]!["type"] = "input_text";
            return ret;
        }

        protected override JsonObject DoConvertAttachmentToJson(API.Attachment attachment) {
            JsonObject img = new JsonObject();
            img.Add("type", "input_image");
            img.Add("image_url", attachment.GetEncodedStatement());
            return img;
        }

        protected override JsonObject CreatePayload() {
            JsonObject ret = base.CreatePayload();

            // A stored reply ({"output": [...]}) gives back its items, reasoning items included,
            // as the service wants them ahead of a function_call_output; other entries are items.
            JsonArray input = new JsonArray();
            foreach (JsonNode? message in (JsonArray)ret["messages"]!) {
                if (message?["output"] is JsonArray output) {
                    foreach (JsonNode? item in output)
                        input.Add(item?.DeepClone());
                } else
                    input.Add(message?.DeepClone());
            }
            ret.Remove("messages");
            ret.Add("input", input);

            // {type, function: {name, description, parameters}} becomes {type, name, description, parameters}.
            if (ret["tools"] is JsonArray tools) {
                JsonArray flatTools = new JsonArray();
                foreach (JsonNode? tool in tools) {
                    JsonObject func = (JsonObject)tool!["function"]!.DeepClone();
                    func.Add("type", "function");
                    flatTools.Add(func);
                }
                ret["tools"] = flatTools;
            }

            JsonObject reasoning = new JsonObject();
            reasoning.Add("effort", ret["reasoning_effort"]!.DeepClone());
            ret.Remove("reasoning_effort");
            ret.Add("reasoning", reasoning);

            return ret;
        }

        protected override string? ExecuteSendMessage(API.MessageInfo mi) {
            GPTResponseAPIManager responseManager = new GPTResponseAPIManager(this, Logger);
            return responseManager.SendMessage(mi);
        }
    }

    public class GPTResponseAPIManager : API.LLMResponseDetailCollectionBase<API.LLMResponseDetailBase> {
        public GPTResponseAPIManager(API.ChatAPIBase chat, ILogger? logger = null)
            : base(chat, logger) {
        }

        /// <summary>
        /// One function_call_output item per executed call; a failed call sends its error's
        /// message as the output.
        /// </summary>
        protected override IEnumerable<JsonNode> CreateFunctionReply() {
            foreach (var result in this) {
                if (result.IsToolResponse) {
                    JsonObject output = new JsonObject();
                    output.Add("type", "function_call_output");
                    output.Add("call_id", result.Id);
                    output.Add("output", result.ResultError != null ? result.ResultError.Message : result.Result);
                    yield return output;
                }
            }
        }

        protected override IEnumerable<API.LLMResponseDetailBase> CreateResponse(ResponseJson response) {
            foreach (JsonNode? item in (JsonArray)response.JPayload["output"]!) {
                string type = (string?)item?["type"] ?? "";
                if (type == "function_call") {
                    API.LLMResponseDetailBase call = new API.LLMResponseDetailBase();
                    call.IsToolResponse = true;
                    call.Id = (string?)item!["call_id"] ?? "";
                    call.FunctionName = (string?)item["name"] ?? "";
                    call.Type = type;
                    call.SetFunctionArgs((JsonObject?)JsonNode.Parse((string?)item["arguments"] ?? "{}"));
                    call.Text = "Using function " + call.FunctionName + " " + call.FunctionArgs.ToJsonString();
                    yield return call;
                } else if (type == "message") {
                    foreach (JsonNode? part in (JsonArray?)item!["content"] ?? new JsonArray()) {
                        if ((string?)part?["type"] == "output_text") {
                            API.LLMResponseDetailBase text = new API.LLMResponseDetailBase();
                            text.Text = (string?)part["text"] ?? "";
                            yield return text;
                        }
                    }
                }
            }
        }

        protected override ResponseJson SendMessagePayload(JsonObject payload) {
            WebClient client = Chat.CreateWebClient();
            var response = client.RequestJson(Chat.MethodToUrl(((GPT)Chat).GetCompletionPath()), payload);

            if (response.Error != null) {
                // An error comes back as its text, as in ClaudeResponseMgr, with no output items.
                Chat.OnInternalError?.Invoke(response.ErrorText);
                response.JPayload = new JsonObject { { "output", new JsonArray() }, { "content", response.Error.ToString() } };
                return response;
            }

            if (response.JPayload["usage"] is JsonObject usage)
                ((GPT)Chat).LastUsageData = usage.DeepClone().AsObject();

            // Only the output items are kept; they go into History as they came.
            JsonObject reply = new JsonObject();
            reply.Add("output", response.JPayload["output"]!.DeepClone());
            response.JPayload = reply;

            return response;
        }
    }
}
