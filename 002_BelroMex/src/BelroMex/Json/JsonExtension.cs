/*
 * Small helpers between byte buffers, CLR objects and System.Text.Json nodes, each built on
 * JsonNode.Parse or JsonSerializer.
 */
using System;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BelroMex.General;

namespace BelroMex.Json
{
    public static class JsonExtension
    {
        public static JsonObject ToJson(this byte[] buffer)
        {
            // A JSON null document gives an empty object, while a root that is an array or a
            // scalar fails the cast with InvalidCastException.
            return (JsonObject?)JsonNode.Parse(Encoding.UTF8.GetString(buffer)) ?? new JsonObject();
        }
        public static void AddInstance(this JsonObject json, string propertyName, object instance)
        {
            // The instance is serialized to text and parsed back, so the node is built from its
            // serialized form and does not follow later changes to the instance.
            json.Add(propertyName, JsonNode.Parse(JsonSerializer.Serialize(instance)));
        }
        public static void AddInstance(this JsonArray json, object instance)
        {
            json.Add(JsonNode.Parse(JsonSerializer.Serialize(instance)));
        }
        public static T? ToObject<T>(this JsonNode src) where T : class
        {
            return JsonSerializer.Deserialize<T>(src);
        }
        public static object GetValue(this JsonNode src, Type dataType)
        {
            // Calls JsonValue.GetValue<T> through reflection for a type known only at run time, so
            // src must be a JsonValue for Invoke to succeed.
            var minfo = typeof(JsonValue).GetMethod("GetValue");
            return minfo.MakeGenericMethod(dataType).Invoke(src, null);
        }


    }
}
