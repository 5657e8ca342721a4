using System.IO;
using System.Linq;
using Xunit;
using static VSHost.Tests.Ide;

namespace VSHost.Tests
{
    /// <summary>
    /// Debugging an HR32Bit project (chip MCU32A) from the IDE start on the two probes the IDE
    /// drives itself: HRLink (LinkServer 021 from Extensions\Application, over the ES-Link ARM probe
    /// stand-in) and J-Link through the SDK in-process (020, on the J-Link stand-in, when
    /// Extensions\Application holds JLinkSDK.ini).
    /// </summary>
    [Collection("Ide")]
    public class Debug32Jobs
    {
        readonly Ide ide;
        public Debug32Jobs(Ide ide) { this.ide = ide; }

        string[] Session(string name, string tool)
        {
            string project = IdeJobs.DemoProject(ide, name, IdeJobs.Project.Replace("<DebugTool>Emulator<", "<DebugTool>" + tool + "<"), "mcu_startup.S", IdeJobs.StartupS);
            string main = Path.Combine(Path.GetDirectoryName(project), "main.c");
            return new[] { "open " + project, "break " + main + ":6", "debug", "continue", "step", "mem 0x20000000 4", "regs", "stop" };
        }

        /// <summary>F5 to the reset handler, the breakpoint, a step over the loop's line, counter and the registers, stop.</summary>
        static void AssertSession(string output)
        {
            Assert.True(output.Contains("[debug] stopped:  -2 : Reset_Handler at mcu_startup.S:"), output);
            Assert.True(output.Contains("[breakpoint] main.c:6 bound"), output);
            string[] stops = Lines(output, "[stopped]");
            Assert.True(stops.Length == 2 && stops.All(s => s.EndsWith("main at main.c:6")), output);
            Assert.True(output.Contains("[mem] 0x20000000: 06 00 00 00"), output);
            Assert.True(Lines(output, "[regs] 15: ").Length == 1, output);
            Assert.True(output.Contains("[event] ProgramDestroy"), output);
        }

        [Fact]
        public void HRLink_LinkServerUpdatesTheProbeFirmwareThenDebugs()
        {
            string output = ide.RunOnProbe("0x701", Session("hrlink", "HRLink"));

            // The progress form closes itself once LinkServer is up.
            Assert.True(output.Contains("[dialog] GDB Server初始化"), output);
            // The probe had firmware 0105; the IDE's (index.xml) is 0310: Update.hex went down first.
            Assert.Equal(new[] { "[probe] firmware 0x0310" }, Lines(output, "[probe] "));
            AssertSession(output);
        }

        [Fact]
        public void JLink_SdkInProcessDownloadsThroughTheFlashAlgorithmThenDebugs()
        {
            string ini = Path.Combine(Here, "Extensions", "Application", "JLinkSDK.ini");
            File.WriteAllText(ini, "");
            string output;
            try
            {
                output = ide.Run(Session("jlink", "JLink"));
            }
            finally
            {
                File.Delete(ini);
            }

            Assert.True(output.Contains("[dialog] 下载用户程序"), output);
            AssertSession(output);
        }
    }
}
