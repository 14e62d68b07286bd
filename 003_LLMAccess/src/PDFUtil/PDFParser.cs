/*
 * Has Word open the file read-only and save it as filtered HTML into a new temporary folder. It
 * then keeps the HTML text and loads every file in Word's companion "extract_files" folder as an
 * image. All work runs inside the constructor, and ParseAsync only moves that onto a pool thread.
 * Word is closed and its COM objects released before any output is read, and the temporary folder
 * is deleted at the end with errors ignored.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Microsoft.Office.Interop.Word;
using System.Runtime.InteropServices;

namespace LLMAccess.PDFUtil
{
    public class PDFParser
    {
        /// <summary>
        /// The constructor blocks until Word finishes, so this runs it on the thread pool. Its
        /// exceptions surface when the task is awaited.
        /// </summary>
        public static async Task<PDFParser> ParseAsync(string fileName)
        {
            return await System.Threading.Tasks.Task.Run(() =>
            {
                return new PDFParser(fileName);
            });
        }

        public PDFImageCollection Images { get; private set; } = new PDFImageCollection();
        public string Html { get; private set; } = "";

        public PDFParser(string pdfFileName)
        {
            FileName = pdfFileName;
            ProcessFile();
        }

        public string FileName { get; private set; }

        protected void ProcessFile()
        {
            Microsoft.Office.Interop.Word.Application app = null;
            Microsoft.Office.Interop.Word.Document doc = null;
            // A new GUID folder per parse, so concurrent parses never share "extract" files.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());

            System.IO.Directory.CreateDirectory(dir);

            app = new Microsoft.Office.Interop.Word.ApplicationClass();
            app.Visible = false;

            object oPath = this.FileName;
            object readOnly = true;
            // The interop methods take optional arguments by ref object, and Type.Missing leaves
            // each one at Word's default.
            object missing = System.Type.Missing;

            int numPages;

            try
            {
                // Inside the try, so Word is quit and released when the file cannot be opened.
                doc = app.Documents.Open(ref oPath, ref missing, ref readOnly, ref missing, ref missing, ref missing, ref missing,
                    ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                    ref missing, ref missing);

                numPages = doc.ComputeStatistics(Microsoft.Office.Interop.Word.WdStatistic.wdStatisticPages, false);

                // The code then reads "extract.htm" and the "extract_files" folder, the names Word
                // gives the saved page and its folder of pictures.
                doc.SaveAs(Path.Combine(dir, "extract"), WdSaveFormat.wdFormatFilteredHTML, missing,
                    missing, missing, missing, missing, missing, missing, missing, missing, missing,
                    missing, missing, missing, missing);


            }
            finally
            {
                // Runs whether or not Open or SaveAs failed. doc stays null when Open threw, hence
                // the null checks. The references are released and the GC forced so the hidden
                // Word process can exit.
                doc?.Close(WdSaveOptions.wdDoNotSaveChanges, missing, missing);
                app.Quit(WdSaveOptions.wdDoNotSaveChanges, missing, missing);

                if (Marshal.IsComObject(app))
                {
                    if (doc != null) Marshal.ReleaseComObject(doc);
                    Marshal.ReleaseComObject(app);
                }
                doc = null;
                app = null;
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }

            // Read only after Word has closed the document, so the saved file is complete.
            Html = File.ReadAllText(Path.Combine(dir, "extract.htm"));

            // When the folder is absent, Images stays empty.
            if (System.IO.Directory.Exists(Path.Combine(dir, "extract_files")))
            {
                foreach (string file in System.IO.Directory.GetFiles(Path.Combine(dir, "extract_files")))
                {
                    // The stream is left open, because an Image made by FromStream needs its
                    // stream for as long as the image lives.
                    MemoryStream ms = new MemoryStream(System.IO.File.ReadAllBytes(file));
                    System.Drawing.Image image = System.Drawing.Image.FromStream(ms);
                    Images.Add(new PDFImage(System.IO.Path.GetFileName(file), image));
                }
            }

            // Errors in deleting temporary files never fail a parse that already succeeded.
            try
            {
                CleanUp(dir);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works depth first, clearing subfolders and files before the folder itself, because
        /// Directory.Delete without the recursive flag fails on a non-empty folder. A failure at
        /// any level is swallowed, leaving that folder and its parents in place.
        /// </summary>
        private void CleanUp(string dir)
        {
            try
            {
                foreach (string subdir in System.IO.Directory.GetDirectories(dir))
                {
                    CleanUp(subdir);
                }
                foreach (string file in System.IO.Directory.GetFiles(dir))
                    System.IO.File.Delete(file);
                System.IO.Directory.Delete(dir);
            }
            catch
            {
            }
        }

        private void ExtractTables(Microsoft.Office.Interop.Word.Range pageRange, PDFPage pdfPage)
        {
            foreach (Table t in pageRange.Tables)
            {
                StringBuilder tableHTML = new StringBuilder();
                tableHTML.Append("<table border='1'>");
                for (int i = 1; i <= t.Rows.Count; i++)
                {
                    tableHTML.Append("<tr>");
                    for (int j = 1; j <= t.Columns.Count; j++)
                    {
                        Cell c = t.Cell(i, j);
                        string s = c.Range.Text;
                        s = s.TrimEnd(new char[] { '\r', '\u0007', '\u0007' });
                        string cellTag = (i == 1) ? "th" : "td";
                        tableHTML.AppendFormat("<{0}>{1}</{0}>", cellTag, s);
                    }
                    tableHTML.Append("</tr>");
                }
                tableHTML.Append("</table>");
                pdfPage.Tables.Add(tableHTML.ToString());
            }
        }

    }
}
