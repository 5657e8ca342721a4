// Stand-in for Microsoft's MPF project framework (namespace Microsoft.VisualStudio.Project): see Misc.cs.
// The automation (EnvDTE) objects of a project and its items: OAProject, OAProjectItem<T> and the
// ProjectItems collection of a node's children. Members EnvDTE requires but nothing here uses throw.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EnvDTE;

namespace Microsoft.VisualStudio.Project.Automation
{
    [ComVisible(true)]
    public class OAProject : EnvDTE.Project
    {
        private readonly ProjectNode project;

        public OAProject(ProjectNode project)
        {
            this.project = project;
        }

        public ProjectNode Project { get { return project; } }

        public virtual string Name
        {
            get { return project.Caption; }
            set { project.SetEditLabel(value); }
        }

        public string FileName { get { return project.Url; } }
        public string FullName { get { return project.Url; } }
        public string UniqueName { get { return project.Url; } }
        public bool IsDirty { get { int d; project.IsDirty(out d); return d != 0; } set { project.SetProjectFileDirty(value); } }
        public string Kind { get { return project.ProjectGuid.ToString("B"); } }
        public ProjectItems ProjectItems { get { return new OAProjectItems(this, project); } }
        public void Save(string FileName = "") { project.Save(string.IsNullOrEmpty(FileName) ? null : FileName, 1, 0); }
        public void SaveAs(string NewFileName) { project.Save(NewFileName, 1, 0); }
        public object Object { get { return project; } }
        public void Delete() { throw new NotSupportedException(); }

        public DTE DTE { get { return project.GetService(typeof(DTE)) as DTE; } }
        public Projects Collection { get { throw new NotSupportedException(); } }
        /// <summary>
        /// This property throws here; MPF's OAProject instead returns a Properties collection built
        /// from the project node's properties, which EnvDTE callers expect to read.
        /// </summary>
        public Properties Properties { get { throw new NotSupportedException(); } }
        public CodeModel CodeModel { get { return null; } }
        public object get_Extender(string ExtenderName) { return null; }
        public object ExtenderNames { get { return new string[0]; } }
        public string ExtenderCATID { get { return string.Empty; } }
        public bool Saved { get { return !IsDirty; } set { IsDirty = !value; } }
        public ConfigurationManager ConfigurationManager { get { return null; } }
        public Globals Globals { get { return null; } }
        public ProjectItem ParentProjectItem { get { return null; } }
    }

    [ComVisible(true)]
    public class OAProjectItem<T> : EnvDTE.ProjectItem where T : HierarchyNode
    {
        private readonly T node;
        private readonly OAProject project;

        public OAProjectItem(OAProject project, T node)
        {
            this.node = node;
            this.project = project;
        }

        protected T Node { get { return node; } }

        protected OAProject Project { get { return project; } }

        public virtual string Name
        {
            get { return node.Caption; }
            set { node.SetEditLabel(value); }
        }

        public virtual ProjectItems Collection
        {
            get { return new OAProjectItems(project, node.Parent); }
        }

        public virtual ProjectItems ProjectItems
        {
            get { return null; }
        }

        /// <summary>Removes the item from the project (its file stays on disk).</summary>
        public virtual void Delete()
        {
            // EnvDTE's ProjectItem.Delete removes the item from the project and also deletes its
            // storage, but here Delete does exactly what Remove does, so the file is never
            // deleted.
            node.Remove();
        }

        public virtual void Remove()
        {
            node.Remove();
        }

        public virtual Window Open(string ViewKind = "{00000000-0000-0000-0000-000000000000}")
        {
            throw new NotSupportedException();
        }

        public EnvDTE.Project ContainingProject { get { return project; } }
        public DTE DTE { get { return project.DTE; } }
        public string Kind { get { return node.ItemTypeGuid.ToString("B"); } }
        public object Object { get { return node; } }
        public short FileCount { get { return 1; } }
        public string get_FileNames(short index) { return node.Url; }
        public bool get_IsOpen(string ViewKind = "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}") { return false; }
        public bool IsDirty { get { return false; } set { } }
        public bool Saved { get { return true; } set { } }
        public bool SaveAs(string NewFileName) { throw new NotSupportedException(); }
        public void Save(string FileName = "") { }
        public void ExpandView() { }
        public Properties Properties { get { return null; } }
        public FileCodeModel FileCodeModel { get { return null; } }
        public Document Document { get { return null; } }
        public object get_Extender(string ExtenderName) { return null; }
        public object ExtenderNames { get { return new string[0]; } }
        public string ExtenderCATID { get { return string.Empty; } }
        public ConfigurationManager ConfigurationManager { get { return null; } }
        public EnvDTE.Project SubProject { get { return null; } }
    }

    /// <summary>The children of a node as an EnvDTE.ProjectItems collection.</summary>
    [ComVisible(true)]
    public class OAProjectItems : EnvDTE.ProjectItems
    {
        private readonly OAProject project;
        private readonly HierarchyNode node;

        public OAProjectItems(OAProject project, HierarchyNode nodeWithItems)
        {
            this.project = project;
            node = nodeWithItems;
        }

        private List<ProjectItem> Items()
        {
            List<ProjectItem> items = new List<ProjectItem>();
            if (node == null) return items;
            for (HierarchyNode n = node.FirstChild; n != null; n = n.NextSibling)
            {
                ProjectItem item = n.GetAutomationObject() as ProjectItem ?? new OAProjectItem<HierarchyNode>(project, n);
                items.Add(item);
            }
            return items;
        }

        public ProjectItem Item(object index)
        {
            List<ProjectItem> items = Items();
            if (index is int) return items[(int)index - 1];
            string name = index as string;
            return items.Find(i => string.Compare(i.Name, name, StringComparison.OrdinalIgnoreCase) == 0);
        }

        public IEnumerator GetEnumerator() { return Items().GetEnumerator(); }
        public int Count { get { return Items().Count; } }
        public object Parent { get { return node == null ? null : node.GetAutomationObject(); } }
        public DTE DTE { get { return project.DTE; } }
        public string Kind { get { return node == null ? string.Empty : node.ItemTypeGuid.ToString("B"); } }
        public EnvDTE.Project ContainingProject { get { return project; } }
        public ProjectItem AddFromFile(string FileName) { throw new NotSupportedException(); }
        public ProjectItem AddFromTemplate(string FileName, string Name) { throw new NotSupportedException(); }
        public ProjectItem AddFromDirectory(string Directory) { throw new NotSupportedException(); }
        public ProjectItem AddFolder(string Name, string Kind = "{6BB5F8EF-4483-11D3-8BCF-00C04F8EC28C}") { throw new NotSupportedException(); }
        public ProjectItem AddFromFileCopy(string FilePath) { throw new NotSupportedException(); }
    }
}
