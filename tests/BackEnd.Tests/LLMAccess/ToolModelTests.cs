using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using LLMAccess;
using LLMAccess.Tools;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    [Collection("ServiceStandIn")]
    public class ToolModelTests
    {
        [Fact]
        public void TheModelCallsTheCoreTools()
        {
            ClaudeAPI claude = new ClaudeAPI();
            claude.Tools.Add(typeof(CoreToolset));

            Assert.Equal("ExecJavaScript returned: 2", claude.SendMessage("call ExecJavaScript {\"script\": \"1+1\"}"));
            Assert.Equal("Calculator returned: 16", claude.SendMessage("call Calculator {\"expression\": \"Math.Abs(-4)*4\"}"));
            string dice = claude.SendMessage("call RollDice {\"dieList\": \"[20]\"}");
            Assert.Equal(20, (int)JsonNode.Parse(dice.Substring("RollDice returned: ".Length))[0]["die_type"]);
            Assert.Matches(@"^GetCurrentDateAndTime returned: \S+-\d\d-\d{4} ", claude.SendMessage("call GetCurrentDateAndTime {}"));

            // the model is told the C# forms that Calculator evaluates
            string told = (string)claude.GeneratePayload()["tools"].AsArray().Single(t => (string)t["name"] == "Calculator")["input_schema"]["properties"]["expression"]["description"];
            Assert.True(told.Contains("Math.Pow(x, y)") && told.Contains("Math.Abs(-4)*4") && !told.Contains('^'), told);
            Assert.Equal("Calculator returned: 1024", claude.SendMessage("call Calculator {\"expression\": \"Math.Pow(2, 10)\"}"));
        }

        [Fact]
        public void AScheduledInteruptSendsItsMessageAndACancelledOneDoesNot()
        {
            ClaudeAPI claude = new ClaudeAPI();
            claude.Tools.Add(typeof(CoreToolset));
            BlockingCollection<string> notes = new BlockingCollection<string>();
            CoreToolset.API = claude;
            CoreToolset.NotifyOfInterupt = notes.Add;
            try
            {
                string id = claude.SendMessage("call ScheduleInteruptAt {\"hours\": 0, \"minutes\": 0, \"seconds\": 1, \"messageToAI\": \"check the oven\"}");
                Assert.Matches("^ScheduleInteruptAt returned: [0-9a-f-]{36}$", id);
                Assert.True(notes.TryTake(out string note, 15000));
                Assert.Equal("You said: This is your scheduled interupt about: check the oven", note);

                string cancelled = CoreToolset.InteruptAt(0, 0, 2, "never");
                Thread.Sleep(500);
                Assert.StartsWith("CancelInterupt returned:", claude.SendMessage("call CancelInterupt {\"id\": \"" + cancelled + "\"}"));
                Assert.False(notes.TryTake(out _, 3000));
            }
            finally
            {
                CoreToolset.API = null;
                CoreToolset.NotifyOfInterupt = null;
            }
        }
    }
}
