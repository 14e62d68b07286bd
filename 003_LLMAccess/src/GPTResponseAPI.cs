/*
 * The OpenAI Responses API client (v1/responses); GPTUltra2 and GPTCodex52 derive from it.
 */
namespace LLMAccess {
    public class GPTResponseAPI : GPT {
        public GPTResponseAPI()
            : base() {
        }
    }
}
