using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static VSHost.Tests.Ide;

namespace VSHost.Tests
{
    /// <summary>
    /// The build and debug routes beside GCC on Cortex-M, each from the start program (VSHost.exe): clang for the
    /// Cortex-M0 chip MCU32A (a tool chain of type LLVM: clang compiles, the tool chain's gcc links; of type ES32CC:
    /// clang also links, through lld), and the RV32 chip MCU32R (riscv64-unknown-elf-gcc with picolibc, or clang),
    /// debugged on qemu-system-riscv32 through the emulator stand-in. The tool chains are Debian's tools under the
    /// names the IDE calls, in roots laid out as the IDE reads them. An IDE state of its own (Chains), as the tests
    /// change a tool chain's type between runs; in the Ide collection, so its sessions don't race the others for a GDB port.
    /// </summary>
    [Collection("Ide")]
    public class ToolChainRoutes : IClassFixture<ToolChainRoutes.Chains>
    {
        /// <summary>
        /// The Ide's arm-none-eabi tool chain with clang beside its gcc, and an RV32 tool chain (riscv64-unknown-elf).
        /// A root holds bin\&lt;name&gt;-*.exe, clang\clang.exe and llvm-size.exe, &lt;name&gt;\include (the libc's
        /// headers, which the clang route passes), lib\gcc\&lt;name&gt;\&lt;version&gt;\&lt;multilib&gt; (libgcc) and
        /// &lt;name&gt;\lib\&lt;multilib&gt; (the libc), where the link looks for them.
        /// </summary>
        public sealed class Chains : IDisposable
        {
            public readonly Ide Ide = new Ide();
            public readonly string Rv32;

            public Chains()
            {
                string arm = Ide.ToolChain;
                Script(Path.Combine(arm, "clang", "clang.exe"), "clang");
                Script(Path.Combine(arm, "clang", "llvm-size.exe"), "llvm-size");
                Link("/usr/lib/arm-none-eabi/include", arm, "arm-none-eabi", "include");
                // The clang route's second include folder names GCC 4.7.2: GCC's own headers.
                Link("/usr/lib/gcc/arm-none-eabi/12.2.1/include", arm, "lib", "gcc", "arm-none-eabi", "4.7.2", "include");
                Link("/usr/lib/gcc/arm-none-eabi/12.2.1/thumb/v6-m/nofp", arm, "lib", "gcc", "arm-none-eabi", "12.2.1", "thumb", "v6m");
                Link("/usr/lib/arm-none-eabi/newlib/thumb/v6-m/nofp", arm, "arm-none-eabi", "lib", "thumb", "v6m");

                Rv32 = Path.Combine(Ide.Root, "rv32");
                Directory.CreateDirectory(Path.Combine(Rv32, "bin"));
                Directory.CreateDirectory(Path.Combine(Rv32, "clang"));
                // Debian's gcc has no libc of its own: picolibc's specs give it one.
                Script(Path.Combine(Rv32, "bin", "riscv64-unknown-elf-gcc.exe"), "/usr/bin/riscv64-unknown-elf-gcc --specs=picolibc.specs");
                foreach (string t in new[] { "objcopy", "objdump", "size" })
                    Script(Path.Combine(Rv32, "bin", "riscv64-unknown-elf-" + t + ".exe"), "/usr/bin/riscv64-unknown-elf-" + t);
                // The CK tool chain's gdb has a reset command (the target reset through the server), which 006 sends on
                // CK-Link: here a gdb script, the reset as the CK-Link stand-in takes it, and gdb's registers read again.
                File.WriteAllText(Path.Combine(Rv32, "bin", "reset.gdb"), "define reset\n  monitor system_reset\n  maintenance flush register-cache\nend\n");
                Script(Path.Combine(Rv32, "bin", "riscv64-unknown-elf-gdb.exe"), "gdb-multiarch -x \"" + Path.Combine(Rv32, "bin", "reset.gdb") + "\"");
                // The tool chain's clang targets RV32 and hands its assembly to the tool chain's GNU as, which takes
                // the IDE's -Wa,--gdwarf2.
                Script(Path.Combine(Rv32, "clang", "clang.exe"), "clang --target=riscv32-unknown-elf --gcc-toolchain=/usr -fno-integrated-as -B\"" + Path.Combine(Rv32, "clang") + "\"");
                Link("/usr/bin/riscv64-unknown-elf-as", Rv32, "clang", "as");
                Link("/usr/lib/gcc/riscv64-unknown-elf/12.2.0/rv32imac", Rv32, "lib", "gcc", "riscv64-unknown-elf", "12.2.0", "rv32imac");
                Link("/usr/lib/picolibc/riscv64-unknown-elf/lib/rv32imac", Rv32, "riscv64-unknown-elf", "lib", "rv32imac");
            }

            static void Link(string target, params string[] link)
            {
                string path = Path.Combine(link);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Process.Start("ln", "-s \"" + target + "\" \"" + path + "\"").WaitForExit();
            }

            /// <summary>The RV32 tool chain, of the type given.</summary>
            public void Rv32ToolChain(string type)
            {
                Ide.Registry(@"Software\IXBEREX\ToolChains\riscv64-unknown-elf", "path", Rv32, "type", type, "version", "12.2.0", "support", "HR32Bit;CPP;ES32Lib");
            }

            /// <summary>IdeJobs' program in a project for the chip MCU32R on the RV32 tool chain, debugged with the tool given; the project's path.</summary>
            public string Rv32Project(string name, string tool)
            {
                string project = IdeJobs.Project.Replace("MCU32A", "MCU32R").Replace("mcu_startup.S", "mcu32r_startup.S").Replace("<DebugTool>Emulator<", "<DebugTool>" + tool + "<")
                    .Replace("<Name>Demo</Name>", "<Name>Demo</Name>\n    <ToolChain>riscv64-unknown-elf</ToolChain>");
                return IdeJobs.DemoProject(Ide, name, project, "mcu32r_startup.S", Rv32StartupS);
            }

            public void Dispose() { Ide.Dispose(); }
        }

        const string TextC = "#include <string.h>\nconst char *greeting = \"clang\";\nint greeting_length(void) { return (int)strlen(greeting); }\n";
        const string BadC = "int broken(void)\n{\n    return undefined_name;\n}\n";

        /// <summary>Reset handler of an RV32 chip: stack, .data copied, .bss cleared, then main.</summary>
        const string Rv32StartupS =
            "    .section .vectors, \"ax\"\n    .global Reset_Handler\nReset_Handler:\n    la sp, _estack\n" +
            "    la a0, _sdata\n    la a1, _edata\n    la a2, _sidata\n1:  bgeu a0, a1, 2f\n    lw a3, 0(a2)\n    sw a3, 0(a0)\n" +
            "    addi a0, a0, 4\n    addi a2, a2, 4\n    j 1b\n2:  la a0, _sbss\n    la a1, _ebss\n3:  bgeu a0, a1, 4f\n" +
            "    sw zero, 0(a0)\n    addi a0, a0, 4\n    j 3b\n4:  call main\n5:  j 5b\n";

        readonly Chains chains;
        readonly Ide ide;
        public ToolChainRoutes(Chains chains) { this.chains = chains; ide = chains.Ide; }

        void ArmToolChain(string type)
        {
            ide.Registry(@"Software\IXBEREX\ToolChains\arm-none-eabi", "path", ide.ToolChain, "type", type, "version", "12.2.1", "support", "HR32Bit;CPP;ES32Lib;CPPLib");
        }

        /// <summary>New Project HR32Bit in the folder (the template's startup file with it), the files' text.c added; then the commands.</summary>
        string[] NewProject(string dir, string files, params string[] commands)
        {
            return new[] { "new HR32Bit " + dir + " Demo", "add " + Path.Combine(files, "text.c") }.Concat(commands).ToArray();
        }

        static string ElfMachine(string elf)
        {
            byte[] head = File.ReadAllBytes(elf);
            return head[18] == 0x28 ? "ARM" : head[18] == 0xf3 ? "RISC-V" : head[18].ToString();
        }

        [Fact]
        public void Clang_LlvmToolChain_NewHr32BitProjectBuilds_AndACompileErrorComesBackInTheBuildPane()
        {
            ArmToolChain("LLVM");
            string dir = Path.Combine(ide.Root, "clang-llvm");
            string files = ide.Folder("clang-llvm-files", "text.c", TextC, "bad.c", BadC);

            string output = ide.Run(NewProject(dir, files, "build", "add " + Path.Combine(files, "bad.c"), "build"));

            Assert.True(Lines(output, "[build] ").SequenceEqual(new[] { "[build] succeeded", "[build] failed" }), output);
            string[] build = Lines(output, "[output:Build] ");
            // clang compiles for the chip's core, with the libc's headers from the tool chain; its gcc links.
            Assert.True(build.Any(l => l.Contains("clang.exe") && l.Contains("--target=armv6m-none-eabi") && l.EndsWith("text.c\"")), output);
            Assert.True(build.Any(l => l.Contains("arm-none-eabi-gcc.exe") && l.Contains("-T ")), output);
            foreach (string f in new[] { "Demo.elf", "Demo.hex", "Demo.map" })
                Assert.True(File.Exists(Path.Combine(dir, f)), f + " missing\n" + output);
            Assert.Equal("ARM", ElfMachine(Path.Combine(dir, "Demo.elf")));
            // The error, at its file and line.
            Assert.True(build.Any(l => l.StartsWith("[output:Build] " + Path.Combine(dir, "bad.c") + "(3): error") && l.Contains("undefined_name")), output);
        }

        [Fact]
        public void Clang_Es32ccToolChain_NewHr32BitProjectBuildsAndLinksWithClang()
        {
            ArmToolChain("ES32CC");
            string dir = Path.Combine(ide.Root, "clang-es32cc");
            string files = ide.Folder("clang-es32cc-files", "text.c", TextC);

            string output = ide.Run(NewProject(dir, files, "build"));

            Assert.True(output.Contains("[build] succeeded"), output);
            Assert.True(Lines(output, "[output:Build] ").Any(l => l.Contains("clang.exe") && l.Contains("-T ") && l.Contains("--target=armv6m-none-eabi")), output);
            foreach (string f in new[] { "Demo.elf", "Demo.hex", "Demo.map" })
                Assert.True(File.Exists(Path.Combine(dir, f)), f + " missing\n" + output);
        }

        [Fact]
        public void Rv32_GccBuild_DebugOnQemuRiscv32_BreakContinueStop()
        {
            chains.Rv32ToolChain("GCC");
            string project = chains.Rv32Project("rv32-gcc", "Emulator");
            string dir = Path.GetDirectoryName(project);

            string output = ide.Run("open " + project, "break " + Path.Combine(dir, "main.c") + ":6", "debug", "continue", "mem 0x20000000 4", "stop");

            Assert.True(Lines(output, "[output:Build] ").Any(l => l.Contains("riscv64-unknown-elf-gcc.exe") && l.Contains("-march=rv32imac -mabi=ilp32") && l.EndsWith("main.c\"")), output);
            Assert.Equal("RISC-V", ElfMachine(Path.Combine(dir, "debug", "Demo.elf")));
            // The hex is the chip's flash image: RAM's first values (counter, small data) lie in flash, where the
            // startup file copies them from; no record is placed above the flash's first 64 KB.
            Assert.DoesNotContain(File.ReadAllLines(Path.Combine(dir, "debug", "Demo.hex")), l => l.StartsWith(":02000004") && l.Substring(9, 4) != "0000");
            Assert.True(output.Contains("[breakpoint] main.c:6 bound"), output);
            Assert.True(Lines(output, "[debug] stopped:").Single().EndsWith("Reset_Handler at mcu32r_startup.S:4"), output);
            Assert.True(Lines(output, "[stopped]").Single().EndsWith("main at main.c:6"), output);
            // counter, the first word of RAM: its initial value, copied by the startup file.
            Assert.True(output.Contains("[mem] 0x20000000: 05 00 00 00"), output);
            Assert.True(output.Contains("[event] ProgramDestroy"), output);
        }

        [Fact]
        public void Rv32_ClangBuild()
        {
            chains.Rv32ToolChain("LLVM");
            string project = chains.Rv32Project("rv32-clang", "Emulator");
            string debug = Path.Combine(Path.GetDirectoryName(project), "debug");

            string output = ide.Run("open " + project, "build");

            Assert.True(output.Contains("[build] succeeded"), output);
            Assert.True(Lines(output, "[output:Build] ").Any(l => l.Contains("clang.exe") && l.Contains("-march=rv32imac -mabi=ilp32") && l.EndsWith("main.c\"")), output);
            foreach (string f in new[] { "Demo.elf", "Demo.hex", "Demo.map" })
                Assert.True(File.Exists(Path.Combine(debug, f)), f + " missing\n" + output);
            Assert.Equal("RISC-V", ElfMachine(Path.Combine(debug, "Demo.elf")));
        }
    }
}
