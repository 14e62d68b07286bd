// Stands in for the outside web services the product calls (Claude, OpenAI, Gemini, a local chat-completions
// server, Google custom search, stock quotes, a betting-market site, web pages and an MCP server).
// Run: dotnet run --project stubs/ServiceStandIn -- [url]   (default http://127.0.0.1:5099), or Start(url) in-process.
// The product reaches it through LLMACCESS_SERVICE_URL, which replaces the scheme and host of each outside URL.
namespace ServiceStandIn;

public static class StandInServer
{
    public const string DefaultUrl = "http://127.0.0.1:5099";

    /// <summary>Starts the stand-in on url ("http://127.0.0.1:0" picks a free port; read it from app.Urls).</summary>
    public static WebApplication Start(string url)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            { ApplicationName = typeof(StandInServer).Assembly.GetName().Name, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        Claude.Map(app);
        OpenAI.Map(app);
        Gemini.Map(app);
        Web.Map(app);
        app.Start();
        return app;
    }

    public static void Main(string[] args)
    {
        var app = Start(args.Length > 0 ? args[0] : DefaultUrl);
        Console.WriteLine("ServiceStandIn listening on " + string.Join(", ", app.Urls));
        app.WaitForShutdown();
    }
}
