/*
 * Shows the project's compile settings as a property grid and writes them back to the project.
 * SetProperties turns each compile parameter that is valid for the project type into a
 * CustomProperty. Each value comes from the project file or from the parameter's default, and ROM
 * and RAM sizes are computed from the chip's info. BindProperties and UpdateObjects read ChipType,
 * rebuild that collection, and SetSelected hands it to the grid over COM. ApplyChanges checks the
 * ROM range, saves every property, then rebuilds the include directories and macros sent to the
 * language service, and cleans the project if requested. Activate registers the page with the
 * package as compile_page, and Deactivate clears it.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;
using IXBEREX.EvnoDex;
namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// This class defines the GridProperty Page.
    /// </summary>
    [ComVisible(true)]
    [Guid("CAB7DCD2-B595-4706-8434-99E931405D05")]
    public class CompilePropertyPage : SettingsPage
    {
        /// <summary>
        /// Replaced by a new collection on every SetProperties call, so SetSelected must run again
        /// before the grid shows the new objects.
        /// </summary>
        private PropertyCollection properties;
        /// <summary>
        /// Only the width is read, in Move, where it caps the grid's width.
        /// </summary>
        private Size MaxSize;
        
        /// <summary>
        /// When true, the next ApplyChanges that gets past the ROM check calls Clean on the project
        /// and resets the flag.
        /// </summary>
        public bool Need_Clean {
            get {
                return need_clean;
            }
            set {
                need_clean = value;
            }
        }
        /// <summary>
        /// Supplies the parameter list for a numeric project type through GetValidParaList.
        /// </summary>
        Configuration.CompileOption    option    = new Configuration.CompileOption();
        /// <summary>
        /// Supplies the per-chip info array and the chips usable for a project type.
        /// </summary>
        Configuration.ChipConfig       chip_config = new Configuration.ChipConfig();
        /// <summary>
        /// Chip used by ApplyChanges for its range check and chip macro. It is set from ChipType on
        /// bind and update, or from the default chip when none is stored.
        /// </summary>
        string                         chip = "";
        Configuration.DebugConfig      debug_config=new Configuration.DebugConfig();
        bool                           need_clean = false;
        
        public CompilePropertyPage() {            
            this.Name = "编译";
            MaxSize = new Size(900, 600);
        }
        
        //改变芯片型号，可能会改变编译配置的可选项
        public void SetProperties(string chip) {

            // A project with no stored chip falls back to the first chip usable for its project
            // type. The choice is also stored in the field, so ApplyChanges uses the same chip.
            if (chip == null) {
                chip = chip_config.GetUsefulChips(ProjectMgr.GetProjectProperty("ProjectType"))[0];
                this.chip = chip;
            }
            //根据配置生成控件的属性列表
            properties = new PropertyCollection();
            properties.Page = this;
            string rom_addr = "";
            string ram_addr = "";
            //判断芯片类型
            string[] dc = chip_config.GetChipInfo(chip);
            // Project types 1 to 6 map to the parameter sets. Any other type keeps 0, and the ROM
            // and RAM strings stay empty.
            int chip_type=0;
            if (ProjectMgr.GetProjectProperty("ProjectType") == "EVMERIA") {
                chip_type = 1;
            } else if (ProjectMgr.GetProjectProperty("ProjectType") == "HASM") {
                chip_type = 2;
            } else if (ProjectMgr.GetProjectProperty("ProjectType") == "HR32Bit") {
                chip_type = 3;
                // Example: dc[0] = "4096" gives 8192, hex "2000", padded "00002000", so
                // "0x00002000". dc[1] = "1024" gives "0x00000400".
                rom_addr = "0x"+Convert.ToString(Convert.ToInt32(dc[0])* 2, 16).PadLeft(8, '0').ToUpper();
                ram_addr = "0x" + Convert.ToString(Convert.ToInt32(dc[1]), 16).PadLeft(8, '0').ToUpper();
            } else if (ProjectMgr.GetProjectProperty("ProjectType") == "EVMERIALib") {
                chip_type = 4;
            } else if (ProjectMgr.GetProjectProperty("ProjectType") == "ES32Lib") {
                chip_type = 5;
            } else if (ProjectMgr.GetProjectProperty("ProjectType") == "CPP") {
                chip_type = 6;
                rom_addr = "0x" + Convert.ToString(Convert.ToInt32(dc[0]) * 2, 16).PadLeft(8, '0').ToUpper();
                ram_addr = "0x" + Convert.ToString(Convert.ToInt32(dc[1]), 16).PadLeft(8, '0').ToUpper();
            }
            
            //生成属性集合，这些属性是会被显示在属性窗口中的
            foreach (Configuration.Parameter p in option.GetValidParaList(chip_type)) {
                // The IICInt option is skipped when the chip's dc[8] is not in
                // Compiler.Configuration.IICList.
                if (p.control_type == "bool" || p.control_type == "filepath" || p.control_type == "bools" || p.control_type == "nbool"|| p.control_type=="list") {
                    //如果是中断和IIC的选项且对应模块不存在，则会被隔开
                    if (p.para_name == "IICInt" && !Compiler.Configuration.IICList.Contains(dc[8]))
                        continue;
                    string name = p.para_name;
                    // A null result means the project has no stored value, so the parameter's
                    // default is used.
                    string value = ProjectMgr.GetProjectProperty(name, false);
                    if (value == null)
                        value = p.default_value;
                    // The text list is semicolon-separated: "Off;On" becomes the two choices "Off"
                    // and "On".
                    string[] show_strings = p.text_list.Split(';');
                    string desc = p.note;
                    PropertyConverter converter = new PropertyConverter(show_strings);
                    Type pageType = typeof(CompilePropertyPage);
                    CustomProperty pp;
                    if (p.control_type == "list") {
                       
                        try {
                            // A list stores an index, so with "Low;High" the stored "1" is shown
                            // as "High". A value that is not a number, or is out of range, is kept
                            // as the raw text because the exception is swallowed.
                            int index = int.Parse(value);
                            value = show_strings[index];
                        } catch {
                        }
                    }
                    pp = new CustomProperty(name, value, false, true, p.category, pageType, converter);

                    pp.TextList = show_strings;
                    pp.Description = desc;
                    pp.PropertyType = typeof(Enum);
                    pp.PropertPage = this;
                    pp.ControlType = p.control_type;
                    pp.ParaType = p.value_type;
                    pp.Para = p.para;
                    pp.Ext = p.other;
                    pp.IShow = p.ishow;
                    pp.DisplayName = p.text;

                    properties.Add(pp);
                } else if (p.control_type == "dir" || p.control_type == "muldir" || p.control_type == "macro" || p.control_type == "enter" || p.control_type=="file") {

                    string name = p.para_name;
                    string value = ProjectMgr.GetProjectProperty(name, false);
                    // Missing ROM and RAM sizes take the computed chip sizes. For project types
                    // other than HR32Bit and CPP those are empty strings.
                    if (value == null) {
                        //对于ROM和RAM的地址自动用默认计算出来
                        
                        if (name == "GCCRamSize") {
                            value =  ram_addr;
                        } else if (name == "GCCRomSize") {
                            value = rom_addr;
                        } else {
                            value = p.default_value;
                        }

                    }
                    string desc = p.note;
                    Type pageType = typeof(CompilePropertyPage);
                    
                    StringConverter converter = new StringConverter();
                    
                    CustomProperty pp = new CustomProperty(name, value, false, true, p.category, pageType, converter);

                    pp.Description = desc;
                    pp.PropertPage = this;
                    pp.PropertyType = typeof(string);
                    // The editor follows the kind: a multi-line editor for macros, directory
                    // pickers for dir and muldir, a file picker for file, and none for enter.
                    if ( p.control_type == "macro") {
                        MultiLineEditor editor = new MultiLineEditor();
                        editor.Title = Resources.PreDefinedMacro;
                        pp.Editor = editor;
                    } else if (p.control_type == "dir") {
                        pp.Editor = new DirEditor();
                    } else if (p.control_type == "muldir") {
                        pp.Editor = new MultiDirEditor();
                    } else if (p.control_type == "enter") {
                        pp.Editor = null;
                    } else if (p.control_type == "file") {
                        // The file picker starts from the project's base URL.
                        pp.Editor = new FileEditor(ProjectMgr.BaseURI.AbsoluteUrl);
                    }
                    pp.ControlType = p.control_type;
                    pp.ParaType = p.value_type;
                    pp.Para = p.para;
                    pp.Ext = p.other;
                    pp.IShow = p.ishow;
                    pp.DisplayName = p.text;
                    // Null when the project is not an EVMERIAProjectNode.
                    pp.Project = ProjectMgr as EVMERIAProjectNode;
                    // Sizes take the computed chip size as both default and maximum. Start
                    // addresses keep the parameter default, but the same chip size serves as their
                    // maximum.
                    if (pp.Name == "GCCRamSize") {
                        pp.DefaultValue = ram_addr;
                        pp.Max = ram_addr;
                    } else if (pp.Name == "GCCRomSize") {
                        pp.DefaultValue = rom_addr;
                        pp.Max = rom_addr;
                    } else if (pp.Name == "GCCRomAddress") {
                        pp.DefaultValue = p.default_value;
                        pp.Max = rom_addr;
                    } else if (pp.Name == "GCCRamAddress") {
                        pp.DefaultValue = p.default_value;
                        pp.Max = ram_addr;
                    }
                    properties.Add(pp);
                }
            }
        }

        /// <summary>
        /// Rebuilds the collection from the current ChipType and reselects it into the grid,
        /// through UpdateObjects.
        /// </summary>
        public void RebindProperties() {
            UpdateObjects();
        }

        // -----------------------------------------------------------------------
        // Overridden methods  
        // -----------------------------------------------------------------------

        // Called by the base SettingsPage. We overrride this method to build our 
        // property objects, and assign them to the PropertyGrid
        protected override void BindProperties() {
            // A null ChipType reaches SetProperties, which then picks the default chip.
            chip = ProjectMgr.GetProjectProperty("ChipType", false);
            SetProperties(chip);
            // Stored project values override what SetProperties placed. For a list property, this
            // puts the stored index string back in place of the text chosen for display.
            foreach (CustomProperty pp in properties) {
                string pval = ProjectMgr.GetProjectProperty(pp.Name, false);
                if (pval != null && pp.Value != pval)
                    pp.Value = pval;
            }
        }
        /// <summary>
        /// Applies changes made in the page to the project
        /// </summary>
        /// <returns>S_OK if OK, E_FAIL or E_INVALIDARG to indicate failure to apply changes</returns>
        protected override int ApplyChanges() {
            EVMERIAProjectNode proj = ProjectMgr as EVMERIAProjectNode;
            // The memory check runs only for HR32Bit and CPP. Start address plus size must not
            // exceed twice dc[0]. With dc[0] = 4096 the limit is 0x2000, so 0x1000 + 0x1800 =
            // 0x2800 is rejected. Both values are parsed as hex with an optional "0x" prefix. A
            // property that is missing counts as "0"; a start address that holds the banks (a chip
            // change's SetMemoryAssignToDefault) counts with ROM1's start.
            if (proj.GetProjectProperty("ProjectType") == "HR32Bit"||proj.GetProjectProperty("ProjectType") =="CPP") {
                // Uses the chip recorded at the last bind, not a chip changed in the grid but not
                // yet saved.
                string[] dc = chip_config.GetChipInfo(chip);
                int rom_size = Convert.ToInt32(dc[0]) * 2;
                string rom_size2="0";
                string rom_address="0";
                foreach (CustomProperty pp in properties) {
                    if (pp.Name == "GCCRomSize") {
                        rom_size2 = pp.Value.ToString();
                    } else if (pp.Name == "GCCRomAddress") {
                        rom_address = pp.Value.ToString();
                    }
                }
                if(Convert.ToInt32(LDConfig.RomStart(rom_address),16)+Convert.ToInt32(rom_size2, 16)>rom_size){
                    MessageBox.Show(Resources.RomOutOfRange);
                    // Returning here, before the save loop, leaves every property unsaved and the
                    // page still dirty.
                    return 1;
                }
            }

            
            //编译器的编译选项
            string inc_list = "";
            string macro_list = "";
            string ununcom = "";
            // Every property is saved as text in collection order. The include and macro values
            // are gathered and split on commas below.
            foreach (CustomProperty pp in properties) {
                ProjectMgr.SetProjectProperty(pp.Name, pp.Value.ToString());
                if (pp.Name == "HiccInclude") {
                    inc_list += pp.Value.ToString();
                }
                if (pp.Name == "PredefinitionMacro" || pp.Name == "GCCCDefine") {
                    macro_list += pp.Value.ToString();
                }
                if (pp.Name == "GCCCUndefine") {
                    ununcom += pp.Value.ToString();
                }
            }

           

            // Cleared once the project holds the new values. The include and macro lists below are
            // derived from those values.
            this.IsDirty = false;

            //修改用户目录的字符串到为绝对路径的数组
            if (proj.GetProjectProperty("ProjectType") == "HR32Bit" ||proj.GetProjectProperty("ProjectType")=="CPP") {
                proj.user_include = new List<string>();
                string dir = proj.GetProjectProperty("GCCCInclude", false);
                if (dir == null) dir = "";
                string[] ary = dir.Split(',');
                foreach (string a in ary) {
                    string t = a.Trim().Replace("/", "\\");
                    if (t == "") continue;
                    //加上斜杠就是目录
                    if (!t.EndsWith("\\"))
                        t += "\\";
                    // A second character of ':' marks a drive-rooted path, kept as is. Anything
                    // else is resolved against ProjectFolder.
                    if (t.Length > 1 && t[1] == ':') {
                        proj.user_include.Add(t);
                    } else {
                        proj.user_include.Add(Path.GetFullPath(Path.Combine(proj.ProjectFolder, t)));
                    }
                }
                EVMERIALanguageService.SetUserPath(proj.Url, proj.user_include);

                // The search order is system includes first, then user includes.
                List<string> list = new List<string>();
                list.AddRange(proj.sys_include);
                list.AddRange(proj.user_include);
                EVMERIALanguageService.SetSearchDirectories(proj.Url, list);
            } else {
                // Other project types build the list from the HiccInclude text, without a trailing
                // backslash. Only the user path is updated, not the search directories.
                proj.user_include = new List<string>();
                string[] ary = inc_list.Split(',');
                foreach (string a in ary) {
                    string t = a.Trim().Replace("/", "\\");
                    if (t == "") continue;
                    if (t.Length > 1 && t[1] == ':') {
                        proj.user_include.Add(t);
                    } else {
                        proj.user_include.Add(Path.GetFullPath(Path.Combine(proj.ProjectFolder, t)));
                    }
                }
                EVMERIALanguageService.SetUserPath(proj.Url, proj.user_include);
            }

            //修改宏定义
            proj.macro_list = new List<string>();
            // The first macro is always the chip define: a chip name "ABC" yields
            // "__IXRIDEX_ABC__".
            string chip_name = chip_config.GetChipInfo(chip)[8];
            proj.macro_list.Add("__IXRIDEX_" + chip_name + "__");
            // Split keeps empty pieces, so an empty macro string still adds one empty entry after
            // the chip macro.
            string[] macros = macro_list.Split(',');
            foreach (string m in macros) {
                proj.macro_list.Add(m);
            }
            ununcom = ununcom.Trim();
            if (ununcom != "") {
                // Each undefine is added with an "@" prefix: "X,Y" adds "@X" and "@Y". Nothing is
                // added when the text is blank after trimming.
                string[] ununs = ununcom.Split(',');
                foreach (string m in ununs) {
                    proj.macro_list.Add("@" + m);
                }
            }
            EVMERIALanguageService.SetMacros(proj.Url, proj.macro_list);

            //清理项目
            if (need_clean) {
                // Runs only after all settings and language-service lists are updated.
                proj.Clean();
                need_clean=false;
            }


            return VSConstants.S_OK;
        }

        /// <summary>
        /// After the base page is created, the grid gets the property collection. The package keeps
        /// a reference to this page while it is active.
        /// </summary>
        public override void Activate(IntPtr parent, RECT[] pRect, int bModal) {
            base.Activate(parent, pRect, bModal);
            // A value changed in the grid marks the page dirty, so Apply writes it.
            PropertyGrid grid = Control.FromHandle(Grid.Handle) as PropertyGrid;
            if (grid != null)
                grid.PropertyValueChanged += (s, e) => Dirty = true;
            this.SetSelected();
            ProjectManagerPackage package = ProjectMgr.Package as ProjectManagerPackage;
            package.compile_page = this;
        }

        /// <summary>
        /// Clears the package's reference so nothing reaches the page after it is hidden.
        /// </summary>
        public override void Deactivate() {
            base.Deactivate();
            ProjectManagerPackage package = ProjectMgr.Package as ProjectManagerPackage; 
            package.compile_page = null;
        }

        /// <summary>
        /// Makes the base IsDirty flag available outside the page; setting it true lets Apply save.
        /// </summary>
        public bool Dirty {
            get {
                return IsDirty;
            }
            set {
                IsDirty = value;
            }
        }

        /// <summary>
        /// Passes the current collection to the grid as one COM object. GetIUnknownForObject adds a
        /// reference that the finally block releases. The one-pointer block in p is filled, then
        /// freed, and never reaches the grid.
        /// </summary>
        public void SetSelected() {
            SecurityPermission perm = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
            perm.Demand();
            // Get the object that supports the IPerPropertyBrowsing interface
            IntPtr unkPtr = Marshal.GetIUnknownForObject(properties);
            // Marshall to a string
            IntPtr p = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(IntPtr)));
            try {
                Marshal.WriteIntPtr(p, unkPtr);
                Grid.SetSelectedObjects(1, new IntPtr[] { unkPtr });
                Grid.Refresh();
            } finally {
                if (p != IntPtr.Zero) {
                    Marshal.FreeCoTaskMem(p);
                }
                if (unkPtr != IntPtr.Zero) {
                    Marshal.Release(unkPtr);
                }
            }
        }

        /// <summary>
        /// Rebuilds the collection for the given chip and shows it at once. Passing null selects
        /// the project type's default chip.
        /// </summary>
        public void ResetProperties(string chip) {
            SetProperties(chip);
            SetSelected();
        }

        /// <summary>
        /// The base update runs first, then the collection is rebuilt from the stored ChipType.
        /// </summary>
        protected override void UpdateObjects() {
            base.UpdateObjects();
            chip = ProjectMgr.GetProjectProperty("ChipType", false);
            ResetProperties(chip);
        }

        /// <summary>
        /// Only HR32Bit and CPP projects are affected. Sizes get the new chip's computed defaults,
        /// and start addresses fall back to their existing DefaultValue. Example: dc[1] = "2048"
        /// sets GCCRamSize to "0x00000800".
        /// </summary>
        public void ResetSize(string chip) {
            if (ProjectMgr.GetProjectProperty("ProjectType") == "HR32Bit" || ProjectMgr.GetProjectProperty("ProjectType") == "CPP") {
                string[] ary = chip_config.GetChipInfo(chip);
                string rom_addr = "0x" + Convert.ToString(Convert.ToInt32(ary[0]) * 2, 16).PadLeft(8, '0').ToUpper();
                string ram_addr = "0x" + Convert.ToString(Convert.ToInt32(ary[1]), 16).PadLeft(8, '0').ToUpper();
                foreach (CustomProperty pp in properties) {
                    if (pp.Name == "GCCRamSize") {
                        pp.DefaultValue = ram_addr;
                        pp.Value = pp.DefaultValue;
                    } else if (pp.Name == "GCCRomSize") {
                        pp.DefaultValue = rom_addr;
                        pp.Value = pp.DefaultValue;
                    } else if (pp.Name == "GCCRomAddress") {
                        pp.Value = pp.DefaultValue;
                    } else if (pp.Name == "GCCRamAddress") {
                        pp.Value = pp.DefaultValue;
                    }
                }
                // Any exception from the refresh is ignored, so the values set above stay in the
                // collection either way.
                try {
                    Grid.Refresh();
                } catch {
                }            
            }
        }

        /// <summary>
        /// This is overridden so that we can control the positioning and sizing of our controls.
        /// </summary>
        /// <param name="arrInfo"></param>
        public override void GetPageInfo(PROPPAGEINFO[] arrInfo) {
            // Only arrInfo[0] is filled. The title is the page Name and the requested size is
            // fixed at 550 by 20.
            if (arrInfo == null)
                throw new ArgumentNullException("arrInfo");

            PROPPAGEINFO pageInfo = new PROPPAGEINFO();

            pageInfo.cb = (uint)Marshal.SizeOf(typeof(PROPPAGEINFO));
            pageInfo.dwHelpContext = 0;
            pageInfo.pszDocString = null;
            pageInfo.pszHelpFile = null;
            pageInfo.pszTitle = Name;
            pageInfo.SIZE.cx = 550;
            pageInfo.SIZE.cy = 20;

            arrInfo[0] = pageInfo;
        }

        /// <summary>
        /// The panel takes the whole rectangle, and the grid sits 3 pixels inside it, capped at
        /// MaxSize.Width. Example: a 1000 by 500 rectangle gives a 900 by 494 grid at (3,3).
        /// </summary>
        public override void Move(RECT[] arrRect) {
            if (arrRect == null)
                throw new ArgumentNullException("arrRect");

            RECT r = arrRect[0];
            ThePanel.Location = new System.Drawing.Point(r.left, r.top);
            ThePanel.Size = new System.Drawing.Size(r.right - r.left, r.bottom - r.top);
            if (Grid != null) {
                Control c = Control.FromHandle(Grid.Handle);
                c.Size = new Size(Math.Min(ThePanel.Width - 6, MaxSize.Width), ThePanel.Height - 6);
                c.Location = new Point(3, 3);
            }
        }

    }
}
