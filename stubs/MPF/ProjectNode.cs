// Stand-in for Microsoft's MPF project framework (namespace Microsoft.VisualStudio.Project): see Misc.cs.
// ProjectNode: the root of a project's tree. It loads the project file with Microsoft.Build (the
// construction model, evaluated again after each change), makes the folder, filter and file nodes
// from its items, adds and removes items, reads and writes properties, saves the file, and builds
// it in-process with the MSBuild engine (Microsoft.Build.Engine, the one Mono's xbuild runs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Build.Construction;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MSBuild = Microsoft.Build.Evaluation;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using OleConstants = Microsoft.VisualStudio.OLE.Interop.Constants;

namespace Microsoft.VisualStudio.Project
{
    public abstract class ProjectNode : HierarchyNode, IVsProject3
    {
        /// <summary>The indexes of the framework's images in ImageHandler.</summary>
        public enum ImageName
        {
            OfflineWebApp = 0,
            WebReferencesFolder = 1,
            OpenReferenceFolder = 2,
            ReferenceFolder = 3,
            Reference = 4,
            SDLWebReference = 5,
            DISCOWebReference = 6,
            Folder = 7,
            OpenFolder = 8,
            ExcludedFolder = 9,
            OpenExcludedFolder = 10,
            ExcludedFile = 11,
            DependentFile = 12,
            MissingFile = 13,
            WindowsForm = 14,
            WindowsUserControl = 15,
            WindowsComponent = 16,
            XMLSchema = 17,
            XMLFile = 18,
            WebForm = 19,
            WebService = 20,
            WebUserControl = 21,
            WebCustomUserControl = 22,
            ASPPage = 23,
            GlobalApplicationClass = 24,
            WebConfig = 25,
            HTMLPage = 26,
            StyleSheet = 27,
            ScriptFile = 28,
            TextFile = 29,
            SettingsFile = 30,
            Resources = 31,
            Bitmap = 32,
            Icon = 33,
            Image = 34,
            ImageMap = 35,
            XWorld = 36,
            Audio = 37,
            Video = 38,
            CAB = 39,
            JAR = 40,
            DataEnvironment = 41,
            PreviewFile = 42,
            DanglingReference = 43,
            XSLTFile = 44,
            Cursor = 45,
            AppDesignerFolder = 46,
            Data = 47,
            Application = 48,
            DataSet = 49,
            PFX = 50,
            SNK = 51,
            Text = 29,
            ImageLast = 51
        }

        private static readonly Regex RegistryFunction = new Regex(@"\$\(registry:(?<key>[^@)]*)(@(?<value>[^)]*))?\)", RegexOptions.IgnoreCase);

        private readonly EventSinkCollection itemIdMap = new EventSinkCollection();
        private readonly ImageHandler imageHandler = new ImageHandler();
        private readonly List<IVsHierarchyEvents> hierarchyEventSinks = new List<IVsHierarchyEvents>();
        private readonly TokenProcessor tokenProcessor = new TokenProcessor();
        private readonly List<HierarchyNode> selectedNodes = new List<HierarchyNode>();
        private readonly List<HierarchyNode> clipboard = new List<HierarchyNode>();
        private bool clipboardIsCut;
        private readonly MSBuild.ProjectCollection buildEngine = new MSBuild.ProjectCollection();
        private MSBuild.Project buildProject;
        private ProjectRootElement projectXml;
        private readonly Dictionary<ProjectItemElement, ProjectItemElement> itemMap = new Dictionary<ProjectItemElement, ProjectItemElement>();
        private Dictionary<string, string> globalProperties = new Dictionary<string, string>();
        private ConfigProvider configProvider;
        private TrackDocumentsHelper tracker;
        private Microsoft.VisualStudio.Shell.Package package;
        private ServiceProvider site;
        private Url baseUri;
        private string filename;
        private bool isDirty;
        private bool isClosed;
        private bool supportsProjectDesigner;
        private bool canFileNodesHaveChilds;
        private IVsOutputWindowPane outputPane;
        private string currentConfig = "Debug";

        protected ProjectNode()
        {
            ProjectMgr = this;
            ID = VSConstants.VSITEMID_ROOT;
            tracker = new TrackDocumentsHelper(this);
            // The framework's own images come first (ImageName), the package's after them.
            foreach (System.Drawing.Image image in FrameworkImages()) imageHandler.AddImage(image);
        }

        /// <summary>
        /// These are plain 16×16 squares painted here (goldenrod for the two folder images, steel
        /// blue for the rest), where MPF loads its image strip from resources. Only their count
        /// matters: indexes 0 to ImageLast make 52 images, so each ImageName value indexes its own
        /// image and the package's images start at 52.
        /// </summary>
        private static IEnumerable<System.Drawing.Image> FrameworkImages()
        {
            for (int i = 0; i <= (int)ImageName.ImageLast; i++)
            {
                System.Drawing.Bitmap b = new System.Drawing.Bitmap(16, 16);
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b))
                {
                    System.Drawing.Color c = i == (int)ImageName.Folder || i == (int)ImageName.OpenFolder ? System.Drawing.Color.Goldenrod : System.Drawing.Color.SteelBlue;
                    g.FillRectangle(new System.Drawing.SolidBrush(c), 2, 2, 12, 12);
                }
                yield return b;
            }
        }

        #region properties
        public abstract Guid ProjectGuid { get; }

        public abstract string ProjectType { get; }

        public Microsoft.VisualStudio.Shell.Package Package
        {
            get { return package; }
            set { package = value; }
        }

        public ServiceProvider Site { get { return site; } }

        public ImageHandler ImageHandler { get { return imageHandler; } }

        public EventSinkCollection ItemIdMap { get { return itemIdMap; } }

        public ConfigProvider ConfigProvider
        {
            get
            {
                if (configProvider == null) configProvider = CreateConfigProvider();
                return configProvider;
            }
        }

        internal TrackDocumentsHelper Tracker { get { return tracker; } }

        /// <summary>The project folder as a URL ending in a separator.</summary>
        public Url BaseURI
        {
            get
            {
                if (baseUri == null && filename != null)
                    baseUri = new Url(Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar);
                return baseUri;
            }
        }

        public string ProjectFolder { get { return Path.GetDirectoryName(filename); } }

        public string ProjectFile
        {
            get { return Path.GetFileName(filename); }
            set { SetEditLabel(value); }
        }

        public override string Url { get { return filename; } }

        public override string Caption
        {
            get
            {
                string name = buildProject == null ? null : GetProjectProperty("Name", false);
                return string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(filename) : name;
            }
        }

        public override Guid ItemTypeGuid { get { return ProjectGuid; } }

        public override int MenuCommandId { get { return VsMenus.IDM_VS_CTXT_PROJNODE; } }

        protected override NodeProperties CreatePropertiesObject()
        {
            return new NodeProperties(this);
        }

        public override int SortPriority { get { return 0; } }

        /// <summary>The evaluated MSBuild project.</summary>
        public MSBuild.Project BuildProject
        {
            get { return buildProject; }
            protected set { buildProject = value; }
        }

        protected internal bool SupportsProjectDesigner
        {
            get { return supportsProjectDesigner; }
            set { supportsProjectDesigner = value; }
        }

        public TokenProcessor FileTemplateProcessor { get { return tokenProcessor; } }

        public bool IsClosed { get { return isClosed; } }

        public bool CanFileNodesHaveChilds
        {
            get { return canFileNodesHaveChilds; }
            set { canFileNodesHaveChilds = value; }
        }

        #endregion

        #region loading
        /// <summary>
        /// Opens the project file (for a new project the template file is first copied to
        /// location\name.ext and its $tokens$ replaced), then builds the tree from its items.
        /// </summary>
        public virtual void Load(string fileName, string location, string name, uint flags, ref Guid iidProject, out int canceled)
        {
            canceled = 0;
            if ((flags & (uint)__VSCREATEPROJFLAGS.CPF_CLONEFILE) == (uint)__VSCREATEPROJFLAGS.CPF_CLONEFILE)
            {
                string target = Path.Combine(location, name);
                if (string.IsNullOrEmpty(Path.GetExtension(name))) target += Path.GetExtension(fileName);
                Directory.CreateDirectory(location);
                string projectName = Path.GetFileNameWithoutExtension(target);
                tokenProcessor.AddReplace("$projectname$", projectName);
                tokenProcessor.AddReplace("$guid1$", Guid.NewGuid().ToString("B").ToUpperInvariant());
                tokenProcessor.UntokenFile(fileName, target);
                tokenProcessor.Reset();
                // The template's other files (sources beside the template) come along.
                string templateDir = Path.GetDirectoryName(Path.GetFullPath(fileName));
                filename = Path.GetFullPath(target);
                OpenProjectFile();
                foreach (MSBuild.ProjectItem item in buildProject.Items.ToList())
                {
                    if (FilterItemTypeToBeAddedToHierarchy(item.ItemType) || string.Compare(item.ItemType, ProjectFileConstants.Filter, StringComparison.OrdinalIgnoreCase) == 0)
                        continue;
                    string source = Path.Combine(templateDir, item.EvaluatedInclude.Replace('\\', Path.DirectorySeparatorChar));
                    string dest = Path.Combine(ProjectFolder, item.EvaluatedInclude.Replace('\\', Path.DirectorySeparatorChar));
                    if (File.Exists(source) && !File.Exists(dest))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        tokenProcessor.AddReplace("$projectname$", projectName);
                        AddFileFromTemplate(source, dest);
                    }
                }
            }
            else
            {
                filename = Path.GetFullPath(fileName);
                OpenProjectFile();
            }
            VirtualNodeName = string.Empty;
            ItemNode = new ProjectElement(this, filename);
            SetConfiguration(currentConfig);
            LoadHierarchy();
            isDirty = (flags & (uint)__VSCREATEPROJFLAGS.CPF_CLONEFILE) != 0;
            if (isDirty) Save(filename, 1, 0);
        }

        private void OpenProjectFile()
        {
            projectXml = ProjectRootElement.Open(filename, buildEngine);
            Reevaluate();
        }

        /// <summary>
        /// Evaluates the project again after its XML changed. The evaluation runs on a copy of the
        /// file without its imports (the targets, imported through $(registry:...), are needed only
        /// to build), so it gives the project's own properties and items; each evaluated item is
        /// mapped back to its element in the file, where changes are made.
        /// </summary>
        protected internal void Reevaluate()
        {
            // The copy's items are paired with the file's by position: the third item element of
            // the copy maps to the third of the file. This holds because the copy is parsed from
            // the same XML and loses only its import elements. MPF evaluates the project with its
            // imports, so items and properties that only imported files define are absent from
            // this evaluation.
            MSBuild.ProjectCollection collection = new MSBuild.ProjectCollection();
            ProjectRootElement copy;
            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new StringReader(projectXml.RawXml)))
                copy = ProjectRootElement.Create(reader, collection);
            foreach (ProjectImportElement import in copy.Imports.ToList())
                import.Parent.RemoveChild(import);
            copy.FullPath = filename;
            itemMap.Clear();
            List<ProjectItemElement> original = projectXml.Items.ToList();
            List<ProjectItemElement> copied = copy.Items.ToList();
            for (int i = 0; i < copied.Count && i < original.Count; i++)
                itemMap[copied[i]] = original[i];
            buildProject = new MSBuild.Project(copy, globalProperties, null, collection);
        }

        /// <summary>The element in the project file of an evaluated item.</summary>
        internal ProjectItemElement SourceElement(MSBuild.ProjectItem item)
        {
            ProjectItemElement source;
            return itemMap.TryGetValue(item.Xml, out source) ? source : item.Xml;
        }

        /// <summary>The project file's XML.</summary>
        internal ProjectRootElement ProjectXml { get { return projectXml; } }

        private void LoadHierarchy()
        {
            ProcessFolders();
            ProcessFilters();
            ProcessFiles();
            ReferenceContainerNode references = CreateReferenceContainerNode();
            if (references != null) AddChild(references);
        }

        protected virtual void ProcessFolders()
        {
            foreach (MSBuild.ProjectItem folder in buildProject.GetItems(ProjectFileConstants.Folder).ToList())
                CreateFolderNodes(folder.EvaluatedInclude);
        }

        /// <summary>Makes the filter nodes of the Filter items (the EVMERIA project node does it).</summary>
        protected internal virtual void ProcessFilters()
        {
        }

        protected virtual void ProcessFiles()
        {
            List<MSBuild.ProjectItem> dependents = new List<MSBuild.ProjectItem>();
            foreach (MSBuild.ProjectItem item in buildProject.Items.ToList())
            {
                if (FilterItemTypeToBeAddedToHierarchy(item.ItemType)) continue;
                if (item.HasMetadata(ProjectFileConstants.DependentUpon))
                {
                    dependents.Add(item);
                    continue;
                }
                AddIndependentFileNode(item);
            }
            foreach (MSBuild.ProjectItem item in dependents)
            {
                string parentInclude = item.GetMetadataValue(ProjectFileConstants.DependentUpon);
                string dir = Path.GetDirectoryName(item.EvaluatedInclude);
                HierarchyNode parent = FindChild(Path.Combine(ProjectFolder, string.IsNullOrEmpty(dir) ? parentInclude : Path.Combine(dir, parentInclude)));
                if (parent == null)
                    AddIndependentFileNode(item);
                else
                {
                    DependentFileNode node = CreateDependentFileNode(new ProjectElement(this, item, false));
                    parent.AddChild(node);
                }
            }
        }

        /// <summary>True for the item types that get no file node.</summary>
        protected virtual bool FilterItemTypeToBeAddedToHierarchy(string itemType)
        {
            return false;
        }

        protected virtual HierarchyNode AddIndependentFileNode(MSBuild.ProjectItem item)
        {
            return AddFileNodeToNode(item, GetItemParentNode(item));
        }

        protected virtual HierarchyNode GetItemParentNode(MSBuild.ProjectItem item)
        {
            string dir = Path.GetDirectoryName(item.EvaluatedInclude.Replace('\\', Path.DirectorySeparatorChar));
            return string.IsNullOrEmpty(dir) ? this : CreateFolderNodes(dir);
        }

        protected HierarchyNode AddFileNodeToNode(MSBuild.ProjectItem item, HierarchyNode parentNode)
        {
            FileNode node = CreateFileNode(new ProjectElement(this, item, false));
            parentNode.AddChild(node);
            return node;
        }
        #endregion

        #region node factories
        protected abstract ConfigProvider CreateConfigProvider();

        protected virtual ReferenceContainerNode CreateReferenceContainerNode()
        {
            return new ReferenceContainerNode(this);
        }

        public virtual FileNode CreateFileNode(ProjectElement item)
        {
            return new FileNode(this, item);
        }

        /// <summary>A file node with a new item for the file.</summary>
        public FileNode CreateFileNode(string file)
        {
            return CreateFileNode(AddFileToMsBuild(file));
        }

        public virtual DependentFileNode CreateDependentFileNode(ProjectElement item)
        {
            return new DependentFileNode(this, item);
        }

        public DependentFileNode CreateDependentFileNode(string file)
        {
            return CreateDependentFileNode(AddFileToMsBuild(file));
        }

        protected internal virtual FolderNode CreateFolderNode(string path, ProjectElement element)
        {
            return new FolderNode(this, path, element);
        }

        /// <summary>The folder nodes of the path, made when missing; the last one is returned.</summary>
        public virtual HierarchyNode CreateFolderNodes(string path)
        {
            string[] parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            HierarchyNode parent = this;
            string current = string.Empty;
            foreach (string part in parts)
            {
                current = current.Length == 0 ? part : current + Path.DirectorySeparatorChar + part;
                HierarchyNode found = null;
                for (HierarchyNode n = parent.FirstChild; n != null; n = n.NextSibling)
                    if (n is FolderNode && string.Compare(n.Caption, part, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        found = n;
                        break;
                    }
                if (found == null)
                {
                    found = CreateFolderNode(current, new ProjectElement(this, current));
                    parent.AddChild(found);
                }
                parent = found;
            }
            return parent;
        }

        /// <summary>The filter nodes of the path (the EVMERIA project node makes them).</summary>
        public virtual HierarchyNode CreateFilterNodes(string path)
        {
            return this;
        }

        /// <summary>A new item of the given type for the path (relative to the project folder).</summary>
        protected virtual ProjectElement CreateMsBuildFileItem(string file, string itemType)
        {
            return new ProjectElement(this, file, itemType);
        }

        /// <summary>A new Compile (code files) or Content item for the file.</summary>
        protected virtual ProjectElement AddFileToMsBuild(string file)
        {
            // MPF also gives a code file's item SubType Code metadata and can make an
            // EmbeddedResource item. This stub adds a bare Compile or Content item with no
            // metadata, choosing Compile only when IsCodeFile says so.
            string itemPath = PackageUtilities.MakeRelativeIfRooted(file, BaseURI);
            if (Path.IsPathRooted(itemPath)) itemPath = MakeRelative(ProjectFolder, itemPath);
            return CreateMsBuildFileItem(itemPath, IsCodeFile(itemPath) ? ProjectFileConstants.Compile : ProjectFileConstants.Content);
        }

        private static string MakeRelative(string folder, string path)
        {
            string f = NativeMethods.Normalize(folder) + "/";
            string p = NativeMethods.Normalize(path);
            return p.StartsWith(f, StringComparison.OrdinalIgnoreCase) ? p.Substring(f.Length).Replace('/', '\\') : path;
        }

        public virtual bool IsCodeFile(string fileName)
        {
            return false;
        }
        #endregion

        #region properties of the project file
        public string GetProjectProperty(string propertyName)
        {
            return GetProjectProperty(propertyName, true);
        }

        /// <summary>The evaluated value of the property, or null when the project has none.</summary>
        public virtual string GetProjectProperty(string propertyName, bool resetCache)
        {
            // MPF rebuilds its cached evaluation when resetCache is true. Here resetCache is
            // ignored and the value comes from the last Reevaluate, so a property that only the
            // imported targets define gives null.
            if (buildProject == null) return null;
            MSBuild.ProjectProperty property = buildProject.GetProperty(propertyName);
            return property == null ? null : property.EvaluatedValue;
        }

        /// <summary>Writes the property into the project file (its first definition, or a new one).</summary>
        public virtual void SetProjectProperty(string propertyName, string propertyValue)
        {
            // Unlike MPF, which first calls QueryEditProjectFile and fails when the file may not
            // be edited, this stub writes the value straight into the project XML. It changes the
            // first element with the name even when that element sits in a conditioned group.
            if (propertyName == null) throw new ArgumentNullException("propertyName");
            if (propertyValue == null) propertyValue = string.Empty;
            ProjectPropertyElement existing = projectXml.Properties.FirstOrDefault(p => string.Compare(p.Name, propertyName, StringComparison.OrdinalIgnoreCase) == 0);
            if (existing != null)
            {
                if (existing.Value == propertyValue) return;
                existing.Value = propertyValue;
            }
            else
            {
                ProjectPropertyGroupElement group = projectXml.PropertyGroups.FirstOrDefault(g => string.IsNullOrEmpty(g.Condition));
                if (group == null) group = projectXml.AddPropertyGroup();
                group.AddProperty(propertyName, propertyValue);
            }
            Reevaluate();
            SetProjectFileDirty(true);
        }

        public void SetProjectFileDirty(bool value)
        {
            isDirty = value;
        }

        public virtual int IsDirty(out int pfDirty)
        {
            pfDirty = isDirty ? 1 : 0;
            return VSConstants.S_OK;
        }

        /// <summary>True when the project file may be changed (source control would be asked here).</summary>
        public virtual bool QueryEditProjectFile(bool suppressUI)
        {
            // MPF asks the shell's query-edit service here, which may check the file out or
            // refuse. This stub only answers false once Close has run.
            return !isClosed;
        }
        #endregion

        #region site
        public virtual int SetSite(IOleServiceProvider site)
        {
            this.site = site == null ? null : new ServiceProvider(site);
            return VSConstants.S_OK;
        }
        #endregion

        #region nodes
        public HierarchyNode NodeFromItemId(uint itemId)
        {
            if (itemId == VSConstants.VSITEMID_ROOT) return this;
            if (itemId == VSConstants.VSITEMID_NIL || itemId == VSConstants.VSITEMID_SELECTION) return null;
            return itemIdMap[itemId] as HierarchyNode;
        }

        /// <summary>The node whose document (file, folder or filter URL) is the path, or null.</summary>
        public HierarchyNode FindChild(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (NativeMethods.IsSamePath(name, Url)) return this;
            foreach (object o in itemIdMap)
            {
                HierarchyNode node = o as HierarchyNode;
                if (node == null || node.Parent == null) continue;
                string doc = node.GetMkDocument();
                if (doc != null && NativeMethods.IsSamePath(doc, name)) return node;
            }
            return null;
        }

        /// <summary>The item id of the node named by the path, VSITEMID_NIL when none.</summary>
        public virtual int ParseCanonicalName(string name, out uint itemId)
        {
            HierarchyNode node = FindChild(name);
            itemId = node == null ? VSConstants.VSITEMID_NIL : node.ID;
            return node == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        /// <summary>The nodes selected in Solution Explorer (set through SelectNodes).</summary>
        protected internal IList<HierarchyNode> GetSelectedNodes()
        {
            // MPF reads the current selection from the shell's selection monitor. Here it is only
            // the list SelectNodes last stored, and a copy is returned so callers cannot change
            // that list.
            return new List<HierarchyNode>(selectedNodes);
        }

        /// <summary>Sets the selection, as Solution Explorer does.</summary>
        public void SelectNodes(params HierarchyNode[] nodes)
        {
            selectedNodes.Clear();
            selectedNodes.AddRange(nodes);
        }

        public override void RemoveChild(HierarchyNode node)
        {
            base.RemoveChild(node);
        }

        /// <summary>The folder where added files go: the node's folder (a file's folder, the project folder for a filter).</summary>
        protected virtual string GetBaseDirectoryForAddingFiles(HierarchyNode nodeToAddFile)
        {
            if (nodeToAddFile is FolderNode) return nodeToAddFile.Url;
            if (nodeToAddFile is FileNode) return Path.GetDirectoryName(nodeToAddFile.Url);
            return ProjectFolder;
        }

        internal string BaseDirectoryForAddingFiles(HierarchyNode node)
        {
            return GetBaseDirectoryForAddingFiles(node);
        }

        protected virtual VSQUERYADDFILEFLAGS[] GetQueryAddFileFlags(string[] files)
        {
            VSQUERYADDFILEFLAGS[] flags = new VSQUERYADDFILEFLAGS[files.Length];
            for (int i = 0; i < files.Length; i++) flags[i] = VSQUERYADDFILEFLAGS.VSQUERYADDFILEFLAGS_NoFlags;
            return flags;
        }

        /// <summary>Asks whether an existing item may be overwritten: S_OK yes, OLECMDERR_E_CANCELED no.</summary>
        protected virtual int CanOverwriteExistingItem(string originalFileName, string computedNewFileName)
        {
            if (string.IsNullOrEmpty(originalFileName) || string.IsNullOrEmpty(computedNewFileName)) return VSConstants.E_INVALIDARG;
            if (Utilities.IsInAutomationFunction(Site)) return VSConstants.S_OK;
            string message = string.Format(CultureInfo.CurrentCulture, SR.GetString(SR.FileAlreadyExists, CultureInfo.CurrentUICulture), Path.GetFileName(computedNewFileName));
            int answer = Site == null ? NativeMethods.IDYES
                : VsShellUtilities.ShowMessageBox(Site, message, string.Empty, OLEMSGICON.OLEMSGICON_QUERY, OLEMSGBUTTON.OLEMSGBUTTON_YESNO, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            return answer == NativeMethods.IDYES ? VSConstants.S_OK : (int)OleConstants.OLECMDERR_E_CANCELED;
        }

        /// <summary>An existing item was overwritten on disk: its open document is reloaded.</summary>
        protected virtual void OverwriteExistingItem(HierarchyNode existingNode)
        {
            // This stub only raises a caption change for the node. MPF reloads the open document's
            // data from disk when the overwritten file is open in an editor.
            existingNode.OnPropertyChanged(existingNode, (int)__VSHPROPID.VSHPROPID_Caption, 0);
        }

        /// <summary>Runs a wizard template (.vsz) for a new item.</summary>
        protected virtual VSADDRESULT RunWizard(HierarchyNode parentNode, string itemName, string wizardToRun, IntPtr dlgOwner)
        {
            EnvDTE.DTE dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
            if (dte == null) return VSADDRESULT.ADDRESULT_Failure;
            object[] context = { EnvDTE.Constants.vsWizardAddItem, Caption, GetAutomationObject(), GetBaseDirectoryForAddingFiles(parentNode), Path.GetFileNameWithoutExtension(itemName), string.Empty, false };
            EnvDTE.wizardResult result = dte.LaunchWizard(wizardToRun, ref context);
            return result == EnvDTE.wizardResult.wizardResultSuccess ? VSADDRESULT.ADDRESULT_Success : VSADDRESULT.ADDRESULT_Cancel;
        }

        /// <summary>Adds a file node (and its item) for the file under the parent.</summary>
        protected virtual void AddNewFileNodeToHierarchy(HierarchyNode parentNode, string fileName)
        {
            // MPF makes a dependent file node with DependentUpon metadata when
            // CanFileNodesHaveChilds is set and the parent is a file node. This stub always makes
            // an independent file node, whatever the parent is.
            HierarchyNode child = CreateFileNode(fileName);
            parentNode.AddChild(child);
            tracker.OnItemAdded(fileName, VSADDFILEFLAGS.VSADDFILEFLAGS_NoFlags);
        }

        /// <summary>Copies the template file to the target, replacing its tokens.</summary>
        public virtual void AddFileFromTemplate(string source, string target)
        {
            tokenProcessor.UntokenFile(source, target);
            tokenProcessor.Reset();
        }

        /// <summary>Adds the files of another project's items (drag and drop, paste) under the target.</summary>
        protected virtual void WalkSourceProjectAndAdd(IVsHierarchy sourceHierarchy, uint itemId, HierarchyNode targetNode, bool addSiblings)
        {
            while (itemId != VSConstants.VSITEMID_NIL)
            {
                string moniker;
                ErrorHandler.ThrowOnFailure(((IVsProject)sourceHierarchy).GetMkDocument(itemId, out moniker));
                if (Directory.Exists(moniker))
                    AddFolderFromOtherProject(moniker, targetNode);
                else
                    AddExistingFile(moniker, targetNode);
                if (!addSiblings) break;
                object next;
                if (ErrorHandler.Failed(sourceHierarchy.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_NextSibling, out next))) break;
                itemId = (uint)(int)next;
            }
        }

        protected internal virtual void AddFolderFromOtherProject(string folderToAdd, HierarchyNode targetNode)
        {
            string name = Path.GetFileName(folderToAdd.TrimEnd('\\', '/'));
            string relative = string.IsNullOrEmpty(targetNode.VirtualNodeName) || targetNode is ProjectNode ? name : Path.Combine(targetNode.VirtualNodeName, name);
            Directory.CreateDirectory(Path.Combine(ProjectFolder, relative));
            HierarchyNode folder = CreateFolderNodes(relative);
            foreach (string file in Directory.GetFiles(folderToAdd))
                AddExistingFile(file, folder);
        }

        private void AddExistingFile(string file, HierarchyNode targetNode)
        {
            VSADDRESULT[] result = new VSADDRESULT[1];
            Guid empty = Guid.Empty;
            ErrorHandler.ThrowOnFailure(AddItemWithSpecific(targetNode.ID, VSADDITEMOPERATION.VSADDITEMOP_OPENFILE, null, 0, new[] { file }, IntPtr.Zero, 0, ref empty, null, ref empty, result));
        }

        protected internal virtual int CutToClipboard()
        {
            // MPF puts the selected items on the system clipboard as a data object that other
            // projects can read. This stub keeps them in its own list, only file nodes among the
            // selection, so a paste works only within this project node.
            clipboard.Clear();
            clipboard.AddRange(selectedNodes.Where(n => n is FileNode));
            clipboardIsCut = true;
            return clipboard.Count == 0 ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        protected internal virtual int CopyToClipboard()
        {
            clipboard.Clear();
            clipboard.AddRange(selectedNodes.Where(n => n is FileNode));
            clipboardIsCut = false;
            return clipboard.Count == 0 ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        /// <summary>Adds the cut or copied files under the target; cut ones leave their old place.</summary>
        protected internal virtual int PasteFromClipboard(HierarchyNode targetNode)
        {
            if (clipboard.Count == 0) return VSConstants.S_FALSE;
            List<HierarchyNode> nodes = new List<HierarchyNode>(clipboard);
            bool cut = clipboardIsCut;
            if (cut) clipboard.Clear();
            foreach (HierarchyNode node in nodes)
            {
                if (cut && node.Parent != null)
                {
                    if (targetNode.ProjectMgr == this && (targetNode.GetType().Name.EndsWith("FilterNode") || targetNode is ProjectNode)
                        && node.ItemNode != null)
                    {
                        // Moving a file between filters: only its Filter metadata changes.
                        node.Parent.RemoveChild(node);
                        node.ItemNode.SetMetadata(ProjectFileConstants.Filter, targetNode is ProjectNode ? null : targetNode.VirtualNodeName);
                        targetNode.AddChild(node);
                        continue;
                    }
                }
                AddExistingFile(node.Url, targetNode);
                if (cut && node.Parent != null) node.Parent.RemoveChild(node);
            }
            return VSConstants.S_OK;
        }
        #endregion

        #region IVsProject3
        public virtual int IsDocumentInProject(string pszMkDocument, out int pfFound, VSDOCUMENTPRIORITY[] pdwPriority, out uint pitemid)
        {
            HierarchyNode node = FindChild(pszMkDocument);
            pfFound = node == null ? 0 : 1;
            pitemid = node == null ? VSConstants.VSITEMID_NIL : node.ID;
            if (pdwPriority != null && pdwPriority.Length > 0)
                pdwPriority[0] = node == null ? VSDOCUMENTPRIORITY.DP_Unsupported : VSDOCUMENTPRIORITY.DP_Standard;
            return VSConstants.S_OK;
        }

        public virtual int GetMkDocument(uint itemid, out string pbstrMkDocument)
        {
            HierarchyNode node = NodeFromItemId(itemid);
            pbstrMkDocument = node == null ? null : node.GetMkDocument();
            return node == null ? VSConstants.E_INVALIDARG : VSConstants.S_OK;
        }

        public virtual int OpenItem(uint itemId, ref Guid logicalView, IntPtr punkDocDataExisting, out IVsWindowFrame frame)
        {
            frame = null;
            HierarchyNode node = NodeFromItemId(itemId);
            if (node == null || Site == null) return VSConstants.E_FAIL;
            IVsUIHierarchy hierarchy;
            uint openedId;
            VsShellUtilities.OpenDocument(Site, node.GetMkDocument(), logicalView == Guid.Empty ? VSConstants.LOGVIEWID_Primary : logicalView, out hierarchy, out openedId, out frame);
            return frame == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        public virtual int GetItemContext(uint itemid, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP)
        {
            ppSP = null;
            return VSConstants.S_OK;
        }

        public virtual int GenerateUniqueItemName(uint itemidLoc, string pszExt, string pszSuggestedRoot, out string pbstrItemName)
        {
            HierarchyNode node = NodeFromItemId(itemidLoc) ?? this;
            string dir = GetBaseDirectoryForAddingFiles(node);
            string root = string.IsNullOrEmpty(pszSuggestedRoot) ? "Item" : pszSuggestedRoot;
            int i = 1;
            do
            {
                pbstrItemName = root + i++ + pszExt;
            } while (File.Exists(Path.Combine(dir, pbstrItemName)) || FindChild(Path.Combine(dir, pbstrItemName)) != null);
            return VSConstants.S_OK;
        }

        public virtual int AddItem(uint itemIdLoc, VSADDITEMOPERATION op, string itemName, uint filesToOpen, string[] files, IntPtr dlgOwner, VSADDRESULT[] result)
        {
            Guid empty = Guid.Empty;
            return AddItemWithSpecific(itemIdLoc, op, itemName, filesToOpen, files, dlgOwner, 0, ref empty, null, ref empty, result);
        }

        /// <summary>Adds files under the node (the EVMERIA project node has its own version of this).</summary>
        public virtual int AddItemWithSpecific(uint itemIdLoc, VSADDITEMOPERATION op, string itemName, uint filesToOpen, string[] files, IntPtr dlgOwner, uint editorFlags, ref Guid editorType, string physicalView, ref Guid logicalView, VSADDRESULT[] result)
        {
            // Unlike MPF, this stub copies over an existing file on disk without asking
            // CanOverwriteExistingItem. It ignores filesToOpen, the editor arguments and the
            // dialog owner. It also does not send a run-wizard operation to RunWizard: every
            // operation other than clone is handled as adding an existing file. A file already in
            // the tree only gets its disk copy refreshed, since FindChild finds its node and no
            // second node is added.
            if (files == null || result == null || files.Length == 0 || result.Length == 0) return VSConstants.E_INVALIDARG;
            HierarchyNode target = NodeFromItemId(itemIdLoc);
            if (target == null) return VSConstants.E_INVALIDARG;
            string dir = GetBaseDirectoryForAddingFiles(target);
            foreach (string file in files)
            {
                string newFileName = op == VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE ? Path.Combine(dir, Path.GetFileName(itemName)) : Path.Combine(dir, Path.GetFileName(file));
                if (!NativeMethods.IsSamePath(file, newFileName))
                {
                    if (op == VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE) AddFileFromTemplate(file, newFileName);
                    else File.Copy(file, newFileName, true);
                }
                if (FindChild(newFileName) == null) AddNewFileNodeToHierarchy(target, newFileName);
            }
            result[0] = VSADDRESULT.ADDRESULT_Success;
            return VSConstants.S_OK;
        }

        public virtual int RemoveItem(uint dwReserved, uint itemid, out int pfResult)
        {
            HierarchyNode node = NodeFromItemId(itemid);
            pfResult = 0;
            if (node == null || node == this) return VSConstants.E_INVALIDARG;
            node.Remove();
            pfResult = 1;
            return VSConstants.S_OK;
        }

        public virtual int ReopenItem(uint itemid, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
        {
            return OpenItemWithSpecific(itemid, 0, ref rguidEditorType, pszPhysicalView, ref rguidLogicalView, punkDocDataExisting, out ppWindowFrame);
        }

        public virtual int OpenItemWithSpecific(uint itemid, uint grfEditorFlags, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
        {
            ppWindowFrame = null;
            HierarchyNode node = NodeFromItemId(itemid);
            if (node == null || Site == null) return VSConstants.E_FAIL;
            IVsUIShellOpenDocument shell = GetService(typeof(SVsUIShellOpenDocument)) as IVsUIShellOpenDocument;
            if (shell == null) return VSConstants.E_FAIL;
            return shell.OpenSpecificEditor(grfEditorFlags, node.GetMkDocument(), ref rguidEditorType, pszPhysicalView, ref rguidLogicalView, node.Caption, null, node.ID, punkDocDataExisting, Site.GetService(typeof(Microsoft.VisualStudio.OLE.Interop.IServiceProvider)) as Microsoft.VisualStudio.OLE.Interop.IServiceProvider, out ppWindowFrame);
        }

        public virtual int TransferItem(string pszMkDocumentOld, string pszMkDocumentNew, IVsWindowFrame punkWindowFrame)
        {
            HierarchyNode node = FindChild(pszMkDocumentOld);
            if (node == null) return VSConstants.E_FAIL;
            node.ItemNode.Rename(PackageUtilities.MakeRelativeIfRooted(pszMkDocumentNew, BaseURI));
            return VSConstants.S_OK;
        }
        #endregion

        #region saving
        /// <summary>Saves the project file (to fileToBeSaved when given, else where it is).</summary>
        public virtual int Save(string fileToBeSaved, int remember, uint formatIndex)
        {
            string target = string.IsNullOrEmpty(fileToBeSaved) ? filename : Path.GetFullPath(fileToBeSaved);
            if (!NativeMethods.IsSamePath(target, filename))
            {
                if (remember != 0) return SaveAs(target);
                projectXml.Save(target);
                return VSConstants.S_OK;
            }
            projectXml.Save(filename);
            isDirty = false;
            return VSConstants.S_OK;
        }

        protected virtual int SaveAs(string newFileName)
        {
            SaveMSBuildProjectFileAs(newFileName);
            return SaveCompleted(newFileName);
        }

        public virtual int SaveCompleted(string filename)
        {
            return VSConstants.S_OK;
        }

        /// <summary>The project file is saved under the new name, which the project takes.</summary>
        protected virtual void SaveMSBuildProjectFileAs(string newFileName)
        {
            filename = Path.GetFullPath(newFileName);
            baseUri = null;
            projectXml.Save(filename);
            isDirty = false;
        }

        /// <summary>Saves the item's document (for the project node itself: the project file).</summary>
        public virtual int SaveItem(VSSAVEFLAGS saveFlag, string silentSaveAsName, uint itemid, IntPtr docData, out int cancelled)
        {
            cancelled = 0;
            if (itemid == VSConstants.VSITEMID_ROOT)
                return Save(saveFlag == VSSAVEFLAGS.VSSAVE_SilentSave || string.IsNullOrEmpty(silentSaveAsName) ? null : silentSaveAsName, 1, 0);
            IVsUIShell shell = GetService(typeof(SVsUIShell)) as IVsUIShell;
            if (shell == null) return VSConstants.E_FAIL;
            IVsPersistDocData persist = docData == IntPtr.Zero ? null : Marshal.GetObjectForIUnknown(docData) as IVsPersistDocData;
            if (persist == null) return VSConstants.E_FAIL;
            string newName;
            return shell.SaveDocDataToFile(saveFlag, persist, silentSaveAsName, out newName, out cancelled);
        }

        public virtual int Close()
        {
            isClosed = true;
            foreach (object o in itemIdMap.ToList())
            {
                HierarchyNode node = o as HierarchyNode;
                if (node != null) node.Dispose();
            }
            itemIdMap.Clear();
            FirstChild = null;
            LastChild = null;
            return VSConstants.S_OK;
        }
        #endregion

        #region configurations and build
        protected internal virtual void SetConfiguration(string config)
        {
            if (config == null) throw new ArgumentNullException("config");
            currentConfig = config;
            globalProperties["Configuration"] = config;
            if (projectXml != null) Reevaluate();
        }

        protected virtual Guid[] GetConfigurationIndependentPropertyPages()
        {
            return new Guid[0];
        }

        protected virtual Guid[] GetPriorityProjectDesignerPages()
        {
            return new Guid[0];
        }

        /// <summary>The property pages the shell shows for the project (both lists, in order, once each).</summary>
        public Guid[] GetPropertyPageGuids()
        {
            return GetConfigurationIndependentPropertyPages().Concat(SupportsProjectDesigner ? GetPriorityProjectDesignerPages() : new Guid[0]).Distinct().ToArray();
        }

        /// <summary>Build messages go to this output pane.</summary>
        protected void SetOutputLogger(IVsOutputWindowPane output)
        {
            outputPane = output;
        }

        /// <summary>Builds the target of the project in the current configuration.</summary>
        protected MSBuildResult InvokeMsBuild(string target)
        {
            return Build(0, currentConfig, outputPane, target);
        }

        /// <summary>
        /// Builds the target in this process with the MSBuild engine, on the project file as it is
        /// in memory (the $(registry:KEY@VALUE) functions that import the targets read from the
        /// registry first, which Mono's engine does not do), writing the messages to the output pane.
        /// </summary>
        public virtual MSBuildResult Build(uint vsopts, string config, IVsOutputWindowPane output, string target)
        {
            if (config != null && config != currentConfig) SetConfiguration(config);
            Microsoft.Build.BuildEngine.Engine engine = new Microsoft.Build.BuildEngine.Engine();
            PaneLogger logger = new PaneLogger(output ?? outputPane);
            engine.RegisterLogger(logger);
            foreach (KeyValuePair<string, string> p in globalProperties)
                engine.GlobalProperties.SetProperty(p.Key, p.Value);
            string cwd = Environment.CurrentDirectory;
            try
            {
                Microsoft.Build.BuildEngine.Project project = engine.CreateNewProject();
                project.FullFileName = filename;
                project.LoadXml(ExpandRegistry(projectXml.RawXml));
                Environment.CurrentDirectory = ProjectFolder;
                bool ok = string.IsNullOrEmpty(target) ? engine.BuildProject(project) : engine.BuildProject(project, target);
                return ok ? MSBuildResult.Successful : MSBuildResult.Failed;
            }
            catch (Microsoft.Build.BuildEngine.InvalidProjectFileException e)
            {
                logger.Write(filename + ": error: " + e.Message);
                return MSBuildResult.Failed;
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                engine.UnregisterAllLoggers();
            }
        }

        private static string ExpandRegistry(string text)
        {
            return RegistryFunction.Replace(text, m =>
            {
                object v = Microsoft.Win32.Registry.GetValue(m.Groups["key"].Value, m.Groups["value"].Success ? m.Groups["value"].Value : "", null);
                return v == null ? "" : System.Security.SecurityElement.Escape(v.ToString());
            });
        }

        private sealed class PaneLogger : Microsoft.Build.Framework.ILogger
        {
            private readonly IVsOutputWindowPane pane;
            public PaneLogger(IVsOutputWindowPane pane) { this.pane = pane; }
            public Microsoft.Build.Framework.LoggerVerbosity Verbosity { get; set; }
            public string Parameters { get; set; }

            public void Initialize(Microsoft.Build.Framework.IEventSource eventSource)
            {
                // This logger drops low-importance messages and never reads Verbosity. MPF's IDE
                // logger follows the build output verbosity the shell's options set.
                eventSource.MessageRaised += (s, e) => { if (e.Importance != Microsoft.Build.Framework.MessageImportance.Low) Write(e.Message); };
                eventSource.WarningRaised += (s, e) => Write(string.Format("{0}({1}): warning {2}: {3}", e.File, e.LineNumber, e.Code, e.Message));
                eventSource.ErrorRaised += (s, e) => Write(string.Format("{0}({1}): error {2}: {3}", e.File, e.LineNumber, e.Code, e.Message));
            }

            public void Write(string line)
            {
                if (pane != null) pane.OutputStringThreadSafe(line + Environment.NewLine);
            }

            public void Shutdown() { }
        }
        #endregion

        #region events
        internal void RaiseItemAdded(HierarchyNode parent, HierarchyNode child)
        {
            HierarchyNode prev = null;
            for (HierarchyNode n = parent.FirstChild; n != null && n != child; n = n.NextSibling) prev = n;
            foreach (IVsHierarchyEvents sink in hierarchyEventSinks.ToList())
                sink.OnItemAdded(parent.ID, prev == null ? VSConstants.VSITEMID_NIL : prev.ID, child.ID);
        }

        internal void RaiseItemDeleted(HierarchyNode node)
        {
            foreach (IVsHierarchyEvents sink in hierarchyEventSinks.ToList())
                sink.OnItemDeleted(node.ID);
        }

        internal void RaiseItemsAppended(HierarchyNode parent)
        {
            foreach (IVsHierarchyEvents sink in hierarchyEventSinks.ToList())
                sink.OnItemsAppended(parent.ID);
        }

        internal void RaisePropertyChanged(HierarchyNode node, int propid, uint flags)
        {
            foreach (IVsHierarchyEvents sink in hierarchyEventSinks.ToList())
                sink.OnPropertyChanged(node.ID, propid, flags);
        }

        /// <summary>Registers a listener for the tree's changes (IVsHierarchy.AdviseHierarchyEvents).</summary>
        public int AdviseHierarchyEvents(IVsHierarchyEvents sink, out uint cookie)
        {
            hierarchyEventSinks.Add(sink);
            cookie = (uint)hierarchyEventSinks.Count;
            return VSConstants.S_OK;
        }
        #endregion

        #region automation
        private Automation.OAProject automationObject;

        public override object GetAutomationObject()
        {
            if (automationObject == null) automationObject = new Automation.OAProject(this);
            return automationObject;
        }
        #endregion
    }

    /// <summary>Replaces $tokens$ in template files as they are copied.</summary>
    public class TokenProcessor
    {
        private readonly Dictionary<string, string> replacements = new Dictionary<string, string>();

        public void AddReplace(string token, string replacement)
        {
            replacements[token] = replacement;
        }

        public void Reset()
        {
            replacements.Clear();
        }

        /// <summary>
        /// Only plain token-for-text replacement happens here, each pair applied in turn to the
        /// whole text. MPF's processor also has delete, replace-between and paired-token kinds.
        /// </summary>
        public void UntokenFile(string source, string destination)
        {
            if (string.IsNullOrEmpty(source)) throw new ArgumentNullException("source");
            if (string.IsNullOrEmpty(destination)) throw new ArgumentNullException("destination");
            string text = File.ReadAllText(source);
            foreach (KeyValuePair<string, string> r in replacements)
                text = text.Replace(r.Key, r.Value);
            string dir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(destination, text);
        }
    }
}
