/*
 * A real folder node in the project tree that adds project-specific upkeep on top of the library
 * folder node. Removing a child runs the same extension-based updates as the filter node. Renames
 * are checked for length and through the package's name test before the base rename runs.
 * Excluding the folder asks for confirmation first. Command status hides command 283 of the
 * package set, and hides the startup-project and property commands while the debugger state is Run
 * or Break.
 */
using System.IO;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using System;
using IXBEREX.EvnoDex;
using Configuration;
using System.Windows.Forms;
using draleLia.iDebugEngine;

namespace IXBEREX.ProjectManager
{
	public class EVMERIAFolderNode : FolderNode
	{
		public EVMERIAFolderNode(ProjectNode root, string relativePath, ProjectElement element)
            : base(root, relativePath, element)
		{
		}

        protected override NodeProperties CreatePropertiesObject()
        {
            return new EVMERIAFolderNodeProperties(this);
        }

        public override void RemoveChild(HierarchyNode node)
        {
            // As in the filter node, the base removal happens first and the three extension checks
            // overlap. A .S file, for example, cleans the project and leaves CodeFileList, but
            // never touches source_list.
            base.RemoveChild(node);
            EVMERIAProjectNode project = ProjectMgr as EVMERIAProjectNode;

            //HierarchyNode节点已经被删除，不存在了

            string FilePath = node.ItemNode.GetFullPathForElement();
            string fileExt = FilePathUtilities.GetFileExtension(FilePath);

            if ((string.Compare(fileExt, ".C", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".H", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".cpp", StringComparison.OrdinalIgnoreCase) == 0)
                )//ccpp文件
            {
                project.source_list.Remove(FilePath);
                EVMERIALanguageService.SetProjectFiles(project.Url, project.source_list);//change project source file list
            }

            if ((string.Compare(fileExt, ".C", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".ASM", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".OBJ", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".S", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".hrLIB", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".O", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".cpp", StringComparison.OrdinalIgnoreCase) == 0)
                )
            {
                project.Clean();
            }

            if ((string.Compare(fileExt, ".C", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".S", StringComparison.OrdinalIgnoreCase) == 0)
                )//c'file or ASM file
            {
                project.CodeFileList.Remove(Path.GetFileName(FilePath));
            }
        }

        public override int SetEditLabel(string label)
        {
            //判断文件夹名字长度
            if (label.Length > 100)
            {
                // Labels longer than 100 characters are refused with a message and a return of 1,
                // and the base rename is not attempted. A label of exactly 100 characters passes.
                MessageBox.Show(Resources.LongName,Resources.AppName);
                return 1;
            }
            //判断名称是否合法
            ProjectManagerPackage pk = ProjectMgr.Package as ProjectManagerPackage;

            // A label is rejected when the package's IsInvalidName returns false for it. The
            // package is obtained by casting ProjectMgr.Package.
            if (!pk.IsInvalidName(label, true))
            {
                MessageBox.Show(Resources.InvalidFolderName,Resources.AppName);
                return 1;
            }

            // Only labels that pass both checks reach the library's folder rename.
            return base.SetEditLabel(label);
        }


        protected override int ExcludeFromProject()
        {
            string msg = Resources.RemoveFolderQuestion;

            // Any answer other than Yes, including -1 under automation, returns 0 without
            // excluding the folder.
            int result = ShowQuestion(msg);
            if (result != (int)DialogResult.Yes)
                return 0;

            return base.ExcludeFromProject(); 
        }


        /// <summary>
        /// Returns the button pressed when interactive, and -1 under automation, where no box is
        /// shown.
        /// </summary>
        int ShowQuestion(string message)
        {
            int response;
            //In case we are in automation, suppress dialog box
            if ( !Utilities.IsInAutomationFunction(this.ProjectMgr.Site) )
            {
                string title = string.Empty;
                OLEMSGICON icon = OLEMSGICON.OLEMSGICON_QUERY;
                OLEMSGBUTTON buttons = OLEMSGBUTTON.OLEMSGBUTTON_YESNO;
                OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST;
                response = VsShellUtilities.ShowMessageBox(
                    this.ProjectMgr.Site, message, title, icon, buttons, defaultButton);
            }
            else
            {
                response = -1;
            }

            return response;
        }

        protected override int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref Microsoft.VisualStudio.Project.QueryStatusResult result)
        {
            // Command 283 is hidden on real folders, while the filter node carries it out.
            if (cmdGroup == GuidList.guidProjectManagerCmdSet)
            {
                switch ((int)cmd)
                {
                    case 283:
                        {
                            result |= (QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE);
                            return VSConstants.S_OK;
                        }
                }
            }
            else if (cmdGroup == VsMenus.guidStandardCommandSet97)
            {
				switch ((VSConstants.VSStd97CmdID)cmd)
				{
					case VSConstants.VSStd97CmdID.SetStartupProject:
					case VSConstants.VSStd97CmdID.ProjectProperties:
					case VSConstants.VSStd97CmdID.PropSheetOrProperties:
					{
						// If reading the debugger state throws, these commands fall back to
						// enabled.
						try
						{
							// While debugging runs or is stopped at a break,
							// startup-project and properties commands are hidden.
							if (Utils.Instance.DebugState == VsDebugState.Run ||
								Utils.Instance.DebugState == VsDebugState.Break)
							{
								result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
								return VSConstants.S_OK;
							}
							else
							{
								result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
								return VSConstants.S_OK;
							}
						}
						catch
						{
							result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
							return VSConstants.S_OK;
						}
					}
				}
            }
            // Every other command and command group goes to the base class.
            return base.QueryStatusOnNode(cmdGroup, cmd, pCmdText, ref result);
        }
	}
}
