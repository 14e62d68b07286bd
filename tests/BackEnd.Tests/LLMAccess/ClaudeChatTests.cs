using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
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
    public class ClaudeChatTests
    {
        internal static byte[] Png()
        {
            using Bitmap bmp = new Bitmap(2, 2);
            bmp.SetPixel(0, 0, Color.Red);
            MemoryStream ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }

        [Fact]
        public void ChatPlainThenStreamedCarriesHistoryInstructionsAndAnnouncements()
        {
            Haiku claude = new Haiku { StandingInstructions = "Be brief.", DynamicContentHandler = () => "It is noon." };
            List<string> seen = new List<string>();
            claude.PayloadExchange = e => seen.Add(e.MessageSource + ":" + e.TextContent);

            Assert.Equal("You said: hello", claude.SendMessage("hello"));
            claude.StreamResponse = true;
            Assert.Equal("You said: again", claude.SendMessage("again"));

            Assert.Equal(new[] { "user:hello", "ai:You said: hello", "user:again", "ai:You said: again" }, seen);
            JsonObject next = claude.GeneratePayload();
            JsonArray messages = next["messages"].AsArray();
            Assert.Equal(new[] { "hello", "You said: hello", "again", "You said: again" }, messages.Select(m => (string)m["content"][0]["text"]));
            Assert.Equal("Be brief.\r\nIt is noon.", (string)next["system"][0]["text"]);
            Assert.Equal("claude-haiku-4-5", (string)next["model"]);
            Assert.Equal(new[] { false, false, true, false }, messages.Select(m => m["content"][0]["cache_control"] != null));
        }

        [Fact]
        public void ThinkingSendsItsBlockAndBudgetAndKeepsTheThinkingReply()
        {
            ClaudeAPI claude = new ClaudeAPI { EnableThinking = true, ThinkingTokenBudget = 2000, MaxTokens = 500 };

            Assert.Equal("You said: think", claude.SendMessage("think"));

            JsonObject next = claude.GeneratePayload();
            Assert.Equal(2500, (int)next["max_tokens"]);
            Assert.Equal("{\"type\":\"enabled\",\"budget_tokens\":2000}", next["thinking"].ToJsonString());
            JsonObject thinking = (JsonObject)next["messages"][1]["content"][0];
            Assert.Equal("thinking", (string)thinking["type"]);
            Assert.Contains("think", (string)thinking["thinking"]);
        }

        [Fact]
        public void ErrorStatusComesBackAsTheErrorTextAndRaisesOnInternalError()
        {
            string internalError = null;
            ClaudeAPI claude = new ClaudeAPI { MaxTokens = 0, OnInternalError = e => internalError = e };

            string answer = claude.SendMessage("hello");

            Assert.Contains("(400) Bad Request", answer);
            Assert.Contains("max_tokens: Input should be greater than or equal to 1", internalError);

            // a failure inside the loop rolls the conversation back and comes back as the error
            int before = claude.History.Count;
            claude.StreamResponse = true;
            Assert.Contains("max_tokens: Input should be greater than or equal to 1", claude.SendMessage("again"));
            Assert.Equal(before, claude.History.Count);
        }

        class ClaudeAt : ClaudeAPI
        {
            public string Url;
            protected override string GetBaseAPIUrl() => Url;
        }

        [Fact]
        public async Task ReplyWithoutContentComesBackAsItsTextAndStreamsKeepBlocksWithoutDeltasAndErrors()
        {
            const string overloaded = "{\"type\":\"error\",\"error\":{\"type\":\"overloaded_error\"}}";
            await using WebApplication host = await LocalHost.Start(ctx => ctx.Response.WriteAsync(overloaded));
            string internalError = null;
            ClaudeAPI claude = new ClaudeAt { Url = host.Url("/"), OnInternalError = e => internalError = e };
            Assert.Equal((overloaded, overloaded), (claude.SendMessage("hello"), internalError));

            ClaudeChunkBuilder builder = new ClaudeChunkBuilder();
            foreach (string line in new[] { "event: message_start", "data: {\"message\":{\"content\":[]}}",
                "event: content_block_start", "data: {\"content_block\":{\"type\":\"redacted_thinking\",\"data\":\"x\"}}", "event: content_block_stop", "data: {}",
                "event: content_block_start", "data: {\"content_block\":{\"type\":\"text\",\"text\":\"\"}}",
                "event: content_block_delta", "data: {\"delta\":{\"type\":\"text_delta\",\"text\":\"Hi\"}}", "event: content_block_stop", "data: {}" })
                builder.Add(line);
            Assert.Equal("[{\"type\":\"redacted_thinking\",\"data\":\"x\"},{\"type\":\"text\",\"text\":\"Hi\"}]", builder.CreatePayload()["message"]["content"].ToJsonString());
            builder.Add("event: error");
            builder.Add("data: " + overloaded);
            Assert.Equal(overloaded, builder.CreatePayload().ToJsonString()); // a partial message is not taken for a whole one
        }

        [Fact]
        public void GetTokenCountCountsThePayloadWords()
        {
            ClaudeAPI claude = new ClaudeAPI();
            claude.History.Add("user", claude.CreateMessage("user", "one two three", null));

            Assert.Equal(3, claude.GetTokenCount());
        }

        [Fact]
        public void HistorySavedAndLoadedGivesTheSameNextPayloadAndNewInstanceKeepsSettings()
        {
            ClaudeAPI claude = new ClaudeAPI { Model = "claude-test" };
            claude.SetAPIKey("key-1");
            claude.SendMessage("first");

            string saved = claude.History.ToJson().ToJsonString();
            ClaudeAPI loaded = new ClaudeAPI { Model = "claude-test" };
            loaded.History.Load(JsonSerializer.Deserialize<LLMEntryLoader[]>(JsonNode.Parse(saved)["chat_log"]));
            Assert.Equal(claude.GeneratePayload().ToJsonString(), loaded.GeneratePayload().ToJsonString());
            Assert.Equal(claude.History[1].When, loaded.History[1].When);

            claude.StreamResponse = true;
            ClaudeAPI copy = (ClaudeAPI)claude.NewInstance();
            Assert.Equal(("claude-test", true, "key-1"), (copy.Model, copy.StreamResponse, copy.Headers["x-api-key"]));
            Assert.Equal("You said: copy", copy.SendMessage("copy"));
            Assert.Equal(2, copy.History.Count);
        }

        [Fact]
        public void AttachmentsFromFileBytesImageAndDataUrlReachTheModel()
        {
            byte[] png = Png();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            File.WriteAllBytes(file, png);
            using Image image = Image.FromStream(new MemoryStream(png));
            AttachmentCollection attachments = new AttachmentCollection();

            Attachment[] added = {
                attachments.Add(file),
                attachments.Add("photo.JPG", png),
                attachments.Add("copy.png", image),
                attachments.Add("small.jpeg", image, ImageFormat.Jpeg),
                attachments.AddByEncodedUrl(attachments[0].GetEncodedStatement()),
                Attachment.FromUrl("data:image/jpg;base64," + Convert.ToBase64String(png))
            };
            File.Delete(file);

            Assert.Equal(5, attachments.Count);
            Assert.Equal(new[] { "image/png", "image/jpeg", "image/png", "image/jpeg", "image/png", "image/jpeg" }, added.Select(a => a.DataClass));
            Assert.Equal(png, added[0].Data);
            Assert.Equal(png, added[4].Data);
            Assert.Equal(png, added[5].Data);
            Assert.Equal(new byte[] { 0x89, 0x50 }, added[2].Data.Take(2));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, added[3].Data.Take(2));

            string answer = new ClaudeAPI().SendMessage("look", attachments);
            Assert.StartsWith($"You said: look [image/png, {png.Length} bytes] [image/jpeg, {png.Length} bytes]", answer);

            AIResourceCollection resources = new AIResourceCollection();
            resources.Add("https://docs.example/a", "Doc A");
            Assert.Contains("Doc A" + Environment.NewLine + "URL: https://docs.example/a", resources.GetResourceDescription());
        }
    }
}
