// Stand-in for Microsoft's MPF project framework (namespace Microsoft.VisualStudio.Project): see Misc.cs.
// HierarchyNode: a node of the project tree (children, siblings, item id, caption, commands), and
// NodeProperties, the object the property browser shows for a node.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using OleConstants = Microsoft.VisualStudio.OLE.Interop.Constants;

namespace Microsoft.VisualStudio.Project
{
    public abstract class HierarchyNode : IDisposable
    {
        /// <summary>The persistence slot of Solution Explorer.</summary>
        public static readonly Guid SolutionExplorer = new Guid(EnvDTE.Constants.vsWindowKindSolutionExplorer);

        private ProjectNode projectMgr;
        private ProjectElement itemNode;
        private uint hierarchyId;
        private HierarchyNode parentNode;
        private HierarchyNode nextSibling;
        private HierarchyNode firstChild;
        private HierarchyNode lastChild;
        private NodeProperties nodeProperties;
        private string virtualNodeName = string.Empty;
        private bool hasParentNodeNameRelation;

        protected HierarchyNode()
        {
        }

        protected HierarchyNode(ProjectNode root, ProjectElement element)
        {
            if (root == null) throw new ArgumentNullException("root");
            projectMgr = root;
            itemNode = element;
            hierarchyId = projectMgr.ItemIdMap.Add(this);
        }

        #region properties
        public ProjectNode ProjectMgr
        {
            get { return projectMgr; }
            protected set { projectMgr = value; }
        }

        public ProjectElement ItemNode
        {
            get { return itemNode; }
            set { itemNode = value; }
        }

        public uint ID
        {
            get { return hierarchyId; }
            internal set { hierarchyId = value; }
        }

        public HierarchyNode Parent
        {
            get { return parentNode; }
            set { parentNode = value; }
        }

        public HierarchyNode NextSibling
        {
            get { return nextSibling; }
            set { nextSibling = value; }
        }

        public HierarchyNode FirstChild
        {
            get { return firstChild; }
            set { firstChild = value; }
        }

        public HierarchyNode LastChild
        {
            get { return lastChild; }
            set { lastChild = value; }
        }

        /// <summary>The path of a folder or filter node relative to the project folder ("" for the project).</summary>
        public string VirtualNodeName
        {
            get { return virtualNodeName; }
            set { virtualNodeName = value; }
        }

        public bool HasParentNodeNameRelation
        {
            get { return hasParentNodeNameRelation; }
            set { hasParentNodeNameRelation = value; }
        }

        public virtual int SortPriority { get { return 1000; } }

        public abstract string Url { get; }

        public abstract string Caption { get; }

        public abstract Guid ItemTypeGuid { get; }

        public virtual int MenuCommandId { get { return VsMenus.IDM_VS_CTXT_NOCOMMANDS; } }

        public virtual int ImageIndex { get { return -1; } }

        public NodeProperties NodeProperties
        {
            get
            {
                if (nodeProperties == null)
                    nodeProperties = CreatePropertiesObject();
                return nodeProperties;
            }
        }
        #endregion

        #region virtual methods
        public virtual object GetIconHandle(bool open)
        {
            return null;
        }

        protected virtual NodeProperties CreatePropertiesObject()
        {
            return null;
        }

        public virtual string GetMkDocument()
        {
            return Url;
        }

        /// <summary>The name that a dependent file shares with its parent (file name without extensions).</summary>
        public virtual string GetRelationalName()
        {
            string name = Caption;
            int i = name.IndexOf('.');
            return i > 0 ? name.Substring(0, i) : name;
        }

        /// <summary>Inserts the node among the children, in SortPriority order and then by caption.</summary>
        public virtual void AddChild(HierarchyNode node)
        {
            if (node == null) throw new ArgumentNullException("node");
            node.parentNode = this;
            HierarchyNode previous = null;
            for (HierarchyNode n = firstChild; n != null; n = n.nextSibling)
            {
                if (n.SortPriority > node.SortPriority
                    || (n.SortPriority == node.SortPriority && string.Compare(n.Caption, node.Caption, StringComparison.OrdinalIgnoreCase) > 0))
                    break;
                previous = n;
            }
            if (previous == null)
            {
                node.nextSibling = firstChild;
                firstChild = node;
            }
            else
            {
                node.nextSibling = previous.nextSibling;
                previous.nextSibling = node;
            }
            if (node.nextSibling == null) lastChild = node;
            // The node may have been taken out of the id map (a removed node added again).
            if (projectMgr != null && projectMgr.ItemIdMap[node.hierarchyId] != node)
                node.hierarchyId = projectMgr.ItemIdMap.Add(node);
            OnItemAdded(this, node);
        }

        public virtual void RemoveChild(HierarchyNode node)
        {
            if (node == null) throw new ArgumentNullException("node");
            projectMgr.ItemIdMap.Remove(node);
            HierarchyNode previous = null;
            for (HierarchyNode n = firstChild; n != null; n = n.nextSibling)
            {
                if (n == node)
                {
                    if (previous == null) firstChild = n.nextSibling;
                    else previous.nextSibling = n.nextSibling;
                    if (lastChild == n) lastChild = previous;
                    break;
                }
                previous = n;
            }
            node.nextSibling = null;
            OnItemDeleted(node);
        }

        /// <summary>Removes the node and its children from the tree and their items from the project file.</summary>
        protected virtual int ExcludeFromProject()
        {
            if (ProjectMgr == null || ProjectMgr.IsClosed) return VSConstants.E_FAIL;
            List<HierarchyNode> children = new List<HierarchyNode>();
            for (HierarchyNode n = firstChild; n != null; n = n.nextSibling) children.Add(n);
            foreach (HierarchyNode child in children) child.ExcludeFromProject();
            if (itemNode != null) itemNode.RemoveFromProjectFile();
            if (parentNode != null) parentNode.RemoveChild(this);
            return VSConstants.S_OK;
        }

        /// <summary>Runs ExcludeFromProject (the Remove/Exclude command of Solution Explorer).</summary>
        public int Remove()
        {
            // MPF's HierarchyNode.Remove takes a removeFromStorage flag and can delete the file.
            // This one takes no argument and only excludes the node from the project.
            return ExcludeFromProject();
        }

        public virtual int SetEditLabel(string label)
        {
            return VSConstants.E_NOTIMPL;
        }

        public virtual object GetAutomationObject()
        {
            return null;
        }

        protected virtual int AddItemToHierarchy(HierarchyAddType addType)
        {
            IVsAddProjectItemDlg dialog = GetService(typeof(IVsAddProjectItemDlg)) as IVsAddProjectItemDlg;
            if (dialog == null) return VSConstants.E_FAIL;
            string directory = ProjectMgr.BaseDirectoryForAddingFiles(this);
            string filter = string.Empty;
            int filterIndex;
            Guid projectGuid = ProjectMgr.ProjectGuid;
            uint flags = addType == HierarchyAddType.AddNewItem
                ? (uint)(__VSADDITEMFLAGS.VSADDITEM_AddNewItems | __VSADDITEMFLAGS.VSADDITEM_SuggestTemplateName | __VSADDITEMFLAGS.VSADDITEM_AllowHiddenTreeView)
                : (uint)(__VSADDITEMFLAGS.VSADDITEM_AddExistingItems | __VSADDITEMFLAGS.VSADDITEM_AllowMultiSelect | __VSADDITEMFLAGS.VSADDITEM_AllowStickyFilter);
            return dialog.AddProjectItemDlg(ID, ref projectGuid, ProjectMgr, flags, null, null, ref directory, ref filter, out filterIndex);
        }

        protected virtual int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result)
        {
            if (cmdGroup == VsMenus.guidStandardCommandSet97)
            {
                switch ((VSConstants.VSStd97CmdID)cmd)
                {
                    case VSConstants.VSStd97CmdID.AddNewItem:
                    case VSConstants.VSStd97CmdID.AddExistingItem:
                    case VSConstants.VSStd97CmdID.Delete:
                    case VSConstants.VSStd97CmdID.Remove:
                        result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                        return VSConstants.S_OK;
                }
            }
            else if (cmdGroup == VsMenus.guidStandardCommandSet2K)
            {
                switch ((VsCommands2K)cmd)
                {
                    case VsCommands2K.CREATEFILTER:
                    case VsCommands2K.ADDNEWFILTER:
                        result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                        return VSConstants.S_OK;
                }
            }
            return (int)OleConstants.OLECMDERR_E_NOTSUPPORTED;
        }

        protected virtual int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (cmdGroup == VsMenus.guidStandardCommandSet97)
            {
                switch ((VSConstants.VSStd97CmdID)cmd)
                {
                    case VSConstants.VSStd97CmdID.AddNewItem:
                        return AddItemToHierarchy(HierarchyAddType.AddNewItem);
                    case VSConstants.VSStd97CmdID.AddExistingItem:
                        return AddItemToHierarchy(HierarchyAddType.AddExistingItem);
                    // Delete and Remove run the same exclusion here, so the Delete command leaves
                    // files on disk, unlike Solution Explorer's Delete in a real MPF project,
                    // which deletes them.
                    case VSConstants.VSStd97CmdID.Delete:
                    case VSConstants.VSStd97CmdID.Remove:
                        return ExcludeFromProject();
                }
            }
            else if (cmdGroup == VsMenus.guidStandardCommandSet2K)
            {
                switch ((VsCommands2K)cmd)
                {
                    case VsCommands2K.NEWFOLDER:
                    case VsCommands2K.CREATEFILTER:
                    case VsCommands2K.ADDNEWFILTER:
                        AddNewFilter();
                        return VSConstants.S_OK;
                }
            }
            return (int)OleConstants.OLECMDERR_E_NOTSUPPORTED;
        }

        /// <summary>The command status of the node, as the shell asks it (IOleCommandTarget.QueryStatus).</summary>
        public int QueryStatusCommand(Guid cmdGroup, uint cmd, ref QueryStatusResult result)
        {
            return QueryStatusOnNode(cmdGroup, cmd, IntPtr.Zero, ref result);
        }

        /// <summary>Runs a command on the node, as the shell does (IOleCommandTarget.Exec).</summary>
        public int ExecCommand(Guid cmdGroup, uint cmd)
        {
            return ExecCommandOnNode(cmdGroup, cmd, 0, IntPtr.Zero, IntPtr.Zero);
        }

        protected virtual int AfterSaveItemAs(IntPtr docData, string newFilePath)
        {
            return VSConstants.S_OK;
        }
        #endregion

        #region helpers
        /// <summary>The node that receives items dropped or added on this one: this node, or its parent for a file.</summary>
        protected internal virtual HierarchyNode GetDragTargetHandlerNode()
        {
            HierarchyNode node = this;
            while (node is FileNode) node = node.Parent;
            return node;
        }

        /// <summary>Adds a new filter (virtual folder) under this node, with a name not used by a sibling.</summary>
        public virtual HierarchyNode AddNewFilter()
        {
            string name;
            int i = 1;
            do
            {
                name = "NewFilter" + i++;
            } while (FindChildByCaption(name) != null);
            string path = string.IsNullOrEmpty(VirtualNodeName) ? name : VirtualNodeName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + name;
            HierarchyNode node = ProjectMgr.CreateFilterNodes(path);
            ProjectMgr.SetProjectFileDirty(true);
            return node;
        }

        private HierarchyNode FindChildByCaption(string caption)
        {
            for (HierarchyNode n = firstChild; n != null; n = n.nextSibling)
                if (string.Compare(n.Caption, caption, StringComparison.OrdinalIgnoreCase) == 0) return n;
            return null;
        }

        public object GetService(Type type)
        {
            if (projectMgr == null || projectMgr.Site == null) return null;
            return projectMgr.Site.GetService(type);
        }

        public virtual void OnItemsAppended(HierarchyNode parent)
        {
            ProjectMgr.RaiseItemsAppended(parent);
        }

        public void OnItemAdded(HierarchyNode parent, HierarchyNode child)
        {
            if (ProjectMgr != null) ProjectMgr.RaiseItemAdded(parent, child);
        }

        public void OnItemDeleted(HierarchyNode node)
        {
            if (ProjectMgr != null) ProjectMgr.RaiseItemDeleted(node);
        }

        public void OnPropertyChanged(HierarchyNode node, int propid, uint flags)
        {
            if (ProjectMgr != null) ProjectMgr.RaisePropertyChanged(node, propid, flags);
        }

        /// <summary>Closes the editor windows of the node's document, if any is open.</summary>
        public static void CloseDocumentWindow(HierarchyNode node)
        {
            if (node == null || node.ProjectMgr == null || node.ProjectMgr.Site == null) return;
            IVsUIShellOpenDocument shell = node.GetService(typeof(SVsUIShellOpenDocument)) as IVsUIShellOpenDocument;
            if (shell == null) return;
            Guid logicalView = Guid.Empty;
            IVsUIHierarchy hier;
            uint itemId;
            IVsWindowFrame frame;
            if (VsShellUtilities.IsDocumentOpen(node.ProjectMgr.Site, node.GetMkDocument(), logicalView, out hier, out itemId, out frame) && frame != null)
                ErrorHandler.ThrowOnFailure(frame.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_PromptSave));
        }

        public virtual void Dispose()
        {
        }

        public override string ToString()
        {
            return GetType().Name + " " + Caption;
        }
        #endregion
    }

    /// <summary>The object the property browser shows for a node (its browse object), which names the node's property pages.</summary>
    [ComVisible(true)]
    public class NodeProperties : Microsoft.VisualStudio.OLE.Interop.ISpecifyPropertyPages
    {
        private readonly HierarchyNode node;

        public NodeProperties(HierarchyNode node)
        {
            if (node == null) throw new ArgumentNullException("node");
            this.node = node;
        }

        [Browsable(false)]
        [AutomationBrowsable(false)]
        public HierarchyNode Node { get { return node; } }

        public virtual string GetClassName()
        {
            return node.GetType().Name;
        }

        /// <summary>The property pages the shell shows for the node: the project's, for the project node.</summary>
        public virtual void GetPages(Microsoft.VisualStudio.OLE.Interop.CAUUID[] pages)
        {
            Guid[] guids = node is ProjectNode ? ((ProjectNode)node).GetPropertyPageGuids() : new Guid[0];
            pages[0].cElems = (uint)guids.Length;
            pages[0].pElems = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(Guid)) * guids.Length);
            for (int i = 0; i < guids.Length; i++)
                Marshal.StructureToPtr(guids[i], new IntPtr(pages[0].pElems.ToInt64() + Marshal.SizeOf(typeof(Guid)) * i), false);
        }
    }
}
