/*
 * Builds an Excel file from a sequence of objects. The objects are first written as CSV, and the
 * CSV is passed with one format string per column to a Python script loaded from resources.
 * Columns come either from delegates or from properties marked with ExcelAttribute. ToExcel writes
 * the headers, then one row per item in column order. The Python scope is created once per process
 * under the GIL and kept in a static field until ShutDown.
 */
using Python.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using WPFExtensionLibrary.Properties;

namespace WPFExtensionLibrary.General
{
  public class ExcelExport
  {
    /// <summary>
    /// One column: a getter applied to each item, plus its header and format.
    /// </summary>
    class ExportEntry
    {
      public ExportEntry(Func<object, object> getValue, string header, string format)
      {
        this.GetValue = getValue;
        this.Header = header;
        this.Format = format;
      }
      public Func<object, object> GetValue { get; private set; }
      public string Header { get; private set; }
      public string Format { get; private set; }
    }

    List<ExportEntry> mEntries = new List<ExportEntry>();

    /// <summary>
    /// Shared by all instances. Null means the script has not been loaded yet or was dropped by
    /// ShutDown.
    /// </summary>
    static dynamic mScript = null;

    public static byte[] ToExcel<T>(IEnumerable<T> source)
    {
      var export = new ExcelExport();
      export.Add(typeof(T));
      return export.ToExcel((System.Collections.IEnumerable)source);
    }

    public void Add<T>(Func<T, object> f, string header, string format = "") where T : class
    {
      // The item is cast to T when read, so an item of another type throws InvalidCastException
      // during ToExcel.
      mEntries.Add(new ExportEntry((o) => f((T)o), header, format));
    }

    public byte[] ToExcel(System.Collections.IEnumerable data)
    {
      var writer = new System.IO.StringWriter();

      var formats = new List<string>();
      var headers = new List<string>();

      foreach (var entry in mEntries)
      {
        headers.Add(entry.Header);
        formats.Add(entry.Format);
      }
      writer.WriteLine(String.Join(",", headers.Select(Quote)));

      // One buffer is reused for every row; each pass sets every column, so no value carries over.
      object[] values = new object[mEntries.Count];
      foreach (var item in data)
      {
        for (int j = 0; j < mEntries.Count; j++)
          values[j] = mEntries[j].GetValue(item);
        writer.WriteLine(String.Join(",", values.Select(Quote)));
      }
      return ToExcel(writer.ToString(), formats.ToArray());
    }

    // as Python's csv.reader reads a field: in double quotes, a quote within doubled
    static string Quote(object value)
    {
      var text = Convert.ToString(value) ?? "";
      // A null value becomes an empty field. For example, the text a"b becomes "a""b" in quotes,
      // while a plain abc stays unquoted.
      return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    void StartEnvironment()
    {
      // Called only inside the GIL taken in ToExcel.
      if (mScript == null)
      {
        var scope = Py.CreateScope();

        // The scope the script ran in is kept, and the script's create_excel is later called on it
        // dynamically.
        mScript = scope.Exec(
          Encoding.ASCII.GetString(Resources.ExcelGenerator));
      }
    }

    public static void ShutDown()
    {
      if (mScript != null)
      {
        // Clearing the field first makes a later StartEnvironment load the script again.
        mScript = null;
        PythonEngine.Shutdown();
      }
    }

    byte[] ToExcel(string csv, string[] formats)
    {
      // The engine must be initialized before Py.GIL can be taken.
      PythonUtilities.InitializePythonEnvironment();
      using (Py.GIL())
      {
        StartEnvironment();
        return mScript.create_excel(csv, formats);
      }
    }

    public void Add(Type sourceType)
    {
      // Only properties carrying ExcelAttribute become columns, in the order GetProperties returns
      // them, which reflection does not guarantee.
      PropertyInfo[] pis = sourceType.GetProperties();
      for (int j = 0; j < pis.Length; j++)
      {
        PropertyInfo pi = pis[j];
        var att = pi.GetCustomAttribute<ExcelAttribute>();
        if (att != null)
        {
          // pi is declared inside the loop, so each lambda captures its own property.
          Add<object>((o) => pi.GetValue(o), att.Header, att.Format);
        }
      }
    }
  }
}
