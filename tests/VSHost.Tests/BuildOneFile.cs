/*
 * Compiles one file of an 8-bit C project through the IDE start program, checks that a later build
 * still links the whole project, and checks that an HR32Bit project hides the command. Each case
 * writes a project folder through the Ide fixture from the TYPE and CHIP placeholders of the
 * template below, runs a command list, and asserts on the printed output.
 */
using System.IO;
using Xunit;

namespace VSHost.Tests
{
    /// <summary>
    /// Build one file: the file node's command (cmdidBuildSingleFile) through the start program,
    /// on 008's targets with the HR 8-bit tool stand-ins.
    /// </summary>
    [Collection("Ide")]
    public class BuildOneFile
    {
        /// <summary>
        /// TYPE and CHIP are filled in with string Replace; the Import path comes from an HKCU
        /// registry value through MSBuild's registry property syntax.
        /// </summary>
        const string Project =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
            "<Project DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n" +
            "  <PropertyGroup>\n    <Configuration Condition=\" '$(Configuration)' == '' \">Debug</Configuration>\n" +
            "    <ProjectGuid>{0D6E5B7A-61C4-4E0B-8C1B-3A4C1B2E9F21}</ProjectGuid>\n" +
            "    <ProjectType>TYPE</ProjectType>\n    <ChipType>CHIP</ChipType>\n    <TargetPath>debug</TargetPath>\n    <Name>One</Name>\n" +
            "  </PropertyGroup>\n" +
            "  <ItemGroup>\n    <Compile Include=\"main.c\" />\n    <Compile Include=\"led.c\" />\n  </ItemGroup>\n" +
            "  <Import Project=\"$(registry:HKEY_CURRENT_USER\\Software\\IXBEREX\\HRIDE4.0\\1.0_Config\\MSBuild\\SafeImports@EVMERIA)\" />\n" +
            "</Project>\n";

        readonly Ide ide;
        public BuildOneFile(Ide ide) { this.ide = ide; }

        /// <summary>
        /// In an 8-bit C project only the file's compiled unit is made (no assembly, no link), and
        /// the next build takes the whole project again; HR32Bit projects do not offer the command.
        /// </summary>
        [Fact]
        public void CompileOneFile_OnlyItsUnit_ThenBuildTakesAll_HiddenForHr32Bit()
        {
            string dir = ide.Folder("one8", "One.hrccproj", Project.Replace("TYPE", "EVMERIA").Replace("CHIP", "MCU8A"),
                "main.c", "int main(void)\n{\n    while (1) ;\n}\n", "led.c", "int led(void) { return 1; }\n");

            string output = ide.Run("open " + Path.Combine(dir, "One.hrccproj"), "compile " + Path.Combine(dir, "main.c"), "build");

            // The compile's [done] line splits the output: text before it is the single-file
            // compile, text after it is the build.
            int built = output.IndexOf("[done] compile");
            Assert.True(built > 0 && output.Contains("[compile] run"), output);
            string compile = output.Substring(0, built), build = output.Substring(built);
            Assert.Contains("evmeria.exe /pMCU8A -sf\"" + Path.Combine(dir, "debug", "main.I"), compile);
            // Before that split, neither led.c's unit nor the hrco, hasm or hlink tools may
            // appear.
            foreach (string tool in new[] { "led.I", "hrco.exe", "hasm.exe", "hlink.exe" })
                Assert.DoesNotContain(tool, compile);
            // Two objects, from main.c and led.c, show that the build took the whole project
            // again.
            Assert.True(build.Contains("hlink: 2 object(s) linked") && build.Contains("[build] succeeded"), output);
            Assert.True(File.Exists(Path.Combine(dir, "debug", "One.hex")), output);

            string arm = ide.Folder("one32", "One.hrccproj", Project.Replace("TYPE", "HR32Bit").Replace("CHIP", "MCU32A"),
                "main.c", "int main(void) { return 0; }\n", "led.c", "");
            // No build follows here, so a hidden command must leave no debug folder behind.
            output = ide.Run("open " + Path.Combine(arm, "One.hrccproj"), "compile " + Path.Combine(arm, "main.c"));
            Assert.True(output.Contains("[compile] hidden"), output);
            Assert.False(Directory.Exists(Path.Combine(arm, "debug")), output);
        }
    }
}
