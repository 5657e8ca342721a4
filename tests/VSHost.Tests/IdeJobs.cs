/*
 * Drives the start program through the shared Ide fixture and checks the tagged lines of the text
 * it prints back. Each test writes its files into its own folder under the fixture's Root with
 * ide.Folder, passes a list of commands to ide.Run, and asserts on the returned output, usually
 * filtered by a tag such as "[stopped]" through Lines. The sample project is built from MainC,
 * StartupS and Project by NewProject and DemoProject, and other tests derive variants of it by
 * string replacement. Most asserts pass the whole output as their message, so a failure shows the
 * full log.
 */
using System.IO;
using System.Linq;
using Xunit;
using static VSHost.Tests.Ide;

namespace VSHost.Tests
{
    /// <summary>
    /// The jobs of the IDE's packages, each given as commands to the start program (VSHost.exe),
    /// on a sample HR32Bit C project built with arm-none-eabi-gcc and debugged on qemu-system-arm.
    /// </summary>
    [Collection("Ide")]
    public class IdeJobs
    {
        internal const string MainC =
            "#include \"app.h\"\n" +
            "volatile int counter = APP_START;\n" +
            "int add(int a, int b) { return a + b; }\n" +
            "int main(void)\n" +
            "{\n" +
            "    for (;;) { counter = add(counter, 1); }\n" +   // line 6
            "    return 0;\n" +
            "}\n";

        /// <summary>Reset handler: copies .data, clears .bss, calls main (as the chip's startup file does).</summary>
        internal const string StartupS =
            "    .syntax unified\n    .cpu cortex-m0\n    .thumb\n    .section .vectors, \"a\"\n    .word _estack\n    .word Reset_Handler\n" +
            "    .text\n    .thumb_func\n    .global Reset_Handler\nReset_Handler:\n" +
            "    ldr r0, =_sdata\n    ldr r1, =_edata\n    ldr r2, =_sidata\n1:  cmp r0, r1\n    bhs 2f\n    ldr r3, [r2]\n    str r3, [r0]\n" +
            "    adds r0, #4\n    adds r2, #4\n    b 1b\n2:  ldr r0, =_sbss\n    ldr r1, =_ebss\n    movs r3, #0\n3:  cmp r0, r1\n    bhs 4f\n" +
            "    str r3, [r0]\n    adds r0, #4\n    b 3b\n4:  bl main\n5:  b 5b\n";

        /// <summary>
        /// Project text of the sample: type HR32Bit, chip MCU32A, include folder inc, output folder
        /// debug, with main.c and mcu_startup.S compiled. Tests here and in ParserJobs build
        /// variants with Replace on exact substrings such as the mcu_startup.S Compile line and
        /// "&lt;Name&gt;Demo&lt;". If those substrings change, the Replace calls do nothing.
        /// </summary>
        internal const string Project =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
            "<Project DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n" +
            "  <PropertyGroup>\n" +
            "    <Configuration Condition=\" '$(Configuration)' == '' \">Debug</Configuration>\n" +
            "    <ProjectGuid>{6B1F3C53-3C59-4F59-9C39-0C2E8D8C1A11}</ProjectGuid>\n" +
            "    <ProjectType>HR32Bit</ProjectType>\n    <ChipType>MCU32A</ChipType>\n" +
            "    <GCCCInclude>inc</GCCCInclude>\n    <TargetPath>debug</TargetPath>\n    <DebugTool>Emulator</DebugTool>\n" +
            "    <Name>Demo</Name>\n" +
            "  </PropertyGroup>\n" +
            "  <PropertyGroup Condition=\" '$(Configuration)' == 'Debug' \">\n    <DebugSymbols>true</DebugSymbols>\n    <OutputPath>debug\\</OutputPath>\n  </PropertyGroup>\n" +
            "  <ItemGroup>\n    <Filter Include=\"Source Files\" />\n  </ItemGroup>\n" +
            "  <ItemGroup>\n" +
            "    <Compile Include=\"main.c\"><Filter>Source Files</Filter></Compile>\n" +
            "    <Compile Include=\"mcu_startup.S\"><Filter>Source Files</Filter></Compile>\n" +
            "  </ItemGroup>\n" +
            "  <Import Project=\"$(registry:HKEY_CURRENT_USER\\Software\\IXBEREX\\HRIDE4.0\\1.0_Config\\MSBuild\\SafeImports@EVMERIA)\" />\n" +
            "</Project>\n";

        /// <summary>
        /// Fixture shared by every class in the "Ide" collection, so all of them write under the
        /// same Root; folder names differ from test to test.
        /// </summary>
        readonly Ide ide;
        public IdeJobs(Ide ide) { this.ide = ide; }

        string NewProject(string name)
        {
            // Writes the standard sample into the named folder and returns the path of its
            // Demo.hrccproj.
            return DemoProject(ide, name, Project, "mcu_startup.S", StartupS);
        }

        /// <summary>A folder with this program (main.c, inc/app.h) and a startup file, in a project of the given text; the project's path.</summary>
        internal static string DemoProject(Ide ide, string name, string project, string startup, string startupS)
        {
            // ide.Folder takes a folder name, then pairs of relative path and text, and returns
            // the folder; the project file's path is built on top of it.
            return Path.Combine(ide.Folder(name, "Demo.hrccproj", project, "main.c", MainC, "inc/app.h", "#define APP_START 5\n", startup, startupS), "Demo.hrccproj");
        }

        [Fact]
        public void OpenBuildAndClean_Hr32BitProject()
        {
            string project = NewProject("build");
            // The output folder matches the project's TargetPath and OutputPath, both debug.
            string debug = Path.Combine(Path.GetDirectoryName(project), "debug");

            // Commands run in the order given, and the whole run's output comes back as one
            // string.
            string output = ide.Run("open " + project, "build");

            Assert.Contains("[project] Demo (HR32Bit) loaded", output);
            Assert.Contains("[tree]    main.c", output);
            Assert.True(output.Contains("[build] succeeded"), output);
            Assert.Contains("arm-none-eabi-gcc.exe", output);
            // One object per compiled source (main.c and mcu_startup.S), plus the linked elf, hex
            // and map.
            foreach (string f in new[] { "main.o", "mcu_startup.o", "Demo.elf", "Demo.hex", "Demo.map" })
                Assert.True(File.Exists(Path.Combine(debug, f)), f + " missing\n" + output);

            // A second run opens the project again before cleaning.
            output = ide.Run("open " + project, "clean");
            Assert.True(output.Contains("[clean] succeeded"), output);
            // Clean is judged by the elf being gone from debug.
            Assert.False(File.Exists(Path.Combine(debug, "Demo.elf")), output);
        }

        [Fact]
        public void OpenAndBuild_Evmeria8BitProject()
        {
            // The Replace calls switch the type, chip, include property name and project name, and
            // remove the startup file's Compile line. That leaves main.c as the only source, which
            // is why one linked object is expected below.
            string dir = ide.Folder("build8", "main.c", "#include \"board.h\"\nint ticks;\nvoid tick(void) { ticks++; }\nint main(void)\n{\n    while (1) tick();\n}\n",
                "inc/board.h", "#define LED 1\n",
                "Demo8.hrccproj", Project.Replace("HR32Bit", "EVMERIA").Replace("MCU32A", "MCU8A").Replace("GCCCInclude", "HiccInclude").Replace("<Name>Demo<", "<Name>Demo8<")
                    .Replace("    <Compile Include=\"mcu_startup.S\"><Filter>Source Files</Filter></Compile>\n", ""));

            string output = ide.Run("open " + Path.Combine(dir, "Demo8.hrccproj"), "build");

            Assert.Contains("[project] Demo8 (EVMERIA) loaded", output);
            Assert.True(output.Contains("[build] succeeded"), output);
            Assert.Contains("hlink: 1 object(s) linked", output);
            Assert.True(File.Exists(Path.Combine(dir, "debug", "Demo8.hex")), output);
        }

        [Fact]
        public void Debug_Hr32BitProjectOnQemu_BreakContinueStepMemoryRegisters()
        {
            string project = NewProject("debug");
            string main = Path.Combine(Path.GetDirectoryName(project), "main.c");

            string output = ide.Run("open " + project, "break " + main + ":6", "debug", "continue", "step", "mem 0x20000000 4", "regs", "stop");

            // Before the launch, 005 asks the programmer tool (ESBurner) for its programmers: none here.
            Assert.True(Lines(output, "-d").Length == 1, output);
            Assert.True(output.Contains("[event] EntryPoint"), output);
            Assert.True(output.Contains("[breakpoint] main.c:6 bound"), output);
            string[] stops = Lines(output, "[stopped]");
            Assert.True(stops.Length == 2 && stops.All(s => s.EndsWith("main at main.c:6")), output);
            // counter (the first word of .data) after one step over the loop's line: APP_START + 1.
            Assert.True(output.Contains("[mem] 0x20000000: 06 00 00 00"), output);
            // Exactly one register line is expected for the single regs command.
            Assert.True(Lines(output, "[regs] 1:").Length == 1, output);
            // After stop, the program-destroy event and the return to design mode are both
            // expected.
            Assert.True(output.Contains("[event] ProgramDestroy"), output);
            Assert.True(output.Contains("[debugger] design mode"), output);
        }

        [Fact]
        public void Debug_WithAProgrammerConnected_UpdatesItsTimingFirst()
        {
            string project = NewProject("timing");
            // The programmer is represented by an empty file named ESLink2 under burner/devices.
            // The timing text for MCU32A is written under burner/timing.
            string device = Path.Combine(ide.Root, "burner", "devices", "ESLink2");
            ide.Folder(Path.Combine("burner", "devices"), "ESLink2", "");
            ide.Folder(Path.Combine("burner", "timing"), "MCU32A", "timing of MCU32A");
            try
            {
                string output = ide.Run("open " + project, "debug", "stop");

                Assert.True(output.Contains("时序更新成功"), output);
                // Debugging copies the chip's timing file into the programmer's device file before
                // the launch.
                Assert.Equal("timing of MCU32A", File.ReadAllText(device));
                Assert.True(output.Contains("[event] EntryPoint"), output);
            }
            finally
            {
                // Deleting the device file leaves no programmer for other tests; the breakpoint
                // test expects exactly one "-d" line when none is connected.
                File.Delete(device);
            }
        }

        [Fact]
        public void ToolWindow_OpensInItsFrame()
        {
            // Two tool windows are opened in one run; each prints a "shown" line and a line
            // listing its frame's controls.
            string output = ide.Run("window RunClockWindow", "window FindSymbolWindow");

            Assert.True(output.Contains("[window] 运行时钟 shown"), output);
            // Single requires exactly one control line for this window's frame.
            Assert.Contains("Button:Reset", Lines(output, "[window] 运行时钟 |").Single());
            Assert.True(output.Contains("[window] 查找符号结果 shown"), output);
        }

        /// <summary>The other tool windows of 011 and 013 that run without WPF (011's MemoryWindow hosts a WPF control).</summary>
        [Fact]
        public void ToolWindows_TheOthersOpenInTheirFrames()
        {
            string output = ide.Run("window SFRWindow", "window IntSFRWindow", "window StackInfoWindow", "window DebugStateWindow",
                "window UserCommandWindow", "window EEPROMWindow", "window OpenHeaderWindow");

            // Each window title is paired with a control type expected on its frame line.
            foreach (string w in new[] { "特殊功能寄存器 | TreeListView", "外设寄存器 | TabControl", "堆栈 | ListView", "调试状态 | Button",
                "用户命令 | TextBox", "EEPROM | HScrollBar", "打开头文件结果 | TreeView" })
                Assert.True(output.Contains("[window] " + w), w + "\n" + output);
            // None of the seven windows may report an error.
            Assert.DoesNotContain("[error]", output);
        }

        [Fact]
        public void Dialog_ToolChainsListsTheInstalledToolChain()
        {
            // The command is there only with a project open.
            Assert.Contains("[command] ToolChains disabled", ide.Run("dialog ToolChains"));

            // The same dialog is opened again, this time with a project open, so the command is
            // enabled.
            string output = ide.Run("open " + NewProject("dialog"), "dialog ToolChains");

            // SingleOrDefault plus the null check below makes a missing or repeated dialog line
            // fail with the output as the message instead of throwing.
            string dialog = Lines(output, "[dialog] ").SingleOrDefault();
            Assert.True(dialog != null && dialog.Contains("ComboBox:arm-none-eabi"), output);
            Assert.Contains("[command] ToolChains run", output);
        }

        [Fact]
        public void Dialogs_ChipConfigAndChipSelectOfTheStartupProject_AndTheFileDialogs()
        {
            // Without a project, the chip commands are off.
            Assert.Contains("[command] Config disabled", ide.Run("dialog Config"));

            // Five dialog commands in one run; the indexes below follow this order.
            string output = ide.Run("open " + NewProject("dialogs"), "dialog Config", "dialog ChipSelect", "dialog Help", "dialog ImportChip", "dialog MagicoKit");

            string[] dialogs = Lines(output, "[dialog] ");
            Assert.True(dialogs.Length == 5, output);
            Assert.Contains("[dialog] MCU32A | Label:Crystal Oscillator (MHz)", dialogs[0]);
            Assert.Contains("ListBox:MCU32A", dialogs[1]);
            // The chip's memory sizes come from its platform description.
            Assert.Contains("Label:ROM: 32768 RAM: 8192", dialogs[1]);
            Assert.Contains("ComboBox:pdf files (*.pdf)", dialogs[2]);
            Assert.Contains("[dialog] 导入芯片包 |", dialogs[3]);
            // The picture-to-text tool is not installed beside the IDE.
            Assert.StartsWith("[dialog] 缺少图片文字转换工具", dialogs[4]);
        }

        /// <summary>
        /// The programs 011 starts from its Tools menu: the project converter (018) beside the IDE,
        /// and the programmer tool (stubs/Burner, installed as ESBurner) for each programmer.
        /// </summary>
        [Fact]
        public void ExternalPrograms_StartedAsTheIdeStartsThem()
        {
            // The converter, a window listing, then the two programmer commands. The window
            // listing adds a display line, not a program line, so three program lines are
            // expected.
            string output = ide.Run("command ProjectTranslate", "windows", "command BurnerHR10M", "command BurnerESLink");

            string[] programs = Lines(output, "[program] ");
            Assert.True(programs.Length == 3, output);
            Assert.EndsWith(" " + Path.Combine(Ide.Here, "IDE项目文件转换工具.exe"), programs[0]);
            // The converter's window is on the screen.
            Assert.Equal("[display] 项目文件转换工具", Lines(output, "[display] ").Single());
            // The programmer tool is started from the fixture's burner folder, with the
            // programmer's name as its only argument. BurnerESLink passes ESLink2.
            Assert.EndsWith(Path.Combine(ide.Root, "burner", "Burner.exe") + " HR10M", programs[1]);
            Assert.EndsWith(Path.Combine(ide.Root, "burner", "Burner.exe") + " ESLink2", programs[2]);
        }

        /// <summary>
        /// Complete Word in a .S file of an HR32Bit project (010) and an .asm file of a HASM project
        /// (015): each service's keywords, for the processor 011 gives the file's language service.
        /// </summary>
        [Fact]
        public void Complete_SAndAsmFiles_KeywordsOfTheirLanguageServices()
        {
            string project = NewProject("complete-s");
            string s = ide.Run("open " + project, "complete " + Path.Combine(Path.GetDirectoryName(project), "mcu_startup.S") + " 11 8");
            // HASM variant: the Replace calls change the type and chip, compile blink.asm instead
            // of main.c, and drop the startup file.
            string dir = ide.Folder("complete-asm", "blink.asm", "; blink\n    ORG 0000H\n    GO\n    END\n",
                "Blink.hrccproj", Project.Replace("HR32Bit", "HASM").Replace("MCU32A", "MCU8A").Replace("main.c", "blink.asm")
                    .Replace("    <Compile Include=\"mcu_startup.S\"><Filter>Source Files</Filter></Compile>\n", ""));
            string asm = ide.Run("open " + Path.Combine(dir, "Blink.hrccproj"), "complete " + Path.Combine(dir, "blink.asm") + " 3 7");

            // Spaces on both sides make each check match a whole word in the list, not part of a
            // longer one.
            Assert.Contains(" .align ", Lines(s, "[complete] ").Single());
            // MCU8A's instruction set (the tool chain's processor.ini), with the assembler's directives.
            string list = Lines(asm, "[complete] ").Single();
            foreach (string k in new[] { " GOTO ", " GOSUB ", " MOVLW ", " ORG " })
                Assert.Contains(k, list);
        }

        /// <summary>Opens a file in the editor and gives the colours its language service (found by extension) gives it.</summary>
        string Colours(string file, string text)
        {
            // The folder name comes from the extension, e.g. "main.c" gives "colours-c", so each
            // file type gets its own folder.
            string path = Path.Combine(ide.Folder("colours-" + Path.GetExtension(file).TrimStart('.'), file, text), file);
            return ide.Run("colors " + path);
        }

        [Fact]
        public void Colours_CFile_FromTheCLanguageService()
        {
            string output = Colours("main.c", MainC);

            Assert.True(output.Contains("(C Language)"), output);
            // Colour lines are numbered from 1 and list each token followed by its class.
            Assert.Contains("[colors] 1: #include=Keyword \"app.h\"=String", output);
            Assert.Contains("[colors] 2: volatile=Keyword int=Keyword counter=Identifier", output);
            Assert.Contains("1=Number", Lines(output, "[colors] 6:").Single());
        }

        [Fact]
        public void Colours_SFile_FromTheArmAssemblerLanguageService()
        {
            string output = Colours("mcu_startup.S", StartupS);

            Assert.True(output.Contains("(HR32Bit ASM Language)"), output);
            Assert.Contains("\"a\"=String", Lines(output, "[colors] 4:").Single());
            Assert.Contains("#4=Number", Lines(output, "[colors] 18:").Single());
        }

        [Fact]
        public void Colours_AsmFile_FromTheHasmLanguageService()
        {
            string output = Colours("blink.asm", "; blink\n    ORG 0000H\nstart:\n    MOVLW 0x10    ; load\n    GOTO start\n    END\n");

            Assert.True(output.Contains("(HASM Language)"), output);
            Assert.Contains("[colors] 1: ; blink=Comment", output);
            // In this service MOVLW is classed as an Identifier, not a Keyword, and a ';' starts a
            // comment running to the end of the line.
            Assert.Contains("[colors] 4: MOVLW=Identifier 0x10=Number ; load=Comment", output);
        }

        /// <summary>
        /// Edit.CommentSelection then UncommentSelection on two selected lines of a .S (010, '#'),
        /// an .asm (015, ';') and a .c file (013, '//'), through each language service's view filter.
        /// </summary>
        [Fact]
        public void CommentAndUncomment_SAsmAndCFiles_ThroughTheirViewFilters()
        {
            // The three files share a folder with no project, so each language service is found by
            // the file's extension.
            string dir = ide.Folder("comment", "mcu_startup.S", StartupS, "blink.asm", "; blink\n    ORG 0000H\n    GOTO start\n    END\n", "main.c", MainC);
            var commands = new System.Collections.Generic.List<string>();
            // Each entry gives a file and the first and last selected lines, comment then
            // uncomment, so every pair should be restored to its original text.
            foreach (string c in new[] { "mcu_startup.S 11 12", "blink.asm 2 3", "main.c 6 7" })
            {
                commands.Add("comment " + Path.Combine(dir, c));
                commands.Add("uncomment " + Path.Combine(dir, c));
            }

            // All six commands run in one session, so the expected lines follow the command order.
            string[] text = Lines(ide.Run(commands.ToArray()), "[text] ");

            // Each service puts its marker after the indentation: '#' for .S, ';' for .asm and
            // '//' for .c. Uncommenting removes only that marker.
            Assert.Equal(new[]
            {
                "[text] 11:     #ldr r0, =_sdata", "[text] 12:     #ldr r1, =_edata",
                "[text] 11:     ldr r0, =_sdata", "[text] 12:     ldr r1, =_edata",
                "[text] 2:     ;ORG 0000H", "[text] 3:     ;GOTO start",
                "[text] 2:     ORG 0000H", "[text] 3:     GOTO start",
                "[text] 6:     //for (;;) { counter = add(counter, 1); }", "[text] 7:     //return 0;",
                "[text] 6:     for (;;) { counter = add(counter, 1); }", "[text] 7:     return 0;",
            }, text);
        }
    }
}
