/*
 * Extends the managed-package editor view filter for HASM files with hooks around command
 * handling. Before a typed character reaches the editor it may close an open completion list, and
 * after the editor handles it it may open one. Gaining focus can reload keyword configuration from
 * a processed file. Status queries hide, enable or gray debugger and editor commands. Save
 * commands first copy buffer text into a backup folder under the temp path. SetService must be
 * called before commands arrive, since the pre-exec hook, status queries and saves all go through
 * the stored provider.
 */
using System;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using draleLia.iDebugEngine;
using Configuration;
using System.IO;
using System.Text;

namespace IXBEREX.HASMManager
{
    class HasmViewFilter : ViewFilter
    {
        /// <summary>
        /// Provider set by SetService. The hooks look up the DTE and HASMLanguageService through
        /// it, so any lookup made while it is unset throws.
        /// </summary>
        private System.IServiceProvider service;
        public void SetService(System.IServiceProvider site)
        {
            this.service = site;
        }

        /// <summary>
        /// Read only in QueryCommandStatus, where its StepOut flag decides whether command 250 is
        /// shown enabled or grayed.
        /// </summary>
        DebugConfig debug_config = new DebugConfig();


        /// <summary>
        /// Passes the code window manager and view to the base filter; the service provider is
        /// supplied separately through SetService.
        /// </summary>
        public HasmViewFilter(CodeWindowManager mgr, IVsTextView view)
            : base(mgr, view)
        {
        }

        /// <summary>
        /// Runs before the editor handles a command. It only inspects typed characters and never
        /// consumes them, and the command is always handed on to the base filter, even after an
        /// exception.
        /// </summary>
        public override bool HandlePreExec(
            ref Guid guidCmdGroup,
            uint nCmdId,
            uint nCmdexecopt,
            IntPtr pvaIn,
            IntPtr pvaOut)
        {
            try
            {
                // get the env.
                this.service.GetService(typeof(SDTE));


                // Only standard editor commands are examined, and of those only TYPECHAR; every
                // other command passes straight to the base class.
                if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
                {
                    switch ((VSConstants.VSStd2KCmdID)nCmdId)
                    {
                        case VSConstants.VSStd2KCmdID.TYPECHAR:
                            // The typed character arrives as a VARIANT behind pvaIn, so a null
                            // pointer leaves nothing to inspect.
                            if (pvaIn != IntPtr.Zero)
                            {
                                Variant v = Variant.ToVariant(pvaIn);
                                char ch = v.ToChar();

                                int line;
                                int col;
                                TokenInfo tokenInfo;
                                string text;
                                int index;
                                uint flags;

                                // An open list is left alone while the user keeps typing letters,
                                // digits, '#' or '_'. Any other character, such as '.' or a space,
                                // ends the word and triggers the match check below.
                                if (Source.CompletionSet.IsDisplayed
                                    && !char.IsLetterOrDigit(ch)
                                    && ch != '#'
                                    && ch != '_')
                                {
                                    TextView.GetCaretPos(out line, out col);
                                    tokenInfo = Source.GetTokenInfo(line, col);

                                    // Steps the column back until an identifier token is found or
                                    // column 0 is reached, so the check uses the word just typed
                                    // rather than the character under the caret.
                                    while (tokenInfo.Type != TokenType.Identifier && col > 0)
                                    {
                                        tokenInfo = Source.GetTokenInfo(line, col--);
                                    }

                                    // The token's start and end indexes select the word, e.g.
                                    // 'mov' when '.' is typed right after it.
                                    text = Source.GetText(line, tokenInfo.StartIndex, line, tokenInfo.EndIndex);

                                    // Typecharacter never commit; therefore, we must
                                    // dismiss the completion session
                                    if (Source.CompletionSet.GetBestMatch(text, text.Length, out index, out flags) == 0)
                                    {
                                        // If the filter says not to match the completion, dismiss it
                                        if ((flags & 1u) != 0u)
                                            Source.CompletionSet.Close();
                                        // If the typed text is not the item, also dismiss it
                                        else if (!text.Equals(Source.CompletionSet.Declarations.GetDisplayText(index)))
                                            Source.CompletionSet.Close();
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only written to the console; the command still goes on to the base
                // handler below.
                Console.Write(e.Message);
            }
            return base.HandlePreExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
        }

        /// <summary>
        /// Runs after the editor has executed the command, so a typed character is already in the
        /// buffer when the token at the caret is looked up.
        /// </summary>
        public override void HandlePostExec(
            ref Guid guidCmdGroup,
            uint nCmdId,
            uint nCmdexecopt,
            IntPtr pvaIn,
            IntPtr pvaOut,
            bool bufferWasChanged)
        {
            try
            {
                // if the auto completion list box is not popup, pop the intellisense session
                if (!Source.CompletionSet.IsDisplayed)
                {
                    if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
                    {
                        switch ((VSConstants.VSStd2KCmdID)nCmdId)
                        {
                            case VSConstants.VSStd2KCmdID.TYPECHAR:
                                if (pvaIn != IntPtr.Zero)
                                {
                                    Variant v = Variant.ToVariant(pvaIn);
                                    char ch = v.ToChar();

                                    int line;
                                    int col;
                                    TokenInfo tokenInfo;
                                    // Unlike the pre-exec check, digits do not open a list: only
                                    // letters, '#' and '_' start a member-list request. For
                                    // example, typing 'm' opens one but typing '1' does not.
                                    if (char.IsLetter(ch) || ch == '#' || ch == '_')
                                    {
                                        TextView.GetCaretPos(out line, out col);
                                        tokenInfo = Source.GetTokenInfo(line, col);
                                        // Requests a member list for the token at the caret; this
                                        // only happens when no list is already displayed, so an
                                        // open list is never reopened.
                                        Source.Completion(TextView, tokenInfo, ParseReason.DisplayMemberList);
                                    }
                                }
                                break;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }

            // The base handler runs last, whether or not the completion request above threw.
            base.HandlePostExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut, bufferWasChanged);
        }

        public override void OnSetFocus(IVsTextView view)
        {
            try 
            {
                String filepath = this.Source.GetFilePath();
                // Reloading happens only when a processed file is returned and the tools or the
                // processor flag is set; both are cleared afterwards so the keywords load once per change.
                String tempfile = HASMLanguageService.Processor(filepath);
                if (tempfile != null && (HASMLanguageService.toolsbin_modifiled || HASMLanguageService.processor_modified))
                {
                    Configuration.InitialKeywords(tempfile);
                    HASMManager.HASMLanguageService.toolsbin_modifiled = false;
                }
                // base.OnSetFocus sits inside the try, so if Processor or InitialKeywords throws,
                // the base handler is skipped and the exception is discarded.
                base.OnSetFocus(view);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns a vsCommandStatus bit mask to the shell. Supported plus Invisible hides a
        /// command, plus Enabled shows it active, and plus Ninched shows it grayed. Ids not matched
        /// here fall through to the base filter.
        /// </summary>
        protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint nCmdId)
        {
            if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
            {
                // get the env.
                EnvDTE.DTE dte = this.service.GetService(typeof(SDTE)) as EnvDTE.DTE;

                // hide break in design mode and some editor commands.
                if ((nCmdId == 251 && dte.Mode == EnvDTE.vsIDEMode.vsIDEModeDesign)   // Break
                  || nCmdId == 936 || nCmdId == 1107   // Timestamp, Argument help
                  || nCmdId == 935 || nCmdId == 258 || nCmdId == 259)   // Quick Info, Display Command
                {
                    // Command 251 is hidden only in design mode; in any other mode it falls
                    // through to the checks below and then to the base filter.
                    return (int)EnvDTE.vsCommandStatus.vsCommandStatusSupported | (int)EnvDTE.vsCommandStatus.vsCommandStatusInvisible;
                }

                // step into, over, out. 
                switch (draleLia.iDebugEngine.Utils.Instance.DebugState)
                {
                    // The debug state comes from the debug engine's shared Utils instance. Only in
                    // Break mode are the five listed ids forced enabled; in any other state they
                    // get the base status.
                    case VsDebugState.Break:
                        if (nCmdId == 295 || nCmdId == 179 || nCmdId == 296 || nCmdId == 248 || nCmdId == 249)
                        {
                            return (int)EnvDTE.vsCommandStatus.vsCommandStatusSupported | (int)EnvDTE.vsCommandStatus.vsCommandStatusEnabled;
                        }
                        break;
                }

                if (nCmdId == 250) // SHOWNONPRINT
                {
                    // For example, with StepOut false the command stays visible but grayed, and
                    // with it true it is clickable.
                    if (debug_config.StepOut)
                        return (int)EnvDTE.vsCommandStatus.vsCommandStatusSupported | (int)EnvDTE.vsCommandStatus.vsCommandStatusEnabled;
                    return (int)EnvDTE.vsCommandStatus.vsCommandStatusSupported | (int)EnvDTE.vsCommandStatus.vsCommandStatusNinched;
                }
            }
            else if (guidCmdGroup == GuidList.guidEvnoDexCmdSet)
            {       // find all reference.
                // Only Find All Reference is hidden from this command set; other ids in it get the
                // base status.
                if (nCmdId == GuidList.cmdidFindAllReference)
                {
                    return (int)EnvDTE.vsCommandStatus.vsCommandStatusSupported | (int)EnvDTE.vsCommandStatus.vsCommandStatusInvisible;
                }
            }

            // don't touch other command sets.
            return base.QueryCommandStatus(ref guidCmdGroup, nCmdId);

        }

        /// <summary>
        /// Allows you to process the exec of a command you've registered with the
        /// shell (in the pkgcmdid.h and .ctc file) before the editor does.
        /// On save, unsaved source text is backed up to a temporary folder.
        /// </summary>
        /// <param name="guidCmdGroup">Which command table the nCmdId belongs to</param>
        /// <param name="nCmdId">actual command identifier</param>
        /// <param name="nCmdexecopt">Flags dictating what should be done if the command is not handled, not used normally</param>
        /// <param name="pvaIn">value associated with the command in some cases</param>
        /// <param name="pvaOut">value returned to the system</param>
        protected override int ExecCommand(ref System.Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            try
            {
                // The inner try guards only the backup, so a failed write still lets the save
                // command run.
                try
                {
                if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
                {
                    // Path.GetTempPath ends with a separator, so plain concatenation yields a
                    // folder such as ...\Temp\draleLiaBackup.
                    string dirpath = Path.GetTempPath() + "draleLiaBackup";
                    // A single-item save writes the current view's buffer whether or not it has
                    // unsaved changes.
                    if (nCmdId == (uint)VSConstants.VSStd97CmdID.SaveProjectItem)  // Save
                    {
                        if (!Directory.Exists(dirpath))
                        {
                            Directory.CreateDirectory(Path.GetTempPath() + "draleLiaBackup");
                        }
                        if (Directory.Exists(dirpath))
                        {
                            // The full source path is flattened into one file name: backslashes
                            // become '%' and the colon becomes '#', so C:\work\boot.hasm is stored
                            // as C#%work%boot.hasm.
                            string filepath = dirpath + "\\" + this.Source.GetFilePath().Replace('\\', '%').Replace(':', '#');
                            // WriteAllText replaces any earlier backup of the same file, so only
                            // the latest saved text is kept, encoded with code page 936.
                            File.WriteAllText(filepath, this.Source.GetText(), Encoding.GetEncoding(936));
                        }
                    }
                    // Save All walks every open document but backs up only those that the HASM
                    // language service has a Source for and that still have unsaved changes.
                    if (nCmdId == (uint)VSConstants.VSStd97CmdID.SaveSolution)  // Save All
                    {
                        if (!Directory.Exists(dirpath))
                        {
                            Directory.CreateDirectory(Path.GetTempPath() + "draleLiaBackup");
                        }
                        if (Directory.Exists(dirpath))
                        {
                            EnvDTE.DTE dte = this.service.GetService(typeof(SDTE)) as EnvDTE.DTE;
                            HASMLanguageService lang = this.service.GetService(typeof(HASMLanguageService)) as HASMLanguageService;
                            // If either service cannot be found, nothing is backed up and the save
                            // still goes ahead.
                            if (dte != null && lang != null)
                            {
                                foreach (EnvDTE.Document doc in dte.Documents)
                                {
                                    Source src = lang.GetSource(doc.FullName);
                                    if (src != null && !doc.Saved)
                                    {
                                        string filepath = dirpath + "\\" + doc.FullName.Replace('\\', '%').Replace(':', '#');
                                        File.WriteAllText(filepath, src.GetText(), Encoding.GetEncoding(936));
                                    }
                                }
                            }
                        }
                    }
                }
                }
                catch (Exception)
                {
                    // A failed backup does not stop the save itself.
                }
                // The base handler performs the actual save after the backup, so the backup holds
                // the text that was about to be written.
                return base.ExecCommand(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
            }
            catch (Exception)
            {
                // Any failure in the base command is turned into a return of S_FALSE here.
                return VSConstants.S_FALSE;
            }
        }
    }
}
