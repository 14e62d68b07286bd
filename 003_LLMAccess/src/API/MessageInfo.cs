using System.Text.Json.Nodes;

namespace LLMAccess.API
{
    public class MessageInfo
    {
        public string Message { get; set; } = "";
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();
        public string Instructions { get; init; } = "";
    }

    public interface IUsageDataExtrable
    {
        JsonObject? GetUsageData();
    }

    public enum ResponseAction
    {
        Return,
        Submit
    }

    public class ProcessResponseResult
    {
        public ResponseAction Action { get; protected set; }
        public JsonObject HistoryPayload { get; protected set; } = new JsonObject();
        public JsonObject? ReplyPayload { get; protected set; }
        public string Role { get; protected set; } = "";
        public string Text { get; protected set; } = "";
    }
}
