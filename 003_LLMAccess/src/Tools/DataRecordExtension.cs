using System;
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LLMAccess.Tools
{
    public static class DataRecordExtension
    {
        /// <summary>
        /// One row as a JsonObject of column name to value, DBNull as null.
        /// </summary>
        public static JsonObject RecordToJson(this IDataRecord record)
        {
            JsonObject ret = new JsonObject();
            for (int i = 0; i < record.FieldCount; i++)
            {
                object value = record.GetValue(i);
                ret[record.GetName(i)] = value == DBNull.Value ? null : JsonSerializer.SerializeToNode(value, value.GetType());
            }
            return ret;
        }
    }
}
