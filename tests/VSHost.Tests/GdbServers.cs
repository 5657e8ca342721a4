using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static VSHost.Tests.Ide;

namespace VSHost.Tests
{
    /// <summary>
    /// Debugging an HR32Bit project through each outside GDB server 006 starts (the stand-ins of
    /// stubs/GdbServers, laid out in the IDE folder): F5 programs the chip the server's way, then a
    /// breakpoint, continue and stop.
    /// </summary>
    [Collection("Ide")]
    public class GdbServers
    {
        readonly Ide ide;
        public GdbServers(Ide ide) { this.ide = ide; }

        string Session(string name, string tool)
        {
            return Session(ide, IdeJobs.DemoProject(ide, name, IdeJobs.Project.Replace("<DebugTool>Emulator<", "<DebugTool>" + tool + "<"), "mcu_startup.S", IdeJobs.StartupS));
        }

        /// <summary>F5 on a project of IdeJobs' program, a breakpoint in main's loop, F5's stop's stack, continue, counter's value, stop.</summary>
        internal static string Session(Ide ide, string project)
        {
            string main = Path.Combine(Path.GetDirectoryName(project), "main.c");
            string output = ide.Run("open " + project, "break " + main + ":6", "debug", "stack", "continue", "watch counter", "stop");
            // F5 stops at the reset handler (the program's entry), continue at the breakpoint with the program's first values.
            Assert.True(output.Contains("[watch] counter = 5 (volatile int)"), output);
            Assert.True(output.Contains("[breakpoint] main.c:6 bound"), output);
            Assert.True(Lines(output, "[stopped]").SingleOrDefault()?.EndsWith("main at main.c:6") == true, output);
            Assert.True(output.Contains("[event] ProgramDestroy"), output);
            return output;
        }

        /// <summary>J-Link: its GDB server from the install folder the registry names; 006 programs the flash through it with the chip's IAP routines.</summary>
        [Fact]
        public void JLink_F5BreakContinueStop()
        {
            ide.InstallJLink();
            string output = Session("jlink", "JLink");
            Assert.Contains("JLinkGDBServerCL: Cortex-M0 connected", output);
        }

        /// <summary>DAPLink: flash_tool lists the probe and programs the hex; DAPServer serves the board.</summary>
        [Fact]
        public void DapLink_F5BreakContinueStop()
        {
            string output = Session("daplink", "DAPLink");
            Assert.Equal(File.ReadAllText(Path.Combine(ide.Root, "daplink", "debug", "Demo.hex")), File.ReadAllText(Path.Combine(Here, "DAPServer", "flash.hex")));
        }
    }

    /// <summary>The RV32 probe's server (OpenOCD, whose board cfg names an RV32 core) on the RV32 chip MCU32R, built with the RV32 tool chain.</summary>
    [Collection("Ide")]
    public class GdbServersRv32 : IClassFixture<ToolChainRoutes.Chains>
    {
        readonly ToolChainRoutes.Chains chains;
        public GdbServersRv32(ToolChainRoutes.Chains chains) { this.chains = chains; }

        /// <summary>F5 through the DebugTool's server on a project of the chip MCU32R on the RV32 tool chain, then a breakpoint, continue, stop.</summary>
        string Session(string name, string tool)
        {
            chains.Rv32ToolChain("GCC");
            return GdbServers.Session(chains.Ide, chains.Rv32Project(name, tool));
        }

        /// <summary>OpenOCD: GDB loads the program through it (006's -target-download), then 006 resets the core (monitor reset).</summary>
        [Fact]
        public void OpenOcd_F5BreakContinueStop()
        {
            string output = Session("openocd", "OpenOCD");
            // F5 stops one instruction (la's 4-byte auipc) into the reset handler, at its address in the ELF.
            var nm = Process.Start(new ProcessStartInfo("riscv64-unknown-elf-nm", "\"" + Path.Combine(chains.Ide.Root, "openocd", "debug", "Demo.elf") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            uint reset = System.Convert.ToUInt32(nm.StandardOutput.ReadToEnd().Split('\n').Single(l => l.EndsWith(" Reset_Handler")).Substring(0, 8), 16);
            Assert.Contains("[stack]  -2 : Reset_Handler 0x" + (reset + 4).ToString("x8") + " at ", output);
        }

        /// <summary>CK-Link: 006 programs the flash through the server with the chip's IAP routines, then resets the board (the CK gdb's reset).</summary>
        [Fact]
        public void CkLink_F5BreakContinueStop()
        {
            Session("cklink", "CKLink");
        }
    }
}
