/*
 * Holds compiler and toolchain settings in static fields, so every instance reads and writes the
 * same values. On first use, the static constructor parses the compiler parameter XML into one
 * master list and several per-tool lists. It then reads editor preferences and the current
 * toolchain root from the current user's registry. From the bin directories it derives the
 * include, library and script directories. Instance properties are thin wrappers over those
 * statics. SetCPath, SetASMPath and SetGCCPath recompute whole groups of paths from a single
 * directory, while the plain setters change one value only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Encrypt;
using Decrypt;
using System.IO;

namespace Configuration
{
    public class CompileOption
    {
        /// <summary>
        /// Public static flag that this class itself never reads or writes.
        /// </summary>
        public static bool Compiling = false;
        private static string reg_name = "HRIDE_ff6edf1e-a8ec-4c04-99ce-e9b7356331fd";
        /// <summary>
        /// Static field initializers run in textual order before the static constructor body, so
        /// this is set before the path fields below concatenate it.
        /// </summary>
        private static string start_path = System.Windows.Forms.Application.StartupPath;
        /// <summary>
        /// Every parameter from every parsed section lands here. The per-tool lists below hold
        /// references to the same Parameter objects, so editing one through any list shows in all
        /// of them.
        /// </summary>
        private static List<Parameter> para_list; //project, hicc, evmeria, hrco, hasm类型参数表
        private static List<Parameter> evmeria_list; //hrcc类型参数
        private static List<Parameter> hasm_list; //hasm类型参数
        private static List<Parameter> gcc_list; //gcc类型参数
        private static List<Parameter> hlib_list; //hlib类型参数
        private static List<Parameter> es32lib_list; //ar类型参数
            private static List<Parameter> cppgpp_list; //g++类型参数
    //---------------------------------------------------
        private static string c_bin_path = start_path + "\\EVMERIA v1.0\\tools\\bin\\"; //c工具路径
        private static string c_include_path = start_path + "\\EVMERIA v1.0\\tools\\INCLUDE\\"; //c工具头文件路径
        private static string c_asm_include_path = start_path + "\\EVMERIA v1.0\\tools\\ASMINCLUDE\\"; //c工具头文件路径
        private static string c_library_path = start_path + "\\EVMERIA v1.0\\tools\\Library\\"; //c工具库文件路径
        private static string c_script_path = start_path + "\\EVMERIA v1.0\\tools\\Scripts\\"; //c工具链接脚本路径

        private static string asm_bin_path = start_path + "\\EVMERIA v1.0\\toolsasm\\bin\\"; //asm汇编工具路径
        private static string asm_include_path = start_path + "\\EVMERIA v1.0\\toolsasm\\INCLUDE\\"; //汇编工具头文件路径
        private static string asm_script_path = start_path + "\\EVMERIA v1.0\\toolsasm\\Scripts\\"; //汇编工具头文件路径
        /// <summary>
        /// Stays null until ProjectFile is assigned; nothing in this class sets it.
        /// </summary>
        private static string curr_project; //当前工程路径

        private static string processor = ""; //处理器型号
        private static List<string> user_keywords = new List<string>(); //用户自定义关键字

        private static bool auto_format = true; //自动格式化标识
        private static bool enable_parser = true; //启用分析友元标识
        private static bool display_members = true; //显示分析出来提示标识
        //---------------------------------------------------
        private static String gcc_bin = "";      //新gcc路径
        private static String gcc_exe = "";      //新gcc
        private static String obj_copy = "";     //objcopy
        private static String obj_dump = "";     //objdump
        private static String size = "";     //size
        private static String gdb_exe = "";     //gdb
        private static String gcc_name = "";    //gcc名字
        private static String gcc_version = ""; //gcc版本
        private static String ar_exe = ""; //ar
        private static String strip_exe = ""; //strip
        private static String gpp_exe = ""; //g++
        private static List<string> gcc_sys_includes = new List<string>(); //gcc系统目录
        /// <summary>
        /// Keyed by project file and read by GetDependentLibs; it is only populated through the
        /// DependLibDict property.
        /// </summary>
        private static Dictionary<string, string> depend_lib_dict = new Dictionary<string, string>(); //工程所依赖的lib
        /// <summary>
        /// Keyed by project file and read by GetDependentApps; it is only populated through the
        /// DependAppDict property.
        /// </summary>
        private static Dictionary<string, string> depend_app_dict = new Dictionary<string, string>(); //工程所依赖的应用工程

        /// <summary>
        /// Runs once, before the first access to the type. ReadCompile must come first because it
        /// creates the parameter lists, and ReadReg then overwrites the initializer paths. An
        /// exception escaping either call surfaces as TypeInitializationException on every later
        /// use of the class.
        /// </summary>
        static CompileOption()
        {
            //读取xml文件
            ReadCompile ();
            ReadReg();
        }

        /// <summary>
        /// Has nothing to initialise, because all state is static and shared by every instance.
        /// </summary>
        public CompileOption()
        {
        }
        /// <summary>
        /// Returns the live master list rather than a copy, so changes a caller makes to it are
        /// seen everywhere.
        /// </summary>
        public List<Parameter> ParaList
        {
            get
            {
                return para_list;
            }
        }
        /// <summary>
        /// Unlike SetCPath, this setter replaces only the bin path; the include, library and script
        /// paths keep their earlier values.
        /// </summary>
        public String CBinPath
        {
            get
            {
                return c_bin_path;
            }
            set
            {
                c_bin_path = value;
            }
        }
        public String CIncludePath
        {
            get
            {
                return c_include_path;
            }
            set
            {
                c_include_path = value;
            }
        }
        public String CASMPath
        {
            get
            {
                return c_asm_include_path;
            }
            set
            {
                c_asm_include_path = value;
            }
        }
        /// <summary>
        /// Unlike SetASMPath, this setter does not rederive the assembler include and script paths.
        /// </summary>
        public String ASMBinPath
        {
            get
            {
                return asm_bin_path;
            }
            set
            {
                asm_bin_path = value;
            }
        }
        public String ASMInludePath
        {
            get
            {
                return asm_include_path;
            }
            set
            {
                asm_include_path = value;
            }
        }
        public String CLibrayPath
        {
            get
            {
                return c_library_path;
            }
            set
            {
                c_library_path = value;
            }
        }
        public String CScriptPath 
        {
            get
            {
                return c_script_path;
            }
            set
            {
                c_script_path = value;
            }
        }
        public String ASMScriptPath
        {
            get
            {
                return asm_script_path;
            }
            set
            {
                asm_script_path = value;
            }
        }
        public String ProjectFile 
        {
            get
            {
                return curr_project;
            }
            set
            {
                curr_project = value;
            }
        }

        public String Processor
        {
            get { return processor; }
            set { processor = value; }
        }
        /// <summary>
        /// ReadReg either replaces this list object or clears it in place. A reference fetched
        /// earlier may therefore stop tracking the current keywords after a reload.
        /// </summary>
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

       
        public String GCCBin
        {
            get
            {
                return gcc_bin;
            }
            set
            {
                gcc_bin = value;
            }
        }
        public String GCCExe
        {
            get
            {
                return gcc_exe;
            }
            set
            {
                gcc_exe = value;
            }
        }
        public String ObjCopy
        {
            get
            {
                return obj_copy;
            }
            set
            {
                obj_copy = value;
            }
        }
        public String ObjDump
        {
            get
            {
                return obj_dump;
            }
            set
            {
                obj_dump = value;
            }
        }
        public String Size
        {
            get
            {
                return size;
            }
            set
            {
                size = value;
            }
        }
        public String GDBExe
        {
            get
            {
                return gdb_exe;
            }
            set
            {
                gdb_exe = value;
            }
        }
         public String GCCName {
            get {
                return gcc_name;
            }
            set {
                gcc_name = value;
            }
        }
        public String GCCVersion {
            get {
                return gcc_version;
            }
            set {
                 gcc_version = value;
            }
        }

        public String ArExe {
            get {
                return ar_exe;
            }
            set {
                 ar_exe = value;
            }
        }
        public String StripExe {
            get {
                return strip_exe;
            }
            set {
                strip_exe = value;
            }
        }
        public String GppExe {
            get {
                return gpp_exe;
            }
            set {
                gpp_exe = value;
            }
        }
        /// <summary>
        /// SetGCCPath clears and refills whatever list this property currently refers to, so a list
        /// assigned here gets overwritten on the next call.
        /// </summary>
        public List<string> GCCSysIncludes {
            get {
                return gcc_sys_includes;
            }
            set {
                gcc_sys_includes = value;
            }
        }

        /// <summary>
        /// The dictionary keeps its default string comparer unless a replacement with another
        /// comparer is assigned here, so lookups are case-sensitive by default.
        /// </summary>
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

        #region 读注册表
        /// <summary>
        /// 读注册表
        /// </summary>
        public static void ReadReg() { 
            string c_path;   //c路径
            string asm_path; //asm路径
            string keyWords;
            string auto_format;
            string enable_parser;
            string display_members;
            // OpenSubKey returns null for a missing key, and GetValue returns null for a missing
            // value. Either case makes the next call throw inside this try, and the catch below
            // handles it.
            try
            {
                //读取编辑器设置
                Microsoft.Win32.RegistryKey settingKey = Microsoft.Win32.Registry.CurrentUser;
                Microsoft.Win32.RegistryKey UseKey = settingKey.OpenSubKey("SOFTWARE")
                                                                             .OpenSubKey("IXBEREX")
                                                                             .OpenSubKey("HRIDE4.0")
                                                                             .OpenSubKey("1.0")
                                                                             .OpenSubKey("DIALOGPAGE")
                                                                             .OpenSubKey("IXBEREX.ProjectManager.OptionPage");

                // Keywords are stored as a single comma-separated string. The three flags are
                // stored as text and compared later against the exact string "True".
                keyWords = UseKey.GetValue("Keywords").ToString();                 //读取关键字
                auto_format = UseKey.GetValue("AutoFormat").ToString();       //读取自动格式化标识
                enable_parser = UseKey.GetValue("EnableParser").ToString();   //读取启用分析标识
                display_members = UseKey.GetValue("DisplayMembers").ToString(); //读取分析提示成员标识 

            }
            catch (Exception )
            {
                // The fallback is all or nothing. If only DisplayMembers is missing, keywords and
                // flags that were already read are discarded too, leaving no keywords and all
                // three flags on.
                keyWords = "";
                auto_format = "True";
                enable_parser = "True";
                display_members = "True";
            }

            string toolchain_path; //当前工具链路径
            try
            {
                Microsoft.Win32.RegistryKey userKey = Microsoft.Win32.Registry.CurrentUser;
                // The ToolChains key names the active subkey in its "current" value, and that
                // subkey's "path" value holds the toolchain root.
                Microsoft.Win32.RegistryKey chainsKey = userKey.OpenSubKey("SOFTWARE")
                                                               .OpenSubKey("IXBEREX")
                                                               .OpenSubKey("ToolChains");
                string current = chainsKey.GetValue("current").ToString();
                Microsoft.Win32.RegistryKey currentKey = chainsKey.OpenSubKey(current);
                toolchain_path = currentKey.GetValue("path").ToString();
            }
            catch (Exception)
            {
                // An empty path here selects the bundled tree under the start path in the branch
                // below.
                toolchain_path = "";
            }

            // With no toolchain registered, the bundled EVMERIA v1.0 tree under the start path is
            // used.
            if (toolchain_path != "")
            {
                // For example, a root of C:\TC gives C:\TC\tools\bin for C and C:\TC\toolsasm\bin
                // for the assembler.
                c_path = toolchain_path + "\\tools\\bin";
                asm_path = toolchain_path + "\\toolsasm\\bin";
            }
            else
            {
                c_path = start_path + "\\EVMERIA v1.0\\tools\\bin";
                asm_path = start_path + "\\EVMERIA v1.0\\toolsasm\\bin";
            }


            // The comparison is exact and case-sensitive, so a stored "true" or "1" turns the flag
            // off.
            if (auto_format == "True") 
            {
                CompileOption.auto_format = true;
            }
            else
            {
                CompileOption.auto_format = false;
            }

            if (enable_parser == "True") 
            {
                CompileOption.enable_parser = true;
            }
            else
            {
                CompileOption.enable_parser = false;
            }

            if (display_members == "True")
            {
                CompileOption.display_members = true;
            }
            else
            {
                CompileOption.display_members = false;
            }

            if (keyWords != "")
            {
                // Split keeps empty pieces, and Remove then drops the first empty entry. For
                // example, "a,b," yields a and b. Assigning a new list replaces the object that
                // UserKeywords returns.
                CompileOption.user_keywords = keyWords.Split(',').ToList();
                CompileOption.user_keywords.Remove("");
            }
            else 
            {
                // Clears in place, so existing references to the list see it empty.
                CompileOption.user_keywords.Clear(); 
            }

            if (c_path != "")
            {
                CompileOption.c_bin_path = c_path; 
            }
            else
            {
                CompileOption.c_bin_path = start_path + "\\EVMERIA v1.0\\tools\\bin";
            }

            // GetDirectoryName strips the last segment. C:\TC\tools\bin becomes C:\TC\tools, which
            // gives C:\TC\tools\INCLUDE. The bin path must therefore have no trailing backslash,
            // or the derived folders would land inside bin.
            CompileOption.c_include_path = Path.GetDirectoryName(CompileOption.c_bin_path) + "\\INCLUDE";
            CompileOption.c_asm_include_path = Path.GetDirectoryName(CompileOption.c_bin_path) + "\\ASMINCLUDE";
            CompileOption.c_library_path = Path.GetDirectoryName(CompileOption.c_bin_path) + "\\Library";
            CompileOption.c_script_path = Path.GetDirectoryName(CompileOption.c_bin_path) + "\\Scripts";

            if (asm_path != "")
            {
                CompileOption.asm_bin_path = asm_path; 
            }
            else
            {
                CompileOption.asm_bin_path = start_path + "\\EVMERIA v1.0\\toolsasm\\bin";
            }

            // The assembler tree only gets INCLUDE and Scripts siblings; it has no ASMINCLUDE or
            // Library counterpart.
            CompileOption.asm_include_path = Path.GetDirectoryName(CompileOption.asm_bin_path) + "\\INCLUDE";
            CompileOption.asm_script_path = Path.GetDirectoryName(CompileOption.asm_bin_path) + "\\Scripts";
        }
        #endregion
        /// <summary>
        /// An empty string leaves all five C paths unchanged. Otherwise the four sibling folders
        /// are derived exactly as in ReadReg. For example, D:\X\tools\bin gives D:\X\tools\Library.
        /// Pass the path without a trailing separator.
        /// </summary>
        public void SetCPath(string path)
        {
            if (path != "")
            {

                CompileOption.c_bin_path = path; 
                CompileOption.c_include_path = Path.GetDirectoryName(path) + "\\INCLUDE";
                CompileOption.c_asm_include_path = Path.GetDirectoryName(path) + "\\ASMINCLUDE";
                CompileOption.c_library_path = Path.GetDirectoryName(path) + "\\Library";
                CompileOption.c_script_path = Path.GetDirectoryName(path) + "\\Scripts";
            }
        }
        /// <summary>
        /// Ignores an empty string. Otherwise it sets the assembler bin path and derives INCLUDE
        /// and Scripts from its parent folder, just as ReadReg does.
        /// </summary>
        public void SetASMPath(string path)
        {
            if (path != "")
            {
                CompileOption.asm_bin_path = path;
                CompileOption.asm_include_path = Path.GetDirectoryName(path) + "\\INCLUDE";
                CompileOption.asm_script_path = Path.GetDirectoryName(path) + "\\Scripts";
            }
        }

        #region 解析XML
        /// <summary>
        /// 解析XML
        /// </summary>
        public static void ReadCompile()
        {
            // Recreating every list means a second call discards earlier results. Lists obtained
            // before that call through ParaList or GetValidParaList keep the old contents.
            para_list = new List<Parameter>();
            hasm_list = new List<Parameter>();
            evmeria_list = new List<Parameter>();
            gcc_list = new List<Parameter>();
            hlib_list = new List<Parameter>();
            es32lib_list = new List<Parameter>();
            cppgpp_list = new List<Parameter>();

            // Opens the file named compiler, which has no extension, under Configure in the
            // startup folder. XmlReader.Create throws if it is absent, and here that would happen
            // during type initialisation.
            XmlReader reader = XmlReader.Create(start_path + "\\Configure\\compiler");
            while (reader.Read())
            {
                #region project hicc evmeria hrco hasm hlink节点
                // Name also matches end tags, so the IsStartElement check below lets only opening
                // tags start a section scan.
                if (reader.Name == "project" || reader.Name == "hicc" || reader.Name == "evmeria" || reader.Name == "hrco" || reader.Name == "hasm" || reader.Name == "hlink")
                {
                    if (reader.IsStartElement())
                    {
                        // The section's value attribute becomes the category of every parameter in
                        // it.
                        string category = reader.GetAttribute("value");
                        // ReadSubtree confines the inner loop to this section's element and its
                        // descendants, so para elements from other sections are never picked up
                        // here.
                        XmlReader subReader = reader.ReadSubtree();
                        while (subReader.Read())
                        {
                            if (subReader.Name == "para" && subReader.IsStartElement())
                            {
                                Parameter p = new Parameter();
                                // An attribute that is absent leaves the matching field null.
                                p.para_name = subReader.GetAttribute("name");
                                p.default_value = subReader.GetAttribute("default");
                                p.control_type = subReader.GetAttribute("type");
                                p.value_type = subReader.GetAttribute("valtype");
                                p.category = category;
                                p.para = subReader.GetAttribute("paraname");
                                p.text_list = subReader.GetAttribute("textlist");
                                p.text = subReader.GetAttribute("text");
                                p.other = subReader.GetAttribute("other");
                                p.ishow = subReader.GetAttribute("ishow");
                                p.note = subReader.GetAttribute("note");
                                // Every para in these sections is added to the master list
                                // whatever its flags say. It may also join several per-tool lists
                                // as the same object.
                                para_list.Add(p);
                                // A flag counts only when its attribute is exactly "1"; any other
                                // value or a missing attribute leaves the parameter out of that
                                // list.
                                if (subReader.GetAttribute("inhrcc") != null && subReader.GetAttribute("inhrcc") == "1")
                                {
                                    evmeria_list.Add(p);
                                }
                                if (subReader.GetAttribute("inhasm") != null && subReader.GetAttribute("inhasm") == "1")
                                {
                                    hasm_list.Add(p);
                                }
                                if (subReader.GetAttribute("ingcc") != null && subReader.GetAttribute("ingcc") == "1")
                                {
                                    gcc_list.Add(p);
                                }
                                if (subReader.GetAttribute("inhlib") != null && subReader.GetAttribute("inhlib") == "1")
                                {                                    
                                    hlib_list.Add(p);
                                }
                                if (subReader.GetAttribute("ines32lib") != null && subReader.GetAttribute("ines32lib") == "1")
                                {
                                    es32lib_list.Add(p);
                                }
                                if (subReader.GetAttribute("incppgpp") != null && subReader.GetAttribute("incppgpp") == "1")
                                {
                                    cppgpp_list.Add(p);
                                }
                            }
                        }
                        // Skips the gcc check below for this node and moves the outer loop on.
                        continue;
                    }
                }
                #endregion

                #region gcc汇编 链接参数节点
                // In gcc sections only the ingcc, ines32lib and incppgpp flags are honoured. The
                // inhrcc, inhasm and inhlib flags are ignored here.
                if (reader.Name == "gcc")
                {
                    if (reader.IsStartElement())
                    {
                        string category = reader.GetAttribute("value");
                        XmlReader subReader = reader.ReadSubtree();
                        while (subReader.Read())
                        {
                            if (subReader.Name == "para" && subReader.IsStartElement())
                            {
                                Parameter p = new Parameter();
                                p.para_name = subReader.GetAttribute("name");
                                p.default_value = subReader.GetAttribute("default");
                                p.control_type = subReader.GetAttribute("type");
                                p.value_type = subReader.GetAttribute("valtype");
                                p.category = category;
                                p.para = subReader.GetAttribute("paraname");
                                p.text_list = subReader.GetAttribute("textlist");
                                p.text = subReader.GetAttribute("text");
                                p.other = subReader.GetAttribute("other");
                                p.ishow = subReader.GetAttribute("ishow");
                                p.note = subReader.GetAttribute("note");
                                para_list.Add(p);
                                if (subReader.GetAttribute("ingcc") != null && subReader.GetAttribute("ingcc") == "1")
                                {
                                    gcc_list.Add(p);
                                }

                                if (subReader.GetAttribute("ines32lib") != null && subReader.GetAttribute("ines32lib") == "1")
                                {
                                    es32lib_list.Add(p);
                                }

                                if (subReader.GetAttribute("incppgpp") != null && subReader.GetAttribute("incppgpp") == "1")
                                {
                                    cppgpp_list.Add(p);
                                }
                            }
                        }
                    }
                }

                #endregion 

            }

            reader.Close();
        }

        #endregion
        //得到有效的参数列表 evmeria\hasm\gcc
        public List<Parameter> GetValidParaList(int type) 
        {
            // The codes map 1 to inhrcc, 2 to inhasm, 3 to ingcc, 4 to inhlib, 5 to ines32lib and
            // 6 to incppgpp. Every other value returns a fresh empty list, so anything added to it
            // is not stored.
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

        //设置gcc信息
        public void SetGCCPath(String path, String name, String version) {
            // The name is used as a tool prefix. For example, path D:\g\bin with name pfx gives
            // D:\g\bin\pfx-gcc.exe and D:\g\bin\pfx-objcopy.exe. Paths are built by concatenation,
            // so ".." segments stay unresolved.
            GCCBin = path;

            // Clearing first stops repeated calls from piling up include directories from earlier
            // toolchains.
            GCCSysIncludes.Clear();

            GCCName = name;
            GCCVersion = version;
            GCCSysIncludes.Add(GCCBin + "\\..\\" + GCCName + "\\cmsis_core\\");

            GCCExe = GCCBin + "\\" + GCCName + "-gcc.exe";
            ObjCopy = GCCBin + "\\" + GCCName + "-objcopy.exe";
            ObjDump = GCCBin + "\\" + GCCName + "-objdump.exe";
            Size = GCCBin + "\\" + GCCName + "-size.exe";
            GDBExe = GCCBin + "\\" + GCCName + "-gdb.exe";
            GppExe = GCCBin + "\\" + GCCName + "-g++.exe";
			ArExe = GCCBin + "\\" + GCCName + "-ar.exe";
            StripExe = GCCBin + "\\" + GCCName + "-strip.exe";

            GCCSysIncludes.Add(GCCBin + "\\..\\" + GCCName + "\\include\\");
            // Version 9.2.1 with the example above gives D:\g\bin\..\lib\gcc\pfx\9.2.1\include\.
            GCCSysIncludes.Add(GCCBin + "\\..\\lib\\gcc\\" + GCCName + "\\" + GCCVersion + "\\include\\"); 
            // Points to the include folder under Configure in the application's startup directory,
            // whichever toolchain is chosen.
            GCCSysIncludes.Add(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Configure\\include"));
            GCCSysIncludes.Add(GCCBin + "\\..\\" + GCCName + "\\cmsis_core\\");
        }

        //获取ROM RAM size
        public void GetSizeInfo(out String default_rom_size, out String default_ram_size) 
        {
            // Both config objects come from classes not shown here. The chip name from DebugConfig
            // selects the chip, and the returned array supplies the ROM size first and the RAM
            // size second.
            ChipConfig cc = new ChipConfig();
            DebugConfig dc = new DebugConfig();
            String[] size = cc.GetChipInfo(dc.ChipName);
            // The entries are parsed as decimal, and ROM is doubled before formatting as 8-digit
            // upper-case hex. For example, "4096" becomes 8192, which is 0x00002000. Non-numeric
            // text makes Convert.ToInt32 throw a FormatException.
            default_rom_size = "0x" + Convert.ToString(Convert.ToInt32(size[0]) * 2, 16).PadLeft(8, '0').ToUpper();
            // RAM is formatted without scaling. For example, "1024" becomes 0x00000400.
            default_ram_size = "0x" + Convert.ToString(Convert.ToInt32(size[1]), 16).PadLeft(8, '0').ToUpper();
        }

        //获取工程所依赖的lib工程
        public void GetDependentLibs(string project_file, out string lib_file) 
        {
            // The project file must match a key exactly, and an unknown project yields an empty
            // string rather than null.
            if (depend_lib_dict.ContainsKey(project_file))
            {
                lib_file = depend_lib_dict[project_file];
            }
            else {
                lib_file = "";
            }
        }

        //获取工程所依赖的应用工程
        public void GetDependentApps(string project_file, out string hex_file)
        {
            // Works like GetDependentLibs, but on the application-project dictionary, whose values
            // are returned as hex_file. A missing key gives an empty string.
            if (depend_app_dict.ContainsKey(project_file))
            {
                hex_file = depend_app_dict[project_file];
            }
            else
            {
                hex_file = "";
            }
        }
    }
}
