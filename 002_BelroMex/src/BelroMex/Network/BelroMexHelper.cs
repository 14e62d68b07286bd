/*
 * Reads an HTTP request body into memory and parses it as JSON, and writes text to a stream.
 * GetJsonRequestPayload reads the body in 81920-byte chunks until Content-Length is reached or the
 * stream ends. It then decodes the bytes as UTF-8 and picks an array or an object from the first
 * non-blank character.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;

namespace BelroMex.Network
{
  public static class HttpContextExtensions
  {
    public static async Task<T> GetJsonRequestPayload<T>(this HttpContext context) where T : JsonNode
    {
      var request = context.Request;

      long expected = request.ContentLength ?? long.MaxValue; // chunked, no length given: read to the end
      string content;
      using (var body = new MemoryStream())
      {
        byte[] chunk = new byte[81920];
        long read = 0;
        while (read < expected)
        {
          // The read size is capped at the bytes still expected, so nothing past Content-Length is
          // read. For example, expected 100000 reads 81920 and then 18080.
          int count = await request.Body.ReadAsync(chunk, 0, (int)Math.Min(chunk.Length, expected - read));
          if (count == 0)
            break;
          body.Write(chunk, 0, count);
          read += count;
        }
        content = Encoding.UTF8.GetString(body.ToArray());
      }

      JsonNode ret;
      // A literal null body parses to null, and that is replaced by an empty node of the chosen
      // kind.
      if (content.TrimStart().StartsWith("["))
        ret = (JsonArray)JsonNode.Parse(content) ?? new JsonArray();
      else
        ret = (JsonObject)JsonNode.Parse(content) ?? new JsonObject();

      // The cast throws InvalidCastException when T does not match the parsed kind, for example
      // JsonObject with an array body.
      return (T)ret;
    }
  }

  public static class StreamExtensions
  {
    public static async Task WriteAsync(this Stream stream, string text, Encoding enc = null)
    {
      if (enc == null) enc = Encoding.UTF8;
      var buffer = enc.GetBytes(text);
      await stream.WriteAsync(buffer, 0, buffer.Length);
      await stream.FlushAsync();
    }
  }
}
