/*
 * A StringWriter that passes each written string to OnChanged and caches its text. Write and
 * WriteLine clear the cache, so ToString rebuilds the string only after new output.
 */
using System;
using System.IO;
using System.Text;

namespace WPFExtensionLibrary.General
{
  public class StringWriterEx : StringWriter
  {
    public Action<string> OnChanged { get; set; } = null;
    public override Encoding Encoding => System.Text.Encoding.ASCII;
    public override void Write(string text)
    {
      base.Write(text);
      mCache = null;
      OnChanged?.Invoke(text);
    }
    public override void WriteLine(string value)
    {
      base.Write(value + NewLine);
      mCache = null;
      // OnChanged receives the value without the newline.
      OnChanged?.Invoke(value);
    }

    private string mCache = null;
    public override string ToString()
    {
      if (mCache == null)
        mCache = base.ToString();
      return mCache;
    }
  }
}
