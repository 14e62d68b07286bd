using System;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LLMAccess.API
{
    /// <summary>
    /// One History entry: a JsonObject content is one API message, a JsonArray content is an
    /// intrastep list of messages that GetHistoryPayload flattens into the payload.
    /// </summary>
    public class LLMEntry
    {
        public LLMEntry(string role, JsonNode content)
        {
            Role = role;
            Content = content;
        }

        public LLMEntry(LLMEntryLoader loader)
        {
            Role = loader.Role;
            When = loader.When;
            Content = loader.Content ?? new JsonObject();
        }

        public string Role { get; private set; }
        public JsonNode Content { get; private set; }
        public DateTime When { get; private set; } = DateTime.Now;

        public JsonObject ToJson()
        {
            JsonObject json = new JsonObject();
            json.Add("role", Role);
            json.Add("when", When);
            json.Add("content", Content.DeepClone());
            return json;
        }
    }

    /// <summary>
    /// The shape LLMEntry.ToJson writes, so a saved chat_log deserializes into an array of these
    /// for HistoryCollection.Load.
    /// </summary>
    public class LLMEntryLoader
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = "";
        [JsonPropertyName("when")]
        public DateTime When { get; set; }
        [JsonPropertyName("content")]
        public JsonNode? Content { get; set; }
    }
}
