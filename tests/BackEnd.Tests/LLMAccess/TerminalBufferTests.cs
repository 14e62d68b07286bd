using System.Linq;
using LLMAccess.Tools;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    public class TerminalBufferTests
    {
        [Fact]
        public void AnsiStylesBecomeMarkdownOrSpansAndOnlyTheLastLinesAreKept()
        {
            TerminalBuffer tb = new TerminalBuffer(10);
            // an escape sequence split across two chunks, a backspace and a window title (OSC) to drop
            tb.Feed("plain \x1b[1mbold\x1b[0m \x1b[3;4mit<u>\x1b[0m\r\n\x1b[31mred\x1b[");
            tb.Feed("42mbg\x1b[0m x\bY\x1b]0;title\u0007!\n\x1b[38;5;196mA\x1b[48;2;1;2;3mB");

            Assert.Equal("plain **bold** <u>_it&lt;u&gt;_</u>\nredbg Y!\nAB", tb.ReadLastLinesAsMarkdown(5, false));
            Assert.Equal("<span style=\"color:rgb(205,0,0);\">red</span><span style=\"color:rgb(205,0,0);background-color:rgb(0,205,0);\">bg</span><span> Y!</span>\n"
                + "<span style=\"color:rgb(255,0,0);\">A</span><span style=\"color:rgb(255,0,0);background-color:rgb(1,2,3);\">B</span>",
                tb.ReadLastLinesAsMarkdown(2, true));

            for (int i = 0; i < 12; i++)
                tb.Feed("line" + i + "\n");
            Assert.Equal(string.Join("\n", Enumerable.Range(2, 10).Select(i => "line" + i)), tb.ReadLastLinesAsMarkdown(100, false));
        }

        [Fact]
        public void ConsoleShellToolAnswersAnUnknownSessionWithAnError()
        {
            ConsoleShellTool tool = new ConsoleShellTool(1);
            Assert.StartsWith("Error: nope is not valid.", tool.SendCommand("nope", "dir", 0));
            Assert.EndsWith("held at least 1 minute(s) after last use.", tool.ReadScreen("nope", 10, 0));
        }
    }
}
