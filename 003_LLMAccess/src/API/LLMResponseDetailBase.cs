using System;
using System.Text.Json.Nodes;

namespace LLMAccess.API
{
    /// <summary>
    /// One block of a reply: text, thinking or a tool call; for a tool call the loop fills Result
    /// (or ResultError) after running the tool.
    /// </summary>
    public class LLMResponseDetailBase
    {
        public static JsonObject Empty => new JsonObject();

        public string Text { get; set; } = "";
        public string? ThinkingText { get; set; }
        public bool IsToolResponse { get; set; }
        public string Id { get; set; } = "";
        public string FunctionName { get; set; } = "";
        public string Type { get; set; } = "";
        public JsonObject? RawContent { get; set; }
        public JsonObject FunctionArgs { get; private set; } = new JsonObject();
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();
        public string Result { get; set; } = "";
        public Exception? ResultError { get; set; }

        public void SetFunctionArgs(JsonObject? args)
        {
            FunctionArgs = (JsonObject?)args?.DeepClone() ?? new JsonObject();
        }
    }
}
