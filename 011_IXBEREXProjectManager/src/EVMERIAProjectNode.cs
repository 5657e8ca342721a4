/*
 * Extends the MPF ProjectNode for projects built around a selected chip and its C, C++ and
 * assembly sources. File nodes pass through CreateFileNode and RemoveChild, which keep source_list
 * in step with the language service and CodeFileList in step with the package's memory assignment.
 * AddItem, SetEditLabel and the duplicate checks reject bad or clashing names before the base add
 * or rename runs. The duplicate checks skip ids in cuted_map, which the cut, copy and paste
 * overrides fill and clear in a fixed order. Virtual "Filter" items form a second tree next to
 * real folders, built at load time by ProcessFilters and GetItemParentNode and written back
 * through the Filter metadata. Command status, property pages and tool chain choice depend on the
 * ProjectType property and on the debug engine's current state.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.XPath;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MSBuild = Microsoft.Build.Evaluation;


using Microsoft.VisualStudio.Project;
using System.Runtime.CompilerServices;


namespace IXBEREX.ProjectManager
{
    using Configuration;
    using Win32;
    using Microsoft.Build.Utilities;
    using Microsoft.Build.Evaluation;
    using System.Diagnostics;
    using EnvDTE80;
    using EnvDTE;
    using Microsoft.VisualStudio.TextManager.Interop;

    /// <summary>
    /// This is the first node that is added to the hierarchy.
    /// All other nodes are children of this node.
    /// </summary>
    [CLSCompliant(false)]
    [ComVisible(true)]
    public class EVMERIAProjectNode : ProjectNode
    {
        /// <summary>
        /// HRESULT that CanOverwriteExistingItem returns when the user cancels; AddItemWithSpecific
        /// compares against it and also returns it when the user declines to overwrite a file on
        /// disk. The unchecked cast keeps the 32-bit pattern as a negative int.
        /// </summary>
        private const int OLECMDERR_E_CANCELED = unchecked((int)0x80040103);

        /// <summary>
        /// Owning package, the source of the compiler, the shared chip_config, toolchains_mgr,
        /// IsInvalidName, ShowMessge and ReBindMemoryAssign used throughout this class.
        /// </summary>
        private ProjectManagerPackage package;
        /// <summary>
        /// Backing field for both ImageIndex and ImgIndex; the constructor sets it and ImgIndex can
        /// change it later.
        /// </summary>
        internal int imageIndex;
        /// <summary>
        /// Static, so the embedded bitmap is read once for the type; each instance copies its
        /// images into its own ImageHandler in the constructor.
        /// </summary>
        static ImageList imageList = Utilities.GetImageList(typeof(EVMERIAProjectNode).Assembly.GetManifestResourceStream("IXBEREX.ProjectManager.Resources.pro.bmp"));
        /// <summary>
        /// Full paths of every .c, .h and .cpp file node, added in CreateFileNode and removed in
        /// RemoveChild; after each change the whole list is sent to the language service under this
        /// project's Url.
        /// </summary>
        public List<string> source_list = null;
        #region Properties
        /// <summary>
        /// User include paths for the language service; Close clears it, so it must already be
        /// assigned when Close runs.
        /// </summary>
        public List<string> user_include = null;
        /// <summary>
        /// Rebuilt from scratch by SetMacro; an entry starting with "@" marks a name to undefine.
        /// Close clears it, so SetMacro must have run before Close.
        /// </summary>
        public List<string> macro_list = null;
        /// <summary>
        /// Replaced with a new empty list each time AddFolderFromOtherProject runs.
        /// </summary>
        private List<uint> added_map = null;
        /// <summary>
        /// System search directories for the language service; Close clears it and sends the empty
        /// list, so it must be assigned by then.
        /// </summary>
        public List<string> sys_include = null;
        /// <summary>
        /// File names without directory of every .c and .S node; each add or remove is followed by
        /// package.ReBindMemoryAssign. Because only names are stored, Remove drops the first
        /// matching name.
        /// </summary>
        public List<string> CodeFileList;

        /// <summary>
        /// Returns imageIndex, so the hierarchy shows the index set in the constructor or through
        /// ImgIndex.
        /// </summary>
        public override int ImageIndex
        {
            get { return imageIndex; }
        }
        public int ImgIndex
        {
            get { return imageIndex; }
            set { imageIndex = value; }
        }
        #endregion

        /// <summary>
        /// Node-local chip table read by SetFileProcessor and SetMacro; CreateFileNode and
        /// SetBuildInfo use package.chip_config instead.
        /// </summary>
        private ChipConfig chip_config = new ChipConfig();
        private DebugConfig debug_config = new DebugConfig();
        /// <summary>
        /// Receives the processor value in SetFileProcessor and SetMacro.
        /// </summary>
        private CompileOption compile_option = new CompileOption();
        /// <summary>
        /// Item ids of file nodes picked by the last Cut. IsFileExsit and IsSourceFileExsit skip
        /// these ids, so a cut file does not clash with its own name during the paste. Copy clears
        /// the list, and so does the end of a paste.
        /// </summary>
        private List<uint> cuted_map = new List<uint>();
        #region Constructor
        /// <summary>
        /// Constructor for the ProjectNode
        /// </summary>
        public EVMERIAProjectNode(ProjectManagerPackage package)
        {
            // Stored first because CreateFileNode, which reads package, can run as soon as items
            // are loaded.
            this.package = package;
           
            // Created here because CreateFileNode appends to it for each loaded source file; the
            // include and macro lists stay null here.
            source_list = new List<string>();
            
            this.CodeFileList = new List<string>();
            // Default index into this node's image list; ImgIndex can change it afterwards.
            this.imageIndex = 52;
            // Every image of the static strip is appended to this instance's ImageHandler, so the
            // node's image indexes can point at the bitmap's images.
            foreach (System.Drawing.Image image in imageList.Images)
            {
                this.ImageHandler.AddImage(image);
            }

            // Lets the project designer host the pages returned by
            // GetConfigurationIndependentPropertyPages and GetPriorityProjectDesignerPages.
            this.SupportsProjectDesigner = true; 
        }
        #endregion

        /// <summary>
        /// Gets the project guid.
        /// </summary>
        public override Guid ProjectGuid
        {
            get { return GuidList.guidEVMERIAProjectFactory; }
        }

        /// <summary>
        /// Gets the name of the project type.
        /// </summary>
        public override string ProjectType
        {
            get { return "EVMERIAProjectType"; }
        }

        /// <summary>
        /// Creates the target file from the template file, replacing its tokens.
        /// </summary>
        /// <param name="source">Absolute path to the source file</param>
        /// <param name="target">Absolute path to the target file</param>
        public override void AddFileFromTemplate(string source, string target)
        {
            // AddItemWithSpecific calls this for VSADDITEMOP_CLONEFILE; Reset runs right after
            // each UntokenFile call, before the next template is processed.
            FileTemplateProcessor.UntokenFile(source, target);
            FileTemplateProcessor.Reset();
        }

        protected override ConfigProvider CreateConfigProvider()
        {
            // The "Debug" configuration from this provider is later cast to EVMERIAProjectConfig
            // by StartDebugWithoutDownload, DownloadHexAndConfig and GetProjectConfig.
            return new EVMERIAConfigProvider(this);
        }

        protected override ReferenceContainerNode CreateReferenceContainerNode()
        {
            // Returns null, so no reference container node is supplied for this project type.
            return null;
        }

        /// <summary>
        /// Create an instance of FileNode.
        /// </summary>
        /// <param name="item">Corresponding MSBuild item for the node.</param>
        /// <returns>FileNode added.</returns>
        public override FileNode CreateFileNode(ProjectElement item)
        {
            // The extension is compared in upper case, so "main.c" and "MAIN.C" match. Tracing it:
            // "main.c" goes into both source_list and CodeFileList; "util.h" only into
            // source_list; "start.s" only into CodeFileList; "lib.o" into neither.
            EVMERIAFileNode node = new EVMERIAFileNode(this, item);
            string filefullpath = item.GetFullPathForElement();
            string ext = FilePathUtilities.GetFileExtension(filefullpath);
            if (ext.ToUpper() == ".C" || ext.ToUpper() == ".H" || ext.ToUpper() == ".CPP")
            {
                source_list.Add(filefullpath);
                // Sends the full list each time, not just the new path.
                EvnoDex.EVMERIALanguageService.SetProjectFiles(this.Url, source_list);
            }
            try
            {
                // The ninth entry of the chip info for the ChipType property becomes the node's
                // processor. Any exception from the property read, the lookup or the indexing is
                // swallowed, leaving the processor unset; the node is still returned.
                node.SetProcessor(this.package.chip_config.GetChipInfo(GetProjectProperty("ChipType"))[8]);
            }
            catch
            { }
            if (ext.ToUpper() == ".C" || ext.ToUpper() == ".S")
            {
                // Only the file name is kept, so two .c files with the same name in different
                // folders would give two equal entries.
                this.CodeFileList.Add(Path.GetFileName(filefullpath));
                package.ReBindMemoryAssign();
            }
            return node;
        }

        /// <summary>
        /// Walk the subitems of the project and add new FileNode objects.
        /// </summary>
        /// <param name="path">The path to be used.</param>
        /// <param name="element">The element to be added.</param>
        /// <returns>A new FolderNode that has been added to the project.</returns>
        protected internal override FolderNode CreateFolderNode(string path, ProjectElement element)
        {
            // Only builds the node; the caller attaches it to a parent.
            EVMERIAFolderNode node = new EVMERIAFolderNode(this, path, element);
            return node;
        }

        /// <summary>
        /// Add an item to the hierarchy based on the item path.
        /// </summary>
        public override int AddItem(uint itemIdLoc, VSADDITEMOPERATION op, string itemName, uint filesToOpen, string[] files, System.IntPtr dlgOwner, VSADDRESULT[] result)
        {
            //name filter
            string itemtoadd = "";
            // The name to check is itemName when given, else the file name of the first path. If
            // it ends up empty, all three checks are skipped and the base add runs.
            if (null != itemName)
                itemtoadd = itemName;
            else if (files.Length > 0)
            {
                itemtoadd = Path.GetFileName(files[0]);
            }
            if (itemtoadd != "")
            {
                // IsInvalidName returning false counts as a rejected name here (second argument
                // false for files, true in SetEditLabel). After the message the method returns
                // S_OK without calling base, so nothing is added and the shell sees no error.
                if (!package.IsInvalidName(itemtoadd, false))
                {
                    System.Windows.Forms.MessageBox.Show(Resources.InvalidFileName, Resources.AppName);
                    return VSConstants.S_OK;
                }

                //checking file exist
                if (IsFileExsit(itemtoadd))
                {
                    System.Windows.Forms.MessageBox.Show(Resources.FileExsit, Resources.AppName);
                    return VSConstants.S_OK;
                }

                //checking source file(.c, .ASM, .S) exist
                if (IsSourceFileExsit(itemtoadd))
                {
                    System.Windows.Forms.MessageBox.Show(Resources.CSFileExsit, Resources.AppName);
                    return VSConstants.S_OK;
                }
            }

            // Reached only when the name passed every check or no name could be taken.
            return base.AddItem(itemIdLoc, op, itemName, filesToOpen, files, dlgOwner, result);
        }

        protected override ProjectElement AddFileToMsBuild(string file)
        {
            return base.AddFileToMsBuild(file);
        }

        /// <summary>
        /// Case-insensitive extension test: "lib.A" and "x.hrlib" give true, while headers such as
        /// "x.h" give false.
        /// </summary>
        public override bool IsCodeFile(string fileName)
        {
            string fileext = FilePathUtilities.GetFileExtension(fileName);

            if (fileext.ToUpper() == ".C" || fileext.ToUpper() == ".ASM" || fileext.ToUpper() == ".OBJ" || fileext.ToUpper() == ".S" || fileext.ToUpper() == ".HRLIB" || 
                fileext.ToUpper() == ".O" || fileext.ToUpper() == ".CPP" || fileext.ToUpper() == ".A")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called by the project to remove the node from the hierarchy and do
        /// additional work associated with removing a file.
        /// </summary>
        /// <param name="node">The node to remove.</param>
        public override void RemoveChild(HierarchyNode node)
        {
            // The base removal runs first, then the node's MSBuild path drives the same extension
            // rules as CreateFileNode to undo its bookkeeping.
            base.RemoveChild(node);
            string filefullpath = node.ItemNode.GetFullPathForElement();
            string ext = FilePathUtilities.GetFileExtension(filefullpath);
            if (ext.ToUpper() == ".C" || ext.ToUpper() == ".H" || ext.ToUpper() == ".CPP")
            {
                // List.Remove drops the first entry equal to the path, compared case-sensitively
                // as an ordinal string.
                source_list.Remove(filefullpath);
                EvnoDex.EVMERIALanguageService.SetProjectFiles(this.Url, source_list);
            }

            if (ext.ToUpper() == ".C" || ext.ToUpper() == ".S")
            {
                this.CodeFileList.Remove(Path.GetFileName(filefullpath));
                package.ReBindMemoryAssign();
            }
            // Removing a source or object file triggers an MSBuild Clean. This list lacks ".A",
            // which IsCodeFile accepts, so removing an archive does not clean.
            if (ext.ToUpper() == ".C" || ext.ToUpper() == ".ASM" || ext.ToUpper() == ".OBJ" || ext.ToUpper() == ".S" || ext.ToUpper() == ".HRLIB" || 
                ext.ToUpper() == ".O" || ext.ToUpper() == ".CPP")
            {
                this.Clean();
            }
        }

        /// <summary>
        /// Get the Guid array of configuration independent property pages
        /// </summary>
        /// <returns>Array of Guid containing the configuration independent property pages</returns>
        protected override Guid[] GetConfigurationIndependentPropertyPages()
        {
            // Page order is General, Device, Debug, Compile, MemoryAssignment. Debug is left out
            // for ES32Lib and EVMERIALib, and MemoryAssignment appears only for HR32Bit and CPP.
            // For "CPP" all five are shown; for "EVMERIALib" only General, Device and Compile.
            List<Guid> guids = new List<Guid>();
            guids.Add(typeof(GeneralPropertyDesigner).GUID);
            guids.Add(typeof(DevicePropertyDesigner).GUID);
            if (GetProjectProperty("ProjectType") != "ES32Lib" && GetProjectProperty("ProjectType") != "EVMERIALib")
                guids.Add(typeof(DebugPropertyDesigner).GUID);
            guids.Add(typeof(CompilePropertyPage).GUID);
            if (GetProjectProperty("ProjectType") == "HR32Bit" || GetProjectProperty("ProjectType") == "CPP")
                guids.Add(typeof(MemoryAssignmentDesigner).GUID);
            return guids.ToArray();
        }

        /// <summary>
        /// Gets the priority page.
        /// </summary>
        /// <returns>Guid[] which the first cell contains the Guid of the General Property designer</returns>
        protected override Guid[] GetPriorityProjectDesignerPages()
        {
            // Builds exactly the same list as GetConfigurationIndependentPropertyPages, so the
            // designer's priority pages match the independent pages; a change to one needs the
            // same change in the other.
            List<Guid> guids = new List<Guid>();
            guids.Add(typeof(GeneralPropertyDesigner).GUID);
            guids.Add(typeof(DevicePropertyDesigner).GUID);
            if (GetProjectProperty("ProjectType") != "ES32Lib" && GetProjectProperty("ProjectType") != "EVMERIALib")
                guids.Add(typeof(DebugPropertyDesigner).GUID);
            guids.Add(typeof(CompilePropertyPage).GUID);
            if (GetProjectProperty("ProjectType") == "HR32Bit" || GetProjectProperty("ProjectType") == "CPP")
                guids.Add(typeof(MemoryAssignmentDesigner).GUID);
            return guids.ToArray();
        }

        public override int Save(string fileToBeSaved, int remember, uint formatIndex)
        {
            return base.Save(fileToBeSaved, remember, formatIndex);
        }

        protected override int SaveAs(string newFileName)
        {
            return base.SaveAs(newFileName);
        }

        public override int SaveCompleted(string filename)
        {
            return base.SaveCompleted(filename);
        }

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
            return base.Build(vsopts,config,output,target);
        }

        protected internal override void SetConfiguration(string config)
        {
            base.SetConfiguration(config);
        }
        #region EVMERIA Interface

        /// <summary>
        /// Close project.
        /// </summary>
        /// <returns></returns>
        public override int Close()
        {
            // Each list is cleared and then sent for this Url, so the language service holds no
            // data for the project before base Close runs. All four lists must be non-null here;
            // only source_list is created in the constructor.
            source_list.Clear();
            EvnoDex.EVMERIALanguageService.SetProjectFiles(this.Url, source_list);
            user_include.Clear();
            EvnoDex.EVMERIALanguageService.SetUserPath(this.Url, user_include);
            macro_list.Clear();
            EvnoDex.EVMERIALanguageService.SetMacros(this.Url, macro_list);
            sys_include.Clear();
            EvnoDex.EVMERIALanguageService.SetSearchDirectories(this.Url, sys_include);
            return base.Close();
        }

        /// <summary>
        /// Set project build info.
        /// </summary>
        public void SetBuildInfo()
        {
            // ChipType picks the chip, and the ninth entry of its info becomes the shared
            // compiler's processor.
            string chip_name = GetProjectProperty("ChipType");
            package.compiler.Processor = package.chip_config.GetChipInfo(chip_name)[8];
            string OutputPath = GetProjectProperty("TargetPath", false);
            if (OutputPath == null)
                OutputPath = "";
            // A path without a drive colon is taken as relative to the project folder: "out\bin"
            // becomes ProjectFolder\out\bin, "C:\build" is kept, and a missing property gives the
            // project folder itself.
            if (!OutputPath.Contains(":"))
                OutputPath = Path.Combine(this.ProjectFolder, OutputPath);

            // The output path and the project file Url are published together on
            // Compiler.Configuration.
            Compiler.Configuration.OutputPath = OutputPath;
            Compiler.Configuration.project_path = Url;
        }

        /// <summary>
        /// Clean output.
        /// </summary>
        public void Clean()
        {
            // Runs the MSBuild "Clean" target; RemoveChild calls this after a code or object file
            // is removed.
            this.InvokeMsBuild("Clean");
        }

        public void StartDebugWithoutDownload()
        {
            // Looks up the "Debug" configuration for the empty platform name; the cast assumes the
            // provider from CreateConfigProvider returned an EVMERIAProjectConfig.
            IVsCfg config;
            this.ConfigProvider.GetCfgOfName("Debug", string.Empty, out config);
            EVMERIAProjectConfig mycfg = (EVMERIAProjectConfig)config;
            // Must be set before DebugLaunch, since the launch reads the flag on the same config
            // object.
            mycfg.NoDownload = true;
            mycfg.DebugLaunch(0);
        }

        public void DownloadHexAndConfig()
        {
            IVsCfg config;
            this.ConfigProvider.GetCfgOfName("Debug", string.Empty, out config);
            EVMERIAProjectConfig mycfg = (EVMERIAProjectConfig)config;
            // Uses the same "Debug" configuration lookup as StartDebugWithoutDownload, then calls
            // DownloadHex with argument 0.
            mycfg.DownloadHex(0);
        }
        /// <summary>
        /// Set files processor.
        /// </summary>
        /// <param name="chip"></param>
        public void SetFileProcessor(string chip)
        {
            // Uses this node's own chip_config and updates compile_option, then every file node.
            // Only exact EVMERIAFileNode entries are touched.
            string[] chip_info = this.chip_config.GetChipInfo(chip);
            this.compile_option.Processor = chip_info[8];
            // Item ids are probed from 1 through Count inclusive; slots that return null are
            // skipped.
            for (uint i = 1; i <= this.ItemIdMap.Count; ++i)
            {
                if (null != this.ItemIdMap[i] && typeof(EVMERIAFileNode) == this.ItemIdMap[i].GetType())
                {
                    EVMERIAFileNode node = this.ItemIdMap[i] as EVMERIAFileNode;
                    node.SetProcessor(chip_info[8]);
                }
            }
        }
        #endregion

        #region Override Function

        /// <summary>
        /// Set project macro.
        /// </summary>
        /// <param name="chip"></param>
        public void SetMacro(string chip)
        {
            //EVMERIA processor
            string[] chip_info = this.chip_config.GetChipInfo(chip);
            // Same ninth chip-info entry as in SetFileProcessor, stored on compile_option before
            // the macros are rebuilt.
            this.compile_option.Processor = chip_info[8];

            //Macro
            this.macro_list = new List<string>();
            // HR32Bit and CPP projects take defines and undefines from the GCC properties; every
            // other type gets a processor macro plus PredefinitionMacro.
            if (GetProjectProperty("ProjectType") == "HR32Bit" || GetProjectProperty("ProjectType") == "CPP")
            {
                string str_define = GetProjectProperty("GCCCDefine", false);
                if (str_define == null)
                    str_define = "";
                // Entries are not trimmed, and splitting an empty string yields one empty entry.
                // For GCCCDefine "A=1,B" and GCCCUndefine "C" the list becomes "A=1", "B", "@C".
                string[] arr_temp = str_define.Split(',');
                foreach (string temp in arr_temp)
                {
                    this.macro_list.Add(temp);
                }

                string str_undef = GetProjectProperty("GCCCUndefine", false);
                if (str_undef == null)
                    str_undef = "";
                // Unlike the defines, the undefine string is trimmed and skipped when empty, so no
                // lone "@" entry is added.
                str_undef = str_undef.Trim();
                if (str_undef != "")
                {
                    string[] arr_undef = str_undef.Split(',');
                    foreach (string temp in arr_undef)
                    {
                        this.macro_list.Add("@" + temp);
                    }
                }
            }
            else
            {
                // For processor name "P1" this adds "__IXRIDEX_P1__".
                this.macro_list.Add("__IXRIDEX_" + chip_info[8] + "__");
                string str = GetProjectProperty("PredefinitionMacro", false);
                if (str == null)
                    str = "";
                // "X, Y" keeps the leading space in " Y", and an empty property adds one empty
                // entry after the processor macro.
                string[] temp = str.Split(',');
                foreach (string s in temp)
                {
                    this.macro_list.Add(s);
                }
            }
            // The full rebuilt list for this project Url is sent in one call.
            EvnoDex.EVMERIALanguageService.SetMacros(this.Url, this.macro_list);
        }

        public override int SetEditLabel(string label)
        {
            // Labels longer than 100 characters are refused with S_FALSE before the name check
            // runs.
            if (label.Length > 100)
            {
                MessageBox.Show(Resources.LongName, Resources.AppName);
                return VSConstants.S_FALSE;
            }
            // A local package taken from ProjectMgr.Package hides the field for the rest of this
            // method.
            ProjectManagerPackage package = this.ProjectMgr.Package as ProjectManagerPackage;
            // A false result from IsInvalidName, here with true as its second argument, refuses
            // the rename; S_FALSE leaves the old label in place.
            if (!package.IsInvalidName(label, true))
            {
                System.Windows.Forms.MessageBox.Show(Resources.InvalidProjectName, Resources.AppName);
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
            // A fresh empty list is set before the base folder copy starts.
            added_map = new List<uint>();
            base.AddFolderFromOtherProject(folderToAdd, targetNode);
        }

        
        //checking file exist
        public bool IsFileExsit(string filename, string origin = "")
        {
            // Names are compared case-insensitively across the whole project, whatever folder or
            // filter holds the file. Ids still in cuted_map are ignored. origin is the caption
            // being renamed, so a node never conflicts with itself. Because GetType is compared
            // exactly, only EVMERIAFileNode instances count and null map slots are skipped.
            for (uint index = 1; index <= this.ItemIdMap.Count; ++index)
            {
                if (this.cuted_map.Contains(index))
                    continue;
                if (null != this.ItemIdMap[index] && typeof(EVMERIAFileNode) == this.ItemIdMap[index].GetType())
                {
                    EVMERIAFileNode node = this.ItemIdMap[index] as EVMERIAFileNode;
                    // When renaming "a.c" to "A.C" with origin "a.c", the only matching node is
                    // the one being renamed, so its caption equals origin, it is skipped and the
                    // result is false.
                    if (node.Caption.ToUpper() != origin.ToUpper() &&
                        node.Caption.ToUpper() == filename.ToUpper())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool IsSourceFileExsit(string filename, string origin = "")
        {
            // Names whose extension is not .s, .c or .asm (any case) skip the scan and give false.
            bool exsit = false;
            bool newfile = false;

            if (Path.GetExtension(filename).ToUpper() == ".S" ||
                Path.GetExtension(filename).ToUpper() == ".C" ||
                Path.GetExtension(filename).ToUpper() == ".ASM")
            {
                newfile = true;
            }

            if (newfile)
            {
                for (uint index = 1; index <= this.ItemIdMap.Count; ++index)
                {
                    if (this.cuted_map.Contains(index))
                        continue;
                    if (null != this.ItemIdMap[index] && typeof(EVMERIAFileNode) == this.ItemIdMap[index].GetType())
                    {
                        EVMERIAFileNode node = this.ItemIdMap[index] as EVMERIAFileNode;
                        // Only existing .s, .c and .asm nodes take part, so "main.h" never blocks
                        // "main.c".
                        if (Path.GetExtension(node.Caption).ToUpper() == ".S" ||
                            Path.GetExtension(node.Caption).ToUpper() == ".C" ||
                            Path.GetExtension(node.Caption).ToUpper() == ".ASM")
                        {
                            // Base names are compared in upper case with the extension removed:
                            // new "Main.S" against node "main.c" gives "MAIN" on both sides and
                            // returns true. origin excludes the node being renamed, and ids in
                            // cuted_map are skipped.
                            if (node.Caption.ToUpper() != origin.ToUpper() &&
                                Path.GetFileNameWithoutExtension(node.Caption.ToUpper()) ==
                                Path.GetFileNameWithoutExtension(filename.ToUpper()))
                            {
                                exsit = true;
                                break;
                            }
                        }
                    }
                }
                return exsit;
            }
            return exsit;
        }

        #region cut and paste file
        protected internal override int CutToClipboard()
        {
            // Recorded ids are those of selected nodes whose exact type is EVMERIAFileNode;
            // folders, filters and other node types are left out. The list is filled before the
            // base cut runs.
            this.cuted_map.Clear();
            IList<HierarchyNode> selectedNodes = GetSelectedNodes();
            if (null != selectedNodes)
            {
                foreach (HierarchyNode node in selectedNodes)
                {
                    if (typeof(EVMERIAFileNode) == node.GetType())
                    {
                        EVMERIAFileNode filenode = node as EVMERIAFileNode;
                        this.cuted_map.Add(filenode.ID);
                    }
                }
            }
            return base.CutToClipboard();
        }

        protected internal override int CopyToClipboard()
        {
            // A copy leaves the originals in place, so they must count again as duplicates;
            // clearing drops any ids left from an earlier cut.
            this.cuted_map.Clear();
            return base.CopyToClipboard();
        }

        protected internal override int PasteFromClipboard(HierarchyNode targetNode)
        {
            // The base paste runs while cut ids are still excluded from the duplicate checks; they
            // are cleared only once it has returned.
            int result = base.PasteFromClipboard(targetNode);
            this.cuted_map.Clear();
            return result;
        }
        #endregion

        protected override int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result)
        {
            if (cmdGroup == GuidList.guidProjectManagerCmdSet)
            {
                switch ((uint)cmd)
                {
                    case 284:
                        // Command 284 of the package command set is reported supported but
                        // invisible on the project node.
                        result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                        return VSConstants.S_OK;
                }
            }
            if (cmdGroup == VsMenus.guidStandardCommandSet97)
            {
                switch ((VSConstants.VSStd97CmdID)cmd)
                {
                    // Start-up selection is hidden for the two library types and while the debug
                    // engine state is run or wait; otherwise it is enabled.
                    case VSConstants.VSStd97CmdID.SetStartupProject:
                        {
                            DTE dte = (DTE)this.GetService(typeof(EnvDTE.DTE));
                            try
                            {
                                // Library projects cannot be started, so these commands are hidden
                                // for EVMERIALib and ES32Lib.
                                if (this.GetProjectProperty("ProjectType") == "EVMERIALib" ||
                                    this.GetProjectProperty("ProjectType") == "ES32Lib")
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                                    return VSConstants.S_OK;
                                }

                                if (draleLia.iDebugEngine.Utils.Instance.DebugState == draleLia.iDebugEngine.VsDebugState.run
                                    || draleLia.iDebugEngine.Utils.Instance.DebugState == draleLia.iDebugEngine.VsDebugState.wait)
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                                    return VSConstants.S_OK;
                                }
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            }
                            catch
                            {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            }
                            return VSConstants.S_OK;
                        }
                    // Both property commands are hidden while the debug engine is in run or wait,
                    // and enabled otherwise or after an exception.
                    case VSConstants.VSStd97CmdID.ProjectProperties:
                    case VSConstants.VSStd97CmdID.PropSheetOrProperties:
                        {
                            DTE dte = (DTE)this.GetService(typeof(EnvDTE.DTE));
                            try
                            {
                                if (draleLia.iDebugEngine.Utils.Instance.DebugState == draleLia.iDebugEngine.VsDebugState.run
                                    || draleLia.iDebugEngine.Utils.Instance.DebugState == draleLia.iDebugEngine.VsDebugState.wait)
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                                    return VSConstants.S_OK;
                                }
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            }
                            catch
                            {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            }
                            return VSConstants.S_OK;
                        }
                    // Unload is always reported supported but invisible for this project node.
                    case VSConstants.VSStd97CmdID.UnloadProject:
                        {
                            result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                            return VSConstants.S_OK;
                        }
                }
            }
            if (cmdGroup == VsMenus.guidStandardCommandSet2K)
            {
                switch ((VSConstants.VSStd2KCmdID)cmd)
                {
                    // Start debugging and step into follow the same rules as SetStartupProject:
                    // hidden for library types and while debugging, enabled otherwise or on error.
                    case VSConstants.VSStd2KCmdID.PROJSTARTDEBUG:
                    case VSConstants.VSStd2KCmdID.PROJSTEPINTO:
                        {
                            DTE dte = (DTE)this.GetService(typeof(EnvDTE.DTE));
                            try
                            {
                                if (this.GetProjectProperty("ProjectType") == "EVMERIALib" ||
                                    this.GetProjectProperty("ProjectType") == "ES32Lib")
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                                    return VSConstants.S_OK;
                                }

                                if (draleLia.iDebugEngine.Utils.Instance.DebugState == draleLia.iDebugEngine.VsDebugState.run
                                    || draleLia.iDebugEngine.Utils.Instance.DebugState == draleLia.iDebugEngine.VsDebugState.wait)
                                {
                                    result |= QueryStatusResult.SUPPORTED | QueryStatusResult.INVISIBLE;
                                    return VSConstants.S_OK;
                                }
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            }
                            catch
                            {
                                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                            }
                            return VSConstants.S_OK;
                        }
                }
            }
            // Any other command group or id falls through to the base handling.
            return base.QueryStatusOnNode(cmdGroup, cmd, pCmdText, ref result);
        }

        //check toolchains
        public bool CheckToolchains(bool need_notify = true)
        {
            // A ToolChain that is set and present in ToolChains returns true at once with nothing
            // changed.
            string proj_type = GetProjectProperty("ProjectType");
            string tool = GetProjectProperty("ToolChain");
            if (tool == null || tool == "" || !this.package.toolchains_mgr.ToolChains.ContainsKey(tool))
            {
                bool valid = false;
                if (!this.package.toolchains_mgr.NoToolsInstalled)
                {
                    // DefaultTool is tried first; a match is a case-insensitive substring test on
                    // its Support text, so Support "HR32Bit,CPP" matches ProjectType "cpp".
                    if (this.package.toolchains_mgr.ToolChains[this.package.toolchains_mgr.DefaultTool].Support.ToUpper().Contains(proj_type.ToUpper()))
                    {
                        this.SetProjectProperty("ToolChain", this.package.toolchains_mgr.DefaultTool);
                        valid = true;
                    }
                    else
                    {
                        // Otherwise the first tool, in dictionary enumeration order, whose Support
                        // contains the project type is written to the ToolChain property.
                        foreach (KeyValuePair<string, UserInterface.ToolChain> kp in this.package.toolchains_mgr.ToolChains)
                        {
                            if (kp.Value.Support.ToUpper().Contains(proj_type.ToUpper()))
                            {
                                this.SetProjectProperty("ToolChain", kp.Key);
                                valid = true;
                                break;
                            }
                        }
                    }
                }
                // With no tools installed, or no matching tool, the method returns false, showing
                // a message naming the project file without extension only when need_notify is
                // true.
                if (!valid)
                {
                    if (need_notify)
                        this.package.ShowMessge(
                            string.Format(Resources.NoInvalidToolchain,
                                          Path.GetFileNameWithoutExtension(this.Url)), (int)OLEMSGICON.OLEMSGICON_NOICON);
                    return false;
                }
                // Reached only after a tool chain was just chosen and written to the project.
                return true;
            }
            return true;
        }

        public void SetOutput(IVsOutputWindowPane output)
        {
            // Hands the pane to SetOutputLogger so build output goes there.
            SetOutputLogger(output);
        }

        public override int AddItemWithSpecific(uint itemIdLoc, VSADDITEMOPERATION op, string itemName, uint filesToOpen, string[] files, IntPtr dlgOwner, uint editorFlags, ref Guid editorType, string physicalView, ref Guid logicalView, VSADDRESULT[] result)
        {
            // Null or empty files or result arrays give E_INVALIDARG before any lookup.
            if (files == null || result == null || files.Length == 0 || result.Length == 0) return VSConstants.E_INVALIDARG;

            // Find the node to add the item to
            HierarchyNode nodeToAddItem = NodeFromItemId(itemIdLoc);
            if (nodeToAddItem == null) return VSConstants.E_INVALIDARG;
            // Climbs from the chosen item to the nearest node that can hold files: the project, a
            // folder, an EVMERIAFilterNode, or a file node when CanFileNodesHaveChilds is true.
            while ((!(nodeToAddItem is ProjectNode) && !(nodeToAddItem is FolderNode) && !(nodeToAddItem is EVMERIAFilterNode) && !(this.CanFileNodesHaveChilds && nodeToAddItem is FileNode)))
            {
                nodeToAddItem = nodeToAddItem.Parent;
            }

            switch (op)
            {
                case VSADDITEMOPERATION.VSADDITEMOP_LINKTOFILE:
                    {
                        // Linking to a file is not supported and throws instead of returning an
                        // HRESULT.
                        throw new NotImplementedException("VSADDITEMOP_LINKTOFILE");
                    }
                case VSADDITEMOPERATION.VSADDITEMOP_RUNWIZARD:
                    {
                        // Only the first path is passed to the wizard, and its result goes into
                        // result[0].
                        result[0] = RunWizard(nodeToAddItem, itemName, files[0], dlgOwner);
                        return VSConstants.S_OK;
                    }
                default:
                    {
                        string[] actualFiles = new string[files.Length];

                        VSQUERYADDFILEFLAGS[] flags = GetQueryAddFileFlags(files);
                        // Workout the base directory to use when copying files
                        string baseDirectory = this.GetBaseDirectoryForAddingFiles(nodeToAddItem);
                        // No base directory means there is nowhere to place copies, so the whole
                        // add fails with E_FAIL.
                        if (String.IsNullOrEmpty(baseDirectory))
                        {
                            return VSConstants.E_FAIL;
                        }

                        // At this point we know if we have to show the dialog or not
                        List<string> filesThatCanBeAdded = new List<string>();

                        // Filters are virtual, so for a filter target (except clone) each source
                        // path is used unchanged as the new name. The later IsSamePath check is
                        // then true, no copy is made, and the node just points at the original
                        // file.
                        if (nodeToAddItem is EVMERIAFilterNode && op != VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE)
                        {
                            for (int i = 0; i < files.Length; ++i)
                            {
                                string file = files[i];
                                filesThatCanBeAdded.Add(file);
                            }
                        }
                        else
                        {
                            // For folder or project targets, the target path is the base directory
                            // plus a file name: for clone it is taken from itemName, for open it
                            // is taken from the source path.
                            for (int i = 0; i < files.Length; ++i)
                            {
                                // When the file is being Copied the file needs to be added to the target directory

                                string newFileName = String.Empty;
                                string source = files[i];
                                switch (op)
                                {
                                    case VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE:
                                        string filename = Path.GetFileName(itemName);
                                        newFileName = Path.Combine(baseDirectory, filename);
                                        break;

                                    case VSADDITEMOPERATION.VSADDITEMOP_OPENFILE:
                                        // Adding of File Node will always refer to the file in the source Location
                                        string filenameWithExtension = Path.GetFileName(source);
                                        newFileName = Path.Combine(baseDirectory, filenameWithExtension);
                                        break;
                                }
                                filesThatCanBeAdded.Add(newFileName);
                            }
                        }

                        // The tracker may veto the whole batch, giving E_FAIL before anything is
                        // written.
                        if (!this.Tracker.CanAddItems(filesThatCanBeAdded.ToArray(), flags))
                        {
                            return VSConstants.E_FAIL;
                        }
                        // If the project file cannot be checked out for edit, the
                        // OLE_E_PROMPTSAVECANCELLED HRESULT is thrown as an exception.
                        if (!this.ProjectMgr.QueryEditProjectFile(false))
                        {
                            throw Marshal.GetExceptionForHR(VSConstants.OLE_E_PROMPTSAVECANCELLED);
                        }

                        int totalFilesAdded = 0;
                        for (int i = 0; i < filesThatCanBeAdded.Count; i++)
                        {
                            bool overwrite = false;
                            string newFileName = filesThatCanBeAdded[i];
                            string source = files[i];
                            // result[0] is reset for each file, so after the loop it holds the
                            // outcome of the last file handled.
                            result[0] = VSADDRESULT.ADDRESULT_Failure;
                            HierarchyNode existingChild = this.FindChild(newFileName);
                            if (existingChild != null)
                            {
                                // The file is already in the project at the same path, so it is
                                // marked cancelled and skipped while the rest of the batch goes
                                // on.
                                if (NativeMethods.IsSamePath(source, newFileName))
                                {
                                    result[0] = VSADDRESULT.ADDRESULT_Cancel;
                                    continue;
                                }
                                int canOverWrite = CanOverwriteExistingItem(source, newFileName);
                                // A user cancel ends the whole method at once; files added earlier
                                // in the loop stay added.
                                if (canOverWrite == OLECMDERR_E_CANCELED)
                                {
                                    result[0] = VSADDRESULT.ADDRESULT_Cancel;
                                    return canOverWrite;
                                }

                                // Only S_OK allows overwriting the existing node; any other
                                // HRESULT from the check is returned as is.
                                if (canOverWrite == (int)Microsoft.VisualStudio.VSConstants.S_OK)
                                {
                                    overwrite = true;
                                }
                                else
                                {
                                    return canOverWrite;
                                }
                            }
                            if (!NativeMethods.IsSamePath(source, newFileName))
                            {
                                Debug.Assert(!String.IsNullOrEmpty(newFileName), "New filename is not set");

                                // A file already on disk but not in the project triggers a yes/no
                                // prompt; answering No cancels the rest of the batch.
                                if (!overwrite && File.Exists(newFileName))
                                {
                                    string message = string.Format(CultureInfo.CurrentCulture, SR.GetString(SR.FileAlreadyExists, CultureInfo.CurrentUICulture), newFileName);
                                    string title = string.Empty;
                                    OLEMSGICON icon = OLEMSGICON.OLEMSGICON_QUERY;
                                    OLEMSGBUTTON buttons = OLEMSGBUTTON.OLEMSGBUTTON_YESNO;
                                    OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST;
                                    int msgboxResult = Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(this.Site, title, message, icon, buttons, defaultButton);
                                    if (msgboxResult == ((int)DialogResult.No))
                                    {
                                        result[0] = VSADDRESULT.ADDRESULT_Cancel;
                                        return OLECMDERR_E_CANCELED;
                                    }
                                }

                                // The source and target are different, and either the target does not exist,
                                // or it exists but the user wants to overwrite it.

                                IVsFileChangeEx fileChange = this.Site.GetService(typeof(SVsFileChangeEx)) as IVsFileChangeEx;
                                if (fileChange == null)
                                {
                                    Debug.Assert(false, "Could not get the IVsFileChangeEx object from the Services provided");
                                    throw new InvalidOperationException();
                                }

                                try
                                {
                                    // Ignore the file change notification until we done with the copy.
                                    ErrorHandler.ThrowOnFailure(fileChange.IgnoreFile(0, newFileName, 1));

                                    // Copy the file to the correct location.
                                    // If op == VSADDITEMOP_CLONEFILE the file node and the project should be updated with info the from the tempate project
                                    if (op == VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE)
                                    {
                                        // Template sources go through AddFileFromTemplate so
                                        // tokens are replaced while copying.
                                        this.AddFileFromTemplate(source, newFileName);
                                    }
                                    else
                                    {
                                        PackageUtilities.CopyUrlToLocal(new Uri(source), newFileName);
                                    }
                                }
                                finally
                                {
                                    // Reset the FileChangeNotification.
                                    ErrorHandler.ThrowOnFailure(fileChange.IgnoreFile(0, newFileName, 0));
                                }

                            }

                            // Do not need to modify the caption here as this will happen thru a
                            // a handler to the nameChanged event.            
                            // Refresh the hierarchy and select the new nodes.
                            if (overwrite)
                            {
                                // No need to create a new node, use the existing one.
                                OverwriteExistingItem(existingChild);
                            }
                            else
                            {
                                // New files go through this class's AddNewFileNodeToHierarchy,
                                // which calls CreateFileNode and so updates source_list and
                                // CodeFileList.
                                AddNewFileNodeToHierarchy(nodeToAddItem, newFileName);
                            }
                            result[0] = VSADDRESULT.ADDRESULT_Success;
                            // Filled only for files actually added; skipped files leave the
                            // trailing slots null.
                            actualFiles[totalFilesAdded++] = newFileName;
                        }
                        if (totalFilesAdded > 0)
                        {
                            nodeToAddItem.OnItemsAppended(nodeToAddItem);
                        }

                        bool shouldOpenWith = (editorFlags & (uint)__VSSPECIFICEDITORFLAGS.VSSPECIFICEDITOR_DoOpen) != 0;
                        // Files are opened only when the DoOpen flag is set and actualFiles.Length
                        // is at most filesToOpen; null or empty slots are passed over.
                        if (shouldOpenWith && actualFiles.Length <= filesToOpen)
                        {
                            for (int i = 0; i < filesToOpen; ++i)
                            {
                                // Open the files using the specific editor.
                                if (!string.IsNullOrEmpty(actualFiles[i]))
                                {
                                    string file = actualFiles[i];
                                    HierarchyNode childNodeAdded = this.FindChild(file);
                                    if (childNodeAdded != null)
                                    {
                                        IVsWindowFrame windowFrame;
                                        // An empty editor guid opens the file in its default
                                        // editor; otherwise the requested editor and views are
                                        // used.
                                        if (editorType == System.Guid.Empty)
                                        {
                                            System.Guid viewGuid = Guid.Empty;
                                            ErrorHandler.ThrowOnFailure(this.OpenItem(childNodeAdded.ID, ref viewGuid, IntPtr.Zero, out windowFrame));
                                        }
                                        else
                                        {
                                            ErrorHandler.ThrowOnFailure(this.OpenItemWithSpecific(childNodeAdded.ID, editorFlags, ref editorType, physicalView, ref logicalView, IntPtr.Zero, out windowFrame));
                                        }
                                        if (windowFrame != null) { ErrorHandler.ThrowOnFailure(windowFrame.Show()); }
                                    }
                                }
                            }
                        }
                        return VSConstants.S_OK;
                    }
            }
        }

        /// <summary>
        /// Adds the new file node to the hierarchy.
        /// </summary>
        /// <param name="parentNode">Parent node to be.</param>
        /// <param name="fileName">File name of the new file node.</param>
        protected override void AddNewFileNodeToHierarchy(HierarchyNode parentNode, string fileName)
        {
            #region Enforce pre-conditions
            // A null parent throws ArgumentNullException before anything is created.
            if (parentNode == null)
            {
                throw new ArgumentNullException("parentNode");
            }
            #endregion

            HierarchyNode item;
            if (this.CanFileNodesHaveChilds)
            {
                //check to see if this should be nested and make it so if it should
                if (parentNode is FileNode || parentNode is DependentFileNode)
                {
                    //Create the dependent file node like we used to
                    item = this.CreateDependentFileNode(fileName);
                    item.ItemNode.SetMetadata(ProjectFileConstants.DependentUpon, parentNode.ItemNode.GetMetadata(ProjectFileConstants.Include));

                    // The name relation is marked when both nodes have the same relational name,
                    // ignoring case.
                    if ((item.HasParentNodeNameRelation == false) && (String.Compare(item.GetRelationalName(), parentNode.GetRelationalName(), StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        item.HasParentNodeNameRelation = true;
                    }
                }
                else
                {
                    item = this.CreateFileNode(fileName);
                }
            }
            else
            {
                item = this.CreateFileNode(fileName);
            }

            // The node is attached before the Filter metadata is written.
            parentNode.AddChild(item);

            //add to filter node if need
            if (parentNode is EVMERIAFilterNode)
            {
                // Records the filter's virtual name on the MSBuild item so that GetItemParentNode
                // puts the file back under the same filter on reload.
                item.ItemNode.SetMetadata("Filter", parentNode.VirtualNodeName);
            }

            // The tracker is told only after the node and its metadata are in place.
            Tracker.OnItemAdded(fileName, VSADDFILEFLAGS.VSADDFILEFLAGS_NoFlags);
        }

        #region FILTER

        protected override bool FilterItemTypeToBeAddedToHierarchy(string itemType)
        {
            // Item types for which this returns true are not built as file nodes. Listing "Filter"
            // leaves filter items to ProcessFilters and CreateFilterNodes.
            return (String.Compare(itemType, "Reference", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (String.Compare(itemType, "ProjectReference", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (String.Compare(itemType, "COMReference", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (String.Compare(itemType, @"Folder", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (String.Compare(itemType, "WebReference", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (String.Compare(itemType, "WebReferenceFolder", StringComparison.OrdinalIgnoreCase) == 0) ||
                    (String.Compare(itemType, "Filter", StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// Finds or creates the parent node of an item: the filter node named by its
        /// Filter metadata, otherwise the folder node of its path.
        /// </summary>
        protected override HierarchyNode GetItemParentNode(MSBuild.ProjectItem item)
        {
            HierarchyNode curParent = this;

            // Retrieve full path to file and containing directory
            string fullPath = item.EvaluatedInclude;
            // An item with non-empty Filter metadata goes under that filter tree, ignoring its
            // disk directory. Filter "Src\Drivers" gives filter nodes "Src\" and "Src\Drivers\".
            // Present but empty metadata leaves it at the project root.
            if (item.HasMetadata("Filter"))
            {
                fullPath = item.GetMetadataValue("Filter");
                if (fullPath.Length > 0)
                {
                    // Find or create the correct filter node
                    curParent = CreateFilterNodes(fullPath);
                }
            }
            else
            {
                // Without Filter metadata the disk directory decides: "lib\a.c" goes under folder
                // "lib", while "a.c" has an empty directory and stays at the root.
                fullPath = Path.GetDirectoryName(fullPath);
                if (fullPath.Length > 0)
                {
                    // Find or create the correct folder node
                    curParent = CreateFolderNodes(fullPath);
                }
            }

            return curParent;
        }

        /// <summary>
        /// Loading goes through GetItemParentNode, so filter placement is applied to every
        /// independently loaded file.
        /// </summary>
        protected override HierarchyNode AddIndependentFileNode(MSBuild.ProjectItem item)
        {
            // Get the parent hierarchy
            HierarchyNode parent = this.GetItemParentNode(item);
            // Add node
            return AddFileNodeToNode(item, parent);
        }

        public ProjectElement AddFilterToMSBuild(string filter)
        {
            ProjectElement newItem;
            // A rooted path is made relative to BaseURI, and the item is written with item type
            // "Filter".
            string strRelFilename = PackageUtilities.MakeRelativeIfRooted(filter, this.BaseURI);
            newItem = this.CreateMsBuildFileItem(strRelFilename, "Filter");
            return newItem;
        }

        public HierarchyNode CreateFilterNode(string path)
        {
            // Writes a new MSBuild item each call and returns an unattached node; the caller must
            // add it to a parent.
            ProjectElement element = this.AddFilterToMSBuild(path);
            EVMERIAFilterNode folderNode = CreateFilterNode(path, element);
            return folderNode;
        }

        public EVMERIAFilterNode CreateFilterNode(string path, ProjectElement element)
        {
            // Builds only the node around an existing element; nothing is written to MSBuild and
            // no parent is set.
            EVMERIAFilterNode node = new EVMERIAFilterNode(this, path, element);
            return node;
        }

        public EVMERIAFilterNode VerifySubFilterExists(string path, HierarchyNode parent)
        {
            EVMERIAFilterNode child = null;
            uint itemid;
            // The canonical name is the path resolved against BaseURI; ParseCanonicalName finds
            // any node that already has it.
            Url url = new Url(this.BaseURI, path);
            string strFullPathToSearch = url.AbsoluteUrl;

            this.ParseCanonicalName(strFullPathToSearch, out itemid);
            if (itemid != VSConstants.VSITEMID_NIL)
            {
                child = (EVMERIAFilterNode)this.NodeFromItemId(itemid);
            }

            // No node was found, so an existing Filter item with the same Include (ignoring case
            // and trailing backslashes) is reused before a new one is written. This keeps a reload
            // from duplicating items in the project file.
            if (child == null && path != null && parent != null)
            {
                ProjectElement element = null;

                //filter doesn't exist, so create a node and add it to the parent
                foreach (MSBuild.ProjectItem item in this.BuildProject.GetItems("Filter"))
                {
                    string virtualPath = item.EvaluatedInclude.TrimEnd('\\');
                    if (string.Compare(virtualPath, path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        element = new ProjectElement(this, item, false);
                        break;
                    }
                }

                if (element == null)
                {
                    element = this.AddFilterToMSBuild(path);
                }

                child = this.CreateFilterNode(path, element);
                // Attaching to the given parent builds the nested tree level by level. A null path
                // or parent returns null when no node was found.
                parent.AddChild(child);
            }

            return child;
        }

        public override HierarchyNode CreateFilterNodes(string path)
        {
            // Parts are split on the platform directory separator and empty parts are skipped, so
            // "Src\\Drivers\" yields "Src\" then "Src\Drivers\". Each level becomes the parent of
            // the next.
            string[] parts = path.Split(System.IO.Path.DirectorySeparatorChar);
            path = String.Empty;
            HierarchyNode curParent = this;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length > 0)
                {
                    path += parts[i] + "\\";
                    curParent = VerifySubFilterExists(path, curParent);
                }
            }

            // Returns the deepest filter node, or the project node itself when the path has no
            // non-empty parts.
            return curParent;
        }

        protected internal override void ProcessFilters()
        {
            ICollection<MSBuild.ProjectItem> actualItems = this.BuildProject.GetItems("Filter");
            List<MSBuild.ProjectItem> filters = new List<MSBuild.ProjectItem>();

            // The items are copied first, because CreateFilterNodes can add new Filter items for
            // missing parent levels while the loop runs.
            foreach (MSBuild.ProjectItem item in actualItems)
            {
                filters.Add(item);
            }

            foreach (MSBuild.ProjectItem item in filters)
            {
                string fullPath = item.EvaluatedInclude;
                this.CreateFilterNodes(fullPath);
            }
        }
        #endregion FILTER

        protected override int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (cmdGroup == GuidList.guidProjectManagerCmdSet)
            {
                switch ((uint)cmd)
                {
                    // Command 283 of the package command set runs AddNewFilter on the project node
                    // and reports S_OK.
                    case 283:
                        AddNewFilter();
                        return VSConstants.S_OK;
                }
            }

            return base.ExecCommandOnNode(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut);
        }

        public EVMERIAProjectConfig GetProjectConfig()
        {
            IVsCfg config;
            // Always returns the "Debug" configuration for the empty platform name, whichever
            // configuration is active; the cast assumes the provider's type.
            this.ConfigProvider.GetCfgOfName("Debug", string.Empty, out config);
            EVMERIAProjectConfig mycfg = (EVMERIAProjectConfig)config;
            return mycfg;
        }
        #endregion

    }
}
