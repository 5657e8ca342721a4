/*
 * Project tree node for one source file that checks renames, runs a project clean after renaming
 * build-relevant files, and builds just this file on request. The one-argument SetEditLabel
 * validates the label and then calls the base rename. The two-argument overload works out the new
 * absolute path and renames the document and its project item. Command status and execution handle
 * the compile-current-file command, cut/copy/paste, rename and the property commands. Every other
 * command goes to the base node.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Diagnostics;
using System.ComponentModel;
using Microsoft.VisualStudio.Project;
using EnvDTE;
using Microsoft.VisualStudio.Project.Automation;
using EnvDTE80;
using Microsoft.VisualStudio.Designer.Interfaces;
using System.Windows.Forms;
using Compiler;
using IXBEREX.HASMManager;
using IXBEREX.HSManager;
using IXBEREX.Configuration;

namespace IXBEREX.ProjectManager
{
	public class EVMERIAFileNode : FileNode
	{
		public EVMERIAFileNode( ProjectNode root, ProjectElement element )
			: base( root, element )
		{
		}

		/// <summary>
		/// Passes the processor name to both the HASM and HS language services, keyed by this
		/// file's full path.
		/// </summary>
		public void SetProcessor( string value ) {
			HASMLanguageService.SetProcessor( this.Url, value );
			HSLanguageService.SetProcessor( this.Url, value );
		}

		/// <summary>
		/// Makes the properties grid for this node show EVMERIAFileNodeProperties.
		/// </summary>
		protected override NodeProperties CreatePropertiesObject() {
			return new EVMERIAFileNodeProperties( this );
		}

		/// <summary>
		/// Checks run in order: a length over 100 characters, the package name check, a duplicate
		/// file name, then a duplicate source name. Each rejection shows a message and returns
		/// before the base rename.
		/// </summary>
		public override int SetEditLabel(string label)
		{
			if (label.Length > 100)
			{
				MessageBox.Show(Resources.LongName, Resources.AppName);
				return VSConstants.S_FALSE;
			}
						
			ProjectManagerPackage package = this.ProjectMgr.Package as ProjectManagerPackage;
			// A false result from IsInvalidName is what rejects the label here.
			if (package.IsInvalidName(label,true) == false)
			{
				MessageBox.Show(Resources.InvalidFileName, Resources.AppName);
				return VSConstants.S_FALSE;
			}

			EVMERIAProjectNode project = ProjectMgr as EVMERIAProjectNode;

			// The duplicate-file check is skipped when the label equals the current file name, for
			// example renaming "main.c" to "main.c".
			if (label != Path.GetFileName(this.Url))
			{
				if (project.IsFileExsit(label,this.FileName))
				{
					MessageBox.Show(Resources.FileExsit, Resources.AppName);
					return VSConstants.S_FALSE;
				}
			}
			// This check runs even for an unchanged name, and although it returns S_OK, the rename
			// is still skipped.
			if (project.IsSourceFileExsit(label, this.FileName))
			{
				MessageBox.Show(Resources.CSFileExsit, Resources.AppName);
				return VSConstants.S_OK;
			}

			int result = base.SetEditLabel(label);
			string extension = Path.GetExtension(label);
			// Upper-casing makes the comparison case-insensitive, so "a.asm" and "A.Asm" both
			// trigger a clean. A label with no extension gives an empty string and no clean.
			if (extension.ToUpper() == ".C" || extension.ToUpper() == ".ASM" || extension.ToUpper() == ".OBJ"
				|| extension.ToUpper() == ".S" || extension.ToUpper() == ".HRLIB" || extension.ToUpper() == ".O")
			{
				project.Clean();
			}

			return result;
		}

		/// <summary>
		/// Closes this node's editor window and reopens the document at the new path, so the editor
		/// points at the saved-as file.
		/// </summary>
		protected override int AfterSaveItemAs(IntPtr docData, string newFilePath)
		{
			CloseDocumentWindow(this);
			VsShellUtilities.OpenDocument(this.ProjectMgr.Package, newFilePath);

			return VSConstants.S_OK;
		}

		protected override int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result)
		{
			if (cmdGroup == GuidList.guidProjectManagerCmdSet)
			{
				switch (cmd)
				{
					// Hidden for HR32Bit and CPP projects. In other projects it is enabled only
					// for ".C" files, compared case-insensitively.
					case (uint)PkgCmdIDList.cmdidCompileCurrentFile:
						if (ProjectMgr.GetProjectProperty("ProjectType") == "HR32Bit" || ProjectMgr.GetProjectProperty("ProjectType") == "CPP")
						{
							result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
						}
						else
						{
							if (Path.GetExtension(FileName).ToUpper() == ".C")
							{
								result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
							}
							else
							{
								result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
							}
						}
						return VSConstants.S_OK;

				}
			}
			if (cmdGroup == VsMenus.guidStandardCommandSet97)
			{
				VSConstants.VSStd97CmdID std97cmd = (VSConstants.VSStd97CmdID)cmd;
				switch (std97cmd)
				{
					case VSConstants.VSStd97CmdID.Copy:
					case VSConstants.VSStd97CmdID.Cut:
					case VSConstants.VSStd97CmdID.Paste:
						// Cut, copy and paste are hidden for files shown under a filter node.
						if (!UnderFilter())
						{
							result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
						}
						else
						{
							result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
						}
						return VSConstants.S_OK;

					case VSConstants.VSStd97CmdID.Rename:
						result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
						return VSConstants.S_OK;

					case VSConstants.VSStd97CmdID.ProjectSettings:
					case VSConstants.VSStd97CmdID.ProjectProperties:
					case VSConstants.VSStd97CmdID.PropSheetOrProperties:
						try
						{
							// Properties commands are hidden while the debug engine is debugging
							// or paused.
							if (draleLia.iDebugEngine.Utils.Instance.DebugState == draleLia.iDebugEngine.VsDebugState.VsDebugStateDebugging
								|| draleLia.iDebugEngine.Utils.Instance.DebugState == draleLia.iDebugEngine.VsDebugState.VsDebugStatePause)
							{
								result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
							}
							else
								result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
						}
						catch
						{
							// If reading the debug state throws, the commands stay enabled.
							result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
						}
						return VSConstants.S_OK;
				}
			}
			return base.QueryStatusOnNode(cmdGroup, cmd, pCmdText, ref result);
		}

		protected override int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			if (cmdGroup == GuidList.guidProjectManagerCmdSet)
			{
				switch (cmd)
				{
					case (uint)PkgCmdIDList.cmdidCompileCurrentFile:
						BuildThisFile();
						return VSConstants.S_OK;
				}
			}
			return base.ExecCommandOnNode(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut);
		}

		/// <summary>
		/// Activates the Build output pane, records this file's URL in
		/// Compiler.Configuration.BuildSingleFile, then asks DTE to build the project in the
		/// "Debug" configuration without waiting for the build to finish.
		/// </summary>
		private void BuildThisFile() {
			IVsOutputWindow output_window = GetService( typeof( IVsOutputWindow ) ) as IVsOutputWindow;
			IVsOutputWindowPane output_pane;
			Guid build_output = VSConstants.BuildOutput;
			output_window.GetPane( ref build_output, out output_pane );
			output_pane.Activate();
			Compiler.Configuration.BuildSingleFile = Url;
			EnvDTE.DTE dte = ( EnvDTE.DTE )GetService( typeof( EnvDTE.DTE ) );
			dte.Solution.SolutionBuild.BuildProject( "Debug", ProjectMgr.Url, false );
		}

		private bool UnderFilter()
		{
			// Exact type comparison, so a parent derived from EVMERIAFilterNode does not count as
			// a filter.
			if (Parent.GetType() == typeof(EVMERIAFilterNode))
				return true;
			else
				return false;
		}

		/// <summary>
		/// Works out the target directory. Under a filter node it is the directory of the current
		/// Url. Otherwise it is the directory of relativePath, resolved against the project
		/// directory when it is not rooted. Example: project in C:\p, relativePath "src\x.c", label
		/// "y.c" gives C:\p\src\y.c.
		/// </summary>
		protected internal override int SetEditLabel(string label, string relativePath)
		{
			int hr = VSConstants.S_OK;

			uint oldId = ID;

			string oldPath = Path.GetDirectoryName(relativePath);
			if (Parent.GetType() == typeof(EVMERIAFilterNode))
			{
				oldPath = Path.GetDirectoryName(Url);
			}
			else if (!Path.IsPathRooted(relativePath))
			{
				oldPath = Path.Combine(Path.GetDirectoryName(ProjectMgr.BaseURI.Uri.LocalPath), oldPath);
			}

			string newPath = Path.Combine(oldPath, label);
			if (NativeMethods.IsSamePath(newPath, this.Url))
			{
				// An exact match is a no-op and returns S_FALSE. A match that differs only in case
				// goes on, so a case-only rename still happens.
				if (String.Compare(newPath, this.Url, StringComparison.Ordinal) == 0)
				{
					return VSConstants.S_FALSE;
				}
			}
			else
			{
				// Throws when the target exists on disk. The only exception is when the current
				// file is missing from disk and both file names are identical.
				if (this.IsFileOnDisk(newPath) && (this.IsFileOnDisk(this.Url)
					|| String.Compare(Path.GetFileName(newPath), Path.GetFileName(this.Url), StringComparison.Ordinal) != 0))
				{
					throw new InvalidOperationException(String.Format(Resources.RenameFailed, label));
				}

				if (newPath.Length > NativeMethods.MAX_PATH)
				{
					throw new InvalidOperationException(String.Format(System.Globalization.CultureInfo.CurrentCulture, SR.GetString(SR.PathTooLong, System.Globalization.CultureInfo.CurrentUICulture), label));
				}
			}

			string oldName = this.Url;
			string oldRelName = this.ItemNode.GetMetadata(ProjectFileConstants.Include);

			try
			{
				// When RenameDocument returns false, the item's Include is set back to the old
				// relative name and its properties are refreshed.
				if (!this.RenameDocument(oldName, newPath))
				{
					this.ItemNode.Rename(oldRelName);

					this.ItemNode.RefreshProperties();
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("Exception : " + e.Message);

				// Undoes a partial rename before the exception is rethrown to the caller.
				this.RecoverFromRenameFailure(newPath, oldRelName);

				hr = Marshal.GetHRForException(e);
				throw;
			}

			if (hr == VSConstants.S_OK
				|| hr == VSConstants.S_FALSE
				|| NativeMethods.OLE_E_PROMPTSAVECANCELLED == hr)
			{
				// S_OK if the node kept its ID, S_FALSE if the rename gave it a new one.
				return oldId == ID ? VSConstants.S_OK : VSConstants.S_FALSE;
			}

			return hr;
		}
	}

}
