using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using LLMAccess.PDFUtil;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    public class PdfParserTests
    {
        [Fact]
        public void ParseGivesEachPagesTextAsHtmlAndThePageImages()
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            PdfPageBuilder page1 = builder.AddPage(595, 842);
            page1.AddText("First page words", 12, new PdfPoint(50, 700), font);
            using (Bitmap bmp = new Bitmap(4, 3))
            using (MemoryStream png = new MemoryStream())
            {
                bmp.Save(png, ImageFormat.Png);
                page1.AddPng(png.ToArray(), new PdfRectangle(50, 500, 90, 530));
            }
            builder.AddPage(595, 842).AddText("Second & <page>", 12, new PdfPoint(50, 700), font);
            string file = Path.Combine(Path.GetTempPath(), "llmt_parse.pdf");
            File.WriteAllBytes(file, builder.Build());

            PDFParser parser = PDFParser.ParseAsync(file).Result;

            Assert.Matches("(?s)First page words.*<img src=\"extract_files/image001.png\">.*Second &amp; &lt;page&gt;", parser.Html);
            PDFImage image = Assert.Single(parser.Images);
            Assert.Equal("image001.png", image.Name);
            Assert.Equal(new Size(4, 3), image.Image.Size);
        }
    }
}
