/*
 * Collects the raw lines of a streamed reply and rebuilds one message object from them on request.
 * Add only appends text to a buffer; CreatePayload reparses the whole buffer through GetChunks on
 * every call, so it can be called mid-stream or repeatedly, and each call returns a new object.
 * GetChunks splits the buffer into event and data pairs, and CreatePayload walks them in order:
 * message_start supplies the object, each content_block_start appends a block to its content
 * array, deltas accumulate text, and content_block_stop writes the accumulated text into the
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace LLMAccess
{
    /// <summary>
    /// The ClaudeChunkBuilder class is a utility class used to rebuild a complete 
    /// message JSON object from a series of chunks.  In iterative responses, a 
    /// series of messages sent separately and then reconstructed via this object 
    /// before being reported back to the caller.
    /// </summary>
    public class ClaudeChunkBuilder
    {
        /// <summary>
        /// Holds every chunk passed to Add; nothing removes text from it, so it grows for the
        /// builder's lifetime.
        /// </summary>
        StringWriter mBuffer = new StringWriter();
        JsonObject mResult = new JsonObject();
        JsonObject? mCurrentBlock = null;
        StringBuilder mPartialResponseBuffer = new StringBuilder();

        /// <summary>
        /// Reads the usage figures of a message_start event and formats a cache summary for console
        /// output.
        /// </summary>
        private class TokenCnt 
        {
            public bool IsValid { get; private set; } = false;
            public TokenCnt(JsonObject target)
            {
                // Looks under message.usage of the event object; the count is valid only when
                // input_tokens is present, and the two cache counts stay 0 if absent.
                JsonObject? usage = target["message"]?["usage"] as JsonObject;
                if (usage != null)
                {
                    if (usage.ContainsKey("input_tokens"))
                    {
                        IsValid = true;
                        InputTokens = (int)usage["input_tokens"]!;
                    }
                    if (usage.ContainsKey("cache_read_input_tokens"))
                    {
                        CachedInputTokens = (int)usage["cache_read_input_tokens"]!;
                    }
                    if (usage.ContainsKey("cache_creation_input_tokens"))
                    {
                        NewCacheTokens = (int)usage["cache_creation_input_tokens"]!;
                    }
                }
            }
            public int InputTokens { get; private set; }
            public int NewCacheTokens { get; private set; }
            public int CachedInputTokens { get; private set; }

            public override string ToString()
            {
                // Example: 1000 cache-creation tokens and 9000 cache-read tokens weigh (1.25 ×
                // 1000 + 0.10 × 9000) / 10000 = 0.215, shown as 78.50 % savings.
                if (IsValid)
                    return string.Format("Input Tokens: {0:N0}, Cached Tokens {1:N0} (savings ", NewCacheTokens, CachedInputTokens) +
                                        string.Format("{0:N2} %)", 100 - ((1.25 * NewCacheTokens + 0.10 * CachedInputTokens) / (NewCacheTokens + CachedInputTokens) * 100));
                else return "";
            }
        }

        /// <summary>
        /// One server-sent event: the name after event: and the JSON text of its data line.
        /// </summary>
        private class ResponseChunk
        {
            public string Event { get; private set; } = "";
            public string Data { get; private set; } = "";

            public ResponseChunk(string evt, string data)
            {
                Event = evt;
                Data = data;
            }
        }

        public ClaudeChunkBuilder()
        {
        }

        /// <summary>
        /// Adds a chunk received in a streaming message to the chunk buffer.
        /// </summary>
        /// <param name="chunk">The text from the streaming API.</param>
        public void Add(string chunk)
        {
            // A line break is written after each chunk, so GetChunks treats every chunk boundary
            // as a line boundary.
            mBuffer.WriteLine(chunk);
            Console.WriteLine(chunk);
        }

        /// <summary>
        /// Produces a new JSON object that reconstructs the message that would have been 
        /// received had it not been transmitted in streaming format.
        /// </summary>
        /// <returns>A message JSON object as defined by  the contract.</returns>
        public JsonObject CreatePayload()
        {
            // Starts empty, so a buffer without message_start returns an empty object.
            JsonObject rslt = new JsonObject();
            JsonObject? currentBlock = null;
            StringBuilder partialString = new StringBuilder();

            // The first delta of a block fixes its type; signature deltas are kept in their own
            // buffer so thinking text and signature don't mix.
            string currentDeltaType = "";
            StringBuilder partialSignature = new StringBuilder();
            foreach (ResponseChunk rc in GetChunks())
            {
                switch (rc.Event)
                {
                    case "message_start":
                        // The whole event object becomes the result, so the rebuilt message sits
                        // under its message property rather than at the top level; data that
                        // parses to null keeps the previous object.
                        rslt = (JsonObject?)JsonNode.Parse(rc.Data) ?? rslt;
                        TokenCnt tokenCount = new TokenCnt(rslt);
                        if (tokenCount.IsValid) Console.WriteLine("**** TOKEN UPDATE: {0}", tokenCount);
                        break;

                    case "content_block_start":
                        // The block is deep-cloned because a node still attached to its parsed
                        // parent cannot be added to another array; message.content must already be
                        // an array.
                        currentBlock = (JsonObject)JsonNode.Parse(rc.Data)!["content_block"]!.DeepClone();
                        JsonArray ja = (JsonArray)rslt["message"]!["content"]!;
                        ja.Add(currentBlock);

                        // The buffers are reset for each block so text from one block never
                        // carries into the next.
                        partialString = new StringBuilder();
                        partialSignature = new StringBuilder();
                        currentDeltaType = "";
                        break;

                    case "content_block_delta":
                        JsonObject delta = (JsonObject)JsonNode.Parse(rc.Data)!["delta"]!;
                        string type = (string?)delta["type"] ?? "";
                        // Deltas of any type other than the block's own type and signature_delta
                        // are dropped; for example, thinking_delta Let, thinking_delta " me" and
                        // signature_delta abc give thinking Let me and signature abc.
                        if (currentDeltaType == "") 
                        { 
                            currentDeltaType = type;
                            partialString.Append(GetPartialContent(delta));
                        }
                        else if (type == currentDeltaType)
                            partialString.Append(GetPartialContent(delta));
                        else if (type == "signature_delta")
                            partialSignature.Append(GetPartialContent(delta));
                        break;

                    case "content_block_stop":
                        // The accumulated text goes into the field that matches the delta type; a
                        // stop for a block that had no delta, such as redacted_thinking, keeps the
                        // block as it started.
                        switch (currentDeltaType)
                        {
                            case "":
                                break;
                            case "text_delta":
                                currentBlock!["text"] = partialString.ToString();
                                if (partialSignature.Length > 0)
                                    currentBlock!["signature"] = partialSignature.ToString();
                                break;
                            case "input_json_delta":
                                // Tool input arrives as JSON fragments that only parse once
                                // joined; an empty buffer keeps whatever input the block had at
                                // its start.
                                if (partialString.Length > 0)
                                {
                                    JsonObject parms = (JsonObject)JsonNode.Parse(partialString.ToString())!;
                                    currentBlock!["input"] = parms;
                                    if (partialSignature.Length > 0)
                                        currentBlock!["signature"] = partialSignature.ToString();
                                }
                                break;
                            case "thinking_delta":
                                currentBlock!["thinking"] = partialString.ToString();
                                if (partialSignature.Length > 0)
                                    currentBlock!["signature"] = partialSignature.ToString();
                                break;
                            default:
                                throw new Exception("Invalid delta type " + currentDeltaType);
                        }
                        break;
                    case "error":
                        // An error event replaces the result, so no partial message is taken for
                        // a whole one; the caller finds no message and reports the error.
                        rslt = (JsonObject?)JsonNode.Parse(rc.Data) ?? rslt;
                        break;
                    // Other events, such as message_delta and message_stop, do not change the
                    // result.
                    default:
                        break;
                }
            }
            return rslt;
        }

        /// <summary>
        /// Extracts the content string from the JSON object received in a delta event.
        /// </summary>
        /// <param name="source">The JSON object containing the chunk contents.</param>
        /// <returns>Returns the contents of the predominant (other than type) string.</returns>
        private string? GetPartialContent(JsonObject source)
        {
            // Returns the first property other than type as text; {type: text_delta, text: Hi}
            // gives Hi, and an object holding only type gives null, which Append adds as nothing.
            foreach (KeyValuePair<string, JsonNode?> kvp in source)
            {
                if (kvp.Key != "type")
                    return kvp.Value!.ToString();
            }
            return null;
        }

        /// <summary>
        /// Enumerates all chunks read within the buffer.
        /// </summary>
        /// <returns>An enumeration of the chunks as ResponseChunk objects.</returns>
        private IEnumerable<ResponseChunk> GetChunks()
        {
            // Parses server-sent events: a line starting with event: ends the previous event and
            // starts a new one.
            string? currentEvent = null;
            string currentData = "";
            using (StringReader reader = new StringReader(mBuffer.ToString()))
            {
                string? line = reader.ReadLine();
                while (line != null)
                {
                    if (line.StartsWith("event: "))
                    {
                        if (currentEvent != null)
                        {
                            yield return new ResponseChunk(currentEvent, currentData);
                        }
                        currentEvent = line.Substring(7).Trim();
                        currentData = "";
                    }
                    else if (currentData == "")
                    {
                        // Only the first non-empty line after an event is taken as data, with any
                        // data: prefix removed; blank lines leave currentData empty, and lines
                        // after the data line are ignored.
                        if (line.StartsWith("data: "))
                        {
                            currentData = line.Substring(6);
                        }
                        else currentData += line;
                    }
                    line = reader.ReadLine();
                }
            }
            // The last event has no following event line, so it is yielded once the buffer is
            // exhausted; lines before the first event line are discarded.
            if (currentEvent != null)
                yield return new ResponseChunk(currentEvent, currentData);
        }
    }
}
