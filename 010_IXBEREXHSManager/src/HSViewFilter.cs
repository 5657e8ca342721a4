/*
 * Intercepts editor commands in assembly source views to drive keyword completion, to change which
 * debug commands appear, and to keep backup copies on save. Typing a letter, '#' or '_' with no
 * list open asks Source.Completion for a member list, which reaches ParseSource and its keyword
 * declarations; typing another character while the list is open may close it first. Save commands
 * write the current text to a folder under the temp path before the normal save runs. On focus,
 * the view reloads the keyword table for the processor recorded against its file.
 */
namespace IXBEREX.HSManager
{
	using System;
	using System.IO;
	using System.Text;
	using System.Runtime.InteropServices;

	using EnvDTE;
	using Microsoft.VisualStudio;
	using Microsoft.VisualStudio.OLE.Interop;
	using Microsoft.VisualStudio.Shell.Interop;
	using Microsoft.VisualStudio.TextManager.Interop;
	using Microsoft.VisualStudio.Shell;
	using Microsoft.VisualStudio.Package;

	using DTE = EnvDTE.DTE;
    using draleLia.iDebugEngine;

	/// <summary>
	/// An example view filter for source file objects. It currently just executes the default keyboard commands, but can be overridden to much more.
	/// </summary>
	class HsViewFilter : ViewFilter
	{
		// Standard commands that are always hidden.
		private const uint HiddenCommand1 = 935;
		private const uint HiddenCommand2 = 936;
		private const uint HiddenCommand3 = 1107;
		// Standard command enabled together with the stepping commands while the debugger runs.
		private const uint RunningDebugCommand = 179;
		// Command of the package's own command set.
		private const uint cmdidHrView = 256;

		/// <summary>
		/// Service provider handed in by the language service right after construction; it is
		/// needed to reach DTE and the language service, so SetService must run before commands
		/// arrive.
		/// </summary>
		System.IServiceProvider service;

		public void SetService(System.IServiceProvider site)
		{
			service = site;
		}

		public HsViewFilter(CodeWindowManager mgr, IVsTextView view) : base(mgr, view)
		{
			
		}

		public override bool HandlePreExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			try
			{
				DTE dte = service.GetService(typeof(SDTE)) as DTE;

				if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
				{
					
					VSConstants.VSStd2KCmdID cmd = (VSConstants.VSStd2KCmdID)nCmdId;
					if (cmd == VSConstants.VSStd2KCmdID.TYPECHAR && pvaIn != IntPtr.Zero)
					{
						Char cha = Variant.ToVariant(pvaIn).ToChar();
						if (Source.CompletionSet.IsDisplayed)
						{
							// Characters that can extend a keyword leave the list open; for any
							// other character the word before the caret decides whether the list
							// closes.
							if (!Char.IsLetterOrDigit(cha) && cha != '#' && cha != '_')
							{
								int line, col;
								TextView.GetCaretPos(out line, out col);
								TokenInfo tok = Source.GetTokenInfo(line, col);
								// Steps the column back until an identifier token is found or
								// column 0 is reached, so the word before the caret is found even
								// when the caret is not on it.
								while (tok.Type != TokenType.Identifier && col > 0)
								{
									tok = Source.GetTokenInfo(line, col--);
								}
								string precursor = Source.GetText(line, tok.StartIndex, line, tok.EndIndex);
								int index;
								uint flag;
								// The list closes when the best match is flagged for selection, or
								// when the word differs from the entry matched, e.g. typing ','
								// after "mo" when the nearest entry is "mov".
								if (Source.CompletionSet.GetBestMatch(precursor, precursor.Length, out index, out flag) == VSConstants.S_OK)
								{
									if ((flag & (uint)UpdateCompletionFlags.GBM_SELECT) != 0)
									{
										Source.CompletionSet.Close();
									}
									else if (!precursor.Equals(Source.CompletionSet.Declarations.GetDisplayText(index)))
									{
										Source.CompletionSet.Close();
									}
								}
							}
						}
					}
				}
			}
			catch (System.Exception e)
			{
				Console.Write(e.Message);
			}
			// The base filter still gets every command, even after an exception in the check
			// above.
			return base.HandlePreExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
		}

		public override void HandlePostExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut, bool bufferWasChanged)
		{
			try
			{
				// Runs after the command, so the typed character is already in the buffer and the
				// token at the caret includes it.
				if (!Source.CompletionSet.IsDisplayed)
				{
					if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
					{
						VSConstants.VSStd2KCmdID cmd = (VSConstants.VSStd2KCmdID)nCmdId;
						if (cmd == VSConstants.VSStd2KCmdID.TYPECHAR && pvaIn != IntPtr.Zero)
						{
							Char cha = Variant.ToVariant(pvaIn).ToChar();
							// Only letters, '#' and '_' open the list; digits do not.
							if (Char.IsLetter(cha) || cha == '#' || cha == '_')
							{
								int line, col;
								TextView.GetCaretPos(out line, out col);
								TokenInfo tok = Source.GetTokenInfo(line, col);

								//pop up auto-complete window
								Source.Completion(TextView, tok, ParseReason.DisplayMemberList);
							}
						}
					}
				}
			}
			catch (System.Exception e)
			{
				Console.Write(e.Message);
			}
			base.HandlePostExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut, bufferWasChanged);
		}

		protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint nCmdId)
		{
			if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
			{
				DTE dte = service.GetService(typeof(SDTE)) as DTE;
				// Run to Cursor is hidden while the IDE is in design mode, that is, with no debug
				// session.
				if (nCmdId == (uint)VSConstants.VSStd97CmdID.RunToCursor && dte.Mode == vsIDEMode.vsIDEModeDesign)
					return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);

				// These commands are hidden in every mode; this test comes before the Run-state
				// test, so they stay hidden while debugging too.
				if (nCmdId == HiddenCommand2 || nCmdId == HiddenCommand3 || nCmdId == HiddenCommand1 ||
					nCmdId == (uint)VSConstants.VSStd97CmdID.SetNextStatement || nCmdId == (uint)VSConstants.VSStd97CmdID.ShowNextStatement)
					return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);

				// While the debug engine reports Run, the start, restart and stepping commands are
				// reported as enabled instead of whatever the base would report.
				if (Utils.Instance.DebugState == VsDebugState.Run)
				{
					if (nCmdId == (uint)VSConstants.VSStd97CmdID.Start ||
						nCmdId == RunningDebugCommand ||
						nCmdId == (uint)VSConstants.VSStd97CmdID.Restart ||
						nCmdId == (uint)VSConstants.VSStd97CmdID.StepInto ||
						nCmdId == (uint)VSConstants.VSStd97CmdID.StepOut ||
						nCmdId == (uint)VSConstants.VSStd97CmdID.StepOver)
						return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
				}
			}
			else if (guidCmdGroup == GuidList.guidEvnoDexCmdSet)
			{
				// The package's own view command is hidden in this editor.
				if (nCmdId == cmdidHrView)
					return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
			}
			return base.QueryCommandStatus(ref guidCmdGroup, nCmdId);
		}

		protected override int ExecCommand(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			try
			{
				try
				{
				if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
				{
					// Backups for both save commands go to one fixed folder under the user's temp
					// path.
					string path = System.IO.Path.GetTempPath() + "draleLiaBackup";
					if (nCmdId == (uint)VSConstants.VSStd97CmdID.SaveProjectItem)
					{
						if (!Directory.Exists(path))
						{
							Directory.CreateDirectory(System.IO.Path.GetTempPath() + "draleLiaBackup");
						}

						if (Directory.Exists(path))
						{
							// The full path becomes one flat file name by replacing '\' with '%'
							// and ':' with '#', e.g. C:\src\a.s becomes C#%src%a.s, so each source
							// file has its own backup that the next save overwrites.
							var tempFile = path + "\\" + Source.GetFilePath().Replace('\\', '%').Replace(':', '#');
							// The text is written with code page 936, not the default encoding.
							File.WriteAllText(tempFile, Source.GetText(), Encoding.GetEncoding(936));
						}
					}

					// Saving the solution backs up each open document that has unsaved changes and
					// a source in this language service; documents in other languages have no
					// source here and are skipped.
					if (nCmdId == (uint)VSConstants.VSStd97CmdID.SaveSolution)
					{
						if (!Directory.Exists(path))
						{
							Directory.CreateDirectory(System.IO.Path.GetTempPath() + "draleLiaBackup");
						}

						if (Directory.Exists(path))
						{
							DTE dte = service.GetService(typeof(SDTE)) as DTE;
							HSLanguageService hr = service.GetService(typeof(HSLanguageService)) as HSLanguageService;
							if (dte != null && hr != null)
							{
								foreach (Document document in dte.Documents)
								{
									Source source = hr.GetSource(document.FullName);
									if (source != null && !document.Saved)
									{
										var tempFile = path + "\\" + document.FullName.Replace('\\', '%').Replace(':', '#');
										File.WriteAllText(tempFile, source.GetText(), Encoding.GetEncoding(936));
									}
								}
							}
						}
					}

				}
				}
				catch (System.Exception)
				{
					// A failed backup does not stop the save itself.
				}

				// Allow normal processing to occur
				return base.ExecCommand(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
			}
			catch (System.Exception)
			{
				// Any failure in normal processing is reported as S_FALSE.
				return VSConstants.S_FALSE;
			}
		}

		/// <summary>
		/// Configuration holds one keyword table shared by all views, so focusing a file reloads
		/// that table from the processor file recorded for its path; a path with no recorded
		/// processor leaves the table as it is.
		/// </summary>
		public override void OnSetFocus(IVsTextView view)
		{
			try
			{
				string filename = Source.GetFilePath();
				string processor = HSLanguageService.Processor(filename);
				
				// The reload happens only while the flag set by SetProcessor is true.
				if ((processor != null) && HSLanguageService.processor_modified)
				{
					Configuration.InitialKeywords(processor);
				}
				base.OnSetFocus(view);
			}
			catch (System.Exception)
			{
				
			}
		}
	}
}
