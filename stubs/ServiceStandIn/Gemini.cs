// Stands in for the Gemini API: POST v1beta/models/{model}:generateContent, and :streamGenerateContent?alt=sse
// ("data: " lines, the answer's text split over several segments), with functionCall/functionResponse parts.
using System.Text.Json.Nodes;
using static ServiceStandIn.Model;

namespace ServiceStandIn;

static class Gemini
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/v1beta/models/{*call}", async (HttpContext ctx) =>
        {
            string call = (string)ctx.Request.RouteValues["call"]!;
            int colon = call.LastIndexOf(':');
            string model = colon < 0 ? call : call[..colon], method = colon < 0 ? "" : call[(colon + 1)..];
            if (method is not ("generateContent" or "streamGenerateContent")) { await Error(ctx, 404, "NOT_FOUND", $"Method {method} is not found for model {model}."); return; }
            if (ctx.Request.Headers["x-goog-api-key"].ToString() == "" && ctx.Request.Query["key"].ToString() == "")
            { await Error(ctx, 403, "PERMISSION_DENIED", "Method doesn't allow unregistered callers (callers without established identity). Please use API Key or other form of API consumer identity to call this API."); return; }
            var req = await ReadJson(ctx);
            var contents = req?["contents"] as JsonArray ?? [];
            var config = req?["generationConfig"] ?? req?["generation_config"];
            int max = Int(config?["maxOutputTokens"] ?? config?["max_output_tokens"]) ?? int.MaxValue;
            string? error = req == null ? "Invalid JSON payload received."
                : contents.Count == 0 ? "* GenerateContentRequest.contents: contents is not specified\n"
                : max < 1 ? "* GenerateContentRequest.generation_config.max_output_tokens: max_output_tokens must be positive.\n"
                : contents.Any(c => Str(c?["role"]) is not (null or "user" or "model")) ? "Please use a valid role: user, model." : null;
            if (error != null) { await Error(ctx, 400, "INVALID_ARGUMENT", error); return; }

            var tools = new HashSet<string>((req!["tools"] as JsonArray ?? []).SelectMany(t => (t?["function_declarations"] ?? t?["functionDeclarations"]) as JsonArray ?? [])
                .Select(f => Str(f?["name"]) ?? ""));
            var last = Parts(contents[^1]);
            var results = last.Select(p => p["functionResponse"] ?? p["function_response"]).Where(r => r != null)
                .Select(r => (Str(r!["name"]) ?? "", Str(r["response"]?["result"]) ?? r["response"]?.ToJsonString(Relaxed) ?? "")).ToList();
            var user = contents.LastOrDefault(c => Str(c?["role"]) is null or "user" && !Parts(c).Any(p => p.ContainsKey("functionResponse")));
            string text = string.Join("\n", Parts(user).Select(p => Str(p["text"])).Where(t => t != null));
            string notes = string.Concat(Parts(user).Select(p => p["inline_data"] ?? p["inlineData"]).Where(d => d != null)
                .Select(d => Note(Str(d!["mime_type"] ?? d["mimeType"]), Str(d["data"]))));
            var thinkingConfig = config?["thinkingConfig"] ?? config?["thinking_config"];
            bool thinks = (Int(thinkingConfig?["thinkingBudget"] ?? thinkingConfig?["thinking_budget"]) ?? -1) != 0;
            bool showThoughts = thinkingConfig?["includeThoughts"]?.GetValue<bool>() == true || thinkingConfig?["include_thoughts"]?.GetValue<bool>() == true;
            var answer = Decide(new Turn(text, results, tools, notes), max);

            var parts = new List<JsonObject>();
            if (showThoughts) parts.Add(new JsonObject { ["text"] = answer.Thinking, ["thought"] = true });
            if (answer.Text != null) parts.Add(new JsonObject { ["text"] = answer.Text });
            if (answer.Tool != null) parts.Add(new JsonObject { ["functionCall"] = new JsonObject { ["name"] = answer.Tool, ["args"] = answer.Args!.DeepClone() } });
            int prompt = SentWords(req), output = Words(answer), thoughts = thinks ? Words(answer.Thinking) : 0;
            var usage = new JsonObject { ["promptTokenCount"] = prompt, ["candidatesTokenCount"] = output, ["totalTokenCount"] = prompt + output + thoughts };
            if (thinks) usage["thoughtsTokenCount"] = thoughts;
            string responseId = NewId("");
            JsonObject Reply(IEnumerable<JsonObject> segmentParts, bool final)
            {
                var candidate = new JsonObject { ["content"] = new JsonObject { ["parts"] = new JsonArray([.. segmentParts]), ["role"] = "model" }, ["index"] = 0 };
                var reply = new JsonObject { ["candidates"] = new JsonArray(candidate), ["modelVersion"] = model, ["responseId"] = responseId };
                if (final) { candidate["finishReason"] = answer.Truncated ? "MAX_TOKENS" : "STOP"; reply["usageMetadata"] = usage.DeepClone(); }
                return reply;
            }
            if (method == "generateContent") { await Send(ctx, 200, Reply(parts, true)); return; }

            // The stream: the thought, then the text in about three segments, then the function call with the
            // finish reason and usage (on the last text segment when there is no call).
            var segments = new List<List<JsonObject>>();
            foreach (var p in parts)
                if (Str(p["text"]) is string t && p["thought"] == null) segments.AddRange(Pieces(t, Math.Max(1, (t.Length + 2) / 3)).Select(s => new List<JsonObject> { new() { ["text"] = s } }));
                else segments.Add([p]);
            ctx.Response.ContentType = "text/event-stream";
            for (int i = 0; i < segments.Count; i++)
            {
                await ctx.Response.WriteAsync("data: " + Reply(segments[i], i == segments.Count - 1).ToJsonString(Relaxed) + "\r\n\r\n");
                await ctx.Response.Body.FlushAsync();
            }
        });
    }

    static IEnumerable<JsonObject> Parts(JsonNode? content) => (content?["parts"] as JsonArray)?.OfType<JsonObject>() ?? [];

    static Task Error(HttpContext ctx, int code, string status, string message) =>
        Send(ctx, code, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } });
}
