using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using BelroMex.Json;
using LLMAccess;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    public class Calc
    {
        public int Calls;

        [LLMToolMethod("Multiply", "Multiplies two numbers.")]
        public double Multiply([LLMToolMethodParameter("The first factor")] double a, [LLMToolMethodParameter("The second factor")] double b)
        {
            Calls++;
            return a * b;
        }

        [LLMToolMethod("Fail", "Always fails.")]
        public static string Fail([LLMToolMethodParameter("Why it fails")] string reason) => throw new InvalidOperationException("failed: " + reason);

        [LLMToolMethod("Touch", "Returns nothing.")]
        public void Touch() => Calls++;
    }

    [Collection("ServiceStandIn")]
    public class ClaudeToolTests
    {
        internal static string Schema(string name) =>
            "{\"name\":\"" + name + "\",\"description\":\"A tool.\",\"input_schema\":{\"type\":\"object\",\"properties\":{}}}";

        static JsonObject[] ToolResults(ClaudeAPI claude) =>
            claude.GeneratePayload()["messages"].AsArray().SelectMany(m => m["content"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>().Where(b => (string)b["type"] == "tool_result").ToArray();

        [Fact]
        public void ToolCallRunsTheToolAndEachReplysRateLimitsAreKeptUnderItsPrompt()
        {
            ClaudeAPI claude = new ClaudeAPI();
            Calc calc = new Calc();
            claude.Tools.Add(typeof(Calc), calc);
            List<string> invoked = new List<string>(), sources = new List<string>();
            claude.Tools.InvokeNotification = e => invoked.Add(e.Tool.ToolMethodMetaData.Name + e.Arguments.ToJsonString());
            claude.PayloadExchange = e => sources.Add(e.MessageSource);

            Assert.Equal(3, claude.Tools.GetSchema().Count);
            foreach (JsonObject schema in claude.Tools.GetSchema())
                Assert.True(JsonSchemaValidation.Validate(schema).IsValid, schema.ToJsonString());

            Assert.Equal("Multiply returned: 42", claude.SendMessage("call Multiply {\"a\": 6, \"b\": 7}"));
            Assert.Equal(new[] { "Multiply{\"a\":6,\"b\":7}" }, invoked);
            Assert.Equal(new[] { "user", "FuncReq", "FuncResp", "ai" }, sources);

            ClaudeRateRequest rates = Assert.Single(claude.RequestRateDetails);
            Assert.Equal("call Multiply {\"a\": 6, \"b\": 7}", rates.Prompt);
            Assert.Equal(2, rates.Count);
            Assert.Equal(4000, rates[1].RequestLimit);
            Assert.True(rates[1].InputTokenRemaining < rates[1].InputTokenLimit);
            Assert.True(rates[1].RequestLimitResetTime > DateTime.Now.AddMinutes(-1));

            claude.StreamResponse = true;
            Assert.Equal("Touch returned: function 'Touch' executed successfully.", claude.SendMessage("call Touch {}"));
            Assert.Equal(2, calc.Calls);
            Assert.Equal(4000, claude.RequestRateDetails[1][1].RequestLimit); // streamed replies keep their headers too
        }

        [Fact]
        public void ExternalToolsUnknownNamesThrowingToolsAndTheInterruptNoticeReachTheModel()
        {
            ClaudeAPI claude = new ClaudeAPI();
            claude.Tools.AddExternal(new ExternalToolDef("Echo", Schema("Echo"), payload => "echo " + payload));
            Assert.Equal("Echo returned: echo {\"text\":\"hi\"}", claude.SendMessage("call Echo {\"text\": \"hi\"}"));

            ExternalToolDef broken = null;
            broken = new ExternalToolDef("Broken", Schema("Broken"), payload => { broken.MarkSchemaAsError("Broken is not set up."); throw new Exception("no config"); });
            claude.Tools.AddExternal(broken);
            Assert.Equal("Broken returned: no config", claude.SendMessage("call Broken {}"));
            JsonObject brokenSchema = claude.GeneratePayload()["tools"].AsArray().OfType<JsonObject>().Single(s => (string)s["name"] == "Broken");
            Assert.Equal("Broken is not set up.", (string)brokenSchema["description"]); // marked during the call, offered from then on
            Assert.True(JsonSchemaValidation.Validate(brokenSchema).IsValid);

            claude.Tools.AddExternal(new ExternalToolDef("Alias", Schema("Ghost"), payload => "never"));
            Assert.Equal("Ghost returned: the name 'Ghost' is not a valid function name.", claude.SendMessage("call Ghost {}"));

            claude.Tools.Add(typeof(Calc), new Calc());
            Assert.Equal("Fail returned: failed: why", claude.SendMessage("call Fail {\"reason\": \"why\"}"));
            Assert.StartsWith("Multiply returned: An element of type 'String' cannot", claude.SendMessage("call Multiply {\"a\": \"six\", \"b\": 7}")); // the conversion error, unwrapped

            claude.UserEmergencyInteruptRequest = true;
            Assert.Contains("USER IS ASKING THAT YOU STOP", claude.SendMessage("call Multiply {\"a\": 1, \"b\": 2}"));
        }

        [Fact]
        public void CullResponseRewritesOnlyTheToolResultWithThatId()
        {
            ClaudeAPI claude = new ClaudeAPI();
            claude.Tools.Add(typeof(Calc), new Calc());
            claude.SendMessage("call Multiply {\"a\": 2, \"b\": 3}");
            claude.SendMessage("call Multiply {\"a\": 4, \"b\": 5}");

            claude.CullResponse((string)ToolResults(claude)[1]["tool_use_id"], "twenty");

            JsonObject[] results = ToolResults(claude);
            Assert.Equal(new[] { "6", "AI summary: twenty" }, results.Select(r => (string)r["content"]));
            Assert.Equal("call Multiply {\"a\": 2, \"b\": 3}", (string)claude.GeneratePayload()["messages"][0]["content"][0]["text"]);
        }
    }
}
