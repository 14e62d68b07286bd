/*
 * Records rate-limit snapshots taken from response headers, grouped by prompt: the outer
 * collection holds one ClaudeRateRequest per prompt, and each of those holds one ClaudeRateInfo
 * per set of headers passed to Add. ClaudeRateInfo reads all nine values in its constructor,
 * building each header name from a readable phrase, so later changes to the header collection do
 * not change the stored numbers.
 */
using System;
using System.IO;
using System.Net;

namespace LLMAccess
{
    public class ClaudeRateRequestCollection : System.Collections.ObjectModel.Collection<ClaudeRateRequest>
    {
        public ClaudeRateRequestCollection() : base()
        {
        }

        public ClaudeRateRequest Create(string prompt)
        {
            // Create both builds and adds the request, so the returned object is already in the
            // collection and later Add calls on it show through the collection.
            ClaudeRateRequest rslt = new ClaudeRateRequest(prompt);
            Add(rslt);
            return rslt;
        }
    }

    public class ClaudeRateRequest : System.Collections.ObjectModel.Collection<ClaudeRateInfo> 
    {
        public ClaudeRateRequest(string prompt) 
        {
            Prompt = prompt;
        }

        public string Prompt { get; private set; }

        /// <summary>
        /// An overload next to the inherited Add: each call turns one set of headers into a new
        /// snapshot, appended in call order.
        /// </summary>
        public void Add(WebHeaderCollection headers)
        {
            base.Add(new ClaudeRateInfo(headers));
        }
    }

    public class ClaudeRateInfo
    {
        /// <summary>
        /// Kept after construction, but only the constructor's helpers read it.
        /// </summary>
        private WebHeaderCollection mHeaders;

        public ClaudeRateInfo(WebHeaderCollection headers)
        {
            mHeaders = headers;
            RequestLimit = AsInt("Requests Limit");
            RequestRemainingLimit = AsInt("Requests remaining");
            RequestLimitResetTime = AsDateTime("Requests Reset");
            InputTokenLimit = AsInt("Input Tokens Limit");
            InputTokenRemaining = AsInt("Input tokens remaining");
            InputTokenReset = AsDateTime("Input Tokens Reset");
            OutputTokenLimit = AsInt("Output tokens limit");
            OutputTokenRemaining = AsInt("Output tokens remaining");
            OutputTokenReset = AsDateTime("Output tokens reset");
        }

        private DateTime AsDateTime(string partialHeaderName)
        {
            return HeaderToDateTime(GetHeaderName(partialHeaderName));
        }

        private int AsInt(string partialHeaderName)
        {
            return HeaderToInt(GetHeaderName(partialHeaderName));
        }

        private string GetHeaderName(string partialName)
        {
            // Example: Input Tokens Limit becomes anthropic-ratelimit-input-tokens-limit; spaces
            // become hyphens and case is dropped, so the mixed-case phrases in the constructor all
            // map to lowercase names.
            return "anthropic-ratelimit-" + partialName.Replace(" ", "-").ToLower();
        }

        private int HeaderToInt(string name)
        {
            string? asStr = mHeaders[name];
            // A missing header or a value that does not parse as int gives 0.
            int rslt = 0;
            if (asStr != null)
                int.TryParse(asStr, out rslt);
            return rslt;
        }

        private DateTime HeaderToDateTime(string name)
        {
            // Only values that match the exact pattern are accepted; they are read as UTC and
            // returned in local time, while a missing or differently formatted header, such as one
            // with fractional seconds, leaves DateTime.MinValue.
            DateTime rslt = DateTime.MinValue;
            string? asStr = mHeaders[name];
            if (asStr != null)
                if (DateTime.TryParseExact(asStr, "yyyy-MM-ddTHH:mm:ssZ", null, System.Globalization.DateTimeStyles.AssumeUniversal, out rslt))
                        rslt = rslt.ToLocalTime();
            return rslt;
        }

        public int RequestLimit { get; private set; } 
        public int RequestRemainingLimit { get; private set; } 
        public DateTime RequestLimitResetTime { get; private set; } 
        public int InputTokenLimit { get; private set; }
        public int InputTokenRemaining { get; private set; }
        public DateTime InputTokenReset { get; private set; }
        public int OutputTokenLimit { get; private set; }
        public int OutputTokenRemaining { get; private set; }
        public DateTime OutputTokenReset { get; private set; }

        public override string ToString()
        {
            // Writes three lines, for requests, input tokens and output tokens, each as
            // limit/remaining/reset time with thousands separators.
            StringWriter sw = new StringWriter();
            sw.WriteLine("Request (limit/remaing/reset time) {0:N0}/{1:N0}/{2:MMM-dd-yyyy HH:mm:ss}",
                            RequestLimit, RequestRemainingLimit, RequestLimitResetTime);
            sw.WriteLine("Input Tokens (limit/remaing/reset time) {0:N0}/{1:N0}/{2:MMM-dd-yyyy HH:mm:ss}",
                            InputTokenLimit, InputTokenRemaining, InputTokenReset);
            sw.WriteLine("Output Tokens (limit/remaing/reset time) {0:N0}/{1:N0}/{2:MMM-dd-yyyy HH:mm:ss}",
                            OutputTokenLimit, OutputTokenRemaining, OutputTokenReset);
            return sw.ToString();
        }
    }
}
