using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace VSHost.Tests
{
    /// <summary>
    /// The project system's jobs through the start program: New Project from each type's template,
    /// the tree edited with filters, saved and opened again, and the project's property pages.
    /// </summary>
    [Collection("Ide")]
    public class ProjectJobs
    {
        readonly Ide ide;
        public ProjectJobs(Ide ide) { this.ide = ide; }

        static string Between(string output, string from, string to)
        {
            int i = output.IndexOf(from);
            Assert.True(i >= 0, from + " missing\n" + output);
            return output.Substring(i, output.IndexOf(to, i) - i);
        }

        /// <summary>
        /// Each type's project is made from its template by the factory (the file copied under the
        /// name, its tokens replaced, a chip of the type chosen) and, once saved, holds that chip.
        /// </summary>
        [Fact]
        public void NewProject_OfEachType_FromItsTemplate()
        {
            var types = new[] { "EVMERIA", "EVMERIALib", "HASM", "HR32Bit", "ES32Lib", "CPP" };
            string root = ide.Folder("new");

            string output = ide.Run(types.Select(t => "new " + t + " " + Path.Combine(root, t) + " Blinky").Concat(new[] { "save" }).ToArray());

            foreach (string t in types)
            {
                Match m = Regex.Match(output, @"\[project\] Blinky \(" + t + @", (\w+)\) created");
                Assert.True(m.Success, t + "\n" + output);
                string tree = Between(output, m.Value, "[done] new " + t);
                Assert.Contains("[tree]  Source Files", tree);
                string source = tree.Split('\n').Last(l => l.StartsWith("[tree]    ")).Trim().Substring("[tree] ".Length).Trim();
                Assert.Contains("Blinky", File.ReadAllText(Path.Combine(root, t, source)));
                string saved = File.ReadAllText(Path.Combine(root, t, "Blinky.hrccproj"));
                Assert.Contains("<ProjectType>" + t + "</ProjectType>", saved);
                Assert.Contains("<ChipType>" + m.Groups[1].Value + "</ChipType>", saved);
                Assert.Contains("<Name>Blinky</Name>", saved);
                Assert.Matches(@"<ProjectGuid>\{[0-9A-F-]{36}\}</ProjectGuid>", saved);
            }
        }

        /// <summary>
        /// Filters and files added, renamed and removed from Solution Explorer's commands (a filter's
        /// removal asks first) are in the saved project, which opens with the same tree.
        /// </summary>
        [Fact]
        public void TreeWithFilters_EditedSavedAndOpenedAgain()
        {
            string dir = ide.Folder("tree", "Demo.hrccproj", IdeJobs.Project, "main.c", IdeJobs.MainC, "mcu_startup.S", IdeJobs.StartupS, "lib/led.c", "int led;\n");
            string project = Path.Combine(dir, "Demo.hrccproj");

            string output = ide.Run("open " + project, "add filter Drivers", "add new uart.c to Drivers", "add " + Path.Combine(dir, "lib", "led.c") + " to Drivers",
                "rename Drivers to Periph", "rename Source Files/main.c to app.c", "add filter Tmp to Source Files", "remove Source Files/Tmp",
                "remove Source Files/mcu_startup.S", "save");

            Assert.Contains("[dialog] Add New Item: uart.c", output);
            Assert.Contains("[message] ", Between(output, "[done] add filter Tmp", "[done] remove Source Files/Tmp"));
            Assert.True(File.Exists(Path.Combine(dir, "uart.c")) && File.Exists(Path.Combine(dir, "app.c")) && !File.Exists(Path.Combine(dir, "main.c")), output);
            Assert.True(File.Exists(Path.Combine(dir, "mcu_startup.S")), output);
            string saved = File.ReadAllText(project);
            Assert.Contains("<Filter Include=\"Periph\" />", saved);
            Assert.Matches("<Compile Include=\"uart.c\">\\s*<Filter>Periph</Filter>", saved);
            Assert.Matches("<Compile Include=\"lib.led.c\">\\s*<Filter>Periph</Filter>", saved);
            Assert.Matches("<Compile Include=\"app.c\">\\s*<Filter>Source Files</Filter>", saved);
            foreach (string gone in new[] { "Drivers", "Tmp", "main.c", "mcu_startup.S" })
                Assert.DoesNotContain(gone, saved);

            output = ide.Run("open " + project);
            Assert.Contains("[tree]  Periph\n[tree]    led.c\n[tree]    uart.c\n[tree]  Source Files\n[tree]    app.c\n[done]", output.Replace("\r", ""));
        }

        /// <summary>
        /// The Properties command shows the pages of the project's type with the project's values;
        /// values typed into the General page are applied and saved. A library has no debug or memory page.
        /// </summary>
        [Fact]
        public void PropertyPages_ShowTheProjectAndApplyChanges()
        {
            string dir = ide.Folder("pages", "Demo.hrccproj", IdeJobs.Project, "main.c", IdeJobs.MainC);
            string project = Path.Combine(dir, "Demo.hrccproj");

            string output = ide.Run("open " + project, "pages GeneralPropertyDesigner output_txt=out target_txt=Blinky", "save");

            Assert.Contains("[page] GeneralPropertyDesigner: 通用 | GroupBox:输出信息 | Label:.hex | Label:HR32Bit", output);
            Assert.Contains("[page]   Chip Type = MCU32A", Between(output, "[page] DevicePropertyDesigner", "[page] DebugPropertyDesigner"));
            Assert.Contains("ComboBox:Emulator", Between(output, "[page] DebugPropertyDesigner", "[page] CompilePropertyPage"));
            Assert.Contains("[page]   Include directories = inc", Between(output, "[page] CompilePropertyPage", "[page] LDConfigDesigner"));
            Assert.Contains("[pages] GeneralPropertyDesigner applied", output);
            string saved = File.ReadAllText(project);
            Assert.True(saved.Contains("<TargetPath>out</TargetPath>") && saved.Contains("<Name>Blinky</Name>"), saved);

            output = ide.Run("new ES32Lib " + Path.Combine(dir, "lib") + " Lib", "pages");
            Assert.True(output.Contains("[page] CompilePropertyPage") && output.Contains("Label:.a"), output);
            Assert.DoesNotContain("[page] DebugPropertyDesigner", output);
            Assert.DoesNotContain("[page] LDConfigDesigner", output);
        }
    }
}
