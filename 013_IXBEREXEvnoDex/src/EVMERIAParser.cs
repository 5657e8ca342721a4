/*
 * Caches editor data for a C-language service, keyed by file path: outlining and bracket spans
 * found by scanning buffer text, completion lists, function lists, and answers for quick info,
 * go-to-definition and find-references. Spans come from local character scans. Symbols come from
 * ParserBase calls, which take 1-based rows and columns and return names as integer ids that
 * GetStr turns into strings through a static cache. ParseStrangeFiles feeds project files to
 * ParserBase and then ParseMethod, which fills the methods cache that Methods,
 * ParseGlobalDeclarations and ParseVariable read. The two declaration parsers depend on the brace
 * pairs that ParseHiddenScope stored for the same path, so that scan has to run first.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

namespace IXBEREX.EvnoDex
{
    /// <summary>
    /// Keeps its caches in instance fields keyed by path, so results for different files sit side
    /// by side until ClearAll; only the SID string cache is static.
    /// </summary>
    public class EVMERIAParser
    {
        /// <summary>
        /// Per path, pairs of [opening, closing] spans that mark collapsible regions: block
        /// comments, preprocessor groups and brace blocks.
        /// </summary>
        private Dictionary<string, List<TextSpan[]>> hiddenScope;
        /// <summary>
        /// Per path, matched pairs of {}, () and [] spans for highlighting; each pair is added when
        /// its closing character is reached.
        /// </summary>
        private Dictionary<string, List<TextSpan[]>> highlightBraces;
        /// <summary>
        /// Per path, only the {} pairs, in the order their closing braces appear. For any position,
        /// the first pair that contains it is therefore the innermost enclosing block, and the
        /// declaration parsers rely on that order.
        /// </summary>
        private Dictionary<string, List<TextSpan[]>> braces;
        /// <summary>
        /// Per path, one span per outermost brace block, from its '{' to the '}' that closes it.
        /// </summary>
        private Dictionary<string, List<TextSpan>> topBraces;
        /// <summary>
        /// Per path, the full span of each block and line comment.
        /// </summary>
        private Dictionary<string, List<TextSpan>> comments;
        /// <summary>
        /// Per path, the completion entries built by ParseGlobalDeclarations: symbols visible at
        /// the enclosing block, followed by configured keywords.
        /// </summary>
        private Dictionary<string, List<HDeclaration>> globalDeclarations;
        /// <summary>
        /// Per path, the completion entries built by ParseLocalDeclarations for the block around
        /// the caret.
        /// </summary>
        private Dictionary<string, List<HDeclaration>> localDeclarations;
        /// <summary>
        /// The outer key is the file given to ParseMethod. The inner key is the file named by each
        /// function's start position, so one entry can list functions from several files, header
        /// names included.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<Method>>> methods;

        /// <summary>
        /// Names of non-method symbols from the latest declaration parse that got results; both
        /// declaration parsers clear it before refilling.
        /// </summary>
        private List<string> variables;


        /// <summary>
        /// Result of the last ParseGoTo call, as target file, target span and whether a definition
        /// was found; the Get accessors return these without recomputing.
        /// </summary>
        private string gotoFile;
        private TextSpan gotoSpan;
        private bool gotoFind;


        #region define

        /// <summary>
        /// Static, so shared by every EVMERIAParser; it is accessed only under lock (str_tbl).
        /// </summary>
        static Hashtable str_tbl = new Hashtable();

        #endregion

        /// <summary>
        /// Meaningful only after ParseGoTo has run; before that the fields hold their defaults
        /// (null, an all-zero span, false).
        /// </summary>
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


        /// <summary>
        /// Every cache starts empty, and nothing is parsed until the Parse methods run.
        /// </summary>
        public EVMERIAParser()
        {
            hiddenScope = new Dictionary<string, List<TextSpan[]>>();
            highlightBraces = new Dictionary<string, List<TextSpan[]>>();
            braces = new Dictionary<string, List<TextSpan[]>>();
            variables = new List<string>();
            comments = new Dictionary<string, List<TextSpan>>();
            topBraces = new Dictionary<string, List<TextSpan>>();

            localDeclarations = new Dictionary<string, List<HDeclaration>>();
            globalDeclarations = new Dictionary<string, List<HDeclaration>>();
            methods = new Dictionary<string, Dictionary<string, List<Method>>>();

        }

        /// <summary>
        /// Empties every per-file cache. Through CleanStrs it also empties the static string cache,
        /// which affects every EVMERIAParser instance, not only this one.
        /// </summary>
        public void ClearAll()
        {
            hiddenScope.Clear();
            highlightBraces.Clear();
            braces.Clear();
            variables.Clear();
            comments.Clear();
            topBraces.Clear();

            localDeclarations.Clear();
            globalDeclarations.Clear();
            methods.Clear();
            CleanStrs();
        }


        /// <summary>
        /// Returns the live dictionary, so changes a caller makes land directly in this parser's
        /// cache.
        /// </summary>
        public Dictionary<string, List<TextSpan[]>> HiddenScope
        {
            get { return hiddenScope; }
        }

        public Dictionary<string, List<TextSpan[]>> HighlightBraces
        {
            get { return highlightBraces; }
        }

        public Dictionary<string, List<TextSpan[]>> Braces
        {
            get { return braces; }
        }

        public Dictionary<string, List<TextSpan>> Comments
        {
            get { return comments; }
        }

        public List<string> Variables
        {
            get { return variables; }
        }

        public Dictionary<string, List<TextSpan>> TopBraces
        {
            get { return topBraces; }
        }


        /// <summary>
        /// Returns the stored list itself, or null when no local parse has run for that exact path
        /// string.
        /// </summary>
        public List<HDeclaration> LocalDeclarations(string Filename)
        {
            if (localDeclarations.ContainsKey(Filename))
                return localDeclarations[Filename];
            else
                return null;
        }


        /// <summary>
        /// Null until ParseGlobalDeclarations has run for this path; the string must match the path
        /// used as the key there.
        /// </summary>
        public List<HDeclaration> GlobalDeclarations(string Filename)
        {
            if (globalDeclarations.ContainsKey(Filename))
                return globalDeclarations[Filename];
            else
                return null;
        }


        /// <summary>
        /// For a .c name, returns the entry ParseMethod stored under that name. For a .h name,
        /// returns the first .c entry whose inner map has a key equal to the header name. That
        /// result is the .c file's whole map, not just the header's functions. Extensions compare
        /// case-insensitively, and any other extension gives null.
        /// </summary>
        public Dictionary<string, List<Method>> Methods(string Filename)
        {
            //the .c file include method and other defined things.
            if (System.IO.Path.GetExtension(Filename).ToLower() == ".c")
            {
                if (methods.ContainsKey(Filename))
                {
                    return methods[Filename];
                }
                else
                    return null;
            }
            else //the .h file
            {
                //find the correspond .c file
                if (System.IO.Path.GetExtension(Filename).ToLower() == ".h")
                {
                    // When several .c entries hold the header, whichever enumerates first is
                    // returned.
                    foreach (Dictionary<string, List<Method>> curt in methods.Values)
                    {
                        if (curt.ContainsKey(Filename))
                        {
                            return curt;
                        }
                    }
                    return null;
                }
                else
                    return null;
            }
        }


        /// <summary>
        /// Rescans the whole buffer and rebuilds the five span lists for the source's path.
        /// GetLineAndColumn turns offsets into line and column, so the view has to show this
        /// source. With a null view or source nothing changes. Any exception goes to
        /// Configuration.ExceptionShoot and ends the scan with the lists partly filled. This
        /// includes a Pop on an empty stack when an #elif, #else or #endif has no opener.
        /// </summary>
        public void ParseHiddenScope(IVsTextView textView, Source source)
        {
            try
            {
                if (textView != null && source != null)
                {
                    string text = source.GetText();
                    string path = source.GetFilePath();
                    // These local stacks hold openers not yet matched; openers never closed are
                    // dropped when the method returns. The local braces hides the field, which is
                    // reached as this.braces below.
                    Stack<TextSpan> braces = new Stack<TextSpan>();
                    Stack<TextSpan> squareBrackets = new Stack<TextSpan>();
                    Stack<TextSpan> normalBrackets = new Stack<TextSpan>();
                    Stack<TextSpan> sharpIfdefs = new Stack<TextSpan>();

                    // Each list is cleared rather than replaced, so lists handed out earlier
                    // through the properties see the new results.
                    if (hiddenScope.ContainsKey(path))
                        hiddenScope[path].Clear();
                    else
                        hiddenScope.Add(path, new List<TextSpan[]>());

                    if (highlightBraces.ContainsKey(path))
                        highlightBraces[path].Clear();
                    else
                        highlightBraces.Add(path, new List<TextSpan[]>());

                    if (this.braces.ContainsKey(path))
                        this.braces[path].Clear();
                    else
                        this.braces.Add(path, new List<TextSpan[]>());

                    if (comments.ContainsKey(path))
                        comments[path].Clear();
                    else
                        comments.Add(path, new List<TextSpan>());

                    if (topBraces.ContainsKey(path))
                        topBraces[path].Clear();
                    else
                        topBraces.Add(path, new List<TextSpan>());



                    // i is an offset into text. Branches that consume several characters set i to
                    // the last one consumed, and the loop's ++i moves on from there.
                    for (int i = 0; i < text.Length; ++i)
                    {
                        TextSpan ts, ts2, ts3, ts4, ts5;
                        int line, col, j, k, index;
                        // A '/' that is the final character falls through to the other branches
                        // and matches none of them.
                        if (text[i] == '/' && i + 1 < text.Length)
                        {
                            if (text[i + 1] == '*')
                            {
                                textView.GetLineAndColumn(i, out line, out col);
                                ts = new TextSpan();
                                ts.iStartLine = line;
                                ts.iStartIndex = col;
                                ts.iEndLine = line;
                                ts.iEndIndex = col + 2;

                                j = text.IndexOf("*/", i + 2);
                                // An unclosed block comment runs to the end of the text, and the
                                // scan ends without adding any span for it.
                                if (j == -1)
                                    i = text.Length - 1;
                                else
                                {
                                    i = j;
                                    textView.GetLineAndColumn(i, out line, out col);
                                    ts2 = new TextSpan();
                                    ts2.iStartLine = line;
                                    ts2.iStartIndex = col;
                                    ts2.iEndLine = line;
                                    ts2.iEndIndex = col + 2;
                                    this.hiddenScope[path].Add(new TextSpan[] { ts, ts2 });
                                    this.comments[path].Add(new TextSpan { iStartLine = ts.iStartLine, iStartIndex = ts.iStartIndex, iEndLine = line, iEndIndex = col + 2 });
                                    i = j + 1;
                                }
                            }
                            else if (text[i + 1] == '/')
                            {
                                ts = new TextSpan();
                                textView.GetLineAndColumn(i, out line, out col);
                                ts.iStartLine = line;
                                ts.iStartIndex = col;

                                // A line comment ends at the next newline, or at the last
                                // character when no newline follows. The span ends at that
                                // newline's column, and ++i then moves to the next line.
                                k = text.IndexOf("\n", i + 2);
                                if (k == -1)
                                    i = text.Length - 1;
                                else
                                    i = k;
                                textView.GetLineAndColumn(i, out line, out col);
                                ts.iEndLine = line;
                                ts.iEndIndex = col;
                                this.comments[path].Add(ts);
                            }
                        }
                        else if (text[i] == '"')
                        {
                            // Skips a string literal. A backslash skips the character after it, so
                            // an escaped quote does not end the string. An unclosed string
                            // consumes the rest of the text.
                            do
                            {
                                ++i;
                                if (text[i] == '\\')
                                {
                                    ++i;
                                    continue;
                                }
                                else if (text[i] == '"')
                                    break;
                            } while (i < text.Length - 1);

                        }
                        else if (text[i] == '#')
                        {
                            // "#ifdef" and "#ifndef" are tested before "#if" because "#if" is a
                            // prefix of both. Each opener pushes a span covering just its keyword.
                            if (i + 6 <= text.Length && text[i + 1] == 'i' && text[i + 2] == 'f'
                                 && text[i + 3] == 'd' && text[i + 4] == 'e' && text[i + 5] == 'f')
                            {
                                textView.GetLineAndColumn(i, out line, out col);
                                sharpIfdefs.Push(new TextSpan
                                {
                                    iStartLine = line,
                                    iStartIndex = col,
                                    iEndLine = line,
                                    iEndIndex = col + 6
                                });
                                i = i + 6;
                            }
                            else if (i + 7 <= text.Length && text[i + 1] == 'i' && text[i + 2] == 'f'
                                 && text[i + 3] == 'n' && text[i + 4] == 'd' && text[i + 5] == 'e' && text[i + 6] == 'f')
                            {
                                textView.GetLineAndColumn(i, out line, out col);
                                sharpIfdefs.Push(new TextSpan
                                {
                                    iStartLine = line,
                                    iStartIndex = col,
                                    iEndLine = line,
                                    iEndIndex = col + 7
                                });
                                i = i + 7;
                            }
                            else if (i + 3 <= text.Length && text[i + 1] == 'i' && text[i + 2] == 'f')
                            {
                                textView.GetLineAndColumn(i, out line, out col);
                                sharpIfdefs.Push(new TextSpan
                                {
                                    iStartLine = line,
                                    iStartIndex = col,
                                    iEndLine = line,
                                    iEndIndex = col + 3
                                });
                                i = i + 3;
                            }
                            else if (i + 5 <= text.Length && text[i + 1] == 'e' && text[i + 2] == 'l' && text[i + 3] == 'i' && text[i + 4] == 'f')
                            {
                                // #elif closes the open group and starts a new one. The backward
                                // walk over whitespace looks for the newline before the directive;
                                // when found, index ends on the character before that newline, so
                                // the region stops at the end of the previous line. Example: for
                                // "x;\n#elif" with '#' at 3, index goes to 2 ('\n') and then to 1
                                // (';'). If a non-space character comes first, index falls back to
                                // i.
                                index = i;
                                bool lineFound = false;
                                do
                                {
                                    --index;
                                    if (text[index] == '\n')
                                    {
                                        --index;
                                        lineFound = true;
                                        break;
                                    }
                                } while (Char.IsWhiteSpace(text[index]));
                                if (!lineFound)
                                    index = i;

                                textView.GetLineAndColumn(index, out line, out col);
                                ts3 = new TextSpan();
                                ts3.iStartLine = line;
                                ts3.iStartIndex = col;
                                ts3.iEndLine = line;
                                ts3.iEndIndex = col;
                                // Pairs the innermost open directive with that end point; the
                                // stack has to hold an opener here.
                                this.hiddenScope[path].Add(new TextSpan[]{sharpIfdefs.Pop(),ts3});

                                textView.GetLineAndColumn(i, out line, out col);
                                ts3 = new TextSpan();
                                ts3.iStartLine = line;
                                ts3.iStartIndex = col;
                                ts3.iEndLine = line;
                                ts3.iEndIndex = col + 5;
                                // The #elif keyword becomes the opener of the next group, which
                                // the following #elif, #else or #endif closes.
                                sharpIfdefs.Push(ts3);

                                i = i + 5;
                            }
                            else if (i + 5 <= text.Length && text[i + 1] == 'e' && text[i + 2] == 'l' && text[i + 3] == 's' && text[i + 4] == 'e')
                            {
                                // #else works like #elif: it ends the open group at the previous
                                // line's end and starts a new group at its own keyword.
                                index = i;
                                bool lineFound = false;
                                do
                                {
                                    --index;
                                    if (text[index] == '\n')
                                    {
                                        --index;
                                        lineFound = true;
                                        break;
                                    }
                                } while (Char.IsWhiteSpace(text[index]));
                                if (!lineFound)
                                    index = i;
                                
                                textView.GetLineAndColumn(index, out line, out col);
                                ts4 = new TextSpan();
                                ts4.iStartLine = line;
                                ts4.iStartIndex = col;
                                ts4.iEndLine = line;
                                ts4.iEndIndex = col;
                                this.hiddenScope[path].Add(new TextSpan[] {sharpIfdefs.Pop(),ts4});

                                textView.GetLineAndColumn(i, out line, out col);
                                ts4 = new TextSpan();
                                ts4.iStartLine = line;
                                ts4.iStartIndex = col;
                                ts4.iEndLine = line;
                                ts4.iEndIndex = col + 5;
                                sharpIfdefs.Push(ts4);

                                i = i + 5;
                            }
                            else if (i + 6 <= text.Length && text[i + 1] == 'e' && text[i + 2] == 'n' && text[i + 3] == 'd' && text[i + 4] == 'i' && text[i + 5] == 'f')
                            {
                                // #endif ends the open group the same way but pushes nothing, so
                                // the enclosing directive, if any, is next on the stack.
                                index = i;
                                bool lineFound = false;
                                do
                                {
                                    --index;
                                    if (text[index] == '\n')
                                    {
                                        --index;
                                        lineFound = true;
                                        break;
                                    }
                                } while (Char.IsWhiteSpace(text[index]));
                                if (!lineFound)
                                    index = i;

                                textView.GetLineAndColumn(index, out line, out col);
                                ts5 = new TextSpan();
                                ts5.iStartLine = line;
                                ts5.iStartIndex = col;
                                ts5.iEndLine = line;
                                ts5.iEndIndex = col;
                                this.hiddenScope[path].Add(new TextSpan[] { sharpIfdefs.Pop(), ts5 });
                                i = i + 6;
                            }
                        }
                        else if (text[i].Equals('{'))
                        {
                            textView.GetLineAndColumn(i, out line, out col);
                            braces.Push(new TextSpan
                            {
                                iStartLine = line,
                                iStartIndex = col,
                                iEndLine = line,
                                iEndIndex = col + 1
                            });
                        }
                        else if (text[i].Equals('('))
                        {
                            textView.GetLineAndColumn(i, out line, out col);
                            normalBrackets.Push(new TextSpan
                            {
                                iStartLine = line,
                                iStartIndex = col,
                                iEndLine = line,
                                iEndIndex = col + 1
                        });
                        }
                        else if (text[i].Equals('['))
                        {
                            textView.GetLineAndColumn(i, out line, out col);
                            squareBrackets.Push(new TextSpan
                            {
                                iStartLine = line,
                                iStartIndex = col,
                                iEndLine = line,
                                iEndIndex = col + 1
                        });
                        }
                        else if ("})]".Contains(text[i]))
                        {
                            textView.GetLineAndColumn(i, out line, out col);
                            TextSpan ts6 = new TextSpan
                            {
                                iStartLine = line,
                                iStartIndex = col,
                                iEndLine = line,
                                iEndIndex = col + 1
                            };
                            // A '}' closes the latest '{', and the pair goes to the highlight,
                            // region and brace lists. When no '{' stays open, the whole block is
                            // added to topBraces. Example: for "{ { } }" the inner pair is
                            // recorded first, and only the second '}' empties the stack and adds a
                            // top span. A closer with nothing open is ignored.
                            if (text[i].Equals('}'))
                            {
                                if (braces.Count != 0)
                                {
                                    if (braces.Count > 0)
                                    {
                                        TextSpan ts7 = braces.Pop();
                                        this.highlightBraces[path].Add(new TextSpan[] { ts7, ts6 });
                                        this.hiddenScope[path].Add(new TextSpan[] { ts7, ts6 });
                                        this.braces[path].Add(new TextSpan[] { ts7, ts6 });

                                        if (braces.Count == 0)
                                        {
                                            topBraces[path].Add(new TextSpan
                                                {
                                                    iStartLine = ts7.iStartLine,
                                                    iStartIndex = ts7.iStartIndex,
                                                    iEndLine = ts6.iEndLine,
                                                    iEndIndex = ts6.iEndIndex
                                                });
                                        }
                                    }
                                }
                            }
                            else if (text[i].Equals(')'))
                            {
                                // Parentheses and square brackets feed only highlighting, never
                                // regions or topBraces.
                                if (normalBrackets.Count != 0)
                                {
                                    if (normalBrackets.Count > 0)
                                        this.highlightBraces[path].Add(new TextSpan[] { normalBrackets.Pop(), ts6 });
                                }
                            }
                            else if (text[i].Equals(']'))
                            {
                                if (squareBrackets.Count != 0)
                                    if (squareBrackets.Count > 0)
                                        this.highlightBraces[path].Add(new TextSpan[] { squareBrackets.Pop(), ts6 });

                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Configuration.ExceptionShoot(e);
            }

        }

        /// <summary>
        /// Finds the innermost '{' still open at the end of text, where text is a slice of the
        /// buffer starting at offset oriPos. Adding oriPos turns each index into a buffer offset
        /// for GetLineAndColumn. left gets that brace's one-character span. It is all -1 when every
        /// brace is closed, when text is empty or when the view is null. Example: for "a{b{c}d",
        /// the '{' at 3 is popped by the '}' at 5, so left is the '{' at 1.
        /// </summary>
        public void ParseHiddenScopeLite(IVsTextView textView, int oriPos, string text, out TextSpan left)
        {
            left = new TextSpan();
            left.iStartLine = -1;
            left.iStartIndex = -1;
            left.iEndLine = -1;
            left.iEndIndex = -1;

            if (textView == null || text == "")
                return;

            Stack<TextSpan> braces = new Stack<TextSpan>();

            for (int i = 0; i < text.Length; ++i)
            {
                if (text[i] == '/' && i + 2 < text.Length && text[i + 1] == '*' && text.Substring(i + 2).Contains("*/"))
                {
                    i = text.IndexOf("*/", i + 2) + 1;
                    continue;
                }

                // Line comments are skipped up to their newline. A comment on the last line with
                // no newline after it is scanned as code.
                if (text[i] == '/' && i + 2 < text.Length && text[i + 1] == '/' && text.Substring(i + 2).Contains("\n"))
                {
                    i = text.IndexOf("\n", i + 2);
                    continue;
                }

                // A quote jumps straight to the next quote character, whatever comes before it. A
                // quote with no partner is treated as ordinary text.
                if (text[i] == '"' && i + 1 < text.Length && text.Substring(i + 1).Contains('"'))
                {
                    i = text.IndexOf('"', i + 1);
                    continue;
                }

                if (text[i] == '{')
                {
                    int lintt = 0, intt = 0;
                    textView.GetLineAndColumn(i + oriPos, out lintt, out intt);

                    braces.Push(new TextSpan
                    {
                        iStartLine = lintt,
                        iStartIndex = intt,
                        iEndLine = lintt,
                        iEndIndex = intt + 1
                    });
                }
                else if (text[i] == '}')
                {
                    // A '}' with nothing open is ignored.
                    if (braces.Count > 0)
                        braces.Pop();
                }
            }


            if (braces.Count > 0)
                left = braces.Pop();
        }


        /// <summary>
        /// Rebuilds the global completion list for the path. When DisplayGlobal is set, it finds
        /// the brace block around the caret, asks ParserBase for the symbols visible at that
        /// block's '{', and marks names found among Methods(path) as methods. When DisplayKeyword
        /// is set, the configured keywords follow. Exceptions go to ExceptionShoot and leave the
        /// list partly filled.
        /// </summary>
        public void ParseGlobalDeclarations(IVsTextView textView, Source source)
        {
            try
            {
                if (source == null) return;
                string path = source.GetFilePath();
                if (path == null || path == "") return;

                if (!globalDeclarations.ContainsKey(path))
                    globalDeclarations.Add(path, new List<HDeclaration>());
                else
                    globalDeclarations[path].Clear();

                if (Configuration.DisplayGlobal)
                {
                    int num = 0;
                    int lin = 0, index = 0;
                    textView.GetCaretPos(out lin, out index);
                    // If DisplayGlobal is set but ParseHiddenScope has not run for this path, the
                    // method returns with the list empty and no keywords added.
                    if (!braces.ContainsKey(path))
                    {
                        return;
                    }

                    // Iterates a copy of the brace list. Pairs were stored in closing order, so
                    // the first pair that strictly contains the caret is the innermost block
                    // around it, and the query point moves to that block's '{'. Outside every
                    // block, the caret position itself is used.
                    TextSpan[][] tspans = new TextSpan[braces[path].Count][];
                    braces[path].CopyTo(tspans);
                    List<TextSpan[]> tspanList = tspans.ToList();
                    foreach (TextSpan[] tspan in tspanList)
                    {
                        TextSpan second = new TextSpan();
                        second.iStartLine = tspan[0].iStartLine;
                        second.iStartIndex = tspan[0].iStartIndex;
                        second.iEndLine = tspan[1].iEndLine;
                        second.iEndIndex = tspan[1].iEndIndex;
                        if (TextSpanHelper.ContainsExclusive(second, lin, index))
                        {
                            lin = second.iStartLine;
                            index = second.iStartIndex;
                            break;
                        }
                    }

                    // ParserBase takes 1-based rows and columns, hence the + 1, and a return of 0
                    // means success. The count call sizes the array that GetVarList fills. The
                    // final argument is 1 here and 0 in ParseLocalDeclarations.
                    if (ParserBase.GetVarCount(source.GetFilePath(), lin + 1, index + 1, ref num, 1) == 0)
                    {
                        ParserBase.SymInfo[] si = new ParserBase.SymInfo[num];
                        if (ParserBase.GetVarList(source.GetFilePath(), lin + 1, index + 1, si, num, 1) == 0)
                        {
                            variables.Clear();
                            foreach (ParserBase.SymInfo info in si)
                            {
                                // A name equal to a known function name gets 72 as the second
                                // HDeclaration argument and stays out of variables. Any other name
                                // gets 42 and is added to variables.
                                string str = GetStr(info.NameSID);
                                //validate method name
                                HDeclaration declaration = null;
                                if (this.Methods(path) != null)
                                {
                                    // The break leaves only the inner loop, so the remaining lists
                                    // in the map are still searched.
                                    foreach (List<Method> methods_file in this.Methods(path).Values)
                                    {
                                        foreach (Method method in methods_file)
                                        {
                                            if (method.Name == str)
                                            {
                                                declaration = new HDeclaration(str, 72, GetStr(info.SymType), 1);
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (declaration == null)
                                {
                                    declaration = new HDeclaration(str, 42, GetStr(info.SymType), 1);
                                    variables.Add(str);
                                }
                                globalDeclarations[path].Add(declaration);
                            }
                        }
                    }

                }
                if (Configuration.DisplayKeyword)
                {
                    // Keywords are added after any symbols, with 62 as the second argument and the
                    // keyword itself as the third.
                    foreach (string keyword in Configuration.Keywords)
                        globalDeclarations[path].Add(new HDeclaration(keyword, 62, keyword, 1));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Configuration.ExceptionShoot(e);
            }
        }

        /// <summary>
        /// Rebuilds the local completion list for the path. It does so only when DisplayLocal is
        /// set and the caret lies strictly inside a brace pair from the braces cache. Symbols come
        /// from ParserBase at the '{' of the innermost such block, using 1-based positions and
        /// final argument 0. A nonzero return from either ParserBase call leaves the list empty,
        /// and a caret outside every block queries nothing.
        /// </summary>
        public void ParseLocalDeclarations(IVsTextView textView, Source source)
        {
            try
            {
                if (source == null)
                    return;
                string path = source.GetFilePath();
                if (path == null || path == "")
                    return;

                if (!localDeclarations.ContainsKey(path))
                    localDeclarations.Add(path, new List<HDeclaration>());
                else
                    localDeclarations[path].Clear();

                if (Configuration.DisplayLocal)
                {
                    int num = 0;
                    int lin = 0, index = 0;
                    textView.GetCaretPos(out lin, out index);
                    if (!braces.ContainsKey(path))
                    {
                        return;
                    }

                    TextSpan[][] tspans = new TextSpan[braces[path].Count][];
                    braces[path].CopyTo(tspans);
                    List<TextSpan[]> tspanList = tspans.ToList();
                    foreach (TextSpan[] tspan in tspanList)
                    {
                        TextSpan second = new TextSpan();
                        second.iStartLine = tspan[0].iStartLine;
                        second.iStartIndex = tspan[0].iStartIndex;
                        second.iEndLine = tspan[1].iEndLine;
                        second.iEndIndex = tspan[1].iEndIndex;
                        if (TextSpanHelper.ContainsExclusive(second, lin, index))
                        {
                            lin = second.iStartLine;
                            index = second.iStartIndex;
                            if (ParserBase.GetVarCount(path, lin + 1, index + 1, ref num, 0) != 0)
                                break;
                            ParserBase.SymInfo[] si = new ParserBase.SymInfo[num];
                            if (ParserBase.GetVarList(path, lin + 1, index + 1, si, num, 0) != 0)
                                break;
                            // variables is cleared only once a block and its symbols have been
                            // found, so a failed query keeps the previous names.
                            variables.Clear();
                            foreach (ParserBase.SymInfo info in si)
                            {
                                string str = GetStr(info.NameSID);
                                // Every local symbol gets 42 and is added to variables; no check
                                // against function names is made here.
                                HDeclaration declaration = declaration = new HDeclaration(str, 42, GetStr(info.SymType), 0);
                                variables.Add(str);
                                localDeclarations[path].Add(declaration);
                            }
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
        /// Fills outDeclarations with the members ParserBase reports for context at the given
        /// position. The buffer holds 100 entries, and num reports how many were filled. The list
        /// is sorted with HDeclaration's default comparison. Empty context or filename, a nonzero
        /// return, or an exception each give an empty list, never null.
        /// </summary>
        public void ParseMembers(string context, string filename, int line, int column, out List<HDeclaration> outDeclarations)
        {
            List<HDeclaration> declarations = new List<HDeclaration>();

            try
            {
                ParserBase.SymInfo[] si = new ParserBase.SymInfo[100];
                int num = 0;
                if (context != "" && filename != "")
                {
                    if (ParserBase.GetMemberList(context, filename, line, column, si, ref num) == 0)
                    {
                        for (int i = 0; i < num; ++i)
                        {
                            declarations.Add(new HDeclaration(GetStr(si[i].NameSID), 42, GetStr(si[i].SymType), 0));
                        }
                        declarations.Sort();
                    }
                }
            }
            catch (System.Exception ex)
            {
                Console.Write(ex.Message);
                Configuration.ExceptionShoot(ex);
            }

            outDeclarations = declarations;
        }

        /// <summary>
        /// Asks ParserBase for every function it knows in Filename and replaces
        /// this.methods[Filename] with a new map that groups them by the file each one starts in.
        /// For each function it collects the parameters, builds display text, and converts the
        /// start and end positions. ParseStrangeFiles calls this right after ParseAll for the same
        /// file. When GetFuncCount returns nonzero, the old entry stays.
        /// </summary>
        public void ParseMethod(string Filename)
        {
            try
            {


                // Built locally and stored only at the end, so an exception midway leaves the
                // earlier map in place.
                Dictionary<string, List<Method>> methods = new Dictionary<string, List<Method>>();
                int num = 0;
                if (ParserBase.GetFuncCount(Filename, ref num) == 0)
                {
                    ParserBase.FuncSym[] funcs = new ParserBase.FuncSym[num];
                    ParserBase.GetFuncList(Filename, funcs, num);
                    foreach (ParserBase.FuncSym funcsym in funcs)
                    {
                        ParserBase.FuncSym funcSym = funcsym;
                        ParserBase.SymInfo[] paras = new ParserBase.SymInfo[funcSym.ParaCount];
                        string funName = GetStr(funcSym.NameSID);
                        string dropDownDisplay = "";
                        ParserBase.GetParaList(Filename, funName, paras, funcSym.ParaCount);
                        Method method = new Method();
                        method.Name = funName;
                        method.Type = GetStr(funcSym.RetType);
                        method.Parameters = new List<Parameter>();
                        // Example: a function f returning int with parameters of types char* and
                        // long gives DropDownDisplay "f (char*, long)" and Description "int f
                        // (char*, long)". With no parameters the display is "f ()". The Substring
                        // call removes the trailing ", " before the ')' is added.
                        dropDownDisplay = dropDownDisplay + funName + " (";
                        if (funcSym.ParaCount == 0)
                        {
                            dropDownDisplay = dropDownDisplay + ")";
                        }
                        else
                        {
                            foreach (ParserBase.SymInfo info in paras)
                            {
                                Parameter item = new Parameter();
                                item.Name = GetStr(info.NameSID);
                                item.Display = GetStr(info.SymType);
                                method.Parameters.Add(item);
                                dropDownDisplay = dropDownDisplay + GetStr(info.SymType) + ", ";
                            }
                            dropDownDisplay = dropDownDisplay.Substring(0, dropDownDisplay.Length - 2) + ")";
                        }
                        method.DropDownDisplay = dropDownDisplay;
                        method.Description = GetStr(funcSym.RetType) + " " + dropDownDisplay;
                        // ParserBase rows and columns are 1-based and TextSpan is 0-based, hence
                        // the - 1 on all four values.
                        method.span = new TextSpan
                        {
                            iStartLine = funcSym.Start.Row - 1,
                            iStartIndex = funcSym.Start.Col - 1,
                            iEndLine = funcSym.End.Row - 1,
                            iEndIndex = funcSym.End.Col - 1
                        };
                        // Groups by the file named in the function's start position; Methods looks
                        // these keys up when it is given a .h name.
                        string key = GetStr(funcSym.Start.FileSID);
                        if (!methods.ContainsKey(key))
                        {
                            methods.Add(key, new List<Method>());
                        }
                        methods[key].Add(method);
                    }
                    // Whether or not the key existed, the entry ends up holding the new map.
                    if (!this.methods.ContainsKey(Filename))
                    {
                        this.methods.Add(Filename, new Dictionary<string, List<Method>>());
                    }
                    this.methods[Filename] = methods;
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
                Configuration.ExceptionShoot(ex);
            }
        }

        #region define

        /// <summary>
        /// Clears the shared cache, after which GetStr asks ParserBase again for every id.
        /// </summary>
        public static void CleanStrs()
        {
            lock (str_tbl)
            {
                str_tbl.Clear();
            }
        }

        /// <summary>
        /// Returns the string for a ParserBase symbol id. It calls SIDtoString only on a cache miss
        /// and keeps the answer for all instances. The lock covers lookup, conversion and insert,
        /// so two threads cannot convert or store at the same time. The builder starts with room
        /// for 512 characters for SIDtoString to fill.
        /// </summary>
        public static string GetStr(int SID)
        {
            lock (str_tbl)
            {
                if (str_tbl.ContainsKey(SID))
                    return (string)str_tbl[SID];

                StringBuilder sBuf = new StringBuilder(512);
                ParserBase.SIDtoString(SID, sBuf);
                str_tbl[SID] = sBuf.ToString();

                return sBuf.ToString();
            }
        }

        #endregion



        #region  highlight

        /// <summary>
        /// Parses all files of the file's project once. Only a project listed in ParsedProject with
        /// a false flag is parsed, and the flag is then set to true so later calls do nothing. A
        /// file with no project (empty name), or a project missing from ParsedProject, is skipped.
        /// ParseStrangeFiles catches its own exceptions, so the flag is set even when parsing
        /// stopped partway.
        /// </summary>
        public void PreParseAll(EVMERIALanguageService language_service, string filename)
        {
            string current_project = GetCurrentProject(language_service, filename);
            if (EVMERIALanguageService.ParsedProject.ContainsKey(current_project))
            {
                if (!EVMERIALanguageService.ParsedProject[current_project])
                {
                    ParseStrangeFiles(language_service, current_project);
                    EVMERIALanguageService.ParsedProject[current_project] = true;
                }
            }
        }
        #endregion;


        #region Quickinfo

        /// <summary>
        /// Builds quick-info text for identifier. A function name found in the methods cache of any
        /// of ProjectFiles returns that method's Description at once. Otherwise ParserBase looks up
        /// the definition at the 1-based position and the type string is returned. When that string
        /// is empty, the definition line's text is used instead, blanked if it contains "struct".
        /// Null means no definition was found or an exception occurred.
        /// </summary>
        public string ParseVariable(EVMERIALanguageService language_service, string identifier, int row, int col, string filename, string[] ProjectFiles)
        {
            try
            {
                int num = 0;
                foreach (string file in ProjectFiles)
                {
                    if (this.Methods(file) != null)
                    {
                        foreach (List<Method> methods_file in this.Methods(file).Values)
                        {
                            foreach (Method method in methods_file)
                            {
                                if (method.Name == identifier)
                                {
                                    return method.Description;
                                }
                            }
                        }
                    }
                }
                ParserBase.SymInfo[] sym = new ParserBase.SymInfo[1];
                // Only the first slot is read, and a nonzero num is taken as a found definition.
                ParserBase.GetSymDef(filename, identifier, row + 1, col + 1, ref num, ref sym[0]);
                if (num != 0)
                {
                    string hoverText = GetStr(sym[0].SymType);
                    if (string.Equals(hoverText, ""))
                    {
                        if (language_service != null)
                        {
                            // The definition line comes from the open buffer when there is one,
                            // read at Row - 1 because lines there are 0-based. Otherwise the file
                            // is read from disk in code page 936 up to line Row, keeping the last
                            // line read.
                            Source source = language_service.GetSource(GetStr(sym[0].Pos.FileSID));
                            if (source != null)
                            {
                                hoverText = source.GetLine(sym[0].Pos.Row - 1);
                            }
                            else
                            {
                                // A file that cannot be opened makes the StreamReader constructor
                                // throw, and the catch turns that into a null result.
                                using (System.IO.StreamReader reader = new System.IO.StreamReader(GetStr(sym[0].Pos.FileSID), Encoding.GetEncoding(936)))
                                {
                                    if (System.IO.File.Exists(GetStr(sym[0].Pos.FileSID)))
                                    {
                                        for (int i = 0; i < sym[0].Pos.Row; i++)
                                        {
                                            hoverText = reader.ReadLine();
                                        }
                                    }
                                }
                            }
                        }
                        // ToLower makes the match case-insensitive, so a line with "Struct" or
                        // "STRUCT" is blanked too.
                        if (hoverText.ToLower().Contains("struct"))
                        {
                            hoverText = "";
                        }
                    }
                    return hoverText;
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace + " : " + ex.Message);
                Configuration.ExceptionShoot(ex);
            }
            return null;
        }

        #endregion

        #region other utility

        /// <summary>
        /// Feeds every file of the project to ParserBase in turn: wait for compile, set the file
        /// name, set the text, parse, then refresh the methods cache through ParseMethod. ParseAll
        /// works on the name and text set just before it, and ParseMethod then queries the file
        /// just parsed. An exception stops the loop, so later files are not parsed. An empty
        /// project name does nothing.
        /// </summary>
        protected void ParseStrangeFiles(EVMERIALanguageService language_service, string project)
        {
            try
            {
                if (project == "") return;
                foreach (string projFile in language_service.ProjectFiles()[project])
                {
                    EVMERIALanguageService.WaitForCompile();
                    Source src = language_service.GetSource(projFile);
                    ParserBase.SetFilename(projFile);
                    if (src != null)
                    {
                        // An open file's buffer text is used. In both branches "\r\n" becomes "\n"
                        // before ParserBase receives the text.
                        ParserBase.SetText(src.GetText().Replace("\r\n", "\n"));
                    }
                    else
                    {
                        //处理File is in use的问题
                        string text = System.IO.File.ReadAllText(projFile, Encoding.GetEncoding(936));

                        // Text read from disk as code page 936 gets the same line-ending
                        // conversion as buffer text.
                        text = text.Replace("\r\n", "\n");
                        ParserBase.SetText(text);
                    }
                    ParserBase.ParseAll();
                    ParseMethod(projFile);
                }
            }
            catch (Exception e)
            {
                Configuration.ExceptionShoot(e);
            }
        }

        /// <summary>
        /// Returns the first project whose list contains the file, matched by exact path string. .c
        /// files are looked up in ProjectFiles and .h files in HeadFiles, with the extension
        /// compared case-insensitively. Any other file, or one in no project, gives an empty
        /// string, and ParseStrangeFiles returns at once for that.
        /// </summary>
        public string GetCurrentProject(EVMERIALanguageService language_service, string file)
        {
            if (System.IO.Path.GetExtension(file).ToLower() == ".c")
            {
                foreach (string proj in language_service.ProjectFiles().Keys)
                {
                    if (language_service.ProjectFiles()[proj].Contains(file))
                    {
                        return proj;
                    }
                }
            }
            if (System.IO.Path.GetExtension(file).ToLower() == ".h")
            {
                foreach (string proj in language_service.HeadFiles().Keys)
                {
                    if (language_service.HeadFiles()[proj].Contains(file))
                    {
                        return proj;
                    }
                }
            }
            return "";
        }

        public void ParseGoTo(string file, string identifier, int line, int col, int currentLine, int currentIndex, EVMERIALanguageService language_service)
        {
            string project = GetCurrentProject(language_service, file);

            int count = 0;
            // GetSource has to find an open source for file; curt_line is the 0-based line the
            // lookup is made on.
            string curt_line = language_service.GetSource(file).GetLine(line);
            ParserBase.SymInfo[] sym = new ParserBase.SymInfo[1];
            if (!curt_line.Contains("#undef"))
                ParserBase.GetSymDef(file, identifier, line + 1, col + 1, ref count, ref sym[0]);
            else
                ParserBase.GetSymDef(file, identifier, line + 1, 1, ref count, ref sym[0]);

            //find the def file and position
            if (count != 0)
            {
                this.gotoSpan.iStartIndex = sym[0].Pos.Col - 1;
                this.gotoSpan.iEndIndex = sym[0].Pos.Col - 1 + identifier.Length;

                this.gotoSpan.iStartLine = this.gotoSpan.iEndLine = sym[0].Pos.Row - 1;

                this.gotoFile = GetStr(sym[0].Pos.FileSID);
                this.gotoFind = true;
                return;
            }

            //do not find the def file and position
            this.gotoSpan.iStartIndex = this.gotoSpan.iEndIndex = currentIndex;
            this.gotoSpan.iStartLine = this.gotoSpan.iEndLine = currentLine;
            this.gotoFile = file;
            this.gotoFind = false;
        }

        /// <summary>
        /// Collects every reference to symbolName that ParserBase reports, each with its file,
        /// 1-based line and column, name length and line text. The position is made 1-based after
        /// the current line is read, and on an "#undef" line column 1 is used, as in ParseGoTo. The
        /// count call sizes the array for the list call, which uses the same coordinates.
        /// Exceptions go to ExceptionShoot and keep the results gathered so far.
        /// </summary>
        public void ParseSymbol(string symbolName, string file_name, string source, int line, int index, IServiceProvider service,
            out List<symbol> results)
        {
            EVMERIALanguageService language_service = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
            Source src = language_service.GetSource(file_name);
            string curt_line = src.GetLine(line);
            ++line;
            ++index;

            string project = GetCurrentProject(language_service, file_name);
            results = new List<symbol>();

            try
            {
                int num = 0;
                if (!curt_line.Contains("#undef"))
                    ParserBase.GetSymRefCount(file_name, symbolName, line, index, ref num);
                else
                    ParserBase.GetSymRefCount(file_name, symbolName, line, 1, ref num);
                // num comes from GetSymRefCount for the same name and position, so the array
                // matches what GetSymRefList fills.
                ParserBase.PosInfo[] sr = new ParserBase.PosInfo[num];
                if (!curt_line.Contains("#undef"))
                    ParserBase.GetSymRefList(file_name, symbolName, line, index, sr, num);
                else
                    ParserBase.GetSymRefList(file_name, symbolName, line, 1, sr, num);

                foreach (ParserBase.PosInfo pos in sr)
                {
                    symbol sym = new symbol();

                    //get filename
                    sym.filename = GetStr(pos.FileSID);

                    //get line
                    sym.line = pos.Row;

                    //get col & length & source
                    sym.col = pos.Col;
                    // length is the searched name's length, not a value taken from ParserBase.
                    sym.length = symbolName.Length;

                    //get line content
                    EVMERIALanguageService lans = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                    Source src2 = lans.GetSource(sym.filename);
                    if (src2 != null)
                    {
                        // sym.line is 1-based, so the buffer is read at sym.line - 1. A closed
                        // file is read from disk in code page 936 up to that line.
                        sym.source = src2.GetLine(sym.line - 1);
                    }
                    else
                    {
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(sym.filename, Encoding.GetEncoding(936)))
                        {
                            if (System.IO.File.Exists(sym.filename))
                            {
                                for (int i = 0; i < sym.line; i++)
                                {
                                    sym.source = reader.ReadLine();
                                }
                            }
                        }
                    }
                    // Tabs become four spaces in the stored line text.
                    sym.source = sym.source.Replace("\t", "    ");

                    //check whether the result include the same tuple, if so ignore it
                    bool same = false;
                    // A linear scan over results keeps only the first reference seen at each file,
                    // line and column, so n references cost up to n squared comparisons.
                    for (int i = 0; i < results.Count; ++i)
                    {
                        if (results[i].filename == sym.filename &&
                            results[i].line == sym.line &&
                            results[i].col == sym.col)
                        {
                            same = true;
                            break;
                        }
                    }
                    if (!same)
                        results.Add(sym);
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
                Configuration.ExceptionShoot(e);
            }
        }


        #endregion


    }
}
