/*
 * Builds the tool schemas of a class's [LLMToolMethod] methods and the ToolMethodInfo objects that
 * run them with the arguments the model sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;

using BelroMex.Json;

namespace LLMAccess
{
    [AttributeUsage(AttributeTargets.Method)]
    public class LLMToolMethodAttribute : Attribute
    {
        public LLMToolMethodAttribute(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class LLMToolMethodParameterAttribute : Attribute
    {
        public LLMToolMethodParameterAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; private set; }
    }

    /// <summary>
    /// The public surface of ExternalToolDefBase: a tool the caller implements by schema and callback.
    /// </summary>
    public interface IExternalToolDef
    {
        string ToolName { get; }
        string JsonSchema { get; }
        string Invoke(string payload);
    }

    /// <summary>
    /// Raised before a tool runs, with the tool and its arguments.
    /// </summary>
    public class ToolMethodInfoEvokeEvent
    {
        public ToolMethodInfoEvokeEvent(ToolMethodInfo tool, JsonObject arguments)
        {
            Tool = tool;
            Arguments = arguments;
        }

        public ToolMethodInfo Tool { get; private set; }
        public JsonObject Arguments { get; private set; }
    }

    public class ToolMethodInfo
    {
        public ToolMethodInfo(MethodInfo method, LLMToolMethodAttribute metaData, IEnumerable<ToolParameterInfo> parameters)
        {
            Method = method;
            ToolMethodMetaData = metaData;
            Parameters = parameters.ToArray();
        }

        public MethodInfo Method { get; private set; }
        public LLMToolMethodAttribute ToolMethodMetaData { get; private set; }
        public ToolParameterInfo[] Parameters { get; private set; }
        public object? Instance { get; set; }
        public Action<ToolMethodInfoEvokeEvent>? InvokeNotification { get; set; }

        public object? Invoke(JsonObject args)
        {
            InvokeNotification?.Invoke(new ToolMethodInfoEvokeEvent(this, args));

            try
            {
                object?[] values = new object?[Parameters.Length];
                foreach (ToolParameterInfo tp in Parameters)
                {
                    ParameterInfo pi = tp.Parameter;
                    JsonNode? node = args[pi.Name!];
                    if (node != null)
                        values[tp.Index] = node.GetValue(pi.ParameterType);
                    else if (pi.HasDefaultValue)
                        values[tp.Index] = pi.DefaultValue;
                    else if (pi.ParameterType.IsValueType)
                        values[tp.Index] = Activator.CreateInstance(pi.ParameterType);
                }
                return Method.Invoke(Method.IsStatic ? null : Instance, values);
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                throw tie.InnerException;
            }
        }
    }

    public class LLMToolSchemaBuilder
    {
        private List<ToolMethodInfo> mTools = new List<ToolMethodInfo>();

        public LLMToolSchemaBuilder(Type implementingClass, bool cacheToolsByDefault)
        {
            ImplementingClass = implementingClass;
            CacheToolsByDefault = cacheToolsByDefault;

            foreach (MethodInfo mi in implementingClass.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance))
            {
                LLMToolMethodAttribute? attr = mi.GetCustomAttribute<LLMToolMethodAttribute>();
                if (attr == null) continue;

                ParameterInfo[] pis = mi.GetParameters();
                mTools.Add(new ToolMethodInfo(mi, attr, pis.Select((pi, i) =>
                    new ToolParameterInfo(pi, i, pi.GetCustomAttribute<LLMToolMethodParameterAttribute>() ?? new LLMToolMethodParameterAttribute(pi.Name!)))));
            }
        }

        public Type ImplementingClass { get; private set; }
        public bool CacheToolsByDefault { get; private set; }
        public IEnumerable<ToolMethodInfo> Tools => mTools;

        /// <summary>
        /// The schema objects of the tools, comma-joined without the enclosing brackets.
        /// </summary>
        public string CreateSchema()
        {
            List<string> schemas = new List<string>();
            foreach (ToolMethodInfo tool in mTools)
            {
                JsonObject properties = new JsonObject();
                JsonArray required = new JsonArray();
                foreach (ToolParameterInfo tp in tool.Parameters)
                {
                    properties.Add(tp.Parameter.Name!, tp.GetSchema());
                    if (!tp.Parameter.HasDefaultValue) required.Add(tp.Parameter.Name);
                }

                JsonObject inputSchema = new JsonObject();
                inputSchema.Add("type", "object");
                inputSchema.Add("properties", properties);
                inputSchema.Add("required", required);

                JsonObject schema = new JsonObject();
                schema.Add("name", tool.ToolMethodMetaData.Name);
                schema.Add("description", tool.ToolMethodMetaData.Description);
                schema.Add("input_schema", inputSchema);
                schemas.Add(schema.ToJsonString());
            }
            return string.Join(",\r\n", schemas);
        }
    }
}
