/*
 * Provides Visual Studio editor support for .asm assembly files: token colouring, a keyword
 * completion list, and the source objects that editors use. HASMLanguageService gives every editor
 * one HasmScanner. The scanner splits each line into comment, keyword, identifier, number and
 * string tokens by checking words against the shared Configuration.Keywords list.
 * Configuration.InitialKeywords builds that list from INI files under the ToolsBin directory and
 * the package WorkDirectory. Values set through SetToolsBin and SetProcessor only take effect when
 * InitialKeywords next runs, and Initialize runs it once. ParseSource serves HasmDeclarations,
 * which read the same list, when a member list is requested and DisplayKeywords is on.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using TextSpan = Microsoft.VisualStudio.TextManager.Interop.TextSpan;
using System.Collections.Generic;

namespace IXBEREX.HASMManager
{
    /// <summary>
    /// Language service registered under this GUID. Besides the editor overrides, it keeps static,
    /// process-wide tool settings (the ToolsBin path and the processor table) that
    /// Configuration.InitialKeywords reads.
    /// </summary>
    [Guid("bb62511c-ee4a-436c-9d35-450950922fc8")]
    public class HASMLanguageService : Microsoft.VisualStudio.Package.LanguageService
    {
        ///<summary>
        ///Indicating if  processor.ini has been changed,and where it changed too
        ///currect property is directory of processor.ini
        /// <remarks>
        /// ProcessorFile[DirertoryPath(string)] = FileName(string)
        /// </remarks>
        /// </summary>
        static private Dictionary<string,string> processor = new Dictionary<string,string>();
        /// <summary>
        /// Raised by SetProcessor after every change and cleared only at the end of an
        /// InitialKeywords run that throws nothing. It therefore stays true while the keyword list
        /// has not been rebuilt for the current table.
        /// </summary>
        static public bool  processor_modified = false;

        /// <summary>
        /// Tools directory used as a plain string prefix: InitialKeywords appends "\processor.ini"
        /// and the instruction-set file name to it without adding a separator, so a trailing
        /// backslash here would double it.
        /// </summary>
        static private string toolsbin = "";
        /// <summary>
        /// Raised by SetToolsBin on every assignment, even when the path is unchanged.
        /// </summary>
        static public bool toolsbin_modifiled = false;
        
        public override string GetFormatFilterList()
        {
            // Open-dialog filter given as a description and a pattern separated by a newline
            // character.
            return "HASM File (*.asm)\n*.asm";
        }

        /// <summary>
        /// Stores the path without checking that it exists. The new directory is used only when
        /// InitialKeywords next runs.
        /// </summary>
        static public void SetToolsBin( string path )
        {
            toolsbin = path;
            toolsbin_modifiled = true;
        }

        static public string ToolsBin()
        {
            return toolsbin;
        }
       
        /// <summary>
        /// Adds or overwrites the entry while holding a Monitor lock on the dictionary. The
        /// lockTaken flag makes the finally block release the lock only if Enter actually acquired
        /// it. The modified flag is raised after the lock is released.
        /// </summary>
        static public void SetProcessor( string filename , string value)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(processor, ref lockTaken);
                if ( processor.ContainsKey( filename ))
                {
                    processor[filename] = value;
                }
                else
                {
                    processor.Add(filename , value);
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(processor);
            }

            processor_modified = true;
        }

        /// <summary>
        /// Returns the value stored under the key, or null when no SetProcessor call used that key.
        /// </summary>
        static public string Processor(string path)
        {
            if (processor.ContainsKey(path))
            {
                return processor[path];
            }

            return ( null );
        }

        /// <summary>
        /// Creates the preferences object on the first request, keyed by this service's GUID and
        /// Name, and returns that same instance afterwards.
        /// </summary>
        public override LanguagePreferences GetLanguagePreferences()
        {
            if (m_preferences == null)
            {
                m_preferences = new LanguagePreferences(this.Site, typeof(HASMLanguageService).GUID, this.Name);
                m_preferences.Init();
            }

            return m_preferences;
        }

        /// <summary>
        /// All buffers share one scanner, created on the first request. Its constructor keeps
        /// nothing from the buffer, and each line's text reaches it through SetSource, so one
        /// instance can serve every buffer.
        /// </summary>
        public override IScanner GetScanner(IVsTextLines buffer)
        {
            if (m_scanner == null)
                m_scanner = new HasmScanner(buffer);

            return m_scanner;
        }

        public override string Name
        {
            get { return "HASM Language"; }
        }

        /// <summary>
        /// Builds an authoring scope that offers keywords only when a member list is requested and
        /// the token at the caret is neither a comment nor a string. In every other case the
        /// scope's declarations stay null. When Configuration.DisplayKeywords is false, the scope
        /// gets an EmptyDeclarations object for any request, so the keyword list is never offered.
        /// </summary>
        public override AuthoringScope ParseSource(ParseRequest req)
        {
            HRAuthoringScope scope = new HRAuthoringScope();
            if (!Configuration.DisplayKeywords)
            {
                scope.SetDeclarations(new EmptyDeclarations());
                return scope;
            }

            if (req.Reason == ParseReason.DisplayMemberList  && req.TokenInfo.Type != TokenType.Comment && req.TokenInfo.Type != TokenType.String )
            {
                scope.SetDeclarations(new HasmDeclarations());
            }

            return scope;
        }

        /// <summary>
        /// Stores the newly created view filter in a single field, so with several views open only
        /// the most recent is kept. SetService hands it the service's site.
        /// </summary>
        public override ViewFilter CreateViewFilter(CodeWindowManager mgr, IVsTextView newView)
        {
            filter = new HasmViewFilter(mgr, newView);
            filter.SetService(base.Site);
            return filter;
        }

        private HasmViewFilter filter;

        /// <summary>
        /// Wraps the buffer in an HASMSource that uses the colorizer the base class provides for
        /// this buffer.
        /// </summary>
        public override Source CreateSource(IVsTextLines buffer)
        {
            int size;
            buffer.GetSize(out size);
            return new HASMSource(this, (IVsTextLines)buffer, (Colorizer)this.GetColorizer(buffer));
        }

        /// <summary>
        /// Called from the package's FDoIdle. Before the base idle work runs, the active view's
        /// source has its LastParseTime reset to 0 once the value reaches 524287, which keeps it
        /// below that bound. A null source is skipped.
        /// </summary>
        public override void OnIdle(bool periodic)
        {
            Microsoft.VisualStudio.Package.Source s = this.GetSource(LastActiveTextView);
            if (s != null && s.LastParseTime >= 524287)
                s.LastParseTime = 0;

            base.OnIdle(periodic);
        }

        /// <summary>
        /// Runs base initialisation first, then rebuilds the keyword list. When the processor table
        /// is empty, "" is passed as the section name.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            /* 
             * Foreach processor ,They have same InstructionSet 
             * So to initial keywords with first ,just fine.
             */
            Configuration.InitialKeywords(processor.Values.FirstOrDefault() ?? "");
        }

        private LanguagePreferences m_preferences;
        private HasmScanner m_scanner;

        /// <summary>
        /// Scope returned by ParseSource. It only answers declaration requests, with whatever
        /// SetDeclarations stored (possibly null). Quick-info, method-tip and go-to requests return
        /// null with an empty span.
        /// </summary>
        internal class HRAuthoringScope : AuthoringScope
        {
            private Declarations declarations;

            public void SetDeclarations(Declarations decs)
            {
                declarations = decs;
            }

            public override string GetDataTipText(int line, int col, out TextSpan span)
            {
                span = new TextSpan();
                return null;
            }

            public override Declarations GetDeclarations(IVsTextView view, int line, int col, TokenInfo info, ParseReason reason)
            {
                return declarations;
            }

            public override Methods GetMethods(int line, int col, string name)
            {
                return null;
            }

            public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span)
            {
                span = new TextSpan();
                return null;
            }
        }
    }

    /// <summary>
    /// Static, process-wide settings shared by the scanner, the declarations list and the language
    /// service: colour slots, the keyword list, and values read from INI files.
    /// </summary>
    public class Configuration
    {
        #region Initialized


        /// <summary>
        /// Custom colour items in registration order. A token colour value is the item's 1-based
        /// position in this list, as produced by Colorize.
        /// </summary>
        private static List<ColorableItem> colorableItems = new List<ColorableItem>();
        /// <summary>
        /// Keyword list that InitialKeywords clears, refills and finally sorts. The scanner tests
        /// upper-cased words against it with Contains, and HasmDeclarations indexes into it
        /// directly.
        /// </summary>
        private static List<String> keywords = new List<string>();

        public static List<ColorableItem> ColorableItems
        {
            get { return colorableItems; }
        }

        public static List<string> Keywords
        {
            get { return keywords; }
        }
      

        #endregion

        #region Color Configuration

        /// <summary>
        /// Holds the TokenColor slot numbers returned by Colorize. Each field keeps its default
        /// value until SetColorizerItems runs.
        /// </summary>
        public static class Color
        {
            public static TokenColor colorKeywords;
            public static TokenColor colorComment;
            public static TokenColor colorIdentifier;
            public static TokenColor colorString;
            public static TokenColor colorNumber;
            public static TokenColor colorPreprocess;
            public static TokenColor colorOperate;
            public static TokenColor colorBraces;

            #region Properties for keywords color
            public static TokenColor StringColor
            {
                get { return colorString; }
            }

            public static TokenColor PreprocessColor
            {
                get { return colorPreprocess; }
            }

            public static TokenColor OperateColor
            {
                get { return colorOperate; }
            }

            public static TokenColor NumberColor
            {
                get { return colorNumber; }
            }

            public static TokenColor IdentifierColor
            {
                get { return colorIdentifier; }
            }

            public static TokenColor KeywordsColor
            {
                get { return colorKeywords; }
            }

            public static TokenColor CommentColor
            {
                get { return colorComment; }
            }

            public static TokenColor BracesColor
            {
                get { return colorBraces; }
            }

            #endregion
        }

        #endregion

        #region Public Configuration
        public const string sourceExtension = ".asm";
        public const string sourceSExtersion = ".S";
        public const string sourcesExtersion = ".s";
        public const string Name = "HASM Language";
        /// <summary>
        /// Directory of the package assembly, set in the package's Initialize. InitialKeywords
        /// looks for LanguageConfig.ini here.
        /// </summary>
        public static string WorkDirectory = "";
        /// <summary>
        /// Read from the DisplayKeywords key of the HASM section in LanguageConfig.ini. While it is
        /// false, ParseSource never offers keywords.
        /// </summary>
        public static bool DisplayKeywords = false;
        #endregion

        #region Private Methods
        /// <summary>
        /// Windows INI reader. It copies the value of key in section of filePath into retVal,
        /// truncated to fit size characters, or copies def (always "" here) when the file, section
        /// or key is missing.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key,
        string def, StringBuilder retVal, int size, string filePath);


        /// <summary>
        /// Appends the item and returns the list's new count as its TokenColor. The first item
        /// registered therefore gets 1, the second gets 2, and so on.
        /// </summary>
        private static TokenColor Colorize(string colortype, ColorableItem colorableItem)
        {
            colorableItems.Add(colorableItem);
            return (TokenColor)colorableItems.Count; // index is 1-based
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Clears the list and re-registers nine items in a fixed order: Text is slot 1, Keyword 2,
        /// Comment 3, Identifier 4, String 5, Number 6, Preprocess 7, Operate 8 and Braces 9. This
        /// order defines which colour each slot number means, and repeated calls produce the same
        /// numbers.
        /// </summary>
        public static void SetColorizerItems()
        {
            colorableItems.Clear();

            Colorize("Text", new ColorableItem("Text(EVMERIALanguage)", "Text(EVMERIALanguage)", COLORINDEX.CI_SYSPLAINTEXT_FG, COLORINDEX.CI_SYSPLAINTEXT_BK, System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_BOLD));
            Configuration.Color.colorKeywords = Colorize("Keyword", new ColorableItem("Keyword(EVMERIALanguage)", "Keyword(EVMERIALanguage)", COLORINDEX.CI_BLUE, COLORINDEX.CI_SYSPLAINTEXT_BK, System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_BOLD));
            Configuration.Color.colorComment = Colorize("Comment", new ColorableItem("Comment(EVMERIALanguage)", "Comment(EVMERIALanguage)", COLORINDEX.CI_DARKGREEN, COLORINDEX.CI_SYSPLAINTEXT_BK, System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_BOLD));
            Configuration.Color.colorIdentifier = Colorize("Identifier", new ColorableItem("IDentifier(EVMERIALanguage)", "IDentifier(EVMERIALanguage)", COLORINDEX.CI_SYSPLAINTEXT_FG, COLORINDEX.CI_SYSPLAINTEXT_BK, System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_DEFAULT));
            Configuration.Color.colorString = Colorize("String", new ColorableItem("String(EVMERIALanguage)", "String(EVMERIALanguage)", COLORINDEX.CI_DARKGRAY, COLORINDEX.CI_SYSPLAINTEXT_BK, System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_DEFAULT));
            Configuration.Color.colorNumber = Colorize("Number", new ColorableItem("Number(EVMERIALanguage)", "Number(EVMERIALanguage)", COLORINDEX.CI_MAROON, COLORINDEX.CI_SYSPLAINTEXT_BK, System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_DEFAULT));
            Configuration.Color.colorPreprocess = Colorize("Preprocess", new ColorableItem("Preprocess(EVMERIALanguage)", "Preprocess(EVMERIALanguage)", COLORINDEX.CI_PURPLE, COLORINDEX.CI_SYSPLAINTEXT_BK, System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_BOLD));
            Configuration.Color.colorOperate = Colorize("Operate", new ColorableItem("Operator(EVMERIALanguage)", "Operator(EVMERIALanguage)", COLORINDEX.CI_DARKGRAY, COLORINDEX.CI_SYSPLAINTEXT_BK, System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_DEFAULT));
            Configuration.Color.colorBraces = Colorize("Braces", new ColorableItem("Braces(EVMERIALanguage)", "Braces(EVMERIALanguage)", COLORINDEX.CI_BLACK, COLORINDEX.CI_SYSPLAINTEXT_BK, System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_DEFAULT));
        }

        /// <summary>
        /// Rebuilds the keyword list from the INI configuration for the given processor section.
        /// Any exception is written to the console and ends the method with the list as far as it
        /// got, leaving processor_modified set.
        /// </summary>
        public static void InitialKeywords( string processor )
        {
            try
            {
                string filename;

                // The LanguageConfig.ini lookup is optional: if the file or key is absent,
                // DisplayKeywords keeps its current value. Text that bool.Parse rejects throws
                // before the list is cleared, so the old keywords remain.
                filename = WorkDirectory + "\\LanguageConfig.ini";
                if (System.IO.File.Exists(filename))
                {
                    StringBuilder temp = new StringBuilder(255);
                    GetPrivateProfileString("HASM", "DisplayKeywords", "", temp, 255, filename);
                    if (temp.Length > 0)
                        DisplayKeywords = bool.Parse(temp.ToString());
                }

                // The list is cleared here. If InstructionCount is then missing or not numeric,
                // int.Parse throws, and the list is left empty, without the fixed directives and
                // unsorted.
                keywords.Clear();
                string binPath = HASMLanguageService.ToolsBin() + "\\processor.ini";
                // Receives the InstructionSet file name from processor.ini, up to the 50-character
                // buffer. It stays empty when processor.ini is missing or the section has no such
                // key, which selects the default file below.
                StringBuilder insSetFile = new StringBuilder(50);
                if (System.IO.File.Exists(binPath))
                {
                    //Get Processor InstructionSet Filename
                    lock ( processor )
                    {
                        GetPrivateProfileString( processor, "InstructionSet", "", insSetFile, 50, binPath);
                    }
                }

                // Read Ins and define Keywords From instructionSet
                string insSetPath = "";
                if (insSetFile.Length > 0)
                {
                    // The name read from processor.ini is appended to the tools path exactly as
                    // stored, with no separator inserted.
                    insSetPath = HASMLanguageService.ToolsBin() + insSetFile.ToString();
                }
                else
                {
                    // Default instruction-set file, used when processor.ini supplies no name.
                    insSetPath = HASMLanguageService.ToolsBin() + "\\instSet_7p79.ins";
                }

                if (System.IO.File.Exists(insSetPath))
                {
                    StringBuilder temp = new StringBuilder(50);
                    // InstructionCount gives N, and mnemonics are then read from key Mn in
                    // sections named "1" to "N". For example, a count of 3 reads sections 1, 2 and
                    // 3.
                    GetPrivateProfileString("Set", "InstructionCount", "", temp, 50, insSetPath);
                    int count = int.Parse( temp.ToString());
                    for (int i = 1 ; i < count + 1 ; i ++)
                    {
                        temp = new StringBuilder(50);
                        GetPrivateProfileString(i.ToString(), "Mn", "", temp, 50, insSetPath );
                        // A mnemonic is skipped when its upper-cased form is already in the list;
                        // otherwise it is added with the casing read from the file.
                        if (!keywords.Contains(temp.ToString().ToUpper()))
                        {
                            keywords.Add(temp.ToString());
                        }
                    }
                }

                // I know , it's defeat .But why not remove it ?  
                // Cause many code regard them as keywords now 
                keywords.Add("#DEFINE");
                // These directives and reserved names are added after the mnemonics without a
                // duplicate check. The '#'-prefixed ones are matched by the scanner's '#' branch
                // and the rest by its identifier branch.
                keywords.Add("#INCLUDE");
                keywords.Add("#UNDEFINE");
                keywords.Add("_HCFG");
                keywords.Add("_IDCODE");
                keywords.Add("_RAD");
                keywords.Add("_RAMSIZE");
                keywords.Add("_ROMSIZE");
                keywords.Add("CODE");
                keywords.Add("CODE_ZIP");
                keywords.Add("CONST");
                keywords.Add("COVER_RAM");
                keywords.Add("CSEG");
                keywords.Add("CTABLE");
                keywords.Add("CTABLE");
                keywords.Add("DB");
                keywords.Add("DBT");
                keywords.Add("DE");
                keywords.Add("DS");
                keywords.Add("DW");
                keywords.Add("ELSE");
                keywords.Add("END");
                keywords.Add("ENDC");
                keywords.Add("ENDIF");
                keywords.Add("ENDM");
                keywords.Add("ENDW");
                keywords.Add("EQU");
                keywords.Add("ERR");
                keywords.Add("ERRLEVEL");
                keywords.Add("EXITM");
                keywords.Add("EXPAND");
                keywords.Add("EXTERN");
                keywords.Add("HCFG");
                keywords.Add("IDATA");
                keywords.Add("IF");
                keywords.Add("IFDEF");
                keywords.Add("IFNDEF");
                keywords.Add("IVRAM");
                keywords.Add("IVROM");
                keywords.Add("LIST");
                keywords.Add("LOAD");
                keywords.Add("LOCAL");
                keywords.Add("MACRO");
                keywords.Add("MCU");
                keywords.Add("MSG");
                keywords.Add("NEXPAND");
                keywords.Add("NLIST");
                keywords.Add("KEEP");
                keywords.Add("RSEG");
                keywords.Add("ORG");
                keywords.Add("SECISEL");
                keywords.Add("SECSEL");
                keywords.Add("SEGMENT");
                keywords.Add("SEGMENTLW");
                keywords.Add("SEGMENTSEL");
                keywords.Add("SUBTTL");
                keywords.Add("TITLE");
                keywords.Add("SET");
                keywords.Add("PUBLIC");
                keywords.Add("UNINTIAL");
                keywords.Add("VAR");
                keywords.Add("WHILE");
                keywords.Add("EEPROM");
                // Sorting with the default string comparer puts the completion list in
                // alphabetical order.
                keywords.Sort();

                //Mark as initialized
                HASMLanguageService.processor_modified = false;
            }
            catch (System.Exception e)
            {
                // Exceptions are only printed to the console, so callers get no signal that the
                // rebuild failed.
                System.Console.Write(e.StackTrace);
            }

        }

        #endregion

    }

    /// <summary>
    /// Line scanner used by the editor colorizer. SetSource hands it one line and a start offset,
    /// and each ScanTokenAndProvideInfoAboutIt call then reports the next token until the line is
    /// used up.
    /// </summary>
    internal class HasmScanner : IScanner
    {
        private string m_source;
        /// <summary>
        /// Index of the next character to scan, advanced past each reported token.
        /// </summary>
        private int m_offset;

        public HasmScanner(IVsTextLines buffer)
        {
            // Do nothing.
        }

        /// <summary>
        /// Skips whitespace, classifies the token at the new position, and moves the offset past
        /// it. Returns false when the offset is already past the text, when only whitespace
        /// remains, or on any exception, such as the one raised while m_source is still null. The
        /// state value is always set to InText, so no token carries over to the next line.
        /// </summary>
        public bool ScanTokenAndProvideInfoAboutIt(TokenInfo tokenInfo, ref int state)
        {
            try
            {
                if (tokenInfo != null && m_offset < m_source.Length)
                {
                    while (m_offset < m_source.Length && Char.IsWhiteSpace(m_source[m_offset]))
                    {
                        m_offset++;
                    }

                    state = (int)ParseState.InText;

                    if (GetNextToken(m_offset, tokenInfo) == true)
                    {
                        // EndIndex is inclusive, hence the +1. After a comment token EndIndex
                        // equals the text length, so the offset lands beyond the end and the next
                        // call returns false.
                        m_offset = tokenInfo.EndIndex + 1;
                        return true;
                    }
                    return false;
                }
            }
            catch (System.Exception e)
            {
                System.Console.Write(e.Message);
                return false;
            }
            return false;
        }

        public void SetSource(string source, int offset)
        {
            m_source = source;
            m_offset = offset;
        }




        private enum ParseState
        {
            InText = 0, // Common text.
            InQuotes = 1, // String text.
            InComment = 2, // Comment text.
        }

        /// <summary>
        /// Classifies the token starting at startIndex by its first character and sets StartIndex,
        /// an inclusive EndIndex, Type and Color. Returns false only when startIndex is past the
        /// text. A character that fits no rule becomes a one-character Unknown token.
        /// </summary>
        private bool GetNextToken(int startIndex, TokenInfo tokeninfo)
        {
            int i = startIndex;

            if (i < m_source.Length)
            {
                // A ';' starts a comment covering the rest of the line. EndIndex is set to the
                // text length, one beyond the last character.
                if (m_source[startIndex] == ';')
                {
                    tokeninfo.EndIndex = m_source.Length;
                    tokeninfo.Color = TokenColor.Comment;
                    tokeninfo.Type = TokenType.Comment;
                }
                else if (m_source[startIndex] == '#')
                {
                    // Takes '#' plus the letters and digits after it. For example, "#include x"
                    // yields "#include", which upper-cases to #INCLUDE and is found in the keyword
                    // list.
                    int endIndex = startIndex + 1;
                    while (endIndex < m_source.Length && Char.IsLetterOrDigit(m_source[endIndex]))
                    {
                        endIndex++;
                    }

                    if (Configuration.Keywords.Contains(m_source.Substring(startIndex, endIndex - startIndex).ToUpper()))
                    {
                        tokeninfo.Color = TokenColor.Keyword;
                        tokeninfo.Type = TokenType.Keyword;
                    }
                    else
                    {
                        tokeninfo.Color = TokenColor.Identifier;
                        tokeninfo.Type = TokenType.Identifier;
                    }
                    tokeninfo.EndIndex = endIndex - 1;                    
                }
                else if (Char.IsLetter(m_source[startIndex]) || m_source[startIndex] == '_')
                {
                    int endIndex = startIndex;
                    // Identifier characters also include '_', '?', '@' and '.', so "lbl.x" is one
                    // token. The whole word, upper-cased, decides between keyword and identifier.
                    while (endIndex < m_source.Length && (Char.IsLetterOrDigit(m_source[endIndex]) || m_source[endIndex] == '_' || m_source[endIndex] == '?' || m_source[endIndex] == '@' || m_source[endIndex] == '.'))
                    {
                        endIndex++;
                    }
                    tokeninfo.EndIndex = endIndex - 1;

                    if (Configuration.Keywords.Contains(m_source.Substring(startIndex, endIndex - startIndex).ToUpper()))
                    {
                        tokeninfo.Color = TokenColor.Keyword;
                        tokeninfo.Type = TokenType.Keyword;
                    }
                    else
                    {
                        tokeninfo.Color = TokenColor.Identifier;
                        tokeninfo.Type = TokenType.Identifier;
                    }
                }
                else if (Char.IsDigit(m_source[startIndex]))
                {
                    int endIndex = startIndex;
                    bool xformat = false;
                    // A leading "0x" or "0X" also allows hex letters A–F in either case. For
                    // example, "0x1F," consumes 0x, 1 and F, stops at the comma and sets EndIndex
                    // to 3. Without the prefix only decimal digits are taken, so "12h" ends before
                    // the h.
                    if (endIndex < m_source.Length - 1 && m_source[endIndex] == '0' && (m_source[endIndex + 1] == 'x' || m_source[endIndex + 1] == 'X'))
                    {
                        endIndex = endIndex + 2;
                        xformat = true;
                    }
                    while (endIndex < m_source.Length && ( Char.IsDigit(m_source[endIndex]) || (xformat && availableHexNumber(m_source.Substring(endIndex,1)))))
                    {
                        endIndex++;
                    }

                    tokeninfo.Color = TokenColor.Number;
                    tokeninfo.Type = TokenType.Operator;
                    tokeninfo.EndIndex = endIndex - 1;

                }
                else if (m_source[startIndex] == '\"')
                {
                    // Scans for a closing double quote that availableQuote accepts, that is, one
                    // not preceded by an odd run of backslashes. An unterminated string gets
                    // EndIndex equal to the text length.
                    int endIndex = startIndex + 1;
                    while (endIndex < m_source.Length)
                    {
                        if (m_source[endIndex] == '\"')
                        {
                            if (availableQuote(m_source.Substring(startIndex, endIndex - startIndex + 1)))
                            {
                                break;
                            }
                        }
                        endIndex++;
                    }
                    tokeninfo.EndIndex = endIndex;
                    tokeninfo.Color = TokenColor.String;
                    tokeninfo.Type = TokenType.String;

                }
                else if (m_source[startIndex] == '\'')
                {
                    // Same rule as for double quotes, applied to single-quoted text.
                    int endIndex = startIndex + 1;
                    while (endIndex < m_source.Length)
                    {
                        if (m_source[endIndex] == '\'')
                        {
                            if (availableQuote(m_source.Substring(startIndex, endIndex - startIndex + 1)))
                            {
                                break;
                            }
                        }
                        endIndex++;
                    }
                    tokeninfo.EndIndex = endIndex;
                    tokeninfo.Color = TokenColor.String;
                    tokeninfo.Type = TokenType.String;
                }
                else
                {
                    tokeninfo.EndIndex = startIndex;
                    tokeninfo.Color = TokenColor.Text;
                    tokeninfo.Type = TokenType.Unknown;
                }
                tokeninfo.StartIndex = startIndex;
                return true;
            }

            return false;
        }
        /// <summary>
        /// Receives the text from the opening quote through the candidate closing quote and counts
        /// the backslashes just before that closing quote. For "a\" the count is 1 (odd), so the
        /// quote is escaped. For "a\\" the count is 2, so the quote closes the string. The backward
        /// walk stops at the opening quote at index 0.
        /// </summary>
        private bool availableQuote( string s)
        {
            int index = s.Length - 2;
            int counter = 0;
            while (s[index] == '\\')
            {
                index--;
                counter++;
            }
            if ((counter % 2) != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when the one-character string is A–F in either case. Decimal digits are handled by
        /// the caller's IsDigit test.
        /// </summary>
        private bool availableHexNumber(string c)
        {
            List<string> hexKeyword = new List<string>();
            hexKeyword.Add("A");
            hexKeyword.Add("B");
            hexKeyword.Add("C");
            hexKeyword.Add("D");
            hexKeyword.Add("E");
            hexKeyword.Add("F");

            string hexKeywordInput = c.ToUpper();

            if (hexKeyword.Contains(hexKeywordInput))
                return true;
            return false;
        }
    }

    /// <summary>
    /// Completion list read directly from Configuration.Keywords. Count, name, display text and
    /// description all come from the same entry, and every item uses glyph 62.
    /// </summary>
    internal class HasmDeclarations : Declarations
    {
        public HasmDeclarations()
        {

        }

        public override int GetCount()
        {
            return Configuration.Keywords.Count;
        }

        public override string GetDescription(int index)
        {
            return Configuration.Keywords[index];
        }

        public override String GetDisplayText(int index)
        {
            return Configuration.Keywords[index];
        }

        public override int GetGlyph(int index)
        {
            return 62;
        }

        public override String GetName(int index)
        {
            return Configuration.Keywords[index];
        }

        /// <summary>
        /// A commit with index -1 inserts an empty string instead of calling the base commit. An
        /// exception from the base commit also yields an empty string.
        /// </summary>
        public override string OnCommit(IVsTextView textView, string textSoFar, char commitCharacter, int index, ref TextSpan initialExtent)
        {
            try
            {
                if (index > -1)
                {
                    return base.OnCommit(textView, textSoFar, commitCharacter, index, ref initialExtent);
                }
                return "";
            }
            catch (Exception e)
            {
                return "";
            }
        }

        /// <summary>
        /// When the base lookup returns index -1, trailing characters are dropped one at a time and
        /// the lookup is retried, so typing ORGX falls back to ORG. If nothing matches before the
        /// text is empty, index stays -1. On an exception the lookup is repeated once with the full
        /// value.
        /// </summary>
        public override void GetBestMatch(String value, out int index, out bool uniqueMatch)
        {
            try
            {
                base.GetBestMatch(value, out index, out uniqueMatch);
                string tmpvalue = value;
                while (index == -1 && tmpvalue.Length > 0)
                {
                    tmpvalue = tmpvalue.Remove(tmpvalue.Length - 1);
                    base.GetBestMatch(tmpvalue, out index, out uniqueMatch);
                }
            }
            catch (Exception e)
            {
                base.GetBestMatch(value, out index, out uniqueMatch);
                
            }
        }
    }
}
