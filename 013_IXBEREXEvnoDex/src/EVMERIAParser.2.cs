/*
 * Builds editor data for C source and header files from two sources. The first is a character scan
 * that pairs braces, brackets and parentheses and finds comment and preprocessor-conditional
 * regions for outlining and highlighting. The second is a set of ParserBase queries for
 * declarations, members, functions, definitions and references. Results are kept in dictionaries
 * keyed by file path and read back through properties and lookup methods. ParseHiddenScope must
 * run for a file before the declaration parsers, because they look up the caret's enclosing block
 * in its brace pairs. Project pre-parsing feeds each file to ParserBase and then runs ParseMethod,
 * whose results Methods, ParseGlobalDeclarations and ParseVariable consult. ParserBase returns
 * strings as integer IDs, which GetStr resolves through a static cache shared by all instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Configuration;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;


namespace IXBEREX.EvnoDex
{
    public class EVMERIAParser
    {
        /*********************parse********************/
        private Dictionary<string , List<TextSpan[]>> hiddenScope;
        /// <summary>
        /// Per file, [opening, closing] span pairs for every matched {}, () and [] so the editor
        /// can highlight the partner of a bracket.
        /// </summary>
        private Dictionary<String, List<TextSpan[]>> highlightBraces;
        /// <summary>
        /// Per file, only the matched {} pairs, in the order their closing braces were met, so an
        /// inner block always precedes the blocks that enclose it.
        /// </summary>
        private Dictionary<string, List<TextSpan[]>> braces;
        /// <summary>
        /// Per file, one span from opening to closing brace for each outermost {} block, recorded
        /// when the brace stack empties.
        /// </summary>
        private Dictionary<String, List<TextSpan>> topBraces;
        private Dictionary<String, List<TextSpan>> comments;
        private Dictionary<String, List<HDeclaration>> globalDeclarations;
        private Dictionary<String, List<HDeclaration>> localDeclarations;
        /// <summary>
        /// Outer key is the path that was passed to ParseMethod; the inner key is the file in which
        /// each function starts, so a header's functions appear under the header path inside a .c
        /// file's entry.
        /// </summary>
        public Dictionary<String, Dictionary<string, List<Method>>> methods;

        /// <summary>
        /// Names collected by the last successful global or local declaration query; this list is
        /// not kept per file and is replaced on every such query.
        /// </summary>
        private List<String> variables;

        /// <summary>
        /// Result of the last ParseGoTo call; read through GetGotoFile, GotoFind and GetGotoSpan
        /// after calling it.
        /// </summary>
        private string gotoFile;
        private TextSpan gotoSpan;
        private bool gotoFind;

        public string GetGotoFile()
        {
            return gotoFile;
        }
        public bool GotoFind()
        {
            return gotoFind;
        }
        public TextSpan GetGotoSpan()
        {
            return gotoSpan;
        }

        public EVMERIAParser()
        {
            this.hiddenScope = new Dictionary<string, List<TextSpan[]>>();
            this.highlightBraces = new Dictionary<string, List<TextSpan[]>>();
            this.braces = new Dictionary<string, List<TextSpan[]>>();

            this.variables = new List<string>();
            this.comments = new Dictionary<string, List<TextSpan>>();
            this.topBraces = new Dictionary<string, List<TextSpan>>();
            this.localDeclarations = new Dictionary<string, List<HDeclaration>>();
            this.globalDeclarations = new Dictionary<string, List<HDeclaration>>();
            this.methods = new Dictionary<string, Dictionary<string, List<Method>>>();
        }
        /// <summary>
        /// Besides the per-file tables, this also empties the static string cache, which affects
        /// every instance of the parser.
        /// </summary>
        public void ClearAll()
        {
            this.hiddenScope.Clear();
            this.highlightBraces.Clear();
            this.braces.Clear();
            this.variables.Clear();
            this.comments.Clear();
            this.topBraces.Clear();
            this.localDeclarations.Clear();
            this.globalDeclarations.Clear();
            this.methods.Clear();
            CleanStrs();
        }

        public Dictionary<string, List<TextSpan[]>> HiddenScope
        {
            get { return hiddenScope; }
        }
        public Dictionary<string, List<TextSpan[]>> HighlightBraces
        {
            get { return highlightBraces; }
        }
        public Dictionary<String, List<TextSpan[]>> Braces
        {
            get { return this.braces; }
        }
        public Dictionary<string, List<TextSpan>> Comments
        {
            get { return this.comments; }
        }
        public List<String> Variables
        {
            get { return this.variables; }
        }
        public Dictionary<string, List<TextSpan>> TopBraces
        {
            get { return this.topBraces; }
        }

        /// <summary>
        /// Returns null rather than an empty list when ParseLocalDeclarations has never run for
        /// this exact path.
        /// </summary>
        public List<HDeclaration> LocalDeclarations(string Filename)
        {
            if (this.localDeclarations.ContainsKey(Filename))
                return this.localDeclarations[Filename];
            else return null;
        }
        /// <summary>
        /// Returns null rather than an empty list when ParseGlobalDeclarations has never run for
        /// this exact path.
        /// </summary>
        public List<HDeclaration> GlobalDeclarations(string Filename)
        {
            if (this.globalDeclarations.ContainsKey(Filename))
                return this.globalDeclarations[Filename];
            else return null;
        }
        /// <summary>
        /// Only the extension is compared without regard to case; the path key must match exactly.
        /// Any extension other than .c or .h yields null.
        /// </summary>
        public Dictionary<string, List<Method>> Methods(string Filename)
        {
            // A .c file gets its own entry: every function found when that file was parsed,
            // grouped by the file where each starts.
            if (Path.GetExtension(Filename).ToLower() == ".c"
                && this.methods.ContainsKey(Filename))
                return this.methods[Filename];
            // A header has no entry of its own, so the first parsed .c entry that has a group
            // keyed by the header is returned whole, including that .c file's other groups.
            if (Path.GetExtension(Filename).ToLower() == ".h")
            {
                foreach (var dic in this.methods.Values)
                {
                    if (dic.ContainsKey(Filename))
                        return dic;
                }
            }
            return null;
        }

        /// <summary>
        /// Rescans the whole buffer and rebuilds this file's hidden-scope, highlight, brace,
        /// comment and top-brace lists in one pass. Positions are character offsets into the buffer
        /// text, turned into line and column by the view. Each opener kind has its own stack, so a
        /// ')' never closes a '{'.
        /// </summary>
        public void ParseHiddenScope(IVsTextView textView, Source source)
        {
            try
            {
                if (textView != null && source != null)
                {
                    String text = source.GetText();
                    String filename = source.GetFilePath();
                    // stackKey holds '{', stackBra holds '[', stackPar holds '(' and stackIf holds
                    // the opening span of the current preprocessor conditional section.
                    Stack<TextSpan> stackKey = new Stack<TextSpan>();
                    Stack<TextSpan> stackBra = new Stack<TextSpan>();
                    Stack<TextSpan> stackPar = new Stack<TextSpan>();
                    Stack<TextSpan> stackIf = new Stack<TextSpan>();
                    // Existing lists are cleared rather than replaced, so callers holding a list
                    // reference see the new results.
                    if (this.hiddenScope.ContainsKey(filename))
                        this.hiddenScope[filename].Clear();
                    else
                        this.hiddenScope.Add(filename, new List<TextSpan[]>());
                    if (this.highlightBraces.ContainsKey(filename))
                        this.highlightBraces[filename].Clear();
                    else
                        this.highlightBraces.Add(filename, new List<TextSpan[]>());
                    if (this.braces.ContainsKey(filename))
                        this.braces[filename].Clear();
                    else
                        this.braces.Add(filename, new List<TextSpan[]>());
                    if (this.comments.ContainsKey(filename))
                        this.comments[filename].Clear();
                    else
                        this.comments.Add(filename, new List<TextSpan>());
                    if (this.topBraces.ContainsKey(filename))
                        this.topBraces[filename].Clear();
                    else
                        this.topBraces.Add(filename, new List<TextSpan>());
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] == '/' && (i + 1 < text.Length))
                        {
                            if (text[i + 1] == '*')
                            {
                                int line, col;
                                TextSpan span1 = new TextSpan();
                                textView.GetLineAndColumn(i, out line, out col);
                                span1.iStartLine = line;
                                span1.iStartIndex = col;
                                span1.iEndLine = line;
                                span1.iEndIndex = col + 2;
                                int pos = text.IndexOf("*/", i + 2);
                                // An unterminated block comment ends the scan, so nothing after it
                                // is paired and no comment span is recorded for it.
                                if (pos == -1)
                                    i = text.Length - 1;
                                else
                                {
                                    // Jumps over the comment body so braces and quotes inside the
                                    // comment are never counted.
                                    i = pos;
                                    textView.GetLineAndColumn(i, out line, out col);
                                    this.hiddenScope[filename].Add(new TextSpan[] 
                                {  span1,
                                   new TextSpan(){ iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 2 } });
                                    this.comments[filename].Add(new TextSpan()
                                    { iStartLine = span1.iStartLine, iStartIndex = span1.iStartIndex, iEndLine = line, iEndIndex = col + 2 });
                                }
                            }
                            else if (text[i + 1] == '/')
                            {
                                // Line comments go only into the comment list, not into the hidden
                                // scopes, so they are never collapsible regions.
                                TextSpan span = new TextSpan();
                                int line, col;
                                textView.GetLineAndColumn(i, out line, out col);
                                span.iStartLine = line;
                                span.iStartIndex = col;
                                int pos = text.IndexOf("\n", i + 2);
                                // A // comment on the last line with no newline extends to the
                                // final character of the text.
                                if (pos == -1)
                                    i = text.Length - 1;
                                else
                                    i = pos;
                                textView.GetLineAndColumn(i, out line, out col);
                                span.iEndLine = line;
                                span.iEndIndex = col;
                                this.comments[filename].Add(span);
                            }
                        }
                        else
                            if (text[i] == '"' && (i + 1 < text.Length))
                            {
                                // Skips a string literal so brackets inside it are ignored. A
                                // backslash skips the following character, so \" does not close
                                // the string. The loop stops on the closing quote or at the end of
                                // text, and the for loop's increment then steps past it.
                                while (true)
                                {
                                    i++;
                                    if (text[i] == '\\')
                                    {
                                        i++;
                                    }
                                    else if (text[i] == '"')
                                    {
                                        break;
                                    }
                                    if (i >= (text.Length - 1))
                                        break;
                                }
                            }
                        //#if def || #if ndef || #if || #elif || #else || #endif
                            else if (text[i] == '#')
                            {
                                // The longer directives are tested before "#if", because "#if" is
                                // a prefix of "#ifdef" and "#ifndef" and would otherwise take them
                                // with a width of 3. The width recorded equals the directive's
                                // length: 6 for #ifdef, 7 for #ifndef.
                                if (i + 6 <= text.Length && (text[i + 1] == 'i' && text[i+2] == 'f' && text[i+3] == 'd' && text[i+4] == 'e' && text[i+5] == 'f'))
                                {
                                    int line, col;
                                    textView.GetLineAndColumn(i, out line, out col);
                                    stackIf.Push(new TextSpan()
                                    { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 6 });
                                    i += 6;
                                }
                                else if (i + 7 <= text.Length && (text[i + 1] == 'i' && text[i+2] == 'f' && text[i+3] == 'n' && text[i+4] == 'd' && text[i+5] == 'e' && text[i+6] == 'f'))
                                {
                                    int line, col;
                                    textView.GetLineAndColumn(i, out line, out col);
                                    stackIf.Push(new TextSpan()
                                    { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 7 });
                                    i += 7;
                                }
                                else if (i + 3 <= text.Length && (text[i + 1] == 'i' && text[i+2] == 'f'))
                                {
                                    int line, col;
                                    textView.GetLineAndColumn(i, out line, out col);
                                    stackIf.Push(new TextSpan()
                                    { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 3 });
                                    i += 3;
                                }
                                else if (i + 5 <= text.Length && (text[i + 1] == 'e' && text[i+2] == 'l' && text[i+3] == 'i' && text[i+4] == 'f'))
                                {
                                    // Walks back from '#' over blanks. If a newline is reached
                                    // first, the directive starts its line, and j moves to the
                                    // character before that newline so the previous section ends
                                    // at the end of the prior line. Any other character before '#'
                                    // resets j to the '#' itself. Example: in "a\n  #elif", j
                                    // lands on 'a'.
                                    int j = i;
                                    while (true)
                                    {
                                        j--;
                                        if (text[j] == '\n')
                                        {
                                            j = j - 1;
                                            break;
                                        }
                                        else if (Char.IsWhiteSpace(text[j]))
                                            continue;
                                        else
                                        {
                                            j = i;
                                            break;
                                        }
                                    }
                                    int line, col;
                                    textView.GetLineAndColumn(j, out line, out col);
                                    TextSpan span1 = new TextSpan()
                                    { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col };
                                    // Closes the section opened by the last #if, #ifdef, #ifndef
                                    // or #elif. With no open section, Pop throws and the outer
                                    // catch reports it, ending the scan.
                                    this.hiddenScope[filename].Add(new TextSpan[]{
                                        stackIf.Pop(), span1
                                        });

                                    textView.GetLineAndColumn(i, out line, out col);
                                    TextSpan span2 = new TextSpan()
                                    { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 5 };
                                    // #elif both ends the previous section and opens a new one
                                    // that a later #elif, #else or #endif will close.
                                    stackIf.Push(span2);
                                    i += 5;
                                }
                                else if (i + 5 <= text.Length && (text[i + 1] == 'e' && text[i+2] == 'l' && text[i+3] == 's' && text[i+4] == 'e'))
                                {
                                    // Same backward walk as for #elif, so the #else line itself
                                    // starts the next section rather than ending the previous one.
                                    int j = i;
                                    while (true)
                                    {
                                        j--;
                                        if (text[j] == '\n')
                                        {
                                            j = j - 1;
                                            break;
                                        }
                                        else if (Char.IsWhiteSpace(text[j]))
                                            continue;
                                        else
                                        {
                                            j = i;
                                            break;
                                        }
                                    }
                                    int line, col;
                                    textView.GetLineAndColumn(j, out line, out col);
                                    TextSpan span1 = new TextSpan()
                                    { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col };
                                    this.hiddenScope[filename].Add(new TextSpan[]{
                                        stackIf.Pop(), span1
                                        });

                                    textView.GetLineAndColumn(i, out line, out col);
                                    TextSpan span2 = new TextSpan()
                                    { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 5 };
                                    // The #else span starts the section that the matching #endif
                                    // closes.
                                    stackIf.Push(span2);
                                    i += 5;
                                }
                                else if (i + 6 <= text.Length && (text[i + 1] == 'e' && text[i+2] == 'n' && text[i+3] == 'd' && text[i+4] == 'i' && text[i+5] == 'f'))
                                {
                                    // #endif closes the current section without opening another,
                                    // so stackIf returns to the depth it had before the matching
                                    // #if.
                                    int j = i;
                                    while (true)
                                    {
                                        j--;
                                        if (text[j] == '\n')
                                        {
                                            j = j - 1;
                                            break;
                                        }
                                        else if (Char.IsWhiteSpace(text[j]))
                                            continue;
                                        else
                                        {
                                            j = i;
                                            break;
                                        }
                                    }
                                    int line, col;
                                    textView.GetLineAndColumn(j, out line, out col);
                                    TextSpan span1 = new TextSpan()
                                    { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col };
                                    this.hiddenScope[filename].Add(new TextSpan[]{
                                        stackIf.Pop(), span1
                                        });
                                    i += 6;
                                }
                            }
                            else if (text[i].Equals('{'))
                            {
                                int line, col;
                                textView.GetLineAndColumn(i, out line, out col);
                                stackKey.Push(new TextSpan() { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 1 });
                            }
                            else if (text[i].Equals('('))
                            {
                                int line, col;
                                textView.GetLineAndColumn(i, out line, out col);
                                stackPar.Push(new TextSpan() { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 1 });
                            }
                            else if (text[i].Equals('['))
                            {
                                int line, col;
                                textView.GetLineAndColumn(i, out line, out col);
                                stackBra.Push(new TextSpan() { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 1 });
                            }
                            else if ("})]".Contains<char>(text[i]))
                            {
                                int line, col;
                                textView.GetLineAndColumn(i, out line, out col);
                                TextSpan span = new TextSpan() { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 1 };
                                // Closers with an empty stack of their kind are ignored; they
                                // record nothing and do not disturb the other stacks.
                                if (text[i].Equals('}') && stackKey.Count != 0)
                                {
                                    if (stackKey.Count > 0)
                                    {
                                        TextSpan span0 = stackKey.Pop();
                                        this.highlightBraces[filename].Add(new TextSpan[]{
                                    span0, span
                                    });
                                        // Curly-brace pairs go into three lists: highlighting,
                                        // collapsible scopes and the brace list that the
                                        // declaration parsers search.
                                        this.hiddenScope[filename].Add(new TextSpan[]{
                                    span0, span
                                    });
                                        this.braces[filename].Add(new TextSpan[]{
                                    span0, span
                                    });
                                        // An empty stack after the pop means this '}' closed an
                                        // outermost block. Example: for "{ { } }", only the second
                                        // '}' adds a top-level span, running from the first '{' to
                                        // itself.
                                        if (stackKey.Count == 0)
                                            this.topBraces[filename].Add(
                                                new TextSpan()
                                                {
                                                    iStartLine = span0.iStartLine,
                                                    iStartIndex = span0.iStartIndex,
                                                    iEndLine = span.iEndLine,
                                                    iEndIndex = span.iEndIndex
                                                }
                                                );
                                    }
                                }
                                else if (text[i].Equals(')') && stackPar.Count != 0)
                                {
                                    // Parentheses and square brackets are only highlighted; they
                                    // create no collapsible region.
                                    if (stackPar.Count > 0)
                                        this.highlightBraces[filename].Add(new TextSpan[]{
                                    stackPar.Pop(), span
                                    });
                                }
                                else if (text[i].Equals(']') && stackBra.Count != 0)
                                {
                                    if (stackBra.Count > 0)
                                        this.highlightBraces[filename].Add(new TextSpan[]{
                                    stackBra.Pop(), span
                                    });
                                }
                            }
                        
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception stops the scan part way, leaving the lists with whatever was added
                // before it.
                Configuration.ExceptionShoot(e);
            }
        }

        /// <summary>
        /// Scans a text fragment whose first character sits at buffer offset oriPos and reports the
        /// last '{' still open at its end, which is the innermost unclosed brace. left stays at all
        /// -1 when every brace is closed, the text is empty or the view is null. Only curly braces
        /// are tracked.
        /// </summary>
        public void ParseHiddenScopeLite(IVsTextView textView, int oriPos, string text, out TextSpan left)
        {
            left = new TextSpan() { iStartLine = -1, iStartIndex = -1, iEndLine = -1, iEndIndex = -1 };
            if (textView == null || text == "") return;
            Stack<TextSpan> stackKey = new Stack<TextSpan>();
            for (int i = 0; i < text.Length; i++)
            {
                // Requiring i + 2 < text.Length means a "/" among the last two characters is
                // treated as ordinary text.
                if (text[i] == '/' && (i + 2 < text.Length))
                {
                        // A block comment is skipped only when a terminator follows; i is left on
                        // the closing '/', and the loop's increment moves past it.
                        if (text[i + 1] == '*' && text.Substring(i + 2).Contains("*/"))
                        {
                            i = text.IndexOf("*/", i + 2) + 1;
                            continue;
                        }
                        // A line comment with no later newline is not skipped, so braces in it are
                        // still counted.
                        if (text[i + 1] == '/' && text.Substring(i + 2).Contains("\n"))
                        {
                            i = text.IndexOf("\n", i + 2);
                            continue;
                        }
                }
                else if (text[i] == '"' && (i + 1 < text.Length))
                {
                    // The string skip jumps to the next quote with no escape handling, and an
                    // unterminated quote is ignored.
                    if (text.Substring(i + 1).Contains('"'))
                    {

                        i = text.IndexOf('"', i + 1);
                        continue;
                    }
                }
                else if (text[i].Equals('{'))
                {
                    int line = 0, col = 0;
                    // Fragment indices are shifted by oriPos so the view converts a real buffer
                    // offset into line and column.
                    textView.GetLineAndColumn(i + oriPos, out line, out col);
                    stackKey.Push(new TextSpan() { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 1 });
                }
                else if (text[i].Equals('}'))
                {
                // A surplus '}' with nothing open is ignored rather than underflowing the stack.
                if (stackKey.Count > 0)
                      stackKey.Pop();
                      continue;
                }
            }
            if (stackKey.Count > 0)
                left = stackKey.Pop();
        }



        /// <summary>
        /// Rebuilds the completion list of global symbols visible from the caret, plus keywords
        /// when enabled. The caret's block is found in this file's brace pairs, so ParseHiddenScope
        /// must have run for the file; otherwise the method returns with the list cleared and no
        /// keywords added.
        /// </summary>
        public void ParseGlobalDeclarations(IVsTextView textView, Source source)
        {
            try
            {
                if (source == null)
                    return;
                string filename = source.GetFilePath();
                if (filename == null || filename == "")
                    return;
                if (!this.globalDeclarations.ContainsKey(filename))
                    this.globalDeclarations.Add(filename, new List<HDeclaration>());
                else
                    this.globalDeclarations[filename].Clear();
                // With DisplayGlobal off, the symbol query is skipped, but keywords are still
                // added below.
                if (Configuration.DisplayGlobal)
                {
                    int n = 0;
                    int row = 0, col = 0;
                    textView.GetCaretPos(out row, out col);
                    if (!this.braces.ContainsKey(filename))
                        return;
                    // Iterates over a copy of the brace list, so a concurrent rebuild of that list
                    // does not disturb this loop.
                    TextSpan[][] curBraces = new TextSpan[this.braces[filename].Count][];
                    this.braces[filename].CopyTo(curBraces);
                    List<TextSpan[]> realBraces = curBraces.ToList<TextSpan[]>();
                    foreach (TextSpan[] span in realBraces)
                    {
                        TextSpan spanN = new TextSpan();
                        spanN.iStartLine = span[0].iStartLine;
                        spanN.iStartIndex = span[0].iStartIndex;
                        spanN.iEndLine = span[1].iEndLine;
                        spanN.iEndIndex = span[1].iEndIndex;
                        // Pairs are stored in closing order, so the first one containing the caret
                        // is the innermost enclosing block. The query then uses its opening brace;
                        // if no block contains the caret, the caret itself is used.
                        if (TextSpanHelper.ContainsExclusive(spanN, row, col))
                        {
                            row = spanN.iStartLine;
                            col = spanN.iStartIndex;
                            break;
                        }
                    }
                    // ParserBase takes 1-based positions, hence the +1. The final argument is 1
                    // here and 0 in ParseLocalDeclarations. A return of 0 is taken as success, and
                    // n receives the symbol count used to size the buffer.
                    if (ParserBase.GetVarCount(source.GetFilePath(), row + 1, col + 1, ref n, 1) == 0)
                    {
                        ParserBase.SymInfo[] vars = new ParserBase.SymInfo[n];
                        if (ParserBase.GetVarList(source.GetFilePath(), row + 1, col + 1, vars, n, 1) == 0)
                        {
                            // Variables is replaced only when the list query succeeds; a failed
                            // query leaves the previous names.
                            this.variables.Clear();
                            foreach (ParserBase.SymInfo sym in vars)
                            {
                                String name = GetStr(sym.NameSID);
                                HDeclaration decl = null;
                                // A symbol whose name matches any function parsed for this file
                                // (or, for a header, the .c entry that holds it) gets kind code 72
                                // and is not added to variables.
                                if (this.Methods(filename) != null)
                                {
                                    foreach (List<Method> l in this.Methods(filename).Values)
                                    {
                                        foreach (Method m in l)
                                            if (m.Name == name)
                                            {
                                                decl = new HDeclaration(name, 72, GetStr(sym.SymType), 1);
                                                break;
                                            }
                                    }
                                }
                                if (!(decl != null))
                                {
                                    // Symbols that match no parsed function get kind code 42 and
                                    // are also recorded as variable names.
                                    decl = new HDeclaration(name, 42, GetStr(sym.SymType), 1);
                                    this.variables.Add(name);
                                }
                               
                                    
                                this.globalDeclarations[filename].Add(decl);
                            }
                        }
                    }
                }
                if (Configuration.DisplayKeyword)
                {
                    // Keyword entries use code 62 and carry the keyword text as both name and
                    // type.
                    foreach (string name in Configuration.Keywords)
                        this.globalDeclarations[filename].Add(new HDeclaration(name, 62, name, 1));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Configuration.ExceptionShoot(e);
            }
        }
        /// <summary>
        /// Rebuilds the local-symbol list for the innermost brace block holding the caret. It
        /// depends on ParseHiddenScope having filled this file's brace pairs. If the caret is
        /// inside no block, the list stays empty and variables is left untouched.
        /// </summary>
        public void ParseLocalDeclarations(IVsTextView textView, Source source)
        {
            try
            {
                if (source == null)
                    return;
                string filename = source.GetFilePath();
                if (filename == null || filename == "")
                    return;
                if (!this.localDeclarations.ContainsKey(filename))
                    this.localDeclarations.Add(filename, new List<HDeclaration>());
                else
                    this.localDeclarations[filename].Clear();
                if (Configuration.DisplayLocal)
                {
                    int n = 0;
                    int row = 0, col = 0;
                    textView.GetCaretPos(out row, out col);
                    if (!this.braces.ContainsKey(filename))
                        return;
                    TextSpan[][] curBraces = new TextSpan[this.braces[filename].Count][];
                    this.braces[filename].CopyTo(curBraces);
                    List<TextSpan[]> realBraces = curBraces.ToList<TextSpan[]>();
                    foreach (TextSpan[] span in realBraces)
                    {
                        TextSpan spanN = new TextSpan();
                        spanN.iStartLine = span[0].iStartLine;
                        spanN.iStartIndex = span[0].iStartIndex;
                        spanN.iEndLine = span[1].iEndLine;
                        spanN.iEndIndex = span[1].iEndIndex;
                        // The first pair that contains the caret is the innermost block, because
                        // pairs are stored as their closing braces are met.
                        if (TextSpanHelper.ContainsExclusive(spanN, row, col))
                        {
                            row = spanN.iStartLine;
                            col = spanN.iStartIndex;
                            // The query runs from that block's opening brace, 1-based, with the
                            // scope argument 0.
                            if (ParserBase.GetVarCount(filename, row + 1, col + 1, ref n, 0) == 0)
                            {
                                ParserBase.SymInfo[] vars = new ParserBase.SymInfo[n];
                                if (ParserBase.GetVarList(filename, row + 1, col + 1, vars, n, 0) == 0)
                                {
                                    this.variables.Clear();
                                    foreach (ParserBase.SymInfo sym in vars)
                                    {
                                        String name = GetStr(sym.NameSID);
                                        // Every local symbol gets kind code 42 and is recorded as
                                        // a variable name; no function lookup is done here.
                                        HDeclaration decl = new HDeclaration(name, 42, GetStr(sym.SymType), 0);
                                        this.variables.Add(name);
                                        this.localDeclarations[filename].Add(decl);
                                    }
                                }
                            }
                            // The search stops at the first enclosing block, whether or not the
                            // ParserBase calls succeeded.
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace + ":" + e.Message);
                Configuration.ExceptionShoot(e);
            }
        }
        /// <summary>
        /// Lists the members ParserBase reports for the expression text in context at a 1-based
        /// position. outDeclarations is always set, to an empty list on failure or empty input. If
        /// an exception arises mid-loop, it holds the entries added so far, unsorted.
        /// </summary>
        public void ParseMembers(String context, String filename, int line, int column, out List<HDeclaration> outDeclarations)
        {
            List<HDeclaration> temp = new List<HDeclaration>();
            try
            {
                // The buffer has a fixed 100 slots; memberCount is filled in by GetMemberList and
                // bounds the loop below.
                ParserBase.SymInfo[] members = new ParserBase.SymInfo[100];
                int memberCount = 0;
                if (context != "" && filename != "" && ParserBase.GetMemberList(context, filename, line, column, members, ref memberCount) == 0)
                {
                    for (int i = 0; i < memberCount; i++)
                    {
                        temp.Add(new HDeclaration(GetStr(members[i].NameSID), 42, GetStr(members[i].SymType), 0));
                    }
                    // Sorting uses HDeclaration's own default ordering and happens only after a
                    // successful query.
                    temp.Sort();
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
                Configuration.ExceptionShoot(e);
            }
            outDeclarations = temp;
        }

        /// <summary>
        /// Builds this file's function table from ParserBase's current parse and replaces any
        /// earlier table for the path. ParserBase must already hold a parse that includes this
        /// file, as ParseStrangeFiles arranges. If GetFuncCount does not return 0, the previous
        /// table is kept.
        /// </summary>
        public void ParseMethod(string Filename)
        {

            try
            {
                Dictionary<String, List<Method>> list = new Dictionary<String, List<Method>>();
                int count = 0;
                if (ParserBase.GetFuncCount(Filename, ref count) == 0)
                {
                    ParserBase.FuncSym[] funcs = new ParserBase.FuncSym[count];
                    ParserBase.GetFuncList(Filename, funcs, count);
                    foreach (ParserBase.FuncSym func in funcs)
                    {
                        ParserBase.SymInfo[] syms = new ParserBase.SymInfo[func.ParaCount];
                        String name = GetStr(func.NameSID);
                        String dropDownDisplay = "";
                        // Parameters are fetched by function name; the buffer is sized from the
                        // ParaCount that GetFuncList reported.
                        ParserBase.GetParaList(Filename, name, syms, func.ParaCount);
                        Method method = new Method();
                        method.Name = name;
                        method.Type = EVMERIAParser.GetStr(func.RetType);
                        method.Parameters = new List<Parameter>();
                        // Builds a label such as "f (int, char)": each parameter type is followed
                        // by ", " and the last separator is cut off, while a function with no
                        // parameters shows "f ()".
                        dropDownDisplay = dropDownDisplay + name + " (";
                        if (func.ParaCount == 0)
                            dropDownDisplay += ")";
                        else
                        {
                            foreach (ParserBase.SymInfo sym in syms)
                            {
                                Parameter p = new Parameter();
                                p.Name = GetStr(sym.NameSID);
                                p.Display = GetStr(sym.SymType);
                                method.Parameters.Add(p);
                                dropDownDisplay = dropDownDisplay + GetStr(sym.SymType) + ", ";
                            }
                            dropDownDisplay = dropDownDisplay.Substring(0, dropDownDisplay.Length - 2) + ")";
                        }
                        method.DropDownDisplay = dropDownDisplay;
                        // The description prefixes the return type, e.g. "int f (int, char)", and
                        // is what ParseVariable returns for a function name.
                        method.Description = EVMERIAParser.GetStr(func.RetType) + " " + dropDownDisplay;
                        // ParserBase rows and columns are 1-based; subtracting 1 gives the 0-based
                        // positions that TextSpan uses.
                        method.span = new TextSpan()
                        {
                            iStartLine = func.Start.Row-1,
                            iStartIndex = func.Start.Col-1,
                            iEndLine = func.End.Row-1,
                            iEndIndex = func.End.Col-1
                        };
                        // Functions are grouped by the file where they start, so functions from an
                        // included header land under the header's path.
                        String index = GetStr(func.Start.FileSID);
                        if (!list.ContainsKey(index))
                            list.Add(index, new List<Method>());
                        list[index].Add(method);
                    }
                    if (!this.methods.ContainsKey(Filename))
                        this.methods.Add(Filename, new Dictionary<string, List<Method>>());
                    this.methods[Filename] = list;
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
                Configuration.ExceptionShoot(e);
            }
        }

        /// <summary>
        /// Cache from ParserBase string IDs to their text. It is static, so every parser instance
        /// shares it, and every access is done under a lock on the table.
        /// </summary>
        private static Hashtable str_tbl = new Hashtable();
        public static void CleanStrs()
        {
            lock(str_tbl)
                str_tbl.Clear();
        }

        /// <summary>
        /// Returns the cached text for an ID or asks ParserBase to write it into a 512-character
        /// builder and stores the result. A repeated ID therefore costs one call to ParserBase only
        /// the first time until CleanStrs runs.
        /// </summary>
        public static string GetStr(int SID)
        {
            lock (str_tbl)
            {
                if (str_tbl.ContainsKey(SID))
                {
                    return (string)str_tbl[SID];
                }
                else
                {
                    StringBuilder builder = new StringBuilder(512);
                    ParserBase.SIDtoString(SID, builder);
                    str_tbl[SID] = builder.ToString();
                    
                    return builder.ToString();
                }
            }
        }

        /// <summary>
        /// Pre-parses a file's project at most once. It runs only when the project is listed in
        /// ParsedProject and marked false, then marks it true. A file in no project maps to "" and
        /// is parsed only if ParsedProject lists "" as unparsed.
        /// </summary>
        public void PreParseAll(EVMERIALanguageService language_service, string filename)
        {
            string project = GetCurrentProject(language_service, filename);
            if (EVMERIALanguageService.ParsedProject.ContainsKey(project) ? !EVMERIALanguageService.ParsedProject[project] : false)
            {
                ParseStrangeFiles(language_service, project);
                EVMERIALanguageService.ParsedProject[project] = true;
            }
        }

        /// <summary>
        /// Returns hover text for an identifier. A function name in any listed project file gives
        /// its description. Otherwise the result is the definition's type text or source line, ""
        /// for a struct-like line, or null when no definition is found or an exception occurs. row
        /// and col are 0-based.
        /// </summary>
        public string ParseVariable(EVMERIALanguageService language_service, string identifier, int row, int col, string filename, string[] ProjectFiles)
        {
            try
            {
                int n = 0;
                // Project files that have no function table are skipped; the first function with a
                // matching name wins.
                foreach (string file in ProjectFiles)
                {
                    if (this.Methods(file) == null)
                        continue;
                    foreach (List<Method> dics in this.Methods(file).Values)
                    {
                        foreach (Method m in dics)
                        {
                            if (m.Name == identifier)
                                return m.Description;
                        }
                    }
                }

                ParserBase.SymInfo[] definition = new ParserBase.SymInfo[1];
                // The definition query takes 1-based positions; n is set to the number of
                // definitions found, and only the first is read.
                ParserBase.GetSymDef(filename, identifier, row + 1, col + 1, ref n, ref definition[0]);
                if (n != 0)
                {
                    string ret = GetStr(definition[0].SymType);
                    // When ParserBase gives no type text, the definition's own source line is used
                    // instead, provided a language service is available.
                    if (ret.Equals(""))
                    {
                        if (language_service != null)
                        {
                            // An open buffer is read through its Source, whose lines are 0-based,
                            // hence Row - 1.
                            Source source = language_service.GetSource(GetStr(definition[0].Pos.FileSID));
                            if (source != null)
                                ret = source.GetLine(definition[0].Pos.Row - 1);
                            else
                            {
                                // A file not open in the editor is read from disk with code page
                                // 936. The loop reads Row lines, so the last one read is the
                                // definition line.
                                using (StreamReader sr = new StreamReader(GetStr(definition[0].Pos.FileSID), Encoding.GetEncoding(936)))
                                {
                                    if (File.Exists(GetStr(definition[0].Pos.FileSID)))
                                    {
                                        for (int r = 0; r < definition[0].Pos.Row; r++)
                                            ret = sr.ReadLine();
                                    }
                                }
                            }
                            // Any line containing "struct", in any case, is reduced to an empty
                            // result.
                            if (ret.ToLower().Contains("struct"))
                            {
                                ret = "";
                            }
                        }
                    }
                    return ret;
                }

                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace + " : " + e.Message);
                Configuration.ExceptionShoot(e);
                return null;
            }
        }

        /// <summary>
        /// Feeds every file of the project to ParserBase in turn and collects its functions. For
        /// each file the order is required: set the name, set the text with CRLF changed to LF,
        /// parse, then read functions with ParseMethod. An exception, including an unknown project
        /// key, stops the remaining files.
        /// </summary>
        protected void ParseStrangeFiles(EVMERIALanguageService language_service, string project)
        {
            try
            {
                if (project == "")
                {
                    return;
                }
                String[] ProjectFiles = language_service.ProjectFiles()[project];
                foreach (String FileInProject in ProjectFiles)
                {
                    // WaitForCompile is called before each file is handed to ParserBase.
                    EVMERIALanguageService.WaitForCompile();
                    Source source = language_service.GetSource(FileInProject);
                    // Text comes from the open editor buffer when there is one, so unsaved edits
                    // are parsed; otherwise the file is read from disk with code page 936.
                    ParserBase.SetFilename(FileInProject);
                    if (source != null)
                        ParserBase.SetText(source.GetText().Replace("\r\n", "\n"));
                    else
                    {
                        String strfile = File.ReadAllText(FileInProject, Encoding.GetEncoding(936));
                        strfile = strfile.Replace("\r\n", "\n");
                        ParserBase.SetText(strfile);
                    }
                    ParserBase.ParseAll();
                    ParseMethod(FileInProject);
                }
            }
            catch (Exception e)
            {
                Configuration.ExceptionShoot(e);
            }
        }

        /// <summary>
        /// Finds the first project whose list contains this exact path. .c and .cpp files are
        /// searched in ProjectFiles and .h files in HeadFiles; anything else, or no match, gives
        /// "".
        /// </summary>
        public string GetCurrentProject(EVMERIALanguageService language_service, String file)
        {
            if (Path.GetExtension(file).ToLower() == ".c" || Path.GetExtension(file).ToLower() == ".cpp")
            {
                foreach (string project in language_service.ProjectFiles().Keys)
                {
                    if (language_service.ProjectFiles()[project].Contains<string>(file))
                        return project;
                }
            }
            if (Path.GetExtension(file).ToLower() == ".h")
            {
                foreach (string project in language_service.HeadFiles().Keys)
                {
                    if (language_service.HeadFiles()[project].Contains<string>(file))
                        return project;
                }
            }
            return "";
        }

        /// <summary>
        /// Looks up the definition of the identifier at a 0-based line and column and stores the
        /// result in the goto fields for the caller to read. There is no try block, so a null
        /// Source or an exception from ParserBase reaches the caller.
        /// </summary>
        public void ParseGoTo(String file, String identifier, int line, int col, int currentLine, int currentIndex, EVMERIALanguageService language_service)
        {
            int count = 0;
            String sourceLine = language_service.GetSource(file).GetLine(line);
            ParserBase.SymInfo[] refrence = new ParserBase.SymInfo[1];
            // On a line containing "#undef", the definition is queried from column 1 of that line
            // instead of at the caret.
            if (!sourceLine.Contains("#undef"))
                ParserBase.GetSymDef(file, identifier, line + 1, col + 1, ref count, ref refrence[0]);
            else
                ParserBase.GetSymDef(file, identifier, line + 1, 1, ref count, ref refrence[0]);
            if (count != 0)
            {
                gotoSpan.iStartIndex = refrence[0].Pos.Col - 1;
                gotoSpan.iEndIndex = refrence[0].Pos.Col - 1 + identifier.Length;
                gotoSpan.iStartLine = gotoSpan.iEndLine = refrence[0].Pos.Row - 1;
                gotoFile = EVMERIAParser.GetStr(refrence[0].Pos.FileSID);
                gotoFind = true;
            }
            else
            {
                // On failure the span collapses to the current caret position in the same file and
                // GotoFind reports false.
                gotoSpan.iStartIndex = gotoSpan.iEndIndex = currentIndex;
                gotoSpan.iStartLine = gotoSpan.iEndLine = currentLine;
                gotoFile = file;
                gotoFind = false;
            }
        }


        /// <summary>
        /// Collects every reference to a symbol, with each reference's source line, into results.
        /// line and index arrive 0-based and are made 1-based after the caret line is read. results
        /// is created before the try, so on an exception it holds the references gathered so far.
        /// </summary>
        public void ParseSymbol(String symbol, String file_name, String source, int line, int index, IServiceProvider service, out List<IXBEREX.EvnoDex.symbol> results)
        {
            //get source
            EVMERIALanguageService language_service = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
            Source text = language_service.GetSource(file_name);
            string lineStr = text.GetLine(line);
            line++; index++;

            //search symbol
            results = new List<IXBEREX.EvnoDex.symbol>();
            try
            {
                int num = 0;
                // Like ParseGoTo, a line containing "#undef" is queried from column 1. The count
                // query and the list query must use the same position so that the buffer size
                // matches.
                if (!lineStr.Contains("#undef"))
                    ParserBase.GetSymRefCount(file_name, symbol, line, index, ref num);
                else
                    ParserBase.GetSymRefCount(file_name, symbol, line, 1, ref num);
                ParserBase.PosInfo[] posIbs = new ParserBase.PosInfo[num];
                if (!lineStr.Contains("#undef"))
                    ParserBase.GetSymRefList(file_name, symbol, line, index, posIbs, num);
                else
                    ParserBase.GetSymRefList(file_name, symbol, line, 1, posIbs, num);
                foreach (ParserBase.PosInfo pos in posIbs)
                {
                    IXBEREX.EvnoDex.symbol s = new IXBEREX.EvnoDex.symbol();
                    s.filename = EVMERIAParser.GetStr(pos.FileSID);
                    // Reference rows and columns are kept 1-based as ParserBase reports them; only
                    // the line lookup below subtracts 1.
                    s.line = pos.Row;
                    s.col = pos.Col;
                    s.length = symbol.Length;
                    EVMERIALanguageService language = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                    Source source_o = language.GetSource(s.filename);
                    if (source_o != null)
                        s.source = source_o.GetLine(s.line - 1);
                    else
                    {
                        // For files not open in the editor, the line is read from disk with code
                        // page 936 by reading Row lines.
                        using (StreamReader sr = new StreamReader(s.filename, Encoding.GetEncoding(936)))
                        {
                            if (File.Exists(s.filename))
                            {
                                for (int r = 0; r < s.line; r++)
                                    s.source = sr.ReadLine();
                            }
                        }
                    }
                    // Tabs are expanded to four spaces so the displayed line keeps a fixed width
                    // per tab.
                    s.source = s.source.Replace("\t", "    ");

                    // A reference with the same file, line and column as one already collected is
                    // dropped, so each position appears once.
                    bool exist = false;
                    for (int i = 0; i < results.Count; i++)
                        if (results[i].filename == s.filename && results[i].line == s.line && results[i].col == s.col)
                        {
                            exist = true;
                            break;
                        }
                    if (!exist)
                        results.Add(s);
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
                Configuration.ExceptionShoot(e);
            }
        }
    }
}
