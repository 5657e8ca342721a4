/*
 * Drives the C language service against a two-file project written to a temporary folder, and
 * checks one editor feature per test. The features are token colouring, member lists, outlining,
 * brace matching, member select, method tips, quick info, symbol references, header lookup,
 * breakpoint checks, comment toggling, Enter indentation, LanguageConfig.ini settings and command
 * status. Start creates the host and files. OpenAndParse loads the native parser state and runs
 * the managed passes, after which Request turns a caret position and ParseReason into a
 * ParseRequest for ParseSource. Editor positions count lines from zero as in MainC, while
 * references and included-file queries count from one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IXBEREX.EvnoDex;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using VSHost;
using Xunit;

namespace EvnoDex.Tests
{
    /// <summary>
    /// The C language service's jobs on a small project (main.c including inc/point.h), through the
    /// language service, its parser and the native parser stand-in (stubs/CParser), in the test's
    /// Visual Studio stand-in. Each test body runs in its own child process (InChild).
    /// </summary>
    public class LanguageServiceJobs
    {
        /// <summary>
        /// The trailing numbers are the zero-based line indexes that the tests use for carets and
        /// spans. The text covers a two-line block comment, a function with a local, a struct
        /// pointer chain through next, and an #if on LIMIT from the header.
        /// </summary>
        const string MainC =
            "#include \"inc/point.h\"\n" +      // 0
            "\n" +                              // 1
            "int counter = 0;\n" +              // 2
            "\n" +                              // 3
            "/* adds two numbers\n" +           // 4
            "   and counts the call */\n" +     // 5
            "int add(int a, int b)\n" +         // 6
            "{\n" +                             // 7
            "    int sum = a + b;\n" +          // 8
            "    counter++;\n" +                // 9
            "    return sum;\n" +               // 10
            "}\n" +                             // 11
            "\n" +                              // 12
            "int main(void)\n" +                // 13
            "{\n" +                             // 14
            "    Point p;\n" +                  // 15
            "    Point *q = &p;\n" +            // 16
            "    p.x = add(1, 2);\n" +          // 17
            "    q->next->y = LIMIT;\n" +       // 18
            "#if LIMIT > 5\n" +                 // 19
            "    counter += p.x;\n" +           // 20
            "#endif\n" +                        // 21
            "    return counter;\n" +           // 22
            "}\n";                              // 23

        /// <summary>
        /// LIMIT is 10, so in C the #if LIMIT &gt; 5 block of MainC is active. The struct points to
        /// its own type through next, so q-&gt;next-&gt; offers the same members as p.
        /// </summary>
        const string PointH =
            "#define LIMIT 10\n" +
            "typedef struct point {\n" +
            "    int x;\n" +
            "    int y;\n" +
            "    struct point *next;\n" +
            "} Point;\n" +
            "int add(int a, int b);\n";

        /// <summary>
        /// Stays null until Start runs, which is how OpenAndParse tells whether Start has already
        /// run in this child.
        /// </summary>
        Host host;
        EVMERIALanguageService ls;
        string dir, main, header;
        /// <summary>
        /// The open document; tests edit its Lines and caret directly before each request.
        /// </summary>
        Doc doc;

        /// <summary>The shell, the language service and the project's files (in the child only).</summary>
        void Start()
        {
            // Each call makes a uniquely named temp folder holding main.c and inc/point.h. Tests
            // that need more files call Start, write them, then call OpenAndParse, which skips
            // Start because host is already set.
            host = new Host();
            ls = host.Ls;
            dir = Path.Combine(Path.GetTempPath(), "evnodex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "inc"));
            main = Path.Combine(dir, "main.c");
            header = Path.Combine(dir, "inc", "point.h");
            File.WriteAllText(main, MainC);
            File.WriteAllText(header, PointH);
        }

        /// <summary>
        /// What 011 sets up for a 32-bit project, then one pass of the background parse on the open
        /// file, as EVMERIALanguageService.ParseTimer runs it (the timer itself stops at its WMI
        /// memory check, which Mono does not implement).
        /// </summary>
        void OpenAndParse(string file = null, ParserBase.ParserType type = ParserBase.ParserType.Parser32)
        {
            if (host == null) Start();
            file = file ?? main;
            // The parser type is chosen first. The project files, user path and current project
            // are then registered on the service before the document opens.
            EVMERIALanguageService.InitializeParser(type);
            EVMERIALanguageService.SetProjectFiles(dir, new List<string> { file, header });
            EVMERIALanguageService.SetUserPath(dir, new List<string> { Path.Combine(dir, "lib") });
            EVMERIALanguageService.SetCurrentProject(dir);
            doc = host.Open(file);
            // The service's file list and user path for dir go to the native parser as byte
            // buffers with their lengths. The file name and the text follow, with CRLF reduced to
            // LF.
            byte[] files = ParserBase.ConvertStringArrayToByteArray(ls.ProjectFiles()[dir]);
            ParserBase.SetProjectFilesFromBuf(files, files.Length);
            byte[] users = ParserBase.ConvertStringArrayToByteArray(ls.UserPath()[dir]);
            ParserBase.SetUserPathFromBuf(users, users.Length);
            ParserBase.SetFilename(file);
            ParserBase.SetText(doc.Source.GetText().Replace("\r\n", "\n"));
            // After the native ParseAll, the managed parser runs five passes in this order: the
            // file's methods, hidden scopes, global declarations, local declarations, then
            // PreParseAll.
            ParserBase.ParseAll();
            ls.Parser().ParseMethod(file);
            ls.Parser().ParseHiddenScope(doc.View, doc.Source);
            ls.Parser().ParseGlobalDeclarations(doc.View, doc.Source);
            ls.Parser().ParseLocalDeclarations(doc.View, doc.Source);
            ls.Parser().PreParseAll(ls, file);
        }

        AuthoringScope Request(ParseReason reason, int line, int col, AuthoringSink sink = null)
        {
            // The token at line and col goes into the request together with the whole text, path,
            // reason, view and optional sink. ParseSource returns the scope that tests query for
            // declarations, methods or tips. Outlining reports through the sink, and brace
            // matching through doc.Highlighted.
            TokenInfo info = doc.Source.GetTokenInfo(line, col);
            var req = new ParseRequest(line, col, info, doc.Source.GetText(), doc.Path, reason, doc.View, sink, true);
            return ls.ParseSource(req);
        }

        /// <summary>
        /// Keeps the hidden regions reported during a Check parse; the last base argument is the
        /// maximum error count.
        /// </summary>
        class Sink : AuthoringSink
        {
            public readonly List<TextSpan> Regions = new List<TextSpan>();
            public Sink(ParseReason reason, int line, int col) : base(reason, line, col, 100) { }
            public override void AddHiddenRegion(TextSpan span) { Regions.Add(span); }
        }

        /// <summary>
        /// Scans one line from offset 0 and returns its tokens. A new TokenInfo is made per token
        /// because the scanner fills in the object it is given. state is passed by ref so that a
        /// comment left open carries into the next call.
        /// </summary>
        static List<TokenInfo> Scan(IScanner scanner, string line, ref int state)
        {
            var tokens = new List<TokenInfo>();
            scanner.SetSource(line, 0);
            var t = new TokenInfo();
            while (scanner.ScanTokenAndProvideInfoAboutIt(t, ref state)) { tokens.Add(t); t = new TokenInfo(); }
            return tokens;
        }

        [Fact]
        public void ScannerColoursCommentsAcrossLinesDirectivesNumbersStringsKeywordsAndTriggers()
        {
            if (InChild.Ran(this)) return;
            Start();
            IXBEREX.EvnoDex.Configuration.InitialKeywords();
            IScanner scanner = ls.GetScanner(null);
            int state = 0;
            List<TokenInfo> inc = Scan(scanner, "#include <stdio.h> /* open", ref state);
            Assert.Equal(TokenType.Keyword, inc[0].Type);
            Assert.Equal(TokenType.String, inc[1].Type);
            Assert.Equal(TokenType.Comment, inc[2].Type);
            Assert.Equal(2, state);
            // In this line ( is at 12, 0x1F starts at 13, the comma is at 17, "s" at 19 and -> at
            // 23. These give ParameterStart, the number colour, ParameterNext, a string and
            // MemberSelect.
            List<TokenInfo> next = Scan(scanner, "end */ x = f(0x1F, \"s\")->m;", ref state);
            Assert.Equal(0, state);
            Assert.Equal(TokenType.Comment, next[0].Type);
            Assert.Equal(TokenColor.Number, next.First(t => t.StartIndex == 13).Color);
            Assert.Equal(TokenType.String, next.First(t => t.StartIndex == 19).Type);
            Assert.Equal(TokenTriggers.ParameterStart, next.First(t => t.StartIndex == 12).Trigger);
            Assert.Equal(TokenTriggers.ParameterNext, next.First(t => t.StartIndex == 17).Trigger);
            Assert.Equal(TokenTriggers.MemberSelect, next.First(t => t.StartIndex == 23).Trigger);
            // Index 1 of static int v; is int.
            Assert.Equal(TokenType.Keyword, Scan(scanner, "static int v;", ref state)[1].Type);
        }

        [Fact]
        public void MemberListHoldsKeywordsUserKeywordsGlobalsFunctionsAndTheBlocksLocals()
        {
            if (InChild.Ran(this)) return;
            // The keyword is given with spaces but listed as u8, so user keywords are trimmed.
            EVMERIALanguageService.SetUserKeywords(new List<string> { " u8 " });
            OpenAndParse();
            // Col 4 is the p of p.x inside main. Local declarations are parsed again for this
            // caret before the list is requested.
            doc.CaretLine = 17; doc.CaretCol = 4;
            ls.Parser().ParseLocalDeclarations(doc.View, doc.Source);
            Declarations list = Request(ParseReason.DisplayMemberList, 17, 4).GetDeclarations(doc.View, 17, 4, null, ParseReason.DisplayMemberList);
            // Maps each display text to its glyph number, so glyphs can be compared across
            // keywords, user keywords, variables and functions.
            var names = Enumerable.Range(0, list.GetCount()).ToDictionary(i => list.GetDisplayText(i), i => list.GetGlyph(i));
            Assert.Equal(62, names["while"]);
            Assert.Equal(62, names["u8"]);
            Assert.Equal(42, names["counter"]);
            Assert.Equal(72, names["add"]);
            Assert.Equal(42, names["p"]);
            Assert.False(names.ContainsKey("sum"));   // a local of add, not of main
        }

        [Fact]
        public void OutliningHidesCommentsBlocksAndConditionalSections()
        {
            if (InChild.Ran(this)) return;
            OpenAndParse();
            // A Check request delivers hidden regions through the sink, not through the returned
            // scope.
            var sink = new Sink(ParseReason.Check, 0, 0);
            Request(ParseReason.Check, 0, 0, sink);
            Assert.Contains(sink.Regions, r => r.iStartLine == 4 && r.iEndLine == 5);     // the comment
            Assert.Contains(sink.Regions, r => r.iStartLine == 7 && r.iEndLine == 11);    // add's body
            Assert.Contains(sink.Regions, r => r.iStartLine == 14 && r.iEndLine == 23);   // main's body
            // The #if region runs from 19 to 20; the #endif line at 21 lies outside it.
            Assert.Contains(sink.Regions, r => r.iStartLine == 19 && r.iEndLine == 20);   // #if .. #endif
        }

        [Fact]
        public void BraceMatchingHighlightsThePairAtTheCaret()
        {
            if (InChild.Ran(this)) return;
            OpenAndParse();
            Request(ParseReason.HighlightBraces, 11, 1);   // just after add's closing brace
            Assert.NotNull(doc.Highlighted);
            Assert.Equal(7, doc.Highlighted[0].iStartLine);
            Assert.Equal(11, doc.Highlighted[1].iStartLine);
        }

        [Fact]
        public void MemberSelectListsTheStructMembersOfTheExpressionForBothParsers()
        {
            if (InChild.Ran(this)) return;
            OpenAndParse();
            doc.Lines[18] = "    q->next->";
            AuthoringScope scope = Request(ParseReason.MemberSelect, 18, 13);
            Declarations members = scope.GetDeclarations(doc.View, 18, 13, null, ParseReason.MemberSelect);
            Assert.Equal(new[] { "next", "x", "y" }, Enumerable.Range(0, members.GetCount()).Select(members.GetDisplayText).ToArray());

            // The 8-bit parser gets the line up to the caret and the enclosing brace.
            EVMERIALanguageService.InitializeParser(ParserBase.ParserType.Parser);
            ParserBase.SetFilename(main);
            ParserBase.SetText(doc.Source.GetText());
            ParserBase.ParseAll();
            // "    p." ends at col 6. Description 0 belongs to next, the first member in name
            // order.
            doc.Lines[18] = "    p.";
            ls.Parser().ParseHiddenScope(doc.View, doc.Source);
            members = Request(ParseReason.MemberSelect, 18, 6).GetDeclarations(doc.View, 18, 6, null, ParseReason.MemberSelect);
            Assert.Equal(3, members.GetCount());
            Assert.Equal("struct point *", members.GetDescription(0));
        }

        [Fact]
        public void MethodTipShowsTheCalledFunctionsSignatureAndCurrentParameter()
        {
            if (InChild.Ran(this)) return;
            OpenAndParse();
            // Col 17 is the 2 in add(1, 2), the second argument, so parameter index 1 is b.
            var sink = new AuthoringSink(ParseReason.MethodTip, 17, 17, 10);
            AuthoringScope scope = Request(ParseReason.MethodTip, 17, 17, sink);   // after "add(1, "
            Microsoft.VisualStudio.Package.Methods tips = scope.GetMethods(17, 17, "add");
            Assert.Equal(1, tips.GetCount());
            // The name carries the return type before the function name.
            Assert.Equal("int add", tips.GetName(0));
            Assert.Equal(2, tips.GetParameterCount(0));
            tips.GetParameterInfo(0, 1, out string name, out string display, out string description);
            Assert.Equal("b", name);
            Assert.Equal("int", display);
        }

        [Fact]
        public void QuickInfoWorksInACppFileOfTheProject()
        {
            if (InChild.Ran(this)) return;
            Start();
            string cpp = Path.Combine(dir, "calc.cpp");
            File.WriteAllText(cpp, MainC);
            OpenAndParse(cpp);
            TextSpan span;
            Assert.Equal("int", Request(ParseReason.QuickInfo, 22, 12).GetDataTipText(22, 12, out span));
        }

        [Fact]
        public void MembersOfAStructAreFoundThroughEveryAccessAndTheirDeclaration()
        {
            if (InChild.Ran(this)) return;
            OpenAndParse();
            ls.Parser().ParseSymbol("x", main, doc.Source.GetText(), 17, 6, host, out List<symbol> refs);
            Assert.Equal(new[] { main + ":18", main + ":21", header + ":3" }.OrderBy(s => s), refs.Select(r => r.filename + ":" + r.line).OrderBy(s => s));
        }

        [Fact]
        public void OpenHeaderFindsTheIncludedFileOnTheIncludeLine()
        {
            if (InChild.Ran(this)) return;
            Start();
            // A second point.h under lib/inc, below the lib folder OpenAndParse sets as the user
            // path, gives the include a second match.
            Directory.CreateDirectory(Path.Combine(dir, "lib", "inc"));
            File.WriteAllText(Path.Combine(dir, "lib", "inc", "point.h"), PointH);
            OpenAndParse();
            int count = 0;
            Assert.Equal(0, ParserBase.GetIncludedFileCount(main, 1, 1, ref count));
            Assert.Equal(2, count);   // beside main.c, and on the project's user path
            var found = new ParserBase.PosInfo[count];
            ParserBase.GetIncludedFileList(main, 1, 1, found, count);
            Assert.Equal(header, EVMERIAParser.GetStr(found[0].FileSID));
            Assert.Equal(Path.Combine(dir, "lib", "inc", "point.h"), EVMERIAParser.GetStr(found[1].FileSID));
            Assert.Equal(0, ParserBase.GetIncludedFileCount(main, 3, 1, ref count));
            Assert.Equal(0, count);

            // Both given paths appear under the first root node, the existing header first, even
            // though other.h was never written.
            var window = new OpenHeaderWindow();
            window.Initialize(host, new List<string> { header, Path.Combine(dir, "other.h") });
            var tree = (TreeView)((Control)window.Window).Controls[0];
            Assert.Equal(2, tree.Nodes[0].Nodes.Count);
            Assert.Equal(header, tree.Nodes[0].Nodes[0].Text);
        }

        [Fact]
        public void BreakpointsAreRefusedOnBlankAndCommentLines()
        {
            if (InChild.Ran(this)) return;
            OpenAndParse();
            var span = new TextSpan[1];
            Assert.Equal(1, ls.ValidateBreakpointLocation(doc.Buffer, 1, 0, span));
            Assert.Equal(1, ls.ValidateBreakpointLocation(doc.Buffer, 5, 0, span));
            Assert.Equal(0, ls.ValidateBreakpointLocation(doc.Buffer, 9, 0, span));
            Assert.Equal(9, span[0].iStartLine);
            Assert.Equal(14, span[0].iEndIndex);
        }

        [Fact]
        public void CommentAndUncommentLeaveBlankLinesAlone()
        {
            if (InChild.Ran(this)) return;
            OpenAndParse();
            var span = new TextSpan { iStartLine = 8, iStartIndex = 0, iEndLine = 10, iEndIndex = 0 };
            doc.Lines[9] = "   ";
            doc.Source.CommentSpan(span);
            Assert.Equal("    //int sum = a + b;", doc.Lines[8]);
            Assert.Equal("   ", doc.Lines[9]);
            doc.Source.UncommentSpan(span);
            Assert.Equal("    int sum = a + b;", doc.Lines[8]);
        }

        [Fact]
        public void EnterAfterAnOpeningBraceIndentsOneStepUnlessCodeFormatIsOff()
        {
            if (InChild.Ran(this)) return;
            OpenAndParse();
            // The view filter is built over a CodeWindowManager with an IVsCodeWindow from Com.
            // HandlePostExec is then called as if the editor had just run RETURN.
            var filter = ls.CreateViewFilter(new CodeWindowManager(ls, new Com(typeof(IVsCodeWindow)).As<IVsCodeWindow>(), doc.Source), doc.View);
            Guid cmds = typeof(VSConstants.VSStd2KCmdID).GUID;
            doc.Lines.Insert(15, "");   // Enter at the end of main's "{" line
            doc.CaretLine = 15; doc.CaretCol = 0;
            filter.HandlePostExec(ref cmds, (uint)VSConstants.VSStd2KCmdID.RETURN, 0, IntPtr.Zero, IntPtr.Zero, true);
            // Four columns is one indent step.
            Assert.Equal(4, doc.CaretCol);

            EVMERIALanguageService.SetCodeFormat(false);   // 011's "auto format" setting
            doc.CaretCol = 0;
            filter.HandlePostExec(ref cmds, (uint)VSConstants.VSStd2KCmdID.RETURN, 0, IntPtr.Zero, IntPtr.Zero, true);
            Assert.Equal(0, doc.CaretCol);
        }

        [Fact]
        public void LanguageSettingsAreReadFromLanguageConfigIniBesideTheAssembly()
        {
            if (InChild.Ran(this)) return;
            string work = Path.Combine(Path.GetTempPath(), "evnodex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // LanguageConfig.ini from the current directory is copied with four settings flipped
            // into a fresh folder, and WorkDirectory then points there. ReadLanguageConfig returns
            // true for this copy.
            File.WriteAllText(Path.Combine(work, "LanguageConfig.ini"), File.ReadAllText("LanguageConfig.ini")
                .Replace("ConsoleWindow = false", "ConsoleWindow = true").Replace("QuickInfo = true", "QuickInfo = false")
                .Replace("DisplayGlobal = true", "DisplayGlobal = false").Replace("ParseFrequence = 2000", "ParseFrequence = 500"));
            IXBEREX.EvnoDex.Configuration.WorkDirectory = work;
            Assert.True(IXBEREX.EvnoDex.Configuration.ReadLanguageConfig());
            Assert.False(IXBEREX.EvnoDex.Configuration.QuickInfo);
            Assert.False(IXBEREX.EvnoDex.Configuration.DisplayGlobal);
            // DisplayLocal is not among the replaced settings and reads true.
            Assert.True(IXBEREX.EvnoDex.Configuration.DisplayLocal);
            Assert.Equal(500, IXBEREX.EvnoDex.Configuration.ParseFrequence);
        }

        [Fact]
        public void TheFourCommandsAreOfferedWhereTheyApply()
        {
            if (InChild.Ran(this)) return;
            OpenAndParse();
            var filter = (Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget)ls.CreateViewFilter(new CodeWindowManager(ls, new Com(typeof(IVsCodeWindow)).As<IVsCodeWindow>(), doc.Source), doc.View);
            Guid set = new Guid("482c9fe7-9332-46c5-a9c3-6425c25d78ad");   // guidEvnoDexCmdSet in the .vsct
            // Queries a single command and tests only the enabled bit of its flags.
            Func<uint, bool> enabled = id =>
            {
                var cmd = new[] { new Microsoft.VisualStudio.OLE.Interop.OLECMD { cmdID = id } };
                filter.QueryStatus(ref set, 1, cmd, IntPtr.Zero);
                return (cmd[0].cmdf & (uint)Microsoft.VisualStudio.OLE.Interop.OLECMDF.OLECMDF_ENABLED) != 0;
            };
            // Among the caret positions tried, 0x102 is enabled only on the #include line and
            // 0x101 only just after a {. A blank line disables both 0x100 and 0x102.
            doc.CaretLine = 0; doc.CaretCol = 3;             // #include line
            Assert.True(enabled(0x102));
            doc.CaretLine = 1; doc.CaretCol = 0;             // blank line
            Assert.False(enabled(0x100));
            Assert.False(enabled(0x102));
            doc.CaretLine = 9; doc.CaretCol = 6;             // in "counter"
            Assert.True(enabled(0x100));
            Assert.True(enabled(0x103));
            Assert.False(enabled(0x102));
            Assert.False(enabled(0x101));
            doc.CaretLine = 7; doc.CaretCol = 1;             // after add's "{"
            Assert.True(enabled(0x101));
        }
    }
}
