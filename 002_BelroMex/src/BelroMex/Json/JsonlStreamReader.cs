/*
 * Splits a character stream into top-level JSON objects by tracking brace depth outside string
 * literals, yielding each object as soon as its closing brace arrives, so objects may span lines
 * or share one. ReadBuffer feeds fixed-size chunks. The scanner keeps its depth, quote mode,
 * pending escape and partial text in locals that carry across chunks, so an object split between
 * two reads is still assembled. Characters outside any object, such as newlines between records,
 * are not kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace BelroMex.Json
{
    public class JsonlStreamReader
    {
        /// <summary>
        /// A full read yields the same shared array each time, so a consumer must finish with it
        /// before asking for the next chunk. A short read is copied to an array of exact length, so
        /// the scanner never sees stale characters from an earlier read.
        /// </summary>
        private IEnumerable<char[]> ReadBuffer(TextReader sr, int size = 1024 * 10)
        {
            var buffer = new char[size];
            while (true)
            {
                int len = sr.Read(buffer, 0, buffer.Length);
                if (len == 0)
                    yield break;
                if (len < size)
                {
                    var temp = new char[len];
                    Array.Copy(buffer, temp, len);
                    yield return temp;
                }
                else yield return buffer;
            }
        }
        public IEnumerable<JsonObject> JsonlRead(string fileName)
        {
            // The file stays open until enumeration finishes or the enumerator is disposed.
            using (StreamReader sr = new StreamReader(fileName))
            {
                foreach (var ret in this.JsonlRead(sr))
                    yield return ret;
            }
        }
        public IEnumerable<JsonObject> JsonlRead(TextReader stream)
        {
            var depth = 0;
            var isQuoteMode = false;
            var sb = new StringBuilder();
            var escaped = false;
            foreach (var buffer in this.ReadBuffer(stream,1024 * 10))
            {
                for (var idx = 0; idx < buffer.Length; idx++)
                {
                    var ch = buffer[idx];
                    if (escaped)
                    {
                        // the escaped character of a backslash that ended the previous buffer
                        escaped = false;
                        if (depth > 0)
                            sb.Append(ch);
                    }
                    else if(ch=='\\' )
                    {
                        // A backslash and the character after it are copied together and the
                        // second is skipped, so an escaped quote never toggles quote mode. When
                        // the backslash is the buffer's last character, escaped carries over and
                        // the next buffer's first character is taken as the escaped one.
                        if (depth > 0)
                        {
                            sb.Append(ch);
                            if (idx + 1 < buffer.Length)
                                sb.Append(buffer[idx + 1]);
                        }
                        escaped = idx + 1 >= buffer.Length;
                        idx++;
                    }
                    else if (ch == '"')
                    {
                        isQuoteMode = !isQuoteMode;
                        sb.Append(ch);
                    }
                    else if (ch == '{' && isQuoteMode == false)
                    {
                        // Braces count only outside strings. For example, {"a":"}"} stays at depth
                        // 1 through the quoted brace and yields one object when the last brace
                        // closes it.
                        depth++;
                        sb.Append(ch);
                    }
                    else if (ch == '}' && isQuoteMode == false)
                    {
                        depth--;
                        sb.Append(ch);
                        // Depth returning to zero closes a top-level object. For example,
                        // {"x":{"y":1}} goes through depths 1, 2, 1 and 0 and yields once.
                        if (depth == 0)
                        {
                            // Malformed object text makes JsonNode.Parse throw, which ends the
                            // enumeration with that exception.
                            yield return JsonNode.Parse(sb.ToString()) as JsonObject ?? new JsonObject();

                            sb.Clear();
                        }
                    }
                    else if (depth > 0)
                        sb.Append(ch);
                }
            }
        }
        /// <summary>
        /// The reader has no instance fields and keeps each call's state in locals, so this shared
        /// instance can serve any number of reads.
        /// </summary>
        public static readonly JsonlStreamReader Default = new JsonlStreamReader();
    }
}
