/*
 * Two shared embedder instances, each bound to a fixed embedding model name.
 */
namespace LLMAccess
{
   public class Embedders
   {
      public static readonly OpenAIEmbedder OpenAISmall = new OpenAIEmbedder("text-embedding-3-small");
      public static readonly OpenAIEmbedder OpenAILarge = new OpenAIEmbedder("text-embedding-3-large");
   }
}
