using System.IO;
using System.Linq;
using Xunit;
using static VSHost.Tests.Ide;

namespace VSHost.Tests
{
    /// <summary>
    /// The C language service's (013) jobs that take its background parse, each given to the start
    /// program (VSHost.exe) on main.c of an HR32Bit project (a struct in a header, two functions),
    /// after idle time for the parse; and 010's Cortex-M0 instructions in the project's .S file.
    /// </summary>
    [Collection("Ide")]
    public class ParserJobs
    {
        const string ShapeH =
            "#define MAX_SIDES 8\n" +
            "typedef struct shape {\n" +
            "    int sides;\n" +
            "    int width;\n" +
            "    struct shape *next;\n" +
            "} Shape;\n" +
            "int area(Shape *s, int scale);\n";

        const string MainC =
            "#include \"shape.h\"\n" +                     // 1
            "\n" +                                         // 2
            "int total = 0;\n" +                           // 3
            "\n" +                                         // 4
            "int area(Shape *s, int scale)\n" +            // 5
            "{\n" +                                        // 6
            "    return s->sides * s->width * scale;\n" +  // 7
            "}\n" +                                        // 8
            "\n" +                                         // 9
            "int main(void)\n" +                           // 10
            "{\n" +                                        // 11
            "    Shape sq;\n" +                            // 12
            "    Shape *p = &sq;\n" +                      // 13
            "    sq.sides = 4;\n" +                        // 14
            "    p->width = MAX_SIDES;\n" +                // 15
            "    total = area(p, 2);\n" +                  // 16
            "    return total;\n" +                        // 17
            "}\n";                                         // 18

        const string StartS = "    .syntax unified\n    .thumb\nReset_Handler:\n    movs r0, #1\n    ADDS r0, r0, #2\n    bne Reset_Handler\n";

        readonly Ide ide;
        public ParserJobs(Ide ide) { this.ide = ide; }

        /// <summary>
        /// Opens the project and its main.c, gives the background parse its time, then runs the commands
        /// ("main.c", "shape.h" and "mcu_startup.S" stand for the project's files).
        /// </summary>
        string Run(string name, string mainC, params string[] commands)
        {
            string dir = ide.Folder(name, "Demo.hrccproj", IdeJobs.Project.Replace("    <Compile Include=\"mcu_startup.S\">", "    <Compile Include=\"inc\\shape.h\"><Filter>Source Files</Filter></Compile>\n    <Compile Include=\"mcu_startup.S\">"),
                "main.c", mainC, "inc/shape.h", ShapeH, "mcu_startup.S", StartS);
            return ide.Run(new[] { "open " + Path.Combine(dir, "Demo.hrccproj"), "open " + Path.Combine(dir, "main.c"), "idle 4000" }
                .Concat(commands.Select(c => c.Replace("main.c", Path.Combine(dir, "main.c")).Replace("mcu_startup.S", Path.Combine(dir, "mcu_startup.S")))).ToArray());
        }

        string Folder(string name) { return Path.Combine(ide.Root, name); }

        [Fact]
        public void MemberSelect_AfterDotAndArrow_ListsTheStructsMembers()
        {
            string output = Run("members", MainC, "complete main.c 14 8", "complete main.c 15 8");

            Assert.Equal(new[] { "[complete] 3: next sides width", "[complete] 3: next sides width" }, Lines(output, "[complete] "));
        }

        /// <summary>
        /// Typing a name, once the background parse has run with the caret there: the list holds the
        /// keywords, the file's globals, macros and functions, and the locals of the function the caret is in.
        /// </summary>
        [Fact]
        public void MemberList_WhileTypingAName_HoldsGlobalsFunctionsAndTheFunctionsLocals()
        {
            string output = Run("names", MainC, "complete main.c 17 12", "idle 3000", "complete main.c 17 12");

            string list = Lines(output, "[complete] ").Last() + " ";
            foreach (string name in new[] { " total ", " area ", " main ", " MAX_SIDES ", " sq ", " p ", " while " })
                Assert.Contains(name, list);
            Assert.DoesNotContain(" scale ", list);   // a parameter of area, not of main
        }

        [Fact]
        public void MethodTip_TypingAnOpeningParenthesisAfterAFunctionsName_ThenAfterAStructVariable()
        {
            string output = Run("methodtip", MainC.Replace("area(p, 2);", "area"), "methodtip main.c 16 17", "methodtip main.c 14 7");

            Assert.Equal(new[] { "[methodtip] 1/1: int area(Shape *,int) | parameter: Shape *", "[methodtip] none" }, Lines(output, "[methodtip] "));
        }

        [Fact]
        public void QuickInfo_GivesAVariablesTypeAndAMacrosDefinition()
        {
            string output = Run("quickinfo", MainC, "quickinfo main.c 17 12", "quickinfo main.c 15 17");

            Assert.Equal(new[] { "[quickinfo] int", "[quickinfo] #define MAX_SIDES 8" }, Lines(output, "[quickinfo] "));
        }

        /// <summary>Go To Definition on a macro opens the header and selects the macro's name there.</summary>
        [Fact]
        public void GoToDefinition_OpensTheHeaderAtTheMacro()
        {
            string output = Run("gotodef", MainC, "gotodef main.c 15 17");

            Assert.Contains("[active] " + Path.Combine(Folder("gotodef"), "inc", "shape.h"), output);
            Assert.Contains("[selection] 1:9-1:18", output);
        }

        [Fact]
        public void CodeDefinitionWindow_ShowsTheDefinitionOfTheFunctionClicked()
        {
            string output = Run("codedef", MainC, "codedef main.c 16 14");

            Assert.Equal("[codedef] area: " + Path.Combine(Folder("codedef"), "main.c") + ":5:5", Lines(output, "[codedef] ").Single());
        }

        [Fact]
        public void FindAllReferences_ListsEveryUseInTheResultWindow()
        {
            string output = Run("findrefs", MainC, "findrefs main.c 16 6", "show FindSymbolWindow");

            Assert.Equal(new[] { "[show]   (3, 5) : int total = 0;", "[show]   (16, 5) :     total = area(p, 2);", "[show]   (17, 12) :     return total;" },
                Lines(output, "[show]   "));
        }

        /// <summary>A click in a function: the dropdown bar lists the file's functions and selects that one.</summary>
        [Fact]
        public void Dropdowns_ListTheFunctionsAndSelectTheOneClickedIn()
        {
            string output = Run("dropdowns", MainC, "dropdowns main.c 7 5", "dropdowns main.c 12 5");

            Assert.Equal(new[] { "[dropdown] 0: Global*", "[dropdown] 1: area (Shape *, int)* | main ()", "[dropdown] 0: Global*", "[dropdown] 1: area (Shape *, int) | main ()*" },
                Lines(output, "[dropdown] "));
        }

        /// <summary>010 on the project's .S file: Cortex-M0 instructions (either case) are coloured as keywords and offered when typing.</summary>
        [Fact]
        public void ArmInstructions_ColourAsKeywordsAndComplete()
        {
            string output = Run("arm", MainC, "colors mcu_startup.S", "complete mcu_startup.S 4 6");

            Assert.Contains("[colors] 4: movs=Keyword r0=Text ,=Text #1=Number", output);
            Assert.Contains("[colors] 5: ADDS=Keyword", output);
            Assert.Contains("[colors] 6: bne=Keyword", output);
            string list = Lines(output, "[complete] ").Single() + " ";
            foreach (string m in new[] { " MOVS ", " movs ", " ADDS ", " BL ", " BNE ", " .thumb " })
                Assert.Contains(m, list);
        }
    }
}
