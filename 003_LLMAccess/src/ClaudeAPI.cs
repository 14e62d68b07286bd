/*
 * Adapts the generic chat base class to the Claude service: the constructor fills Headers with the
 * key, version and beta flags, and overrides shape the request payload, add uploaded documents to
 * each created message, and find or rewrite entries in the conversation history. Sending goes to a
 * new ClaudeResponseMgr for each message, while file listing, upload, deletion and token counting
 * make their own requests on clients from CreateWebClient, at URLs built by MethodToUrl. File ids
 * registered with AddDocument are added to every message created afterwards, so they must be
 * registered before the messages that need them are built. ClaudeAPIModel pairs a display label
 * with a model identifier, and ClaudeFile wraps one listed file with a link back to its owner for
 * deletion.
 */
using BelroMex.Network;
using LLMAccess.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using WPFExtensionLibrary.General;

namespace LLMAccess
{
    /// <summary>
    /// Pairs a display label, which ToString returns, with the identifier that ClaudeAPI writes
    /// into Model; the static fields are the predefined choices.
    /// </summary>
    public class ClaudeAPIModel
    {
        public readonly static ClaudeAPIModel Sonnet45 = new ClaudeAPIModel("Sonnet 4.5", "claude-sonnet-4-5-20250929");
        public readonly static ClaudeAPIModel Sonnet35 = new ClaudeAPIModel("Sonnet 3.5", "claude-3-5-sonnet-20241022");
        public readonly static ClaudeAPIModel Sonnet37 = new ClaudeAPIModel("Sonnet 3.7", "claude-3-7-sonnet-20250219");
        public readonly static ClaudeAPIModel Sonnet40 = new ClaudeAPIModel("Sonnet 4.0", "claude-sonnet-4-20250514");
        
        /// <summary>
        /// Returns the same instance as Sonnet45, so a reference comparison against Default matches
        /// that field.
        /// </summary>
        public static ClaudeAPIModel Default
        {
            get { return Sonnet45; }
        }
        
        public ClaudeAPIModel(string version, string modelName)
        {
            Version = version;
            ModelName = modelName;
        }

        public string Version { get; private set; }
        public string ModelName { get; private set; }

        public override string ToString()
        {
            return Version;
        }
    }

    /// <summary>
    /// The implicit base call runs ClaudeAPI() and so the full default setup, including headers and
    /// the Default model; this constructor then only overwrites Model with the Haiku identifier.
    /// </summary>
    public class Haiku : ClaudeAPI
    {
        public Haiku()
        {
            Model = "claude-haiku-4-5";
        }
    }

    public class ClaudeAPI : ChatAPIBase
    {
        /// <summary>
        /// Created once per instance, so the getter always returns the same collection.
        /// </summary>
        public ClaudeRateRequestCollection RequestRateDetails { get; private set; } = new ClaudeRateRequestCollection();

        /// <summary>
        /// Initial value of the x-api-key header; APIKeyChanged replaces the header value when a
        /// key is set.
        /// </summary>
        private const string API_KEY = "YOUR_API_KEY";
        /// <summary>
        /// Sent as the anthropic-version header through Headers.
        /// </summary>
        private const string MODEL_VERSION = "2023-06-01";

        public ClaudeAPI() : this(null)
        {
        }

        /// <summary>
        /// Backing field for UsesInterleavedThinking; the constructor sets the property to true, so
        /// the beta header is present unless a caller turns it off.
        /// </summary>
        private bool mUsesInterleavedThinking = false; 
        /// <summary>
        /// File ids from AddDocument; AttachDocs appends one document block per id to every message
        /// created afterwards, duplicate ids included, and no member shown removes ids.
        /// </summary>
        private List<string> mDocuments = new List<string>();

        public ClaudeAPI(ClaudeAPIModel model)
        {
            // A null model falls back to ClaudeAPIModel.Default, which is how the parameterless
            // constructor picks its model.
            if (model == null) model = ClaudeAPIModel.Default;
            Headers.Add("x-api-key", API_KEY);
            Headers.Add("anthropic-version", MODEL_VERSION); 
            Headers.Add("content-type", "application/json");
            Model = model.ModelName;
            AllowsTokenCount = true;
            // Assigning the property rather than the field is what writes the anthropic-beta
            // header.
            UsesInterleavedThinking = true;
        }

        /// <summary>
        /// Set this property to control whether the interleaved thinking is used
        /// when processing Claude API calls.  
        /// 
        /// Establishing interleaved thinking requires an update of the request
        /// headers.
        /// </summary>
        public bool UsesInterleavedThinking
        {
            get { return mUsesInterleavedThinking; } 
            set {
                mUsesInterleavedThinking = value;
                if (value)
                {
                    // The value lists several comma-separated beta features, so all of them are
                    // switched on or off together with interleaved thinking.
                    Headers["anthropic-beta"] = "interleaved-thinking-2025-05-14,files-api-2025-04-14,context-1m-2025-08-07,output-128k-2025-02-19";
                }
                else Headers.Remove("anthropic-beta");
            }
        }

        /// <summary>
        /// Gets all of the files available for the user account.
        /// </summary>
        /// <returns>
        /// An array enumerating all of the files available for the user account.
        /// </returns>
        /// <remarks>
        /// In the original Claude API calls, a feature called the Files API 
        /// (public beta) is available.  It provides a means for uploading and retrieving
        /// any number of documents.  
        /// 
        /// This API currently only supports PDF, JPEG, and PNG.  It is a means for keeping
        /// a document on the server side rather than injecting it into every
        /// communication with the API.
        /// </remarks>
        public IEnumerable<ClaudeFile> GetAllFiles()
        {
            // Holds the id of the last file yielded, which is sent as after_id to fetch the next
            // page.
            string last = "";
            // One client is reused for every page request.
            WebClient wc = CreateWebClient();
            JsonObject fileList = (JsonObject)JsonNode.Parse(wc.DownloadString(MethodToUrl("v1/files")));
            JsonArray? items = fileList["data"] as JsonArray;
            // Pages are requested lazily as the caller enumerates; the loop ends when a page has
            // no data array or an empty one, so after the last full page one more request is made
            // to find that the list is exhausted.
            while (items != null && items.Count > 0)
            {
                foreach (JsonObject jo in items)
                {
                    ClaudeFile cf = new ClaudeFile(this, jo);
                    last = cf.Id;
                    yield return cf;
                }
                // Example: if the first page ends with the file id f9, the next request is
                // /v1/files?after_id=f9.
                fileList = (JsonObject)JsonNode.Parse(wc.DownloadString(MethodToUrl("v1/files?after_id=" + last)));
                items = fileList["data"] as JsonArray;
            }
        }

        /// <summary>
        /// Deletes the specified file.
        /// </summary>
        /// <param name="id">The id, as provided in the file object used by GetAllFiles.</param>
        public void DeleteFile(string id)
        {
            // The cast on the next line requires CreateWebClient to return a WebClientEx,
            // otherwise it throws InvalidCastException; the method is set to DELETE before the
            // request is made.
            WebClient wc = CreateWebClient();
            ((WebClientEx)wc).OverrideMethod = "DELETE";
            wc.DownloadString(MethodToUrl("v1/files/" + id));
        }

        /// <summary>
        /// Uploads a local file to the Claude Servers.
        /// </summary>
        /// <param name="fileName">The name of the file to be uploaded.</param>
        /// <param name="contentType">
        /// Standard multipart content type.  If not included, this will be infered from the file extension.
        /// </param>
        /// <returns>A JSON object with the following properties: created_at, filename
        /// id, mime_type, size_bytes, type, downloadable.
        /// </returns>
        public JsonObject UploadFile(string fileName, string? contentType = null)
        {
            // The stream is disposed when the overload returns; only the file name without its
            // directories is sent as the upload name.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return UploadFile(Path.GetFileName(fileName), fs, contentType);
            }
        }

        /// <summary>
        /// Uploads a fileas specified by a set of data, a file name, and a content type.
        /// </summary>
        /// <param name="name">The file name to be used to upload the content to.</param>
        /// <param name="content">The content of the file to be uploaded.</param>
        /// <param name="contentType">
        /// The content type used to identify the file to the API.  If not supplied, it will
        /// be determined from the file extension on the file name.
        /// </param>
        /// <returns>    
        /// A JSON object with the following properties: created_at, filename
        /// id, mime_type, size_bytes, type, downloadable.
        /// </returns>
        public JsonObject UploadFile(string name, Stream content, string? contentType = null)
        {
            // The content type is inferred only when the caller passes none; an explicit value is
            // used as given.
            if (contentType == null)
            {
                // Example: report.PDF gives the extension pdf and application/pdf; photo.webp
                // gives image/webp; a name with no extension is treated as txt, and it becomes
                // text/plain like any unlisted extension such as docx.
                string? extension = Path.GetExtension(name)?.TrimStart('.').ToLower();
                switch (string.IsNullOrEmpty(extension) ? "txt" : extension)
                {
                    case "pdf":
                        contentType = "application/pdf"; break;
                    case "jpg":
                    case "jpeg":
                        contentType = "image/jpeg"; break;
                    case "png":
                    case "gif":
                    case "webp":
                        contentType = "image/" + extension; break;
                    default:
                        contentType = "text/plain"; break;
                }
            }
            // The buffer is sized from what is left after the stream's current position, so the
            // stream must support Length and Position; reads repeat until the buffer is full.
            byte[] contentBytes = new byte[content.Length - content.Position];
            content.ReadExactly(contentBytes, 0, contentBytes.Length);
            WebClient wc = CreateWebClient();
            wc.Headers.Add("content-type", contentType);
            // Invalid JSON makes Parse throw, while a reply that parses to something other than an
            // object yields an empty JsonObject instead of null.
            string result = wc.UploadFileEx(MethodToUrl("v1/files"), contentBytes, name, null, contentType);
            return JsonNode.Parse(result) as JsonObject ?? new JsonObject();
        }

        /// <summary>
        /// Registering an id affects only messages built by CreateMessage after this call; messages
        /// already in the history keep their content.
        /// </summary>
        public void AddDocument(string fileId)
        {
            mDocuments.Add(fileId);
        }

        protected override void APIKeyChanged(string key)
        {
            Headers["x-api-key"] = key;
        }

        protected override string GetIntrastepResponse(LLMEntry entry)
        {
            // Concatenates, in order, the text of every block of type text for a non-user entry
            // (role compared case-insensitively) whose content is an object; thinking and tool
            // blocks are skipped, and user entries, array content or a missing content array give
            // an empty string.
            string rslt = "";
            if (entry.Role.ToLower() != "user" && entry.Content is JsonObject jo)
            {
                JsonArray? ja = jo["content"] as JsonArray;
                if (ja != null)
                {
                    foreach (JsonObject c in ja)
                    {
                        if (c != null)
                        {
                            if ((string?)c["type"] == "text")
                            {
                                rslt += (string?)c["text"];
                            }
                        }
                    }
                }
            }
            return rslt;
        }

        protected override ChatAPIBase CreateNewInstance()
        {
            // The cast requires the base to return a ClaudeAPI; the thinking switch and budget are
            // copied onto it so the copy builds the same thinking block in CreatePayload.
            ClaudeAPI rslt = (ClaudeAPI)base.CreateNewInstance();
            rslt.ThinkingTokenBudget = ThinkingTokenBudget;
            rslt.EnableThinking = EnableThinking;
            return rslt;
        }

        protected override string GetBaseAPIUrl()
        {
            return ServiceUrl("https://api.anthropic.com/");
        }

        protected override void ReplaceResponseText(LLMEntry entry, string id, string newText)
        {
            // The base replacement runs first; then the matching entry is found and every text
            // block in its content array is overwritten with the new text prefixed by AI summary.
            base.ReplaceResponseText(entry, id, newText);
            JsonObject? jo = FindToolResult(entry, id);
            // A string content is replaced as a whole.
            if (jo != null && jo["content"] is JsonValue)
                jo["content"] = "AI summary: " + newText;
            else if (jo != null)
            {
                // Only text blocks of an array content are rewritten, and other block types keep
                // their values.
                foreach (JsonObject c in (JsonArray)jo["content"])
                {
                    if ((string?)c["type"] == "text")
                    {
                        Console.Write("repalcing {0}\r\nwith: {1}\r\n\r\n", c["text"], newText);
                        c["text"] = "AI summary: " + newText;
                    }
                }
            }
        }

        private JsonObject? FindJsonObject(JsonArray entries, string id)
        {
            // Returns the first tool_result block whose tool_use_id equals id and skips null
            // elements; for blocks [text, tool_result with tool_use_id t1], id t1 returns the
            // second block and id t2 returns null.
            JsonObject? rslt = null;
            foreach (JsonObject jo in entries)
            {
                if (jo == null) continue;
                if ((string?)jo["type"] == "tool_result")
                {
                    if ((string?)jo["tool_use_id"] == id)
                    {
                        rslt = jo;
                        break;
                    }
                }
            }
            return rslt;
        }

        protected override bool IsResponseEntry(LLMEntry entry, string id)
        {
            return FindToolResult(entry, id) != null;
        }

        private JsonObject? FindToolResult(LLMEntry entry, string id)
        {
            // The tool_result blocks sit in the content arrays of the messages an entry holds: one
            // message for object content, a list of messages for intrastep (array) content.
            JsonObject? rslt = null;
            JsonNode?[] messages = entry.Content is JsonArray ja ? ja.ToArray() : new JsonNode?[] { entry.Content };
            foreach (JsonNode? msg in messages)
            {
                if (rslt == null && msg is JsonObject mo && mo["content"] is JsonArray blocks)
                    rslt = FindJsonObject(blocks, id);
            }
            return rslt;
        }

        private void AttachDocs(JsonObject msg)
        {
            // Appends one document block per registered id, each with a file source that names the
            // id, at the end of the message's content array; if the base built content that is not
            // an array, nothing is attached.
            if (mDocuments.Count > 0)
            {
                JsonArray? content = msg["content"] as JsonArray;
                if (content != null)
                {
                    foreach (string id in mDocuments)
                    {
                        JsonObject attachmentBlock = new JsonObject();
                        attachmentBlock.Add("type", "document");
                        JsonObject source = new JsonObject();
                        attachmentBlock.Add("source", source);
                        source.Add("type", "file");
                        source.Add("file_id", id);
                        content.Add(attachmentBlock);
                    }
                }
            }
        }

        public override JsonObject CreateMessage(string role, string message, AttachmentCollection attachements)
        {
            // Both overloads build the message through the base and then attach documents, so the
            // document blocks come after the message's own content and any attachments added by
            // the base.
            JsonObject rslt = base.CreateMessage(role, message, attachements);
            AttachDocs(rslt);
            return rslt;
        }

        public override JsonObject CreateMessage(string role, string message)
        {
            JsonObject rslt = base.CreateMessage(role, message);
            AttachDocs(rslt);
            return rslt;
        }

        protected override JsonObject CreatePayload()
        {
            JsonObject rslt = base.CreatePayload();
            int maxTokens = MaxTokens;
            // The thinking budget comes on top of MaxTokens rather than out of it; for example,
            // MaxTokens 4096 and a budget of 2000 send max_tokens 6096 with budget_tokens 2000.
            if (EnableThinking) maxTokens += ThinkingTokenBudget;
            rslt.Add("max_tokens", maxTokens); 
            rslt.Add("stream", StreamResponse);
            // tools is written only when at least one tool is registered.
            if (this.Tools.Count > 0) rslt.Add("tools", this.Tools.GetSchema());

            if (EnableThinking)
            {
                JsonObject tb = new JsonObject();
                tb.Add("type", "enabled");
                tb.Add("budget_tokens", ThinkingTokenBudget); 
                rslt.Add("thinking", tb);
            }

            // A system array is written only when caching is on and there are standing
            // instructions; otherwise this override adds no system entry.
            if (CacheMessages && StandingInstructions != "")
            {
                JsonArray systemEntries = new JsonArray();
                rslt.Add("system", systemEntries);
                JsonObject entry = new JsonObject();
                entry.Add("type", "text");
                string instructions = StandingInstructions;
                // The handler is invoked each time a payload is built, and its text is appended
                // after a line break, so that part can change between calls while the standing
                // part stays the same.
                if (DynamicContentHandler != null) instructions += "\r\n" + DynamicContentHandler?.Invoke()!;
                entry.Add("text", instructions);
                // The cache-control marker goes on this single block, which holds both the
                // standing instructions and the dynamic text.
                AddCacheControl(entry);
                systemEntries.Add(entry);
            }
            return rslt;
        }

        protected override string ExecuteSendMessage(MessageInfo mi)
        {
            // A new response manager is created for every send, so none of its state carries over
            // from earlier messages.
            ClaudeResponseMgr rm = new ClaudeResponseMgr(this, Logger);
            rm.RateRequest = RequestRateDetails.Create(mi.Message);
            return rm.SendMessage(mi);
        }


        protected override int GetTokenCountOfPayload()
        {
            // Counts tokens for the base payload only: max_tokens, stream, tools and the system
            // block added by CreatePayload above are left out, while the thinking block is added
            // the same way.
            JsonObject payload = base.CreatePayload();
            if (EnableThinking)
            {
                JsonObject tb = new JsonObject();
                tb.Add("type", "enabled");
                tb.Add("budget_tokens", ThinkingTokenBudget);
                payload.Add("thinking", tb);
            }
            WebClient wc = CreateWebClient();
            ResponseJson response = wc.RequestJson(MethodToUrl("v1/messages/count_tokens"), payload);
            // Returns -1 when the reply has no payload or no input_tokens value.
            return (int?)response.JPayload?["input_tokens"] ?? -1;
        }
    }

    /// <summary>
    /// Encapsulates the JSON object returned from the Claude API when requesting
    /// the list of uploaded documents.
    /// </summary>
    public class ClaudeFile
    {
        public ClaudeFile(ClaudeAPI owner, JsonObject source)
        {
            Owner = owner;
            // Missing fields get defaults, so every property is non-null; CreatedAt falls back to
            // the string form of DateTime.MinValue.
            CreatedAt = (string?)source["created_at"] ?? DateTime.MinValue.ToString();
            FileName = (string?)source["filename"] ?? "";
            Id = (string?)source["id"] ?? "";
            ContentType = (string?)source["mime_type"] ?? "text/plain";
            Size = (int?)source["size_bytes"] ?? 0;
        }

        /// <summary>
        /// Deletes the associated file.
        /// </summary>
        public void Delete()
        {
            // Deletion goes through the owning client, so it uses that client's headers and key.
            Owner.DeleteFile(Id);
        }

        /// <summary>
        /// Provdes a reference to the owning API object.
        /// </summary>
        public ClaudeAPI Owner { get; private set; }

        /// <summary>
        /// The date and time the object was created as a string.
        /// </summary>
        public string CreatedAt { get; private set; }

        /// <summary>
        /// The name of the file when uploaded.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// The id to be used in a chat API call to use this file.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// The HTTP content type of the file being uploaded.  This
        /// is not always specified in the JSON when returned, so 
        /// text/plain is presummed if not specified.
        /// </summary>
        public string ContentType { get; private set; }

        /// <summary>
        /// The size, in bytes, of the file.
        /// </summary>
        public int Size { get; private set; }

        public override string ToString()
        {
            // Example: a 2048-byte file named a.pdf shows as a.pdf 2.0 KB, then the creation
            // string and the id in brackets; the size uses the current culture's number format.
            return $"{FileName} {Size / 1024.0:N1} KB {CreatedAt} [{Id}]";
        }

    }
}
