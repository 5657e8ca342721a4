// Stand-in for Microsoft's MPF project framework (namespace Microsoft.VisualStudio.Project): see Misc.cs.
// The file, dependent file, folder and reference container nodes.
using System;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Project
{
    public class FileNode : HierarchyNode
    {
        public FileNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {
        }

        public override int SortPriority { get { return 500; } }

        public override string Url
        {
            get { return ItemNode.GetFullPathForElement(); }
        }

        public override string Caption
        {
            get { return Path.GetFileName(Url); }
        }

        public virtual string FileName
        {
            get { return ItemNode.GetMetadata(ProjectFileConstants.Include); }
            set { SetEditLabel(value); }
        }

        public override Guid ItemTypeGuid { get { return VSConstants.GUID_ItemType_PhysicalFile; } }

        public override int MenuCommandId { get { return VsMenus.IDM_VS_CTXT_ITEMNODE; } }

        public override int ImageIndex
        {
            get { return IsFileOnDisk(Url) ? (int)ProjectNode.ImageName.Text : (int)ProjectNode.ImageName.MissingFile; }
        }

        public virtual bool IsFileOnDisk(string path)
        {
            return File.Exists(path);
        }

        /// <summary>Renames the file in the project folder the node is in.</summary>
        public override int SetEditLabel(string label)
        {
            return SetEditLabel(label, ItemNode.GetMetadata(ProjectFileConstants.Include));
        }

        /// <summary>Renames the file to label, in the folder of relativePath.</summary>
        protected internal virtual int SetEditLabel(string label, string relativePath)
        {
            // Unlike MPF, which rejects an empty, overlong or invalid file name before renaming,
            // this stub builds the new path from whatever label it is given.
            string dir = Path.GetDirectoryName(relativePath.Replace('\\', Path.DirectorySeparatorChar));
            if (!Path.IsPathRooted(dir ?? string.Empty))
                dir = Path.Combine(ProjectMgr.ProjectFolder, dir ?? string.Empty);
            string newFileName = Path.Combine(dir, label);
            if (NativeMethods.IsSamePath(newFileName, Url) && string.CompareOrdinal(newFileName, Url) == 0)
                return VSConstants.S_FALSE;
            string oldName = Url;
            string oldRelPath = ItemNode.GetMetadata(ProjectFileConstants.Include);
            try
            {
                if (!RenameDocument(oldName, newFileName))
                {
                    ItemNode.Rename(oldRelPath);
                    ItemNode.RefreshProperties();
                }
            }
            catch (Exception)
            {
                RecoverFromRenameFailure(newFileName, oldRelPath);
                throw;
            }
            return VSConstants.S_OK;
        }

        /// <summary>Moves the file on disk (when it is there), renames the item and sorts the node again.</summary>
        protected virtual bool RenameDocument(string oldName, string newName)
        {
            // This stub moves the file and renames the item directly. MPF's version also renames
            // the open document in the running document table and tells the shell about the rename
            // through the document tracker.
            if (File.Exists(oldName) && !NativeMethods.IsSamePath(oldName, newName))
                File.Move(oldName, newName);
            else if (File.Exists(oldName) && string.CompareOrdinal(oldName, newName) != 0)
            {
                string tmp = oldName + ".rename";
                File.Move(oldName, tmp);
                File.Move(tmp, newName);
            }
            ItemNode.Rename(PackageUtilities.MakeRelativeIfRooted(newName, ProjectMgr.BaseURI));
            HierarchyNode parent = Parent;
            if (parent != null)
            {
                parent.RemoveChild(this);
                parent.AddChild(this);
            }
            OnPropertyChanged(this, (int)__VSHPROPID.VSHPROPID_Caption, 0);
            ProjectMgr.SetProjectFileDirty(true);
            return true;
        }

        /// <summary>Puts the old name back after a rename failed half way.</summary>
        protected virtual void RecoverFromRenameFailure(string fileThatFailed, string originalFileName)
        {
            if (ItemNode != null && !string.IsNullOrEmpty(originalFileName))
                ItemNode.Rename(originalFileName);
        }
    }

    public class DependentFileNode : FileNode
    {
        public DependentFileNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {
            HasParentNodeNameRelation = false;
        }
    }

    public class FolderNode : HierarchyNode
    {
        public FolderNode(ProjectNode root, string relativePath, ProjectElement element)
            : base(root, element)
        {
            if (relativePath == null) throw new ArgumentNullException("relativePath");
            VirtualNodeName = relativePath.TrimEnd('\\', '/');
        }

        public override int SortPriority { get { return 200; } }

        public override string Url
        {
            get { return Path.Combine(ProjectMgr.ProjectFolder, VirtualNodeName.Replace('\\', Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar; }
        }

        public override string Caption
        {
            get { return Path.GetFileName(VirtualNodeName.Replace('\\', Path.DirectorySeparatorChar)); }
        }

        public override Guid ItemTypeGuid { get { return VSConstants.GUID_ItemType_PhysicalFolder; } }

        public override int MenuCommandId { get { return VsMenus.IDM_VS_CTXT_FOLDERNODE; } }

        public override object GetIconHandle(bool open)
        {
            return ProjectMgr.ImageHandler.GetIconHandle(open ? (int)ProjectNode.ImageName.OpenFolder : (int)ProjectNode.ImageName.Folder);
        }

        /// <summary>Renames the folder on disk and the items under it.</summary>
        public override int SetEditLabel(string label)
        {
            if (string.Compare(Caption, label, StringComparison.Ordinal) == 0) return VSConstants.S_OK;
            string oldDir = Url.TrimEnd(Path.DirectorySeparatorChar);
            string parentPath = Path.GetDirectoryName(VirtualNodeName.Replace('\\', Path.DirectorySeparatorChar));
            string newVirtual = string.IsNullOrEmpty(parentPath) ? label : Path.Combine(parentPath, label);
            string newDir = Path.Combine(ProjectMgr.ProjectFolder, newVirtual);
            if (Directory.Exists(oldDir)) Directory.Move(oldDir, newDir);
            RenameChildren(this, VirtualNodeName, newVirtual);
            VirtualNodeName = newVirtual;
            if (ItemNode != null) ItemNode.Rename(newVirtual);
            OnPropertyChanged(this, (int)__VSHPROPID.VSHPROPID_Caption, 0);
            ProjectMgr.SetProjectFileDirty(true);
            return VSConstants.S_OK;
        }

        private static void RenameChildren(HierarchyNode node, string oldPrefix, string newPrefix)
        {
            for (HierarchyNode n = node.FirstChild; n != null; n = n.NextSibling)
            {
                if (n.ItemNode != null && !n.ItemNode.IsVirtual)
                {
                    string include = n.ItemNode.GetMetadata(ProjectFileConstants.Include);
                    if (include.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase))
                        n.ItemNode.Rename(newPrefix + include.Substring(oldPrefix.Length));
                }
                if (n is FolderNode)
                    n.VirtualNodeName = newPrefix + n.VirtualNodeName.Substring(oldPrefix.Length);
                RenameChildren(n, oldPrefix, newPrefix);
            }
        }
    }

    /// <summary>The References node (the EVMERIA projects have none).</summary>
    public class ReferenceContainerNode : HierarchyNode
    {
        public ReferenceContainerNode(ProjectNode root)
            : base(root, null)
        {
            // The caption here is this fixed word, where MPF shows a localized resource string.
            // This stub also adds no reference nodes, while MPF fills this node from the project's
            // reference items.
            VirtualNodeName = "References";
        }

        public override string Url { get { return VirtualNodeName; } }

        public override string Caption { get { return VirtualNodeName; } }

        public override Guid ItemTypeGuid { get { return VSConstants.GUID_ItemType_VirtualFolder; } }
    }
}
