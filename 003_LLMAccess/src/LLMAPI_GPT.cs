/*
 * Defines chat clients for a chat-completions style endpoint and the manager that runs one
 * exchange with it. GPT builds the request: it converts each tool schema from the shared
 * name/description/input_schema form into function entries, then adds service tier, reasoning
 * effort and metadata. ExecuteSendMessage hands the message to a new GPTResponseManager. Its
 * SendMessagePayload posts to the completion path, stores the usage block on the owning GPT and
 * narrows the reply to the first choice's message. CreateResponse turns that message into text or
 * tool-call details, and CreateFunctionReply turns executed calls into tool-role messages.
 * Subclasses only change model, tier, reasoning levels, base URL or payload shape.
 */
using BelroMex.Network;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LLMAccess {
    /// <summary>
    /// Lowers the normal reasoning level to minimal; the high level keeps the inherited value.
    /// </summary>
    public class GPTNano : GPT {
        public GPTNano()
            : base() {
            Model = "gpt-5-nano-2025-08-07";
            ThinkingModeNormal = "minimal";
        }
    }
    /// <summary>
    /// Uses the flex tier and raises both reasoning levels, so EnableThinking picks xhigh and the
    /// normal level is high.
    /// </summary>
    public class GPTUltra : GPT {
        public GPTUltra()
            : base() {
            Model = "gpt-5.2";
            UseFlexTier = true;
            ThinkingModeHigh = "xhigh";     //only supported on gpt-5.1-codex-max and gpt-5.2
            ThinkingModeNormal = "high";
        }
    }
    /// <summary>
    /// Also exposes the last reply's usage block through IUsageDataExtrable, filled in by
    /// GPTResponseManager after each request.
    /// </summary>
    public class GPT : API.ChatAPIBase, API.IUsageDataExtrable {
        //WARN: Usually you should never embed API keys in application code. We do this here, though, because this app is for personal use only
        //      and is not being shared.  Never do this elsewhere.  
        const string STANDARD_KEY = "<OPENAI_STANDARD_API_KEY>";
        const string FLEX_KEY = "<OPENAI_FLEX_API_KEY>";
        /// <summary>
        /// The Authorization header is always built from this constant, both in the constructor and
        /// in APIKeyChanged.
        /// </summary>
        const string ACTIVE_KEY = STANDARD_KEY; //these keys can be managed together:  https://platform.openai.com/settings/organization/api-keys

        /// <summary>
        /// When true, requests ask for the "flex" service tier instead of "default".
        /// </summary>
        public bool UseFlexTier { get; set; } = false;

        protected string ThinkingModeNormal { get; set; } = "medium";      //gpt-5 claims to support "medium" but says not supported (claims "Invalid value: 'medium'. Supported values are: 'none', 'minimal', 'low', 'high', and 'xhigh'.", claims "none" is the new medium value. 
        protected string ThinkingModeHigh { get; set; } = "high";      //gpt-5 claims to support "medium" but says not supported (claims "Invalid value: 'medium'. Supported values are: 'none', 'minimal', 'low', 'high', and 'xhigh'.", claims "none" is the new medium value. 

        /// <summary>
        /// Overwritten after every request whose reply has a usage field; it holds a deep copy, so
        /// later changes to the reply do not reach it.
        /// </summary>
        public JsonObject? LastUsageData { get; set; } = null;

        public GPT() {
            Headers.Add("Authorization", "Bearer " + ACTIVE_KEY);
            Headers.Add("content-type", "application/json");

            Model = "gpt-5.1";
            CacheToolsByDefault = false;
            CacheMessages = false;
        }
        /// <summary>
        /// The key argument is not used; the header is reset to ACTIVE_KEY.
        /// </summary>
        protected override void APIKeyChanged(string key) {
            Headers["Authorization"] = "Bearer " + ACTIVE_KEY;
        }

        /// <summary>
        /// Maps {name, description, input_schema} to {type: "function", function: {name,
        /// description, parameters}}. input_schema is deep-cloned because a JsonNode can belong to
        /// only one parent, so attaching the original would throw.
        /// </summary>
        private JsonObject FromOrignalTool(JsonObject tool) {
            JsonObject ret = new();
            ret.Add("type", "function");

            JsonObject func = new JsonObject();
            ret.Add("function", func);
            func.Add("name", (string)tool["name"]);
            func.Add("description", (string)tool["description"]);
            func.Add("parameters", ((JsonObject)tool["input_schema"]).DeepClone());

            return ret;
        }
        protected override JsonObject CreatePayload() {
            JsonObject ret = base.CreatePayload();
            JsonArray orignalTools = Tools.GetSchema();
            JsonArray newTools = new();
            foreach (JsonObject tool in orignalTools)
                newTools.Add(FromOrignalTool(tool));

            if (Tools.Count > 0) ret.Add("tools", newTools);
            ret.Add("service_tier", UseFlexTier ? "flex" : "default");

            // DisableAllReasoning wins over EnableThinking and forces "none". Otherwise
            // EnableThinking picks the high level, for example "xhigh" on GPTUltra, and its
            // absence picks the normal level.
            if (DisableAllReasoning)
                ret.Add("reasoning_effort", "none");
            else
                ret.Add("reasoning_effort", EnableThinking ? ThinkingModeHigh : ThinkingModeNormal); // "none, low, medium, high"

            // An empty metadata object is still sent when UserID is blank.
            JsonObject? metadata = new();
            if (!string.IsNullOrWhiteSpace(UserID))
                metadata.Add("user_id", UserID);
            ret.Add("metadata", metadata);

            return ret;
        }
        protected override string? ExecuteSendMessage(API.MessageInfo mi) {
            // A new manager is made for each message, so response details never carry over between
            // calls.
            GPTResponseManager responseManager = new GPTResponseManager(this, Logger);
            return responseManager.SendMessage(mi);
        }


        protected override string GetBaseAPIUrl() {
            return ServiceUrl("https://api.openai.com/");
        }

        /// <summary>
        /// Images are sent as an image_url part whose url is the attachment's encoded statement.
        /// </summary>
        protected override JsonObject DoConvertAttachmentToJson(API.Attachment attachment) {
            JsonObject img_container = new JsonObject();
            img_container.Add("type", "image_url");

            JsonObject imageUrl = new JsonObject();
            img_container.Add("image_url", imageUrl);
            imageUrl.Add("url", attachment.GetEncodedStatement());

            return img_container;
        }

        /// <summary>
        /// Relative to GetBaseAPIUrl; SendMessagePayload joins the two through MethodToUrl.
        /// </summary>
        public virtual string GetCompletionPath() {
            return "v1/chat/completions";
        }

        public JsonObject? GetUsageData() {
            return LastUsageData;
        }
    }


    public class GPTResponseManager : API.LLMResponseDetailCollectionBase<API.LLMResponseDetailBase> {
        public GPTResponseManager(API.ChatAPIBase chat, ILogger? logger = null)
            : base(chat, logger) {
        }
        /// <summary>
        /// Emits one tool-role message per executed call, tied to the call by tool_call_id. When
        /// the call failed, the error's message replaces the result as content.
        /// </summary>
        protected override IEnumerable<JsonNode> CreateFunctionReply() {
            foreach (var result in this) {
                if (result.IsToolResponse) {
                    JsonObject singleResultEntry = new JsonObject();
                    singleResultEntry.Add("role", "tool");

                    singleResultEntry.Add("tool_call_id", result.Id);

                    if (result.ResultError != null)
                        singleResultEntry.Add("content", result.ResultError.Message);
                    else
                        singleResultEntry.Add("content", result.Result);

                    yield return singleResultEntry;
                }
            }
        }
        protected override IEnumerable<API.LLMResponseDetailBase> CreateResponse(ResponseJson response) {
            if (response.JPayload.ContainsKey("tool_calls")) {

                // One detail per call. Arguments arrive as a JSON string and are parsed into an
                // object before being stored.
                foreach (JsonObject call in (JsonArray)response.JPayload["tool_calls"]) {
                    API.LLMResponseDetailBase ret = new API.LLMResponseDetailBase();
                    ret.Id = (string)call["id"]; //needed in the reply
                    ret.IsToolResponse = true;

                    JsonObject func = (JsonObject)call["function"];
                    ret.FunctionName = (string)func["name"];
                    ret.SetFunctionArgs((JsonObject)JsonObject.Parse((string)func["arguments"]));

                    ret.Text = "Using function " + ret.FunctionName + " ";
                    for (int i = 0; i < ret.FunctionArgs.Count; i++) {
                        ret.Text += ret.FunctionArgs[i].GetPropertyName() + "=" + ret.FunctionArgs[i].ToString() + ",  ";
                    }
                    // Drops the trailing ",  " separator: args a=1 and b=2 give "Using function f
                    // a=1,  b=2".
                    if (ret.FunctionArgs.Count > 0)
                        ret.Text = ret.Text.Substring(0, ret.Text.Length - 3);
                    yield return ret;
                }
            } else {
                // A reply without tool_calls becomes one text detail, and null content becomes an
                // empty string.
                API.LLMResponseDetailBase ret = new API.LLMResponseDetailBase();
                ret.IsToolResponse = false;  //tells this is not a function call
                ret.Text = (string)response.JPayload["content"] ?? "";
                yield return ret;
            }
        }
        protected override ResponseJson? SendMessagePayload(JsonObject payload) {
            WebClient client = Chat.CreateWebClient();
            var response = client.RequestJson(Chat.MethodToUrl(((GPT)Chat).GetCompletionPath()), payload);

            if (response.Error != null) {
                // An error is reported through OnInternalError and, as in ClaudeResponseMgr, comes
                // back as an assistant message whose content is the error text.
                Chat.OnInternalError?.Invoke(response.ErrorText);
                response.JPayload = new JsonObject { { "role", "assistant" }, { "content", response.Error.ToString() } };
                return response;
            }
            // Usage has to be read here, because the replacement below drops every top-level field
            // of the reply.
            if (Chat is GPT && response.JPayload.ContainsKey("usage")) {
                ((GPT)Chat).LastUsageData = (response.JPayload["usage"] as JsonObject)?.DeepClone()?.AsObject();
            }
            // Only the first choice is kept; CreateResponse reads tool_calls and content from this
            // message object.
            response.JPayload = (JsonObject)response.JPayload["choices"][0]["message"].DeepClone();

            return response;
        }
    }

    //interesting, for the GPT API, the total payload is twice as much as qwen3-235b and claude.
    //because everything is "string' vs. structured (lots of :name, :description, etc.)
    public class GptOssAPI : GPT {
        public GptOssAPI() {
            Model = "gpt-oss:20b";
        }
        /// <summary>
        /// Points the same client at a local server on port 11434 that accepts the chat-completions
        /// format.
        /// </summary>
        protected override string GetBaseAPIUrl() {
            return ServiceUrl("http://localhost:11434/");
        }
        public override string GetCompletionPath() {
            return "v1/chat/completions";
        }
        protected override JsonObject CreatePayload() {
            JsonObject ret = base.CreatePayload();

            //stupid oai vs. open source compatibility:
            //this gets us down to:         "messages":[{"role":"system","content":"What is the cost of giving you an input prompt of this size? Let's find out."},{"role":"user","content":"how much does this cost? its rather large I have to say.\nCreate a summary of how this situation evolved.\r\n"}],"CHecking many of this's tools\r\n"}
            JsonArray messages = (JsonArray)ret["messages"];
            if (messages is null) {
                messages = new JsonArray();
            }
            // Array-form content is flattened to the text of its first element (the message text) and any
            // further elements are dropped; string content is left as it is.
            foreach (JsonObject message in messages) {
                JsonArray? contentParts = message?["content"] as JsonArray;
                if (contentParts is not null) {
                    message.Remove("content");
                    message.Add("content", contentParts[0]["text"]!.ToString());
                }
            }

            //now:
            //{
            //    "model": "phi4:latest",
            //    "messages": [{"role": "user", "content": "Please continue this story"}],
            //    "max_tokens": 100,
            //    "options": {
            //        "num_ctx": 1000
            //    }
            //}            
            JsonObject opts = new JsonObject();
            // Adds an options object carrying num_ctx, a field the base payload never sets.
            ret.Add("options", opts);
            opts.Add("num_ctx", 128000);


            return ret;
        }
    }

    /// <summary>
    /// Same model, tier and reasoning levels as GPTUltra, but built on GPTResponseAPI instead of
    /// GPT.
    /// </summary>
    public class GPTUltra2 : GPTResponseAPI {
        public GPTUltra2() : base() {
            Model = "gpt-5.2";
            UseFlexTier = true;
            ThinkingModeHigh = "xhigh";     //only supported on gpt-5.1-codex-max and gpt-5.2
            ThinkingModeNormal = "high";
        }
    }

    /// <summary>
    /// Codex model on GPTResponseAPI, with the flex tier and the same raised reasoning levels as
    /// GPTUltra2.
    /// </summary>
    public class GPTCodex52 : GPTResponseAPI {
        public GPTCodex52() : base() {
            Model = "gpt-5.2-codex";
            ThinkingModeHigh = "xhigh";     //only supported on gpt-5.1-codex-max and gpt-5.2
            ThinkingModeNormal = "high";
            UseFlexTier = true;
        }
    }
}
