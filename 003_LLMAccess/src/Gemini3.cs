/*
 * A GeminiAPI variant that only sets a different default model name.
 */
namespace LLMAccess
{
   public class Gemini3 : GeminiAPI
   {
      public Gemini3()
      {
         Model = "gemini-3-pro-preview";
      }
   }
}
