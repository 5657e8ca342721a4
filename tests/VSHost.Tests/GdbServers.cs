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
            string dir = ide.Folder(name, "Demo.hrccproj", IdeJobs.Project.Replace("<DebugTool>Emulator<", "<DebugTool>" + tool + "<"),
                "main.c", IdeJobs.MainC, "inc/app.h", "#define APP_START 5\n", "mcu_startup.S", IdeJobs.StartupS);
            string main = Path.Combine(dir, "main.c");
            string output = ide.Run("open " + Path.Combine(dir, "Demo.hrccproj"), "break " + main + ":6", "debug", "continue", "stop");
            // F5 stops at the reset handler (the program's entry), continue at the breakpoint.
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
}
