/*
 * Shared base for chat service clients. It holds the conversation settings, history, tools,
 * headers and key, and builds the JSON pieces that subclasses send. SendMessage sets the per-call
 * instructions, hands over to the subclass's ExecuteSendMessage, and always clears them
 * afterwards. Failures there are reported through PayloadExchange as "system_error" and returned
 * as text instead of being thrown. Virtual hooks let subclasses change message, attachment and
 * history handling.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text.Json.Nodes;
using System.Web;

using Microsoft.Extensions.Logging;

using BelroMex.Network;
using WPFExtensionLibrary.General;
using static System.Net.Mime.MediaTypeNames;

namespace LLMAccess.API
{
    /// <summary>
    /// Subclasses supply the base URL, the send logic and the reaction to a new API key.
    /// </summary>
    public abstract class ChatAPIBase
    {
        public NameValueCollection Headers { get; private set; } = new NameValueCollection();
        public string UserID { get; set; } = "";
        public AIResourceCollection Resources { get;  private set; } = new AIResourceCollection();
        protected ILogger? Logger { get; set; } = null;

        public Func<string>? DynamicContentHandler { get; set; } = null;
        public Action<string>? OnInternalError { get; set; } = null;
        public bool UserEmergencyInteruptRequest {  get; set; } = false;
        public string StandingInstructions { get; set; } = "";

        protected string AdditionalInstructions { get; set; } = "";
        public HistoryCollection History { get; private set; } = new HistoryCollection();
        public ToolCollection Tools { get; private set; } = new ToolCollection();
        public bool StreamResponse { get; set; } = false;
        public int MaxTokens { get; set; } = 1024;
        public string Model { get; set; } = "";
        public Action<PayloadExchangeEventArgs>? PayloadExchange { get; set; } = null;
        public Action<string>? AnnounceProgressHandler { get; set; } = null;
        public bool EnableThinking { get; set; } = false;
        public int ThinkingTokenBudget { get; set; } = 16000;
        public bool DisableAllReasoning { get; set; } = false;
        public bool CacheMessages { get; set; } = true;

        public bool AllowsTokenCount { get; protected set; } = false;

        public ChatAPIBase()
        {
        }

        /// <summary>
        /// The logger category is always ClaudeAPI, whatever the subclass.
        /// </summary>
        public void ApplyLogging(ILoggerFactory factory)
        {
            Logger = factory.CreateLogger<ClaudeAPI>();
        }

        public ChatAPIBase NewInstance()
        {
            return CreateNewInstance();
        }

        /// <summary>
        /// Kept so CreateNewInstance can hand the same key to the copy.
        /// </summary>
        private string? mAPIKey = null;

        /// <summary>
        /// Stores the key first, so the subclass's APIKeyChanged runs with mAPIKey already set.
        /// </summary>
        public void SetAPIKey(string key)
        {
            mAPIKey = key;
            APIKeyChanged(key);
        }

        /// <summary>
        /// With LLMACCESS_SERVICE_URL set, puts that base in place of the scheme and host of an
        /// outside URL, so every service call can be pointed at another server.
        /// </summary>
        public static string ServiceUrl(string url)
        {
            string? service = Environment.GetEnvironmentVariable("LLMACCESS_SERVICE_URL");
            if (string.IsNullOrEmpty(service)) return url;
            // new Uri needs an absolute URL. TrimEnd keeps a base ending in '/' from doubling the
            // slash before the path.
            return service.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        /// <summary>
        /// Needs a public parameterless constructor on the runtime type. Only the stream flag,
        /// token limit, model, logger, headers and key carry over, so history, tools, resources and
        /// instructions start fresh. Headers are copied into a new collection, so later changes on
        /// either side stay separate.
        /// </summary>
        protected virtual ChatAPIBase CreateNewInstance()
        {
            ChatAPIBase instance = (ChatAPIBase)Activator.CreateInstance(this.GetType())!;
            instance.StreamResponse = StreamResponse;
            instance.MaxTokens = MaxTokens;
            instance.Model = Model;
            instance.Logger = Logger;
            instance.Headers = new NameValueCollection(Headers);
            if (mAPIKey != null) instance.SetAPIKey(mAPIKey);
            return instance;
        }

        public JsonObject GeneratePayload() => CreatePayload();

        public string BaseUrl => GetBaseAPIUrl();


        public void AnnouncePayload(AnnouncePayloadArgs args)
        {
            if (PayloadExchange != null)
            {
                PayloadExchange.Invoke(new PayloadExchangeEventArgs(args));
            }
        }

        public void AnnouncePayload(string source, string message, JsonObject payload, WebHeaderCollection responseHeaders = null)
        {
            AnnouncePayloadArgs args = new AnnouncePayloadArgs()
            {
                Source = source,
                Message = message,
                Payload = payload,
                ResponseHeaders = responseHeaders
            };

            AnnouncePayload(args);
        }



        public void AnnounceProgress(string text)
        {
            AnnounceProgressHandler?.Invoke(text);
        }

        abstract protected string GetBaseAPIUrl();

        /// <summary>
        /// With CacheMessages on, the history receives an empty string and DynamicContentHandler is
        /// not called. With it off, the parts are joined with CRLF: standing "A", additional "B"
        /// and dynamic "C" give "A\r\nB\r\nC".
        /// </summary>
        protected JsonArray CreateChatMessageContext()
        {
            string standingInstructions = "";

            if (!CacheMessages)
            {
                standingInstructions = StandingInstructions;
                if (AdditionalInstructions != "") standingInstructions += "\r\n" + AdditionalInstructions;

                if (DynamicContentHandler != null)
                {
                    standingInstructions += "\r\n" + DynamicContentHandler?.Invoke();
                }
            }


            return History.GetHistoryPayload(standingInstructions);
        }

        /// <summary>
        /// Plain concatenation, so BaseUrl or method must supply the separating '/'.
        /// </summary>
        public string MethodToUrl(string method)
        {
            return BaseUrl + method;
        }

        /// <summary>
        /// AdditionalInstructions is appended right after the message with no separator. It is only
        /// non-empty while SendMessage is running.
        /// </summary>
        public virtual JsonObject CreateMessage(string role, string message)
        {
            var result = new JsonObject();
            result.Add("role", role);
            result.Add("content", message + AdditionalInstructions);

            return result;
        }

        /// <summary>
        /// The text part always comes first, followed by one part per attachment in order. Only the
        /// text part gets cache_control.
        /// </summary>
        public virtual JsonObject CreateMessage(string role, string message, AttachmentCollection attachements)
        {
            var result = new JsonObject();
            result.Add("role", role);

            var textContent = new JsonObject();
            textContent.Add("type", "text");
            textContent.Add("text", message + AdditionalInstructions);
            if(CacheMessages)
            {
                AddCacheControl(textContent);
            }


            var content = new JsonArray();
            content.Add(textContent);
            result.Add("content", content);

            if (attachements != null)
            {
                foreach (Attachment attach in attachements)
                {
                    content.Add(ConvertAttachmentToJson(attach));
                }
            }
            return result;
        }

        public virtual WebClient CreateWebClient()
        {
            WebClientEx webClient = new WebClientEx();
            webClient.Headers.Add(Headers);
            // 30 × 60000 ms = 1,800,000 ms.
            webClient.Timeout = 30 * 60000; //  30 minutes...
            return webClient;
        }

        /// <summary>
        /// JsonObject.Add throws if the target already has "cache_control", so call this at most
        /// once per object.
        /// </summary>
        public static void AddCacheControl(JsonObject target)
        {

            JsonObject control = new JsonObject();
            control.Add("type", "ephemeral");
            target.Add("cache_control", control);
        }

        public string SendMessage(string message)
        {
            return SendMessage(message, null);
        }

        public bool CacheToolsByDefault
        {
            get => Tools.CacheToolsByDefault;
            set => Tools.CacheToolsByDefault = value;
       }


        /// <summary>
        /// The attachments are copied into the MessageInfo's own collection, so the caller's
        /// collection is not held.
        /// </summary>
        public string SendMessage(string message, AttachmentCollection? attachments)
        {
            MessageInfo mi = new MessageInfo()
            {
                Message= message 
            };

            if (attachments != null)
            {
                foreach (Attachment a in attachments)
                    mi.Attachments.Add(a);
            }

            return SendMessage(mi);
        }

        /// <summary>
        /// Never throws from the send. Errors come back as the exception's ToString text, so
        /// callers cannot tell them from a reply by type.
        /// </summary>
        public string SendMessage(MessageInfo message)
        {
            try
            {

                // Set before ExecuteSendMessage so CreateMessage and CreateChatMessageContext
                // include them during this call.
                AdditionalInstructions = message.Instructions;
                return ExecuteSendMessage(message);
            }
            catch (WebException wex)
            {
                string extendedInfo = "";
                // The server's error body is read so the announced payload carries its explanation
                // along with the exception message.
                if (wex.Response != null)
                {
                    StreamReader sr = new StreamReader(wex.Response.GetResponseStream());
                    extendedInfo = sr.ReadToEnd();
                }



                JsonObject extendedErrorInfo = new JsonObject();
                extendedErrorInfo.Add("error_message", wex.Message);
                extendedErrorInfo.Add("extended_error_info", extendedInfo);
                extendedErrorInfo.Add("stack_trace", wex.StackTrace.ToString());
                extendedErrorInfo.Add("original_request", message.Message);

                AnnouncePayload("system_error", wex.Message, extendedErrorInfo);

                return wex.ToString();
            }
            catch (Exception ex)
            {
                JsonObject extendedErrorInfo = new JsonObject();
                extendedErrorInfo.Add("error_message", ex.Message);
                extendedErrorInfo.Add("stack_trace", ex.StackTrace.ToString());
                extendedErrorInfo.Add("original_request", message.Message);

                AnnouncePayload("system_error", ex.Message, extendedErrorInfo);

                return ex.ToString();
            }
            finally
            {
                // Cleared on success and failure alike, so one call's instructions never reach the
                // next.
                AdditionalInstructions = "";
            }
        }

        abstract protected string ExecuteSendMessage(MessageInfo mi);
        abstract protected void APIKeyChanged(string key);


        /// <summary>
        /// Only messages and model are set here; subclasses add fields such as token limits.
        /// </summary>
        protected virtual JsonObject CreatePayload()
        {
            JsonObject json = new JsonObject();
            json.Add("messages", CreateChatMessageContext());

            json.Add("model", Model);

            return json;
        }

        public JsonObject ConvertAttachmentToJson(Attachment attachment) => DoConvertAttachmentToJson(attachment);

        /// <summary>
        /// Shape: {"type":"image","source":{"type":"base64","media_type":DataClass,"data":base64
        /// bytes}}.
        /// </summary>
        protected virtual JsonObject DoConvertAttachmentToJson(Attachment attachment)
        {
            JsonObject main = new JsonObject();
            main.Add("type", "image");

            JsonObject source = new JsonObject();
            main.Add("source", source);
            source.Add("type", "base64");
            source.Add("media_type", attachment.DataClass);

            source.Add("data", System.Convert.ToBase64String(attachment.Data));

            return main;
        }

        /// <summary>
        /// Stops at the first entry that matches. With the base IsResponseEntry returning false,
        /// nothing changes unless a subclass overrides both hooks.
        /// </summary>
        public void CullResponse(string functionCallId, string newText)
        {

            foreach (LLMEntry entry in History)
            {
                if(IsResponseEntry(entry, functionCallId))
                {
                    ReplaceResponseText(entry, functionCallId, newText);
                    break;
                }
            }
        }

        protected virtual void ReplaceResponseText(LLMEntry entry, string id, string newText)
        {

        }

        protected virtual bool IsResponseEntry(LLMEntry entry, string id)
        {
            return false;
        }

        public int GetTokenCount() => GetTokenCountOfPayload();

        /// <summary>
        /// Throws unless a subclass overrides it. AllowsTokenCount is what tells callers whether
        /// this works.
        /// </summary>
        protected virtual int GetTokenCountOfPayload()
        {
            throw new Exception("Model function not supported");
        }

        public string GetResponseText(LLMEntry entry) => GetIntrastepResponse(entry);

        /// <summary>
        /// Returns "" for user entries, for content that is not a JsonObject, and when "content" is
        /// missing or not a JsonValue.
        /// </summary>
        protected virtual string GetIntrastepResponse(LLMEntry entry)
        {
            System.Text.Json.Nodes.JsonValue? jvalue;

            string responseText = "";

            if (entry.Role.ToLower() != "user")
            {
                if (entry.Content is JsonObject)
                {
                    jvalue = (((JsonObject)entry.Content)["content"] as JsonValue);
                    if (jvalue != null)
                    {
                        responseText = (string?)jvalue ?? "";
                    }
                }
            }

            return responseText;
        }
    }

    public class AnnouncePayloadArgs
    {
        public string Source { get; set; } = "";
        public string Message { get; set; } = "";
        public JsonObject Payload { get; set; }  = new JsonObject();
        public WebHeaderCollection?  ResponseHeaders { get; set; } = null;
        public bool OverrideDefaultContentDisplay { get; set; } = false;
        public string OverrideDefaultContent { get; set; } = "";
        public JsonObject? UsageData { get; set; } = null;
    }

    public class PayloadExchangeEventArgs : EventArgs
    {
        /// <summary>
        /// One shared empty instance, so ResponseHeaders is never null.
        /// </summary>
        static readonly WebHeaderCollection EMPTY_HEADERS = new WebHeaderCollection();
        public JsonObject? UsageData { get; set; } = null;
        public bool OverrideDefaultContentDisplay { get; set; } = false;
        public string OverrideDefaultContent { get; set; } = "";

        public PayloadExchangeEventArgs(AnnouncePayloadArgs args)
            : base()
        {
            MessageSource = args.Source;
            Payload = args.Payload;
            TextContent = args.Message;
            ResponseHeaders = args.ResponseHeaders ?? EMPTY_HEADERS;
            OverrideDefaultContent = args.OverrideDefaultContent;
            UsageData = args.UsageData;
            OverrideDefaultContentDisplay = args.OverrideDefaultContentDisplay;
        }

        public string MessageSource { get; private set; }
        public JsonObject Payload { get; private set; }
        public string TextContent { get; private set; }
        public WebHeaderCollection ResponseHeaders { get; private set; }
    }
}
