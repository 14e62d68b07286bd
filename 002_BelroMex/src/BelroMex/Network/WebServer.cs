/*
 * Runs a small HttpListener server on a background thread that starts in the constructor. The
 * thread accepts one context at a time, looks up a handler by lowercased path and hands the
 * request to a thread-pool task. When neither a path handler nor the catch-all Handler is set, it
 * answers 404 instead. The task runs the path handler and then Handler on the same
 * HttpRequestArgs, which caches the request body and sends status and content type once, before
 * the first body byte. Shutdown clears IsRunning, stops the listener and waits for the thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace BelroMex.Network
{
    public delegate void ProcessRequest(HttpRequestArgs args);
    public class WebServer
    {
        private HttpListener? mListener;
        private Thread? mThreadRequestHandler;
        private Dictionary<string, Action<HttpRequestArgs>> mPageHandlers;
        /// <summary>
        /// A port alone binds only the loopback address.
        /// </summary>
        public WebServer(int port) : this("127.0.0.1", port) { }
        public string DefaultResponseContentType { get; set; } = "text/html";
        public ProcessRequest? Handler { get; set; } = null;
        public bool IsRunning { get; private set; } = true;
        public WebServer(string host, int port)
        {
            this.mPageHandlers = new Dictionary<string, Action<HttpRequestArgs>>();
            this.Port = port;
            this.mThreadRequestHandler = new Thread(ExecuteListen);
            this.mListener = new HttpListener();
            // HttpListener prefixes must end with '/', and this one covers every path on the host
            // and port.
            this.Address = string.Format("http://{0}:{1}/", host, port);
            this.mListener.Prefixes.Add(this.Address);
            this.mListener.Start();
            this.mThreadRequestHandler.IsBackground = true;
            this.mThreadRequestHandler.Start();
        }
        /// <summary>
        /// Each pass waits for one request. A failure is logged and the loop keeps accepting until
        /// Shutdown clears IsRunning.
        /// </summary>
        private void ExecuteListen(object? obj)
        {
            while (this.IsRunning)
            {
                try
                {
                    this.ExecuteListenEx();
                }
                catch (ThreadAbortException)
                {
                    this.mListener!.Stop();
                    return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Http Listener Error: {0}", ex);
                }
            }
        }
        public void RegisterPageHandler(string path, Action<HttpRequestArgs> callback)
        {
            // Paths are stored lowercased and matched against the lowercased URL path, so
            // "/Status" and "/status" name the same handler, and registering again replaces it.
            // The lock keeps the listener thread's lookups apart from registration on other
            // threads.
            lock (this.mPageHandlers)
                this.mPageHandlers[path.ToLower()] = callback;
        }
        public void UnregisterPageHandler(string path)
        {
            lock (this.mPageHandlers)
                this.mPageHandlers.Remove(path.ToLower());
        }
        public Action<HttpRequestArgs>? GetRegisteredPage(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url!.AbsolutePath.ToLower();
            Action<HttpRequestArgs>? handler = null;
            lock (this.mPageHandlers)
                this.mPageHandlers.TryGetValue(path, out handler);

            return handler;
        }
        private void ExecuteListenEx()
        {
            var ctx = this.mListener!.GetContext();
            var args = new HttpRequestArgs(ctx, this.GetRegisteredPage(ctx));

            if (this.Handler != null || args.RegisteredHandler != null)
            {
                args.ResponseContentType = this.DefaultResponseContentType;

                // Handing off to a task returns this thread to GetContext at once, so a slow
                // handler does not hold up the next request.
                Task.Run(() => DoProcessRequest(args));
            }
            else
            {
                ctx.Response.StatusCode = (int)HttpStatusCode.NotFound;
                ctx.Response.Close();
            }
        }
        private void DoProcessRequest(HttpRequestArgs args)
        {
            args.ResponseContentType = this.DefaultResponseContentType;
            try
            {
                // When both are set, the path handler runs first and Handler second, and both may
                // write to the same response.
                args.RegisteredHandler?.Invoke(args);
                this.Handler?.Invoke(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Http Request Error: {0}", ex);
                // This status reaches the client only if nothing was written yet; once Write has
                // sent the headers, the earlier status stays.
                args.Status = (int)HttpStatusCode.InternalServerError;
                args.StatusDescription = "Internal Server Error";
            }

            // Headers are sent even when the handler wrote nothing, and closing the output stream
            // then finishes the response.
            args.SendHeaders();
            args.Context.Response.OutputStream.Close();
        }
        public void Shutdown()
        {
            // Stop makes the pending GetContext throw. ExecuteListen logs that exception, sees
            // IsRunning false and returns, which lets Join complete.
            this.IsRunning = false;
            this.mListener!.Stop();
            this.mThreadRequestHandler!.Join();
        }
        public string? Address { get; private set; }
        public int Port { get; private set; }
    }
    /// <summary>
    /// Per-request state passed to handlers: body reads are cached, and every write goes through
    /// SendHeaders.
    /// </summary>
    public class HttpRequestArgs
    {
        public Action<HttpRequestArgs>? RegisteredHandler { get; private set; } = null;

        public HttpRequestArgs(HttpListenerContext context, Action<HttpRequestArgs>? handler)
        {
            this.Context = context;
            this.Request = context.Request;
            this.Path = context.Request.Url!.AbsolutePath.ToLower();
            if (context.Request.QueryString != null)
                QueryParamNames = context.Request.QueryString.AllKeys;
            this.RegisteredHandler = handler;
        }
        public string ResponseContentType { get; set; } = "";
        public string[] QueryParamNames { get; private set; } = new string[] { };
        public HttpListenerContext Context { get; private set; }
        public HttpListenerRequest Request { get; private set; }
        public int Status { get; set; } = (int)HttpStatusCode.OK;
        public string StatusDescription { get; set; } = "OK";

        /// <summary>
        /// The request stream can be read only once, so the first GetAllContent result is kept and
        /// returned on every later call.
        /// </summary>
        private byte[]? mAllContent = null;
        public byte[]? GetAllContent()
        {
            if (this.mAllContent == null)
            {
                var contentLength = (int)Request.ContentLength64;
                if (contentLength < 0) // chunked, no length given: read to the end
                {
                    var body = new System.IO.MemoryStream();
                    this.Request.InputStream.CopyTo(body);
                    return this.mAllContent = body.ToArray();
                }
                this.mAllContent = new byte[contentLength];
                var pos = 0;
                // A known length is read in a loop because one Read may return fewer bytes. If the
                // stream ends early, the rest of the array stays zero.
                while (pos < contentLength)
                {
                    var read = this.Request.InputStream.Read(this.mAllContent, pos, contentLength - pos);
                    if (read <= 0)
                        break;
                    pos += read;
                }
            }

            return this.mAllContent;
        }
        public string GetAllContentText()
        {
            return System.Text.Encoding.UTF8.GetString(GetAllContent() ?? new byte[] { });
        }
        public void Write(string text)
        {
            Write(System.Text.Encoding.UTF8.GetBytes(text));
        }
        public void WriteLine(string text)
        {
            Write(text + "\r\n");
        }
        /// <summary>
        /// After the first write, changes to Status, StatusDescription or ResponseContentType no
        /// longer reach the client.
        /// </summary>
        public void Write(byte[] buffer)
        {
            SendHeaders();
            this.Context.Response.OutputStream.Write(buffer, 0, buffer.Length);
        }
        private bool mHeadersSent = false;
        // status and content type must reach the response before the first byte of the body
        internal void SendHeaders()
        {
            if (this.mHeadersSent)
                return;
            this.mHeadersSent = true;
            this.Context.Response.StatusCode = this.Status;
            this.Context.Response.StatusDescription = this.StatusDescription;
            this.Context.Response.ContentType = this.ResponseContentType;
        }
        public string Path { get; private set; }
        public string? GetQueryValue(string name)
        {
            // Returns null when the query has no parameter of that name.
            return Context.Request.QueryString[name];
        }
    }
}
