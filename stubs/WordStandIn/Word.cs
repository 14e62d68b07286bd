/*
 * Stands in for Microsoft Word's interop assembly (Microsoft.Office.Interop.Word), which needs Word
 * on Windows: only the members LLMAccess's PDFParser uses. This first version only compiles; the
 * members that would open and convert a document are not done yet and throw NotImplementedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveOptions { wdDoNotSaveChanges = 0, wdSaveChanges = -1, wdPromptToSaveChanges = -2 }

    public enum WdStatistic { wdStatisticWords = 0, wdStatisticLines = 1, wdStatisticPages = 2 }

    public enum WdSaveFormat { wdFormatDocument = 0, wdFormatHTML = 8, wdFormatFilteredHTML = 10 }

    public interface Application
    {
        bool Visible { get; set; }
        Documents Documents { get; }
        void Quit(object SaveChanges, object OriginalFormat, object RouteDocument);
    }

    public class ApplicationClass : Application
    {
        public bool Visible { get; set; } = true;
        public Documents Documents { get; } = new Documents();

        public void Quit(object SaveChanges, object OriginalFormat, object RouteDocument)
        {
        }
    }

    public class Documents
    {
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
            ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            throw new NotImplementedException("Opening documents is not done yet in the Word stand-in.");
        }
    }

    public class Document
    {
        public int ComputeStatistics(WdStatistic Statistic, object IncludeFootnotesAndEndnotes)
        {
            throw new NotImplementedException();
        }

        public void SaveAs(object FileName, object FileFormat, object LockComments, object Password, object AddToRecentFiles,
            object WritePassword, object ReadOnlyRecommended, object EmbedTrueTypeFonts, object SaveNativePictureFormat,
            object SaveFormsData, object SaveAsAOCELetter, object Encoding, object InsertLineBreaks, object AllowSubstitutions,
            object LineEnding, object AddBiDiMarks)
        {
            throw new NotImplementedException();
        }

        public void Close(object SaveChanges, object OriginalFormat, object RouteDocument)
        {
        }
    }

    public class Range
    {
        public string Text { get; set; } = "";
        public Tables Tables { get; } = new Tables();
    }

    public class Tables : IEnumerable
    {
        private readonly List<Table> mTables = new List<Table>();

        public int Count => mTables.Count;
        public IEnumerator GetEnumerator() => mTables.GetEnumerator();
    }

    public class Table
    {
        public Rows Rows { get; } = new Rows();
        public Columns Columns { get; } = new Columns();

        public Cell Cell(int Row, int Column)
        {
            throw new NotImplementedException();
        }
    }

    public class Rows
    {
        public int Count { get; internal set; }
    }

    public class Columns
    {
        public int Count { get; internal set; }
    }

    public class Cell
    {
        public Range Range { get; } = new Range();
    }
}
