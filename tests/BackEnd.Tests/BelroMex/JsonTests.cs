using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using BelroMex.Json;
using Xunit;

namespace BackEnd.Tests.BelroMex
{
    public class JsonTests
    {
        public class Pt { public int X { get; set; } public string Name { get; set; } }

        // a reader that hands back what has arrived, as one over a network or pipe stream does
        class ShortReads : StringReader
        {
            public ShortReads(string s) : base(s) { }
            public override int Read(char[] buffer, int index, int count) => base.Read(buffer, index, System.Math.Min(count, 700));
        }

        [Fact]
        public void JsonExtensionConvertsBothWays()
        {
            var json = Encoding.UTF8.GetBytes("{\"a\":5}").ToJson();
            json.AddInstance("pt", new Pt { X = 3, Name = "p" });
            var list = new JsonArray();
            list.AddInstance(new Pt { X = 4 });

            Assert.Equal(5, json["a"].GetValue(typeof(int)));
            Assert.Equal("p", json["pt"].ToObject<Pt>().Name);
            Assert.Equal(4, list[0].ToObject<Pt>().X);
        }

        static JsonObject Tool(string property) => JsonNode.Parse(
            "{\"name\":\"weather\",\"description\":\"gets the weather\",\"input_schema\":{\"type\":\"object\",\"properties\":{" +
            property + "},\"required\":[\"city\"]}}").AsObject();

        [Fact]
        public void SchemaValidationFindsAMissingDescription()
        {
            var ok = JsonSchemaValidation.Validate(Tool("\"city\":{\"type\":\"string\",\"description\":\"the city\"}"));
            Assert.True(ok.IsValid, ok.ToString());

            var bad = JsonSchemaValidation.Validate(Tool("\"city\":{\"type\":\"string\"}"));
            Assert.False(bad.IsValid);
            var err = Assert.Single(bad.Errors);
            Assert.Equal("$/input_schema/properties/city", err.ErrorPath);
            Assert.Contains("description is a required property", bad.ToString());

            var top = JsonSchemaValidation.Validate(JsonNode.Parse("{\"name\":\"x\",\"input_schema\":{}}").AsObject());
            Assert.Contains(top.Errors, e => e.Message == "You must have a description property.");

            // a type that is no string, an input_schema that is no object: errors, not exceptions
            var number = JsonSchemaValidation.Validate(Tool("\"city\":{\"type\":5,\"description\":\"the city\"}"));
            Assert.Equal("type property must be defined and must be a string", Assert.Single(number.Errors).Message);
            Assert.False(JsonSchemaValidation.Validate(JsonNode.Parse("{\"name\":\"x\",\"description\":\"d\",\"input_schema\":[]}").AsObject()).IsValid);
        }

        [Fact]
        public void JsonlReaderSplitsObjectsAcrossBuffers()
        {
            // about 30 KB: objects straddle the reader's 10 KB buffers; braces and escaped quotes sit inside strings
            var text = new StringBuilder();
            for (var i = 0; i < 400; i++)
                text.Append("{\"i\":" + i + ",\"s\":\"{not} \\\"a\\\" brace " + new string('x', i % 50) + "\",\"o\":{\"n\":[1,2]}}" + (i % 2 == 0 ? "\n" : " "));

            var read = JsonlStreamReader.Default.JsonlRead(new StringReader(text.ToString())).ToList();

            Assert.Equal(400, read.Count);
            Assert.Equal(Enumerable.Range(0, 400), read.Select(o => (int)o["i"]));
            Assert.Equal("{not} \"a\" brace xxx", (string)read[3]["s"]);
            Assert.Equal(2, (int)read[399]["o"]["n"][1]);
            Assert.Equal(400, JsonlStreamReader.Default.JsonlRead(new ShortReads(text.ToString())).Count());

            // an escaped quote whose backslash ends the first buffer
            var edge = "{\"s\":\"" + new string('x', 10233) + "\\\"q\"}";
            Assert.EndsWith("x\"q", (string)JsonlStreamReader.Default.JsonlRead(new StringReader(edge)).Single()["s"]);
        }
    }
}
