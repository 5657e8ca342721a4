/*
 * A Visual Studio project node for this project type, built on the package framework's
 * ProjectNode, that keeps side lists of source files, include paths and macros in step with the
 * tree and sends each list to EVMERIALanguageService under the project Url. CreateFileNode and
 * RemoveChild keep source_list and CodeFileList current, and they ask the package to rebind memory
 * assignment when .c or .s files come or go. The add, rename and paste paths check names against
 * the EVMERIAFileNode entries in ItemIdMap, skipping the ids that CutToClipboard put in cuted_map.
 * Items with Filter metadata are placed under virtual filter nodes that are created on demand.
 * Command status hides several menu commands for library project types or while the debugger is in
 * break or run state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

using Microsoft.VisualStudio.Project;
using EnvDTE;
using EnvDTE80;

using IXBEREX.EvnoDex;
using draleLia.iDebugEngine;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;

using OleConstants = Microsoft.VisualStudio.OLE.Interop.Constants;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Project node that adds chip, toolchain, filter and language-service handling to the
    /// framework node; other package code reaches it for build settings, debug launch and
    /// configuration lookups.
    /// </summary>
    public class EVMERIAProjectNode : ProjectNode
    {

        /// <summary>
        /// Owning package, set once in the constructor. It supplies the shared chip_config,
        /// compiler, toolchains_mgr, name validation, messages and ReBindMemoryAssign used
        /// throughout this class.
        /// </summary>
        ProjectManagerPackage package;

        /// <summary>
        /// Per-node chip table read by SetFileProcessor and SetMacro; CreateFileNode and
        /// SetBuildInfo read package.chip_config instead, so the two lookups go through different
        /// objects.
        /// </summary>
        Configuration.ChipConfig chip_config = new Configuration.ChipConfig();
        Configuration.DebugConfig debug_config = new Configuration.DebugConfig();
        /// <summary>
        /// Receives the processor name from the chip entry at index 8 whenever SetFileProcessor or
        /// SetMacro runs.
        /// </summary>
        Configuration.CompileOption compile_option = new Configuration.CompileOption();

        /// <summary>
        /// Loaded once by the static constructor and shared by every instance; each constructor
        /// copies its images into that node's own ImageHandler.
        /// </summary>
        private static ImageList imageList;
        /// <summary>
        /// Full paths of every .c, .h and .cpp file node; after each change the whole list is
        /// resent to the language service, so it must match what the service should see for this
        /// Url.
        /// </summary>
        public List<string> source_list;
        public List<string> user_include = new List<string>();
        public List<string> macro_list = new List<string>();
        private List<uint> added_map;
        public List<string> sys_include = new List<string>();
        /// <summary>
        /// Bare file names without folders for .c and .s nodes, so two files with the same name in
        /// different folders give two equal entries, and one Remove drops only the first of them.
        /// </summary>
        public List<string> CodeFileList;

        /// <summary>
        /// Item ids of EVMERIAFileNode nodes taken by the last cut; it lives only from
        /// CutToClipboard until the next copy or the end of the next paste, and the name checks
        /// skip these ids.
        /// </summary>
        private List<uint> cuted_map = new List<uint>();

        /// <summary>
        /// Runs once before the first instance is built; the manifest resource name must match the
        /// embedded bitmap's namespace-qualified name exactly or no image list is loaded.
        /// </summary>
        static EVMERIAProjectNode()
        {
            imageList = Microsoft.VisualStudio.Project.Utilities.GetImageList(
                typeof(EVMERIAProjectNode).Assembly.GetManifestResourceStream(
                    "IXBEREX.ProjectManager.Resources.pro.bmp"));
        }

        /// <summary>
        /// source_list and CodeFileList are created here because CreateFileNode appends to them, so
        /// they must exist before the framework starts creating file nodes for the project's items.
        /// </summary>
        public EVMERIAProjectNode(ProjectManagerPackage package)
        {
            this.package = package;
            this.source_list = new List<string>();
            this.CodeFileList = new List<string>();

            this.imageIndex = 52;
            // Appends every bitmap from the shared strip to this node's handler, so the index
            // stored in imageIndex refers to a position in that handler's list.
            foreach (System.Drawing.Image image in imageList.Images)
            {
                ImageHandler.AddImage(image);
            }

            // Turns on the tabbed project designer, whose pages come from
            // GetConfigurationIndependentPropertyPages and GetPriorityProjectDesignerPages below.
            base.SupportsProjectDesigner = true;
        }

        #region Properties

        public override Guid ProjectGuid
        {
            get { return GuidList.guidEVMERIAProjectFactory; }
        }

        public override string ProjectType
        {
            get { return "EVMERIAProjectType"; }
        }

        internal int imageIndex;
        public override int ImageIndex
        {
            get
            {
                return this.imageIndex;
            }
        }

        /// <summary>
        /// Read and write access to the same index that ImageIndex reports, so other code can
        /// change the node's icon.
        /// </summary>
        public int ImgIndex
        {
            get
            {
                return this.imageIndex;
            }
            set
            {
                this.imageIndex = value;
            }
        }
        #endregion

        /// <summary>
        /// Used by AddItemWithSpecific for VSADDITEMOP_CLONEFILE: the template is copied with its
        /// tokens replaced, then Reset is called so token state from one template is not carried
        /// into the next.
        /// </summary>
        public override void AddFileFromTemplate(string source, string target)
        {
            FileTemplateProcessor.UntokenFile(source, target);
            FileTemplateProcessor.Reset();
        }
        protected override ConfigProvider CreateConfigProvider()
        {
            return new EVMERIAConfigProvider(this);
        }
        /// <summary>
        /// Returning null leaves the tree without a References node, which fits
        /// FilterItemTypeToBeAddedToHierarchy hiding every reference item type.
        /// </summary>
        protected override ReferenceContainerNode CreateReferenceContainerNode()
        {
            return null;
        }
        public override FileNode CreateFileNode(ProjectElement item)
        {
            EVMERIAFileNode node = new EVMERIAFileNode(this, item);

            // The full path is kept for the language-service list, while CodeFileList below stores
            // only the file name taken from it.
            string full_path = item.GetFullPathForElement();
            // 根据源文件类型设置处理器类型
            string ext = FilePathUtilities.GetFileExtension(full_path);
            // 源文件加入列表
            if (ext.ToUpper() == ".C" || ext.ToUpper() == ".H" || ext.ToUpper() == ".CPP")
            {
                // Extensions are matched through ToUpper, so "Main.C" and "x.Cpp" both count.
                // Every add resends the whole list, so loading n source files sends the list n
                // times.
                this.source_list.Add(full_path);
                EVMERIALanguageService.SetProjectFiles(this.Url, source_list);
            }
            // The processor comes from the chip entry at index 8 for the ChipType property. Any
            // exception from the lookup or the indexing is swallowed, so the node is still created
            // and returned without that processor being set.
            try
            {
                node.SetProcessor(
                    package.chip_config.GetChipInfo(GetProjectProperty("ChipType"))[8]
                    );
            }
            catch
            { }

            if (ext.ToUpper() == ".C" || ext.ToUpper() == ".S")
            {
                // Only .c and .s files go into this list; a .c file is therefore in both lists,
                // while .cpp and .h files are only in source_list. Each add triggers a
                // memory-assignment rebind in the package.
                this.CodeFileList.Add(Path.GetFileName(full_path));
                package.ReBindMemoryAssign();
            }


            return node;
        }

        
        protected internal override FolderNode CreateFolderNode(string path, ProjectElement element)
        {
            EVMERIAFolderNode node = new EVMERIAFolderNode(this, path, element);
            return node;
        }

        /// <summary>
        /// The file name is checked before the base add. Each rejection shows a message and returns
        /// S_OK without calling the base, so no file is added and result is left as the caller
        /// passed it.
        /// </summary>
        public override int AddItem(uint itemIdLoc, VSADDITEMOPERATION op, string itemName, uint filesToOpen, string[] files, IntPtr dlgOwner, VSADDRESULT[] result)
        {
            // The name comes from itemName for a new item and otherwise from the first path in
            // files. When several existing files are added at once, only that first name is
            // checked here.
            string InputFileName = "";

            if (itemName != null)
            {
                InputFileName = itemName;
            }
            else if (files.Length > 0)
            {
                InputFileName = Path.GetFileName(files[0]);
            }

            if (InputFileName != "")
            {
                // 检查文件命名规则
                if (!package.IsInvalidName(InputFileName, false))
                {
                    MessageBox.Show(Resources.InvalidFileName, Resources.AppName);
                    return VSConstants.S_OK;
                }

                // 检查同名文件是否存在
                if (IsFileExsit(InputFileName))
                {
                    MessageBox.Show(Resources.FileExsit, Resources.AppName);
                    return VSConstants.S_OK;
                }

                // 检查代码文件是否存在
                if (IsSourceFileExsit(InputFileName))
                {
                    MessageBox.Show(Resources.CSFileExsit, Resources.AppName);
                    return VSConstants.S_OK;
                }
            }

            return base.AddItem(itemIdLoc, op, itemName, filesToOpen, files, dlgOwner, result);
        }

        protected override ProjectElement AddFileToMsBuild(string file)
        {
            return base.AddFileToMsBuild(file);
        }
        /// <summary>
        /// 通过文件类型判断某文件是否应该被编译
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public override bool IsCodeFile(string fileName)
        {
            // The extension is compared through ToUpper, so "START.S", "lib.A" and "util.Cpp" all
            // count as code files.
            string ext = FilePathUtilities.GetFileExtension(fileName);
            if (ext.ToUpper() == ".C" || ext.ToUpper() == ".ASM" || ext.ToUpper() == ".OBJ"
                || ext.ToUpper() == ".S" || ext.ToUpper() == ".HRLIB" || ext.ToUpper() == ".O"
                || ext.ToUpper() == ".CPP" || ext.ToUpper() == ".A")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override void RemoveChild(HierarchyNode node)
        {
            // The base removal runs first; the same extension groups that CreateFileNode added are
            // then taken out again, in the same order.
            base.RemoveChild(node);

            string full_path = node.ItemNode.GetFullPathForElement();
            string ext = FilePathUtilities.GetFileExtension(full_path);
            // 从源文件列表移除
            if (ext.ToUpper() == ".C" || ext.ToUpper() == ".H" || ext.ToUpper() == ".CPP")
            {
                // List.Remove needs the exact path string stored by CreateFileNode and drops only
                // one match; the shorter list is then resent to the language service.
                this.source_list.Remove(full_path);
                EVMERIALanguageService.SetProjectFiles(this.Url, source_list);
            }

            if (ext.ToUpper() == ".C" || ext.ToUpper() == ".S")
            {
                // Removes one entry with this bare name and triggers a memory-assignment rebind,
                // mirroring the add in CreateFileNode.
                CodeFileList.Remove(Path.GetFileName(full_path));
                package.ReBindMemoryAssign();
            }

            // Removing any of these compiled types runs the MSBuild Clean target through Clean.
            // Header removals do not, and unlike IsCodeFile the .a extension is not in this list.
            if (ext.ToUpper() == ".C" || ext.ToUpper() == ".ASM" || ext.ToUpper() == ".OBJ"
                || ext.ToUpper() == ".S" || ext.ToUpper() == ".HRLIB" || ext.ToUpper() == ".O"
                || ext.ToUpper() == ".CPP")
            {
                Clean();
            }
        }

        /// <summary>
        /// The pages depend on ProjectType. "HR32Bit" gets five pages: General, Device, Debug,
        /// Compile and LD. "EVMERIALib" gets three, because the Debug page is dropped for library
        /// types and the LD page is added only for "HR32Bit" or "CPP".
        /// </summary>
        protected override Guid[] GetConfigurationIndependentPropertyPages()
        {
            List<Guid> guidList = new List<Guid>();
            guidList.Add(typeof(GeneralPropertyDesigner).GUID);
            guidList.Add(typeof(DevicePropertyDesigner).GUID);
            if (GetProjectProperty("ProjectType") != "ES32Lib" && GetProjectProperty("ProjectType") != "EVMERIALib")
            {
                guidList.Add(typeof(DebugPropertyDesigner).GUID);
            }
            guidList.Add(typeof(CompilePropertyPage).GUID);
            if (GetProjectProperty("ProjectType") == "HR32Bit" || GetProjectProperty("ProjectType") == "CPP")
            {
                guidList.Add(typeof(LDConfigDesigner).GUID);
            }
            return guidList.ToArray();
        }

        /// <summary>
        /// The priority list leaves out the Device and Debug pages. It holds General, Compile and,
        /// for "HR32Bit" or "CPP" projects only, the LD page.
        /// </summary>
        protected override Guid[] GetPriorityProjectDesignerPages()
        {
            List<Guid> guidList = new List<Guid>();
            guidList.Add(typeof(GeneralPropertyDesigner).GUID);
            guidList.Add(typeof(CompilePropertyPage).GUID);
            if (GetProjectProperty("ProjectType") == "HR32Bit" || GetProjectProperty("ProjectType") == "CPP")
            {
                guidList.Add(typeof(LDConfigDesigner).GUID);
            }
            return guidList.ToArray();
        }


        public override int Save(string fileToBeSaved, int remember, uint formatIndex)
        {
            return base.Save(fileToBeSaved, remember, formatIndex);
        }
        protected override int SaveAs(string newFileName) { return base.SaveAs(newFileName); }

        public override int SaveCompleted(string filename) { return base.SaveCompleted(filename); }
        public override int SaveItem(VSSAVEFLAGS saveFlag, string silentSaveAsName, uint itemid, IntPtr docData, out int cancelled)
        {
            return base.SaveItem(saveFlag, silentSaveAsName, itemid, docData, out cancelled);
        }
        protected override void SaveMSBuildProjectFileAs(string newFileName)
        {
            base.SaveMSBuildProjectFileAs(newFileName);
        }

        public override MSBuildResult Build(uint vsopts, string config, IVsOutputWindowPane output, string target)
        {
            return base.Build(vsopts, config, output, target);
        }
        protected internal override void SetConfiguration(string config)
        {
            base.SetConfiguration(config);
        }


        /// <summary>
        /// The user_include, macro_list and sys_include lists start empty and are replaced by
        /// InitConfig, SetMacro and SetToolChain; Close empties them and tells the language service.
        /// </summary>
        public override int Close()
        {
            // Each list is emptied in place and resent, so the language service holds empty file,
            // path, macro and search lists for this Url before the base close runs.
            this.source_list.Clear();
            EVMERIALanguageService.SetProjectFiles(this.Url, source_list);
            
            this.user_include.Clear();
            EVMERIALanguageService.SetUserPath(this.Url, user_include);

            this.macro_list.Clear();
            EVMERIALanguageService.SetMacros(this.Url, macro_list);

            this.sys_include.Clear();
            EVMERIALanguageService.SetSearchDirectories(this.Url, sys_include);

            return base.Close();
        }

        // 设置编译器环境相关信息：宏定义、预编译信息、生成的目标文件路径等
        public void SetBuildInfo()
        {
            string chip = GetProjectProperty(@"ChipType");
            // Unlike CreateFileNode, this lookup is not wrapped in a try, so an unknown chip or a
            // short entry array makes SetBuildInfo throw before any output settings are written.
            this.package.compiler.Processor = this.package.chip_config.GetChipInfo(chip)[8];
            string target_path = GetProjectProperty(@"TargetPath", false);
            // A null TargetPath becomes "", which Path.Combine turns into ProjectFolder itself. A
            // value without a colon is taken as relative, so "out\bin" becomes
            // ProjectFolder\out\bin, while "D:\build" is kept as written.
            if (target_path == null) target_path = "";
            if (!target_path.Contains(@":"))
            {
                target_path = Path.Combine(ProjectFolder, target_path);
            }

            Compiler.Configuration.OutputPath = target_path;

            // Receives the project file Url, not its folder.
            Compiler.Configuration.project_path = this.Url;

            // magico console:是否开启magico kit
            if (GetProjectProperty("IsMagicoKit") != null)
                Compiler.Configuration.IsMagicoKit = GetProjectProperty("IsMagicoKit");
        }
        // 清除生成文件
        public void Clean()
        {
            // Runs the project's MSBuild "Clean" target; RemoveChild calls this whenever a
            // compiled file is removed.
            InvokeMsBuild("Clean");
        }

        public void StartDebugWithoutDownload()
        {
            IVsCfg pCfg;
            // This always uses the "Debug" configuration with an empty platform name, whatever
            // configuration is active; the same lookup appears in DownloadHexAndConfig and
            // GetProjectConfig.
            this.ConfigProvider.GetCfgOfName("Debug", string.Empty, out pCfg);
            EVMERIAProjectConfig config = (EVMERIAProjectConfig)pCfg;
            // NoDownload must be set before DebugLaunch so that this launch connects without
            // downloading; the flag is left set on the configuration object afterwards.
            config.NoDownload = true;

            // 开始连接
            config.DebugLaunch(0);
        }

        public void DownloadHexAndConfig()
        {
            IVsCfg pCfg;
            this.ConfigProvider.GetCfgOfName("Debug", string.Empty, out pCfg);
            EVMERIAProjectConfig config = (EVMERIAProjectConfig)pCfg;


            // Uses the same fixed "Debug" configuration as StartDebugWithoutDownload and starts
            // only the hex download.
            config.DownloadHex(0);
        }

        public void SetFileProcessor(string chip)
        {
            // This reads the node's own chip_config, not the package's, and throws if the chip is
            // unknown or the entry array is too short.
            string[] chip_info = this.chip_config.GetChipInfo(chip);
            this.compile_option.Processor = chip_info[8];

            // Walks item ids 1 through ItemIdMap.Count and skips empty slots. The exact type test
            // leaves out any type derived from EVMERIAFileNode, so only plain file nodes get the
            // new processor.
            for (uint i = 1; i <= ItemIdMap.Count; i++)
            {
                if (ItemIdMap[i] != null)
                {
                    if (typeof(EVMERIAFileNode) == ItemIdMap[i].GetType())
                    {
                        EVMERIAFileNode node = ItemIdMap[i] as EVMERIAFileNode;
                        node.SetProcessor(chip_info[8]);
                    }
                }
            }

        }

        public void SetMacro(string chip)
        {
            string[] chip_info = this.chip_config.GetChipInfo(chip);
            this.compile_option.Processor = chip_info[8];

            // A new list replaces the old one rather than clearing it, so a reference that anyone
            // holds to the old list keeps the previous macros.
            macro_list = new List<string>();

            if (GetProjectProperty("ProjectType") == "HR32Bit" || GetProjectProperty("ProjectType") == "CPP")
            {
                string define = GetProjectProperty("GCCCDefine", false);
                if (define == null) define = "";
                // Parts are neither trimmed nor filtered. "A=1,B" gives "A=1" and "B", " C" keeps
                // its leading space, and an empty property still adds one empty entry.
                string[] defines = define.Split(',');

                foreach (string m in defines)
                {
                    macro_list.Add(m);
                }

                string undef = GetProjectProperty("GCCCUndefine", false);
                if (undef == null) undef = "";
                // Undefines are trimmed only as a whole and then marked with a leading "@", so
                // "X,Y" adds "@X" and "@Y"; a blank value adds nothing.
                undef = undef.Trim();

                if (undef != "")
                {
                    string[] undefs = undef.Split(',');
                    foreach (string m in undefs)
                    {
                        macro_list.Add(@"@" + m);
                    }
                }


            }
            else
            {
                // Non-GCC projects get a chip macro, so a processor "X" gives "__IXRIDEX_X__".
                macro_list.Add(@"__IXRIDEX_" + chip_info[8] + @"__");
                // The comma split works as in the GCC branch, so "F1,F2" adds "F1" and "F2" after
                // the chip macro, and an empty property adds one empty entry.
                string define = GetProjectProperty("PredefinitionMacro", false);
                if (define == null) define = "";
                string[] defines = define.Split(',');

                foreach (string m in defines)
                {
                    macro_list.Add(m);
                }
            }
            // The rebuilt list, with defines first and "@" undefines after them, is pushed to the
            // language service for this project's Url.
            EVMERIALanguageService.SetMacros(this.Url, macro_list);
        }

        public override int SetEditLabel(string label)
        {
            // according to msdn, label == null when cancelled dialog
            if (label == null)
            {
                return VSConstants.S_FALSE;
            }
            // A label of 101 or more characters is refused with a message; S_FALSE tells the shell
            // that the rename did not take place.
            if (label.Length > 100)
            {
                MessageBox.Show(Resources.LongName, Resources.AppName);
                return VSConstants.S_FALSE;
            }
            // This local package, read from ProjectMgr.Package, shadows the field of the same
            // name; the true argument selects the project-name rule.
            ProjectManagerPackage package = (ProjectManagerPackage)this.ProjectMgr.Package;
            if (!package.IsInvalidName(label, true))
            {
                MessageBox.Show(Resources.InvalidProjectName, Resources.AppName);
                return VSConstants.S_FALSE;
            }
            return base.SetEditLabel(label);
        }

        protected override void WalkSourceProjectAndAdd(IVsHierarchy sourceHierarchy, uint itemId, HierarchyNode targetNode, bool addSiblings)
        {
            base.WalkSourceProjectAndAdd(sourceHierarchy, itemId, targetNode, addSiblings);
        }

        protected internal override void AddFolderFromOtherProject(string folderToAdd, HierarchyNode targetNode)
        {
            this.added_map = new List<uint>();
            base.AddFolderFromOtherProject(folderToAdd, targetNode);
        }

        public bool IsFileExsit(string filename, string origin = "") 
        {
            // Ids recorded by the last cut are skipped, so during a cut and paste the file being
            // moved does not count as a clash with its own name.
            for (uint i = 1; i <= ItemIdMap.Count; i++)
            {
                // cuted file is origin
                if (cuted_map.Contains(i))
                    continue;

                if (ItemIdMap[i] != null)
                {
                    if (typeof(EVMERIAFileNode) == ItemIdMap[i].GetType())
                    {
                        EVMERIAFileNode node = ItemIdMap[i] as EVMERIAFileNode;
                        // 重复的原因：如果指定的名称和被拷贝的文件的名称是一致的
                        if (node.Caption.ToUpper() != origin.ToUpper() && node.Caption.ToUpper() == filename.ToUpper())
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public bool IsSourceFileExsit(string filename, string origin = "") 
        {
            // Only .s, .c and .asm names are checked; any other extension skips the loop and
            // returns false.
            if (System.IO.Path.GetExtension(filename).ToUpper() == ".S" || System.IO.Path.GetExtension(filename).ToUpper() == ".C" || System.IO.Path.GetExtension(filename).ToUpper() == ".ASM")
            {
                for (uint i = 1; i <= ItemIdMap.Count; i++)
                {
                    // cuted file is origin
                    if (cuted_map.Contains(i))
                        continue;

                    if (ItemIdMap[i] != null)
                    {
                        if (typeof(EVMERIAFileNode) == ItemIdMap[i].GetType())
                        {
                            EVMERIAFileNode node = ItemIdMap[i] as EVMERIAFileNode;
                            if (System.IO.Path.GetExtension(node.Caption).ToUpper() == ".S" || System.IO.Path.GetExtension(node.Caption).ToUpper() == ".C" || System.IO.Path.GetExtension(node.Caption).ToUpper() == ".ASM")
                            {
                                // 重复的原因：如果指定的名称和被拷贝的文件的名称是一致的
                                if (node.Caption.ToUpper() != origin.ToUpper() && System.IO.Path.GetFileNameWithoutExtension(node.Caption.ToUpper()) == System.IO.Path.GetFileNameWithoutExtension(filename.ToUpper()))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        protected internal override int CutToClipboard() {
            // The ids are recorded before the base cut runs; the exact type test means only plain
            // EVMERIAFileNode selections are excluded from the name checks.
            this.cuted_map.Clear();
            IList<HierarchyNode> selectNodes = this.GetSelectedNodes();
            if (selectNodes != null)
            {
                foreach (HierarchyNode node in selectNodes)
                {
                    if (typeof(EVMERIAFileNode) == node.GetType())
                    {
                        EVMERIAFileNode temp = node as EVMERIAFileNode;
                        this.cuted_map.Add(temp.ID);
                    }
                }
            }
            return base.CutToClipboard();
        }

        protected internal override int CopyToClipboard() {
            // A copy clears the cut ids, so copied files still count as existing names when the
            // copies are pasted.
            this.cuted_map.Clear();
            return base.CopyToClipboard();
        }

        protected internal override int PasteFromClipboard(HierarchyNode targetNode) {
            // The base paste runs while the cut ids are still excluded from the name checks;
            // clearing them afterwards limits the exclusion to this one paste.
            int temp = base.PasteFromClipboard(targetNode);
            
            cuted_map.Clear();
            return temp;
            
        }

        protected override int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result)
        {
            // In the package's own command set, command 284 is always reported as supported but
            // hidden.
            if (cmdGroup == GuidList.guidProjectManagerCmdSet)
            {
                switch (cmd)
                {
                    case 284:
                        {
                            // The flags are ORed into result, so flags already set by the caller
                            // stay set.
                            result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                            return VSConstants.S_OK;
                        }

                }
            }
            if (cmdGroup == VsMenus.guidStandardCommandSet97)
            {
                switch ((VSConstants.VSStd97CmdID)cmd)
                {
                    case VSConstants.VSStd97CmdID.SetStartupProject:
                        {
                            EnvDTE.DTE test = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                            try
                            {
                                // Setting a library type as the startup project is hidden. For the
                                // others, the command is hidden while the debugger is in break or
                                // run state and enabled otherwise.
                                if (GetProjectProperty("ProjectType") == "EVMERIALib" || GetProjectProperty("ProjectType") == "ES32Lib")
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                                    return VSConstants.S_OK;
                                }

                                if (Utils.Instance.DebugState == VsDebugState.Break || Utils.Instance.DebugState == VsDebugState.Run)
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                                    return VSConstants.S_OK;
                                }
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                                return VSConstants.S_OK;
                            }
                            catch
                            {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                                return VSConstants.S_OK;
                            }
                        }
                    case VSConstants.VSStd97CmdID.ProjectProperties:
                    case VSConstants.VSStd97CmdID.PropSheetOrProperties:
                        {
                            EnvDTE.DTE test = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                            try
                            {
                                // Project properties are hidden only while debugging; unlike
                                // SetStartupProject, library project types still see them.
                                if (Utils.Instance.DebugState == VsDebugState.Break || Utils.Instance.DebugState == VsDebugState.Run)
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                                    return VSConstants.S_OK;
                                }
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                                return VSConstants.S_OK;
                            }
                            catch
                            {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                                return VSConstants.S_OK;
                            }
                        }
                    case VSConstants.VSStd97CmdID.UnloadProject:
                        {
                            // Unload Project is always hidden for this node.
                            result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                            return VSConstants.S_OK;
                        }
                }
            }
            if (cmdGroup == VsMenus.guidStandardCommandSet2K)
            {
                switch ((VSConstants.VSStd2KCmdID)cmd)
                {
                    case (VSConstants.VSStd2KCmdID)VsCommands2K.CREATEFILTER:
                    case (VSConstants.VSStd2KCmdID)VsCommands2K.ADDNEWFILTER:
                        {
                            EnvDTE.DTE test = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                            try
                            {
                                // Creating or adding filters follows the same rules as
                                // SetStartupProject: hidden for library types, hidden while
                                // debugging, and enabled if the checks throw.
                                if (GetProjectProperty("ProjectType") == "EVMERIALib" || GetProjectProperty("ProjectType") == "ES32Lib")
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                                    return VSConstants.S_OK;
                                }

                                if (Utils.Instance.DebugState == VsDebugState.Break || Utils.Instance.DebugState == VsDebugState.Run)
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                                    return VSConstants.S_OK;
                                }
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                                return VSConstants.S_OK;
                            }
                            catch
                            {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                                return VSConstants.S_OK;
                            }
                        }
                }
            }
            // Every command not handled above keeps the framework's default status.
            return base.QueryStatusOnNode(cmdGroup, cmd, pCmdText, ref result);
        }

        public bool CheckToolchains(bool need_notify = true)
        {
            string projecttype = GetProjectProperty("ProjectType");
            string projecttoolchain = GetProjectProperty("ToolChain");
            // The search runs only when ToolChain is missing, empty or not a key of ToolChains. A
            // valid key returns true without checking whether that toolchain supports the project
            // type.
            if (projecttoolchain == null ||
                projecttoolchain == "" ||
                !package.toolchains_mgr.ToolChains.ContainsKey(projecttoolchain))
            {
                bool find_flag = false;
                if (!package.toolchains_mgr.NoToolsInstalled)
                {
                    // Support is matched by case-insensitive substring: project type "CPP" matches
                    // a Support of "hr32bit;cpp". The default toolchain is tried first, then the
                    // first match in dictionary order, and the match is written back to ToolChain.
                    if (package.toolchains_mgr.ToolChains[package.toolchains_mgr.DefaultTool].Support.ToUpper().Contains(projecttype.ToUpper()))
                    {
                        SetProjectProperty("ToolChain", package.toolchains_mgr.DefaultTool);
                        find_flag = true;
                    }
                    else
                    {
                        foreach (KeyValuePair<string, UserInterface.ToolChain> item in package.toolchains_mgr.ToolChains)
                        {
                            if (item.Value.Support.ToUpper().Contains(projecttype.ToUpper()))
                            {
                                SetProjectProperty("ToolChain", item.Key);
                                find_flag = true;
                                break;
                            }
                        }
                    }
                }

                // With no toolchains installed, or none whose Support matches, the message is
                // shown only when need_notify is true, and false is returned in both cases.
                if (!find_flag)
                {
                    if (need_notify)
                        this.package.ShowMessge(String.Format(IXBEREX.ProjectManager.Resources.NoInvalidToolchain, Path.GetFileNameWithoutExtension(Url)), MessageType.Information);
                    return false;
                }
                return true;
            }
            return true;
        }

        public void SetOutput(IVsOutputWindowPane output)
        {
            // Routes the framework's MSBuild logging for this project to the given output pane.
            SetOutputLogger(output);
        }

        //
        // Summary:
        //     Adds a new item to the hierarchy.
        //
        // Parameters:
        //   itemIdLoc:
        //     [in] Specifies the item identifier of the node to which to add the new item.
        //
        //   op:
        //     [in] Defines how the new item should be added.
        //
        //   itemName:
        //     [in] The name of the new item.
        //
        //   filesToOpen:
        //     [in] The number of files to open, specified by the rgpszFilesToOpen parameter.
        //
        //   files:
        //     [in, size_is(cFilesToOpen)] An array of file paths.
        //
        //   dlgOwner:
        //     [in] The handle of the Add New Item dialog box, which is the parent of any
        //     dialog boxes raised by an implementation. (Optional.)
        //
        //   editorFlags:
        //     [in] Flags to be used when opening the primary file.
        //
        //   editorType:
        //     [in] A pointer to the GUID of the editor type.
        //
        //   physicalView:
        //     [in] The physical view that should be opened.
        //
        //   logicalView:
        //     [in] A GUID that indicates the view of the project system that should be used.
        //
        //   result:
        //     [out] The result.
        //
        // Returns:
        //     A value indicating a success or failure.
        public override int AddItemWithSpecific(uint itemIdLoc, VSADDITEMOPERATION op, string itemName, uint filesToOpen, string[] files, IntPtr dlgOwner, uint editorFlags, ref Guid editorType, string physicalView, ref Guid logicalView, VSADDRESULT[] result)
        {
            // returnValue is never changed, so reaching the end always returns S_OK; every failure
            // leaves through an earlier return or an exception.
            int returnValue = VSConstants.S_OK;
            if (files == null || result == null || files.Length == 0 || result.Length == 0)
            {
                return VSConstants.E_INVALIDARG;
            }

            HierarchyNode currentNode = this.NodeFromItemId(itemIdLoc);
            if (currentNode == null)
            {
                return VSConstants.E_INVALIDARG;
            }

            // Climbs from the clicked node to the nearest node that can hold files: the project, a
            // folder, a filter, or a file node when file nodes may have children.
            while (!(currentNode is ProjectNode)
              && !(currentNode is FolderNode)
              && !(currentNode is EVMERIAFilterNode)
              && !(this.CanFileNodesHaveChilds && currentNode is FileNode))
            {
                currentNode = currentNode.Parent;
            }

            // Verify that we can use the source
            // Currently we support AddExistingFile as it is normal add command or with link
            // and Add generate new file
            switch (op)
            {
                case VSADDITEMOPERATION.VSADDITEMOP_LINKTOFILE:
                    // Linking is refused outright, while the wizard path runs with files[0] as the
                    // template and returns without any of the copying below.
                    return VSConstants.E_NOTIMPL;

                case VSADDITEMOPERATION.VSADDITEMOP_RUNWIZARD:
                    // Run the wizard
                    result[0] = this.RunWizard(currentNode, itemName, files[0], dlgOwner);
                    return VSConstants.S_OK;
            }

            VSQUERYADDFILEFLAGS[] flags = this.GetQueryAddFileFlags(files);

            // On AddNewItem then files has only one item
            string[] actualFiles = new string[files.Length];

            // An empty base directory ends the call with E_FAIL before any file is touched.
            string strBaseDir = GetBaseDirectoryForAddingFiles(currentNode);
            if (String.IsNullOrEmpty(strBaseDir))
            {
                return VSConstants.E_FAIL;
            }

            List<string> fileNames = new List<string>();
            // user selected one filter
            if (currentNode is EVMERIAFilterNode && op != VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE)
            {
                foreach (string file in files)
                {
                    string currentFileName = file;
                    fileNames.Add(currentFileName);
                }
            }
            else
            {
                for (int iFile = 0; iFile < files.Length; ++iFile)
                {
                    string newFileName = String.Empty;
                    string sourceFile = files[iFile];

                    switch (op)
                    {
                        // A clone takes its name from itemName and an open takes it from the
                        // source path; both are placed in the base directory. Any other operation
                        // leaves an empty name in the list.
                        case VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE:
                            string fileName1 = Path.GetFileName(itemName);
                            newFileName = Path.Combine(strBaseDir, fileName1);
                            break;
                        case VSADDITEMOPERATION.VSADDITEMOP_OPENFILE:
                            string fileName2 = Path.GetFileName(sourceFile);
                            newFileName = Path.Combine(strBaseDir, fileName2);
                            break;
                    }
                    fileNames.Add(newFileName);
                }
            }

            // The tracker lets listening components veto the whole batch before anything is
            // written.
            if (!this.Tracker.CanAddItems(fileNames.ToArray(), flags))
            {
                return VSConstants.E_FAIL;
            }

            // When Adding an existing Item we should not check it out from source control
            if (!this.ProjectMgr.QueryEditProjectFile(false))
            {
                throw Marshal.GetExceptionForHR(VSConstants.OLE_E_PROMPTSAVECANCELLED);
            }
            int added = 0;
            for (int iFile = 0; iFile < fileNames.Count; iFile++)
            {
                HierarchyNode child = null;
                bool overwrite = false;
                // 源项目文件
                string sourceFile = files[iFile];
                // if user choose filter, then use file name
                string newFileName = fileNames[iFile];

                // result[0] is reset for every file, so after the loop it reports only the last
                // file handled.
                result[0] = VSADDRESULT.ADDRESULT_Failure;

                child = this.FindChild(newFileName);
                if (child != null)
                {
                    // A file added onto itself is skipped with Cancel, and the loop continues with
                    // the next file.
                    if (NativeMethods.IsSamePath(sourceFile, newFileName))
                    {
                        result[0] = VSADDRESULT.ADDRESULT_Cancel;
                        continue;
                    }

                    // Prompt to overwrite or not
                    int canOverWrite = this.CanOverwriteExistingItem(sourceFile, newFileName);
                    // Only S_OK from the overwrite prompt allows the overwrite; a cancel or any
                    // other code ends the whole call without adding the remaining files.
                    if (canOverWrite == (int)OleConstants.OLECMDERR_E_CANCELED)
                    {
                        result[0] = VSADDRESULT.ADDRESULT_Cancel;
                        return canOverWrite;
                    }
                    else if (canOverWrite == VSConstants.S_OK)
                    {
                        overwrite = true;
                    }
                    else
                    {
                        return canOverWrite;
                    }
                }

                // When the source and target are the same, we do not have to copy the file
                if (!NativeMethods.IsSamePath(sourceFile, newFileName))
                {
                    // Check existence of the file
                    if (!overwrite && File.Exists(newFileName))
                    {
                        string message = string.Format(CultureInfo.CurrentCulture, SR.GetString(SR.FileAlreadyExists, CultureInfo.CurrentUICulture), newFileName);
                        string title = string.Empty;
                        OLEMSGICON icon = OLEMSGICON.OLEMSGICON_QUERY;
                        OLEMSGBUTTON buttons = OLEMSGBUTTON.OLEMSGBUTTON_YESNO;
                        OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST;
                        int messageboxResult = VsShellUtilities.ShowMessageBox(this.Site, message, title, icon, buttons, defaultButton);
                        if (messageboxResult == NativeMethods.IDNO)
                        {
                            result[0] = VSADDRESULT.ADDRESULT_Cancel;
                            return (int)OleConstants.OLECMDERR_E_CANCELED;
                        }
                    }

                    IVsFileChangeEx fileChange = this.Site.GetService(typeof(SVsFileChangeEx)) as IVsFileChangeEx;

                    if (fileChange == null)
                    {
                        throw new InvalidOperationException();
                    }

                    try
                    {
                        // Change notifications for the target are turned off while it is written,
                        // so the shell does not report the write as an outside edit. The finally
                        // block turns them back on even if the copy throws.
                        ErrorHandler.ThrowOnFailure(fileChange.IgnoreFile(0, newFileName, 1));

                        // Clones go through template token replacement; existing files are copied
                        // byte for byte from their path.
                        if (op == VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE)
                            AddFileFromTemplate(sourceFile, newFileName);
                        else
                            PackageUtilities.CopyUrlToLocal(new Uri(sourceFile), newFileName);
                    }
                    finally
                    {
                        ErrorHandler.ThrowOnFailure(fileChange.IgnoreFile(0, newFileName, 0));
                    }//end of try-finally
                }

                if (overwrite)
                {
                    // An overwrite reuses the existing node instead of adding a second one with
                    // the same path.
                    this.OverwriteExistingItem(child);
                }
                else
                {
                    this.AddNewFileNodeToHierarchy(currentNode, newFileName);
                }

                result[0] = VSADDRESULT.ADDRESULT_Success;

                // Successful targets are packed at the front of actualFiles, so skipped files
                // leave empty slots at the end, which the open loop below passes over.
                actualFiles[added++] = newFileName;
            }

            // Notify the listeners that a new file was added
            if (added > 0) currentNode.OnItemsAppended(currentNode);

            // Files are opened only when the DoOpen flag is set and filesToOpen is at least the
            // number of files passed in.
            if ((editorFlags & (uint)__VSSPECIFICEDITORFLAGS.VSSPECIFICEDITOR_DoOpen) != 0)
            {
                if (actualFiles.Length <= filesToOpen)
                {
                    for (int iFile = 0; iFile < filesToOpen; ++iFile)
                    {
                        if (!String.IsNullOrEmpty(actualFiles[iFile]))
                        {
                            string path = actualFiles[iFile];
                            HierarchyNode child = this.FindChild(path);
                            if (child != null)
                            {
                                IVsWindowFrame frame;
                                // An empty editor GUID opens the file in its default editor; any
                                // other GUID opens it with the requested editor and views. A
                                // returned frame is then shown.
                                if (editorType == Guid.Empty)
                                {
                                    // Open the item using the standard editor
                                    Guid view = Guid.Empty;
                                    ErrorHandler.ThrowOnFailure(this.OpenItem(child.ID, ref view, IntPtr.Zero, out frame));
                                }
                                else
                                {
                                    ErrorHandler.ThrowOnFailure(this.OpenItemWithSpecific(child.ID, editorFlags, ref editorType, physicalView, ref logicalView, IntPtr.Zero, out frame));
                                }
                                if (frame != null)
                                {
                                    ErrorHandler.ThrowOnFailure(frame.Show());
                                }
                            }

                        }
                    }
                }
            }

            return returnValue;
        }

        protected override void AddNewFileNodeToHierarchy(HierarchyNode parentNode, string fileName)
        {
            if (parentNode == null)
            {
                // A null parent is rejected up front because the node is attached to it and its
                // type decides which kind of node is created.
                throw new ArgumentNullException("parentNode");
            }

            HierarchyNode currentNode;

            // Under a file node, when children are allowed, the new file becomes a dependent item
            // that records the parent's Include value as DependentUpon.
            if (this.CanFileNodesHaveChilds && (parentNode is FileNode || parentNode is DependentFileNode))
            {
                currentNode = CreateDependentFileNode(fileName);
                currentNode.ItemNode.SetMetadata(ProjectFileConstants.DependentUpon, parentNode.ItemNode.GetMetadata(ProjectFileConstants.Include));

                // The name relation is set when both nodes have the same relational name, compared
                // without regard to case.
                if (!currentNode.HasParentNodeNameRelation && String.Compare(currentNode.GetRelationalName(), parentNode.GetRelationalName(), StringComparison.OrdinalIgnoreCase) == 0)
                {
                    currentNode.HasParentNodeNameRelation = true;
                }
            }
            else
            {
                currentNode = CreateFileNode(fileName);
            }
            parentNode.AddChild(currentNode);
            // if user selected filter, then add it to virtual filter
            if (parentNode is EVMERIAFilterNode)
            {
                // The filter's name is stored as Filter metadata; on reload GetItemParentNode
                // reads it back to place the file under the filter instead of under its disk
                // folder.
                currentNode.ItemNode.SetMetadata("Filter", parentNode.VirtualNodeName);
            }
            // The tracker is told only after the node is in the tree and has any Filter metadata.
            this.Tracker.OnItemAdded(fileName, VSADDFILEFLAGS.VSADDFILEFLAGS_NoFlags);

        }

        protected override bool FilterItemTypeToBeAddedToHierarchy(string itemType)
        {
            if (String.Compare(itemType, ProjectFileConstants.Reference, StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(itemType, ProjectFileConstants.ProjectReference, StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(itemType, ProjectFileConstants.COMReference, StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(itemType, ProjectFileConstants.Folder, StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(itemType, ProjectFileConstants.WebReference, StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(itemType, ProjectFileConstants.WebReferenceFolder, StringComparison.OrdinalIgnoreCase) == 0
                ) // hide the folder item, the folders will still be shown because they will be added and shown explicitly
            {
                return true;
            }

            // Filter items are also kept out of the ordinary item pass because ProcessFilters
            // builds their nodes separately.
            if (String.Compare(itemType, "Filter", StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            return false;
        }

        protected override HierarchyNode GetItemParentNode(Microsoft.Build.Evaluation.ProjectItem item)
        {
            HierarchyNode parent = this;

            string itemPath = item.EvaluatedInclude;
            // Filter metadata takes priority over the file's location on disk, and an empty Filter
            // value leaves the file at the project root.
            if (item.HasMetadata(@"Filter"))
            {
                itemPath = item.GetMetadataValue(@"Filter");
                if (itemPath.Length > 0)
                {
                    parent = CreateFilterNodes(itemPath);
                }
            }
            else
            {
                // Without metadata, the folder comes from the include path: "src\a.c" goes under
                // folder "src", while "a.c" gives an empty directory and stays at the root.
                itemPath = Path.GetDirectoryName(itemPath);
                if (itemPath.Length > 0)
                {
                    parent = CreateFolderNodes(itemPath);
                }
            }
            return parent;

        }

        protected override HierarchyNode AddIndependentFileNode(Microsoft.Build.Evaluation.ProjectItem item)
        {
            // Routing load-time items through GetItemParentNode is what puts saved files back
            // under their filters.
            HierarchyNode node = GetItemParentNode(item);
            return AddFileNodeToNode(item, node);
        }

        public ProjectElement AddFilterToMSBuild(string filter)
        {
            ProjectElement newItem;
            // A rooted path is first made relative to BaseURI, and the item is written to the
            // project file with item type "Filter".
            filter = PackageUtilities.MakeRelativeIfRooted(filter, BaseURI);
            newItem = CreateMsBuildFileItem(filter, "Filter");
            return newItem;
        }

        public HierarchyNode CreateFilterNode(string path)
        {
            // This overload always writes a new Filter item and neither checks for an existing one
            // nor attaches the node; VerifySubFilterExists does both.
            ProjectElement element = AddFilterToMSBuild(path);
            EVMERIAFilterNode native = CreateFilterNode(path, element);
            return native;
        }

        public EVMERIAFilterNode CreateFilterNode(string path, ProjectElement element)
        {
            // Only wraps the element in a filter node; the caller must add the node to a parent.
            EVMERIAFilterNode filter = new EVMERIAFilterNode(this, path, element);
            return filter;
        }

        public EVMERIAFilterNode VerifySubFilterExists(string path, HierarchyNode parent)
        {
            EVMERIAFilterNode filter = null;
            uint filterItemID;

            // The lookup key is the absolute URL made from BaseURI and the filter path, which
            // ParseCanonicalName resolves to an item id, or to VSITEMID_NIL when there is no node
            // yet.
            Microsoft.VisualStudio.Shell.Url url = new Microsoft.VisualStudio.Shell.Url(BaseURI, path);
            string filterCanonicalName = url.AbsoluteUrl;

            ParseCanonicalName(filterCanonicalName, out filterItemID);

            if (filterItemID != VSConstants.VSITEMID_NIL)
            {
                // filter has already been created
                filter = (EVMERIAFilterNode)NodeFromItemId(filterItemID);
            }

            // A null path or a null parent with no existing node makes the method return null
            // without creating anything.
            if (filter == null && path != null && parent != null)
            {

                // filter has not been created
                ProjectElement element = null;
                // The filter can exist in the MSBuild file without a node yet, for example while
                // loading. It is reused here so no duplicate Filter item is written. The match
                // ignores case and any trailing separator (a backslash on Windows).
                foreach (Microsoft.Build.Evaluation.ProjectItem item in BuildProject.GetItems("Filter"))
                {
                    if (String.Compare(item.EvaluatedInclude.TrimEnd(Path.DirectorySeparatorChar), path.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // filter exists, just doesn't have node
                        element = new ProjectElement(this, item, false);
                        break;
                    }
                }
                if (element == null)
                    element = AddFilterToMSBuild(path);

                filter = CreateFilterNode(path, element);

                // A new filter node is attached under the parent passed in, so creating nested
                // filters level by level builds the tree from the top down.
                parent.AddChild(filter);
            }

            return filter;
        }
        /// <summary>
        /// Each part is added as a prefix ending in the path separator (a backslash on Windows), so
        /// "a\b" checks "a\" and then "a\b\". Empty parts from doubled or trailing separators are
        /// skipped. An empty path returns the project node itself.
        /// </summary>
        public override HierarchyNode CreateFilterNodes(string path)
        {
            // We allow the user to type in a path containing '\\'.
            string[] parts = path.Split(Path.DirectorySeparatorChar);
            // The path is rebuilt one level at a time, with curParent moving down as it goes, so
            // each level's node becomes the parent of the next one.
            path = String.Empty;
            HierarchyNode curParent = this;
            for (int i = 0; i < parts.Length; i++)
            {
                // Folder names need the trailing backslash so they are the same as the
                // ones generated by MSBuild.  This is important when trying to 
                // find a match for a folder based on the folder name computed from MSBuild items.
                // It is also important because VS sometimes passes the same path to this function with and without
                // the trailing slash.
                if (0 < parts[i].Length)
                {
                    path += parts[i] + Path.DirectorySeparatorChar;
                    // For "a\b" the first call finds or makes "a\" under the project, and the
                    // second finds or makes "a\b\" under that node.
                    curParent = VerifySubFilterExists(path, curParent);
                }
            }
            return curParent;
        }
        protected internal override void ProcessFilters()
        {
            // Process Filter items. We should do this only once, but if the filter list
            // is changed, re-create the filter nodes
            ICollection<Microsoft.Build.Evaluation.ProjectItem> originalList = this.BuildProject.GetItems("Filter");
            // The Filter items are copied into a separate list first, so any Filter items that
            // CreateFilterNodes adds for missing parent levels are not themselves visited in this
            // loop.
            List<Microsoft.Build.Evaluation.ProjectItem> filterList = new List<Microsoft.Build.Evaluation.ProjectItem>();
            foreach (Microsoft.Build.Evaluation.ProjectItem item in originalList)
            {
                filterList.Add(item);
            }
            foreach (Microsoft.Build.Evaluation.ProjectItem item in filterList)
            {
                // Nested entries such as "a\b\" create or reuse every level above them, so the
                // order of the items in the project file does not matter.
                string name = item.EvaluatedInclude;

                // create node for filter
                // The method will create missing nodes up the 
                // hierarchy so the parentHierachy.ParseCanonicalName() 
                // will succeed
                CreateFilterNodes(name);
            }
        }

        protected override int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (cmdGroup == GuidList.guidProjectManagerCmdSet)
            {
                switch (cmd)
                {
                    // Command 283 of the package's command set runs AddNewFilter; every other
                    // command goes to the base handler.
                    case 283:
                        {
                            this.AddNewFilter();
                            return VSConstants.S_OK;
                        }
                }
            }
            return base.ExecCommandOnNode(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut);
        }

        public EVMERIAProjectConfig GetProjectConfig()
        {
            IVsCfg pCfg;
            // Returns the fixed "Debug" configuration with an empty platform, whatever
            // configuration is active, which is the same object the debug and download methods
            // use.
            this.ConfigProvider.GetCfgOfName("Debug", string.Empty, out pCfg);
            EVMERIAProjectConfig config = (EVMERIAProjectConfig)pCfg;

            return config;
        }
    }
}
