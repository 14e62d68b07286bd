/*
 * Turns one Gemini content object into a chat step. It keeps a copy as history and joins every
 * text part into Text. Each functionCall part is run at once through the ToolCollection, and its
 * outcome becomes a functionResponse part. If any calls were made, they go into a user-role
 * ReplyPayload and Action becomes Submit so the caller sends them back; otherwise Action stays
 * Return. Tool failures reach the model as data rather than being thrown.
 */
using BelroMex.Network;
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LLMAccess {
    public class ProcessResponseGemini : API.ProcessResponseResult {
        private readonly GeminiAPI mOwner = null;
        public ProcessResponseGemini(GeminiAPI owner, JsonObject content, ToolCollection tools) {
            mOwner = owner;
            // Default outcome is to hand the text to the caller; it is switched to Submit below
            // only when a function call was run.
            Action = API.ResponseAction.Return;

            //got our resposnse back - clone cause we may modify it.  
            HistoryPayload = (JsonObject)content.DeepClone();
            // Falls back to "model" when the reply has no role field.
            Role = (string)content["role"] ?? "model";

            JsonArray? parts = null;
            // Content without a parts array (e.g. a safety or token-limit stop) gives no text.
            foreach (JsonObject? partObj in content["parts"] as JsonArray ?? new JsonArray()) {
                if (partObj != null) {
                    if (partObj.ContainsKey("text")) {
                        // Text parts are joined with no separator, so "Hi" and " there" give "Hi
                        // there".
                        Text += (string)partObj["text"];
                    }

                    //the function to call - run it and reply back to the vendor
                    if (partObj.ContainsKey("functionCall")) {
                        JsonObject rslt = HandleFunctionCall((JsonObject)partObj["functionCall"], tools);

                        // Created lazily so that a null array afterwards means no function call
                        // appeared.
                        if (parts == null)
                            parts = new JsonArray();
                        parts.Add(rslt);

                    }
                }
            }

            //we have to reply with our tool results back
            if (parts != null) {
                ReplyPayload = new JsonObject();
                ReplyPayload.Add("role", "user");
                ReplyPayload.Add("parts", parts);
                Action = API.ResponseAction.Submit;
            }
        }

        /// <summary>
        /// Builds {"functionResponse": {"name": ..., "response": {...}}}. If the call lacks a name
        /// or an args object, the inner object stays empty and nothing is invoked.
        /// </summary>
        private JsonObject HandleFunctionCall(JsonObject functionCall, ToolCollection tools) {
            JsonObject ret = new JsonObject();
            JsonObject obj = new JsonObject();
            ret.Add("functionResponse", obj);

            string functionName = (string)functionCall["name"];
            JsonObject args = (JsonObject)functionCall["args"];

            if (functionName != null && args != null) {
                obj.Add("name", functionName);

                ToolMethodInfo? methodInfo = tools.GetTool(functionName);
                IExternalToolDef? external = tools.GetExternalTool(functionName);
                if (methodInfo == null && external == null) {
                    JsonObject result = new JsonObject();
                    result.Add("result", "the name '" + functionName + "' is not a valid function name.");
                    obj.Add("response", result);
                } else {
                    try {
                        object? returnValue = methodInfo != null ? methodInfo.Invoke(args) : external!.Invoke(args.ToJsonString());
                        if (returnValue == null) {
                            JsonObject result = new JsonObject();
                            result.Add("result", "function '" + functionName + "' executed successfully.");
                            obj.Add("response", result);
                        } else {
                            // The interrupt notice is added only to non-null results; a null
                            // return always gets the plain success text.
                            if (mOwner.UserEmergencyInteruptRequest == true) {
                                returnValue = returnValue.ToString() + "\r\n\r\n****** USER IS ASKING THAT YOU STOP AND RETURN THE THEM FOR FURTHER INSTRUCTION/DISCUSSION IMMEDIATELY.  PLEASE ACKNOWLEGE THIS REQUEST IN YOUR REPLY TO THE USER. ******\r\n\r\n";
                            }
                            JsonObject result = new JsonObject();
                            result.Add("result", returnValue.ToString());
                            obj.Add("response", result);

                        }
                    } catch (Exception ee) {
                        // Failures use text, error_message and details keys instead of result;
                        // details carries the full exception string, stack trace included.
                        JsonObject result = new JsonObject();
                        result.Add("text", "failed to execute function " + functionName);
                        result.Add("error_message", ee.Message);
                        result.Add("details", ee.ToString());
                        obj.Add("response", result);
                    }
                }
            }

            return ret;
        }
    }
}
