// Stands in for the Claude (Anthropic) API: POST v1/messages (plain JSON, or server-sent events with stream: true),
// POST v1/messages/count_tokens, the files API (list paged, upload multipart, delete; kept in memory) and the
// anthropic-ratelimit-* headers on message replies. Cache markers give cache_creation/cache_read token counts.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static ServiceStandIn.Model;

namespace ServiceStandIn;

static class Claude
{
    const int RequestLimit = 4000, InputLimit = 2_000_000, OutputLimit = 400_000;
    const string FilesBeta = "files-api-2025-04-14";

    /// <summary>Use of the per-minute rate limits in the current minute.</summary>
    class Rate { public DateTime Window; public int Requests, Input, Output; }

    public static void Map(WebApplication app)
    {
        var files = new List<JsonObject>();   // newest first, as the files API lists them
        var cached = new HashSet<string>();   // prompt prefixes written to the cache
        var rate = new Rate();

        app.MapPost("/v1/messages", async ctx =>
        {
            var req = await ReadJson(ctx);
            var accepted = await Refused(ctx, req, files, false);
            if (accepted == null) return;
            var (turn, max) = accepted.Value;
            var (input, created, read) = CacheCount(req!, cached);
            int? budget = ThinkingBudget(req!);
            if (!RateHeaders(ctx, rate, input + created + read))
            { await Error(ctx, 429, "rate_limit_error", "This request would exceed the rate limit for your organization."); return; }

            var answer = Decide(turn, max - (budget ?? 0));
            var content = new JsonArray();
            if (budget != null) content.Add(new JsonObject { ["type"] = "thinking", ["thinking"] = answer.Thinking, ["signature"] = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(answer.Thinking))) });
            if (answer.Text != null) content.Add(new JsonObject { ["type"] = "text", ["text"] = answer.Text });
            if (answer.Tool != null) content.Add(new JsonObject { ["type"] = "tool_use", ["id"] = NewId("toolu_"), ["name"] = answer.Tool, ["input"] = answer.Args!.DeepClone() });
            int output = Words(answer) + (budget == null ? 0 : Words(answer.Thinking));
            lock (rate) rate.Output += output;
            var message = new JsonObject { ["id"] = NewId("msg_"), ["type"] = "message", ["role"] = "assistant", ["model"] = Str(req!["model"]), ["content"] = content,
                ["stop_reason"] = answer.Tool != null ? "tool_use" : answer.Truncated ? "max_tokens" : "end_turn", ["stop_sequence"] = null,
                ["usage"] = new JsonObject { ["input_tokens"] = input, ["cache_creation_input_tokens"] = created, ["cache_read_input_tokens"] = read, ["output_tokens"] = output } };
            if (req!["stream"]?.GetValue<bool>() == true) await SendEvents(ctx, message);
            else await Send(ctx, 200, message);
        });

        app.MapPost("/v1/messages/count_tokens", async ctx =>
        {
            var req = await ReadJson(ctx);
            if (await Refused(ctx, req, files, true) == null) return;
            var (input, created, read) = CacheCount(req!, []);
            await Send(ctx, 200, new JsonObject { ["input_tokens"] = input + created + read });
        });

        app.MapGet("/v1/files", async ctx =>
        {
            if (await FilesRefused(ctx)) return;
            int limit = int.TryParse(ctx.Request.Query["limit"], out var l) ? l : 20;
            if (limit < 1 || limit > 1000) { await Error(ctx, 400, "invalid_request_error", "limit: Input should be between 1 and 1000"); return; }
            string after = ctx.Request.Query["after_id"].ToString();
            JsonObject page;
            lock (files)
            {
                int start = after == "" ? 0 : files.FindIndex(f => Str(f["id"]) == after) is int i and >= 0 ? i + 1 : files.Count;
                var items = files.Skip(start).Take(limit).Select(f => f.DeepClone()).ToArray();
                page = new JsonObject { ["data"] = new JsonArray(items), ["has_more"] = start + items.Length < files.Count,
                    ["first_id"] = items.FirstOrDefault()?["id"]?.DeepClone(), ["last_id"] = items.LastOrDefault()?["id"]?.DeepClone() };
            }
            await Send(ctx, 200, page);
        });

        app.MapPost("/v1/files", async ctx =>
        {
            if (await FilesRefused(ctx)) return;
            var file = ctx.Request.HasFormContentType ? (await ctx.Request.ReadFormAsync()).Files["file"] : null;
            if (file == null) { await Error(ctx, 400, "invalid_request_error", "file: Field required (multipart/form-data)"); return; }
            var entry = new JsonObject { ["type"] = "file", ["id"] = NewId("file_"), ["filename"] = file.FileName, ["mime_type"] = file.ContentType,
                ["size_bytes"] = file.Length, ["created_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture), ["downloadable"] = false };
            lock (files) files.Insert(0, entry);
            await Send(ctx, 200, entry);
        });

        app.MapDelete("/v1/files/{id}", async (HttpContext ctx) =>
        {
            if (await FilesRefused(ctx)) return;
            string id = (string)ctx.Request.RouteValues["id"]!;
            int removed;
            lock (files) removed = files.RemoveAll(f => Str(f["id"]) == id);
            if (removed == 0) await Error(ctx, 404, "not_found_error", $"File not found: {id}");
            else await Send(ctx, 200, new JsonObject { ["id"] = id, ["type"] = "file_deleted" });
        });
    }

    /// <summary>Counts the request in this minute's use and writes the anthropic-ratelimit-* headers (limit, remaining,
    /// reset for requests, input and output tokens); false when a limit is passed.</summary>
    static bool RateHeaders(HttpContext ctx, Rate rate, int input)
    {
        lock (rate)
        {
            var now = DateTime.UtcNow;
            var window = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            if (window != rate.Window) { rate.Window = window; rate.Requests = rate.Input = rate.Output = 0; }
            rate.Requests++;
            rate.Input += input;
            string reset = window.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            foreach (var (name, limit, used) in new[] { ("requests", RequestLimit, rate.Requests), ("input-tokens", InputLimit, rate.Input), ("output-tokens", OutputLimit, rate.Output) })
            {
                ctx.Response.Headers[$"anthropic-ratelimit-{name}-limit"] = limit.ToString();
                ctx.Response.Headers[$"anthropic-ratelimit-{name}-remaining"] = Math.Max(0, limit - used).ToString();
                ctx.Response.Headers[$"anthropic-ratelimit-{name}-reset"] = reset;
            }
            ctx.Response.Headers["request-id"] = NewId("req_");
            return rate.Requests <= RequestLimit && rate.Input <= InputLimit && rate.Output <= OutputLimit;
        }
    }

    static Task Error(HttpContext ctx, int status, string type, string message) =>
        Send(ctx, status, new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } });

    static async Task<bool> FilesRefused(HttpContext ctx)
    {
        if (!ctx.Request.Headers.ContainsKey("x-api-key")) await Error(ctx, 401, "authentication_error", "x-api-key header is required");
        else if (!ctx.Request.Headers["anthropic-beta"].ToString().Contains(FilesBeta)) await Error(ctx, 400, "invalid_request_error", $"The files API requires the anthropic-beta header {FilesBeta}.");
        else return false;
        return true;
    }

    static IEnumerable<JsonObject> Blocks(JsonNode? message) => (message?["content"] as JsonArray)?.OfType<JsonObject>() ?? [];

    static string? ToolUseName(JsonNode? message, string? id) => Str(message?["role"]) != "assistant" ? null :
        Blocks(message).Where(b => Str(b["type"]) == "tool_use" && Str(b["id"]) == id).Select(b => Str(b["name"])).FirstOrDefault();

    static int? ThinkingBudget(JsonObject req) => Str(req["thinking"]?["type"]) == "enabled" ? Int(req["thinking"]!["budget_tokens"]) ?? 0 : null;

    /// <summary>Checks the request as the service does and answers a refusal; else returns the turn and max_tokens.</summary>
    static async Task<(Turn, int)?> Refused(HttpContext ctx, JsonObject? req, List<JsonObject> files, bool counting)
    {
        string? error = null;
        if (!ctx.Request.Headers.ContainsKey("x-api-key")) { await Error(ctx, 401, "authentication_error", "x-api-key header is required"); return null; }
        int max = Int(req?["max_tokens"]) ?? 0;
        int? budget = req == null ? null : ThinkingBudget(req);
        var msgs = req?["messages"] as JsonArray;
        if (req == null) error = "The request body is not valid JSON.";
        else if (Str(req["model"]) == null) error = "model: Field required";
        else if (!counting && max < 1) error = "max_tokens: Input should be greater than or equal to 1";
        else if (msgs == null || msgs.Count == 0) error = "messages: at least one message is required";
        else if (budget < 1024) error = "thinking.enabled.budget_tokens: Input should be greater than or equal to 1024";
        else if (!counting && budget >= max) error = "`max_tokens` must be greater than `thinking.budget_tokens`";
        for (int i = 0; error == null && i < msgs!.Count; i++)
        {
            if (Str(msgs[i]?["role"]) is not ("user" or "assistant")) error = $"messages.{i}.role: Input should be 'user' or 'assistant'";
            foreach (var b in Blocks(msgs[i]))
            {
                string? id = Str(b["tool_use_id"]), fileId = Str(b["source"]?["file_id"]);
                if (Str(b["type"]) == "tool_result" && ToolUseName(i > 0 ? msgs[i - 1] : null, id) == null)
                    error = $"messages.{i}.content: unexpected `tool_use_id` found in `tool_result` blocks: {id}. Each `tool_result` block must have a corresponding `tool_use` block in the previous message.";
                if (Str(b["source"]?["type"]) == "file" && FindFile(files, fileId) == null)
                    error = $"messages.{i}.content: file not found: {fileId}";
            }
        }
        if (error != null) { await Error(ctx, 400, "invalid_request_error", error); return null; }

        var tools = new HashSet<string>((req!["tools"] as JsonArray ?? []).Select(t => Str(t?["name"]) ?? ""));
        var results = Blocks(msgs![^1]).Where(b => Str(b["type"]) == "tool_result")
            .Select(b => (ToolUseName(msgs.Count > 1 ? msgs[^2] : null, Str(b["tool_use_id"]))!, Str(b["content"]) ?? string.Join("\n",
                (b["content"] as JsonArray ?? []).Where(c => Str(c?["type"]) == "text").Select(c => Str(c!["text"]))))).ToList();
        var user = msgs.LastOrDefault(m => Str(m?["role"]) == "user");
        string text = Str(user?["content"]) ?? string.Join("\n", Blocks(user).Where(b => Str(b["type"]) == "text").Select(b => Str(b["text"])));
        string notes = string.Concat(Blocks(user).Select(b => Str(b["source"]?["type"]) == "file"
            ? FindFile(files, Str(b["source"]!["file_id"])) is JsonObject f ? $" [{Str(b["type"])} {Str(f["filename"])}, {f["size_bytes"]} bytes]" : ""
            : Str(b["type"]) is "image" or "document" ? Note(Str(b["source"]?["media_type"]), Str(b["source"]?["data"])) : ""));
        return (new Turn(text, results, tools, notes), max);
    }

    static JsonObject? FindFile(List<JsonObject> files, string? id)
    {
        lock (files) return files.FirstOrDefault(f => Str(f["id"]) == id);
    }

    /// <summary>Words sent, walking tools, system and messages in the order the service caches them. The words
    /// up to the last cache_control marker are read from the cache when that prefix (or the longest earlier marked
    /// prefix) was sent before, and written to it otherwise; the rest are plain input.</summary>
    static (int Input, int Created, int Read) CacheCount(JsonObject req, HashSet<string> cached)
    {
        var text = new StringBuilder(Str(req["model"]));
        var marks = new List<(int Words, string Key)>();
        int words = 0;
        void Walk(JsonNode? n)
        {
            if (n is JsonObject o)
            {
                foreach (var p in o) if (!Structural.Contains(p.Key)) Walk(p.Value);
                if (o.ContainsKey("cache_control")) marks.Add((words, text.ToString()));
            }
            else if (n is JsonArray a) foreach (var x in a) Walk(x);
            else if (Str(n) is string s) { words += Words(s); text.Append('\u0001').Append(s); }
        }
        Walk(req["tools"]); Walk(req["system"]); Walk(req["messages"]);
        if (marks.Count == 0) return (words, 0, 0);
        int read = 0;
        lock (cached)
        {
            for (int i = marks.Count - 1; i >= 0 && read == 0; i--) if (cached.Contains(marks[i].Key)) read = marks[i].Words;
            foreach (var m in marks) cached.Add(m.Key);
        }
        return (words - marks[^1].Words, marks[^1].Words - read, read);
    }

    /// <summary>Sends the message as the service streams it: message_start, then for each block content_block_start,
    /// its deltas and content_block_stop, then message_delta and message_stop.</summary>
    static async Task SendEvents(HttpContext ctx, JsonObject message)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        async Task Event(string name, JsonObject data)
        {
            var o = new JsonObject { ["type"] = name };
            foreach (var (key, value) in data.ToList()) { data.Remove(key); o[key] = value; }
            await ctx.Response.WriteAsync($"event: {name}\ndata: {o.ToJsonString(Relaxed)}\n\n");
            await ctx.Response.Body.FlushAsync();
        }
        var start = (JsonObject)message.DeepClone();
        start["content"] = new JsonArray();
        start["stop_reason"] = null;
        start["usage"]!["output_tokens"] = 1;
        await Event("message_start", new JsonObject { ["message"] = start });
        var blocks = (JsonArray)message["content"]!;
        for (int i = 0; i < blocks.Count; i++)
        {
            var block = (JsonObject)blocks[i]!;
            string type = Str(block["type"])!;
            var (field, deltaType, whole) = type switch
            {
                "thinking" => ("thinking", "thinking_delta", Str(block["thinking"])!),
                "tool_use" => ("partial_json", "input_json_delta", block["input"]!.ToJsonString(Relaxed)),
                _ => ("text", "text_delta", Str(block["text"])!)
            };
            var empty = (JsonObject)block.DeepClone();
            empty.Remove("signature");
            if (type == "tool_use") empty["input"] = new JsonObject(); else empty[field] = "";
            await Event("content_block_start", new JsonObject { ["index"] = i, ["content_block"] = empty });
            foreach (var piece in whole == "" ? [""] : Pieces(whole, 12))
                await Event("content_block_delta", new JsonObject { ["index"] = i, ["delta"] = new JsonObject { ["type"] = deltaType, [field] = piece } });
            if (block["signature"] != null)
                await Event("content_block_delta", new JsonObject { ["index"] = i, ["delta"] = new JsonObject { ["type"] = "signature_delta", ["signature"] = block["signature"]!.DeepClone() } });
            await Event("content_block_stop", new JsonObject { ["index"] = i });
        }
        await Event("message_delta", new JsonObject { ["delta"] = new JsonObject { ["stop_reason"] = message["stop_reason"]!.DeepClone(), ["stop_sequence"] = null },
            ["usage"] = new JsonObject { ["output_tokens"] = message["usage"]!["output_tokens"]!.DeepClone() } });
        await Event("message_stop", new JsonObject());
    }
}
