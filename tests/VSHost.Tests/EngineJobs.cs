using System;
using System.IO;
using System.Linq;
using Xunit;
using static VSHost.Tests.Ide;

namespace VSHost.Tests
{
    /// <summary>
    /// The jobs of the debug engine (004) that Visual Studio's debugger windows start, given as the
    /// start program's commands on a stopped session: breakpoint errors and deletion, the Call
    /// Stack and Watch windows, the Memory window's write, the Disassembly window and Run To
    /// Cursor. One IDE run for the HR32Bit session on qemu-system-arm (006), one for the 8-bit session
    /// on the probe stand-in (012).
    /// </summary>
    [Collection("Ide")]
    public class EngineJobs
    {
        /// <summary>IdeJobs' program with add over several lines, so that breakpoints and Run To Cursor stop in its body,
        /// and main's call to add on a line of its own, so that the call returns to the next line.</summary>
        static readonly string MainC = IdeJobs.MainC.Replace("int add(int a, int b) { return a + b; }\n",
            "int add(int a, int b)\n{\n    int sum = a + b;\n    return sum;\n}\n")   // lines 3-7; main's loop: line 10
            .Replace("    for (;;) { counter = add(counter, 1); }\n", "    for (;;) { add(counter, 1);\n        counter++; }\n");

        readonly Ide ide;
        public EngineJobs(Ide ide) { this.ide = ide; }

        [Fact]
        public void Hr32BitSession_BreakpointErrorAndDelete_StackWatchMemoryDisassemblyRunToCursor()
        {
            string dir = ide.Folder("enginejobs", "Demo.hrccproj", IdeJobs.Project, "main.c", MainC, "inc/app.h", "#define APP_START 5\n", "mcu_startup.S", IdeJobs.StartupS);
            string main = Path.Combine(dir, "main.c");

            string output = ide.Run("open " + Path.Combine(dir, "Demo.hrccproj"), "break " + main + ":10", "debug", "continue",
                "break " + main + ":1", "break " + main + ":5", "continue", "stack", "poke 0x20000000 07 00 00 00", "watch counter",
                "watch nosuch", "disasm 3", "unbreak " + main + ":5", "continue", "continue", "runto " + main + ":1", "unbreak " + main + ":1", "runto " + main + ":1",
                "runto " + main + ":6", "stop");

            // A comment line: the engine's error, as the breakpoints window shows it.
            Assert.Matches(@"^\[breakpoint\] main\.c:1 not bound: \S", Lines(output, "[breakpoint] main.c:1 ").First());
            string[] stops = Lines(output, "[stopped]");
            Assert.True(stops.Length == 6, output);
            // The deleted breakpoint in add no longer stops the loop; Run To Cursor on a line with a breakpoint
            // (line 1's, which did not bind) is a plain Start (013's view filter), which stops at the loop's;
            // on a line with none it runs there.
            Assert.Equal(new[] { "main at main.c:10", "add at main.c:5", "main at main.c:10", "main at main.c:10", "main at main.c:10", "add at main.c:6" },
                stops.Select(s => s.Substring(s.IndexOf(':') + 2)));
            string[] stack = Lines(output, "[stack] ");
            // The caller's frame at the line of the call, not the line its return address is on (11).
            Assert.True(stack.Length == 2 && stack[0].Contains(" add 0x") && stack[0].EndsWith(" at main.c:5") && stack[1].EndsWith(" at main.c:10"), output);
            // The memory window's write into counter, read back by the watch window.
            Assert.Contains("[poke] 0X20000000: 07 00 00 00", output);
            Assert.Contains("[watch] counter = 7 (volatile int)", output);
            Assert.StartsWith("[watch] nosuch: error", Lines(output, "[watch] nosuch").Single());
            // The disassembly from the stopped address (add's frame) on.
            string[] disasm = Lines(output, "[disasm] ");
            Assert.True(disasm.Length == 3, output);
            Assert.Equal(Convert.ToUInt32(stack[0].Split(new[] { " add 0x" }, StringSplitOptions.None)[1].Split(' ')[0], 16),
                Convert.ToUInt32(disasm[0].Split(' ')[1].TrimEnd(':'), 16));
            // add's first statement loads a from its frame: the operands, not the function and offset (add+8).
            Assert.Matches(@"^\[disasm\] 0X[0-9a-fA-F]{8}: [0-9A-F]+ ldr r\d, \[r7, #\d+\]$", disasm[0]);
            Assert.Empty(Lines(output, "[runto] "));
            // With the breakpoint deleted, the C service's GotoCursor refuses the line without code.
            Assert.Single(Lines(output, "[dialog] 无法运行到光标处"));
        }

        [Fact]
        public void EightBitSession_BreakpointErrorAndDelete_StackWatchMemoryDisassemblyRunToCursor()
        {
            string dir = ide.Folder("enginejobs8", "Demo8.hrccproj", Ide8Jobs.Project, "main.c", Ide8Jobs.MainC);
            string main = Path.Combine(dir, "main.c");

            string output = ide.RunOnProbe("open " + Path.Combine(dir, "Demo8.hrccproj"), "break " + main + ":9", "debug", "continue",
                "break " + main + ":1", "break " + main + ":4", "continue", "stack", "poke 0x20 A5 5A", "watch ticks", "disasm 2",
                "unbreak " + main + ":4", "continue", "continue", "unbreak " + main + ":1", "runto " + main + ":1", "runto " + main + ":4", "stop");

            Assert.Matches(@"^\[breakpoint\] main\.c:1 not bound: \S", Lines(output, "[breakpoint] main.c:1 ").First());
            string[] stops = Lines(output, "[stopped]");
            Assert.True(stops.Length == 5, output);
            Assert.Equal(new[] { "main.c:9", "main.c:4", "main.c:9", "main.c:9", "main.c:4" }, stops.Select(s => s.Substring(s.LastIndexOf(' ') + 1)));
            Assert.Matches(@"^\[stack\]  0 : tick\(@0x00000002\) 0x00000002 at main\.c:4$", Lines(output, "[stack] ").First());
            // ticks (RAM 0x20), written little-endian by the memory window.
            Assert.Contains("[poke] 0X20: A5 5A", output);
            Assert.Equal("[watch] ticks = " + 0x5AA5 + " (int(@0x0020))", Lines(output, "[watch] ").Single());
            string[] disasm = Lines(output, "[disasm] ");
            Assert.True(disasm.Length == 2 && disasm[0].StartsWith("[disasm] 0X00000002: "), output);
            Assert.Empty(Lines(output, "[runto] "));
            Assert.Single(Lines(output, "[dialog] 无法运行到光标处"));
        }
    }
}
