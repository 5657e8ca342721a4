/*
 * Represents a filter: a grouping node in the project tree, identified by a relative path string
 * held in VirtualNodeName. The constructor normalises that path, and Caption, Url and the rename
 * logic all derive from it. Caption is the path's last segment, and Url resolves the path against
 * the project file's directory. Command handling enables Add New Item, Add Existing Item, Rename
 * and the 2K New Folder command, hides copy, cut, paste and the 97 New Folder command, and sends
 * command 283 of the package command set to AddNewFilter. Removing a child updates the project's
 * source list, language service, clean state and code file list according to the child's
 * extension. Renaming rewrites the filter path down the whole subtree and updates the Filter
 * metadata of the files it contains.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows.Forms;

using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IComponentModel = System.ComponentModel.Design.IServiceContainer;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using Microsoft.VisualStudio;
using VsConstants = Microsoft.VisualStudio.VSConstants;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using IXBEREX.EvnoDex;
using System.IO;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Exposed to COM for the shell. Grid properties come from EVMERIAFilterNodeProperties and the
    /// automation object from OAFilterItem.
    /// </summary>
    [ComVisible(true), CLSCompliant(false)]
    public class EVMERIAFilterNode : HierarchyNode
    {
        /// <summary>
        /// relativePath must not be null. Trailing separators are trimmed, so "Src\Drivers\" is
        /// stored as "Src\Drivers"; without the trim, Caption would split off an empty last
        /// segment.
        /// </summary>
        public EVMERIAFilterNode(ProjectNode root, string relativePath, ProjectElement element)
            : base(root, element)
        {
            if(relativePath == null)
            {
                throw new ArgumentNullException("relativePath");
            }

            this.VirtualNodeName = relativePath.TrimEnd(Path.DirectorySeparatorChar);            
        }

        /// <summary>
        /// The hierarchy compares this value across sibling nodes to order them.
        /// </summary>
        public override int SortPriority
        {
            get
            {
                return 300;
            }
        }

        /// <summary>
        /// Reuses the project's standard folder images, picking the open-folder image when the node
        /// is expanded.
        /// </summary>
        public override object GetIconHandle(bool open)
        {
            return this.ProjectMgr.ImageHandler.GetIconHandle(open ? (int)ProjectNode.ImageName.OpenFolder : (int)ProjectNode.ImageName.Folder);
        }

        public override string Url
        {
            get
            {
                // The path is resolved against the project file's folder and a separator is
                // appended. With the project at D:\P\App.proj and VirtualNodeName "Src\Drivers",
                // Url is D:\P\Src\Drivers\.
                string parent = Path.GetDirectoryName(this.ProjectMgr.Url);
                return Path.Combine(parent, this.VirtualNodeName) + Path.DirectorySeparatorChar;
            }
        }

        protected override NodeProperties CreatePropertiesObject()
        {
            return new EVMERIAFilterNodeProperties(this);
        }

        /// <summary>
        /// The fixed menu id that the shell uses to choose this node's context menu.
        /// </summary>
        public override int MenuCommandId
        {
            get { return 1073; }
        }

        public override Guid ItemTypeGuid
        {
            // The shell is told this item is a physical folder.
            get { return VSConstants.GUID_ItemType_PhysicalFolder; }
        }

        public override string Caption
        {
            get
            {
                string result = this.VirtualNodeName;                
                // Takes the last separator-delimited segment, so "Src\Drivers" gives "Drivers". A
                // path with no separator is returned whole.
                string[] folders = result.Split(System.IO.Path.DirectorySeparatorChar);
                result = folders[folders.GetUpperBound(0)];
                return result;
            }
        }

        #region overridden methods

        /// <summary>
        /// Add new item to project.
        /// </summary>
        protected override int AddItemToHierarchy(HierarchyAddType addType)
        {
            IVsAddProjectItemDlg addProjectItemDlg;
            string strFilter = string.Empty;
            uint filterIndex;
            int DefaultFilterIndex;

            // The dialog starts in the project file's directory, not in this filter's Url. This
            // node's ID is passed as the target location.
            IVsProject3 projectHierarchy = (IVsProject3)this.ProjectMgr;
            String strDirectory = Path.GetDirectoryName(this.ProjectMgr.BaseURI.Uri.LocalPath);
            Guid projectGuid = this.ProjectMgr.ProjectGuid;
            addProjectItemDlg = GetService(typeof(IVsAddProjectItemDlg)) as IVsAddProjectItemDlg;

            // New-item mode suggests a template name and allows the hidden tree view.
            // Existing-item mode allows multi-select and a sticky file filter.
            if(addType == HierarchyAddType.AddNewItem)
            {
                filterIndex = (uint)__VSADDITEMFLAGS.VSADDITEM_AddNewItems | (uint)__VSADDITEMFLAGS.VSADDITEM_SuggestTemplateName | (uint)__VSADDITEMFLAGS.VSADDITEM_AllowHiddenTreeView;
            }
            else
            {
                filterIndex = (uint)__VSADDITEMFLAGS.VSADDITEM_AddExistingItems | (uint)__VSADDITEMFLAGS.VSADDITEM_AllowMultiSelect | (uint)__VSADDITEMFLAGS.VSADDITEM_AllowStickyFilter;
            }


            // A failing HRESULT from the dialog is thrown as an exception rather than returned.
            ErrorHandler.ThrowOnFailure(addProjectItemDlg.AddProjectItemDlg(ID, ref projectGuid, projectHierarchy, filterIndex, null, null, ref strDirectory, ref strFilter, out DefaultFilterIndex));
            return VSConstants.S_OK;
        }

        protected override int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result)
        {
            // Commands of the 97 set listed below are answered here. The 2K New Folder command is
            // enabled. Any group outside these two standard sets is reported as not supported
            // without asking the base class.
            if(cmdGroup == VsMenus.guidStandardCommandSet97)
            {
                VsConstants.VSStd97CmdID command = (VsConstants.VSStd97CmdID)cmd;
                switch(command)
                {
                    case VsConstants.VSStd97CmdID.Copy:
                    case VsConstants.VSStd97CmdID.Cut:
                    case VsConstants.VSStd97CmdID.Paste:
                    case VsConstants.VSStd97CmdID.NewFolder:
                        {
                            // Supported but invisible keeps these items off the menu for a filter.
                            result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                            return VSConstants.S_OK;
                        }
                    case VsConstants.VSStd97CmdID.AddNewItem:
                    case VsConstants.VSStd97CmdID.AddExistingItem:
                        {
                            result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            return VSConstants.S_OK;
                        }
                    case VsConstants.VSStd97CmdID.Rename:
                        {
                            result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            return VSConstants.S_OK;
                        }
                }
            }//end VsMenus.guidStandardCommandSet97
            else if(cmdGroup == VsMenus.guidStandardCommandSet2K)
            {
                if( cmd == (int)VsCommands2K.NEWFOLDER )
                {
                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                    return VSConstants.S_OK;
                }
            }
            else
            {
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
            }

            // Unlisted commands of the two standard sets are handled by the base class.
            return base.QueryStatusOnNode(cmdGroup, cmd, pCmdText, ref result);
        }

        protected override int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if(cmdGroup == GuidList.guidProjectManagerCmdSet)
            {
                switch((int)cmd)
                {
                    // Command 283 of the package's own set creates a new filter through
                    // AddNewFilter.
                    case 283:
                        {
                            AddNewFilter();
                            return VSConstants.S_OK;
                        }
                }
            }
            else if(cmdGroup == VsMenus.guidStandardCommandSet97)
            {
                // The add-item commands are carried out by the node from GetDragTargetHandlerNode,
                // taken as a filter node, not necessarily by this node.
                EVMERIAFilterNode dragNode = this.GetDragTargetHandlerNode() as EVMERIAFilterNode;

                switch((VsConstants.VSStd97CmdID)cmd)
                {
                    case VsConstants.VSStd97CmdID.AddNewItem:
                        {
                            return dragNode.AddItemToHierarchy(HierarchyAddType.AddNewItem);
                        }
                    case VsConstants.VSStd97CmdID.AddExistingItem:
                        {
                            return dragNode.AddItemToHierarchy(HierarchyAddType.AddExistingItem);
                        }
                    case VsConstants.VSStd97CmdID.Paste:
                        {
                            // Paste goes to the project with this filter as the target parent.
                            return this.ProjectMgr.PasteFromClipboard(this);
                        }
                }
            }

            // All other commands go to the base class, including every command of the package set
            // except 283.
            return base.ExecCommandOnNode(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut);
        }

        public override void RemoveChild(HierarchyNode node)
        {
            // The base removal runs first, and the child's full path is read from its ItemNode
            // afterwards.
            base.RemoveChild(node);
            EVMERIAProjectNode project = ProjectMgr as EVMERIAProjectNode;

            //HierarchyNode节点已经被删除，不存在了

            string FilePath = node.ItemNode.GetFullPathForElement();
            // The three case-insensitive extension checks below overlap. A .C file passes all
            // three: it is removed from source_list, the project is cleaned, and its name is
            // dropped from CodeFileList.
            string fileExt = FilePathUtilities.GetFileExtension(FilePath);

            if ((string.Compare(fileExt, ".C", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".H", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".cpp", StringComparison.OrdinalIgnoreCase) == 0)
                )//ccpp文件
            {
                // source_list is matched by full path. The updated list is then passed to the
                // language service under the project's Url.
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
                // Removing any build input (.C, .cpp, .ASM, .S, .OBJ, .O or .hrLIB) cleans the
                // project. Removing a header does not.
                project.Clean();
            }

            if ((string.Compare(fileExt, ".C", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (string.Compare(fileExt, ".S", StringComparison.OrdinalIgnoreCase) == 0)
                )//c'file or ASM file
            {
                // CodeFileList is matched by bare file name, so removing D:\P\src\main.c removes
                // the entry "main.c".
                project.CodeFileList.Remove(Path.GetFileName(FilePath));
            }
        }

        /// <summary>
        /// Renames the folder.
        /// </summary>
        public override int SetEditLabel(string label)
        {
            // Validate the filename.
            if(String.Compare(Path.GetFileName(Url.TrimEnd(Path.DirectorySeparatorChar)), label, StringComparison.Ordinal) == 0)
            {
                // Renaming to exactly the current name, compared case-sensitively, does nothing. A
                // change of case alone goes on to the sibling check.
                return VSConstants.S_OK;
            }

            // Verify that a file with the new name does not already exist
            string newPath = Path.Combine(new DirectoryInfo(Url).Parent.FullName, label);

            // Siblings are compared case-insensitively and this node is skipped, so renaming to
            // "drivers" fails when a sibling "Drivers" exists. newPath is used only in the error
            // message.
            for(HierarchyNode n = this.Parent.FirstChild; n != null; n = n.NextSibling)
            {
                if(n != this && String.Compare(n.Caption, label, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Interactively, this shows a message and returns S_OK with the name
                    // unchanged. Under automation it throws.
                    return ShowFileOrFolderAlreadExistsErrorMessage(newPath);
                }
            }

            // A failure in the rename, in the property browser refresh or in the caption
            // notification is rethrown as InvalidOperationException carrying the original message.
            try
            {
                RenameFilter(label);

                IVsUIShell shell = this.ProjectMgr.GetService(typeof(SVsUIShell)) as IVsUIShell;
                ErrorHandler.ThrowOnFailure(shell.RefreshPropertyBrowser(0));
                // The caption-change notification lets Solution Explorer redraw the label.
                OnPropertyChanged(this, (int)__VSHPROPID.VSHPROPID_Caption, 0);
            }
            catch(Exception e)
            {
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, SR.GetString(SR.RenameFolder, CultureInfo.CurrentUICulture), e.Message));
            }

            return 0;
        }

        public override object GetAutomationObject()
        {
            // No automation object is produced while the project manager is missing or closed.
            if(this.ProjectMgr == null || this.ProjectMgr.IsClosed)
            {
                return null;
            }

            return new OAFilterItem(this.ProjectMgr.GetAutomationObject() as OAProject, this);
        }
        #endregion

        #region helper methods

        private void RenameFilter(string newName)
        {
            // The new path is built from the parent's VirtualNodeName, so renaming "Src\Drivers"
            // to "Io" gives "Src\Io".
            string path = Path.Combine(Parent.VirtualNodeName, newName);
            VirtualNodeName = path;
            // The backing project element is renamed to the full filter path, keeping it in step
            // with VirtualNodeName.
            this.ItemNode.Rename(this.VirtualNodeName);

            // Children are updated only after this node's path is set, because each child filter
            // rebuilds its path from its parent's. For example, "Src\Drivers\Uart" becomes
            // "Src\Io\Uart", and file children get their Filter metadata set to the new path.
            for(HierarchyNode n = FirstChild;n != null; n = n.NextSibling)
            {
                if(n is EVMERIAFilterNode)
                {
                    (n as EVMERIAFilterNode).RenameFilter(n.Caption);
                }
                else if(n is EVMERIAFileNode)
                {
                    (n as EVMERIAFileNode).ItemNode.SetMetadata("Filter", VirtualNodeName);
                }
            }

            // The node is then expanded and selected in Solution Explorer when that window can be
            // found. This also happens for each nested filter as the recursion reaches it.
            IVsUIHierarchyWindow window = UIHierarchyUtilities.GetUIHierarchyWindow(this.ProjectMgr.Site, HierarchyNode.SolutionExplorer);

            if(window != null)
            {
                ErrorHandler.ThrowOnFailure(window.ExpandItem((IVsUIHierarchy)this.ProjectMgr, this.ID, EXPANDFLAGS.EXPF_SelectItem));
            }
        }

        private int ShowFileOrFolderAlreadExistsErrorMessage(string newPath)
        {
            // Show a message box
            string message = String.Format(CultureInfo.CurrentCulture, SR.GetString(SR.FileOrFolderAlreadyExists, CultureInfo.CurrentUICulture), newPath);

            //In case we are in automation, suppress any message box and throw instead.
            if(!Utilities.IsInAutomationFunction(this.ProjectMgr.Site))
            {
                // The interactive path shows a critical OK box with no title.
                string title = null;
                OLEMSGICON icon = OLEMSGICON.OLEMSGICON_CRITICAL;
                OLEMSGBUTTON buttons = OLEMSGBUTTON.OLEMSGBUTTON_OK;
                OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST;
                VsShellUtilities.ShowMessageBox(this.ProjectMgr.Site, message, title, icon, buttons, defaultButton);
                return VSConstants.S_OK;
            }
            else
            {
                throw new InvalidOperationException(message);
            }
        }
        #endregion

        protected override int ExcludeFromProject()
        {
            // Any answer other than Yes, including the -1 returned under automation, returns 0 and
            // keeps the filter in the project.
            string msg = Resources.RemoveFilterQuestion;

            int result = ShowQuestion(msg);
            if (result != (int)DialogResult.Yes)
                return 0;

            return base.ExcludeFromProject(); 
        }


        /// <summary>
        /// Returns the button the user pressed when interactive. Under automation no box is shown
        /// and -1 is returned, which can never match DialogResult.Yes.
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
    }//end EVMERIAFilterNode
}
