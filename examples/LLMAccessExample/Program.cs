// Sends one message to ClaudeAPI with one tool registered and prints the answer.
// Against the service stand-in: set LLMACCESS_SERVICE_URL to its address (see README.md).
using System;
using LLMAccess;

class Program
{
    [LLMToolMethod("Add", "Adds two whole numbers and returns the sum.")]
    public static int Add([LLMToolMethodParameter("The first number")] int a, [LLMToolMethodParameter("The second number")] int b) => a + b;

    static void Main(string[] args)
    {
        ClaudeAPI claude = new ClaudeAPI();
        claude.SetAPIKey(Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") ?? "YOUR_API_KEY");
        claude.Tools.Add(typeof(Program));
        string message = args.Length > 0 ? string.Join(" ", args) : "call Add {\"a\": 2, \"b\": 3}";
        Console.WriteLine(claude.SendMessage(message));
    }
}
