using System;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BelroMex.General;
using BelroMex.Json;
using BelroMex.Network;
using WPFExtensionLibrary.General;

// Evaluate a C# expression
Console.WriteLine("4-(8*9)/2 = {0}", "4-(8*9)/2".Eval<double>());

// Validate a tool schema: the property "city" lacks its description
var tool = JsonNode.Parse("{\"name\":\"weather\",\"description\":\"gets the weather\",\"input_schema\":" +
    "{\"type\":\"object\",\"properties\":{\"city\":{\"type\":\"string\"}}}}").AsObject();
Console.Write(JsonSchemaValidation.Validate(tool));

// Serve one page with WebServer on 127.0.0.1 and fetch it with RequestJson
var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();
var server = new WebServer(port) { DefaultResponseContentType = "application/json" };
server.RegisterPageHandler("/hello", a => a.Write(new JsonObject { ["greeting"] = "hello " + a.GetQueryValue("name") }.ToJsonString()));
using var client = new WebClient();
var answer = client.RequestJson(server.Address + "hello?name=world");
Console.WriteLine("GET {0}hello?name=world -> {1} {2}", server.Address, answer.StatusCode, answer.JPayload.ToJsonString());

// Binary serialization round trip
Console.WriteLine("round trip: {0}", "some text".Serialize().Deserialize<string>());
