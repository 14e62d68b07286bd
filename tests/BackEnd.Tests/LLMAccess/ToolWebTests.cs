using System;
using System.Linq;
using System.Text.Json.Nodes;
using LLMAccess;
using LLMAccess.Tools;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    [Collection("ServiceStandIn")]
    public class ToolWebTests
    {
        [Fact]
        public void SearchGivesTenResultsAndSearchGetNextTheRest()
        {
            JsonObject first = JsonNode.Parse(CoreToolset.SearchInternet("city")).AsObject();
            string[] urls = first["search_results"].AsArray().Select(r => (string)r["url"]).ToArray();
            Assert.Equal(10, urls.Length);
            Assert.All(urls, u => Assert.Contains("/pages/", u));
            Assert.Contains("<b>city</b>", (string)first["search_results"][0]["page_sample_content"]);

            JsonObject next = JsonNode.Parse(CoreToolset.SearchGetNext((string)first["search_id"])).AsObject();
            string[] more = next["search_results"].AsArray().Select(r => (string)r["url"]).ToArray();
            Assert.Equal(2, more.Length);
            Assert.Empty(more.Intersect(urls));
            Assert.StartsWith("Search ID is invalid", Assert.Throws<Exception>(() => CoreToolset.SearchGetNext("nope")).Message);
        }

        [Fact]
        public void StockQuotesComeForEachTickerAlsoWhenTheModelAsks()
        {
            JsonArray quotes = JsonNode.Parse(CoreToolset.GetUSStockQuote("AAPL,msft")).AsArray();
            Assert.Equal(new[] { "AAPL", "MSFT" }, quotes.Select(q => (string)q["symbol"]));
            Assert.Equal(227.52m, (decimal)quotes[0]["price"]);

            ClaudeAPI claude = new ClaudeAPI();
            claude.Tools.Add(typeof(CoreToolset));
            string reply = claude.SendMessage("call GetUSStockQuote {\"tickerList\": \"KO\"}");
            Assert.Equal("KO", (string)JsonNode.Parse(reply.Substring("GetUSStockQuote returned: ".Length))[0]["symbol"]);
        }
    }
}
