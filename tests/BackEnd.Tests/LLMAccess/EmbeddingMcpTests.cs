using System.Linq;
using System.Text.Json.Nodes;
using LLMAccess;
using LLMAccess.MCP;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    [Collection("ServiceStandIn")]
    public class EmbeddingMcpTests
    {
        readonly ServiceFixture mService;

        public EmbeddingMcpTests(ServiceFixture service) => mService = service;

        [Fact]
        public void EmbedSplitsLongTextIntoOverlappingPackets()
        {
            string text = string.Join(" ", Enumerable.Range(1, 300).Select(i => "w" + i));

            VectorEntryCollection entries = new OpenAIEmbedder("text-embedding-3-small").Embed(text);

            Assert.Equal(3, entries.Count);
            Assert.StartsWith("w1 w2 ", entries[0].Text);
            Assert.StartsWith("w101 w102 ", entries[1].Text);
            Assert.EndsWith("w225 ", entries[1].Text);
            Assert.Equal("w201", entries[2].Text.Split(' ')[0]);
            Assert.EndsWith("w300", entries[2].Text);
            Assert.All(entries, e => Assert.Equal(entries[0].Vector.Length, e.Vector.Length));
            Assert.Equal(1, entries[0].Vector.Sum(v => v * v), 3);
        }

        [Fact]
        public void GetSimilarRanksTheCloserTextFirstWithAndWithoutACondition()
        {
            EmbeddingMgr<string> mgr = new EmbeddingMgr<string>();
            foreach (string t in new[] { "the cat sat on the mat", "stock prices fell sharply today" })
                mgr.Add(t, Embedders.OpenAISmall.Embed(t)[0].Vector);
            mgr.Add("a cat sleeps on a warm mat", JsonNode.Parse(Embedders.OpenAISmall.Embed("a cat sleeps on a warm mat")[0].AsJson()).AsArray());

            double[] query = Embedders.OpenAISmall.Embed("where is the cat on the mat")[0].Vector;
            string[] ranked = mgr.GetSimilar(query).Select(r => r.Content.Content).ToArray();
            Assert.Equal("the cat sat on the mat", ranked[0]);
            Assert.Equal("stock prices fell sharply today", ranked.Last());

            var filtered = mgr.GetSimilar(query, c => c.Contains("stock") || c.Contains("warm")).ToArray();
            Assert.Equal(new[] { "a cat sleeps on a warm mat", "stock prices fell sharply today" }, filtered.Select(r => r.Content.Content));
            Assert.True(filtered[0].Score > filtered[1].Score);
        }

        [Fact]
        public void McpToolListRequestReturnsTheServersTools()
        {
            MCPRequestBase request = MCPRequestBase.CreateToolListRequest();
            Assert.Equal("{}", request.ToJson()["params"].ToJsonString());

            JsonObject reply = JsonNode.Parse(request.Request(mService.Url + "/mcp")).AsObject();

            Assert.Equal("2.0", (string)reply["jsonrpc"]);
            Assert.Contains("get_weather", reply["result"]["tools"].AsArray().Select(t => (string)t["name"]));
        }
    }
}
