using System;
using System.IO;
using BelroMex.General;
using Xunit;

namespace BackEnd.Tests.BelroMex
{
    public class CodeGenTests
    {
        [Fact]
        public void CompileGivesTheAssemblyOrTheErrors()
        {
            var ok = "public class Adder { public static int Add(int a, int b) => a + b; }".Compile();
            Assert.True(ok.IsSuccess);
            Assert.Equal(5, ok.GeneratedAssembly.GetType("Adder").GetMethod("Add").Invoke(null, new object[] { 2, 3 }));

            var bad = "public class Broken { int F() => missing; }".Compile();
            Assert.False(bad.IsSuccess);
            Assert.Null(bad.GeneratedAssembly);
            Assert.Contains("CS0103", bad.ErrorMessage);
            Assert.Contains(bad.ErrorDetails, d => d.Id == "CS0103");
        }

        [Fact]
        public void EvalRunsAnExpressionWithItsUsings()
        {
            Assert.Equal(-32.0, "4-(8*9)/2".Eval<double>());
            Assert.Equal(6, "using System.Linq;\r\nnew[] { 1, 2, 3 }.Sum()".Eval<int>());
            Assert.Equal(new[] { 1, 2 }, "new System.Collections.Generic.List<int> { 1, 2 }".Eval<System.Collections.Generic.List<int>>());
            Assert.Null("(int?)null".Eval<int?>());
            Assert.Equal(Environment.SpecialFolder.Desktop, "Environment.SpecialFolder.Desktop".Eval<Environment.SpecialFolder>());
            var ex = Assert.Throws<Exception>(() => "4 +".Eval<int>());
            Assert.Contains("error", ex.Message);
        }

        [Fact]
        public void EvalJSCapturesConsoleAndStreamsFiles()
        {
            var src = Path.GetTempFileName();
            var dst = src + ".copy";
            File.WriteAllBytes(src, new byte[] { 1, 2, 3 });
            var output = new StringWriter();

            var length = $"console.log('copying'); var b = Streamer.ReadBytes('{src}'); Streamer.WriteBytes('{dst}', b); b.length"
                .EvalJS<double>(out var log, output);

            Assert.Equal(3, length);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(dst));
            Assert.Equal("copying" + Environment.NewLine, log);
            Assert.Equal(log, output.ToString());
            Assert.Equal("abc", "'a' + 'bc'".EvalJS<string>());
            Assert.Equal(3, "1 + 2".EvalJS<int>());
            File.Delete(src);
            File.Delete(dst);
        }
    }
}
