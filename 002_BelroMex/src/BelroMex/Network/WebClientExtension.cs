/*
 * Extension methods for requests that return JSON, CSV or streamed lines, with retries on overload
 * replies. ReadChunkedData and RequestJson both loop: a WebException with HTTP status 529 or 429
 * waits pauseTime milliseconds, doubles it and tries again while retryCount lasts. Any other
 * failure either throws with the server's error body (ReadChunkedData) or becomes a ResponseJson
 * that carries the status, body and exception (RequestJson). GetHttpStatus reduces a WebException
 * to its numeric status, or 0 when there is no HTTP response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Net;
using WPFExtensionLibrary.General;
using BelroMex.General;
using BelroMex.Json;
using Microsoft.AspNetCore.Http;
using System.Data;
using System.IO;
using System.Text;

namespace BelroMex.Network
{
    public static class WebClientExtension
    {
        public static async Task<JsonObject> GetBodyAsJson(this HttpContext src)
        {
            return await src.GetJsonRequestPayload<JsonObject>();
        }
        /// <summary>
        /// The whole body is downloaded as text before CSVImporter turns it into a table, and
        /// includesHeader is passed straight through.
        /// </summary>
        public static DataTable GetCSV(this WebClient src, string url, bool includesHeader = true)
        {
            var text = src.DownloadString(url);
            var importer = new CSVImporter(includesHeader);
            using var sr = new StringReader(text);

            return importer.ConvertToDataTable(sr);
        }
        private static readonly WebHeaderCollection EMPTY_HEADERS = new WebHeaderCollection();

        /// <summary>
        /// With the defaults the waits are 2, 4, 8, 16 and 32 seconds, and a sixth overload reply
        /// throws.
        /// </summary>
        public static IEnumerable<string> ReadChunkedData(this WPFExtensionLibrary.General.WebClientEx src, string url, JsonObject payload, int retryCount = 5, int pauseTime = 2000)
        {
            string[]? lines = null;

            while (true)
            {
                try
                {
                    // ToArray runs the lazy reader inside the try, so a failure while streaming is
                    // caught here rather than surfacing later in the caller's foreach.
                    lines = ReadChunkedDataInternal(src, url, payload)
                        .ToArray();
                }
                catch (WebException ex)
                {
                    var msg = ex.Message + "\r\n";
                    // The error body is read only when the response declares a positive length, so
                    // an error reply without a length adds just the exception message.
                    if (ex.Response?.ContentLength > 0)
                    {
                        var buffer = new byte[ex.Response.ContentLength];
                        ex.Response.GetResponseStream().ReadAtLeast(buffer, buffer.Length, false);
                        msg += Encoding.UTF8.GetString(buffer);
                    }
                    if ((ex.GetHttpStatus() == 529 || ex.GetHttpStatus() == (int)HttpStatusCode.TooManyRequests) && retryCount > 0)
                    {
                        retryCount--;
                        Console.WriteLine("**** GOT AN OVERLOAD MESSAGE Waiting {0:N0} seconds", pauseTime / 1000);
                        Console.WriteLine("Waiting out {0}", msg);
                        Console.WriteLine();
                        Thread.Sleep(pauseTime);
                        pauseTime *= 2;
                        continue;
                    }
                    else
                        throw new Exception(msg, ex);
                }

                break;
            }

            // lines is set whenever the loop reaches break, since the only other exits are
            // continue and throw.
            return lines;
        }
        private static IEnumerable<string> ReadChunkedDataInternal(WPFExtensionLibrary.General.WebClientEx src, string url, JsonObject payload)
        {
            // The stream and reader are disposed when enumeration ends, so callers release the
            // response by enumerating to the end or disposing the enumerator.
            var resp = src.GetWebResponse(url, payload.ToString());
            using (var response = resp.GetResponseStream())
            using (var reader = new StreamReader(response))
            {
                var line = reader.ReadLine();
                while (line != null)
                {
                    yield return line;
                    line = reader.ReadLine();
                }
            }
        }
        public static ResponseJson RequestJson(this WebClient src, string url, JsonObject? payload = null)
        {
            // Zero retries means an overload reply comes back as an error response straight away.
            return RequestJson(src, url, payload, 0, 0);
        }
        public static ResponseJson RequestJson(this WebClient src, string url, JsonObject? payload, int retryCount, int pauseTime)
        {
            while (true)
            {
                try
                {
                    string str;
                    // With no payload the URL is downloaded; otherwise the payload's JSON text is
                    // sent with UploadString, which uses POST by default.
                    if (payload == null)
                        str = src.DownloadString(url);
                    else
                        str = src.UploadString(url, payload.ToString());

                    // Success is reported as status 200 with the description "ok", together with
                    // the client's ResponseHeaders.
                    return new ResponseJson((int)HttpStatusCode.OK, "ok", str, src.ResponseHeaders ?? EMPTY_HEADERS);
                }
                catch (WebException ex)
                {
                    Console.WriteLine("*** RequestJson Error: {0}", ex.ToString());
                    var str = "";
                    if ((ex.GetHttpStatus() == 529 || ex.GetHttpStatus() == (int)HttpStatusCode.TooManyRequests) && retryCount > 0)
                    {
                        retryCount--;
                        Thread.Sleep(pauseTime);
                        pauseTime *= 2;
                        continue;
                    }
                    else
                    {
                        if (ex.Response?.ContentLength > 0)
                        {
                            var buffer = new byte[ex.Response.ContentLength];
                            ex.Response.GetResponseStream().ReadAtLeast(buffer, buffer.Length, false);
                            str = Encoding.UTF8.GetString(buffer);
                            Console.WriteLine("*** RequestJson Error (add'l info): {0}", str);
                        }
                        // The status is 0 for failures without an HTTP response, such as a refused
                        // connection. ResponseJson then tries to parse the error body and falls
                        // back to its error object.
                        return new ResponseJson(ex.GetHttpStatus(), ex.Status.ToString(), str, ex.Response?.Headers ?? EMPTY_HEADERS, ex);
                    }
                } 
            }
        }
        public static HttpWebResponse? GetHttpResponse(this WebException src)
        {
            return src.Response as HttpWebResponse;
        }
        public static int GetHttpStatus(this WebException src)
        {
            return (int?)src.GetHttpResponse()?.StatusCode ?? 0;
        }
    }
}
