using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace BelroMex.General
{
    public class CSVImporter
    {
        public CSVImporter(bool includesHeader = true)
        {
            this.IncludesHeader = includesHeader;
        }
        public bool IncludesHeader { get; set; }

        public DataTable ConvertToDataTable(TextReader reader)
        {
            var table = new DataTable();
            var isFirst = true;
            foreach (var row in ReadRows(reader))
            {
                while (table.Columns.Count < row.Count)
                    table.Columns.Add(isFirst && IncludesHeader ? row[table.Columns.Count] : null);
                if (isFirst && IncludesHeader)
                {
                    isFirst = false;
                    continue;
                }
                isFirst = false;
                table.Rows.Add(row.ToArray());
            }
            return table;
        }

        private IEnumerable<List<string>> ReadRows(TextReader reader)
        {
            var row = new List<string>();
            var field = new StringBuilder();
            var isQuoteMode = false;
            int ch;
            while ((ch = reader.Read()) != -1)
            {
                if (isQuoteMode)
                {
                    if (ch == '"' && reader.Peek() == '"')
                        field.Append((char)reader.Read());
                    else if (ch == '"')
                        isQuoteMode = false;
                    else
                        field.Append((char)ch);
                }
                else if (ch == '"')
                    isQuoteMode = true;
                else if (ch == ',')
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if (ch == '\n')
                {
                    row.Add(field.ToString());
                    field.Clear();
                    yield return row;
                    row = new List<string>();
                }
                else if (ch != '\r')
                    field.Append((char)ch);
            }
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                yield return row;
            }
        }
    }
}
