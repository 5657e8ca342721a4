using System.IO;
using System.Linq;
using Xunit;
using static VSHost.Tests.Ide;

namespace VSHost.Tests
{
    /// <summary>
    /// The debug jobs of an 8-bit EVMERIA project, given as commands to the start program: built with
    /// the HR tool chain (the stand-ins of stubs/HRTools) and debugged through 004 and 012 on the
    /// probe stand-in (stubs/ProbeSim, an HR10M with an 8-bit HR chip).
    /// </summary>
    [Collection("Ide")]
    public class Ide8Jobs
    {
        internal const string MainC =
            "int ticks;\n" +
            "void tick(void)\n" +
            "{\n" +
            "    ticks++;\n" +
            "}\n" +
            "int main(void)\n" +
            "{\n" +
            "    while (1)\n" +
            "        tick();\n" +          // line 9
            "}\n";

        internal const string Project =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
            "<Project DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n" +
            "  <PropertyGroup>\n" +
            "    <Configuration Condition=\" '$(Configuration)' == '' \">Debug</Configuration>\n" +
            "    <ProjectGuid>{6B1F3C53-3C59-4F59-9C39-0C2E8D8C1A18}</ProjectGuid>\n" +
            "    <ProjectType>EVMERIA</ProjectType>\n    <ChipType>MCU8A</ChipType>\n" +
            "    <TargetPath>debug</TargetPath>\n    <DebugTool>ESLinkII</DebugTool>\n" +
            "    <Name>Demo8</Name>\n" +
            "  </PropertyGroup>\n" +
            "  <PropertyGroup Condition=\" '$(Configuration)' == 'Debug' \">\n    <DebugSymbols>true</DebugSymbols>\n    <OutputPath>debug\\</OutputPath>\n  </PropertyGroup>\n" +
            "  <ItemGroup>\n    <Filter Include=\"Source Files\" />\n  </ItemGroup>\n" +
            "  <ItemGroup>\n    <Compile Include=\"main.c\"><Filter>Source Files</Filter></Compile>\n  </ItemGroup>\n" +
            "  <Import Project=\"$(registry:HKEY_CURRENT_USER\\Software\\IXBEREX\\HRIDE4.0\\1.0_Config\\MSBuild\\SafeImports@EVMERIA)\" />\n" +
            "</Project>\n";

        readonly Ide ide;
        public Ide8Jobs(Ide ide) { this.ide = ide; }

        [Fact]
        public void Debug_Evmeria8BitProjectOnProbe_BreakContinueStepMemoryRegisters()
        {
            string dir = ide.Folder("debug8", "Demo8.hrccproj", Project, "main.c", MainC);
            string main = Path.Combine(dir, "main.c");

            string output = ide.RunOnProbe("open " + Path.Combine(dir, "Demo8.hrccproj"), "break " + main + ":9", "debug", "continue", "step", "mem 0x20 2", "regs", "stop");

            Assert.True(output.Contains("[event] EntryPoint"), output);
            // After the reset the chip stops in the startup code, which the debug file gives main's first line.
            Assert.True(Lines(output, "[debug] stopped:").Single().EndsWith(" at main.c:6"), output);
            Assert.True(output.Contains("[breakpoint] main.c:9 bound"), output);
            string[] stops = Lines(output, "[stopped]");
            Assert.True(stops.Length == 2 && stops[0].EndsWith("main(@0x00000006) at main.c:9") && stops[1].EndsWith("main(@0x00000007) at main.c:10"), output);
            // ticks, the first global (RAM 0x20); the PC (register 3) one word on, at line 10.
            Assert.True(output.Contains("[mem] 0x00000020: 00 00"), output);
            Assert.True(Lines(output, "[regs] 3:").Single() == "[regs] 3: 07000000", output);
            Assert.True(output.Contains("[event] ProgramDestroy"), output);
            Assert.True(output.Contains("[debugger] design mode"), output);
        }
    }
}
