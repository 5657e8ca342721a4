using System.IO;
using System.Linq;
using Xunit;
using static VSHost.Tests.Ide;

namespace VSHost.Tests
{
    /// <summary>
    /// The C language service's (013) editor jobs that need no result of its background parse,
    /// each given to the start program (VSHost.exe) on a .c file of an HR32Bit project.
    /// </summary>
    [Collection("Ide")]
    public class EditorJobs
    {
        const string MainC =
            "#include \"app.h\"\n" +                // 1
            "/* the counter\n" +                    // 2
            "   that the loop adds to */\n" +       // 3
            "volatile int counter = APP_START;\n" + // 4
            "int main(void)\n" +                    // 5
            "{\n" +                                 // 6
            "    for (;;) { counter += 1; }\n" +    // 7
            "\n" +                                  // 8
            "    return 0;\n" +                     // 9
            "}\n";                                  // 10

        readonly Ide ide;
        public EditorJobs(Ide ide) { this.ide = ide; }

        /// <summary>Runs the commands on the project's main.c (given as "main.c") with the project open.</summary>
        string Run(string name, params string[] commands)
        {
            string dir = ide.Folder(name, "Demo.hrccproj", IdeJobs.Project, "main.c", MainC, "inc/app.h", "#define APP_START 5\n", "mcu_startup.S", IdeJobs.StartupS);
            return ide.Run(new[] { "open " + Path.Combine(dir, "Demo.hrccproj") }.Concat(commands.Select(c => c.Replace("main.c", Path.Combine(dir, "main.c")))).ToArray());
        }

        [Fact]
        public void Outlining_CollapsesTheCommentAndEachBraceBlock()
        {
            string output = Run("outline", "outline main.c");

            Assert.Equal(new[] { "[outline] 2:3-3:26", "[outline] 6:2-10:1", "[outline] 7:15-7:30" }, Lines(output, "[outline] ").OrderBy(l => l).ToArray());
        }

        /// <summary>A click beside a brace or parenthesis highlights its pair; one elsewhere highlights nothing.</summary>
        [Fact]
        public void BraceMatching_AClickBesideABraceHighlightsThePair()
        {
            string output = Run("braces", "braces main.c 10 2", "braces main.c 7 14", "braces main.c 7 9", "braces main.c 7 20");

            Assert.Equal(new[] { "[braces] 6:1 10:1", "[braces] 7:14 7:30", "[braces] 7:9 7:12", "[braces] none" }, Lines(output, "[braces] "));
        }

        /// <summary>Go To Matching Brace moves the caret to the other brace of the pair; away from a brace it is not offered.</summary>
        [Fact]
        public void GoToMatchingBrace_MovesTheCaretToTheOtherBrace()
        {
            string output = Run("gotobrace", "gotobrace main.c 10 2", "gotobrace main.c 6 1", "gotobrace main.c 9 5");

            Assert.Equal(new[] { "[caret] 6:1", "[caret] 10:2" }, Lines(output, "[caret] "));
            Assert.Equal("[gotobrace] disabled", Lines(output, "[gotobrace] ").Single());
        }

        [Fact]
        public void AutoIndent_EnterAfterAnOpeningBraceIndentsTheNewLine()
        {
            string output = Run("enter", "enter main.c 6 2", "enter main.c 10 14");

            Assert.Equal(new[] { "[text] 6: {", "[text] 7: ", "[text] 10:     return 0;", "[text] 11:     " }, Lines(output, "[text] "));
            // After the brace the caret goes one step in; after "return 0;" it keeps the line's indent (the first Enter moved it to line 10).
            Assert.Equal(new[] { "[caret] 7:5", "[caret] 11:5" }, Lines(output, "[caret] "));
        }

        [Fact]
        public void BreakpointValidation_RefusesBlankAndCommentLines()
        {
            string output = Run("validate", "validate main.c 8", "validate main.c 3", "validate main.c 9");

            Assert.Equal(new[] { "[validate] 8: refused", "[validate] 3: refused", "[validate] 9: accepted 9:1-9:14" }, Lines(output, "[validate] "));
        }

        /// <summary>Open Header File on the #include line opens the header from the project's include path; on another line it is not offered.</summary>
        [Fact]
        public void OpenHeader_OpensTheIncludedFileFromTheProjectsIncludePath()
        {
            string output = Run("openheader", "openheader main.c 4", "openheader main.c 1");

            Assert.Equal("[openheader] disabled", Lines(output, "[openheader] ").Single());
            Assert.True(output.Contains("[active] " + Path.Combine(ide.Root, "openheader", "inc", "app.h")), output);
        }

        /// <summary>A double-click in a decimal number selects the whole number, not the part before or after its dot.</summary>
        [Fact]
        public void DoubleClick_SelectsAWholeDecimalNumber()
        {
            string dir = ide.Folder("dblclick", "f.c", "float gain = 12.75;\n");

            string output = ide.Run("dblclick " + Path.Combine(dir, "f.c") + " 1 16");

            Assert.True(output.Contains("[selection] 1:14-1:19"), output);
        }
    }
}
