/*
 * A plain ordered list of vector entries, as returned by Embed.
 */
using System.Collections.ObjectModel;

namespace LLMAccess
{
   public class VectorEntryCollection : Collection<VectorEntry>
   {
      public VectorEntryCollection()
      {
      }
   }
}
