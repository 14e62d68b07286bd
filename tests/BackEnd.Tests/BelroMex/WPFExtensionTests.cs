using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using WPFExtensionLibrary.General;
using Xunit;

namespace BackEnd.Tests.BelroMex
{
    public class WPFExtensionTests
    {
        public class Sale
        {
            [Excel("Item")] public string Item { get; set; }
            [Excel("Price", "0.00")] public double Price { get; set; }
            public int NotExported { get; set; }
        }

        [Fact]
        public void ToExcelWritesTheMarkedProperties()
        {
            var xlsx = ExcelExport.ToExcel(new[] { new Sale { Item = "pen, \"red\"\nblue", Price = 2.5 }, new Sale { Item = "ink", Price = 10 } });
            var file = Path.GetTempFileName() + ".xlsx";
            File.WriteAllBytes(file, xlsx);

            // read back with Debian's python3 and openpyxl
            var psi = new ProcessStartInfo("/usr/bin/python3", new[] { "-c",
                "import sys, openpyxl; ws = openpyxl.load_workbook(sys.argv[1]).active; " +
                "print([[c.value for c in r] for r in ws.iter_rows()], ws['B2'].number_format)", file }) { RedirectStandardOutput = true };
            using var p = Process.Start(psi);
            var text = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            File.Delete(file);

            Assert.Equal("[['Item', 'Price'], ['pen, \"red\"\\nblue', 2.5], ['ink', 10]] 0.00", text);
        }

        [Serializable]
        public class Order
        {
            public string Name;
            public List<int> Lines = new List<int>();
        }

        [Fact]
        public void SerializeRoundTrips()
        {
            var copy = new Order { Name = "o1", Lines = { 1, 2 } }.Serialize().Deserialize<Order>();
            Assert.Equal("o1", copy.Name);
            Assert.Equal(new[] { 1, 2 }, copy.Lines);
        }

        [Fact]
        public void StringWriterExTellsOfEachWrite()
        {
            var seen = new List<string>();
            var sw = new StringWriterEx { OnChanged = seen.Add };
            sw.Write("a");
            Assert.Equal("a", sw.ToString());
            sw.WriteLine("b");
            Assert.Equal(new[] { "a", "b" }, seen);
            Assert.Equal("ab" + Environment.NewLine, sw.ToString());
        }

        class Subscriber
        {
            public List<string> Seen;
            public void On(string s) => Seen.Add(s);
        }

        static readonly List<string> StaticSeen = new List<string>();
        static void OnStatic(string s) => StaticSeen.Add(s);

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void SubscribeTemporary(WeakReferanceDelegate<string> d, List<string> seen) => d.Subscribe(new Subscriber { Seen = seen }.On);

        [Fact]
        public void WeakDelegateDropsCollectedAndUnsubscribed()
        {
            var d = new WeakReferanceDelegate<string>();
            var kept = new Subscriber { Seen = new List<string>() };
            var gone = new List<string>();
            d.Subscribe(kept.On);
            d.Subscribe(OnStatic);
            SubscribeTemporary(d, gone);
            d.Invoke("1");
            GC.Collect();
            GC.WaitForPendingFinalizers();
            d.Invoke("2");
            d.Unsubscribe(kept.On);
            d.Unsubscribe(OnStatic);
            d.Invoke("3");

            Assert.Equal(new[] { "1", "2" }, kept.Seen);
            Assert.Equal(new[] { "1" }, gone);
            Assert.Equal(new[] { "1", "2" }, StaticSeen);
        }

        [Fact]
        public async Task WebClientExCallsTheService()
        {
            var calls = 0;
            await using var app = await LocalHost.Start(async ctx =>
            {
                var path = ctx.Request.Path.Value;
                if (path == "/busy" && System.Threading.Interlocked.Increment(ref calls) == 1)
                    ctx.Response.StatusCode = 429;
                else if (path == "/missing")
                {
                    ctx.Response.StatusCode = 404;
                    await ctx.Response.WriteAsync("gone away");
                }
                else if (path == "/upload")
                {
                    var form = await ctx.Request.ReadFormAsync();
                    var f = form.Files["file"];
                    await ctx.Response.WriteAsync(f.FileName + ":" + new StreamReader(f.OpenReadStream()).ReadToEnd() + ":" + form["a"] + ":" + form["b"]);
                }
                else
                    await ctx.Response.WriteAsync(ctx.Request.Method + " " + await new StreamReader(ctx.Request.Body).ReadToEndAsync() + " grüße");
            });
            using var client = new WebClientEx { Timeout = 5000 };

            using (var reader = new StreamReader(client.GetWebResponse(app.Url("/echo"), "payload").GetResponseStream()))
                Assert.Equal("POST payload grüße", reader.ReadToEnd());
            Assert.Equal("DELETE  grüße", client.ExecuteDelete(c => c.DownloadString(app.Url("/echo"))).Result);
            Assert.Equal("GET  grüße", WPFExtensionLibrary.General.WebClientExtension.DownloadString(client, app.Url("/echo")));
            Assert.Equal("GET  grüße", client.Execute429(c => c.DownloadString(app.Url("/busy")), 10).Result);
            Assert.Equal(2, calls);

            var failed = client.Execute(c => c.DownloadString(app.Url("/missing")));
            Assert.Contains("(404)", failed.Result);
            var ex = Assert.Throws<Exception>(() => failed.Assert("fetching: "));
            Assert.StartsWith("fetching: ", ex.Message);
            Assert.Contains("gone away", ex.Message);

            var fields = new NameValueCollection { { "a", "one" }, { "b", "{two}" } };
            Assert.Equal("data.txt:file body:one:{two}", client.UploadFileEx(app.Url("/upload"), Encoding.UTF8.GetBytes("file body"), "data.txt", fields));
        }
    }
}
