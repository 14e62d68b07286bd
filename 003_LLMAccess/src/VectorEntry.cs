/*
 * Pairs a text packet with its vector and writes the vector out as a JSON number array.
 */
using System.Globalization;
using System.Text;

namespace LLMAccess
{
   public class VectorEntry
   {
      public VectorEntry(string text, double[] vector)
      {
         Text = text;
         Vector = vector;
      }
      public string Text { get; private set; }
      public double[] Vector { get; private set; }


      /// <summary>
      /// Invariant culture keeps the decimal point a dot, and the trailing comma is cut off. So
      /// {0.5, -1} gives "[0.5,-1]" and an empty vector gives "[]".
      /// </summary>
      public string AsJson()
      {
         StringBuilder sb = new StringBuilder();

         foreach(var entry in Vector)
            sb.Append($"{entry.ToString(CultureInfo.InvariantCulture)},");
         if (sb.Length == 0)
            return "[]";
         return "[" + sb.ToString(0, sb.Length - 1) + "]";
      }


      public override string ToString()
      {
         return AsJson();
      }
   }
}
