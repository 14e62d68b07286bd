using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using LLMAccess;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    [Collection("ServiceStandIn")]
    public class ClaudeFileTests
    {
        [Fact]
        public void FilesUploadListOverPagesDeleteAndAttachAsDocuments()
        {
            ClaudeAPI claude = new ClaudeAPI();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "notes.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "some notes");

            JsonObject notes = claude.UploadFile(path);
            JsonObject report = claude.UploadFile("report.PDF", new MemoryStream(new byte[] { 1, 2, 3 }));
            JsonObject[] pictures = Enumerable.Range(0, 20).Select(i => claude.UploadFile($"p{i}.png", new MemoryStream(ClaudeChatTests.Png()))).ToArray();
            Assert.Equal(("notes.txt", "text/plain"), ((string)notes["filename"], (string)notes["mime_type"]));
            Assert.Equal("application/pdf", (string)report["mime_type"]);
            Assert.Equal("image/png", (string)pictures[0]["mime_type"]);

            string[] mine = pictures.Append(notes).Append(report).Select(f => (string)f["id"]).ToArray();
            ClaudeFile[] listed = claude.GetAllFiles().ToArray();
            Assert.Subset(listed.Select(f => f.Id).ToHashSet(), mine.ToHashSet());
            Assert.Equal(10, listed.Single(f => f.Id == (string)notes["id"]).Size);

            claude.AddDocument((string)notes["id"]);
            Assert.Equal("You said: read it [document notes.txt, 10 bytes]", claude.SendMessage("read it"));

            claude.DeleteFile((string)report["id"]);
            foreach (ClaudeFile file in listed.Where(f => mine.Contains(f.Id) && f.Id != (string)report["id"]))
                file.Delete();
            Assert.Empty(claude.GetAllFiles().Select(f => f.Id).Intersect(mine));
        }

        [Fact]
        public void UploadSendsTheStreamFromItsPosition()
        {
            ClaudeAPI claude = new ClaudeAPI();
            JsonObject rest = claude.UploadFile("rest.txt", new MemoryStream(Encoding.ASCII.GetBytes("skip:rest")) { Position = 5 });
            claude.DeleteFile((string)rest["id"]);
            Assert.Equal(4, (int)rest["size_bytes"]);
        }
    }
}
