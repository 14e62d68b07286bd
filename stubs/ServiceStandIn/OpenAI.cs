// Stands in for the OpenAI API: POST v1/chat/completions (also the path of the local chat-completions server
// GptOssAPI calls), POST v1/responses (the Responses API, with previous_response_id over responses kept in memory)
// and POST v1/embeddings (a hashed bag of words), each with usage counted in words.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ServiceStandIn.Model;

namespace ServiceStandIn;

static class OpenAI
{
    static readonly string[] Efforts = ["none", "minimal", "low", "medium", "high", "xhigh"];
    static readonly string[] Tiers = ["auto", "default", "flex", "scale", "priority"];

    /// <summary>A refusal as the service words it: (param, message, code).</summary>
    record Refusal(string? Param, string Message, string? Code = null);

    public static void Map(WebApplication app)
    {
        var stored = new Dictionary<string, JsonArray>();   // response id → its input and output items

        app.MapPost("/v1/chat/completions", async ctx =>
        {
            var req = await ReadJson(ctx);
            if (await Unauthorized(ctx, req)) return;
            var msgs = req!["messages"] as JsonArray ?? [];
            var refusal = Common(req, msgs.Count == 0 ? new Refusal("messages", "[] is too short - 'messages'", "empty_array") : null,
                ("max_tokens", 1), ("max_completion_tokens", 1))
                ?? (req["tools"] is JsonArray { Count: 0 } ? new Refusal("tools", "Invalid 'tools': empty array. Expected an array with minimum length 1, but got an empty array instead.", "empty_array") : null)
                ?? Enum(req["reasoning_effort"], "reasoning_effort", Efforts);
            var results = new List<(string, string)>();
            for (int i = 0; refusal == null && i < msgs.Count; i++)
            {
                string? role = Str(msgs[i]?["role"]);
                if (role is not ("system" or "developer" or "user" or "assistant" or "tool" or "function"))
                    refusal = new Refusal($"messages.[{i}].role", $"Invalid value: '{role}'. Supported values are: 'system', 'assistant', 'user', 'tool', 'function' and 'developer'.", "invalid_value");
                else if (role == "tool")
                {
                    string? name = msgs.Take(i).LastOrDefault(m => Str(m?["role"]) == "assistant")?["tool_calls"]?.AsArray()
                        .FirstOrDefault(c => Str(c?["id"]) == Str(msgs[i]!["tool_call_id"]))?["function"]?["name"]?.ToString();
                    if (name == null) refusal = new Refusal($"messages.[{i}].role", "Invalid parameter: messages with role 'tool' must be a response to a preceeding message with 'tool_calls'.");
                    else if (msgs.Skip(i).All(m => Str(m?["role"]) == "tool")) results.Add((name, Str(msgs[i]!["content"]) ?? Text(msgs[i]!["content"], "text")));
                }
            }
            if (refusal != null) { await Error(ctx, 400, refusal); return; }

            var user = msgs.LastOrDefault(m => Str(m?["role"]) == "user");
            var tools = new HashSet<string>((req["tools"] as JsonArray ?? []).Select(t => Str(t?["function"]?["name"]) ?? ""));
            var turn = new Turn(Str(user?["content"]) ?? Text(user?["content"], "text"), results, tools, Notes(user?["content"]));
            bool reasons = (Str(req["reasoning_effort"]) ?? "medium") != "none";
            var answer = Decide(turn, Int(req["max_completion_tokens"]) ?? Int(req["max_tokens"]) ?? int.MaxValue);
            int input = SentWords(req), output = Words(answer), reasoning = reasons ? Words(answer.Thinking) : 0;
            var message = new JsonObject { ["role"] = "assistant", ["content"] = answer.Text, ["refusal"] = null, ["annotations"] = new JsonArray() };
            if (answer.Tool != null)
                message["tool_calls"] = new JsonArray(new JsonObject { ["id"] = NewId("call_"), ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = answer.Tool, ["arguments"] = answer.Args!.ToJsonString(Relaxed) } });
            await Send(ctx, 200, new JsonObject
            {
                ["id"] = NewId("chatcmpl-"), ["object"] = "chat.completion", ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = Str(req["model"]),
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message,
                    ["finish_reason"] = answer.Tool != null ? "tool_calls" : answer.Truncated ? "length" : "stop" }),
                ["usage"] = new JsonObject { ["prompt_tokens"] = input, ["completion_tokens"] = output + reasoning, ["total_tokens"] = input + output + reasoning,
                    ["prompt_tokens_details"] = new JsonObject { ["cached_tokens"] = 0 }, ["completion_tokens_details"] = new JsonObject { ["reasoning_tokens"] = reasoning } },
                ["service_tier"] = Str(req["service_tier"]) ?? "default"
            });
        });

        app.MapPost("/v1/responses", async ctx =>
        {
            var req = await ReadJson(ctx);
            if (await Unauthorized(ctx, req)) return;
            var input = req!["input"] is JsonArray a ? (JsonArray)a.DeepClone() : Str(req["input"]) is string s && s != ""
                ? new JsonArray(new JsonObject { ["type"] = "message", ["role"] = "user", ["content"] = s }) : [];
            string? previous = Str(req["previous_response_id"]);
            var tools = req["tools"] as JsonArray ?? [];
            JsonArray? before = null;
            var refusal = Common(req, input.Count == 0 && previous == null ? new Refusal("input", "Missing required parameter: 'input'.", "missing_required_parameter") : null, ("max_output_tokens", 16))
                ?? tools.Select((t, i) => Str(t?["type"]) == "function" && Str(t?["name"]) == null
                    ? new Refusal($"tools[{i}].name", $"Missing required parameter: 'tools[{i}].name'.", "missing_required_parameter") : null).FirstOrDefault(r => r != null)
                ?? Enum(req["reasoning"]?["effort"], "reasoning.effort", Efforts)
                ?? (previous != null && !TryGet(stored, previous, out before) ? new Refusal("previous_response_id", $"Previous response with id '{previous}' not found.", "previous_response_not_found") : null);
            var items = new JsonArray([.. (before ?? []).Select(i => i!.DeepClone()), .. input.Select(i => i!.DeepClone())]);
            string? Called(string? callId) => items.FirstOrDefault(i => Str(i?["type"]) == "function_call" && Str(i?["call_id"]) == callId)?["name"]?.ToString();
            refusal ??= input.Where(i => Str(i?["type"]) == "function_call_output" && Called(Str(i?["call_id"])) == null)
                .Select(i => new Refusal("input", $"No tool call found for function call output with call_id {Str(i?["call_id"])}.")).FirstOrDefault();
            if (refusal != null) { await Error(ctx, 400, refusal); return; }

            var results = input.Reverse().TakeWhile(i => Str(i?["type"]) == "function_call_output").Reverse()
                .Select(i => (Called(Str(i!["call_id"]))!, Str(i["output"]) ?? Text(i["output"], "input_text"))).ToList();
            var user = items.LastOrDefault(i => Str(i?["role"]) == "user");
            var turn = new Turn(Str(user?["content"]) ?? Text(user?["content"], "input_text"), results,
                new HashSet<string>(tools.Select(t => Str(t?["name"]) ?? "")), Notes(user?["content"]));
            string effort = Str(req["reasoning"]?["effort"]) ?? "medium";
            var answer = Decide(turn, Int(req["max_output_tokens"]) ?? int.MaxValue);
            int sent = SentWords(req) + SentWords(before), output = Words(answer), reasoning = effort != "none" ? Words(answer.Thinking) : 0;
            var outputItems = new JsonArray();
            if (effort != "none")
                outputItems.Add(new JsonObject { ["id"] = NewId("rs_"), ["type"] = "reasoning", ["summary"] = req["reasoning"]?["summary"] == null ? new JsonArray()
                    : new JsonArray(new JsonObject { ["type"] = "summary_text", ["text"] = answer.Thinking }) });
            if (answer.Text != null)
                outputItems.Add(new JsonObject { ["id"] = NewId("msg_"), ["type"] = "message", ["status"] = answer.Truncated ? "incomplete" : "completed", ["role"] = "assistant",
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = answer.Text, ["annotations"] = new JsonArray() }) });
            if (answer.Tool != null)
                outputItems.Add(new JsonObject { ["id"] = NewId("fc_"), ["type"] = "function_call", ["status"] = "completed", ["call_id"] = NewId("call_"),
                    ["name"] = answer.Tool, ["arguments"] = answer.Args!.ToJsonString(Relaxed) });
            string id = NewId("resp_");
            if (req["store"]?.GetValue<bool>() != false)
                lock (stored) stored[id] = new JsonArray([.. items.Select(i => i!.DeepClone()), .. outputItems.Select(i => i!.DeepClone())]);
            await Send(ctx, 200, new JsonObject
            {
                ["id"] = id, ["object"] = "response", ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["status"] = answer.Truncated ? "incomplete" : "completed",
                ["incomplete_details"] = answer.Truncated ? new JsonObject { ["reason"] = "max_output_tokens" } : null, ["error"] = null,
                ["model"] = Str(req["model"]), ["output"] = outputItems, ["previous_response_id"] = previous,
                ["reasoning"] = new JsonObject { ["effort"] = effort, ["summary"] = req["reasoning"]?["summary"]?.DeepClone() },
                ["service_tier"] = Str(req["service_tier"]) ?? "default", ["tools"] = tools.DeepClone(),
                ["usage"] = new JsonObject { ["input_tokens"] = sent, ["input_tokens_details"] = new JsonObject { ["cached_tokens"] = 0 },
                    ["output_tokens"] = output + reasoning, ["output_tokens_details"] = new JsonObject { ["reasoning_tokens"] = reasoning }, ["total_tokens"] = sent + output + reasoning }
            });
        });

        app.MapPost("/v1/embeddings", async ctx =>
        {
            var req = await ReadJson(ctx);
            if (await Unauthorized(ctx, req)) return;
            var texts = req!["input"] is JsonArray a ? a.Select(x => Str(x) ?? "").ToList() : Str(req["input"]) is string s ? [s] : new List<string>();
            int dims = Int(req["dimensions"]) ?? (Str(req["model"])?.Contains("large") == true ? 3072 : 1536);
            var refusal = Common(req, texts.Count == 0 || texts.Any(t => t == "") ? new Refusal("input", "'$.input' is invalid. Please check the API reference.") : null)
                ?? (dims < 1 ? new Refusal("dimensions", $"Invalid 'dimensions': integer below minimum value. Expected a value >= 1, but got {dims} instead.", "integer_below_min_value") : null);
            if (refusal != null) { await Error(ctx, 400, refusal); return; }
            int words = texts.Sum(t => Words(t));
            await Send(ctx, 200, new JsonObject
            {
                ["object"] = "list", ["model"] = Str(req["model"]),
                ["data"] = new JsonArray([.. texts.Select((t, i) => (JsonNode)new JsonObject { ["object"] = "embedding", ["index"] = i, ["embedding"] = Embed(t, dims) })]),
                ["usage"] = new JsonObject { ["prompt_tokens"] = words, ["total_tokens"] = words }
            });
        });
    }

    static bool TryGet(Dictionary<string, JsonArray> stored, string id, out JsonArray? items)
    {
        lock (stored) return stored.TryGetValue(id, out items);
    }

    /// <summary>Each word (lower case) adds ±1 at the place its hash picks; the vector is scaled to length 1, so
    /// texts sharing words score a higher cosine similarity.</summary>
    static JsonArray Embed(string text, int dims)
    {
        var v = new double[dims];
        foreach (Match w in Regex.Matches(text.ToLowerInvariant(), @"\w+"))
        {
            uint h = 2166136261;
            foreach (char c in w.Value) h = (h ^ c) * 16777619;
            v[h % (uint)dims] += (h & 0x80000000) == 0 ? 1 : -1;
        }
        double norm = Math.Sqrt(v.Sum(x => x * x));
        return new JsonArray([.. v.Select(x => (JsonNode)Math.Round(norm == 0 ? 0 : x / norm, 6))]);
    }

    /// <summary>The text parts of a content array (of the given type, or "text"/"output_text"), joined by lines.</summary>
    static string Text(JsonNode? content, string type) => string.Join("\n", (content as JsonArray ?? [])
        .Where(p => Str(p?["type"]) is string t && (t == type || t == "text" || t == "output_text")).Select(p => Str(p!["text"])));

    static string Notes(JsonNode? content) => string.Concat((content as JsonArray ?? []).Select(p => Str(p?["type"]) switch
    {
        "image_url" => DataUrlNote(Str(p!["image_url"]?["url"])),
        "input_image" => Str(p!["image_url"]) is string url ? DataUrlNote(url) : $" [image {Str(p["file_id"])}]",
        "input_file" => $" [file {Str(p!["filename"]) ?? Str(p["file_id"])}]",
        _ => ""
    }));

    static async Task<bool> Unauthorized(HttpContext ctx, JsonObject? req)
    {
        if (!ctx.Request.Headers.Authorization.ToString().StartsWith("Bearer "))
            await Error(ctx, 401, new Refusal(null, "You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth (i.e. Authorization: Bearer YOUR_KEY)."));
        else if (req == null) await Error(ctx, 400, new Refusal(null, "We could not parse the JSON body of your request."));
        else return false;
        return true;
    }

    /// <summary>The checks every endpoint makes: a model, the list it needs, and integer settings at their minimum.</summary>
    static Refusal? Common(JsonObject req, Refusal? missing, params (string Key, int Min)[] minimums) =>
        Str(req["model"]) == null ? new Refusal("model", "you must provide a model parameter") : missing
        ?? minimums.Where(m => req[m.Key] != null && (Int(req[m.Key]) ?? int.MinValue) < m.Min)
            .Select(m => new Refusal(m.Key, $"Invalid '{m.Key}': integer below minimum value. Expected a value >= {m.Min}, but got {req[m.Key]!.ToJsonString()} instead.", "integer_below_min_value")).FirstOrDefault()
        ?? Enum(req["service_tier"], "service_tier", Tiers);

    static Refusal? Enum(JsonNode? value, string param, string[] allowed) => value == null || allowed.Contains(Str(value)) ? null
        : new Refusal(param, $"Invalid value: '{value}'. Supported values are: {string.Join(", ", allowed.Select(a => $"'{a}'"))}.", "invalid_value");

    static Task Error(HttpContext ctx, int status, Refusal r) => Send(ctx, status, new JsonObject
        { ["error"] = new JsonObject { ["message"] = r.Message, ["type"] = "invalid_request_error", ["param"] = r.Param, ["code"] = r.Code } });
}
