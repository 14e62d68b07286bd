/*
 * Splits text into words and groups them into overlapping packets of WordLimit words. The
 * subclass's CreateEntry turns each packet into a vector entry, and Embed collects these entries.
 */
using BelroMex.General;

using System.Collections.Generic;
using System.Text;

namespace LLMAccess
{
   public abstract class EmbeddingEngineBase : IEmbedder
   {

      protected abstract VectorEntry CreateEntry(string text);
      public int WordLimit { get; set; } = 125;
      public int WordOverlap { get; set; } = 25;
      public int WordLimitMax { get; protected set; } = 0;

      protected char[] WordSeparators { get; set; } = [' ', '\r', '\n'];


      /// <summary>
      /// Splits on the characters in WordSeparators and drops empty words, so runs of separators
      /// yield nothing; the word after the last separator is yielded as well.
      /// </summary>
      protected IEnumerable<string> StreamTextParts(string text)
      {
         StringBuilder buffer = new StringBuilder();
         for(int i=0; i<text.Length; i++)
         {
            if (text[i].In(WordSeparators))
            {
               string word = buffer.ToString().Trim();
               buffer.Clear();
               if (word == string.Empty)
                  continue;
               yield return word;
            }
            else
               buffer.Append(text[i]);
         }
         if (buffer.Length > 0)
            yield return buffer.ToString();
      }


      /// <summary>
      /// Example with WordLimit 125 and WordOverlap 25: the first packet holds words 1–125. The
      /// buffer is then reseeded with words 101–125 and count set to 25, so each later packet holds
      /// 25 repeated words plus 100 new ones. Yielded packets end with a space, the final one is
      /// trimmed, and empty text yields nothing.
      /// </summary>
      protected IEnumerable<string> StreamEmbedPackets(string text)
      {
         int count = 0;
         List<string> history = new List<string>();
         StringBuilder buffer = new StringBuilder();
         foreach (var t in StreamTextParts(text))
         {
            history.Add(t);
            buffer.Append(t + " ");
            if (++count >= WordLimit)
            {
               yield return buffer.ToString();
               count = WordOverlap;
               buffer.Clear();
               int start = history.Count - WordOverlap;
               if (start < 0) start = 0;
               for (int i = start; i < history.Count; i++)
                  buffer.Append(history[i] + " ");

            }
         }
         var final = buffer.ToString().Trim();
         if (final.Length > 0)
            yield return final;
      }

      public VectorEntryCollection Embed(string text)
      {
         VectorEntryCollection ret = new VectorEntryCollection();
         foreach (var sp in StreamEmbedPackets(text))
         {
            ret.Add(CreateEntry(sp));
         }
         return ret;
      }
   }
}
