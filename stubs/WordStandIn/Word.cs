// Stand-in for Microsoft Word's interop (Microsoft.Office.Interop.Word), which needs Word on Windows.
// Only the members PDFParser uses. Documents.Open reads a PDF with PdfPig; SaveAs as filtered HTML writes
// <name>.htm with the text of each page and, in <name>_files, the page images PdfPig can give as PNG or JPEG.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveOptions { wdDoNotSaveChanges = 0 }

    public enum WdStatistic { wdStatisticPages = 2 }

    public enum WdSaveFormat { wdFormatFilteredHTML = 10 }

    public interface Application
    {
        bool Visible { get; set; }
        Documents Documents { get; }
        void Quit(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null);
    }

    public class ApplicationClass : Application
    {
        public bool Visible { get; set; }
        public Documents Documents { get; } = new Documents();

        public void Quit(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            foreach (Document d in new List<Document>(Documents))
                d.Close(SaveChanges, OriginalFormat, RouteDocument);
        }
    }

    public class Documents : Collection<Document>
    {
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            Document d = new Document(this, PdfDocument.Open((string)FileName));
            Add(d);
            return d;
        }
    }

    public class Document
    {
        private readonly Documents mOwner;
        private readonly PdfDocument mPdf;

        internal Document(Documents owner, PdfDocument pdf)
        {
            mOwner = owner;
            mPdf = pdf;
        }

        public int ComputeStatistics(WdStatistic Statistic, object IncludeFootnotesAndEndnotes = null)
        {
            if (Statistic != WdStatistic.wdStatisticPages)
                throw new NotSupportedException(Statistic.ToString());
            return mPdf.NumberOfPages;
        }

        public void SaveAs(object FileName, object FileFormat, object LockComments = null, object Password = null,
            object AddToRecentFiles = null, object WritePassword = null, object ReadOnlyRecommended = null,
            object EmbedTrueTypeFonts = null, object SaveNativePictureFormat = null, object SaveFormsData = null,
            object SaveAsAOCELetter = null, object Encoding = null, object InsertLineBreaks = null,
            object AllowSubstitutions = null, object LineEnding = null, object AddBiDiMarks = null)
        {
            if (!(FileFormat is WdSaveFormat f) || f != WdSaveFormat.wdFormatFilteredHTML)
                throw new NotSupportedException("Only filtered HTML is saved.");

            string htmFile = (string)FileName;
            if (Path.GetExtension(htmFile).Length == 0)
                htmFile += ".htm";
            string filesName = Path.GetFileNameWithoutExtension(htmFile) + "_files";
            string filesDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(htmFile)), filesName);

            StringBuilder html = new StringBuilder("<html>\n<head>\n<meta charset=\"utf-8\">\n</head>\n<body>\n");
            int imageNo = 0;
            foreach (Page page in mPdf.GetPages())
            {
                html.AppendFormat("<div class=WordSection{0}>\n", page.Number);
                foreach (string line in ContentOrderTextExtractor.GetText(page).Split('\n'))
                {
                    if (line.Trim().Length > 0)
                        html.Append("<p>").Append(WebUtility.HtmlEncode(line.TrimEnd('\r'))).Append("</p>\n");
                }
                foreach (IPdfImage image in page.GetImages())
                {
                    string ext = ".png";
                    if (!image.TryGetPng(out byte[] bytes))
                    {
                        bytes = image.RawBytes.ToArray();
                        if (bytes.Length < 2 || bytes[0] != 0xFF || bytes[1] != 0xD8)
                            continue;
                        ext = ".jpg";
                    }
                    string imageName = string.Format("image{0:000}{1}", ++imageNo, ext);
                    Directory.CreateDirectory(filesDir);
                    File.WriteAllBytes(Path.Combine(filesDir, imageName), bytes);
                    html.AppendFormat("<p><img src=\"{0}/{1}\"></p>\n", filesName, imageName);
                }
                html.Append("</div>\n");
            }
            html.Append("</body>\n</html>\n");
            File.WriteAllText(htmFile, html.ToString());
        }

        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            if (mOwner.Remove(this))
                mPdf.Dispose();
        }
    }

    public class Range
    {
        public string Text { get; set; } = "";
        public Tables Tables { get; } = new Tables();
    }

    public class Tables : Collection<Table>
    {
    }

    public class Table
    {
        private readonly Cell[,] mCells;

        public Table(int rows, int columns)
        {
            mCells = new Cell[rows, columns];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < columns; j++)
                    mCells[i, j] = new Cell();
            Rows = new Rows(rows);
            Columns = new Columns(columns);
        }

        public Rows Rows { get; }
        public Columns Columns { get; }

        /// <summary>Word numbers rows and columns from 1.</summary>
        public Cell Cell(int Row, int Column) => mCells[Row - 1, Column - 1];
    }

    public class Rows
    {
        internal Rows(int count) { Count = count; }
        public int Count { get; }
    }

    public class Columns
    {
        internal Columns(int count) { Count = count; }
        public int Count { get; }
    }

    public class Cell
    {
        public Range Range { get; } = new Range();
    }
}
