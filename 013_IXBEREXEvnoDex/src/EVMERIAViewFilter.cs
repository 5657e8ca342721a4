using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows.Forms;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using draleLia.iDebugEngine;
using EnvDTE;
using Configuration;

namespace IXBEREX.EvnoDex
{
    /// <summary>
    /// View filter attached to a single text view through its CodeWindowManager. The two static
    /// flags are shared by every instance, while the service provider and debug_config belong to
    /// each instance.
    /// </summary>
    public class EVMERIAViewFilter : ViewFilter 
    {
        /* 
         * Whether typed closing braces and new lines are re-indented;
         * it is on by default.
         */
        private static bool  codeFormat = true;

        /* 
         * This is a flag to indicate whether the action occur from a declaration
         * select.
         */
        private static bool fromDeclaration = false;

        // Command status values returned by QueryCommandStatus
        private const int CommandEnabled = (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
        /// <summary>
        /// Supported but invisible; returned to hide a command from menus and toolbars.
        /// </summary>
        private const int CommandHidden = (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
        /// <summary>
        /// Supported but greyed out; used for command 250 when step-out is not allowed by
        /// debug_config.
        /// </summary>
        private const int CommandDisabled = (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_NINCHED);

        // Best match flags: select | unique
        private const uint BestMatchSelectUnique = 3;

        /// <summary>
        /// Service provider for the language service, DTE, text manager, code-definition view and
        /// UI shell; it stays null until SetService is called.
        /// </summary>
        private System.IServiceProvider service;
        /// <summary>
        /// Stores the provider; it has to run before the first HandlePreExec, HandlePostExec,
        /// QueryCommandStatus or ExecCommand call, since each one dereferences service.
        /// </summary>
        public void SetService(System.IServiceProvider site)
        {
            service = site;
        }

        // debug config
        DebugConfig debug_config = new DebugConfig();

        /// <summary>
        /// Constructs a ViewFilter and connects it to the view
        /// </summary>
        /// <param name="mgr"></param>
        /// <param name="view"></param>
        public EVMERIAViewFilter(CodeWindowManager mgr,
                               IVsTextView view)
            : base(mgr, view)
        {

        }

        /// <summary>
        /// Static, so the setting applies to every open view; it is read by the '}' branch of
        /// HandlePreExec and the RETURN branch of HandlePostExec.
        /// </summary>
        public static void SetCodeFormat(bool flag){
            codeFormat = flag;
        }
        /// <summary>
        /// While set, HandlePostExec skips the RETURN re-indent; the next typed character clears it
        /// in HandlePreExec.
        /// </summary>
        public static void SetDeclarationFlag(bool flag){
            fromDeclaration = flag;
        }

        #region Filter Event Handlers

        /// <summary>
        /// Called when a keyboard event is about to occur.
        /// </summary>
        public override bool HandlePreExec(
            ref Guid guidCmdGroup,
            uint nCmdId,
            uint nCmdexecopt,
            IntPtr pvaIn,
            IntPtr pvaOut)
        {
            // Every failure below goes to ExceptionShoot and returns false, so the base pre-exec
            // handler is not reached on that path.
            try
            {
                // Looked up before the Source check but used only by the '}' formatting branch.
                EVMERIALanguageService language_service =
                    this.service.GetService(typeof(EVMERIALanguageService))
                    as EVMERIALanguageService;

                // With no source or completion set, returns false without calling the base
                // handler.
                if (Source == null || Source.CompletionSet == null)
                    return false;

                SDTE env = service.GetService(typeof(SDTE)) as SDTE;

                // Only VSStd2K commands get local handling here; other groups pass straight to
                // base.HandlePreExec.
                if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
                {
                    switch ((VSConstants.VSStd2KCmdID)nCmdId)
                    {
                        // Sent when the user is about to type a character.
                        case VSConstants.VSStd2KCmdID.TYPECHAR:
                            // For TYPECHAR, pvaIn points to a VARIANT holding the typed character;
                            // a zero pointer means there is nothing to read.
                            if (pvaIn != IntPtr.Zero)
                            {
                                // Any typed character clears detectDropMethods, which a left click
                                // in ExecCommand (case 150) sets.
                                DropDownBars.detectDropMethods = false;
                                if(fromDeclaration)
                                        fromDeclaration =   false;

                                // The character is not inserted yet. A letter, digit, '_' or '#'
                                // keeps an open list, and anything else closes it, so
                                // HandlePostExec only sees an open list while a word is being
                                // typed.
                                char c = Variant.ToVariant(pvaIn).ToChar();
                                // If CompletionSet is turned on and the character is
                                // read by us as a delimiter, close CompletionSet.
                                if (Source.CompletionSet.IsDisplayed
                                    && !Char.IsLetterOrDigit(c)
                                    && c != '_'
                                    && c != '#')
                                    Source.CompletionSet.Close();

                                 // Runs before the brace reaches the buffer, so the caret sits
                                 // where the '}' will land and the line can be re-indented first.
                                 if((c == '}') && codeFormat){
                                    // A closing brace changes the block structure, so the
                                    // drop-down method list is marked for refilling.
                                    DropDownBars.refillDropMethods = true;
                                    TextView.GetCaretPos(out int caret_pos_line, out int caret_pos_index);

                                    // Plus current editing state
                                    string file_path = Source.GetFilePath();


                                    // Default bound covering the caret character; both
                                    // ParseHiddenScopeLite calls overwrite it through their out
                                    // parameter.
                                    TextSpan parsed_code_bound = new TextSpan(){
                                        iStartLine = caret_pos_line,
                                        iStartIndex = caret_pos_index,
                                        iEndLine = caret_pos_line,
                                        iEndIndex = caret_pos_index + 1
                                    };

                                    bool next_line_dirty = false;

                                    // TopBraces holds spans per file path. If the caret lies
                                    // inside one, only the text from that span's start up to the
                                    // start of the caret line is parsed, and the span's buffer
                                    // position is passed as the offset.
                                    if(language_service.Parser().TopBraces.ContainsKey(file_path)){
                                        List<TextSpan> top_braces = language_service.Parser().TopBraces[file_path];

                                        for(int i = 0; i <  top_braces.Count; i++){
                                            TextSpan block_range = top_braces[i];
                                            if(TextSpanHelper.ContainsInclusive(block_range, caret_pos_line, caret_pos_index)){
                                                language_service.Parser().ParseHiddenScopeLite(base.TextView, Source.GetPositionOfLineIndex(block_range.iStartLine, block_range.iStartIndex) , 
                                                Source.GetText(block_range.iStartLine, block_range.iStartIndex, caret_pos_line,0), 
                                                out parsed_code_bound);
                                                // Marks that a span matched, so the whole-file parse
                                                // below is skipped.
                                                next_line_dirty = true;
                                                break;
                                            }
                                        }
                                    }

                                    // No span contained the caret (or the file had no entry), so
                                    // everything from the top of the file up to the start of the
                                    // caret line is parsed at offset 0.
                                    if(!next_line_dirty)
                                        language_service.Parser().ParseHiddenScopeLite(base.TextView, 0, Source.GetText(0, 0, caret_pos_line,0), 
                                        out parsed_code_bound);

                                    // Current line text, read before the '}' is inserted.
                                    string parsed_statement = Source.GetLine(caret_pos_line);
                                    string neighbor_line = "";

                                    // A start line of -1 means the parse gave no bound;
                                    // neighbor_line then stays empty and the indent is 0.
                                    if( parsed_code_bound.iStartLine >= 0)
                                        neighbor_line = Source.GetLine(parsed_code_bound.iStartLine);

                                    // calculateIndent returns the leading width plus one indent
                                    // step and reports the step in cdx, so subtracting it leaves
                                    // the neighbour line's own leading width. Example: "\t  if (x)
                                    // {" with tab size 4 and indent size 4 gives 4+2+4=10, minus 4
                                    // = 6.
                                    int cdx = 0;
                                    int indent = (neighbor_line == "" ? 0 : calculateIndent(neighbor_line, out cdx)) ;
                                    indent -= cdx;

                                    // The line is adjusted only when the bound starts on an
                                    // earlier or later line and both its start line and end index
                                    // are valid (not -1).
                                    if(caret_pos_line != parsed_code_bound.iStartLine 
                                        && parsed_code_bound.iStartLine != -1 
                                            && parsed_code_bound.iEndIndex != -1){
                                    // On an empty line only the caret moves; break leaves the
                                    // switch, so base.HandlePreExec still runs and the brace is
                                    // typed at column indent.
                                    if(parsed_statement==""){
                                        TextView.SetCaretPos(caret_pos_line, indent);
                                        break;
                                    }
                                        // A line of only tabs and spaces is cleared and the caret
                                        // moved to indent. A line with other text keeps its
                                        // layout, and the brace goes in at the caret.
                                        if(parsed_statement.Trim(new char[]{'\t', ' '}) == "" ){
                                            Source.SetText(caret_pos_line, 0,caret_pos_line, parsed_statement.Length, "");
                                            TextView.SetCaretPos(caret_pos_line, indent);
                                        }
                                    }
                                 }
                            }
                            break;

                        // Sent when the user comments or uncomments code.
                        case VSConstants.VSStd2KCmdID.COMMENT_BLOCK:
                        // Each of the comment and uncomment variants changes the text, so re-parse
                        // and drop-down refresh are flagged the same way.
                        case VSConstants.VSStd2KCmdID.UNCOMMENT_BLOCK:
                        case VSConstants.VSStd2KCmdID.COMMENTBLOCK:
                        case VSConstants.VSStd2KCmdID.UNCOMMENTBLOCK:
                        {
                            EVMERIALanguageService.enter_check = true;
                            DropDownBars.refillDropMethods = true;
                        }
                        break;
                    }
                }

                // Local adjustments above happen first; the base filter then handles the command
                // as usual.
                return base.HandlePreExec(
                    ref guidCmdGroup,
                    nCmdId,
                    nCmdexecopt,
                    pvaIn,
                    pvaOut);
            }
            catch (Exception e)
            {
                Configuration.Configuration.ExceptionShoot(e);
                return false;
            }
        }

        /// <summary>
        /// Called after a command has been processed, or when a command has been
        /// passed through.  We use this to provide completion when a command
        /// goes through to the LanguageService that has to do with keyboard input.
        /// </summary>
        public override void HandlePostExec(
            ref Guid guidCmdGroup,
            uint nCmdId,
            uint nCmdexecopt,
            IntPtr pvaIn,
            IntPtr pvaOut,
            bool bufferWasChanged)
        {
            // Exceptions are reported, and base.HandlePostExec, which sits after the try/catch,
            // still runs.
            try
            {
                // Without a source or completion set, returns before base.HandlePostExec as well.
                if (Source == null || Source.CompletionSet == null)
                    return;

                if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
                {
                    switch ((VSConstants.VSStd2KCmdID)nCmdId)
                    {
                        case VSConstants.VSStd2KCmdID.TYPECHAR:
                            // The character has already been inserted at this point, so the caret
                            // is after it.
                            if (pvaIn != IntPtr.Zero)
                            {
                                // With OutputRuntime on, begin and end timestamps of this branch
                                // are written to the console.
                                if(Configuration.Configuration.OutputRuntime)
                                    System.Console.WriteLine("[ViewFilter]Begin TYPECHAR : " + DateTime.Now);

                                char c = Variant.ToVariant(pvaIn).ToChar();

                                // If user enters alphanumeric character or _
                                // update CompletionSet or complete word automatically
                                    if(Configuration.Configuration.DisplayMembers){
                                    // Only letters, '_' or '#' update or open the list, so a digit
                                    // does neither. A delimiter was already handled in
                                    // HandlePreExec.
                                    if (Char.IsLetter(c) || c == '_' || c == '#'){
                                    
                                    // With the list open, the token at the caret is re-read and
                                    // its full text (EndIndex is inclusive, hence +1) is passed to
                                    // GetBestMatch so the selection follows the typed prefix.
                                    if (Source.CompletionSet.IsDisplayed)
                                    {
                                        // We need to gather updated info everytime for
                                        // the case of _.method_name
                                        TextView.GetCaretPos(out int line, out int col);
                                        TokenInfo info = Source.GetTokenInfo(line, col);
                                        string text = Source.GetText(
                                            line,
                                            info.StartIndex,
                                            line,
                                            info.EndIndex + 1);

                                        Source.CompletionSet.Declarations.GetBestMatch(
                                            text, out int index, out bool uniqueMatch);
                                    }
                                    else
                                    {
                                        // With the list closed, a DisplayMemberList completion is
                                        // started for the token at the caret.
                                        TextView.GetCaretPos(out int line, out int col);
                                        TokenInfo info = Source.GetTokenInfo(line, col);
                                        Source.Completion(TextView, info, ParseReason.DisplayMemberList);
                                    }

                                    
                                    }

                                }else{
                                // If CompletionSet is turned on and the character is
                                // read by us as a delimiter, close CompletionSet.
                                if (Source.CompletionSet.IsDisplayed)
                                    Source.CompletionSet.Close();
                                }
                                // End timestamp of the TYPECHAR processing when OutputRuntime is
                                // on.
                                if(Configuration.Configuration.OutputRuntime)
                                    System.Console.WriteLine("[ViewFilter]End   TYPECHAR : " + DateTime.Now);
                                    // After a '{' or '}' is inserted, a Check parse is queued at
                                    // the caret so the parsed block data takes in the new brace.
                                    if(c =='}' || c =='{') {
                                    TextView.GetCaretPos(out int caret_pos_line, out int caret_pos_index);

                                    var token_info = Source.GetTokenInfo(caret_pos_line, caret_pos_index);

                                    // Same drop-down refresh flag the pre-exec '}' branch sets,
                                    // here for '{' too.
                                    DropDownBars.refillDropMethods = true;
                                    EVMERIALanguageService language_service =
                                        this.service.GetService(typeof(EVMERIALanguageService))
                                        as EVMERIALanguageService;

                                        // No callback is passed to BeginParse, so the request runs
                                        // only for its effect on the language service's parse
                                        // data.
                                        ParseRequest req = new ParseRequest(
                                        caret_pos_line,
                                        caret_pos_index,
                                        token_info,
                                        null,
                                        Source.GetFilePath(),
                                        ParseReason.Check,
                                        TextView,
                                        null,
                                        false);
                                        if(language_service != null)
                                        language_service.BeginParse(req, null);
                                    }
                                // Every typed character, whatever branch ran, flags the language
                                // service to re-check.
                                EVMERIALanguageService.enter_check = true;
                            }
                            break;


                        // 10/19: Make Code Format As VS Functional

                        case VSConstants.VSStd2KCmdID.RETURN:
                            // Runs after the newline is inserted, so the caret is at the start of
                            // the new line; it is skipped while a declaration selection set
                            // fromDeclaration.
                            if (codeFormat && !fromDeclaration)
                            {
                                    TextView.GetCaretPos(out int caret_pos_line, out int caret_pos_index);

                                     // A new line shifts everything below it, so the drop-down
                                     // list and the language service are both flagged.
                                     DropDownBars.refillDropMethods = true;
                                     EVMERIALanguageService.enter_check = true;
                                    // not so perfect (problems on continuous line)
                                     string top_line = "";
                                     string bottom_line = "";
                                    if (caret_pos_line > 0)
                                    {
                                        /// copy Line statement
                                         top_line = Source.GetLine(caret_pos_line - 1);
                                         bottom_line = Source.GetLine(caret_pos_line);

                                        // Starts true if the line above has a '{' anywhere; the
                                        // loop below keeps it true only when that line holds
                                        // nothing but whitespace and braces.
                                        bool line_contains_left_brace = top_line.Contains("{");

                                        // True when the new line contains only whitespace or '{'
                                        // characters, or nothing at all.
                                        bool next_line_is_fresh = true;

                                        foreach(var ch in top_line) 
                                            if(!Char.IsWhiteSpace(ch) && !(ch.Equals('{'))){
                                                line_contains_left_brace = false;
                                                break;
                                            }

                                        foreach(var ch in bottom_line) 
                                            if(!Char.IsWhiteSpace(ch) && !(ch.Equals('{'))){
                                                next_line_is_fresh = false;
                                                break;
                                            }
                                        // Only for a lone '{' line followed by a blank new line.
                                        // The caret moves to that line's leading width plus one
                                        // indent step; for example "    {" with indent size 4 puts
                                        // it at column 8, while a bare "{" gives just 4.
                                        if(line_contains_left_brace){
                                                /// case {|}
                                                if(next_line_is_fresh){
                                                    int test = 0;
                                                    TextView.SetCaretPos(caret_pos_line, calculateIndent(top_line, out test));  
                                                }
                                        }
                                    }
                                }
                            break;
                        // Each of these editing and undo/redo commands can change the text, so the
                        // same two refresh flags are set.
                        case VSConstants.VSStd2KCmdID.TAB:
                        case VSConstants.VSStd2KCmdID.BACKTAB:
                        case VSConstants.VSStd2KCmdID.BACKSPACE:
                        case VSConstants.VSStd2KCmdID.DELETE:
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
                    // Standard 97 commands are checked only for their text-changing effect; they
                    // get no local handling.
                    switch ((VSConstants.VSStd97CmdID)nCmdId)
                    {
                        // Undo, redo, paste, delete and cut change the text,
                        // so the parsed data must be refreshed.
                        case VSConstants.VSStd97CmdID.Undo:
                        case VSConstants.VSStd97CmdID.Redo:
                        case VSConstants.VSStd97CmdID.Paste:
                        case VSConstants.VSStd97CmdID.Delete:
                        case VSConstants.VSStd97CmdID.Cut:
                        {
                            EVMERIALanguageService.enter_check = true;
                            DropDownBars.refillDropMethods = true;
                        }
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // The message goes to the console and the exception to ExceptionShoot; execution
                // then falls through to the base call below.
                Console.Write(e.Message);
                Configuration.Configuration.ExceptionShoot(e);
            }
            // Outside the try, so the base post-exec logic runs after a handled exception too.
            base.HandlePostExec(
                    ref guidCmdGroup,
                    nCmdId,
                    nCmdexecopt,
                    pvaIn,
                    pvaOut,
                    bufferWasChanged);
        }

             #endregion

             /// <summary>
             /// Returns the visual width of text's leading tabs and spaces plus one indent step,
             /// and outputs the indent step. Example: "  \tx" with tab size 4 and indent size 4
             /// gives 2+4=6, plus 4 = 10.
             /// </summary>
             private int calculateIndent(string text, out int indent_out)
            {
                // These initial values are always replaced, since GetIndentSize assigns both out
                // parameters.
                int indent_size =  4;
                int tab_size = 4;
                    Configuration.Configuration.GetIndentSize(out indent_size, out tab_size);
                    // The caller subtracts this from the result to get the bare leading width
                    // back.
                    indent_out = indent_size ;
                    
                    // Text of length 0 or 1, such as "{" or a single tab, counts no leading
                    // whitespace and yields the indent step alone.
                    if(text.Length > 1){
                        int indent = 0;
                        int offset = 0;
                        // Stops at the first character that is neither a tab nor a space; each tab
                        // counts tab_size columns and each space one.
                        for(; indent < text.Length; indent++)
                        {
                            var current = (text)[indent];
                            if(current.Equals('\t')) {
                                offset += tab_size;
                            }
                            else if(text[indent].Equals(' '))
                                offset ++;
                            else 
                                break;

                        }

                         
                        // The leading width plus one step, which is the column for a line nested
                        // one level deeper than text.
                        return offset + indent_size;

                    }
                    else    // {}
                        return indent_size;
            }


        /// <summary>
        /// Invoked when the user is requesting a command, this method can remove, add, or change specific commands when requested
        /// </summary>
        /// <param name="guidCmdGroup"> [in] Guid for a set of commands </param>
        /// <param name="nCmdId"> [in] Command identifier </param>
        /// <returns> Returns OLECMDF constant </returns>
        protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint nCmdId)
        {
            // On an exception the message is printed and reported, and the base status is
            // returned.
            try
            {
                // Because && binds tighter than ||, the NotDebugging test applies only to id 251;
                // ids 935, 936, 1107, 258 and 259 in this group are hidden in every state.
                if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
                {
                    if (nCmdId == 251 && draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.NotDebugging
                        || nCmdId == 935 || nCmdId == 936 || nCmdId == 1107 || nCmdId == 258 || nCmdId == 259)
                        return CommandHidden;
                    // In debug mode these ids are forced enabled, whatever the base filter would
                    // say.
                    if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.InDebugMode)
                    {
                        if (nCmdId == 295 || nCmdId == 179 || nCmdId == 296 || nCmdId == 248 || nCmdId == 249)
                            return CommandEnabled;
                    }

                    // Id 250 is never left to the base filter; debug_config.StepOut alone decides
                    // between enabled and greyed out.
                    if (nCmdId == 250)
                    {
                        if (debug_config.StepOut)
                            return CommandEnabled;
                        else
                            return CommandDisabled;
                    }

                }
                else if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
                {
                    // Ids 150, 134, 155 and 107 are always enabled (ExecCommand handles 150, 134
                    // and 107). Id 1930 is always hidden, and 136 and 137 are hidden whenever the
                    // debugger state is anything but NotDebugging.
                    if ((nCmdId == 150 || nCmdId == 134 || nCmdId == 155 || nCmdId == 107) )
                    {
                        return CommandEnabled;
                    }
                    
                    else if (nCmdId == 1930|| (draleLia.iDebugEngine.Utils.Instance.DebugState != VsDebugState.NotDebugging
                        && (nCmdId == 136 || nCmdId == 137)))
                        return CommandHidden;

                }
                else if (guidCmdGroup == GuidList.guidEvnoDexCmdSet)
                {
                    // Package commands 256 and 259 are enabled only over an identifier or keyword
                    // token; otherwise the base filter decides.
                    if (nCmdId == 256 || nCmdId == 259)
                    {
                        TextView.GetCaretPos(out int line, out int col);
                        TokenInfo info = Source.GetTokenInfo(line, col);
                        if (info.Type == TokenType.Identifier || info.Type == TokenType.Keyword)
                            return CommandEnabled;
                    }
                    // The caret comes from the text manager's active view, while text and comment
                    // data come from this filter's Source. Hidden inside a parsed comment span or
                    // for a file with no comment entry, and enabled next to a brace.
                    if (nCmdId == 257)
                    {
                        IVsTextManager textMgr =
                            service.GetService(typeof(SVsTextManager))
                            as IVsTextManager;

                        textMgr.GetActiveView(1, null, out IVsTextView textView);
                        textView.GetCaretPos(out int line, out int col);

                        EVMERIALanguageService language_service =
                            this.service.GetService(typeof(EVMERIALanguageService))
                            as EVMERIALanguageService;

                        // No comment data for the file means it has not been parsed, and the
                        // command is hidden.
                        if (!language_service.Parser().Comments.ContainsKey(Source.GetFilePath()))
                            return CommandHidden;

                        List<TextSpan> Comments =
                            language_service.Parser().Comments[Source.GetFilePath()];
                        // Inclusive containment, so a caret at either edge of a comment span also
                        // hides the command.
                        foreach (TextSpan span in Comments)
                        {
                            if (TextSpanHelper.ContainsInclusive(span, line, col))
                                return CommandHidden;
                        }

                        // The character right of the caret is read only before the line end, and
                        // the one to the left only after column 0, so neither read goes past the
                        // line.
                        string right = "";
                        if (col < Source.GetLineLength(line))
                            right = Source.GetText(line, col, line, col + 1);

                        string left = "";
                        if (col > 0)
                            left = Source.GetText(line, col - 1, line, col);

                        if (left.Equals("{") || left.Equals("}")
                            || right.Equals("{") || right.Equals("}"))
                            return CommandEnabled;
                    }
                    // Command 258 is enabled when the caret line's first non-whitespace character
                    // is '#' followed directly by "include", as in "  #include <a.h>". Anything
                    // else falls through to the base filter.
                    if (nCmdId == 258)
                    {
                        int i = 0;
                        IVsTextManager textMgr =
                               service.GetService(typeof(SVsTextManager))
                               as IVsTextManager;

                        textMgr.GetActiveView(1, null, out IVsTextView textView);
                        textView.GetCaretPos(out int line, out int col);

                        textView.GetBuffer(out IVsTextLines buffer);
                        // col is reused as the line length so the whole line, not just the text up
                        // to the caret, is read.
                        buffer.GetLengthOfLine(line, out col);
                        string content = "";
                        buffer.GetLineText(line, 0, line, col, out content);

                        bool ppfinished = false;
                        // ppfinished is set after the first non-whitespace character, so only that
                        // character may start the match. i + 7 < Length keeps Substring(i + 1, 7)
                        // in range; a bare "#include" of length 8 passes at i = 0.
                        while (i < content.Length)
                        {
                            if (Char.IsWhiteSpace(content[i]))
                                i++;
                            else
                            {
                                /// match "include"
                                if (content[i] == '#' && !ppfinished
                                    && i + 7 < content.Length && content.Substring(i + 1, 7).Equals("include"))
                                    return CommandEnabled;
                                ppfinished = true;
                                i++;
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Errors are printed and reported; the base status is returned instead.
                Console.WriteLine(e.Message);
                Configuration.Configuration.ExceptionShoot(e);
            }
            // Reached for every command not given a status above.
            return base.QueryCommandStatus(ref guidCmdGroup, nCmdId);
        }

        /*
         * 11/10
         * Use this function to add custom event support on commands
         */

        protected override int ExecCommand(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Any exception is reported and S_FALSE returned.
            try
            {
                if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
                {
                    if (nCmdId == 251)
                    {
                        TextView.GetCaretPos(out int caret_pos_line, out int caret_pos_index);

                        // If DTE is unavailable, no breakpoint is found and GotoCursor is tried
                        // directly.
                        DTE env = service.GetService(typeof(SDTE)) as DTE;

                        bool is_bp = false;

                        if (env != null)
                        {
                            foreach (Breakpoint bp in env.Debugger.Breakpoints)
                                if (bp.File == Source.GetFilePath() && bp.FileLine - 1 == caret_pos_line)
                                {
                                    is_bp = true;
                                    break;
                                }
                        }

                        // On a breakpoint line, standard command 295 is raised instead and the
                        // command counts as handled.
                        if (is_bp)
                        {
                            // Commands.Raise takes its two object arguments by ref, so locals are
                            // passed.
                            object Guid = "", customIn = null;
                            env.Commands.Raise("{" + typeof(VSConstants.VSStd97CmdID).GUID.ToString() + "}",
                                295, ref Guid, ref customIn);

                            return VSConstants.S_OK;
                        }

                        // If GotoCursor fails, a message box is shown and S_OK returned. On
                        // success execution continues through the backup checks to
                        // base.ExecCommand.
                        if (draleLia.iDebugEngine.Utils.Instance.GotoCursor(
                           Source.GetFilePath(),
                           caret_pos_line + 1) != VSConstants.S_OK)
                        {
                            MessageBox.Show("无法运行到光标处");
                            return VSConstants.S_OK;
                        }
                    }

                    // Backup
                    string backupFolder = Path.GetTempPath() + "draleLiaBackup";
                    // Backup failures are reported here without aborting, so the command still
                    // reaches base.ExecCommand.
                    try
                    {
                    // Command 331 writes this view's text to the backup folder. The file name is
                    // the full path with '\' replaced by '%' and ':' by '#', so "C:\src\a.c"
                    // becomes "C#%src%a.c", and each write replaces the previous backup.
                    if (nCmdId == 331)
                    {
                        // The folder is created on first use and checked again before writing, so
                        // a failed creation skips the write.
                        if (!Directory.Exists(backupFolder))
                        {
                            Directory.CreateDirectory(Path.GetTempPath() + "draleLiaBackup");
                        }

                        if (Directory.Exists(backupFolder))
                        {
                            string path = backupFolder + @"\" + Source.GetFilePath().Replace('\\', '%').Replace(':', '#');
                            File.WriteAllText(path, Source.GetText(),Encoding.GetEncoding(936));
                        }
                    }
                    // Command 224 writes every open document that has a Source in this language
                    // service and is unsaved, using the same name mapping; saved documents and
                    // documents without a Source are skipped.
                    if (nCmdId == 224)
                    {
                        if (!Directory.Exists(backupFolder))
                        {
                            Directory.CreateDirectory(Path.GetTempPath() + "draleLiaBackup");
                        }

                        if (Directory.Exists(backupFolder))
                        {
                            DTE env = service.GetService(typeof(SDTE)) as DTE;
                            EVMERIALanguageService language_service =
                                this.service.GetService(typeof(EVMERIALanguageService))
                                as EVMERIALanguageService;

                            if (env != null && language_service != null)
                            {
                                foreach (Document doc in env.Documents)
                                {
                                    var src = language_service.GetSource(doc.FullName);
                                    if (src != null)
                                        if (!doc.Saved)
                                        {
                                            string path = backupFolder + @"\" + doc.FullName.Replace('\\', '%').Replace(':', '#');
                                            File.WriteAllText(path, src.GetText(), Encoding.GetEncoding(936));
                                        }
                                }
                            }
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        Configuration.Configuration.ExceptionShoot(ex);
                    }
                }
                else if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
                {
                    // Cases that return S_OK are fully handled here; a break hands the command to
                    // base.ExecCommand.
                    switch (nCmdId)
                    {
                        // Left click in the editor
                        case 150:
                            // hr keeps -1 when the code-definition service is missing; unless it
                            // comes back 0, the click is left to the base filter.
                            IVsCodeDefView codeDefView = service.GetService(typeof(SVsCodeDefView)) as IVsCodeDefView;
                            int hr = -1;

                            if (codeDefView != null)
                                codeDefView.IsCodeDefView(TextView, out hr);

                            if (hr != 0)
                                break;

                            // Set on each handled click and cleared by the next typed character in
                            // HandlePreExec.
                            DropDownBars.detectDropMethods = true;
                            
                            TextView.GetCaretPos(out int caret_pos_line, out int caret_pos_index);

                            TokenInfo token_info = Source.GetTokenInfo(caret_pos_line, caret_pos_index);

                           // Over an identifier, a CodeSpan parse is queued only if the code
                           // definition tool window is on screen; the click then counts as
                           // handled.
                           if(token_info != null && token_info.Type == TokenType.Identifier){

                            IVsUIShell shell =
                                   service.GetService(typeof(SVsUIShell))
                                   as IVsUIShell;

                            // Code definition window
                            Guid guid = new Guid("{588470CC-84F8-4A57-9AC4-86BCA0625FF4}");

                            IVsWindowFrame codeDefViewFrame;
                            shell.FindToolWindow(0x800000, ref guid, out codeDefViewFrame);
                            int visible = 0;

                            if (codeDefViewFrame != null)
                                codeDefViewFrame.IsOnScreen(out visible);

                            // IsOnScreen reports 1 when visible; a missing frame leaves visible at
                            // 0.
                            if (visible == 1)
                            {
                                EVMERIALanguageService language_service =
                                    this.service.GetService(typeof(EVMERIALanguageService))
                                    as EVMERIALanguageService;

                                ParseRequest req = new ParseRequest(
                                    caret_pos_line,
                                    caret_pos_index,
                                    token_info,
                                    null,
                                    Source.GetFilePath(),
                                    ParseReason.CodeSpan,
                                    TextView,
                                    null,
                                    false);
                                if(language_service != null)
                                    language_service.BeginParse(req, null);
                                    // S_OK is returned here whether or not a language service was
                                    // found.
                                    return VSConstants.S_OK;
                            }
                           }
                                // Otherwise the characters at and before the caret are read to
                                // find a bracket next to the click.
                                IVsTextLines textLines = Source.GetTextLines();
                                int cc = 0;
                                        textLines.GetLengthOfLine(caret_pos_line, out cc);
                                var last_char = "";
                                var curr_char = "";

                                // The character under the caret is read only if the caret is
                                // before the line end, and the previous one only if it is past
                                // column 0.
                                if(caret_pos_index < cc) 
                                    textLines.GetLineText(
                                        caret_pos_line,caret_pos_index,
                                        caret_pos_line,caret_pos_index+1,
                                        out curr_char);

                                if(caret_pos_index > 0)
                                    textLines.GetLineText(
                                        caret_pos_line,caret_pos_index-1,
                                        caret_pos_line,caret_pos_index,
                                        out last_char);


                                // The two strings together cover all six bracket characters; a
                                // bracket on either side of the caret queues a HighlightBraces
                                // parse.
                                if((curr_char != null && curr_char != "" && ("})]".Contains(curr_char)
                                    || "{([".Contains(curr_char)))
                                ||(last_char != null && last_char!="" && ("})]".Contains(last_char)
                                    || "{([".Contains(last_char))))
                                {
                                    EVMERIALanguageService language_service =
                                        this.service.GetService(typeof(EVMERIALanguageService))
                                        as EVMERIALanguageService;
                                    // With no language service, the click goes to the base filter
                                    // instead.
                                    if(language_service == null)
                                        break;

                                    ParseRequest req = new ParseRequest(
                                        caret_pos_line,
                                        caret_pos_index ,
                                        token_info,
                                        null,
                                        Source.GetFilePath(),
                                        ParseReason.HighlightBraces,
                                        TextView,
                                        null,
                                        false);

                                    // Highlight the matching brace.
                                    if(language_service != null)
                                        language_service.BeginParse(req, null);
                                    // Returned only when the caret touches a bracket; otherwise
                                    // the break sends the click to base.
                                    return VSConstants.S_OK;
                                }
                                    break;

                        // Double click in the editor
                        case 134:
                            // The token's EndIndex is inclusive, so +1 gives the exclusive end for
                            // GetText and SetSelection.
                            TextView.GetCaretPos(out int line, out int col);
                            TokenInfo info = Source.GetTokenInfo(line, col);
                            string text = Source.GetText(line, info.StartIndex, line, info.EndIndex + 1);

                            // Select a whole number such as 3.14
                            if (!text.Contains(".") || info.Color != TokenColor.Number)
                                break;

                            // Selects the whole number token, so double-clicking "3.14" selects
                            // all of it rather than one side of the '.'.
                            TextView.SetSelection(line, info.StartIndex, line, info.EndIndex + 1);
                            return VSConstants.S_OK;

                        // Complete word
                        case 107:
                            // Handled completely by OnComplete, so the base filter never sees this
                            // command.
                            OnComplete();
                            return VSConstants.S_OK;
                    }
                }
                // Commands not handled above, including ones that went through the breakpoint and
                // backup code, reach the base filter here.
                return base.ExecCommand(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
            }
            catch (Exception e)
            {
                Configuration.Configuration.ExceptionShoot(e);
                // S_FALSE is returned after any exception is reported.
                return VSConstants.S_FALSE;
            }
        }

        /// <summary>
        /// Adds a ".c" file (extension compared in lower case) to the shared FlexFiles collection
        /// the first time the view gets focus, then does the base focus handling.
        /// </summary>
        public override void OnSetFocus(IVsTextView view)
        {
            try
            {
                if(!EVMERIALanguageService.FlexFiles().Contains(Source.GetFilePath()) &&
                    Path.GetExtension(Source.GetFilePath()).ToLower().Equals(".c")){
                        EVMERIALanguageService.FlexFiles().Add(Source.GetFilePath());
                }
                base.OnSetFocus(view);
            }
            catch (Exception e)
            {
                Configuration.Configuration.ExceptionShoot(e);
            }
        }

        /// <summary>
        /// Only the first span is changed, and it is widened by one column so a zero-length
        /// position still yields tip text.
        /// </summary>
        public override int GetDataTipText(TextSpan[] aspan, out string textValue)
        {

                    // A null or empty span array is passed to the base unchanged.
                    if (aspan != null && aspan.Count() > 0)
                    {
                        // Widen a zero-length token so the data tip
                        // has some text to show.
                        TokenInfo token_info = Source.GetTokenInfo(aspan[0].iStartLine, aspan[0].iStartIndex);
                        // A zero-length token widens the end by one; for example a span 5..5 over
                        // such a token becomes 5..6, and the check below then no longer applies.
                        if (token_info != null && token_info.StartIndex == token_info.EndIndex)
                            ++aspan[0].iEndIndex;

                        // If not in call statement, but at 0 length, e.g., over
                        // ';'.
                        if (aspan[0].iEndIndex == aspan[0].iStartIndex)
                            ++aspan[0].iEndIndex;
                    }

            // The base filter produces the tip text from the possibly widened span.
            return base.GetDataTipText(aspan, out textValue);
        }

        /// <summary>
        /// Invoked when the user selects Edit.QuickInfo in the IDE.  Parses the current
        /// position and shows the result in a tip.
        /// </summary>
        public override void HandleQuickInfo()
        {
            try
            {
                // The parse is queued for the caret token, and the tip is shown later from
                // HandleQuickInfoResponse once the parse result arrives.
                TextView.GetCaretPos(out int line, out int col);

                Source.BeginParse(
                        line,
                        col,
                        Source.GetTokenInfo(line, col),
                        ParseReason.QuickInfo,
                        TextView,
                        HandleQuickInfoResponse);
            }
            catch (Exception e)
            {
                // Errors while starting the parse are reported and no tip is shown.
                Configuration.Configuration.ExceptionShoot(e);
                return;
            }
        }

        /// <summary>
        /// Parse result for quick info
        /// </summary>
        /// <param name="req">Parse request</param>
        private void HandleQuickInfoResponse(ParseRequest req)
        {
            try
            {
                // The parsed scope gives the tip text and the span it applies to.
                string data = req.Scope.GetDataTipText(
                    req.Line,
                    req.Col,
                    out TextSpan span);
                // Both ends of the span are turned into buffer positions; the column outputs are
                // not used further.
                TextView.GetNearestPosition(span.iStartLine, span.iStartIndex, out int start_pos, out int col);
                TextView.GetNearestPosition(span.iEndLine, span.iEndIndex, out int end_pos, out col);
                // Inclusive length of at least 1. Example: positions 100 and 104 give 5, and an
                // end before the start gives 1.
                int length = Math.Max(end_pos - start_pos + 1, 1);
                // The completion UI is dismissed before the tip is updated.
                Source.DismissCompletor();

                TextTipData.Update(data, start_pos, length, TextView);
            }
            catch (Exception e)
            {
                // Errors while showing the tip are only reported.
                Configuration.Configuration.ExceptionShoot(e);
                return;
            }
        }

        #region Completion member functions

        /// <summary>
        /// Tries to display the nearest match for the text under the cursor
        /// If it cannot find a unique match, it pops up the declarations list
        /// and selects the nearest match.
        /// </summary>
        void OnComplete()
        {
            // OnComplete is called for command 107. It starts a member-list completion, then tries
            // to finish the word at the caret itself.
            TextView.GetCaretPos(out int line, out int col);
            TokenInfo info = Source.GetTokenInfo(line, col);

            // The list is requested first so CompletionSet holds declarations for GetBestMatch
            // below.
            Source.Completion(TextView, info, ParseReason.DisplayMemberList);

            // Token text from its start through its inclusive end, e.g. "pri" when the caret is in
            // "pri".
            string text = Source.GetText(
                line,
                info.StartIndex,
                line,
                info.EndIndex + 1);

            // The word is completed only when GetBestMatch succeeds and its flags equal
            // select|unique.
            if (Source.CompletionSet.GetBestMatch(
                    text, text.Length, out int index, out uint flags) == VSConstants.S_OK
                && flags == BestMatchSelectUnique)
            {
                string match = Source.CompletionSet.Declarations.GetDisplayText(index);

                // A longer unique match replaces the token, e.g. "pri" becomes "printf"; an equal
                // match only moves the caret past the token; a shorter, different match changes
                // nothing.
                if (text.Length < match.Length)
                {
                    Source.SetText(
                        line,
                        info.StartIndex,
                        line,
                        info.EndIndex + 1,
                        match);
                }
                else if (text.Equals(match))
                {
                    TextView.SetCaretPos(line, info.EndIndex + 1);
                }
            }

            // Whatever the match result, a displayed list is closed at the end.
            if (Source.CompletionSet.IsDisplayed)
                Source.CompletionSet.Close();
        }

        #endregion
    }
    /// <summary>
    /// List-backed Methods source for parameter info. The index-based getters use the List indexer,
    /// so an index outside 0..GetCount()-1 throws ArgumentOutOfRangeException.
    /// </summary>
    public class Methods : Microsoft.VisualStudio.Package.Methods
    {
        /// <summary>
        /// Kept in insertion order; AddMethod does not check for duplicate names.
        /// </summary>
        List<Method> methods;

        public Methods()
        {
            methods = new List<Method>();
        }

        #region Methods

        public override int GetCount()
        {
            return methods.Count;
        }

        public override string GetDescription(int index)
        {
            return methods[index].Description;
        }

        public override string GetName(int index)
        {
            return methods[index].Name;
        }

        /// <summary>
        /// A method whose Parameters list is null reports 0 parameters.
        /// </summary>
        public override int GetParameterCount(int index)
        {
            if (methods[index].Parameters == null)
                return 0;

            return methods[index].Parameters.Count;
        }

        /// <summary>
        /// Reads Parameters[parameter] directly, so it should only be called with a parameter index
        /// below GetParameterCount(index).
        /// </summary>
        public override void GetParameterInfo(
            int index,
            int parameter,
            out string name,
            out string display,
            out string description)
        {
            Parameter param = methods[index].Parameters[parameter];
            name = param.Name;
            display = param.Display;
            description = param.Description;
        }

        public override string GetType(int index)
        {
            return methods[index].Type;
        }

        #endregion

        #region Additional methods - not part of the abstract class

        public Method GetMethod(int index)
        {
            return methods[index];
        }

        public void AddMethod(Method method)
        {
            methods.Add(method);
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison of names; true on the first match.
        /// </summary>
        public bool Contains(string method_name)
        {
            foreach (Method method in methods)
            {
                if (method.Name == method_name)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Removes only the first method with that name; later duplicates stay, and an unknown name
        /// changes nothing.
        /// </summary>
        public void Remove(string method_name)
        {
            for (int i = 0; i < methods.Count; ++i)
            {
                if (methods[i].Name == method_name)
                {
                    methods.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Empties the list, after which GetCount returns 0.
        /// </summary>
        public void Clear()
        {
            methods.Clear();
        }

        #endregion
    }
}
