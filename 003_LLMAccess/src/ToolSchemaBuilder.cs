using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LLMAccess
{
    public class ToolParameterInfo 
    {
        public ToolParameterInfo( ParameterInfo pi, int index, LLMToolMethodParameterAttribute pa  ) 
        { 
            Parameter = pi;
            Index = index;
            Metadata = pa;
        }

        public ParameterInfo Parameter { get; private set; }
        public int Index { get; private set; }

        public LLMToolMethodParameterAttribute Metadata { get; private set; }

        public JsonObject GetSchema()
        {
            JsonObject result = new JsonObject(); 
            var pt = Parameter.ParameterType; 

            var underlyingType = Nullable.GetUnderlyingType(pt);
            if (underlyingType != null) pt = underlyingType;

            var type = "object";
            switch( pt.Name.ToLower() ) 
            {
                case "int": case "int16": case "int32": case "int64":
                case "uint16": case "uint32": case "uint64":
                case "byte": case "sbyte":
                    type = "integer"; break;
                case "single":
                case "float": case "double": case "decimal":
                    type = "number"; break;
                case "char": case "string": case "datetime": case "guid":
                    type = "string"; break;
                case "bool": case "boolean": 
                    type = "boolean"; break;
            }
            result.Add("type", type );
            result.Add("description", Metadata.Description ); 
            return result;
        }
    }




    public class ToolCollection 
    {
        private Dictionary<string, ToolMethodInfo> mToolLookup;
        private Dictionary<string, IExternalToolDef> mExternalToolLookup;

        private JsonArray mSchemaJson = null;
        private string mSchema = "";
        private string mExternalSchema = null;


        /// <summary>
        /// If you don't pass in a value for the metadata on the ToolMethod attribute during creation then
        /// it will use this value. 
        /// </summary>
        public bool CacheToolsByDefault { get; set; } = true;

        /// <summary>
        /// Users can specify a function here to be called when an AI uses a tool
        /// a ToolUseNotification event will get called first, and returning 
        /// true at that level will bypass the specific notification.  So use this 
        /// function to globally capture notifications or modify handling.
        /// </summary>
        public Action<ToolMethodInfoEvokeEvent> InvokeNotification { get; set; } = null;



        public ToolCollection() 
        {
            mToolLookup = new Dictionary<string, ToolMethodInfo>();
            mExternalToolLookup = new Dictionary<string, IExternalToolDef>();
        }

        public void Add( Type implementingClass, object? instance = null ) 
        {
            var builder = new LLMToolSchemaBuilder(implementingClass, CacheToolsByDefault );
            if( mSchema != "" ) mSchema += ",\r\n"; 
            mSchema += builder.CreateSchema();
            mSchemaJson = null; 

            foreach( var tool in builder.Tools ) 
            {
                tool.Instance = instance;
                mToolLookup[tool.ToolMethodMetaData.Name] = tool;
                tool.InvokeNotification = (evt) => 
                {
                    InvokeNotification?.Invoke(evt);
                };
            }
        }

        public JsonArray GetSchema() 
        {
            var localTools = mSchema; 
            mExternalSchema = null; // an external tool may mark its schema as an error at any time
            BuildExternalSchema();
            if( localTools != "" && mExternalSchema != "") 
                localTools = localTools + ","  + mExternalSchema; 
            else if( localTools == "" && mExternalSchema != "" ) 
                localTools = mExternalSchema; 

            var json = "[\r\n" + localTools + "\r\n]";
            return (JsonArray)JsonNode.Parse(json); 
        }


        public int Count { get { return mToolLookup.Count + mExternalToolLookup.Count; } }  
        public ToolMethodInfo? GetTool( string name ) 
        {
            ToolMethodInfo? result = null; 
            mToolLookup.TryGetValue( name, out result ); 
            return result;
        }
        public IExternalToolDef? GetExternalTool( string name ) 
        {
            IExternalToolDef? result = null; 
            mExternalToolLookup.TryGetValue( name.ToLower(), out result ); 
            return result;
        }

        private void BuildExternalSchema() 
        {
            if( mExternalSchema == null ) 
            {
                mExternalSchema = "";
                foreach( var extTool in mExternalToolLookup.Values ) 
                {
                    if( mExternalSchema != "" ) mExternalSchema += ","; 
                    mExternalSchema += extTool.JsonSchema;
                }
            }
        }


        public void AddExternal( IExternalToolDef tool ) 
        {
            mExternalToolLookup[tool.ToolName.ToLower()] = tool;
            mExternalSchema = null; 
        }

        public void ToolUseNotification( string payload ) 
        {

        }
    }


    /// <summary>
    /// Implement your own function that your AI can use by implementig this interface.
    /// 
    /// Alternatively, use the provided ExternalToolDef class which will just all you to
    /// create the schema needed to describe your tool and provide a lamda function, or 
    /// other function callback, that will get the json payload passed from the AI and
    /// must return a JSON string on exit.
    /// </summary>
    public abstract class ExternalToolDefBase : IExternalToolDef
    {
        public string ToolName { get; protected set; } = "";
        public string JsonSchema { get; protected set; } = "";

        public ExternalToolDefBase( string toolName, string jsonSchema)  
        {
            ToolName = toolName; 
            JsonSchema = jsonSchema; 
        }


        public string Invoke( string payload ) 
        {
            return InvokeTool( payload );
        }

        protected abstract string InvokeTool( string payload );
    }



    /// <summary>
    /// An implementation of ExternalToolDefBase that allows events to be called to implement
    /// a tool to be used by an AI.
    /// </summary>
    public class ExternalToolDef : ExternalToolDefBase 
    {
        public ExternalToolDef( string toolName, string jsonSchema, Func<string,string> callback) : base( toolName, jsonSchema )
        {
            Callback = callback;
        }

        public Func<string,string> Callback { get; set; }

        protected override string InvokeTool(string payload)
        {
            return Callback(payload);
        }


        /// <summary>
        /// If something went wrong setting up this tool, or some other fatal error occured that you want to notify the AI of, this function will
        /// replace a valid tool schema with a JSON object of type "error" that contains a value for description that will be passed to the AI.  
        /// 
        /// Follow this call with a throw and it kicks off the exception handling processing inside the AI calling process.  It will roll
        /// back the current AI conversation to the last valid state and send to the AI anything you passed with the throw statement. 
        /// </summary>
        /// <param name="description"></param>
        public void MarkSchemaAsError( string description )
        {
            var schema = new JsonObject();
            schema.Add("description", description);
            schema.Add("name", this.ToolName);

            var input_schema = new JsonObject();
            input_schema.Add("required", new JsonArray());
            input_schema.Add("properties", new JsonObject());
            input_schema.Add("type", "object"); 

            schema.Add("input_schema", input_schema);
            JsonSchema = schema.ToString();
        }
    }






}
