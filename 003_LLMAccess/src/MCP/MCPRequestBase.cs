/*
 * Builds a JSON-RPC request object with the version, id, method and params, and posts it as JSON
 * to a URL. Ids come from one static counter shared by all instances, in the form "SessionID.n".
 * Each ToJson call takes a fresh id, so ToString and Request on the same object send different
 * ids. Parameters is JSON text; empty text becomes {}. AdjustPayload runs last, so subclasses can
 * change any field.
 */
using System.Text.Json.Nodes;
using BelroMex.Network;
using WPFExtensionLibrary.General;

namespace LLMAccess.MCP
{
    public class MCPRequestBase
    {
        public string Method { get; protected set; } = "";
        public string Parameters { get; protected set; } = "";
        protected string ProtocolVersion { get; set; } = "2.0";
        public string SessionID { get; set; } = "Session";

        /// <summary>
        /// Shared across all instances, so ids rise by one per ToJson call throughout the process.
        /// </summary>
        private static int Id = 0;

        protected virtual string GetId()
        {
            int id = System.Threading.Interlocked.Increment(ref Id);
            return $"{SessionID}.{id}";
        }

        protected virtual void AdjustPayload(JsonObject payload)
        {
        }

        public JsonObject ToJson()
        {
            JsonObject json = new JsonObject();
            json.Add("jsonrpc",ProtocolVersion);
            json.Add("id", GetId());
            json.Add("method", Method);
            json.Add("params", Parameters == "" ? new JsonObject() : JsonNode.Parse(Parameters));

            AdjustPayload(json);

            return json;
        }

        public override string ToString()
        {
            return ToJson().ToString();
        }

        public static MCPRequestBase CreateToolListRequest()
        {
            MCPRequestBase req = new MCPRequestBase();
            req.Method = "tools/list";
            return req;
        }

        /// <summary>
        /// Returns the response payload as JSON text.
        /// </summary>
        public string Request(string url)
        {
            WebClientEx wc = new WebClientEx();
            wc.Headers["content-type"] = "application/json";
            var result = wc.RequestJson(url, this.ToJson());

            return result.Payload.ToString();
        }
    }
}
