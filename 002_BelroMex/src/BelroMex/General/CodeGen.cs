/*
 * Compiles C# source text in memory with Roslyn and runs JavaScript through Jint, returning typed
 * results. Compile parses the text, references each loaded assembly whose file it can open, emits
 * a debug DLL to memory and wraps the outcome in CodeGenResult, which loads the assembly when
 * emission succeeds. Eval splits an expression into using lines and a body, wraps the body in a
 * generated Evaluator.Eval method whose return type SourceName spells out from T, compiles it and
 * invokes that method by reflection. EvalJS gives a Jint engine a console object that copies log
 * calls into a buffer and a writer, plus a file helper, and then converts the script's final value
 * to T.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Jint;
using Jint.Native;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;


namespace BelroMex.General
{
    public static class CodeGen
    {
        public static CodeGenResult Compile(this string code)
        {
            // A fresh GUID per call keeps each emitted assembly's name distinct, since every
            // successful Compile loads another assembly into the process.
            string assemblyName = $"Ass_{ Guid.NewGuid()}";

            var syntaxTrees = new[]
            {
                CSharpSyntaxTree.ParseText(code)
            };

            var references = new List<PortableExecutableReference>();
            // Assemblies with no backing file, such as dynamic ones, make GetFiles or
            // CreateFromStream throw; the empty catch leaves them out of the reference list.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    references.Add(MetadataReference.CreateFromStream(assembly.GetFiles().FirstOrDefault()));
                }
                catch { }
            }

            // The core library is also added by path, so object and the basic types resolve even
            // if the loop above skipped it.
            references.Add(MetadataReference.CreateFromFile(typeof(object).Assembly.Location));

            var compilation = CSharpCompilation.Create(
            assemblyName,
            syntaxTrees: syntaxTrees,
            references: references.ToArray(),
            options: new CSharpCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: OptimizationLevel.Debug
            )
            );

            // CodeGenResult copies the DLL bytes and loads them in its constructor, before these
            // using declarations dispose the streams on return.
            using var dll = new MemoryStream();
            using var pdb = new MemoryStream();
            var emitResult = compilation.Emit(dll, pdb);

            return new CodeGenResult(emitResult, dll);
        }

        /// <summary>
        /// Splits text on '\n' and drops a '\r' that directly follows one. The loop stops before
        /// the final character, which is appended afterwards only when it is not '\r' or '\n'. For
        /// example, "a\nb" yields "a" and then "b".
        /// </summary>
        private static IEnumerable<string> ByLine(string text)
        {
            var buf = new StringBuilder();
            for (var i = 0; i < text.Length - 1; i++)
            {
                if (text[i] == '\n')
                {
                    yield return buf.ToString();
                    buf.Clear();
                    if (text[i + 1] == '\r')
                        i++;
                }
                else
                    buf.Append(text[i]);

            }

            if (!text[text.Length - 1].In(new char[] { '\r', '\n' }))
                buf.Append(text[text.Length - 1]);

            yield return buf.ToString();
        }


        /// <summary>
        /// Lines that trim to "using ... ;" become usings of the generated file, and every other
        /// line becomes the returned expression. For example, "using
        /// System.Linq;\nnew[]{1,2}.Sum()" with T = int compiles to "public static System.Int32
        /// Eval() { return new[]{1,2}.Sum()\r\n; }". A compile failure throws an Exception whose
        /// message lists all diagnostics.
        /// </summary>
        public static T? Eval<T>(this string expression)
        {
            var usings = "";
            var body = "";
            foreach (var line in ByLine(expression))
            {
                if (line.Trim().StartsWith("using") && line.Trim().EndsWith(";"))
                    usings = usings + line + "\r\n";
                else
                    body = body + line + "\r\n";

            }
            var sw = new StringWriter();
            sw.WriteLine("using System;");
            sw.WriteLine(usings);
            sw.WriteLine("public class Evaluator {");
            sw.WriteLine("public static " + SourceName(typeof(T)) + " Eval() { return " + body + "; } ");
            sw.WriteLine("}");

            var compiled = Compile(sw.ToString());

            if (compiled.IsSuccess)
            {
                // The generated class has no namespace, so the plain name "Evaluator" finds it.
                // Invoke with a null target calls the static method, and the boxed result is cast
                // to T.
                return (T?)compiled.GeneratedAssembly.GetType("Evaluator").GetMethod("Eval").Invoke(null, null);
            }
            else
                throw new Exception(compiled.ErrorMessage);

        }

        // the type as C# source writes it: nested types joined by '.', generic arguments in <>, arrays in []
        private static string SourceName(Type type, Type[]? args = null)
        {
            // Arrays recurse on the element type and write rank minus one commas, so int[,]
            // becomes System.Int32[,].
            if (type.IsArray)
                return SourceName(type.GetElementType()!) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            args ??= type.GetGenericArguments();
            var name = type.Name.Split('`');
            // own is the number of generic parameters this type declares itself, read from the
            // backtick suffix of its name. The argument list also covers the declaring types, so
            // the leading args[..^own] go to the declaring type and the last own are printed here.
            // For example, Dictionary<string,int> has the name "Dictionary`2" and own 2, giving
            // "System.Collections.Generic.Dictionary<System.String,System.Int32>".
            var own = name.Length > 1 ? int.Parse(name[1]) : 0;
            var prefix = type.IsNested ? SourceName(type.DeclaringType!, args[..^own]) + "." : (type.Namespace == null ? "" : type.Namespace + ".");
            return prefix + name[0] + (own == 0 ? "" : "<" + string.Join(",", args[^own..].Select(a => SourceName(a))) + ">");
        }

        /// <summary>
        /// Exposed to scripts as the global Streamer, giving JavaScript whole-file byte reads and
        /// writes through File.
        /// </summary>
        private class Streamer
        {
            public void WriteBytes(string fileName, byte[] buffer)
            {
                File.WriteAllBytes(fileName, buffer);
            }
            public byte[] ReadBytes(string fileName)
            {
                return File.ReadAllBytes(fileName);
            }

        }
        /// <summary>
        /// Exposed to scripts as console. Each log call writes the value as a line both to the
        /// caller's writer and to an internal buffer, and EvalJS returns that buffer as the log
        /// text.
        /// </summary>
        private class SimpleConsole
        {
            TextWriter mOutput;
            private StringWriter mBuffer = new StringWriter();
            public SimpleConsole(TextWriter output)
            {
                this.mOutput = output;
            }
            public TextWriter Output { get => mOutput; }
            public string GetConsoleStatements()
            {
                return mBuffer.ToString();
            }
            public void log(object content)
            {
                mBuffer.WriteLine(content);
                mOutput.WriteLine(content);
            }

        }
        /// <summary>
        /// This overload passes TextWriter.Null when no writer is given, which keeps log output off
        /// the process console. Only the other overload, called directly with null, falls back to
        /// Console.Out.
        /// </summary>
        public static T? EvalJS<T>(this string expression, TextWriter output = null)
        {
            return expression.EvalJS<T>(out _, output ?? TextWriter.Null);
        }
        public static T? EvalJS<T>(this string expression, out string log, TextWriter output = null)
        {
            // A new engine per call means scripts share no globals between evaluations.
            var engine = new Engine();
            if (output == null)
                output = Console.Out;

            var console = new SimpleConsole(output);
            engine.SetValue("console", console);
            engine.SetValue("Streamer", new Streamer());



            // The conversion below targets the underlying type of a nullable T. For example, "2+3"
            // with T = int? becomes ChangeType(5.0, typeof(int)), which gives 5. A null result is
            // neither IConvertible nor T and is cast through as null.
            var value = engine.Evaluate(expression).ToObject();
            // a JavaScript number comes back as a double: convert it to the type asked for
            var ret = value is IConvertible && value is not T ? (T?)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T)) : (T?)value;
            // The log is read only after evaluation, so it holds every console.log line the script
            // wrote.
            log = console.GetConsoleStatements();
            return ret;

        }
    }

    /// <summary>
    /// Captures an emit result. ErrorMessage lists every diagnostic one per line, warnings
    /// included, so it can be non-empty even when IsSuccess is true. GeneratedAssembly stays null
    /// unless emission succeeded.
    /// </summary>
    public class CodeGenResult
    {
        public CodeGenResult(Microsoft.CodeAnalysis.Emit.EmitResult er, MemoryStream dll)
        {
            IsSuccess = er.Success;
            ErrorDetails = er.Diagnostics.ToArray();

            var err = new StringWriter();
            foreach (var entry in er.Diagnostics)
            {
                err.WriteLine(entry.ToString());
            }
            ErrorMessage = err.ToString();

            // Loads the emitted bytes as a new in-memory assembly.
            if (IsSuccess)
                GeneratedAssembly = Assembly.Load(dll.ToArray());
        }

        public bool IsSuccess { get; private set; }
        public string ErrorMessage { get; private set; }
        public Microsoft.CodeAnalysis.Diagnostic[] ErrorDetails { get; private set; }
        public Assembly? GeneratedAssembly { get; private set; } = null;
    }
}
