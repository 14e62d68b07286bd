/*
 * One page's number and text, plus its images and table strings. Both collections start empty and
 * are never replaced.
 */
namespace LLMAccess.PDFUtil
{
    public class PDFPage
    {
        public PDFPage(int page, string text)
        {
            Page = page;
            Text = text;
        }

        public PDFImageCollection Images { get; private set; }  = new PDFImageCollection();

            public int Page { get; private set; }
        public string Text { get; private set; }

        public PDFTable Tables { get; private set; } = new PDFTable();
    }
}
