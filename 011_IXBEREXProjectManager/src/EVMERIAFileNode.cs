/*
 * Represents one file in the project tree, adding rename checks, a single-file build command and
 * command visibility rules on top of the base FileNode. A rename from the tree goes through the
 * one-argument SetEditLabel, which validates the label, then calls the base rename and cleans the
 * project for certain extensions. The two-argument overload builds the target path and renames the
 * document and the project item. QueryStatusOnNode decides which commands show, and
 * ExecCommandOnNode runs the single-file build, which stores this file's path in
 * Compiler.Configuration before asking the solution to build the project.
 */
using System;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell.Interop;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using draleLia.iDebugEngine;
using System.IO;
using IXBEREX.HASMManager;
using IXBEREX.HSManager;
using Microsoft.VisualStudio.TextManager.Interop;
using EnvDTE;


namespace IXBEREX.ProjectManager
{
    public class EVMERIAFileNode : FileNode
    {
        /// <summary>
        /// Command id in the guidProjectManagerCmdSet group for building one file;
        /// QueryStatusOnNode and ExecCommandOnNode both match on it.
        /// </summary>
        private const uint cmdidBuildSingleFile = 284;

        #region ctor
        public EVMERIAFileNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {

        }
        /// <summary>
        /// Sends the same processor value for this file's path to both the HASM and HS language
        /// services, so the two keep one setting per file.
        /// </summary>
        public void SetProcessor(string value)
        {
            HASMLanguageService.SetProcessor(this.Url, value);
            HSLanguageService.SetProcessor(this.Url, value);
        }
        #endregion

        #region overridden methods

        protected override NodeProperties CreatePropertiesObject()
        {
            //实例化：添加的字段面板。
            return new EVMERIAFileNodeProperties(this);
        }




        /// <summary>
        /// Checks run in order: length over 100 characters, the package name check, a clash with
        /// another file, then a clash with a source file. Each failed check shows a message box and
        /// stops before the base rename.
        /// </summary>
        public override int SetEditLabel(string label)
        {
            //Is this a valid name
            if (label.Length > 100)
            {
                MessageBox.Show(Resources.LongName, Resources.AppName);
                return VSConstants.S_FALSE;
            }

            // A false result from IsInvalidName is treated here as an unusable name.
            if (!(this.ProjectMgr.Package as ProjectManagerPackage).IsInvalidName(label, true))
            {
                MessageBox.Show(Resources.InvalidFileName, Resources.AppName);
                return VSConstants.S_FALSE;
            }

            EVMERIAProjectNode evmeriaMgr = this.ProjectMgr as EVMERIAProjectNode;
            // The clash check is skipped when the label equals the current file name, so keeping
            // the same name is not reported as a duplicate.
            if (label != Path.GetFileName(this.Url) && evmeriaMgr.IsFileExsit(label, this.FileName))
            {
                MessageBox.Show(Resources.FileExsit, Resources.AppName);
                return VSConstants.S_FALSE;
            }
            // Unlike the checks above, this branch returns S_OK, so the caller sees success
            // although the base rename never runs.
            if (evmeriaMgr.IsSourceFileExsit(label, this.FileName))
            {
                MessageBox.Show(Resources.CSFileExsit, Resources.AppName);
                return VSConstants.S_OK;
            }

            // The base rename runs first, and its result is returned unchanged whatever the
            // cleanup below does.
            int result = base.SetEditLabel(label);
            //清理中间文件
            string extension = Path.GetExtension(label);
            // The new label's extension is upper-cased before comparing, so "b.asm" and "B.ASM"
            // both trigger Clean. Renaming "a.txt" to "b.asm" cleans, while "b.asm" to "c.txt"
            // does not.
            if (extension.ToUpper() == ".C" || extension.ToUpper() == ".ASM" || extension.ToUpper() == ".OBJ"
                || extension.ToUpper() == ".S" || extension.ToUpper() == ".HRLIB" || extension.ToUpper() == ".O")
            {
                evmeriaMgr.Clean();
            }
            return result;
        }

        #endregion

        #region overridden methods

        /// <summary>
        /// This is an overload of the SetEditLabel. It is called by the embedded/source controlled editor.
        /// </summary>
        protected internal override int SetEditLabel(string label, string relativePath)
        {

            int returnValue = VSConstants.S_OK;
            // The ID is kept so that a node replaced during the rename can be detected and
            // reported as S_FALSE.
            uint oldId = this.ID;
            // For a bare file name this directory part is empty.
            string strSavePath = Path.GetDirectoryName(relativePath);

            //If arelative path was passed in, build a full path from that
            if (this.Parent.GetType() == typeof(EVMERIAFilterNode))
            {
                // For a file whose direct parent is a filter, the new name stays in the file's
                // current directory and relativePath's directory is ignored.
                strSavePath = Path.GetDirectoryName(Url);
            }
            else if (!Path.IsPathRooted(relativePath))
            {
                // A relative path is resolved against the project file's folder; with project
                // folder P and relativePath "src\a.c", the target directory becomes P\src.
                strSavePath = Path.Combine(Path.GetDirectoryName(this.ProjectMgr.BaseURI.Uri.LocalPath), strSavePath);
            }
            string newFileName = Path.Combine(strSavePath, label);

            // When both paths name the same file, only an exact ordinal match counts as nothing to
            // do. A spelling that differs only in ways IsSamePath ignores falls through and the
            // rename goes ahead.
            if (NativeMethods.IsSamePath(newFileName, this.Url))
            {
                if (String.Compare(newFileName, this.Url, StringComparison.Ordinal) == 0)
                {
                    // Nothing to do
                    return VSConstants.S_FALSE;
                }
            }
            else
            {
                // If the new name is existing file then prompt overwrite
                if (this.IsFileOnDisk(newFileName))
                {
                    // if it's on disk the user has already been prompted.
                    if (this.IsFileOnDisk(Url) || String.Compare(Path.GetFileName(newFileName), Path.GetFileName(this.Url), StringComparison.Ordinal) != 0)
                    {
                        // Reached when the target already exists on disk and either the current
                        // file is also on disk or the two file names differ.
                        throw new InvalidOperationException(String.Format(Resources.RenameFailed, label));
                    }

                }
                // A full path longer than NativeMethods.MAX_PATH is rejected before anything on
                // disk or in the project changes.
                if (newFileName.Length > NativeMethods.MAX_PATH)
                {
                    throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, SR.GetString(SR.PathTooLong, CultureInfo.CurrentUICulture), label));
                }
            }
            // The old URL and the Include metadata are captured before renaming so a failure can
            // be rolled back.
            string oldName = Url;
            string oldRelPath = ItemNode.GetMetadata(ProjectFileConstants.Include);
            try
            {
                //Check whether the file is opened/dirty etc. Since we support renaming of open files
                //The file could be opened in non-visual editor.
                //or in a visual non-project designer. ie, in windows forms editor.
                if (!(this.RenameDocument(oldName, newFileName)))
                {
                    ItemNode.Rename(oldRelPath);
                    ItemNode.RefreshProperties();
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception : " + e.Message);

                // Any exception rolls back using the new name and the old relative path, and is
                // then rethrown to the caller.
                RecoverFromRenameFailure(newFileName, oldRelPath);

                returnValue = Marshal.GetHRForException(e);
                throw;

            }

            if (returnValue == VSConstants.S_OK || returnValue == VSConstants.S_FALSE || returnValue == unchecked((int)0x8004000C))
            {
                // A changed ID means the node was replaced during the rename, which is reported as
                // S_FALSE.
                if (oldId != this.ID)
                {
                    return VSConstants.S_FALSE;
                }
                return VSConstants.S_OK;
            }
            return returnValue;
        }

        /// <summary>
        /// After Save As, the window on the old document is closed and the new path is opened, so
        /// the editor shows the saved copy. It always returns S_OK.
        /// </summary>
        protected override int AfterSaveItemAs(IntPtr docData, string newFilePath)
        {
            CloseDocumentWindow(this);
            VsShellUtilities.OpenDocument(ProjectMgr.Package, newFilePath);
            return VSConstants.S_OK;
        }
        #endregion

        #region overriding query status and exec
        protected override int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result)
        {
            if (cmdGroup == GuidList.guidProjectManagerCmdSet)
            {
                switch (cmd)
                {
                    // The command is hidden for HR32Bit and CPP projects and for any file whose
                    // extension is not .C in any case. For example, "x.c" in another project type
                    // is enabled, while "x.asm" is invisible.
                    case cmdidBuildSingleFile:
                        {
                            string projectType = ProjectMgr.GetProjectProperty("ProjectType");
                            if (projectType == "HR32Bit" ||
                                projectType == "CPP")
                            {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                            }
                            else if (Path.GetExtension(this.FileName).ToUpper() != ".C")
                            {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                            }
                            else {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            }
                            return VSConstants.S_OK;
                        }
                    default:
                        break;
                }
            }

            if (cmdGroup == VsMenus.guidStandardCommandSet97)
            {
                switch ((VSConstants.VSStd97CmdID)cmd)
                {
                    case VSConstants.VSStd97CmdID.Cut:
                    case VSConstants.VSStd97CmdID.Copy:
                    case VSConstants.VSStd97CmdID.Paste:
                        {
                            // Cut, Copy and Paste are enabled for files outside a filter and
                            // hidden for files whose direct parent is a filter.
                            if (!UnderFilter())
                            {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            }
                            else
                            {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                            }

                            return VSConstants.S_OK;
                        }
                    case VSConstants.VSStd97CmdID.SetStartupProject:
                    case VSConstants.VSStd97CmdID.ProjectProperties:
                    case VSConstants.VSStd97CmdID.PropSheetOrProperties:
                        {
                            try
                            {
                                // Property and startup commands are hidden while the debugger is
                                // running or at a break. If reading the debug state throws, they
                                // stay enabled.
                                if (Utils.Instance.DebugState == VsDebugState.Run
                                   || Utils.Instance.DebugState == VsDebugState.Break)
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                                }
                                else
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                                }
                            }
                            catch
                            {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            }
                            return VSConstants.S_OK;
                        }
                    // Rename is always enabled, whatever the filter or debug state.
                    case VSConstants.VSStd97CmdID.Rename:
                        {
                            result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            return VSConstants.S_OK;
                        }
                    default:
                        break;

                }
            }
            // Commands not handled above fall back to the base behaviour, including other ids in
            // the project command set.
            return base.QueryStatusOnNode(cmdGroup, cmd, pCmdText, ref result);
        }
        protected override int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (cmdGroup == GuidList.guidProjectManagerCmdSet)
            {
                switch (cmd)
                {
                    case cmdidBuildSingleFile:
                        {
                            // Only the single-file build is handled here; every other command goes
                            // to the base class.
                            BuildThisFile();
                            return VSConstants.S_OK;
                        }
                    default:
                        break;
                }
            }
            return base.ExecCommandOnNode(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut);
        }

        /// <summary>
        /// The Build output pane is activated first, then this file's URL is stored in
        /// Compiler.Configuration.BuildSingleFile before the build starts, so the path is set when
        /// BuildProject is called.
        /// </summary>
        private void BuildThisFile()
        {
            IVsOutputWindow output = GetService(typeof(IVsOutputWindow)) as IVsOutputWindow;
            IVsOutputWindowPane pane;
            Guid buildOutput = Microsoft.VisualStudio.VSConstants.BuildOutput;
            output.GetPane(ref buildOutput, out pane);
            pane.Activate();
            Compiler.Configuration.BuildSingleFile = this.Url;
            DTE dte = (DTE)GetService(typeof(DTE));
            // Builds with a fixed "Debug" configuration name and the project Url as its unique
            // name. The false argument makes the call return without waiting for the build to
            // finish.
            dte.Solution.SolutionBuild.BuildProject("Debug", this.ProjectMgr.Url, false);
        }

        /// <summary>
        /// Compares the exact type, so only a direct parent of type EVMERIAFilterNode counts, not a
        /// subclass.
        /// </summary>
        private bool UnderFilter()
        {
            if (this.Parent.GetType() == typeof(EVMERIAFilterNode))
            {
                return true;
            }
            return false;
        }
        #endregion


    }
}
