/*
 * Keeps the IDE's compiler configuration in static fields that every instance shares: the option
 * parameter lists, toolchain directories, GCC tool paths, editor settings and per-project
 * dependency maps. The static constructor first loads option definitions from the
 * Configure\compiler XML file under the startup folder. It then reads editor settings and the
 * active toolchain from the current user's registry, which overwrites the initial path values.
 * Instance properties only wrap these static fields, so a change made through one CompileOption
 * object is seen through every other. SetCPath, SetASMPath and SetGCCPath re-derive dependent
 * directories from a single bin path, and GetValidParaList hands out per-tool subsets of the
 * parsed options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Xml;
using System.IO;

namespace Configuration
{
    public class CompileOption
    {
        public static bool Compiling = false;

        /// <summary>
        /// Set by SetGCCPath: obj_ld to an objdump under the toolchain's arm-none-eabi\bin folder,
        /// and gcc_ld to the same path as GCCExe.
        /// </summary>
        public static string obj_ld = "";
        public static string gcc_ld = "";

        static string reg_name = "HRIDE_ff6edf1e-a8ec-4c04-99ce-e9b7356331fd";
        static string start_path = Application.StartupPath;	// 获取程序启动路径

        /// <summary>
        /// Every para element from the XML, in file order; the six lists below hold subsets of the
        /// same Parameter objects, so one object can appear in several lists.
        /// </summary>
        static List<Parameter> para_list;                   //基础编译选项参数列表
        static List<Parameter> evmeria_list;                   //HRCC的编译选项参数列表
        static List<Parameter> hasm_list;                   //HASM编辑选项参数
        static List<Parameter> gcc_list;                    //GCC编辑选项参数
        static List<Parameter> hlib_list;                   //HLIB编辑选项参数
        static List<Parameter> es32lib_list;                   //ES32LIB编辑选项参数
        static List<Parameter> cppgpp_list;                   //G++编辑选项参数

        /// <summary>
        /// These initial values end in a backslash, but ReadReg runs in the static constructor and
        /// replaces every bin, include, library and script path with a value that has no trailing
        /// backslash before any caller sees them.
        /// </summary>
        static string c_bin_path = start_path + @"\EVMERIA v1.0\tools\bin\";            //EVMERIA EXE 路径
        static string hrtype = "";            //HR类型
        static string c_include_path = start_path + @"\EVMERIA v1.0\tools\INCLUDE\";    //EVMERIA 头文件路径
        static string c_asm_include_path = start_path + @"\EVMERIA v1.0\tools\ASMINCLUDE\";    //用户头文件路径
        static string c_library_path = start_path + @"\EVMERIA v1.0\tools\Library\";    //HRCC库文件路径
        static string c_script_path = start_path + @"\EVMERIA v1.0\tools\Scripts\";     //HRCC连接脚本文件路径
        static string asm_bin_path = start_path + @"\EVMERIA v1.0\toolsasm\bin\";       //HASM EXE 路径
        static string asm_include_path = start_path + @"\EVMERIA v1.0\toolsasm\INCLUDE\";//HASM 头文件路径
        static string asm_script_path = start_path + @"\EVMERIA v1.0\toolsasm\Scripts\"; //HASM连接脚本文件路径

        static string curr_project;                      //工程文件



        static string processor = "";               //处理器
        /// <summary>
        /// Filled by ReadReg from a comma-separated registry value and cleared when that value is
        /// empty.
        /// </summary>
        static List<string> user_keywords = new List<string>();     //用户自定义关键词
        static bool auto_format = true;
        static bool enable_parser = true;
        static bool display_members = true;

        static string gcc_bin = "";
        static string gcc_exe = "";
        static string obj_copy = "";
        static string obj_dump = "";
        static string size = "";
        static string gdb_exe = "";
        static string gcc_name = "";
        static string gcc_version = "";
        static string ar_exe = "";        
        static string strip_exe = "";
        static string gpp_exe = "";

        /// <summary>
        /// Rebuilt from scratch on each SetGCCPath call.
        /// </summary>
        static List<string> gcc_sys_includes = new List<string>();


        /// <summary>
        /// Both maps are keyed by project file; GetDependentLibs and GetDependentApps return an
        /// empty string for a key that is not present.
        /// </summary>
        static Dictionary<string, string> depend_lib_dict = new Dictionary<string, string>();
        static Dictionary<string, string> depend_app_dict = new Dictionary<string, string>();

        /// <summary>
        /// Order matters: ReadCompile builds the parameter lists, then ReadReg sets the editor
        /// flags and overwrites the toolchain paths. An exception from either, such as a missing
        /// compiler XML file, surfaces as a TypeInitializationException on first use of the class.
        /// </summary>
        static CompileOption()
        {
            ReadCompile();          //读取XML文件
            ReadReg();              //读取注册表
        }


        #region 对外公开的属性

        /// <summary>
        /// Instance property over a static list; every instance returns the same list object, and a
        /// later ReadCompile call replaces it with a new one.
        /// </summary>
        public List<Parameter> ParaList
        {
            get { return para_list; }
        }

        /// <summary>
        /// The only static property; the instance properties below still read and write static
        /// fields, so they behave the same on every instance.
        /// </summary>
        public static string HRType
        {
            get { return hrtype; }
            set { hrtype = value; }
        }

        /// <summary>
        /// Setting this directly leaves the include, library and script paths unchanged; SetCPath
        /// updates them together.
        /// </summary>
        public string CBinPath
        {
            get { return c_bin_path; }
            set
            {
                c_bin_path = value;
            }
        }
        public string CIncludePath
        {
            get { return c_include_path; }
            set { c_include_path = value; }
        }
        public string CASMPath
        {
            get { return c_asm_include_path; }
            set { c_asm_include_path = value; }
        }
        public string ASMBinPath
        {
            get { return asm_bin_path; }
            set { asm_bin_path = value; }
        }
        public string ASMInludePath
        {
            get { return asm_include_path; }
            set { asm_include_path = value; }
        }
        public string CLibrayPath
        {
            get { return c_library_path; }
            set { c_library_path = value; }
        }
        public string CScriptPath
        {
            get { return c_script_path; }
            set { c_script_path = value; }
        }

        public string ASMScriptPath
        {
            get { return asm_script_path; }
            set { asm_script_path = value; }
        }

        public string ProjectFile
        {
            get { return curr_project; }
            set { curr_project = value; }
        }
        public string Processor
        {
            get { return processor; }
            set { processor = value; }
        }

        public List<string> UserKeywords
        {
            get { return user_keywords; }
            set { user_keywords = value; }
        }
        public bool AutoFomrat
        {
            get { return auto_format; }
            set { auto_format = value; }
        }
        public bool EnableParser
        {
            get { return enable_parser; }
            set { enable_parser = value; }
        }
        public bool DisplayMembers
        {
            get { return display_members; }
            set { display_members = value; }
        }

        public string GCCBin
        {
            get { return gcc_bin; }
            set { gcc_bin = value; }
        }
        public string GCCExe
        {
            get { return gcc_exe; }
            set { gcc_exe = value; }
        }
        public string ObjCopy
        {
            get { return obj_copy; }
            set { obj_copy = value; }
        }
        public string ObjDump
        {
            get { return obj_dump; }
            set { obj_dump = value; }
        }
        public string Size
        {
            get { return size; }
            set { size = value; }
        }
        public string GDBExe
        {
            get { return gdb_exe; }
            set { gdb_exe = value; }
        }
        public string GCCName
        {
            get { return gcc_name; }
            set { gcc_name = value; }
        }
        public string GCCVersion
        {
            get { return gcc_version; }
            set { gcc_version = value; }
        }

        public string ArExe
        {
            get { return ar_exe; }
            set { ar_exe = value; }
        }
        public string StripExe
        {
            get { return strip_exe; }
            set { strip_exe = value; }
        }

        public string GppExe                
        {
            get { return gpp_exe; }
            set { gpp_exe = value; }
        }
        public List<string> GCCSysIncludes
        {
            get { return gcc_sys_includes; }
            set { gcc_sys_includes = value; }
        }

        public Dictionary<string, string> DependLibDict
        {
            get { return depend_lib_dict; }
            set { depend_lib_dict = value; }
        }
        public Dictionary<string, string> DependAppDict
        {
            get { return depend_app_dict; }
            set { depend_app_dict = value; }
        }

        #endregion

        #region 静态方法，读取注册表信息

        /// <summary>
        /// Reads editor options and the current toolchain location from HKEY_CURRENT_USER, then
        /// derives all C and assembler directories from them. Each registry block has its own
        /// try/catch, so a missing key or value in one block falls back to defaults without
        /// affecting the other.
        /// </summary>
        public static void ReadReg()                               //读取注册表
        {
            // 添加默认关键字
			string	paths = null;
        	string	paths1 = null;
            string Keywords;
            string AutoFormat;
            string EnableParser;
            string DisplayMembers;
            // OpenSubKey returns null for a missing key, so any absent key or value throws here;
            // the catch then resets all four settings together, even those already read.
            try
            {
                RegistryKey rk = Registry.CurrentUser;
                RegistryKey s_key = rk.OpenSubKey("SOFTWARE").OpenSubKey("IXBEREX").OpenSubKey("HRIDE4.0").OpenSubKey("1.0").OpenSubKey
                ("DIALOGPAGE").OpenSubKey("IXBEREX.ProjectManager.OptionPage");
                Keywords = s_key.GetValue("Keywords").ToString();
                AutoFormat = s_key.GetValue("AutoFormat").ToString();
                EnableParser = s_key.GetValue("EnableParser").ToString();
                DisplayMembers = s_key.GetValue("DisplayMembers").ToString();
            }
            catch (Exception ex)
            {
                Keywords = "";
                AutoFormat = "True";
                EnableParser = "True";
                DisplayMembers = "True";
            }

            // 获取工具链文件路径 Y201202090
            string paths2 = "";
            // The ToolChains key names the active toolchain in its current value, and that
            // subkey's path value is the toolchain root; a root of C:\TC gives C:\TC\tools\bin and
            // C:\TC\toolsasm\bin.
            try
            {
                RegistryKey rk = Registry.CurrentUser;
                RegistryKey s_key = rk.OpenSubKey("SOFTWARE").OpenSubKey("IXBEREX").OpenSubKey("ToolChains");
                string current_name = s_key.GetValue("current").ToString();
                RegistryKey key = s_key.OpenSubKey(current_name);
                paths2 = key.GetValue("path").ToString();
            }
            catch (Exception ex)
            {
                paths2 = "";
            }

            if (paths2 != "")
            {
                paths = paths2 + @"\tools\bin";
                paths1 = paths2 + @"\toolsasm\bin";
            }
            else
            {



                paths = Application.StartupPath + @"\EVMERIA v1.0\tools\bin";
                paths1 = Application.StartupPath + @"\EVMERIA v1.0\toolsasm\bin";
            }            

            // Only the exact string True turns a flag on; any other text, including true in lower
            // case, turns it off.
            if (AutoFormat == "True")
            {
                auto_format = true;
            }
            else
            {
                auto_format = false;
            }

            if (EnableParser == "True")
            {
                enable_parser = true;
            }
            else
            {
                enable_parser = false;
            }

            if (DisplayMembers == "True")
            {
                display_members = true;
            }
            else
            {
                display_members = false;
            }

            // Split keeps empty entries and Remove drops the first empty one, so a trailing comma
            // as in a,b, gives the list a and b.
            if (Keywords != "")
            {
                user_keywords = Keywords.Split(',').ToList<string>();
                user_keywords.Remove("");
            }
            else
            {
                user_keywords.Clear();
            }


            if (paths != "")
            {
                c_bin_path = paths;
            }
            else
            {
                c_bin_path = Application.StartupPath + @"\EVMERIA v1.0\tools\bin";
            }
            // GetDirectoryName strips the last segment, so C:\TC\tools\bin yields
            // C:\TC\tools\INCLUDE, ASMINCLUDE, Library and Scripts as siblings of bin.
            c_include_path = System.IO.Path.GetDirectoryName(c_bin_path) + @"\INCLUDE";
            c_asm_include_path = System.IO.Path.GetDirectoryName(c_bin_path) + @"\ASMINCLUDE";
            c_library_path = System.IO.Path.GetDirectoryName(c_bin_path) + @"\Library";
            c_script_path = System.IO.Path.GetDirectoryName(c_bin_path) + @"\Scripts";

            if (paths1 != "")
            {
                asm_bin_path = paths1;
            }
            else
            {
                asm_bin_path = Application.StartupPath + @"\EVMERIA v1.0\toolsasm\bin";
            }
            // The assembler tree gets only include and script folders; no library path is derived
            // for it.
            asm_include_path = System.IO.Path.GetDirectoryName(asm_bin_path) + @"\INCLUDE";
            asm_script_path = System.IO.Path.GetDirectoryName(asm_bin_path) + @"\Scripts";
        }

        /// <summary>
        /// Expects a bin folder path with no trailing backslash; with one, GetDirectoryName returns
        /// the bin folder itself and the derived folders land inside it. An empty string leaves
        /// every path unchanged.
        /// </summary>
        public void SetCPath(string path)
        {
            if (path != "")
            {
                c_bin_path = path;
                c_include_path = System.IO.Path.GetDirectoryName(path) + @"\INCLUDE";
                c_asm_include_path = System.IO.Path.GetDirectoryName(path) + @"\ASMINCLUDE";
                c_library_path = System.IO.Path.GetDirectoryName(path) + @"\Library";
                c_script_path = System.IO.Path.GetDirectoryName(path) + @"\Scripts";
            }
        }

        /// <summary>
        /// Same rules as SetCPath, applied to the assembler bin, include and script folders.
        /// </summary>
        public void SetASMPath(string path)
        {
            if (path != "")
            {
                asm_bin_path = path;
                asm_include_path = System.IO.Path.GetDirectoryName(path) + @"\INCLUDE";
                asm_script_path = System.IO.Path.GetDirectoryName(path) + @"\Scripts";
            }
        }

        #endregion

        #region 静态方法，读取XML编译选项文件

        /// <summary>
        /// Parses Configure\compiler under the startup folder and rebuilds every parameter list
        /// from scratch, so list references held elsewhere keep the old contents. The value
        /// attribute of the enclosing group element becomes each parameter's category.
        /// </summary>
        public static void ReadCompile()                       //读取指定的.xml工程文件
        {
            para_list = new List<Parameter>();
            hasm_list = new List<Parameter>();
            evmeria_list = new List<Parameter>();
            gcc_list = new List<Parameter>();
            hlib_list = new List<Parameter>();
            es32lib_list = new List<Parameter>();
            cppgpp_list = new List<Parameter>();

            XmlReader reader = XmlReader.Create(start_path + @"\Configure\compiler");

            while (reader.Read())
            {
                // IsStartElement keeps the closing tag of the same name from matching. ReadSubtree
                // confines the inner loop to this element's children, and the outer reader then
                // continues after the element.
                if ((reader.Name == "project" || reader.Name == "hicc" || reader.Name == "evmeria" || reader.Name == "hrco" || reader.Name == "hasm" || reader.Name == "hlink") && reader.IsStartElement())
                {
                    string _category = reader.GetAttribute("value");
                    XmlReader paral_reader = reader.ReadSubtree();

                    while (paral_reader.Read())
                    {
                        if (paral_reader.Name == "para" && paral_reader.IsStartElement())
                        {
                            Parameter para = new Parameter();
                            para.para_name = paral_reader.GetAttribute("name");
                            para.default_value = paral_reader.GetAttribute("default");
                            para.control_type = paral_reader.GetAttribute("type");
                            para.value_type = paral_reader.GetAttribute("valtype");
                            para.category = _category;
                            para.para = paral_reader.GetAttribute("paraname");
                            para.text_list = paral_reader.GetAttribute("textlist");
                            para.text = paral_reader.GetAttribute("text");
                            para.other = paral_reader.GetAttribute("other");

                            para.ishow = paral_reader.GetAttribute("ishow");
                            para.note = paral_reader.GetAttribute("note");
                            para_list.Add(para);

                            // A flag puts the parameter into a tool list only when it is exactly
                            // 1; an absent flag or any other value leaves it out. One parameter
                            // can enter several lists.
                            if (paral_reader.GetAttribute("inhrcc") != null && paral_reader.GetAttribute("inhrcc") == "1")
                            {
                                evmeria_list.Add(para);
                            }
                            if (paral_reader.GetAttribute("inhasm") != null && paral_reader.GetAttribute("inhasm") == "1")
                            {
                                hasm_list.Add(para);
                            }
                            if (paral_reader.GetAttribute("ingcc") != null && paral_reader.GetAttribute("ingcc") == "1")
                            {
                                gcc_list.Add(para);
                            }
                            if (paral_reader.GetAttribute("inhlib") != null && paral_reader.GetAttribute("inhlib") == "1")
                            {
                                hlib_list.Add(para);
                            }
                            if (paral_reader.GetAttribute("ines32lib") != null && paral_reader.GetAttribute("ines32lib") == "1")
                            {
                                es32lib_list.Add(para);
                            }
                            if (paral_reader.GetAttribute("incppgpp") != null && paral_reader.GetAttribute("incppgpp") == "1")
                            {
                                cppgpp_list.Add(para);
                            }

                        }
                    }
                }
                else if (reader.Name == "gcc" && reader.IsStartElement())
                {
                    // Elements named gcc are parsed the same way, but only the ingcc, ines32lib
                    // and incppgpp flags are checked, so inhrcc, inhasm and inhlib on these
                    // parameters have no effect.
                    string _category = reader.GetAttribute("value");
                    XmlReader paral_reader = reader.ReadSubtree();

                    while (paral_reader.Read())
                    {
                        if (paral_reader.Name == "para" && paral_reader.IsStartElement())
                        {
                            Parameter para = new Parameter();
                            para.para_name = paral_reader.GetAttribute("name");
                            para.default_value = paral_reader.GetAttribute("default");
                            para.control_type = paral_reader.GetAttribute("type");
                            para.value_type = paral_reader.GetAttribute("valtype");
                            para.category = _category;
                            para.para = paral_reader.GetAttribute("paraname");
                            para.text_list = paral_reader.GetAttribute("textlist");
                            para.text = paral_reader.GetAttribute("text");
                            para.other = paral_reader.GetAttribute("other");

                            para.ishow = paral_reader.GetAttribute("ishow");
                            para.note = paral_reader.GetAttribute("note");
                            para_list.Add(para);

                            if (paral_reader.GetAttribute("ingcc") != null && paral_reader.GetAttribute("ingcc") == "1")
                            {
                                gcc_list.Add(para);
                            }
                            if (paral_reader.GetAttribute("ines32lib") != null && paral_reader.GetAttribute("ines32lib") == "1")
                            {
                                es32lib_list.Add(para);
                            }
                            if (paral_reader.GetAttribute("incppgpp") != null && paral_reader.GetAttribute("incppgpp") == "1")
                            {
                                cppgpp_list.Add(para);
                            }
                        }
                    }
                }            
            }
            reader.Close();
        }

        /// <summary>
        /// Codes 1 to 6 select the EVMERIA, HASM, GCC, HLIB, ES32LIB and G++ lists. The returned list
        /// is the shared one, so changes to it are seen by every caller. Any other code gets a new
        /// empty list.
        /// </summary>
        public List<Parameter> GetValidParaList(int type)         //根据传入的类型参数返回可选的编译选项参数列表
        {
            if (type == 1)
            {
                return evmeria_list;
            }
            else if (type == 2)
            {
                return hasm_list;
            }
            else if (type == 3)
            {
                return gcc_list;
            }
            else if (type == 4)
            {
                return hlib_list;
            }
            else if (type == 5)
            {
                return es32lib_list;
            }
            else if (type == 6)
            {
                return cppgpp_list;
            }
            else return new List<Parameter>();
        }
        #endregion
            
        /// <summary>
        /// Derives every GCC tool path from the toolchain bin folder and a target prefix. For
        /// example, path C:\gcc\bin with name arm-none-eabi gives GCCExe
        /// C:\gcc\bin\arm-none-eabi-gcc.exe, and a versioned include folder under
        /// C:\gcc\bin\..\lib\gcc\arm-none-eabi\. The system include list is cleared first so
        /// repeated calls do not pile up entries.
        /// </summary>
        public void SetGCCPath(string path, string name, string version)
        {
            GCCBin = path;
            GCCSysIncludes.Clear();
            GCCName = name;
            GCCVersion = version;
            GCCSysIncludes.Add(GCCBin + @"\..\" + GCCName + @"\cmsis_core\");
            GCCExe = GCCBin + @"\" + GCCName + @"-gcc.exe";
            ObjCopy = GCCBin + @"\" + GCCName + @"-objcopy.exe";
            ObjDump = GCCBin + @"\" + GCCName + @"-objdump.exe";
            // Unlike the other tools, this path uses the fixed arm-none-eabi folder name rather
            // than the name argument.
            obj_ld = GCCBin + @"\..\arm-none-eabi\bin\objdump.exe";
            gcc_ld = GCCExe;

            Size = GCCBin + @"\" + GCCName + @"-size.exe";
            GDBExe = GCCBin + @"\" + GCCName + @"-gdb.exe";
            GppExe = GCCBin + @"\" + GCCName + @"-g++.exe";
            ArExe = GCCBin + @"\" + GCCName + @"-ar.exe";
            StripExe = GCCBin + @"\" + GCCName + @"-strip.exe";
            GCCSysIncludes.Add(GCCBin + @"\..\" + GCCName + @"\include\");
            GCCSysIncludes.Add(GCCBin + @"\..\lib\gcc\" + GCCName + @"\" + GCCVersion + @"\include\");
            // This entry is the IDE's own Configure\include folder and does not depend on the
            // toolchain.
            GCCSysIncludes.Add(System.IO.Path.Combine(Application.StartupPath, @"Configure\include"));
            GCCSysIncludes.Add(GCCBin + @"\..\" + GCCName + @"\cmsis_core\");
        }

        /// <summary>
        /// Looks up the ROM and RAM sizes for the chip named by a new DebugConfig and formats each
        /// as 0x followed by eight upper-case hex digits. The first size is doubled and the second
        /// is not: a ROM figure of 4096 becomes 0x00002000 and a RAM figure of 512 becomes
        /// 0x00000200. A non-numeric size makes Convert.ToInt32 throw.
        /// </summary>
        public void GetSizeInfo(out string default_rom_size, out string default_ram_size)
        {
            ChipConfig cc = new ChipConfig();
            DebugConfig dc = new DebugConfig();
            string[] size = cc.GetChipInfo(dc.ChipName);
            default_rom_size = "0x" + Convert.ToString(Convert.ToInt32(size[0]) * 2, 16).PadLeft(8, '0').ToUpper();
            default_ram_size = "0x" + Convert.ToString(Convert.ToInt32(size[1]), 16).PadLeft(8, '0').ToUpper();
        }

        /// <summary>
        /// Returns the mapped library file for the project, or an empty string when none is
        /// recorded; a null project_file makes ContainsKey throw.
        /// </summary>
        public void GetDependentLibs(string project_file, out string lib_file)
        {
            if (DependLibDict.ContainsKey(project_file))
            {
                lib_file = DependLibDict[project_file];
            }
            else
            {
                lib_file = "";
            }
        }

        /// <summary>
        /// Same lookup as GetDependentLibs, against the application map.
        /// </summary>
        public void GetDependentApps(string project_file, out string hex_file)
        {
            if (DependAppDict.ContainsKey(project_file))
            {
                hex_file = DependAppDict[project_file];
            }
            else
            {
                hex_file = "";
            }
        }

    }
}
