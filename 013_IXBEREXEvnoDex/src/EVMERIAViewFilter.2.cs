/*
 * Extends the editor view filter for one language so that it steps into editor commands before and
 * after they run. HandlePreExec and HandlePostExec react to typed characters, Return and edit
 * commands. They close or refresh the completion list, move the caret to a computed indent, and
 * start background parse requests. They also raise the static flags DropDownBars.refillDropMethods
 * and EVMERIALanguageService.enter_check, which other code reads after a buffer change.
 * QueryCommandStatus sets which commands are shown or enabled from the debugger state, the caret
 * token and the parser's span tables, and ExecCommand carries out run-to-cursor, temp-folder
 * backups on save, brace highlighting, number selection and word completion. SetService must run
 * before any handler that uses the stored service provider.
 */
#define DEBUG
using System;
using Microsoft.VisualStudio.Package;
using System.IO;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System.Diagnostics;
using Microsoft.VisualStudio;
using EnvDTE;
using System.IO.Ports;
using System.Windows.Forms;
using draleLia.iDebugEngine;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OLECMDF = Microsoft.VisualStudio.OLE.Interop.OLECMDF;

namespace IXBEREX.EvnoDex
{
    public class EVMERIAViewFilter : ViewFilter
    {
        /// <summary>
        /// Static, so one SetCodeFormat call affects every open view. While true, typing '}' and
        /// pressing Return move the caret to a computed indent.
        /// </summary>
        private static bool codeFormat = true;
        /// <summary>
        /// Static and shared by all views. While true, the Return handler in HandlePostExec skips
        /// auto-indent. The next typed character clears it in HandlePreExec.
        /// </summary>
        private static bool fromDeclaration = false;
        /// <summary>
        /// Stays null until SetService is called. Each handler that dereferences it does so inside
        /// a try block, so a missing provider ends in Configuration.ExceptionShoot rather than an
        /// unhandled exception.
        /// </summary>
        private System.IServiceProvider service;

        /// <summary>
        /// Stores the provider that the handlers use to look up the language service, DTE, the text
        /// manager, the code definition view and the UI shell.
        /// </summary>
        public void SetService(System.IServiceProvider site)
        {
            service = site;
        }

        /// <summary>
        /// A per-instance configuration object. In this class only its StepOut property is read, in
        /// QueryCommandStatus, to enable or grey out Step Out.
        /// </summary>
        private global::Configuration.DebugConfig debug_config = new global::Configuration.DebugConfig();
        /// <summary>
        /// Adds no state of its own. The code window manager and text view go straight to the base
        /// filter, which exposes them as Source and TextView.
        /// </summary>
        public EVMERIAViewFilter(CodeWindowManager mgr, IVsTextView view)
            : base(mgr, view)
        {
        }

        /// <summary>
        /// Writes the static field, so the new setting applies at once to every filter instance and
        /// not just this view.
        /// </summary>
        public static void SetCodeFormat(bool flag)
        {
            codeFormat = flag;
        }

        /// <summary>
        /// Set from outside. The flag holds until the next typed character, so it blocks
        /// auto-indent only for a Return that arrives before any typing.
        /// </summary>
        public static void SetDeclarationFlag(bool flag)
        {
            fromDeclaration = flag;
        }

        /// <summary>
        /// Runs before the editor applies the command, so typed text is not yet in the buffer. It
        /// returns false and skips the base handler when there is no Source or completion set, or
        /// when an exception is caught. Otherwise it returns the base result.
        /// </summary>
        public override bool HandlePreExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            try
            {
                EVMERIALanguageService handle = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                // Every branch below uses Source.CompletionSet, so a view without a completion set
                // falls through to the else branch and never reaches the base handler.
                if (Source != null && Source.CompletionSet != null)
                {
                    DTE dte = service.GetService(typeof(SDTE)) as DTE;
                    // Only the VSStd2K command group is inspected here. Commands from other groups
                    // go straight to base.HandlePreExec.
                    if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
                    {
                        switch ((VSConstants.VSStd2KCmdID)nCmdId)
                        {
                            case VSConstants.VSStd2KCmdID.TYPECHAR:
                                // pvaIn points to a VARIANT that holds the typed character. A zero
                                // pointer means there is nothing to decode, so the whole
                                // typed-character branch is skipped.
                                if (pvaIn != IntPtr.Zero)
                                {
                                    // Every typed character clears this DropDownBars flag,
                                    // whatever the character is.
                                    DropDownBars.detectDropMethods = false;
                                    // Clearing the flag here means a Return pressed after any
                                    // typing gets auto-indent again.
                                    if (fromDeclaration) fromDeclaration = false;
                                    char ch = Variant.ToVariant(pvaIn).ToChar();
                                    // Letters, digits, '_' and '#' count as part of an identifier
                                    // and keep the list open. Any other character closes it before
                                    // it is inserted. For example, typing '(' after "pri" closes
                                    // the list, while typing 'n' keeps it.
                                    if (Source.CompletionSet.IsDisplayed && !char.IsLetterOrDigit(ch) && ch != '_' && ch != '#')
                                    {

                                        Source.CompletionSet.Close();
                                    }
                                    // Handles '}' before it is inserted: the caret moves to the
                                    // indent of the line that opens the block, so the brace lands
                                    // at the outer level.
                                    if (ch == '}' && codeFormat)
                                    {
                                        // Marks the method drop-down for refilling, because a
                                        // closing brace changes the block structure.
                                        DropDownBars.refillDropMethods = true;
                                        int currentLine, currentIndex;
                                        TextView.GetCaretPos(out currentLine, out currentIndex);
                                        string path = Source.GetFilePath();
                                        // A one-character placeholder at the caret.
                                        // ParseHiddenScopeLite overwrites it through its out
                                        // parameter with the span of the enclosing scope, and
                                        // iStartLine may come back as -1.
                                        TextSpan span = new TextSpan()
                                        {
                                            iStartLine = currentLine,
                                            iStartIndex = currentIndex,
                                            iEndLine = currentLine,
                                            iEndIndex = currentIndex + 1
                                        };
                                        EVMERIALanguageService handlex = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                                        // Records whether a top-level brace region held the caret,
                                        // so that the whole-file parse below runs only as a
                                        // fallback.
                                        bool parsedFromTopBrace = false;
                                        // TopBraces maps a file path to the spans of its top-level
                                        // brace blocks. If the caret is inside one, only that
                                        // block is reparsed, from its start up to column 0 of the
                                        // caret line, so the current line is not included.
                                        if (handlex.Parser().TopBraces.ContainsKey(path))
                                        {
                                            List<TextSpan> list = handlex.Parser().TopBraces[path];
                                            for (int i = 0; i < list.Count; i++)
                                            {
                                                if (TextSpanHelper.ContainsInclusive(list[i], currentLine, currentIndex))
                                                {
                                                    // The first argument is the character offset of the
                                                    // block start, which is needed because the text
                                                    // passed in starts there and not at the top of the
                                                    // file.
                                                    handlex.Parser().ParseHiddenScopeLite(TextView, Source.GetPositionOfLineIndex(list[i].iStartLine, list[i].iStartIndex),
                                                        Source.GetText(list[i].iStartLine, list[i].iStartIndex, currentLine, 0), out span);
                                                    parsedFromTopBrace = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (!parsedFromTopBrace)
                                        {
                                            handlex.Parser().ParseHiddenScopeLite(TextView, 0, Source.GetText(0, 0, currentLine, 0), out span);
                                        }

                                        // lineText is the caret line. lineUpText is the line where
                                        // the enclosing scope starts, and stays empty when the
                                        // parser reports no start line (-1).
                                        string lineText = Source.GetLine(currentLine);
                                        string lineUpText = "";
                                        if( span.iStartLine >= 0 )
                                            lineUpText = Source.GetLine(span.iStartLine);
                                        int indentInside = 0;
                                        // calculateIndent returns the leading indent plus
                                        // SpaceIndent and sets indentInside to SpaceIndent, so the
                                        // subtraction leaves the opening line's own leading
                                        // indent. Example with TabSize 4, SpaceIndent 4 and
                                        // opening line "\t  if (x) {": 4+2+4 = 10, then 10-4 = 6.
                                        int indentOutside = (lineUpText == "" ? 0 : calculateIndent(lineUpText, out indentInside));
                                        indentOutside = indentOutside - indentInside;
                                        // Re-indents only when the brace is typed on a different
                                        // line from the scope start and the parser returned a
                                        // valid span. A '}' on the opening line itself is left as
                                        // typed.
                                        if (currentLine != span.iStartLine && span.iStartLine != -1 && span.iEndIndex != -1)
                                        {
                                            // On an empty line there is nothing to delete, so only
                                            // the caret moves, to the outer indent.
                                            if (lineText == "")
                                            {
                                                TextView.SetCaretPos(currentLine, indentOutside);
                                            }
                                            else
                                            {
                                                string str = lineText;
                                                char[] trimChars = { '\t', ' ' };
                                                // A line of only tabs and spaces is cleared first,
                                                // so the brace does not sit after stale whitespace.
                                                // A line that holds other text keeps the caret where
                                                // it is.
                                                if (str.Trim(trimChars) == "")
                                                {
                                                    Source.SetText(currentLine, 0, currentLine, lineText.Length, "");
                                                    TextView.SetCaretPos(currentLine, indentOutside);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Ends the typed-character case. Characters other than '}' reach
                                // the base handler with only the completion list and flag changes
                                // above.
                                break;
                            case VSConstants.VSStd2KCmdID.COMMENT_BLOCK:
                            case VSConstants.VSStd2KCmdID.UNCOMMENT_BLOCK:
                            case VSConstants.VSStd2KCmdID.COMMENTBLOCK:
                            case VSConstants.VSStd2KCmdID.UNCOMMENTBLOCK:
                                // Commenting or uncommenting a block changes text without a typed
                                // character, so both shared flags are raised here to trigger the
                                // same refresh that edits do.
                                EVMERIALanguageService.enter_check = true;
                                DropDownBars.refillDropMethods = true;
                                break;
                        }
                    }
                }
                else
                    return false;

                // Reached for every command that passed the Source check, whether or not a case
                // above matched, so default editor handling still runs.
                return base.HandlePreExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
            }
            catch (System.Exception err)
            {
                // Reports the exception and returns false, so a failure in this filter does not
                // surface as an unhandled exception.
                Configuration.ExceptionShoot(err);
                return false;
            }
        }

        /// <summary>
        /// Runs after the editor applied the command, so a typed character or new line is already
        /// in the buffer. Unlike HandlePreExec, a caught exception still reaches the base handler
        /// at the end. Only a missing Source or completion set returns early.
        /// </summary>
        public override void HandlePostExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut, bool bufferWasChanged)
        {
            try
            {
                if (Source != null && Source.CompletionSet != null)
                {
                    if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
                    {
                        if (nCmdId == (uint)VSConstants.VSStd2KCmdID.TYPECHAR && pvaIn != IntPtr.Zero)
                        {
                            // With OutputRuntime on, a timestamp is written at the start and end
                            // of character handling to time completion work.
                            if (Configuration.OutputRuntime)
                                Console.WriteLine("[ViewFilter]Begin TYPECHAR : " + DateTime.Now);
                            char ch = Variant.ToVariant(pvaIn).ToChar();
                            // With DisplayMembers on, a letter, '_' or '#' either narrows an open
                            // list or opens a new one. Digits do not open the list, unlike the
                            // close rule in HandlePreExec, which keeps it open for digits.
                            if (Configuration.DisplayMembers)
                            {
                                if (char.IsLetter(ch) || ch == '_' || ch == '#')
                                {
                                    if (Source.CompletionSet.IsDisplayed)
                                    {
                                        int line, col;
                                        TextView.GetCaretPos(out line, out col);
                                        TokenInfo tokenInfo = Source.GetTokenInfo(line, col);
                                        // TokenInfo.EndIndex is inclusive, hence the +1. For a
                                        // token "pri" at columns 4 to 6 this reads GetText(line,
                                        // 4, line, 7).
                                        string partialName = Source.GetText(line, tokenInfo.StartIndex, line, tokenInfo.EndIndex + 1);
                                        int index;
                                        bool selectList;
                                        // Passes the partial word to the declarations so the
                                        // best-matching entry is picked while the list stays open.
                                        Source.CompletionSet.Declarations.GetBestMatch(partialName, out index, out selectList);
                                    }
                                    else
                                    {
                                        int line, col;
                                        TextView.GetCaretPos(out line, out col);
                                        TokenInfo TInfo = Source.GetTokenInfo(line, col);
                                        // No list is showing, so a member-list parse starts from
                                        // the token under the caret.
                                        Source.Completion(TextView, TInfo, ParseReason.DisplayMemberList);

                                    }

                                }
                            }
                            else
                            {
                                // With DisplayMembers off, any list that is still open is closed
                                // after each typed character.
                                if (Source.CompletionSet.IsDisplayed)
                                {
                                    Source.CompletionSet.Close();
                                }
                            }
                            if (Configuration.OutputRuntime)
                                Console.WriteLine("[ViewFilter]End   TYPECHAR : " + DateTime.Now);
                            // After '{' or '}' is in the buffer, a Check parse is requested so the
                            // language service can update its brace and scope data, including the
                            // TopBraces table that HandlePreExec reads.
                            if (ch == '}' || ch == '{')
                            {
                                int line, col;
                                TextView.GetCaretPos(out line, out col);
                                TokenInfo tokenInfo = Source.GetTokenInfo(line, col);
                                DropDownBars.refillDropMethods = true;
                                EVMERIALanguageService handle = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                                // The request carries the caret position, its token and this
                                // file's path. The ParseReason.Check value tells the language
                                // service what the request is for.
                                ParseRequest req = new ParseRequest(line, col, tokenInfo, null, Source.GetFilePath(), ParseReason.Check, TextView, null, false);
                                if (handle != null) handle.BeginParse(req, null);
                            }
                            // Set after every typed character, so the language service sees that
                            // the buffer changed.
                            EVMERIALanguageService.enter_check = true;
                        }
                        // Handles Return after the new line exists. The caret is on the new line
                        // and the line above it is the one the user just left.
                        if (nCmdId == (uint)VSConstants.VSStd2KCmdID.RETURN && codeFormat && !fromDeclaration)
                        {
                            int currentLine, currentIndex;
                            TextView.GetCaretPos(out currentLine, out currentIndex);
                            DropDownBars.refillDropMethods = true;
                            EVMERIALanguageService.enter_check = true;

                            string lineUpText = "";
                            string lineDownText = "";
                            if (currentLine > 0)
                            {
                                lineUpText = Source.GetLine(currentLine - 1);
                                lineDownText = Source.GetLine(currentLine);

                                // flagUp is true only when the previous line contains '{' and has
                                // nothing but whitespace and '{'. flagDown is true when the new
                                // line is empty or holds only whitespace and '{'. For example, "
                                // {" followed by Return gives an empty new line, and the caret
                                // moves to 4+4 = 8.
                                bool flagUp = lineUpText.Contains("{");
                                bool flagDown = true;
                                foreach (char ch in lineUpText)
                                {
                                    if (!(char.IsWhiteSpace(ch) || ch.Equals('{')))
                                    {
                                        flagUp = false;
                                        break;
                                    }
                                }
                                foreach (char ch in lineDownText)
                                {
                                    if (!(char.IsWhiteSpace(ch) || ch.Equals('{')))
                                    {
                                        flagDown = false;
                                        break;
                                    }
                                }

                                if (flagUp && flagDown)
                                {
                                    int indentInside = 0;
                                    // Here the full result of calculateIndent is used, leading
                                    // indent plus SpaceIndent, so the new line is indented one
                                    // level deeper than the brace line.
                                    TextView.SetCaretPos(currentLine, calculateIndent(lineUpText, out indentInside));
                                }
                            }
                        }
                        // These edits change text without a typed character or Return, so both
                        // flags are raised the same way as for typed input.
                        switch ((VSConstants.VSStd2KCmdID)nCmdId)
                        {
                            case VSConstants.VSStd2KCmdID.BACKSPACE:
                            case VSConstants.VSStd2KCmdID.DELETE:
                            case VSConstants.VSStd2KCmdID.BACKTAB:
                            case VSConstants.VSStd2KCmdID.TAB:
                            case VSConstants.VSStd2KCmdID.INDENT:
                            case VSConstants.VSStd2KCmdID.UNINDENT:
                            case VSConstants.VSStd2KCmdID.UNDO:
                            case VSConstants.VSStd2KCmdID.REDO:
                                EVMERIALanguageService.enter_check = true;
                                DropDownBars.refillDropMethods = true;
                                break;
                        }
                    }
                    else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
                    {
                        switch ((VSConstants.VSStd97CmdID)nCmdId)
                        {
                            case VSConstants.VSStd97CmdID.Undo:
                            case VSConstants.VSStd97CmdID.Redo:
                            case VSConstants.VSStd97CmdID.Paste:
                            case VSConstants.VSStd97CmdID.Delete:
                            case VSConstants.VSStd97CmdID.Cut:
                                EVMERIALanguageService.enter_check = true;
                                DropDownBars.refillDropMethods = true;
                                break;
                        }
                    }
                }
                else
                    return;
            }
            catch (Exception err)
            {
                // The message is written to the console as well as reported, and then the method
                // carries on to the base handler.
                System.Console.Write(err.Message);
                Configuration.ExceptionShoot(err);
            }

            // Runs after a caught exception too, so default post-processing is not skipped when
            // the code above fails.
            base.HandlePostExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut, bufferWasChanged);
        }

        /// <summary>
        /// Counts each leading tab as TabSize and each space as 1, stops at the first other
        /// character, and adds SpaceIndent. indent_out always receives SpaceIndent. Text of length
        /// 0 or 1 skips the count, so a lone "\t" gives SpaceIndent, not TabSize+SpaceIndent.
        /// Example with 4/4 on "\t  x": 4+1+1+4 = 10.
        /// </summary>
        private int calculateIndent(string text, out int indent_out)
        {
            // These starting values never survive, because C# requires GetIndentSize to assign
            // both out parameters. The configured sizes are what the count uses.
            int SpaceIndent = 4;
            int TabSize = 4;
            Configuration.GetIndentSize(out SpaceIndent, out TabSize);
            indent_out = SpaceIndent;
            if (text.Length > 1)
            {
                int indent = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i].Equals('\t')) indent += TabSize;
                    else if (text[i].Equals(' ')) indent += 1;
                    else break;
                }
                return indent + SpaceIndent;
            }
            else return SpaceIndent;
        }

        /// <summary>
        /// Returns OLECMDF flags for the commands matched below. Any other command, and any
        /// exception, falls through to the base status.
        /// </summary>
        protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint nCmdId)
        {
            try
            {
                if (guidCmdGroup == typeof(Microsoft.VisualStudio.VSConstants.VSStd97CmdID).GUID)
                {
                    // Because && binds tighter than ||, RunToCursor is hidden only while the
                    // debugger is in Design. The go-to-definition, declaration and reference
                    // commands and the Set/Show Next Statement commands are hidden in every state.
                    if (nCmdId == (uint)VSConstants.VSStd97CmdID.RunToCursor
                        && Utils.Instance.DebugState == VsDebugState.Design
                        || nCmdId == (uint)VSConstants.VSStd97CmdID.GotoDefn
                        || nCmdId == (uint)VSConstants.VSStd97CmdID.GotoDecl
                        || nCmdId == (uint)VSConstants.VSStd97CmdID.GotoRef
                        || nCmdId == (uint)VSConstants.VSStd97CmdID.SetNextStatement
                        || nCmdId == (uint)VSConstants.VSStd97CmdID.ShowNextStatement)
                    {
                        return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
                    }
                    // In Break state the start, stop, restart, step into and step over commands
                    // are forced on.
                    if (Utils.Instance.DebugState == VsDebugState.Break)
                    {
                        if (nCmdId == (uint)VSConstants.VSStd97CmdID.Start
                            || nCmdId == (uint)VSConstants.VSStd97CmdID.Stop
                            || nCmdId == (uint)VSConstants.VSStd97CmdID.Restart
                            || nCmdId == (uint)VSConstants.VSStd97CmdID.StepInto
                            || nCmdId == (uint)VSConstants.VSStd97CmdID.StepOver)
                        {
                            return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                        }
                    }
                    // Step Out is always supported. debug_config.StepOut chooses between enabled
                    // and greyed out (NINCHED).
                    if (nCmdId == (uint)VSConstants.VSStd97CmdID.StepOut)
                    {
                        if (debug_config.StepOut)
                        {
                            return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                        }
                        return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_NINCHED);
                    }
                }
                if (guidCmdGroup == typeof(Microsoft.VisualStudio.VSConstants.VSStd2KCmdID).GUID)
                {
                    // Commands 150 and 155, DOUBLECLICK and COMPLETEWORD are always enabled, so
                    // ExecCommand receives them.
                    if (nCmdId == 150u
                        || nCmdId == (uint)VSConstants.VSStd2KCmdID.DOUBLECLICK
                        || nCmdId == 155u
                        || nCmdId == (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD)
                    {
                        return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                    }
                    // Command 1930 is always hidden. Comment and uncomment block are hidden
                    // whenever the debugger is not in Design.
                    if (nCmdId == 1930u
                        || (Utils.Instance.DebugState != VsDebugState.Design && (nCmdId == (uint)VSConstants.VSStd2KCmdID.COMMENT_BLOCK || nCmdId == (uint)VSConstants.VSStd2KCmdID.UNCOMMENT_BLOCK)))
                        return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
                }
                // Commands from this package's own command set. When none of the conditions below
                // returns, the base status decides.
                if (guidCmdGroup == GuidList.guidEvnoDexCmdSet)
                {
                    // Commands 256 and 259 are enabled only while the caret is on an identifier or
                    // a keyword token.
                    if (nCmdId == 256u || nCmdId == 259u)
                    {
                        int currentLine, currentIndex;
                        TextView.GetCaretPos(out currentLine, out currentIndex);
                        TokenInfo tokenInfo = Source.GetTokenInfo(currentLine, currentIndex);
                        if (tokenInfo.Type == TokenType.Identifier
                            || tokenInfo.Type == TokenType.Keyword)
                            return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                    }
                    // Command 257 reads the caret from the active view, but its text and comment
                    // data come from this filter's Source. It is hidden when the parser has no
                    // comment list for the file or the caret is inside a comment span. It is
                    // enabled when a brace sits just before or after the caret.
                    if (nCmdId == 257u)
                    {
                        int currentLine, currentIndex;
                        IVsTextManager textManager = service.GetService(typeof(SVsTextManager)) as IVsTextManager;
                        IVsTextView textViewCurrent;
                        textManager.GetActiveView(1, null, out textViewCurrent);
                        textViewCurrent.GetCaretPos(out currentLine, out currentIndex);
                        EVMERIALanguageService handle = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                        if (!handle.Parser().Comments.ContainsKey(Source.GetFilePath())) return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
                        List<TextSpan> commentSpans = handle.Parser().Comments[Source.GetFilePath()];
                        foreach (TextSpan span in commentSpans)
                        {
                            if (TextSpanHelper.ContainsInclusive(span, currentLine, currentIndex))
                                return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
                        }
                        string charAfter, charBefore;
                        charAfter = "";
                        // These bounds checks keep both reads inside the line. At column 0 there
                        // is no character before the caret, and at the end of the line there is
                        // none after it, so the matching string stays empty.
                        if (currentIndex < Source.GetLineLength(currentLine))
                            charAfter = Source.GetText(currentLine, currentIndex, currentLine, currentIndex + 1);
                        charBefore = "";
                        if (currentIndex > 0)
                            charBefore = Source.GetText(currentLine, currentIndex - 1, currentLine, currentIndex);
                        if (charBefore.Equals("{") || charBefore.Equals("}") || charAfter.Equals("{") || charAfter.Equals("}"))
                            return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                    }
                    // Command 258 checks the caret line of the active view. currentIndex is then
                    // reused to hold that line's length, so the whole line is read.
                    if (nCmdId == 258u)
                    {
                        int currentLine, currentIndex;
                        IVsTextManager textManager = service.GetService(typeof(SVsTextManager)) as IVsTextManager;
                        IVsTextView textViewCurrent;
                        textManager.GetActiveView(1, null, out textViewCurrent);
                        textViewCurrent.GetCaretPos(out currentLine, out currentIndex);
                        IVsTextLines textLines;
                        textViewCurrent.GetBuffer(out textLines);
                        textLines.GetLengthOfLine(currentLine, out currentIndex);
                        string text = "";
                        textLines.GetLineText(currentLine, 0, currentLine, currentIndex, out text);
                        int count = 0;
                        bool otherCharSeen = false;
                        // The command is enabled only when the first non-whitespace text on the
                        // line is "#include". Once any other character is seen, otherCharSeen blocks a
                        // later '#' from matching. The check count + 7 < text.Length requires at
                        // least one character after "include".
                        while (count < text.Length)
                        {
                            if (Char.IsWhiteSpace(text[count]))
                            {
                                count += 1;
                                continue;
                            }
                            else if (text[count] == '#' && otherCharSeen == false && count + 7 < text.Length && text.Substring(count + 1, 7).Equals("include"))
                            {
                                return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                            }
                            else
                            {
                                otherCharSeen = true;
                                count++;
                            }
                        }
                    }
                }
            }
            catch (System.Exception err)
            {
                System.Console.WriteLine(err.Message);
                Configuration.ExceptionShoot(err);
            }
            return base.QueryCommandStatus(ref guidCmdGroup, nCmdId);
        }
        /// <summary>
        /// Carries out the commands enabled above. Handled cases return S_OK, a caught exception
        /// returns S_FALSE, and anything else goes to the base ExecCommand.
        /// </summary>
        protected override int ExecCommand(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            try
            {
                if (guidCmdGroup == typeof(Microsoft.VisualStudio.VSConstants.VSStd97CmdID).GUID)
                {
                    if (nCmdId == (uint)VSConstants.VSStd97CmdID.RunToCursor)
                    {

                        // Run to cursor: if a breakpoint is already on the caret line, the Start
                        // command is raised instead, because running on reaches that breakpoint
                        // anyway. Breakpoint.FileLine is 1-based and the caret line is 0-based,
                        // hence the -1.
                        int currentLine = 0;
                        int currentIndex = 0;
                        TextView.GetCaretPos(out currentLine, out currentIndex);
                        DTE dte = service.GetService(typeof(SDTE)) as DTE;
                        bool breakpointOnLine = false;
                        if (dte != null)
                        {
                            foreach (EnvDTE.Breakpoint breakpoint in dte.Debugger.Breakpoints)
                            {
                                if (breakpoint.File == Source.GetFilePath() && breakpoint.FileLine - 1 == currentLine)
                                {
                                    breakpointOnLine = true;
                                    break;
                                }
                            }
                        }
                        if (breakpointOnLine)
                        {
                            object customIn = "";
                            object customOut = null;
                            dte.Commands.Raise("{" + typeof(VSConstants.VSStd97CmdID).GUID.ToString() + "}",
                                (int)VSConstants.VSStd97CmdID.Start, ref customIn, ref customOut);
                            return VSConstants.S_OK;
                        }
                        else if (Utils.Instance.GotoCursor(Source.GetFilePath(), currentLine + 1) != 0)
                        {
                            MessageBox.Show("无法运行到光标处");
                            return VSConstants.S_OK;
                        }
                    }

                    // GetTempPath returns a path that ends with a separator, so the folder name is
                    // appended directly.
                    string path = System.IO.Path.GetTempPath() + "draleLiaBackup";
                    try
                    {
                    if (nCmdId == (uint)VSConstants.VSStd97CmdID.SaveProjectItem)
                    {
                        if (!System.IO.Directory.Exists(path))
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetTempPath() + "draleLiaBackup");
                        if (System.IO.Directory.Exists(path))
                        {
                            // The file name flattens the full path: '\' becomes '%' and ':'
                            // becomes '#'. For example, "C:\src\a.c" becomes "C#%src%a.c".
                            // WriteAllText overwrites the previous backup, and the text is written
                            // with code page 936.
                            string sdebugFileName = path + "\\" + Source.GetFilePath().Replace('\\', '%').Replace(':', '#');
                            System.IO.File.WriteAllText(sdebugFileName, Source.GetText(), Encoding.GetEncoding(936));
                        }
                    }
                    // Save Solution backs up every open document that has a Source in the language
                    // service and unsaved changes. Saved documents are skipped.
                    if (nCmdId == (uint)VSConstants.VSStd97CmdID.SaveSolution)
                    {
                        if (!System.IO.Directory.Exists(path))
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetTempPath() + "draleLiaBackup");
                        if (System.IO.Directory.Exists(path))
                        {
                            EnvDTE.DTE dte = service.GetService(typeof(SDTE)) as EnvDTE.DTE;
                            EVMERIALanguageService handle = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                            if (dte != null && handle != null)
                            {
                                foreach (EnvDTE.Document ch in dte.Documents)
                                {
                                    Microsoft.VisualStudio.Package.Source src = handle.GetSource(ch.FullName);
                                    if (src != null && ch.Saved == false)
                                    {
                                        // Save file to path
                                        string sdebugFileName = path + "\\" + ch.FullName.Replace('\\', '%').Replace(':', '#');
                                        System.IO.File.WriteAllText(sdebugFileName, src.GetText(), Encoding.GetEncoding(936));
                                    }
                                }
                            }
                        }
                    }
                    }
                    catch (System.Exception err)
                    {
                        // A failed backup does not stop the save itself.
                        Configuration.ExceptionShoot(err);
                    }
                }
                if (guidCmdGroup == typeof(Microsoft.VisualStudio.VSConstants.VSStd2KCmdID).GUID)
                {
                    // Command 150 acts only when this view is not the code definition view
                    // (IsCodeDefView gives 0). viewFocused starts at -1, so nothing runs when that
                    // service is missing.
                    if (nCmdId == 150u)
                    {
                        Microsoft.VisualStudio.Shell.Interop.IVsCodeDefView view = service.GetService(typeof(SVsCodeDefView)) as Microsoft.VisualStudio.Shell.Interop.IVsCodeDefView;
                        int viewFocused = -1;
                        if (view != null)
                            view.IsCodeDefView(TextView, out viewFocused);
                        if (viewFocused == 0)
                        {
                            DropDownBars.detectDropMethods = true;
                            int line, col;
                            TextView.GetCaretPos(out line, out col);
                            TokenInfo tInfo = Source.GetTokenInfo(line, col);
                            // On an identifier, a CodeSpan parse starts only if the tool window
                            // with this GUID is on screen. Otherwise the code goes on to the brace
                            // check.
                            if (tInfo != null && tInfo.Type == TokenType.Identifier)
                            {
                                IVsUIShell shell = service.GetService(typeof(SVsUIShell)) as IVsUIShell;
                                Guid guid = new Guid("{588470CC-84F8-4A57-9AC4-86BCA0625FF4}");
                                IVsWindowFrame frame;
                                shell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fFrameOnly, ref guid, out frame);
                                int f = 0;
                                if (frame != null)
                                    frame.IsOnScreen(out f);
                                if (f == 1)
                                {
                                    EVMERIALanguageService handle = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                                    ParseRequest req = new ParseRequest(line, col, tInfo, null, Source.GetFilePath(), ParseReason.CodeSpan, TextView, null, false);
                                    if (handle != null) handle.BeginParse(req, null);
                                    return VSConstants.S_OK;
                                }
                            }
                            IVsTextLines textLines = Source.GetTextLines();
                            int lengthLine = 0;
                            textLines.GetLengthOfLine(line, out lengthLine);
                            string charAfter = "", charBefore = "";
                            if (col < lengthLine)
                                textLines.GetLineText(line, col, line, col + 1, out charAfter);
                            if (col > 0)
                                textLines.GetLineText(line, col - 1, line, col, out charBefore);
                            // If the character just before or after the caret is any of ( ) [ ] {
                            // }, a HighlightBraces parse starts. When neither side holds a
                            // bracket, the command passes to the base handler.
                            if (charAfter != null && charAfter != "" && ("})]".Contains(charAfter) || "{([".Contains(charAfter))
                                || charBefore != null && charBefore != "" && ("})]".Contains(charBefore) || "{([".Contains(charBefore)))
                            {
                                EVMERIALanguageService handle = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                                if (handle != null)
                                {
                                    ParseRequest req = new ParseRequest(line, col, tInfo, null, Source.GetFilePath(), ParseReason.HighlightBraces, TextView, null, false);
                                    if (handle != null) handle.BeginParse(req, null);
                                    return VSConstants.S_OK;
                                }
                            }
                        }
                    }
                    else if (nCmdId == (uint)VSConstants.VSStd2KCmdID.DOUBLECLICK)
                    {
                        // On a double-click, a Number-coloured token that contains '.' is selected
                        // whole. For "3.14" at columns 8 to 11, the selection runs from 8 to 12.
                        // Other tokens get the default double-click.
                        int currentLine, currentIndex;
                        TextView.GetCaretPos(out currentLine, out currentIndex);
                        TokenInfo tokenInfo = Source.GetTokenInfo(currentLine, currentIndex);
                        string text = Source.GetText(currentLine, tokenInfo.StartIndex, currentLine, tokenInfo.EndIndex + 1);
                        if (text.Contains(".") && tokenInfo.Color == TokenColor.Number)
                        {
                            TextView.SetSelection(currentLine, tokenInfo.StartIndex, currentLine, tokenInfo.EndIndex + 1);
                            return VSConstants.S_OK;
                        }
                    }
                    else if (nCmdId == (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD)
                    {
                        // Complete Word is handled by OnComplete and never reaches the base
                        // handler.
                        OnComplete();
                        return VSConstants.S_OK;
                    }
                }
                return base.ExecCommand(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
            }
            catch (System.Exception err)
            {
                Configuration.ExceptionShoot(err);
                // A caught exception is reported and S_FALSE is returned instead of the base
                // result.
                return VSConstants.S_FALSE;
            }
        }

        /// <summary>
        /// When a view gains focus, a file with a ".c" extension, compared case-insensitively, is
        /// added once to the language service's FlexFiles list before base focus handling runs.
        /// </summary>
        public override void OnSetFocus(IVsTextView view)
        {
            try
            {
                if (!EVMERIALanguageService.FlexFiles().Contains(Source.GetFilePath())
                    && Path.GetExtension(Source.GetFilePath()).ToLower() == ".c")
                    EVMERIALanguageService.FlexFiles().Add(Source.GetFilePath());
                base.OnSetFocus(view);
            }
            catch (System.Exception err)
            {
                Configuration.ExceptionShoot(err);
            }
        }

        /// <summary>
        /// Widens a zero-length or single-character hover span by one column before the base
        /// lookup, so the base receives a span that covers at least one character.
        /// </summary>
        public override int GetDataTipText(Microsoft.VisualStudio.TextManager.Interop.TextSpan[] aspan, out string textValue)
        {
            if (aspan != null && aspan.Count() > 0)
            {
                TokenInfo tokInfo = Source.GetTokenInfo(aspan[0].iStartLine, aspan[0].iStartIndex);
                // A token whose StartIndex equals EndIndex is one character long, so the span end
                // moves past it.
                if (tokInfo != null && tokInfo.StartIndex == tokInfo.EndIndex)
                    aspan[0].iEndIndex++;
                if (aspan[0].iEndIndex == aspan[0].iStartIndex)
                    aspan[0].iEndIndex++;
            }
            return base.GetDataTipText(aspan, out textValue);
        }

        /// <summary>
        /// Starts an asynchronous QuickInfo parse at the caret token. HandleQuickInfoResponse shows
        /// the result when the parse completes.
        /// </summary>
        public override void HandleQuickInfo()
        {
            try
            {
                int currentLine;
                int currentIndex;
                this.TextView.GetCaretPos(out currentLine, out currentIndex);
                this.Source.BeginParse(currentLine, currentIndex, Source.GetTokenInfo(currentLine, currentIndex),
                    ParseReason.QuickInfo, this.TextView, this.HandleQuickInfoResponse);
            }
            catch (System.Exception err)
            {
                Configuration.ExceptionShoot(err);
            }
        }

        /// <summary>
        /// The callback asks the parse result's scope for the tip text and its span, and maps both
        /// ends to the nearest valid view positions. Before showing the tip, it dismisses the
        /// completion list.
        /// </summary>
        private void HandleQuickInfoResponse(ParseRequest req)
        {
            try
            {
                TextSpan textSpan;
                string dataTipText = req.Scope.GetDataTipText(req.Line, req.Col, out textSpan);
                int line;
                int col;
                this.TextView.GetNearestPosition(textSpan.iStartLine, textSpan.iStartIndex, out line, out col);
                int endLine;
                int endCol;
                TextView.GetNearestPosition(textSpan.iEndLine, textSpan.iEndIndex, out endLine, out endCol);
                int iMaxWidth = Math.Max((endLine - line) + 1, 1);
                this.Source.DismissCompletor();
                this.TextTipData.Update(dataTipText, line, iMaxWidth, this.TextView);
            }
            catch (Exception err)
            {
                Configuration.ExceptionShoot(err);
            }
        }

        /// <summary>
        /// Opens the member list for the caret token and looks for the best match to the typed
        /// text. When the match flags equal 3u, a longer display text replaces the token, and an
        /// exact match moves the caret past the token. The list is closed at the end either way.
        /// </summary>
        private void OnComplete()
        {
            int line, col;
            TextView.GetCaretPos(out line, out col);
            TokenInfo tInfo = Source.GetTokenInfo(line, col);
            Source.Completion(TextView, tInfo, ParseReason.DisplayMemberList);
            string sMatch = Source.GetText(line, tInfo.StartIndex, line, tInfo.EndIndex + 1);
            int iSelIndex;
            uint iSelFlags;
            if (Source.CompletionSet.GetBestMatch(sMatch,
                sMatch.Length, out iSelIndex, out iSelFlags) == VSConstants.S_OK)
            {
                // Only this flag value leads to replacing the token or moving the caret. Any other
                // result leaves the text unchanged before the list closes.
                if (iSelFlags == 3u)
                {
                    string ss = Source.CompletionSet.Declarations.GetDisplayText(iSelIndex);
                    if (sMatch.Length < ss.Length)
                        Source.SetText(line, tInfo.StartIndex, line, tInfo.EndIndex + 1, ss);
                    else if (sMatch.Equals(ss))
                        TextView.SetCaretPos(line, tInfo.EndIndex + 1);
                }
            }
            // Closing the list afterwards means Complete Word inserts or confirms text rather than
            // leaving a list open.
            if (Source.CompletionSet.IsDisplayed) Source.CompletionSet.Close();
        }
    }
}
