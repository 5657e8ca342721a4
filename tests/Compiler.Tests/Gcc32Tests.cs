using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Compiler.Tests
{
    /// <summary>
    /// The ARM tool chain jobs (Debian's arm-none-eabi GCC, binutils and newlib), each run as the
    /// IDE runs it: MSBuild (Mono's engine, in HrccBuild) builds a .hrccproj through EVMERIA.targets.
    /// </summary>
    [Collection("HrccBuild")]
    public class Gcc32Tests
    {
        readonly BuildHost host;
        public Gcc32Tests(BuildHost host) { this.host = host; }

        internal const string Startup = @"    .syntax unified
    .cpu cortex-m0
    .thumb
    .section .vectors, ""a""
    .word _estack
    .word Reset_Handler
    .text
    .thumb_func
    .global Reset_Handler
Reset_Handler:
    ldr r0, =_sdata
    ldr r1, =_edata
    ldr r2, =_sidata
1:  cmp r0, r1
    bhs 2f
    ldr r3, [r2]
    str r3, [r0]
    adds r0, #4
    adds r2, #4
    b 1b
2:  ldr r0, =_sbss
    ldr r1, =_ebss
    movs r3, #0
3:  cmp r0, r1
    bhs 4f
    str r3, [r0]
    adds r0, #4
    b 3b
4:  bl ENTRY_POINT
5:  b 5b
";

        const string MainC = @"#include ""app.h""
volatile int counter = APP_START;
int table[4];
int add(int a, int b) { return a + b; }
int main(void)
{
    for (;;) { counter = add(counter, DEMO); table[counter & 3] = counter; }
    return 0;
}
";

        string NewHr32Project(string name, string mainC)
        {
            string dir = host.NewProject(name, "main.c", mainC, @"inc\app.h", "#define APP_START 5\n",
                "mcu_startup.S", Startup.Replace("ENTRY_POINT", "main"));
            return BuildHost.WriteProject(dir, name, "HR32Bit", "MCU32A",
                new Dictionary<string, string> { { "GCCCInclude", "inc" }, { "GCCCDefine", "DEMO=1" }, { "TargetPath", "debug" } },
                new[] { "main.c", "mcu_startup.S" }, new[] { @"inc\app.h" });
        }

        [Fact]
        public void Hr32BitProjectBuildsRebuildsNothingTwiceAndCleans()
        {
            string project = NewHr32Project("Demo32", MainC);
            string debug = Path.Combine(Path.GetDirectoryName(project), "debug");

            // Built twice in one host process, as the IDE builds: the second build finds nothing
            // to compile and does not link again (Configuration.DoneGenO is reset per build).
            BuildResult r = host.Build(project, project);
            Assert.True(r.Succeeded, r.ToString());
            foreach (string f in new[] { "main.o", "mcu_startup.o", "Default.ld", "Demo32.elf", "Demo32.hex", "Demo32.map", "Demo32.rela" })
                Assert.True(File.Exists(Path.Combine(debug, f)), f + " missing\n" + r);
            Assert.StartsWith(":", File.ReadAllText(Path.Combine(debug, "Demo32.hex")));
            Assert.Contains("FLASH1 (rx)  : ORIGIN = 0x0", File.ReadAllText(Path.Combine(debug, "Default.ld")));
            Assert.Equal(project, File.ReadAllText(Path.Combine(debug, "Demo32.rela")));
            Assert.Contains("main", File.ReadAllText(Path.Combine(debug, "Demo32.map")));
            Assert.Matches(@"text\s+data\s+bss\s+dec\s+hex\s+filename", r.Output);
            Assert.Equal(2, Count(r.Output, "Build succeeded."));
            Assert.Equal(1, Count(r.Output, "-T \"" + debug));
            Assert.Equal(1, Count(r.Output, "-o \"" + Path.Combine(debug, "main.o")));

            // A changed source is compiled again, alone, and linked.
            File.SetLastWriteTime(Path.Combine(Path.GetDirectoryName(project), "main.c"), System.DateTime.Now.AddSeconds(2));
            r = host.Build(project);
            Assert.True(r.Succeeded, r.ToString());
            Assert.Equal(1, Count(r.Output, "-o \"" + Path.Combine(debug, "main.o")));
            Assert.Equal(0, Count(r.Output, "-o \"" + Path.Combine(debug, "mcu_startup.o")));

            r = host.Build(project, "/t:Clean");
            Assert.True(r.Succeeded, r.ToString());
            foreach (string f in new[] { "main.o", "mcu_startup.o", "Demo32.elf", "Demo32.hex", "Demo32.map", "Demo32.rela" })
                Assert.False(File.Exists(Path.Combine(debug, f)), f + " left after Clean\n" + r);
        }

        [Fact]
        public void CompileErrorIsReportedAsMSBuildError()
        {
            string project = NewHr32Project("Broken32", "int main(void)\n{\n    int x = ;\n    return missing_name;\n}\n");
            BuildResult r = host.Build(project);
            Assert.Equal(1, r.ExitCode);
            Assert.Contains("Build FAILED.", r.Output);
            string main = Path.Combine(Path.GetDirectoryName(project), "main.c");
            Assert.True(r.Output.Contains(main + "(3,13): error"), r.ToString());
            Assert.True(r.Output.Contains(main + "(4,12): error"), r.ToString());
            Assert.Contains("missing_name", r.Output);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(project), "debug", "Broken32.elf")));
        }

        [Fact]
        public void CppProjectBuilds()
        {
            string dir = host.NewProject("DemoCpp",
                "main.cpp", @"class Counter {
public:
    explicit Counter(int start) : value(start) {}
    int next() { return ++value; }
private:
    int value;
};
static Counter counter(3);
volatile int last;
int main()
{
    for (;;) last = counter.next();
}
",
                "cpp_startup.S", Startup.Replace("ENTRY_POINT", "_start"));
            string project = BuildHost.WriteProject(dir, "DemoCpp", "CPP", "MCU32A",
                new Dictionary<string, string> { { "TargetPath", "debug" } }, new[] { "main.cpp", "cpp_startup.S" }, new string[0]);
            BuildResult r = host.Build(project);
            Assert.True(r.Succeeded, r.ToString());
            string debug = Path.Combine(dir, "debug");
            foreach (string f in new[] { "main.o", "cpp_startup.o", "Default.ld", "DemoCpp.elf", "DemoCpp.hex", "DemoCpp.map" })
                Assert.True(File.Exists(Path.Combine(debug, f)), f + " missing\n" + r);
            Assert.Contains("arm-none-eabi-g++.exe", r.Output);
            Assert.Contains("-lstdc++_nano", r.Output);
        }

        [Fact]
        public void Es32LibProjectArchivesAndStrips()
        {
            string dir = host.NewProject("DemoLib",
                "add.c", "int lib_add(int a, int b) { return a + b; }\n",
                "mul.c", "int lib_mul(int a, int b) { return a * b; }\n");
            string project = BuildHost.WriteProject(dir, "DemoLib", "ES32Lib", "MCU32A",
                new Dictionary<string, string> { { "TargetPath", "debug" }, { "RemoveDebugSymbol", "True" } },
                new[] { "add.c", "mul.c" }, new string[0]);
            BuildResult r = host.Build(project);
            Assert.True(r.Succeeded, r.ToString());
            string lib = Path.Combine(dir, "debug", "DemoLib.a");
            Assert.True(File.Exists(lib), r.ToString());
            string archive = File.ReadAllText(lib);
            Assert.StartsWith("!<arch>", archive);
            Assert.Contains("add.o", archive);
            Assert.Contains("mul.o", archive);
            Assert.Contains("lib_add", archive);
            Assert.Contains("arm-none-eabi-strip.exe", r.Output);
            Assert.DoesNotContain(".debug_info", archive);
        }

        static int Count(string text, string part)
        {
            int n = 0;
            for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + part.Length)) n++;
            return n;
        }
    }
}
