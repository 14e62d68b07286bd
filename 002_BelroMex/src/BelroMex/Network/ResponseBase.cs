/*
 * Carries the outcome of one HTTP request: status, description, headers, raw payload text and any
 * exception. ResponseJson adds the payload parsed as a JSON object. When parsing fails, it
 * substitutes an object that describes the failure, so callers always get a JsonObject.
 */
using System;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Net;
using Microsoft.AspNetCore.Http;

namespace BelroMex.Network
{
    public class ResponseBase
    {
        public ResponseBase(int statusCode, string statusDescription, string payload, WebHeaderCollection responseHeaders, Exception? error = null)
        {
            this.StatusCode = statusCode;
            this.StatusDescription = statusDescription;
            this.Payload = payload;
            this.Error = error;
            this.ResponseHeaders = responseHeaders;
        }
        public int StatusCode { get; private set; }
        public string StatusDescription { get; private set; } = "";
        public WebHeaderCollection ResponseHeaders { get; private set; }
        public string Payload { get; private set; }
        public Exception? Error { get; private set; }
        public string ErrorText
        {
            get
            {
                // ErrorText is empty when there was no exception. Otherwise it is the payload, a
                // CRLF, and then the exception's full text.
                var msg = "";
                if (this.Error != null)
                {
                    msg = this.Payload ?? "";
                    msg = msg + "\r\n" + this.Error.ToString();
                }
                return msg;
            }
        }
    } 
    public class ResponseJson : ResponseBase
    {
        public ResponseJson(int statusCode, string statusDescription, string payload, WebHeaderCollection responseHeaders, Exception? error = null)
            : base(statusCode, statusDescription, payload, responseHeaders, error)
        {
            try
            {
                // A payload of JSON null gives an empty object, while an array or scalar root
                // fails the cast and lands in the catch like malformed text.
                this.JPayload = (JsonObject?)JsonNode.Parse(payload) ?? new JsonObject();
            }
            catch (Exception ex)
            {
                // For example, an empty payload yields {"error": "malformed payload for json:
                // ...", "payload": ""}.
                this.JPayload = new JsonObject();
                this.JPayload.Add("error", "malformed payload for json: " + ex.Message);
                this.JPayload.Add("payload", payload.ToString());
            }
        }
        public JsonObject JPayload { get; set; }
    }
}
