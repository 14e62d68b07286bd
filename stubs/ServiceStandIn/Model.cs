// Shared by the stand-in services: the one answering rule every chat service follows, word counts used as
// token counts, notes on attachments, and small helpers for reading and writing JSON over HTTP.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ServiceStandIn;

/// <summary>What a chat request asks: the last user text (with notes on its attachments), or the tool results
/// the last message carries, and the names of the tools offered.</summary>
public record Turn(string UserText, List<(string Name, string Result)> Results, ISet<string> Tools, string Notes = "");

/// <summary>The model's answer: thinking text, then either Text or a call of Tool with Args.</summary>
public record Answer(string Thinking, string? Text, string? Tool, JsonObject? Args, bool Truncated = false);

static class Model
{
    /// <summary>Writes JSON as the services do, without escaping quotes, '+' or non-ASCII text.</summary>
    public static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>A tool result gives "tool returned: result"; "call tool {json}" with an offered tool gives that
    /// call; anything else gives "You said: text". Text past maxWords words is cut off (Truncated).</summary>
    public static Answer Decide(Turn t, int maxWords = int.MaxValue)
    {
        if (t.Results.Count > 0)
            return Finish($"Thinking about what {string.Join(", ", t.Results.Select(r => r.Name).Distinct())} returned.",
                string.Join("\n", t.Results.Select(r => $"{r.Name} returned: {r.Result}")), maxWords);
        var m = Regex.Match(t.UserText, @"\b(?i:call)\s+([\w.-]+)\s+(?=\{)");
        if (m.Success && t.Tools.Contains(m.Groups[1].Value) && FirstJson(t.UserText[(m.Index + m.Length)..]) is JsonObject args)
            return new Answer($"Thinking about calling {m.Groups[1].Value} with {args.ToJsonString(Relaxed)}.", null, m.Groups[1].Value, args);
        return Finish($"Thinking about what the user said: {t.UserText}", "You said: " + t.UserText + t.Notes, maxWords);
    }

    static Answer Finish(string thinking, string text, int maxWords)
    {
        var words = Regex.Matches(text, @"\S+\s*");
        if (words.Count <= maxWords) return new Answer(thinking, text, null, null);
        return new Answer(thinking, string.Concat(words.Take(Math.Max(maxWords, 0)).Select(w => w.Value)).TrimEnd(), null, null, true);
    }

    /// <summary>The first complete JSON value at the start of text (trailing text is ignored), or null.</summary>
    static JsonNode? FirstJson(string text)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var reader = new Utf8JsonReader(bytes);
            reader.Read();
            reader.Skip();
            return JsonNode.Parse(bytes.AsSpan(0, (int)reader.BytesConsumed));
        }
        catch (JsonException) { return null; }
    }

    public static int Words(string? s) => s == null ? 0 : Regex.Matches(s, @"\S+").Count;

    public static int Words(Answer a) => Words(a.Text) + (a.Tool == null ? 0 : 1 + Words(a.Args!.ToJsonString(Relaxed)));

    /// <summary>Keys whose values are names, ids, enums or binary data rather than text sent to the model.</summary>
    public static readonly HashSet<string> Structural = ["type", "role", "model", "id", "tool_use_id", "tool_call_id", "call_id",
        "media_type", "mime_type", "mimeType", "data", "file_id", "url", "image_url", "signature", "service_tier",
        "reasoning_effort", "effort", "status", "object", "stream", "cache_control", "previous_response_id"];

    /// <summary>Word count of the text values of a request: the stand-in's count of input tokens.</summary>
    public static int SentWords(JsonNode? n) => n switch
    {
        JsonObject o => o.Sum(p => Structural.Contains(p.Key) ? 0 : SentWords(p.Value)),
        JsonArray a => a.Sum(SentWords),
        JsonValue v when v.TryGetValue(out string? s) => Words(s),
        _ => 0
    };

    /// <summary>How the answer mentions an attachment, e.g. " [image/png, 68 bytes]".</summary>
    public static string Note(string? mime, string? base64)
    {
        try { return $" [{mime}, {Convert.FromBase64String(base64 ?? "").Length} bytes]"; }
        catch (FormatException) { return $" [{mime}, unreadable data]"; }
    }

    /// <summary>Note for a data: URL (data:image/png;base64,...).</summary>
    public static string DataUrlNote(string? url)
    {
        var m = Regex.Match(url ?? "", @"^data:([^;,]+)(?:;[^,]*)?,(.*)$", RegexOptions.Singleline);
        return m.Success ? Note(m.Groups[1].Value, m.Groups[2].Value) : $" [image {url}]";
    }

    public static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    public static int? Int(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? (int)d : null;

    public static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..24];

    /// <summary>Splits s into pieces of about size chars, never between the two halves of a surrogate pair.</summary>
    public static IEnumerable<string> Pieces(string s, int size)
    {
        for (int i = 0; i < s.Length;)
        {
            int end = Math.Min(i + Math.Max(size, 1), s.Length);
            if (end < s.Length && char.IsHighSurrogate(s[end - 1])) end++;
            yield return s[i..end];
            i = end;
        }
    }

    public static async Task<JsonObject?> ReadJson(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>Writes a whole reply with its Content-Length (the product's clients read error bodies by it).</summary>
    public static async Task Send(HttpContext ctx, int status, string body, string contentType = "application/json")
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength = bytes.Length;
        await ctx.Response.Body.WriteAsync(bytes);
    }

    public static Task Send(HttpContext ctx, int status, JsonNode body) => Send(ctx, status, body.ToJsonString(Relaxed));

    /// <summary>A data file of the stand-in (embedded from its data folder), e.g. "data/stocks.tsv".</summary>
    public static string? DataText(string name)
    {
        using var s = typeof(Model).Assembly.GetManifestResourceStream(name);
        return s == null ? null : new StreamReader(s).ReadToEnd();
    }

    public static IEnumerable<string> DataNames(string prefix) =>
        typeof(Model).Assembly.GetManifestResourceNames().Where(n => n.StartsWith(prefix)).Order();

    /// <summary>Rows of a tab-separated data file as column name → value.</summary>
    public static List<Dictionary<string, string>> DataTable(string name)
    {
        var lines = DataText(name)!.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var head = lines[0].Split('\t');
        return lines.Skip(1).Select(l => head.Zip(l.Split('\t')).ToDictionary(p => p.First, p => p.Second)).ToList();
    }
}
