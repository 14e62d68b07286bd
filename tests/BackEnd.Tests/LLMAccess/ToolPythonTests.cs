using System.IO;
using System.Text.Json.Nodes;
using LLMAccess;
using LLMAccess.Tools;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    /// <summary>The tools that run Python (one embedded interpreter per process), one after another.</summary>
    [Collection("ServiceStandIn")]
    public class ToolPythonTests
    {
        readonly ServiceFixture mService;

        public ToolPythonTests(ServiceFixture service)
        {
            mService = service;
        }

        [Fact]
        public void RunPythonGivesTheOutputAndResultInItsFolderOrTheError()
        {
            string dir = Path.Combine(Path.GetTempPath(), "llmt_py");
            JsonObject r = JsonNode.Parse(CoreToolset.RunPython(dir, "import os\nx = 6 * 7\nprint(os.getcwd())\nx")).AsObject();
            Assert.Equal(dir + "\n42", (string)r["results"]);
            JsonObject e = JsonNode.Parse(CoreToolset.RunPython(dir, "1/0")).AsObject();
            Assert.Contains("division by zero", (string)e["error"]);
        }

        [Fact]
        public void ReadUrlGivesThePagesTextAndLinksOrTheError()
        {
            JsonObject page = JsonNode.Parse(CoreToolset.ReadUrl(mService.Url.TrimEnd('/') + "/pages/paris")).AsObject();
            Assert.Contains("Paris is the capital city of France.", (string)page["content"]);
            JsonObject link = Assert.Single(page["links"].AsArray()).AsObject();
            Assert.Equal(("Lyon", mService.Url.TrimEnd('/') + "/pages/lyon"), ((string)link["text"], (string)link["url"]));

            Assert.Contains("invalid argument", (string)JsonNode.Parse(CoreToolset.ReadUrl("no url")).AsObject()["error"]);
        }

        [Fact]
        public void SearchBettingMarketsHandsTheMarketPageToAnotherAgent()
        {
            ClaudeAPI claude = new ClaudeAPI();
            claude.Tools.Add(typeof(CoreToolset));
            CoreToolset.API = claude;
            try
            {
                string reply = claude.SendMessage("call SearchBettingMarkets {\"keyWords\": \"world cup\", \"descriptionOfWhatYouAreLookingToGet\": \"who wins\"}");
                Assert.StartsWith("SearchBettingMarkets returned: You said: In the following results you are requested to look for:who wins", reply);
                Assert.Contains("Will Spain win the World Cup?", reply);
                Assert.Contains("/market/france-wins-world-cup", reply);
                Assert.DoesNotContain("Mars", reply);
            }
            finally
            {
                CoreToolset.API = null;
            }
        }
    }
}
