using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BackEnd.Tests.BelroMex
{
    // A Kestrel host on 127.0.0.1 at a free port answering every request with one handler.
    static class LocalHost
    {
        public static async Task<WebApplication> Start(RequestDelegate handler)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Run(handler);
            await app.StartAsync();
            return app;
        }

        public static string Url(this WebApplication app, string path) => app.Urls.First() + path;
    }
}
