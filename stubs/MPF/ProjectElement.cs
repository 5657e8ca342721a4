// Stand-in for Microsoft's MPF project framework (namespace Microsoft.VisualStudio.Project): see Misc.cs.
// ProjectElement: one item of the MSBuild project file (or a virtual one, for folders that have no item),
// read and written through the item's XML element in the project's Microsoft.Build construction model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Construction;
using MSBuild = Microsoft.Build.Evaluation;

namespace Microsoft.VisualStudio.Project
{
    public class ProjectElement
    {
        private readonly ProjectNode itemProject;
        private ProjectItemElement item;
        private readonly bool isVirtual;
        private Dictionary<string, string> virtualProperties;
        private bool deleted;

        /// <summary>An element of an item the project file already has.</summary>
        public ProjectElement(ProjectNode project, MSBuild.ProjectItem existingItem, bool virtualFolder)
        {
            if (project == null) throw new ArgumentNullException("project");
            itemProject = project;
            isVirtual = virtualFolder;
            if (isVirtual)
            {
                virtualProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (existingItem != null) virtualProperties[ProjectFileConstants.Include] = existingItem.EvaluatedInclude;
            }
            else
            {
                if (existingItem == null) throw new ArgumentNullException("existingItem");
                item = project.SourceElement(existingItem);
            }
        }

        /// <summary>A new item added to the project file.</summary>
        public ProjectElement(ProjectNode project, string itemPath, string itemType)
        {
            if (project == null) throw new ArgumentNullException("project");
            if (string.IsNullOrEmpty(itemPath)) throw new ArgumentException("itemPath");
            if (string.IsNullOrEmpty(itemType)) throw new ArgumentException("itemType");
            itemProject = project;
            item = project.ProjectXml.AddItem(itemType, itemPath);
            project.Reevaluate();
            project.SetProjectFileDirty(true);
        }

        /// <summary>A virtual element (a folder with no item of its own).</summary>
        internal ProjectElement(ProjectNode project, string include)
        {
            itemProject = project;
            isVirtual = true;
            virtualProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            virtualProperties[ProjectFileConstants.Include] = include;
        }

        public bool IsVirtual { get { return isVirtual; } }

        public void SetMetadata(string attributeName, string attributeValue)
        {
            if (isVirtual)
            {
                virtualProperties[attributeName] = attributeValue;
                return;
            }
            if (deleted) return;
            if (string.Compare(attributeName, ProjectFileConstants.Include, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Rename(attributeValue);
                return;
            }
            ProjectMetadataElement m = item.Metadata.FirstOrDefault(x => string.Compare(x.Name, attributeName, StringComparison.OrdinalIgnoreCase) == 0);
            if (attributeValue == null)
            {
                if (m != null) item.RemoveChild(m);
            }
            else if (m != null)
                m.Value = attributeValue;
            else
                item.AddMetadata(attributeName, attributeValue);
            itemProject.Reevaluate();
            itemProject.SetProjectFileDirty(true);
        }

        public string GetMetadata(string attributeName)
        {
            if (isVirtual)
            {
                string v;
                return virtualProperties.TryGetValue(attributeName, out v) ? v : string.Empty;
            }
            if (string.Compare(attributeName, ProjectFileConstants.Include, StringComparison.OrdinalIgnoreCase) == 0)
                return item.Include;
            ProjectMetadataElement m = item.Metadata.FirstOrDefault(x => string.Compare(x.Name, attributeName, StringComparison.OrdinalIgnoreCase) == 0);
            return m == null ? string.Empty : m.Value;
        }

        /// <summary>Takes the item out of the project file.</summary>
        public void RemoveFromProjectFile()
        {
            if (isVirtual || deleted) return;
            deleted = true;
            if (item.Parent != null)
            {
                ProjectElementContainer group = item.Parent;
                group.RemoveChild(item);
                if (group.Count == 0 && group.Parent != null) group.Parent.RemoveChild(group);
            }
            itemProject.Reevaluate();
            itemProject.SetProjectFileDirty(true);
        }

        public void Rename(string newPath)
        {
            if (isVirtual)
            {
                virtualProperties[ProjectFileConstants.Include] = newPath;
                return;
            }
            if (item.Include == newPath) return;
            item.Include = newPath;
            itemProject.Reevaluate();
            itemProject.SetProjectFileDirty(true);
        }

        /// <summary>The item's evaluated values are read again from the project file.</summary>
        public void RefreshProperties()
        {
            if (!isVirtual) itemProject.Reevaluate();
        }

        /// <summary>The full path of the item: its Include made absolute from the project folder.</summary>
        public string GetFullPathForElement()
        {
            // The file keeps Windows separators; the path uses this system's.
            string path = GetMetadata(ProjectFileConstants.Include).Replace('\\', Path.DirectorySeparatorChar);
            if (!Path.IsPathRooted(path))
                path = Path.Combine(itemProject.ProjectFolder, path);
            return path;
        }
    }
}
