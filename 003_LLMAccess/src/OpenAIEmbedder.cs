/*
 * Turns each text packet into a vector by posting it with the model name to the embeddings
 * endpoint, one request per packet, using headers copied from a GPT instance at construction.
 */
using BelroMex.Json;
using BelroMex.Network;

using System;
using System.Collections.Specialized;
using System.Text.Json.Nodes;

using WPFExtensionLibrary.General;

namespace LLMAccess
{
   public class OpenAIEmbedder : EmbeddingEngineBase
   {
      NameValueCollection mHeaders =  new NameValueCollection();


      public OpenAIEmbedder(string modelName)
      {
         ModelName = modelName;

         GPT gpt = new GPT();
         mHeaders.Add(gpt.Headers);
      }

      public string ModelName { get; private set; }



      protected override VectorEntry CreateEntry(string text)
      {
         JsonObject payload = new JsonObject();
         payload.Add("model", ModelName);
         payload.Add("input", text);

         WebClientEx client= new WebClientEx();
         client.Headers.Add(mHeaders);

         ResponseJson resp = client.RequestJson(API.ChatAPIBase.ServiceUrl("https://api.openai.com/v1/embeddings"), payload);

         // Only the first embedding in "data" is read; a reply without it throws, which stops the
         // whole Embed call.
         JsonArray? embeds = (JsonArray?)resp.JPayload["data"]?[0]?["embedding"];
         if (embeds == null)
            throw new Exception("invalid response");

         double[] fltData = embeds.ToObject<double[]>() ?? new double[0];

         return new VectorEntry(text, fltData);
      }
   }
}
