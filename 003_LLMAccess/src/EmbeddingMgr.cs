/*
 * Stores content items with their vectors and ranks them against a query vector by dot product,
 * highest score first, optionally filtered by a condition on the content. The JsonArray overloads
 * convert to double arrays, using an empty array when conversion gives null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;


using BelroMex.Json;


namespace LLMAccess
{
   public class EmbeddingMgr<TContent> : Collection<IEmbededContent<TContent>>
      where TContent : class
   {


      public void Add(TContent content, JsonArray vector)
      {
         Add(content, vector.ToObject<double[]>() ?? new double[0]);
      }

      public void Add(TContent content, double[] vector)
      {
         Add(new EmbededContent(content, vector));
      }

      public IEnumerable<EmbededResult<TContent>> GetSimilar(JsonArray vector, Func<TContent, bool>? condition = null)
      {
         return GetSimilar(vector.ToObject<double[]>() ?? new double[0], condition);
      }


      /// <summary>
      /// All matching items are scored and sorted before the first result is yielded. Because this
      /// is an iterator, that work happens only when enumeration starts, against the items present
      /// at that moment.
      /// </summary>
      public IEnumerable<EmbededResult<TContent>> GetSimilar(double[] vector, Func<TContent, bool>? condition = null)
      {
         List<EmbededResult<TContent>> ret = new List<EmbededResult<TContent>>();
         foreach(var item in this)
         {
            if (condition == null || condition(item.Content))
            {
               ret.Add(new EmbededResult<TContent>(item, Dot(vector, item.Vector)));   
            }
         }
         ret.Sort();
         for (int i = 0; i < ret.Count; i++)
            yield return ret[i];
      }

      /// <summary>
      /// Loops over v1's length, so the stored vector must be at least as long as the query vector.
      /// </summary>
      protected double Dot(double[] v1, double[] v2)
      {
         double ret = 0;
         for (int i = 0; i < v1.Length; i++)
            ret += v1[i] * v2[i];
         return ret;
      }




      private class EmbededContent : IEmbededContent<TContent>
      {
         public EmbededContent(TContent content, double[] vector)
         {
            Content = content;
            Vector = vector;
         }
         public TContent Content { get; set; }
         public double[] Vector { get; set; }
      }
   }

   public class EmbededResult<TContent> : IComparable<EmbededResult<TContent>>
      where TContent : class
   {
      public EmbededResult(IEmbededContent<TContent> content, double score)
      {
         Content = content;
         Score = score;
      }

      public IEmbededContent<TContent> Content { get; private set; }
      public double Score { get; private set; }

      /// <summary>
      /// Negating the comparison sorts by descending score, so the most similar items come first.
      /// </summary>
      public int CompareTo(EmbededResult<TContent>? other)
      {
         return Score.CompareTo(other!.Score) * -1;
      }
   }

}
