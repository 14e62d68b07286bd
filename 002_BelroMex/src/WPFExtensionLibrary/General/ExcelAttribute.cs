using System;

namespace WPFExtensionLibrary.General
{
  /// <summary>
  /// Marks a property as a column of ExcelExport: its header and its Excel number format.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class ExcelAttribute : Attribute
  {
    public ExcelAttribute(string header, string format = "")
    {
      this.Header = header;
      this.Format = format;
    }
    public string Header { get; set; }
    public string Format { get; set; }
  }
}
