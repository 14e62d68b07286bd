using System.IO;
using System.Text.Json.Nodes;
using LLMAccess.Tools;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    /// <summary>The tools that run Python (one embedded interpreter per process), one after another.</summary>
    public class ToolPythonTests
    {
        [Fact]
        public void RunPythonGivesTheOutputAndResultInItsFolderOrTheError()
        {
            string dir = Path.Combine(Path.GetTempPath(), "llmt_py");
            JsonObject r = JsonNode.Parse(CoreToolset.RunPython(dir, "import os\nx = 6 * 7\nprint(os.getcwd())\nx")).AsObject();
            Assert.Equal(dir + "\n42", (string)r["results"]);
            JsonObject e = JsonNode.Parse(CoreToolset.RunPython(dir, "1/0")).AsObject();
            Assert.Contains("division by zero", (string)e["error"]);
        }
    }
}
