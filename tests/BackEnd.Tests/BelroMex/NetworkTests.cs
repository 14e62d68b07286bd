using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BelroMex.Network;
using Microsoft.AspNetCore.Http;
using WPFExtensionLibrary.General;
using Xunit;

namespace BackEnd.Tests.BelroMex
{
    public class NetworkTests
    {
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public async Task KestrelHandlerReadsJsonAndWritesTheAnswer()
        {
            await using var app = await LocalHost.Start(async ctx =>
            {
                if (ctx.Request.Path == "/payload")
                {
                    var list = await ctx.GetJsonRequestPayload<JsonArray>();
                    await ctx.Response.Body.WriteAsync("count " + list.Count);
                }
                else
                {
                    var body = await ctx.GetBodyAsJson();
                    await ctx.Response.Body.WriteAsync("hello " + body["name"] + " ü");
                }
            });
            using var http = new HttpClient();

            var a = await http.PostAsync(app.Url("/payload"), new StringContent("[1,2,3]"));
            var b = await http.PostAsync(app.Url("/body"), new StringContent("{\"name\":\"Ann\"}"));

            Assert.Equal("count 3", await a.Content.ReadAsStringAsync());
            Assert.Equal("hello Ann ü", Encoding.UTF8.GetString(await b.Content.ReadAsByteArrayAsync()));

            // chunked, no content length
            var c = await http.SendAsync(new HttpRequestMessage(HttpMethod.Post, app.Url("/payload")) { Content = new StringContent("[4,5]"), Headers = { TransferEncodingChunked = true } });
            var d = await http.SendAsync(new HttpRequestMessage(HttpMethod.Post, app.Url("/body")) { Content = new StringContent("{\"name\":\"Cy\"}"), Headers = { TransferEncodingChunked = true } });
            Assert.Equal("count 2", await c.Content.ReadAsStringAsync());
            Assert.Equal("hello Cy ü", Encoding.UTF8.GetString(await d.Content.ReadAsByteArrayAsync()));

            // the body ends before its declared length
            var shortBody = new DefaultHttpContext();
            shortBody.Request.ContentLength = 20;
            shortBody.Request.Body = new System.IO.MemoryStream(Encoding.UTF8.GetBytes("{\"name\":"));
            var read = Task.Run(() => shortBody.GetBodyAsJson());
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(5000)));
        }

        static async Task<Microsoft.AspNetCore.Builder.WebApplication> Service()
        {
            var calls = new Dictionary<string, int>();
            return await LocalHost.Start(async ctx =>
            {
                var path = ctx.Request.Path.Value;
                lock (calls)
                    calls[path] = calls.GetValueOrDefault(path) + 1;
                if (path.StartsWith("/busy") && calls[path] == 1)
                {
                    ctx.Response.StatusCode = 429;
                    await ctx.Response.WriteAsync("slow down");
                }
                else if (path == "/missing")
                {
                    ctx.Response.StatusCode = 404;
                    var body = "{\"error\":\"no such thing\",\"pad\":\"" + new string('x', 100000) + "\"}"; // more than one read
                    ctx.Response.ContentLength = body.Length;
                    await ctx.Response.WriteAsync(body);
                }
                else if (path == "/csv")
                    await ctx.Response.WriteAsync("name,qty\r\n\"Smith, J\",2\r\n\"say \"\"hi\"\"\",3\r\n");
                else if (path.StartsWith("/busy/lines"))
                    await ctx.Response.WriteAsync("first\nsecond\n" + (await ctx.GetJsonRequestPayload<JsonObject>())["q"]);
                else
                {
                    var body = await new System.IO.StreamReader(ctx.Request.Body).ReadToEndAsync();
                    await ctx.Response.WriteAsync("{\"method\":\"" + ctx.Request.Method + "\",\"body\":" + (body == "" ? "null" : body) + "}");
                }
            });
        }

        [Fact]
        public async Task RequestJsonGetsPostsRetriesAndReportsErrors()
        {
            await using var app = await Service();
            using var client = new WebClient();

            var get = client.RequestJson(app.Url("/json"));
            var post = client.RequestJson(app.Url("/json"), new JsonObject { ["q"] = 1 });
            var missing = client.RequestJson(app.Url("/missing"));
            var busy = client.RequestJson(app.Url("/busy"), null, 2, 10);
            var refused = client.RequestJson("http://127.0.0.1:" + FreePort() + "/");

            Assert.Equal("GET", (string)get.JPayload["method"]);
            Assert.Equal(200, get.StatusCode);
            Assert.Equal("POST", (string)post.JPayload["method"]);
            Assert.Equal(1, (int)post.JPayload["body"]["q"]);
            Assert.Equal(404, missing.StatusCode);
            Assert.Equal("no such thing", (string)missing.JPayload["error"]);
            Assert.NotNull(missing.Error);
            Assert.Equal(200, busy.StatusCode);
            Assert.Equal(0, refused.StatusCode);
            Assert.NotNull(refused.Error);
        }

        [Fact]
        public async Task ChunkedDataAndCsv()
        {
            await using var app = await Service();
            using var client = new WebClientEx();

            var lines = client.ReadChunkedData(app.Url("/busy/lines"), new JsonObject { ["q"] = 1 }, 2, 10).ToArray();
            var withHeader = client.GetCSV(app.Url("/csv"));
            var noHeader = client.GetCSV(app.Url("/csv"), false);
            var refused = Assert.Throws<System.Exception>(() => client.ReadChunkedData("http://127.0.0.1:" + FreePort() + "/", new JsonObject(), 0).ToArray());

            Assert.Equal(new[] { "first", "second", "1" }, lines);
            Assert.Equal(new[] { "name", "qty" }, withHeader.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, withHeader.Rows.Count);
            Assert.Equal("Smith, J", withHeader.Rows[0]["name"]);
            Assert.Equal("say \"hi\"", withHeader.Rows[1][0]);
            Assert.Equal(3, noHeader.Rows.Count);
            Assert.Equal("qty", noHeader.Rows[0][1]);
            Assert.IsType<WebException>(refused.InnerException);
        }

        [Fact]
        public async Task WebServerRunsPageAndCatchAllHandlers()
        {
            var server = new WebServer(FreePort());
            server.RegisterPageHandler("/Hello", a => a.Write("hi " + a.GetQueryValue("who")));
            server.Handler = a =>
            {
                if (a.RegisteredHandler != null)
                    return;
                a.Status = 404;
                a.StatusDescription = "Not Found";
                a.ResponseContentType = "text/plain";
                a.Write("no page " + a.Path + " " + a.GetAllContentText());
            };
            using var http = new HttpClient();

            var page = await http.GetAsync(server.Address + "hello?who=Bo");
            var other = await http.PostAsync(server.Address + "Other", new StringContent("data"));
            server.Shutdown();

            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
            Assert.Equal("hi Bo", await page.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
            Assert.Equal("text/plain", other.Content.Headers.ContentType.MediaType);
            Assert.Equal("no page /other data", await other.Content.ReadAsStringAsync());

            for (int i = 0; i < 60; i++) // Shutdown returns whatever the listening thread is doing
            {
                var used = new WebServer(FreePort()) { Handler = a => a.Write("x") };
                for (int r = 0; r < 2; r++)
                    await http.GetStringAsync(used.Address);
                Task done = Task.Run(used.Shutdown);
                Assert.Same(done, await Task.WhenAny(done, Task.Delay(10000)));
            }
        }

        [Fact]
        public async Task WebServerAnswersUnknownPagesFailingHandlersAndChunkedBodies()
        {
            var server = new WebServer(FreePort());
            server.RegisterPageHandler("/fail", a => throw new System.InvalidOperationException("broken"));
            server.RegisterPageHandler("/echo", a => a.Write(a.GetAllContentText()));
            using var http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(10) };

            var missing = await http.GetAsync(server.Address + "nothing");
            var failed = await http.GetAsync(server.Address + "fail");
            var echo = await http.SendAsync(new HttpRequestMessage(HttpMethod.Post, server.Address + "echo") { Content = new StringContent("data"), Headers = { TransferEncodingChunked = true } });
            server.Shutdown();

            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Equal("data", await echo.Content.ReadAsStringAsync());
        }
    }
}
