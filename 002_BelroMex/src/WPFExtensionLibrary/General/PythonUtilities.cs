using Python.Runtime;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace WPFExtensionLibrary.General
{
  public static class PythonUtilities
  {
    static readonly object mLock = new object();
    static bool mIsInitialized = false;

    /// <summary>
    /// Starts the embedded Python once: the library comes from PYTHONNET_PYDLL when set, else on Linux
    /// from the system's libpython3.x shared library. The GIL is released afterwards, so callers take it with Py.GIL().
    /// </summary>
    public static void InitializePythonEnvironment()
    {
      lock (mLock)
      {
        if (mIsInitialized)
          return;

        var dll = Environment.GetEnvironmentVariable("PYTHONNET_PYDLL");
        if (string.IsNullOrEmpty(dll) && RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
          dll = Directory.GetDirectories("/usr/lib", "*-linux-gnu")
            .Concat(new[] { "/usr/lib" })
            .SelectMany(d => Directory.GetFiles(d, "libpython3.*.so.1.0"))
            .OrderByDescending(f => f.Length).ThenByDescending(f => f)
            .FirstOrDefault();
        if (!string.IsNullOrEmpty(dll))
          Runtime.PythonDLL = dll;

        PythonEngine.Initialize();
        PythonEngine.BeginAllowThreads();
        mIsInitialized = true;
      }
    }
  }
}
