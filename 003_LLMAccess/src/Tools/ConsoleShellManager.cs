using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.Threading.Tasks;

namespace LLMAccess.Tools
{
    /// <summary>
    /// A ConsoleShellManager spins up a full Windows console process (ex: cmd.exe) in a pseudo terminal , and lets you use the
    /// SendLine method to execute commands.
    /// 
    /// Console Commands should always be cmd.exe or powershell.exe
    /// 
    /// </summary>
    public class ConsoleShellManager : IDisposable
    {
        private readonly string _commandLine;
        private readonly string? _workingDirectory;
        private readonly int _initialCols;
        private readonly int _initialRows;
        private readonly bool _sendChcpUtf8OnStart;

        private SafeFileHandle? _readHandleSafe;
        private SafeFileHandle? _writeHandleSafe;
        private FileStream? _readStream;
        private FileStream? _writeStream;

        private PROCESS_INFORMATION _pi;
        private Task? _readerTask;
        private CancellationTokenSource? _cts;
        private volatile bool _started;

        private IntPtr _hPC = IntPtr.Zero;
        private IntPtr _hPipeIn_Read = IntPtr.Zero;
        private IntPtr _hPipeIn_Write = IntPtr.Zero;
        private IntPtr _hPipeOut_Read = IntPtr.Zero;
        private IntPtr _hPipeOut_Write = IntPtr.Zero;
        private IntPtr _attrList = IntPtr.Zero;

        private readonly TerminalBuffer _buffer;

        public System.Text.Encoding OutputEncoding { get; set; } = new System.Text.UTF8Encoding(false);
        public System.Text.Encoding InputEncoding { get; set; } = new System.Text.UTF8Encoding(false);


        #region Interop
        private const uint HANDLE_FLAG_INHERIT = 0x00000001;
        private const int PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreatePipe(out IntPtr hReadPipe, out IntPtr hWritePipe, ref SECURITY_ATTRIBUTES lpPipeAttributes, int nSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetHandleInformation(IntPtr hObject, uint dwMask, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessW(
            string? lpApplicationName,
            System.Text.StringBuilder lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string? lpCurrentDirectory,
            ref STARTUPINFOEX lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool InitializeProcThreadAttributeList(IntPtr lpAttributeList, int dwAttributeCount, int dwFlags, ref IntPtr lpSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UpdateProcThreadAttribute(
            IntPtr lpAttributeList,
            uint dwFlags,
            IntPtr attribute,
            IntPtr lpValue,
            IntPtr cbSize,
            IntPtr lpPreviousValue,
            IntPtr lpReturnSize);

        [DllImport("kernel32.dll")]
        private static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        private static extern int CreatePseudoConsole(COORD size, IntPtr hInput, IntPtr hOutput, uint dwFlags, out IntPtr phPC);

        [DllImport("kernel32.dll")]
        private static extern int ResizePseudoConsole(IntPtr hPC, COORD size);

        [DllImport("kernel32.dll")]
        private static extern void ClosePseudoConsole(IntPtr hPC);
        #endregion

        /// <summary>
        /// Initialize the ConsoleShellManager class.   
        /// 
        /// Don't forget to call the Start method to actualy start up the shell executable.
        /// </summary>
        /// <param name="fileName">The command line process to use, ex cmd.exe </param>
        /// <param name="arguments">Command line arguments to pass to the invoked process.</param>
        /// <param name="cols">Horizontal screen dimensions allowed on the invoked shell executable</param>
        /// <param name="rows">Vertical screen dimensions allowed on the invoked shell executable</param>
        /// <param name="workingDirectory">Directory from which to start (default is current)</param>
        /// <param name="sendChcpUtf8OnStart">Should the system change the default code page to Unicode</param>
        /// <param name="bufferMaxLines">How large should the buffer be for the executing window lines</param>
        /// <exception cref="ArgumentOutOfRangeException">Some combination of the initialization parameters causes a problem.</exception>
        public ConsoleShellManager(string fileName,
                     string? arguments = null,
                     int cols = 120,
                     int rows = 40,
                     string? workingDirectory = null,
                     bool sendChcpUtf8OnStart = true,
                     int bufferMaxLines = 5000)
        {
            if (cols <= 0 || rows <= 0) throw new ArgumentOutOfRangeException("cols/rows must be > 0.");

            _initialCols = cols;
            _initialRows = rows;
            _workingDirectory = workingDirectory;
            _sendChcpUtf8OnStart = sendChcpUtf8OnStart;

            _commandLine = arguments == null ? fileName : fileName + " " + arguments;

            _buffer = new TerminalBuffer(bufferMaxLines);
        }

        /// <summary>
        /// Call this after initialiation to start the invoked shell
        /// </summary>
        /// <exception cref="InvalidOperationException">Invoked shell could not be started.</exception>
        public void Start()
        {
            if (_started) throw new InvalidOperationException("Already started.");
            _started = true;

            var sa = new SECURITY_ATTRIBUTES
            {
                nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(),
                bInheritHandle = true
            };

            if (!CreatePipe(out _hPipeIn_Read, out _hPipeIn_Write, ref sa, 0)) ThrowLastWin32("CreatePipe (input)");
            if (!CreatePipe(out _hPipeOut_Read, out _hPipeOut_Write, ref sa, 0)) ThrowLastWin32("CreatePipe (output)");

            if (!SetHandleInformation(_hPipeIn_Write, HANDLE_FLAG_INHERIT, 0)) ThrowLastWin32("SetHandleInformation (input write)");
            if (!SetHandleInformation(_hPipeOut_Read, HANDLE_FLAG_INHERIT, 0)) ThrowLastWin32("SetHandleInformation (output read)");

            var size = new COORD { X = (short)_initialCols, Y = (short)_initialRows };
            var hr = CreatePseudoConsole(size, _hPipeIn_Read, _hPipeOut_Write, 0, out _hPC);
            if (hr != 0) ThrowHResult(hr, "CreatePseudoConsole");

            if (_hPipeIn_Read != IntPtr.Zero) { CloseHandle(_hPipeIn_Read); _hPipeIn_Read = IntPtr.Zero; }
            if (_hPipeOut_Write != IntPtr.Zero) { CloseHandle(_hPipeOut_Write); _hPipeOut_Write = IntPtr.Zero; }

            var si = new STARTUPINFOEX();
            si.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();

            IntPtr listSize = IntPtr.Zero;
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref listSize);

            _attrList = Marshal.AllocHGlobal(listSize);
            if (!InitializeProcThreadAttributeList(_attrList, 1, 0, ref listSize)) ThrowLastWin32("InitializeProcThreadAttributeList");

            si.lpAttributeList = _attrList;

            IntPtr PSEUDOCON = (IntPtr)PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE;

            if (!UpdateProcThreadAttribute(
                    si.lpAttributeList,
                    0,
                    PSEUDOCON,
                    _hPC,
                    (IntPtr)IntPtr.Size,
                    IntPtr.Zero,
                    IntPtr.Zero))
            {
                ThrowLastWin32("UpdateProcThreadAttribute");
            }

            var cmd = new System.Text.StringBuilder(_commandLine);

            const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
            const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;

            var ok = CreateProcessW(
                null,
                cmd,
                IntPtr.Zero,
                IntPtr.Zero,
                false,
                CREATE_UNICODE_ENVIRONMENT | EXTENDED_STARTUPINFO_PRESENT,
                IntPtr.Zero,
                _workingDirectory,
                ref si,
                out _pi);

            if (!ok)
            {
                ThrowLastWin32("CreateProcessW");
            }

            _readHandleSafe = new SafeFileHandle(_hPipeOut_Read, ownsHandle: true);
            _writeHandleSafe = new SafeFileHandle(_hPipeIn_Write, ownsHandle: true);

            _readStream = new FileStream(_readHandleSafe, FileAccess.Read, bufferSize: 4096, isAsync: false);
            _writeStream = new FileStream(_writeHandleSafe, FileAccess.Write, bufferSize: 4096, isAsync: false);



            _cts = new CancellationTokenSource();
            _readerTask = Task.Run(() => ReaderLoop(_cts.Token));

            if (_sendChcpUtf8OnStart)
            {
                try { SendLine("chcp 65001"); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Submit a command to the shell.
        /// </summary>
        /// <param name="text">This is the command line string, ex 'dir' or 'type test.txt' or similar.  Don't forget a carriage return</param>
        /// <exception cref="InvalidOperationException"></exception>
        public void Send(string text)
        {
            if (_writeStream == null) throw new InvalidOperationException("Not started.");

            var bytes = InputEncoding.GetBytes(text);

            _writeStream.Write(bytes, 0, bytes.Length);
            _writeStream.Flush();
        }


        /// <summary>
        /// Same as "Send", but adds a \r\n to the end of the call to simulate an "enter" key press
        /// </summary>
        /// <param name="text"></param>
        public void SendLine(string text)
        {
            Send(text + "\r\n");
        }

        /// <summary>
        /// If needed, completely resize the width and height of the screen
        /// </summary>
        /// <param name="cols"></param>
        /// <param name="rows"></param>
        public void Resize(int cols, int rows)
        {
            if (_hPC == IntPtr.Zero) return;
            if (cols <= 0 || rows <= 0) return;

            var size = new COORD { X = (short)cols, Y = (short)rows };
            int hr = ResizePseudoConsole(_hPC, size);
            if (hr != 0) ThrowHResult(hr, "ResizePseudoConsole");
        }

        public string ReadLastLinesAsMarkdown(int n, bool useInlineHtml = true) => _buffer.ReadLastLinesAsMarkdown(n, useInlineHtml);

        public void Dispose()
        {
            try
            {
                try
                {
                    _cts?.Cancel();
                    _readerTask?.Wait(500);

                    if (_pi.hThread != IntPtr.Zero) CloseHandle(_pi.hThread);
                    if (_pi.hProcess != IntPtr.Zero) CloseHandle(_pi.hProcess);

                    _readStream?.Dispose();
                    _writeStream?.Dispose();
                    _readHandleSafe?.Dispose();
                    _writeHandleSafe?.Dispose();

                    if (_hPC != IntPtr.Zero) ClosePseudoConsole(_hPC);
                    if (_attrList != IntPtr.Zero)
                    {
                        DeleteProcThreadAttributeList(_attrList);
                        Marshal.FreeHGlobal(_attrList);
                    }
                } 
                catch { /* ignore */ }

            }
            finally
            {
                _readStream = null;
                _writeStream = null;
                _cts?.Dispose();
                _cts = null; 
            }
        }

        private async Task ReaderLoop(CancellationToken ct)
        {
            var buffer = new byte[8192];

            while (!ct.IsCancellationRequested && _readStream != null)
            {
                int read;
                try
                {
                    read = await _readStream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                    if (read <= 0) { 
                        // EOF => child pipes closed
                        break; 
                    }
                }
                catch (OperationCanceledException) { break; }
                catch {  break; }

                var chunk = OutputEncoding.GetString(buffer, 0, read);
                _buffer.Feed(chunk); 
            }
        }

        private static void ThrowLastWin32(string api)
        {
            int err = Marshal.GetLastWin32Error();
            throw new InvalidOperationException(string.Format("{0} failed. GetLastError={1}", api, err));
        }

        private static void ThrowHResult(int hr, string api)
        {
            throw new InvalidOperationException(string.Format("{0} failed. HRESULT=0x{1:X8}", api, hr));
        }
    }
}
