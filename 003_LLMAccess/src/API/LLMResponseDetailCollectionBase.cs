using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging;

using BelroMex.Network;

namespace LLMAccess.API
{
    /// <summary>
    /// Runs one exchange: the user message goes into History, then payloads are sent and tool
    /// calls run until the reply holds no tool call. The subclasses shape the service's payloads.
    /// </summary>
    public abstract class LLMResponseDetailCollectionBase<T> : Collection<T> where T : LLMResponseDetailBase
    {
        public const string INTERUPT_NOTICE = "\r\n\r\n****** USER IS ASKING THAT YOU STOP AND RETURN THE THEM FOR FURTHER INSTRUCTION/DISCUSSION IMMEDIATELY.  PLEASE ACKNOWLEGE THIS REQUEST IN YOUR REPLY TO THE USER. ******\r\n\r\n";

        protected ChatAPIBase Chat { get; private set; }
        protected ILogger? Logger { get; private set; }

        public LLMResponseDetailCollectionBase(ChatAPIBase chat, ILogger? logger)
        {
            Chat = chat;
            Logger = logger;
        }

        protected abstract ResponseJson SendMessagePayload(JsonObject payload);
        protected abstract IEnumerable<T> CreateResponse(ResponseJson response);
        protected abstract IEnumerable<JsonNode> CreateFunctionReply();

        protected virtual void AppendFunctionReplyStructure(JsonArray messages, IEnumerable<JsonNode> results)
        {
            foreach (JsonNode result in results)
                messages.Add(result);
        }

        public string SendMessage(MessageInfo mi)
        {
            int rollBack = Chat.History.Count;
            try
            {
                if (Chat.CacheMessages) Chat.History.RemoveCacheMarkers();

                JsonObject message = Chat.CreateMessage("user", mi.Message, mi.Attachments);
                Chat.History.Add("user", message);
                Chat.AnnouncePayload("user", mi.Message, message);

                while (true)
                {
                    JsonObject payload = Chat.GeneratePayload();
                    ResponseJson resp = SendMessagePayload(payload);
                    Clear();
                    foreach (T detail in CreateResponse(resp))
                        Add(detail);
                    Chat.History.Add("assistant", resp.JPayload);

                    if (!this.Any(d => d.IsToolResponse))
                    {
                        string text = string.Join("", this.Select(d => d.Text));
                        // An error reply holds the error text as its content and no details.
                        if (Count == 0 && resp.JPayload["content"] is JsonValue errorText) text = errorText.ToString();
                        Chat.AnnouncePayload(new AnnouncePayloadArgs()
                        {
                            Source = "ai",
                            Message = text,
                            Payload = resp.JPayload,
                            ResponseHeaders = resp.ResponseHeaders,
                            UsageData = (Chat as IUsageDataExtrable)?.GetUsageData()
                        });
                        return text;
                    }

                    Chat.AnnouncePayload("FuncReq", string.Join("", this.Select(d => d.Text)), resp.JPayload, resp.ResponseHeaders);
                    foreach (T detail in this.Where(d => d.IsToolResponse))
                        RunTool(detail);

                    JsonArray reply = new JsonArray();
                    AppendFunctionReplyStructure(reply, CreateFunctionReply());
                    Chat.History.Add("user", reply);
                    JsonObject replyPayload = new JsonObject();
                    replyPayload.Add("messages", reply.DeepClone());
                    Chat.AnnouncePayload("FuncResp", "", replyPayload);
                }
            }
            catch
            {
                // roll back the conversation to its last valid state
                while (Chat.History.Count > rollBack)
                    Chat.History.RemoveAt(Chat.History.Count - 1);
                throw;
            }
        }

        private void RunTool(T detail)
        {
            try
            {
                object? result;
                ToolMethodInfo? tool = Chat.Tools.GetTool(detail.FunctionName);
                if (tool != null)
                    result = tool.Invoke(detail.FunctionArgs) ?? $"function '{detail.FunctionName}' executed successfully.";
                else
                {
                    IExternalToolDef? external = Chat.Tools.GetExternalTool(detail.FunctionName);
                    result = external != null ? external.Invoke(detail.FunctionArgs.ToJsonString())
                                              : $"the name '{detail.FunctionName}' is not a valid function name.";
                }
                detail.Result = result.ToString() ?? "";
                if (Chat.UserEmergencyInteruptRequest) detail.Result += INTERUPT_NOTICE;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Tool {name} failed", detail.FunctionName);
                detail.ResultError = ex;
                detail.Result = ex.Message;
            }
        }
    }
}
