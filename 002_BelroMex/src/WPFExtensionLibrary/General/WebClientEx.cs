/*
 * Extends WebClient with four things: a timeout for connect, read and write; a cookie container
 * kept across requests; a way to replace the HTTP method; and direct POST calls that return the
 * raw response. WebClientExtension wraps calls so that web errors come back as an ExecuteResult
 * holding the server's error body. It also retries on 429 answers and builds multipart form
 * uploads by hand. ExecuteResult pairs the response text with any exception and can rethrow it
 * with both the message and the body.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace WPFExtensionLibrary.General
{
  public class WebClientEx : WebClient
  {
    public string OverrideMethod { get; set; } = null;
    /// <summary>
    /// In milliseconds, as HttpWebRequest.Timeout and ReadWriteTimeout expect; 100000 is 100
    /// seconds.
    /// </summary>
    public int Timeout { get; set; } = 100000;
    /// <summary>
    /// One container per client, so cookies set by a response go out with later requests from the
    /// same client.
    /// </summary>
    public CookieContainer Cookies { get; private set; } = new CookieContainer();
    protected override WebRequest GetWebRequest(Uri address)
    {
      var request = base.GetWebRequest(address);
      var httpRequest = request as HttpWebRequest;
      // The request is used as an HttpWebRequest, so only http and https addresses are supported.
      httpRequest.Timeout = Timeout;
      httpRequest.ReadWriteTimeout = Timeout;
      httpRequest.CookieContainer = Cookies;
      // Replaces the method WebClient chose, for example DELETE in place of GET during a
      // DownloadString call.
      if (!String.IsNullOrEmpty(OverrideMethod))
        request.Method = OverrideMethod;
      return request;
    }
    protected override WebResponse GetWebResponse(WebRequest request)
    {
      var response = base.GetWebResponse(request);

      Stream responseStream = response.GetResponseStream();
      if (responseStream.CanTimeout)
      {
        // The read timeout is applied to the response stream too, where the stream supports it.
        responseStream.ReadTimeout = Timeout;
      }
      return response;
    }
    protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
    {
      return base.GetWebResponse(request, result);
    }

    public WebResponse GetWebResponse(string url, string payload)
    {
      return GetWebResponse(new Uri(url), payload);
    }
    public WebResponse GetWebResponse(string url, byte[] payload)
    {
      return GetWebResponse(new Uri(url), payload);
    }

    public WebResponse GetWebResponse(Uri address, string payload)
    {
      return GetWebResponse(address, System.Text.Encoding.UTF8.GetBytes(payload));
    }

    /// <summary>
    /// Goes through GetWebRequest so the timeout, cookies and OverrideMethod apply. It then forces
    /// POST, which overrides OverrideMethod. The caller must dispose the returned response.
    /// </summary>
    public WebResponse GetWebResponse(Uri address, byte[] payload)
    {
      var request = this.GetWebRequest(address);
      request.Method = "POST";
      using (var stream = request.GetRequestStream())
      {
        stream.Write(payload, 0, payload.Length);
      }
      return this.GetWebResponse(request);
    }
  }

  public static class WebClientExtension
  {
    /// <summary>
    /// OverrideMethod is set to DELETE for the callback and restored afterwards, even when the
    /// callback throws. On a plain WebClient the callback runs with its usual method.
    /// </summary>
    public static ExecuteResult ExecuteDelete(this System.Net.WebClient src, Func<WebClient, string> callback)
    {
      var clientex = src as WebClientEx;
      var method = clientex?.OverrideMethod;
      if (clientex != null) clientex.OverrideMethod = "DELETE";
      try
      {
        return src.Execute(callback);
      }
      finally
      {
        if (clientex != null) clientex.OverrideMethod = method;
      }
    }

    /// <summary>
    /// Only WebException is caught; other exceptions propagate. On an HTTP error the server's body
    /// is appended to the message after a CRLF.
    /// </summary>
    public static ExecuteResult Execute(this System.Net.WebClient src, Func<WebClient, string> callback)
    {
      ExecuteResult result = null;
      try
      {
        result = new ExecuteResult(callback(src));
        // Response headers are copied only when the call succeeds.
        result.ResponseHeaders = src.ResponseHeaders;
      }
      catch (WebException ex)
      {
        if (ex.Response == null)
          result = new ExecuteResult(ex.Message, ex);
        else
        {
          StreamReader sr = new StreamReader(ex.Response.GetResponseStream());
          result = new ExecuteResult(ex.Message + "\r\n" + sr.ReadToEnd(), ex);
        }
      }
      return result;
    }

    /// <summary>
    /// Repeats while the failure message contains "(429)", the status text WebException gives for
    /// Too Many Requests. It waits timeout milliseconds before each retry and stops at the first
    /// response that is not a 429.
    /// </summary>
    public static ExecuteResult Execute429(this System.Net.WebClient src, Func<WebClient, string> callback, int timeout = 5000)
    {
      var result = src.Execute(callback);
      while (result.Exception is WebException && result.Exception.Message.Contains("(429)"))
      {
        Thread.Sleep(timeout);
        result = src.Execute(callback);
      }
      return result;
    }

    public static string DownloadString(this System.Net.WebClient src, string address)
    {
      var data = src.DownloadData(address);
      // Decodes as UTF-8, ignoring WebClient.Encoding and any charset in the response.
      return System.Text.Encoding.UTF8.GetString(data);
    }

    public static void WriteString(this MemoryStream stream, string text = "", params object[] data)
    {
      // With no arguments the text is written as is, so braces need no escaping; with arguments it
      // goes through string.Format.
      byte[] buf = Encoding.UTF8.GetBytes(data.Length == 0 ? text : string.Format(text, data));
      stream.Write(buf, 0, buf.Length);
    }
    public static void WriteLineString(this MemoryStream stream, string text = "", params object[] data)
    {
      WriteString(stream, text + "\r\n", data);
    }

    public static string UploadFileEx(
      this WebClient src,
      string url,
      byte[] fileData,
      string fileName,
      NameValueCollection data = null,
      string overrideContentType = "application/octet-stream")
    {
      // A fresh GUID makes it unlikely that the boundary appears inside the file bytes.
      string boundary = "------------------------" + Guid.NewGuid().ToString();
      src.Headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;

      MemoryStream stream = new MemoryStream();

      // Each part is a boundary line, its headers, an empty line and then the content. The file
      // part always comes first, under the field name "file".
      stream.WriteLineString("--" + boundary);
      stream.WriteLineString("Content-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"");
      stream.WriteLineString("Content-Type: " + overrideContentType);
      stream.WriteLineString();
      stream.Write(fileData, 0, fileData.Length);

      // The CRLF after the raw file bytes ends that part before the next boundary line.
      stream.WriteLineString();


      if (data != null)
        foreach (string key in data)
        {
          stream.WriteLineString("--" + boundary);
          stream.WriteLineString("Content-Disposition: form-data; name=\"" + key + "\"");
          stream.WriteLineString();
          stream.WriteLineString(data[key]);
        }
      // The closing boundary ends with "--" and is followed by a CRLF like every other line.
      stream.WriteLineString("--" + boundary + "--");


      try
      {
        // The server's answer is decoded as ASCII.
        return System.Text.Encoding.ASCII.GetString(src.UploadData(url, stream.ToArray()));
      }
      catch (WebException wex)
      {
        string payload = null;
        if (wex.Response != null)
          using (var streamReader = new StreamReader(wex.Response.GetResponseStream()))
          {
            payload = streamReader.ReadToEnd();
          }
        // The server's error body, when present, becomes the message of the thrown exception, with
        // the WebException as its inner exception.
        if (payload != null)
          throw new Exception(payload, wex);
        throw new Exception(wex.Message, wex);

      }
    }

    public static string UploadFileEx(
    this WebClient src,
    string url,
    string fileName,
    NameValueCollection data = null)
    {
      // Reads the whole file into memory and sends only its name, without the directory.
      return src.UploadFileEx(
        url,
        File.ReadAllBytes(fileName),
        Path.GetFileName(fileName),
        data);
    }
  }

  public class ExecuteResult
  {
    public Exception Exception { get; private set; } = null;
    public ExecuteResult(string result) : this(result, null) { }

    public ExecuteResult(string result, Exception ex)
    {
      Result = result;
      Exception = ex;
    }
    /// <summary>
    /// Throws only when an exception was recorded. A positive delay first logs and then sleeps; for
    /// example, delay 2000 waits two seconds before throwing.
    /// </summary>
    public void Assert(string message = "", int delay = -1)
    {
      if (Exception != null)
      {
        if (delay > 0)
        {
          Console.WriteLine("Error: " + message + Exception.Message + $" waiting {delay}ms");
          Thread.Sleep(delay);
        }
        // The message joins the caller's prefix, the exception message, a CRLF and the response
        // body.
        throw new Exception(message + Exception.Message + "\r\n" + Result, Exception);
      }
    }
    public string Result { get; set; }
    public WebHeaderCollection ResponseHeaders { get; set; }
    /// <summary>
    /// On failure the text starts with "Error", the exception message, a colon and a CRLF, followed
    /// by the body.
    /// </summary>
    public override string ToString()
    {
      var result = "";
      if (Exception != null)
        result += $"Error {Exception.Message}:\r\n";
      result += Result;
      return result;
    }
  }


}
