using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using LLMAccess;
using LLMAccess.API;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    [Collection("ServiceStandIn")]
    public class OpenAIChatTests
    {
        [Fact]
        public void GptChatsAndSendsReasoningTierMetadataAndUsage()
        {
            GPT gpt = new GPT { UserID = "u1" };
            List<PayloadExchangeEventArgs> seen = new List<PayloadExchangeEventArgs>();
            gpt.PayloadExchange = e => seen.Add(e);

            Assert.Equal("You said: hello there", gpt.SendMessage("hello there"));
            Assert.Equal(new[] { "user", "ai" }, seen.Select(e => e.MessageSource));
            Assert.True((int)gpt.GetUsageData()["completion_tokens"] >= 4 && (int)gpt.GetUsageData()["prompt_tokens"] >= 2);
            Assert.Same(gpt.GetUsageData(), seen[1].UsageData);

            JsonObject next = gpt.GeneratePayload();
            Assert.False(next.ContainsKey("tools"));
            Assert.Equal(("default", "medium", "u1"), ((string)next["service_tier"], (string)next["reasoning_effort"], (string)next["metadata"]["user_id"]));
            Assert.Equal("You said: hello there", (string)next["messages"][1]["content"]);

            GPTUltra ultra = new GPTUltra { EnableThinking = true };
            Assert.Equal(("flex", "xhigh"), ((string)ultra.GeneratePayload()["service_tier"], (string)ultra.GeneratePayload()["reasoning_effort"]));
            ultra.DisableAllReasoning = true;
            Assert.Equal("none", (string)ultra.GeneratePayload()["reasoning_effort"]);
            Assert.Equal("minimal", (string)new GPTNano().GeneratePayload()["reasoning_effort"]);
            Assert.Equal("{}", new GPTNano().GeneratePayload()["metadata"].ToJsonString());
        }

        [Fact]
        public void GptToolCallRunsThroughTheLoopWithAnyKindOfArgument()
        {
            GPT gpt = new GPTNano();
            Calc calc = new Calc();
            gpt.Tools.Add(typeof(Calc), calc);
            List<string> seen = new List<string>();
            gpt.PayloadExchange = e => seen.Add(e.MessageSource + ":" + e.TextContent);

            Assert.Equal("Multiply returned: 42", gpt.SendMessage("call Multiply {\"a\": 6, \"b\": 7, \"note\": [1, {\"x\": 2}]}"));
            Assert.StartsWith("FuncReq:Using function Multiply a=6,  b=7,  note=[", seen[1]);
            Assert.Equal(new[] { "user", "FuncReq", "FuncResp", "ai" }, seen.Select(s => s.Split(':')[0]));
            JsonArray messages = gpt.GeneratePayload()["messages"].AsArray();
            Assert.Equal((string)messages[1]["tool_calls"][0]["id"], (string)messages[2]["tool_call_id"]);
            Assert.Equal(("tool", "42"), ((string)messages[2]["role"], (string)messages[2]["content"]));
            Assert.Equal("Multiply", (string)gpt.GeneratePayload()["tools"][0]["function"]["name"]);

            Assert.Equal("Fail returned: failed: why", gpt.SendMessage("call Fail {\"reason\": \"why\"}"));
        }

        [Fact]
        public void ResponsesApiChatsAndCallsToolsThroughInputItems()
        {
            GPTUltra2 gpt = new GPTUltra2 { EnableThinking = true };
            gpt.Tools.Add(typeof(Calc), new Calc());
            List<string> seen = new List<string>();
            gpt.PayloadExchange = e => seen.Add(e.MessageSource);

            Assert.Equal("You said: hi", gpt.SendMessage("hi"));
            Assert.True((int)gpt.GetUsageData()["output_tokens"] > 0);
            Assert.Equal("Multiply returned: 12", gpt.SendMessage("call Multiply {\"a\": 3, \"b\": 4}"));
            Assert.Equal(new[] { "user", "ai", "user", "FuncReq", "FuncResp", "ai" }, seen);

            JsonObject next = gpt.GeneratePayload();
            Assert.Equal(("gpt-5.2", "xhigh", "flex"), ((string)next["model"], (string)next["reasoning"]["effort"], (string)next["service_tier"]));
            Assert.False(next.ContainsKey("messages") || next.ContainsKey("reasoning_effort"));
            Assert.Equal(("function", "Multiply"), ((string)next["tools"][0]["type"], (string)next["tools"][0]["name"]));
            JsonArray input = next["input"].AsArray();
            Assert.Equal("input_text", (string)input[0]["content"][0]["type"]);
            JsonObject call = input.OfType<JsonObject>().Single(i => (string)i["type"] == "function_call");
            JsonObject output = input.OfType<JsonObject>().Single(i => (string)i["type"] == "function_call_output");
            Assert.Equal(((string)call["call_id"], "12"), ((string)output["call_id"], (string)output["output"]));

            GPTCodex52 codex = new GPTCodex52();
            Assert.Equal("You said: go", codex.SendMessage("go"));
            Assert.Equal(("gpt-5.2-codex", "high"), ((string)codex.GeneratePayload()["model"], (string)codex.GeneratePayload()["reasoning"]["effort"]));
        }

        [Fact]
        public void ErrorReplyComesBackAsTheErrorTextAndStringEntriesTakeRoleAndStandingInstruction()
        {
            string internalError = null;
            GPT gpt = new GPT { Model = null, OnInternalError = e => internalError = e };
            Assert.Contains("(400) Bad Request", gpt.SendMessage("hello"));
            Assert.Contains("you must provide a model parameter", internalError);
            Assert.Contains("(400) Bad Request", new GPTResponseAPI { Model = null }.SendMessage("hello"));

            GPT plain = new GPT { StandingInstructions = " Be brief." };
            plain.History.Add("user", "earlier");
            Assert.Equal("{\"role\":\"user\",\"content\":\"earlier Be brief.\"}", plain.GeneratePayload()["messages"][0].ToJsonString());
            Assert.Equal("You said: hi Be brief.", plain.SendMessage("hi"));
        }

        [Fact]
        public void GptOssSendsFlatContentAndNumCtx()
        {
            GptOssAPI oss = new GptOssAPI();
            Assert.Contains("local", oss.SendMessage("local"));

            JsonObject next = oss.GeneratePayload();
            Assert.Equal(128000, (int)next["options"]["num_ctx"]);
            Assert.Equal("gpt-oss:20b", (string)next["model"]);
            Assert.True(next["messages"].AsArray().All(m => m["content"] is JsonValue));
            Assert.Equal("local", (string)next["messages"][0]["content"]);
        }
    }
}
