// Stands in for the web services the core tools call: Google custom search (GET customsearch/v1) over the pages
// in data/pages, the stock autosuggest and quote services (from data/stocks.tsv), the betting-market site
// (GET markets?_q=, GET market/{slug}, from data/markets.tsv), plain pages for ReadURL (GET pages/{name})
// and an MCP server (POST mcp, JSON-RPC, tools from data/mcp-tools.json).
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ServiceStandIn.Model;

namespace ServiceStandIn;

static class Web
{
    record Page(string Name, string Title, string Text, string[] Words);

    static readonly Lazy<List<Page>> Pages = new(() => DataNames("data/pages/").Select(n =>
    {
        string html = DataText(n)!, text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"<title>.*?</title>", " "), "<[^>]+>", " "));
        text = Regex.Replace(text, @"\s+", " ").Trim();
        return new Page(Path.GetFileNameWithoutExtension(n), WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>").Groups[1].Value), text, WordsOf(text));
    }).ToList());

    static string[] WordsOf(string text) => Regex.Matches(text.ToLowerInvariant(), @"\w+").Select(m => m.Value).ToArray();

    static string Origin(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    public static void Map(WebApplication app)
    {
        // Pages holding any of the words, those with more of the words first (then more hits), ten from start.
        app.MapGet("/customsearch/v1", async ctx =>
        {
            string q = ctx.Request.Query["q"].ToString();
            int start = int.TryParse(ctx.Request.Query["start"], out var s) ? s : 1;
            if (q.Trim() == "" || start < 1 || start > 91)
            { await Send(ctx, 400, new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = "Request contains an invalid argument.", ["status"] = "INVALID_ARGUMENT" } }); return; }
            var words = WordsOf(q).Distinct().ToArray();
            var hits = Pages.Value.Select(p => (Page: p, Found: words.Count(p.Words.Contains), Count: words.Sum(w => p.Words.Count(x => x == w))))
                .Where(h => h.Found > 0).OrderByDescending(h => h.Found).ThenByDescending(h => h.Count).ThenBy(h => h.Page.Name).ToList();
            var items = hits.Skip(start - 1).Take(10).Select(h =>
            {
                var pageWords = h.Page.Text.Split(' ');
                int at = Math.Max(0, Array.FindIndex(pageWords, w => words.Contains(WordsOf(w).FirstOrDefault())) - 5);
                var snippet = pageWords.Skip(at).Take(20).ToArray();
                string link = $"{Origin(ctx)}/pages/{h.Page.Name}";
                return (JsonNode)new JsonObject
                {
                    ["kind"] = "customsearch#result", ["title"] = h.Page.Title, ["htmlTitle"] = WebUtility.HtmlEncode(h.Page.Title), ["link"] = link,
                    ["displayLink"] = ctx.Request.Host.ToString(), ["snippet"] = string.Join(' ', snippet) + " ...",
                    ["htmlSnippet"] = string.Join(' ', snippet.Select(w => words.Contains(WordsOf(w).FirstOrDefault()) ? $"<b>{WebUtility.HtmlEncode(w)}</b>" : WebUtility.HtmlEncode(w))) + " ...",
                    ["formattedUrl"] = link
                };
            }).ToArray();
            var request = new JsonObject { ["title"] = "Custom Search - " + q, ["totalResults"] = hits.Count.ToString(), ["searchTerms"] = q, ["count"] = items.Length, ["startIndex"] = start };
            var queries = new JsonObject { ["request"] = new JsonArray(request) };
            if (start - 1 + 10 < hits.Count) queries["nextPage"] = new JsonArray(new JsonObject { ["searchTerms"] = q, ["count"] = 10, ["startIndex"] = start + 10 });
            var reply = new JsonObject { ["kind"] = "customsearch#search", ["queries"] = queries, ["searchInformation"] = new JsonObject { ["totalResults"] = hits.Count.ToString() } };
            if (items.Length > 0) reply["items"] = new JsonArray(items);
            await Send(ctx, 200, reply);
        });

        // Stocks whose ticker starts with the query or whose name holds it; each one a JSON text, as the service sends.
        app.MapGet("/contentservices-finance.csautosuggest/api/v1/Query", async ctx =>
        {
            string q = ctx.Request.Query["query"].ToString().Trim().ToLowerInvariant();
            int count = int.TryParse(ctx.Request.Query["count"], out var c) ? c : 10;
            var found = DataTable("data/stocks.tsv").Where(r => q != "" && (r["Ticker"].ToLowerInvariant().StartsWith(q) || r["Name"].ToLowerInvariant().Contains(q)))
                .OrderBy(r => r["Ticker"].ToLowerInvariant() == q ? 0 : 1).Take(count)
                .Select(r => (JsonNode)new JsonObject { ["SecId"] = r["SecId"], ["OS001"] = r["Ticker"], ["RT00S"] = r["Ticker"], ["OS01W"] = r["Name"],
                    ["FriendlyName"] = r["Name"], ["ExName"] = r["Exchange"], ["LS01Z"] = "US" }.ToJsonString(Relaxed));
            await Send(ctx, 200, new JsonObject { ["data"] = new JsonObject { ["stocks"] = new JsonArray([.. found]) } });
        });

        app.MapGet("/service/Finance/Quotes", async ctx =>
        {
            if (ctx.Request.Query["apikey"].ToString() == "") { await Send(ctx, 401, new JsonObject { ["error"] = "apikey is required" }); return; }
            var table = DataTable("data/stocks.tsv");
            var quotes = ctx.Request.Query["ids"].ToString().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(id => table.FirstOrDefault(r => r["SecId"] == id)).Where(r => r != null).Select(r =>
                {
                    decimal D(string k) => decimal.Parse(r![k], CultureInfo.InvariantCulture);
                    return (JsonNode)new JsonObject
                    {
                        ["instrumentId"] = r!["SecId"], ["symbol"] = r["Ticker"], ["displayName"] = r["Name"], ["exchangeName"] = r["Exchange"], ["currency"] = "USD",
                        ["price"] = D("Price"), ["pricePreviousClose"] = D("PrevClose"), ["priceChange"] = D("Price") - D("PrevClose"),
                        ["priceChangePercent"] = Math.Round((D("Price") - D("PrevClose")) / D("PrevClose") * 100, 2), ["priceDayOpen"] = D("Open"),
                        ["priceDayHigh"] = D("High"), ["priceDayLow"] = D("Low"), ["accumulatedVolume"] = long.Parse(r["Volume"]),
                        ["timeLastTraded"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                    };
                });
            await Send(ctx, 200, new JsonArray([.. quotes]));
        });

        // Markets whose titles hold all the words of _q, as an HTML page linking each market's own page.
        app.MapGet("/markets", async ctx =>
        {
            string q = ctx.Request.Query["_q"].ToString();
            var words = WordsOf(q);
            var rows = DataTable("data/markets.tsv").Where(r => words.All(WordsOf(r["Title"]).Contains)).ToList();
            string list = rows.Count == 0 ? $"<p>No markets found for \"{WebUtility.HtmlEncode(q)}\".</p>"
                : "<ul>\n" + string.Concat(rows.Select(r => $"<li><a href=\"/market/{r["Slug"]}\">{WebUtility.HtmlEncode(r["Title"])}</a> {Odds(r)}</li>\n")) + "</ul>";
            await Send(ctx, 200, Html($"Markets: {q}", $"<h1>Markets matching \"{WebUtility.HtmlEncode(q)}\"</h1>\n<p>{rows.Count} markets</p>\n{list}"), "text/html; charset=utf-8");
        });

        app.MapGet("/market/{slug}", async (HttpContext ctx) =>
        {
            var r = DataTable("data/markets.tsv").FirstOrDefault(r => r["Slug"] == (string)ctx.Request.RouteValues["slug"]!);
            if (r == null) { await Send(ctx, 404, Html("Not found", "<h1>Market not found</h1>"), "text/html; charset=utf-8"); return; }
            await Send(ctx, 200, Html(r["Title"], $"<h1>{WebUtility.HtmlEncode(r["Title"])}</h1>\n<p>{Odds(r)}</p>\n<p><a href=\"/markets?_q=\">All markets</a></p>"), "text/html; charset=utf-8");
        });

        app.MapGet("/pages/{name}", async (HttpContext ctx) =>
        {
            string name = Path.GetFileNameWithoutExtension((string)ctx.Request.RouteValues["name"]!);
            string? html = DataText($"data/pages/{name}.html");
            await Send(ctx, html == null ? 404 : 200, html ?? Html("Not found", $"<h1>No page {WebUtility.HtmlEncode(name)}</h1>"), "text/html; charset=utf-8");
        });

        app.MapPost("/mcp", async ctx =>
        {
            var req = await ReadJson(ctx);
            JsonNode? id = req?["id"]?.DeepClone();
            JsonObject Reply(string key, JsonNode value) => new() { ["jsonrpc"] = "2.0", ["id"] = id, [key] = value };
            JsonObject Fault(int code, string message) => Reply("error", new JsonObject { ["code"] = code, ["message"] = message });
            if (req == null) { await Send(ctx, 400, Fault(-32700, "Parse error")); return; }
            if (Str(req["jsonrpc"]) != "2.0" || Str(req["method"]) == null || (req["params"] != null && req["params"] is not (JsonObject or JsonArray)))
            { await Send(ctx, 400, Fault(-32600, "Invalid Request: jsonrpc must be \"2.0\", method a string and params an object")); return; }
            var reply = Str(req["method"]) switch
            {
                "initialize" => Reply("result", new JsonObject { ["protocolVersion"] = Str(req["params"]?["protocolVersion"]) ?? "2025-06-18",
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() }, ["serverInfo"] = new JsonObject { ["name"] = "ServiceStandIn", ["version"] = "1.0" } }),
                "tools/list" => Reply("result", new JsonObject { ["tools"] = JsonNode.Parse(DataText("data/mcp-tools.json")!) }),
                var m => Fault(-32601, $"Method not found: {m}")
            };
            await Send(ctx, 200, reply);
        });
    }

    static string Odds(Dictionary<string, string> r)
    {
        decimal yes = decimal.Parse(r["Yes"], CultureInfo.InvariantCulture);
        return string.Create(CultureInfo.InvariantCulture, $"Yes {yes * 100:0}% · No {(1 - yes) * 100:0}% · ${long.Parse(r["Volume"]):N0} Vol. · Ends {DateTime.Parse(r["Ends"], CultureInfo.InvariantCulture):MMM d, yyyy}");
    }

    static string Html(string title, string body) =>
        $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>\n<body>\n{body}\n</body></html>\n";
}
