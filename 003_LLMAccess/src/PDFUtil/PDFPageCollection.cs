/*
 * Ordered list of PDFPage objects with no added behaviour.
 */
using System.Collections.ObjectModel;

namespace LLMAccess.PDFUtil
{
    public class PDFPageCollection : Collection<PDFPage>
    {
        public PDFPageCollection()
            : base()
        {
        }
    }
}
