/*
 * Gives virtual grouping folders (filters) their Solution Explorer behavior, and wraps them for
 * the Properties window and for automation. A filter's identity is its VirtualNodeName, a
 * backslash-separated path relative to the project. Caption takes the last segment of that path,
 * and Url joins the whole path to the project directory. Commands sent to the node can open the
 * add-item dialog, add a nested filter, paste or rename. Renaming rewrites the names of nested
 * filters and the Filter metadata of the files inside. Removing a child updates the project node's
 * source list, clean state and code file list, depending on the file's extension.
 */
namespace IXBEREX.ProjectManager
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Globalization;
	using System.Runtime.InteropServices;
	using System.IO;
	using Microsoft.VisualStudio;
	using MSBuild = Microsoft.Build.Evaluation;
	using Microsoft.Build.Tasks;
	using Microsoft.VisualStudio.Shell.Interop;
	using DTEConstants = EnvDTE.Constants;
	using VsCommands = Microsoft.VisualStudio.VSConstants.VSStd97CmdID;
	using System.Diagnostics.CodeAnalysis;
    using Microsoft.VisualStudio.Project;

	/// <summary>
	/// Properties-window object for a folder node that exposes the node's full path.
	/// </summary>
	[CLSCompliant(false), ComVisible(true)]
    public class EVMERIAFolderNodeProperties : NodeProperties
	{
		#region properties
		[AutomationBrowsable(false)]
		[SRCategoryAttribute(SR.Misc)]
		[LocDisplayName(SR.FullPath)]
		[SRDescriptionAttribute(SR.FullPathDescription)]
		public string FullPath
		{
			get
			{
				// The document path gets a trailing separator when it lacks one, so "C:\proj\src"
				// is returned as "C:\proj\src\" and a path already ending in a separator is
				// returned unchanged.
				string strRet = this.Node.GetMkDocument();

				if(!strRet.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
				{
					return strRet + Path.DirectorySeparatorChar;
				}

				return strRet;
			}
		}
		#endregion
		#region ctor
		public EVMERIAFolderNodeProperties(HierarchyNode node)
			: base(node)
		{
		}
		#endregion

		#region overridden methods
		public override string GetClassName()
		{
			return SR.GetString(SR.FolderProperties, CultureInfo.CurrentUICulture);
		}
		#endregion
	}

	/// <summary>
	/// Defines a filter node.This class represents virtual folders in the project.
	/// </summary>
	[CLSCompliant(false), ComVisible(true)]
	public class EVMERIAFilterNode : HierarchyNode
	{
		#region Fields
		/// <summary>
		/// Command id checked under the standard 2K command set in QueryStatusOnNode, where it is
		/// reported supported and enabled.
		/// </summary>
		private const uint SetAsStartPageCmdId = 1110;
		#endregion

		#region Ctors

		/// <summary>
		/// Throws ArgumentNullException on a null path. TrimEnd drops every trailing backslash, so
		/// "A\B\\" is stored as "A\B".
		/// </summary>
		public EVMERIAFilterNode(ProjectNode root, string relativePath, ProjectElement element)
			: base(root, element)
		{
			if (relativePath == null)
				throw new ArgumentNullException("relativePath");

			//Because in certain cases we can have a BackSlash at the end: Example <Folder Include=Service References /> we trim the '\' at the end. 
			this.VirtualNodeName = relativePath.TrimEnd(new char[] { '\\' });
		}

		#endregion

		#region Overridden properties

		/// <summary>
		/// Fixed priority the hierarchy uses to order this node among its siblings.
		/// </summary>
		public override int SortPriority
		{
			get { return 300; }
		}

		public override object GetIconHandle(bool open)
		{
			// One image-list index is used for the expanded state and another for the collapsed
			// state.
			return ProjectMgr.ImageHandler.GetIconHandle(open ? 62 : 61);
		}

		public override string Url
		{
			get
			{
				// Built purely from names, so no folder needs to exist on disk. A project file at
				// C:\p\a.proj with VirtualNodeName "Src\Drv" gives "C:\p\Src\Drv\", always with a
				// trailing backslash.
				return Path.Combine(Path.GetDirectoryName(this.ProjectMgr.Url), this.VirtualNodeName) + "\\";
			}
		}

		#region UI related properties
		/// <summary>
		/// Creates the properties object for the solutionexplore properties.
		/// </summary>
		/// <returns></returns>
		protected override NodeProperties CreatePropertiesObject()
		{
			return new EVMERIAFilterNodeProperties(this);
		}
		/// <summary>
		/// Returns the context menu id
		/// </summary>
		public override int MenuCommandId
		{
			get { return VsMenus.IDM_VS_CTXT_FOLDERNODE; }
		}
		/// <summary>
		/// Specifies an item type GUID that maps to a project factory capable of opening the item. (used mostly for SAK items).
		/// </summary>
		/// <remarks>Override if your node are of different type GUID.</remarks>
		public override System.Guid ItemTypeGuid
		{
			get { return VSConstants.GUID_ItemType_PhysicalFolder; }
		}
		/// <summary>
		/// Gets the caption of the Node, which is always the last part of the path.
		/// </summary>
		public override string Caption
		{
			get
			{
				string strPath = this.VirtualNodeName;
				// Splits on Path.DirectorySeparatorChar and keeps the last element: "Src\Drv"
				// yields "Drv", while a name with no separator is returned whole.
				string[] strPaths = strPath.Split(Path.DirectorySeparatorChar);
				strPath = strPaths[strPaths.GetUpperBound(0)];
				return strPath;
			}
		}
		#endregion
		#endregion

		#region Overridden methods
		protected override int AddItemToHierarchy(HierarchyAddType addType)
		{
			// The dialog starts in the project file's directory. The value is passed by ref, so
			// the dialog may change it.
			string strInitialDirectory = Path.GetDirectoryName(ProjectMgr.BaseURI.Uri.LocalPath);

			string strDefExt = "";
			int iDlgRes;
			uint iFlags;
			IVsProject3 vsProject = ProjectMgr;
			Guid projectGuid = ProjectMgr.ProjectGuid;
			IVsAddProjectItemDlg dlgAddItem = GetService(typeof(IVsAddProjectItemDlg)) as IVsAddProjectItemDlg;

			// New-item mode suggests a template name; existing-item mode allows multi-select and a
			// sticky filter.
			if (addType == HierarchyAddType.AddNewItem)
			{
				iFlags = (uint)__VSADDITEMFLAGS.VSADDITEM_AddNewItems | (uint)__VSADDITEMFLAGS.VSADDITEM_SuggestTemplateName | (uint)__VSADDITEMFLAGS.VSADDITEM_AllowHiddenTreeView;
			}
			else
			{
				iFlags = (uint)__VSADDITEMFLAGS.VSADDITEM_AddExistingItems | (uint)__VSADDITEMFLAGS.VSADDITEM_AllowMultiSelect | (uint)__VSADDITEMFLAGS.VSADDITEM_AllowStickyFilter;
			}
			// Passing this.ID makes the dialog add the chosen items under this filter. A failing
			// HRESULT is thrown as an exception, and iDlgRes is ignored, so S_OK is returned after
			// any successful call.
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(dlgAddItem.AddProjectItemDlg(this.ID, ref projectGuid, vsProject, iFlags, null, null, ref strInitialDirectory, ref strDefExt, out iDlgRes));
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Copy, Cut, Paste and NewFolder are reported supported but invisible, which hides them
		/// from the menu. Rename and the two add commands are shown enabled. Unmatched commands in
		/// these two groups fall through to the base class.
		/// </summary>
		protected override int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result)
		{
			if (cmdGroup == VsMenus.guidStandardCommandSet97)
			{
				switch ((VsCommands)(int)cmd)
				{
					case VsCommands.Copy:
					case VsCommands.Cut:
					case VsCommands.Paste:
					case VsCommands.NewFolder:
						result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
						return VSConstants.S_OK;
					case VsCommands.Rename:
					case VsCommands.AddNewItem:
					case VsCommands.AddExistingItem:
						result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
						return VSConstants.S_OK;
				}
			}
			else if (cmdGroup == VsMenus.guidStandardCommandSet2K)
			{
				if (cmd == SetAsStartPageCmdId)
				{
					result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
					return VSConstants.S_OK;

				}
			}
			else
			{
				// Command groups other than the two standard sets are rejected here without
				// consulting the base class.
				return (int)(OleConstants.OLECMDERR_E_UNKNOWNGROUP);
			}
			return base.QueryStatusOnNode(cmdGroup, cmd, pCmdText, ref result);
		}

		protected override int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			// The project manager's own command set is checked first, so its add-filter command
			// never reaches the standard-set handling.
			if (cmdGroup == GuidList.guidProjectManagerCmdSet)
			{
				switch (cmd)
				{
					case 0x11B: // PkgCmdIDList.cmdidAddFilter
						this.AddNewFilter();
						return VSConstants.S_OK;
				}
			}

			if (cmdGroup == Microsoft.VisualStudio.Project.VsMenus.guidStandardCommandSet97)
			{
				// The add commands run against the node returned by GetDragTargetHandlerNode, cast
				// to a filter, rather than against this node directly.
				EVMERIAFilterNode dragTarget = GetDragTargetHandlerNode() as EVMERIAFilterNode;
				switch ((VsCommands)(int)cmd)
				{
					case VsCommands.AddNewItem:
						return dragTarget.AddItemToHierarchy(HierarchyAddType.AddNewItem);
					case VsCommands.AddExistingItem:
						return dragTarget.AddItemToHierarchy(HierarchyAddType.AddExistingItem);
					case VsCommands.Paste:
						// Two cases for Paste command
						// The user can copy/paste from outside the project
						// the user can cutt/paste inside the project
						return this.ProjectMgr.PasteFromClipboard(this);
				}
			}

			return base.ExecCommandOnNode(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut);
		}

		public override void RemoveChild(HierarchyNode node)
		{
			// The base removal runs first; the project node's bookkeeping is then updated from the
			// removed node's full path.
			base.RemoveChild(node);
			
			EVMERIAProjectNode ProMaker = this.ProjectMgr as EVMERIAProjectNode;
      string Path = node.ItemNode.GetFullPathForElement();
      string Ext = Microsoft.VisualStudio.Package.FilePathUtilities.GetFileExtension(Path);
      // Extensions are compared in upper case, so ".c" and ".C" both match. C, header and C++
      // files are dropped from source_list, and the updated list is pushed to the language service
      // for this project.
      if (Ext.ToUpper() == ".C" || Ext.ToUpper() == ".H" || Ext.ToUpper() == ".CPP")    //源文件列表
      {
          ProMaker.source_list.Remove(Path);
          IXBEREX.EvnoDex.EVMERIALanguageService.SetProjectFiles(ProMaker.Url, ProMaker.source_list);
      }
      // Removing any source, assembly, object or library type listed here makes the project node
      // run Clean.
      if (Ext.ToUpper() == ".C" || Ext.ToUpper() == ".ASM" || Ext.ToUpper() == ".OBJ" || Ext.ToUpper() == ".S" || Ext.ToUpper() == ".HRLIB" || Ext.ToUpper() == ".O" || Ext.ToUpper() == ".CPP")
          ProMaker.Clean();
      // CodeFileList holds bare file names, not full paths, so the name is reduced with
      // GetFileName before removal. Memory assignment is then rebound through the package.
      if (Ext.ToUpper() == ".C" || Ext.ToUpper() == ".S")
      {
          ProMaker.CodeFileList.Remove(System.IO.Path.GetFileName(Path));
          (ProMaker.ProjectMgr.Package as ProjectManagerPackage).ReBindMemoryAssign();
      }
		}

		/// <summary>
		/// An unchanged label (compared case-sensitively against the last segment of Url) returns
		/// at once. Sibling captions are compared ignoring case, so another sibling named "src"
		/// blocks renaming to "SRC". A case-only rename of this node passes both checks.
		/// </summary>
		public override int SetEditLabel(string label)
		{
			// Validate the filename.
			if (String.Compare(Path.GetFileName(Url.TrimEnd(new char[] { '\\' })), label, StringComparison.Ordinal) == 0)
			{
				return VSConstants.S_OK;
			}

			// newPath is built only for the duplicate-name error message; no directory is created
			// or moved.
			string parentPath = new DirectoryInfo(this.Url).Parent.FullName;
			string newPath = Path.Combine(parentPath, label);
			for (HierarchyNode child = this.Parent.FirstChild; child != null; child = child.NextSibling)
			{
				if (child != this && string.Compare(child.Caption, label, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return ShowFileOrFolderAlreadExistsErrorMessage(newPath);
				}
			}

			// Any failure during rename, refresh or notification is rethrown as
			// InvalidOperationException carrying the localized rename message and the original
			// message text.
			try
			{
				// Update the VirtualNodeName
				this.RenameFilter(label);

				// Refresh the properties
				IVsUIShell shell = ProjectMgr.GetService(typeof(SVsUIShell)) as IVsUIShell;
				ErrorHandler.ThrowOnFailure(shell.RefreshPropertyBrowser(0));

				// Notify the listeners that the name of this folder is changed.
				this.OnPropertyChanged(this, (int)__VSHPROPID.VSHPROPID_Caption, (uint)0);
			}
			catch (Exception e)
			{
				throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, SR.GetString(SR.RenameFolder, CultureInfo.CurrentUICulture), e.Message));
			}

			return VSConstants.S_OK;
		}

		public override object GetAutomationObject()
		{
			// Returns null once the project is closed or detached, so automation clients get no
			// item for it.
			if (this.ProjectMgr == null || this.ProjectMgr.IsClosed)
			{
				return null;
			}
			return new OAFilterItem(this.ProjectMgr.GetAutomationObject() as Microsoft.VisualStudio.Project.Automation.OAProject, this);
		}
		#endregion

		#region helper methods

		/// <summary>
		/// The new name is the parent's VirtualNodeName combined with newName, so parent "Src" and
		/// newName "Drv" give "Src\Drv". Each nested filter is re-renamed with its own caption,
		/// which carries the new prefix down the whole subtree. Files directly under each filter
		/// get their Filter metadata set to the new path.
		/// </summary>
		private void RenameFilter(string newName)
		{
			string parent = Path.Combine(this.Parent.VirtualNodeName, newName);
			this.VirtualNodeName = parent;
			this.ItemNode.Rename(this.VirtualNodeName);
			for (HierarchyNode child = this.FirstChild; child != null; child = child.NextSibling)
			{
				if (child is EVMERIAFilterNode)
				{   // if it is a nested filter rename recursive
					(child as EVMERIAFilterNode).RenameFilter(child.Caption);
				}
				else if (child is EVMERIAFileNode)
				{   // if it is a file node update the metadata
					(child as EVMERIAFileNode).ItemNode.SetMetadata("Filter", this.VirtualNodeName);

				}
			}
			// When Solution Explorer's hierarchy window is available, the renamed node is expanded
			// and selected there.
			IVsUIHierarchyWindow uiWindow = UIHierarchyUtilities.GetUIHierarchyWindow(this.ProjectMgr.Site, SolutionExplorer);
			if (uiWindow != null)
			{
				ErrorHandler.ThrowOnFailure(uiWindow.ExpandItem(this.ProjectMgr as IVsUIHierarchy, this.ID, EXPANDFLAGS.EXPF_SelectItem));
			}
		}
		/// <summary>
		/// Interactive callers see a critical OK message box and get S_OK back; inside an
		/// automation function the same message is thrown as InvalidOperationException.
		/// </summary>
		private int ShowFileOrFolderAlreadExistsErrorMessage(string newPath)
		{
			string message = string.Format(CultureInfo.CurrentCulture, SR.GetString(SR.FileOrFolderAlreadyExists, CultureInfo.CurrentUICulture), newPath);
			if (!Utilities.IsInAutomationFunction(this.ProjectMgr.Site))
			{
				string title = null;
				OLEMSGICON icon = OLEMSGICON.OLEMSGICON_CRITICAL;
				OLEMSGBUTTON buttons = OLEMSGBUTTON.OLEMSGBUTTON_OK;
				OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST;

				VsShellUtilities.ShowMessageBox(this.ProjectMgr.Site, title, message, icon, buttons, defaultButton);
				return VSConstants.S_OK;
			}
			throw new InvalidOperationException(message);
		}

		protected override int ExcludeFromProject()
		{
			string message = Resources.RemoveFilterQuestion;
			// ShowQuestion returns -1 under automation, so an exclusion requested through
			// automation returns S_OK without excluding anything.
			if ((ShowQuestion(message) != 6) /* IDYES */)
			{
				return VSConstants.S_OK;
			}
			return base.ExcludeFromProject();
		}

		/// <summary>
		/// Shows a Yes/No messagebox.
		/// </summary>
		private int ShowQuestion(string message)
		{
			int res;
			// A Yes/No query box is shown only outside automation functions; otherwise -1 is
			// returned without prompting.
			if (!Utilities.IsInAutomationFunction(this.ProjectMgr.Site))
			{
				string title = string.Empty;
				OLEMSGICON icon = OLEMSGICON.OLEMSGICON_QUERY;
				OLEMSGBUTTON buttons = OLEMSGBUTTON.OLEMSGBUTTON_YESNO;
				OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST;
				res = VsShellUtilities.ShowMessageBox(this.ProjectMgr.Site, title, message, icon, buttons, defaultButton);
			}
			else
			{
				res = -1;
			}
			return res;
		}
		#endregion
	}


	/// <summary>
	/// Defines the filters folder properties visible in the Properties window
	/// </summary>
	[CLSCompliant(false), ComVisible(true)]
	public class EVMERIAFilterNodeProperties : NodeProperties
	{
		#region Ctors
		public EVMERIAFilterNodeProperties(HierarchyNode node)
			: base(node)
		{
		}
		#endregion

		#region Public properties
		/// <summary>
		/// Read-only. It shows the full relative VirtualNodeName, not just the last segment used as
		/// the caption.
		/// </summary>
		[LocDisplayName("名称")]
		[SRCategoryAttribute(SR.Misc)]
		[SRDescriptionAttribute("分组名称")]
		[AutomationBrowsable(true)]
		public string GroupName
		{
			get
			{
				return this.Node.VirtualNodeName;
			}
		}
		#endregion

		#region Overridden methods
		public override string GetClassName()
		{
			// Returns a fixed class name string instead of a resource lookup.
			return "文件分组属性";
		}
		#endregion
	}
	
	/// <summary>
	/// Defines the automation object representing a filter node
	/// </summary>
	[CLSCompliant(false), ComVisible(true)]
	[SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    public class OAFilterItem : Microsoft.VisualStudio.Project.Automation.OAProjectItem<EVMERIAFilterNode>
	{
		#region ctors
		/// <summary>
		/// Automation item for a filter node; the node is passed straight to the generic
		/// project-item base.
		/// </summary>
		public OAFilterItem(Microsoft.VisualStudio.Project.Automation.OAProject project, EVMERIAFilterNode node)
			: base(project, node)
		{
		}
        #endregion
        #region overridden methods
        /// <summary>
        /// Gets the Project Items collection.
        /// </summary>

        public override EnvDTE.ProjectItems Collection
        {
            get
            {
                // A new OAProjectItems is built over this node on every access, so callers get no
                // cached collection.
                EnvDTE.ProjectItems ProjectItems = new Microsoft.VisualStudio.Project.Automation.OAProjectItems(this.Project, this.Node);
                return ProjectItems;
            }
        }

        /// <summary>
        /// Gets the Project Items collection.
        /// </summary>
        public override EnvDTE.ProjectItems ProjectItems
        {
            // Returns the same result as Collection, so both properties build a fresh collection.
            get { return this.Collection; }
        }
		#endregion
	}
}
