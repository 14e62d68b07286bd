/*
 * The same Gemini client, with the flash model name set as its default.
 */
namespace LLMAccess
{
   public class GeminiFlashAPI : GeminiAPI
   {
      public GeminiFlashAPI()
      {
         Model = "gemini-2.5-flash";
      }
   }
}
