/*
 * A Python environment for the tools: embedded Python (through PythonUtilities) whose path holds
 * Debian's packages plus envDir/site-packages, where prerequisites that cannot be imported are
 * pip-installed. Scripts run in a fresh scope under the GIL.
 */
using System;
using System.Diagnostics;
using System.IO;

using Python.Runtime;
using WPFExtensionLibrary.General;

namespace LLMAccess.Tools
{
    public class PythonEnv
    {
        private const string RUN_CODE = @"
import ast, io, sys
def __run_code(code, scope):
    tree = ast.parse(code)
    last = None
    if tree.body and isinstance(tree.body[-1], ast.Expr):
        last = ast.Expression(tree.body.pop().value)
    out = io.StringIO()
    old = sys.stdout
    sys.stdout = out
    try:
        exec(compile(tree, '<code>', 'exec'), scope)
        value = eval(compile(last, '<code>', 'eval'), scope) if last is not None else None
    finally:
        sys.stdout = old
    return out.getvalue() if value is None else out.getvalue() + str(value)
";

        public PythonEnv(string envDir, params string[] prerequisites)
        {
            EnvDir = envDir;
            SitePackages = Path.Combine(envDir, "site-packages");
            Directory.CreateDirectory(SitePackages);
            PythonUtilities.InitializePythonEnvironment();

            using (Py.GIL())
            {
                dynamic sys = Py.Import("sys");
                if (!(bool)sys.path.__contains__(SitePackages))
                    sys.path.insert(0, SitePackages);

                dynamic util = Py.Import("importlib.util");
                dynamic importlib = Py.Import("importlib");
                foreach (string prerequisite in prerequisites)
                {
                    string module = prerequisite.Replace('-', '_').ToLower();
                    importlib.invalidate_caches();
                    // a failed install (no package registry) is tried once per process, not on every call
                    if (util.find_spec(module) == null && mTriedInstalls.Add(SitePackages + "|" + prerequisite))
                        Install(prerequisite);
                }
            }
        }

        private static readonly System.Collections.Generic.HashSet<string> mTriedInstalls = new System.Collections.Generic.HashSet<string>();

        public string EnvDir { get; private set; }
        public string SitePackages { get; private set; }

        private void Install(string package)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("python3", $"-m pip install --quiet --target \"{SitePackages}\" {package}")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using Process p = Process.Start(psi)!;
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    Console.WriteLine("Python: could not install {0}: {1}", package, output);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Python: could not install {0}: {1}", package, ex.Message);
            }
        }

        /// <summary>
        /// Runs the script in a new scope and calls back with that scope, still under the GIL.
        /// </summary>
        public void Execute(string script, Action<dynamic> cb)
        {
            using (Py.GIL())
            using (PyModule scope = Py.CreateScope())
            {
                scope.Exec(script);
                cb(scope);
            }
        }

        /// <summary>
        /// Runs the code and calls back with its printed output and the value of a final expression.
        /// </summary>
        public void ExecuteEx(string code, Action<string> cb)
        {
            using (Py.GIL())
            using (PyModule scope = Py.CreateScope())
            {
                scope.Exec(RUN_CODE);
                dynamic run = scope.Get("__run_code");
                PyDict globals = new PyDict();
                globals["__builtins__"] = Py.Import("builtins");
                string result = run(code, globals).ToString();
                cb(result);
            }
        }
    }
}
