/*
 * Checks a JSON definition against a fixed shape and collects path-tagged errors instead of
 * throwing. The top level must hold exactly name, description and input_schema. A recursive walk
 * of input_schema then requires each entry to have a string type and a description, requires
 * object entries to have a properties object, and allows only a small set of keys. Validation runs
 * inside the constructor reached through the static Validate, so a returned instance already
 * carries its results, and IsValid just means the error list is empty.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using BelroMex.General;

namespace BelroMex.Json
{
    public class JsonSchemaValidation
    {
        public static JsonSchemaValidation Validate(JsonObject schema) { return new JsonSchemaValidation(schema); }
        /// <summary>
        /// Errors is initialized before this constructor body runs, so Validate can add to it.
        /// </summary>
        protected JsonSchemaValidation(JsonObject schema)
        {
            this.Schema = schema;
            this.Validate();
        }
        public JsonObject Schema { get; private set; }
        public JsonSchemaErrorCollection Errors { get; private set; } = new JsonSchemaErrorCollection();
        public bool IsValid { get => Errors.Count == 0; }
        protected virtual void Validate()
        {
            ValidateTopLevel();

            // The walk runs only when the top level passed, so a schema missing input_schema
            // reports only the top-level errors.
            if (IsValid)
            {
                // An input_schema that is not an object is checked as an empty one, which then
                // fails for lacking properties.
                var inputSchema = this.Schema["input_schema"] as JsonObject ?? new JsonObject();
                ValidateChildObject("$/input_schema", inputSchema);
            }
        }

        public override string ToString()
        {
            var msg = new StringBuilder();
            msg.AppendLine(string.Format("Is Valid {0}", IsValid));
            foreach (var err in Errors)
            {
                msg.AppendLine(err.ToString());
            }
            return msg.ToString();
        }
        protected void ValidateProperties(string path, JsonObject properties)
        {
            // Every value under properties must itself be an object. For example, "city": "string"
            // is reported at the properties path, while "city": { "type": "string", "description":
            // "..." } recurses to the path "$/input_schema/properties/city".
            for (var idx = 0; idx < properties.Count; idx++)
            {
                var pname = properties.ElementAt(idx).Key ?? "[UNDEFINED]";
                var child = properties[pname] as JsonObject;
                if (child == null)
                    Errors.Add(path, pname + " is an invalid entry, it must define an object with a type and description");
                else
                    ValidateChildObject(path + "/" + pname, child);
            }
        }
        protected void ValidateChildObject(string path, JsonObject child)
        {
            var type = "";

            if (child["type"] is JsonValue value && value.TryGetValue<string>(out var text))
                type = text;

            // Any entry whose path ends in input_schema is treated as an object whatever its type
            // says, and it is excused from needing a description below.
            if (path.EndsWith("input_schema"))
                type = "object";

            if (type == "")
                Errors.Add(path, "type property must be defined and must be a string");

            if (type == "object")
            {
                var props = child["properties"] as JsonObject;

                if (props == null)
                    Errors.Add(path, "an entry of type object must have a property of properties that returns a json object");
                else
                    ValidateProperties(path + "/properties", props);
            }

            if (child.ContainsKey("enum") && !(child["enum"] is JsonArray))
            {
                Errors.Add(path, "enum must be an array of string of required properties");
            }
            if (!child.ContainsKey("description") && !path.EndsWith("input_schema"))
                Errors.Add(path, "description is a required property");

            // Any key other than type, properties, enum and description is an error, except
            // required on an object entry. So a string entry that lists required gets an error.
            for (var idx = 0; idx < child.Count; idx++)
            {
                var name = child.ElementAt(idx).Key ?? "";
                if (!name.In(new string[] { "type", "properties", "enum", "description" })
                    && !(type == "object" && name == "required"))
                    Errors.Add(path, name + " is not a valid property (type, properties, or required are only valid here)");
            }
        }
        protected void ValidateTopLevel()
        {
            // The count check and the three key checks are independent, so a schema with only name
            // and description reports both the count error and the missing input_schema.
            if (Schema.Count != 3)
            {
                Errors.Add(".", "You must define name, description and input_schema, and may not have any additional properties at the top level.");
            }
            if (!Schema.ContainsKey("name"))
                Errors.Add(".", "You must have a name property.");
            if (!Schema.ContainsKey("description"))
                Errors.Add(".", "You must have a description property.");

            if (!Schema.ContainsKey("input_schema"))
                Errors.Add(".", "You must have a input_schema property.");
        }
    }

    /// <summary>
    /// ToString gives "message at [path]", one line per error in JsonSchemaValidation.ToString.
    /// </summary>
    public class JsonSchemaError
    {
        public JsonSchemaError(string path, string message)
        {
            this.ErrorPath = path;
            this.Message = message;
        }
        public string Message { get; private set; } = "";
        public string ErrorPath { get; private set; } = ".";
        public override string ToString()
        {
            return this.Message + " at [" + this.ErrorPath + "]";
        }
    }
    /// <summary>
    /// Add(path, message) wraps the pair in a JsonSchemaError.
    /// </summary>
    public class JsonSchemaErrorCollection : Collection<JsonSchemaError>
    {
        public void Add(string path, string message)
        {
            base.Add(new JsonSchemaError(path, message));
        }
    }
}
