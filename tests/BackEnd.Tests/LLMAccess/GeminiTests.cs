using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BackEnd.Tests.BelroMex;
using LLMAccess;
using LLMAccess.API;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    [Collection("ServiceStandIn")]
    public class GeminiTests
    {
        [Fact]
        public void GeminiChatsPlainAndStreamedWithAnnouncements()
        {
            GeminiAPI gemini = new Gemini3 { StandingInstructions = "Be brief." };
            List<string> seen = new List<string>();
            gemini.PayloadExchange = e => seen.Add(e.MessageSource + ":" + e.TextContent);

            Assert.Equal("You said: hello", gemini.SendMessage("hello"));
            gemini.StreamResponse = true;
            string text = "a longer reply that the stand-in splits over several data segments";
            Assert.Equal("You said: " + text, gemini.SendMessage(text));

            Assert.Equal(new[] { "user:hello", "ai:You said: hello", "user:" + text, "ai:You said: " + text }, seen);
            JsonObject next = gemini.GeneratePayload();
            Assert.Equal(4, next["contents"].AsArray().Count);
            Assert.Equal("model", (string)next["contents"][3]["role"]);
            Assert.Equal("Be brief.", (string)next["system_instruction"]["parts"][0]["text"]);
            Assert.Equal("You said: hi", new GeminiFlashAPI { StreamResponse = true }.SendMessage("hi"));
        }

        [Fact]
        public void GeminiFunctionCallRunsAndItsReplyGoesBack()
        {
            GeminiAPI gemini = new GeminiAPI();
            gemini.Tools.Add(typeof(Calc), new Calc());
            List<string> seen = new List<string>();
            gemini.PayloadExchange = e => seen.Add(e.MessageSource);

            Assert.Equal("Multiply returned: 42", gemini.SendMessage("call Multiply {\"a\": 6, \"b\": 7}"));
            Assert.Equal(new[] { "user", "FuncReq", "FuncResp", "ai" }, seen);
            JsonArray contents = gemini.GeneratePayload()["contents"].AsArray();
            Assert.Equal("Multiply", (string)contents[1]["parts"][0]["functionCall"]["name"]);
            Assert.Equal("42", (string)contents[2]["parts"][0]["functionResponse"]["response"]["result"]);
            Assert.Equal("Multiply", (string)gemini.GeneratePayload()["tools"][0]["function_declarations"][0]["name"]);

            gemini.Tools.AddExternal(new ExternalToolDef("Echo", ClaudeToolTests.Schema("Echo"), p => "echo " + p));
            Assert.Equal("Echo returned: echo {\"text\":\"hi\"}", gemini.SendMessage("call Echo {\"text\": \"hi\"}"));
        }

        [Fact]
        public void UnknownAndThrowingFunctionsReplyWithTheirErrors()
        {
            GeminiAPI gemini = new GeminiAPI { UserEmergencyInteruptRequest = true };
            gemini.Tools.Add(typeof(Calc), new Calc());
            JsonObject content = JsonNode.Parse("{\"role\":\"model\",\"parts\":[{\"text\":\"Hi\"},{\"text\":\" there\"}," +
                "{\"functionCall\":{\"name\":\"Nope\",\"args\":{}}},{\"functionCall\":{\"name\":\"Fail\",\"args\":{\"reason\":\"why\"}}}," +
                "{\"functionCall\":{\"name\":\"Touch\",\"args\":{}}},{\"functionCall\":{\"name\":\"Multiply\",\"args\":{\"a\":2,\"b\":3}}}]}").AsObject();

            ProcessResponseGemini step = new ProcessResponseGemini(gemini, content, gemini.Tools);

            Assert.Equal((ResponseAction.Submit, "Hi there", "user"), (step.Action, step.Text, (string)step.ReplyPayload["role"]));
            JsonNode[] replies = step.ReplyPayload["parts"].AsArray().Select(p => p["functionResponse"]["response"]).ToArray();
            Assert.Equal("the name 'Nope' is not a valid function name.", (string)replies[0]["result"]);
            Assert.Equal(("failed to execute function Fail", "failed: why"), ((string)replies[1]["text"], (string)replies[1]["error_message"]));
            Assert.Equal("function 'Touch' executed successfully.", (string)replies[2]["result"]);
            Assert.StartsWith("6\r\n\r\n****** USER IS ASKING", (string)replies[3]["result"]);

            ProcessResponseGemini plain = new ProcessResponseGemini(gemini, JsonNode.Parse("{\"parts\":[{\"text\":\"ok\"}]}").AsObject(), gemini.Tools);
            Assert.Equal((ResponseAction.Return, "model", null), (plain.Action, plain.Role, plain.ReplyPayload));
            ProcessResponseGemini noParts = new ProcessResponseGemini(gemini, JsonNode.Parse("{\"role\":\"model\"}").AsObject(), gemini.Tools);
            Assert.Equal((ResponseAction.Return, ""), (noParts.Action, noParts.Text));
        }

        class GeminiAt : GeminiAPI
        {
            public string Url;
            protected override string GetBaseAPIUrl() => Url;
        }

        [Fact]
        public async Task ReplyWithoutCandidateContentEndsTheTurnAfterOneRequest()
        {
            const string blocked = "{\"promptFeedback\":{\"blockReason\":\"SAFETY\"}}";
            int sent = 0;
            await using WebApplication host = await LocalHost.Start(ctx => { Interlocked.Increment(ref sent); return ctx.Response.WriteAsync(blocked); });
            string internalError = null;
            GeminiAPI gemini = new GeminiAt { Url = host.Url("/"), OnInternalError = e => internalError = e };

            Task<string> turn = Task.Run(() => gemini.SendMessage("hello"));
            Assert.True(turn.Wait(10000));
            Assert.Equal((1, blocked), (sent, turn.Result));
            Assert.EndsWith(blocked, internalError);
        }
    }
}
