using System;
using System.Linq;
using System.Text.Json.Nodes;
using LLMAccess.Tools;
using SqlServerStandIn;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    public class ToolCoreTests
    {
        [Fact]
        public void JavaScriptGivesStringAndNumberResultsAndConsoleOutput()
        {
            Assert.Equal("hello world", CoreToolset.ExecuteJavaScript("'hello ' + 'world'"));
            Assert.Equal("2", CoreToolset.ExecuteJavaScript("1+1"));
            string r = CoreToolset.ExecuteJavaScript("console.log('hi ' + 6*7); typeof Streamer.ReadBytes");
            Assert.StartsWith("function```JavaScript Console Output", r);
            Assert.Contains("hi 42", r);
        }

        [Fact]
        public void CalculatorAndNetCodeRunAndReportCompileErrorsAndAMissingMain()
        {
            Assert.Equal(16, CoreToolset.Calc("Math.Abs(-4)*4"));
            Assert.Equal("6", CoreToolset.ExecuteNetCode("public class P { public static string Main() { return (2 * 3).ToString(); } }"));
            Assert.StartsWith("Compilation Errors", Assert.Throws<Exception>(() => CoreToolset.ExecuteNetCode("public class P { int }")).Message);
            Assert.Equal("No entrypoint found, you need a main method.", Assert.Throws<Exception>(() => CoreToolset.ExecuteNetCode("public class P { }")).Message);
        }

        [Fact]
        public void ExecuteSqlGivesEachResultSetAndSqlErrorsAsTheErrorObject()
        {
            try
            {
                CoreToolset.SqlConnectionFactory = null;
                Assert.Contains("connection has not been created", Assert.Throws<Exception>(() => CoreToolset.ExecuteSql("select 1")).Message);

                CoreToolset.SqlConnectionFactory = new MariaDbConnectionFactory();
                JsonObject r = JsonNode.Parse(CoreToolset.ExecuteSql("select 1 as a, null as b; select 'x' as c union select 'y'")).AsObject();
                JsonArray sets = r["resultsets"].AsArray();
                Assert.Equal(2, sets.Count);
                Assert.Equal("result set 2", (string)sets[1]["name"]);
                Assert.Equal("{\"a\":1,\"b\":null}", sets[0]["data_results"][0].ToJsonString());
                Assert.Equal(new[] { "x", "y" }, sets[1]["data_results"].AsArray().Select(v => (string)v["c"]));
                Assert.Null(r["error"]);

                JsonObject e = JsonNode.Parse(CoreToolset.ExecuteSql("select * from llmt_missing")).AsObject();
                Assert.Contains("llmt_missing", (string)e["error"]["sql_message"]);
            }
            finally
            {
                CoreToolset.SqlConnectionFactory = null;
            }
        }

        [Fact]
        public void RollDiceRollsEachDieAndTheDateHasItsFormat()
        {
            JsonArray rolls = JsonNode.Parse(CoreToolset.RollDice("[6,20,6]")).AsArray();
            Assert.Equal(new[] { 6, 20, 6 }, rolls.Select(r => (int)r["die_type"]));
            Assert.All(rolls, r => Assert.InRange((int)r["roll_value"], 1, (int)r["die_type"]));
            Assert.Matches(@"^\S+-\d\d-\d{4} \d\d:\d\d:\d\d [+-]\d\d$", CoreToolset.GetCurrentDateAndTime());
        }
    }
}
