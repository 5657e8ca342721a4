/*
 * Builds small HR 8-bit projects with the shared BuildHost, runs MSBuild on them, and checks three
 * things: the files written under the out folder, the tool command lines in the build output, and
 * the exit code. NewEvmeriaProject writes a fixed C and assembly project around a caller-chosen
 * main.c. Three tests build that project to check the whole chain, skipping on an unchanged
 * rebuild, and error reporting. A fourth builds it through a second host whose registered tool
 * chain has no hicp.exe. The assembly-only test writes its own HASM project and also runs the
 * Clean target.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Compiler.Tests
{
    /// <summary>
    /// The HR 8-bit jobs through the tool stand-ins of stubs/HRTools (hicp, evmeria, hrco, hasm,
    /// hlink, idb, HDASM), run by MSBuild through EVMERIA.targets.
    /// </summary>
    [Collection("HrccBuild")]
    public class Hr8Tests
    {
        /// <summary>
        /// Comes in through the constructor for every test of the HrccBuild collection. xUnit runs
        /// the tests of one collection one after another, so the tests use this host in turn.
        /// </summary>
        readonly BuildHost host;
        public Hr8Tests(BuildHost host) { this.host = host; }

        /// <summary>
        /// Only main.c changes between callers; util.c, inc\board.h and delay.asm are the same in
        /// every project. The chain test checks three of the properties below: O1 with LFUNC shows
        /// as -O1 -lfunc, HiccInclude inc becomes an absolute -ui path, and TargetPath out puts the
        /// outputs in dir\out. board.h goes in the last list, apart from the three sources.
        /// </summary>
        string NewEvmeriaProject(string name, string mainC)
        {
            string dir = host.NewProject(name,
                "main.c", mainC,
                "util.c", "int util_add(int a, int b)\n{\n    return a + b;\n}\n",
                @"inc\board.h", "#define LED 1\n",
                "delay.asm", "delay:\n\tNOP\n\tRET\n");
            return BuildHost.WriteProject(dir, name, "EVMERIA", "MCU8A", new Dictionary<string, string>
            {
                { "HiccInclude", "inc" }, { "PredefinitionMacro", "DEMO=1" }, { "HiccError", "True" },
                { "EvmeriaOptimizationSelect", "O1" }, { "LFUNC", "True" }, { "HlinkMap", "True" }, { "TargetPath", "out" },
            }, new[] { "main.c", "util.c", "delay.asm" }, new[] { @"inc\board.h" });
        }

        [Fact]
        public void EvmeriaProjectRunsTheWholeChain()
        {
            // board.h lies in inc, not beside main.c, so this include resolves through the
            // HiccInclude path.
            string project = NewEvmeriaProject("Demo8", "#include \"board.h\"\nint ticks;\nvoid tick(void) { ticks++; }\nint main(void)\n{\n    while (1) tick();\n}\n");
            BuildResult r = host.Build(project);
            Assert.True(r.Succeeded, r.ToString());
            string o = Path.Combine(Path.GetDirectoryName(project), "out");
            // Each C file yields .I and .asm files, every source including delay.asm yields an
            // .obj, and the link writes the hex, ccof, map and disassembly named after the
            // project. main.symt is expected but util.symt is not.
            foreach (string f in new[] { "main.I", "util.I", "main.bk", "main.symt", "util.bk", "compiled.hrco", "main.asm", "util.asm",
                                         "main.obj", "util.obj", "delay.obj", "Demo8.hex", "Demo8.ccof", "Demo8.map", "Demo8 dis.asm" })
                Assert.True(File.Exists(Path.Combine(o, f)), f + " missing\n" + r);
            // hrco's code for main.c has the functions that evmeria found there.
            Assert.Contains("tick:", File.ReadAllText(Path.Combine(o, "main.asm")));
            Assert.Contains("-O1 -lfunc", r.Output);
            Assert.Contains("-ui\"" + Path.Combine(Path.GetDirectoryName(project), "inc") + "\"", r.Output);
            // The three objects are main.obj, util.obj and delay.obj.
            Assert.Contains("hlink: 3 object(s) linked", r.Output);

            // Up to date: nothing runs again.
            r = host.Build(project);
            Assert.True(r.Succeeded, r.ToString());
            // A second build with no change must not start the preprocessor or the linker, so
            // neither executable name may appear in its output.
            Assert.DoesNotContain("hicp.exe", r.Output);
            Assert.DoesNotContain("hlink.exe", r.Output);
        }

        [Fact]
        public void HicpErrorIsReportedAsMSBuildError()
        {
            // The #error is on the third line of main.c, which gives the main.c(3) location
            // checked below.
            string project = NewEvmeriaProject("Broken8", "int main(void)\n{\n#error no board selected\n}\n");
            BuildResult r = host.Build(project);
            Assert.Equal(1, r.ExitCode);
            // The message has the shape full path(line): error, the form MSBuild reads as an error
            // line.
            Assert.Contains(Path.Combine(Path.GetDirectoryName(project), "main.c") + "(3): error", r.Output);
            Assert.Contains("no board selected", r.Output);
            // The chain stops at the failing preprocessor, so evmeria is never started.
            Assert.DoesNotContain("evmeria.exe", r.Output);
        }

        [Fact]
        public void BuildWithoutHicpFailsAndExits()
        {
            // A tool chain whose tools\bin has no hicp.exe: no run starts, and HrccBuild must still end.
            string project = NewEvmeriaProject("NoHicp8", "int main(void)\n{\n}\n");
            // A separate host, disposed at the end, builds the project written by the shared host,
            // so the empty tool chain never reaches the shared host.
            using (BuildHost bare = new BuildHost())
            {
                string chain = Path.Combine(bare.Root, "nohicp");
                Directory.CreateDirectory(Path.Combine(chain, "tools", "bin"));
                // Registers a tool chain whose path is the chain folder with an empty tools\bin.
                // The build must then return exit code 1 and name hicp.exe in its output.
                bare.RegistryValues(@"SOFTWARE\IXBEREX\ToolChains\GCC-Debian", new Dictionary<string, string>
                {
                    { "path", chain }, { "name", "arm-none-eabi" }, { "version", "12.2.1" }, { "type", "GCC" },
                });
                BuildResult r = bare.Build(project);
                Assert.Equal(1, r.ExitCode);
                Assert.Contains("hicp.exe", r.Output);
            }
        }

        [Fact]
        public void HasmProjectAssemblesLinksAndMakesTheDebugDatabase()
        {
            string dir = host.NewProject("DemoAsm",
                "main.asm", "start:\n\tCALL delay\n\tGOTO start\n",
                "delay.asm", "delay:\n\tNOP\n\tRET\n");
            string project = BuildHost.WriteProject(dir, "DemoAsm", "HASM", "MCU8A",
                new Dictionary<string, string> { { "HlinkMap", "True" }, { "TargetPath", "out" } },
                new[] { "main.asm", "delay.asm" }, new string[0]);
            BuildResult r = host.Build(project);
            Assert.True(r.Succeeded, r.ToString());
            string o = Path.Combine(dir, "out");
            foreach (string f in new[] { "main.obj", "delay.obj", "main.lst", "DemoAsm.hex", "DemoAsm.cof", "DemoAsm.idb", "DemoAsm dis.asm" })
                Assert.True(File.Exists(Path.Combine(o, f)), f + " missing\n" + r);
            // The assembler is started from toolsasm/bin, and -ns appears on its command line.
            Assert.Contains("toolsasm/bin/hasm.exe", r.Output);
            Assert.Contains(" -ns ", r.Output);

            // Clean must remove the objects, hex, cof and disassembly; main.lst and DemoAsm.idb
            // are not in the checked list.
            r = host.Build(project, "/t:Clean");
            Assert.True(r.Succeeded, r.ToString());
            foreach (string f in new[] { "main.obj", "delay.obj", "DemoAsm.hex", "DemoAsm.cof", "DemoAsm dis.asm" })
                Assert.False(File.Exists(Path.Combine(o, f)), f + " left after Clean\n" + r);
        }
    }
}
