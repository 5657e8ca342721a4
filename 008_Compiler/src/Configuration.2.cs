/*
 * Holds the compiler tasks' shared settings as static members: tool names and paths, project and
 * output locations, item lists, option descriptions, and the error and warning counters. The
 * static constructor loads the IIC list once. Initial fills the path fields from a CompileOption
 * and derives the clang folder and include list from the GCC folder. ReadOption collects option
 * descriptions for one task category, and SearchOptions looks them up. Because all of this is
 * static, every task in the same process sees and changes the same values. The file also holds a
 * case-insensitive comparer, an error record and result codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using Configuration;

namespace Compiler
{
	public class Configuration
    {
        /// <summary>
        /// Tasks increment this before logging an error; CleanOutput logs only while it is below
        /// 50.
        /// </summary>
        internal static int ErrorCount = 0; //error count
        internal static int WarningCount = 0;//warning count
        private static bool coherence = true;  // 配置工具与IDE的通信开关
        private static List<Parameter> parameters;  // 编译工具配置参数说明集
        public static string LinkReserved  // 链接地址保留空间大小
        {
            get;
            set;
        }

        public static string StackReserved  // 栈空间保留空间大小
        {
            get;
            set;
        }

        public static string hicpExeName = "hicp.exe";
        public static string evmeriaExeName = "evmeria.exe";
        public static string esccExeName = "clang.exe";
        public static string hrcoExeName = "hrco.exe";
        public static string escoExeName = "llvm-lto.exe";
        public static string hasmExeName = "hasm.exe";
        public static string esasmExeName = "esasm.exe";
        public static string hlinkExeName = "hlink.exe";
        public static string eslinkExeName = "esld.exe";
        public static string hdasmExeName = "HDASM.exe";
        public static string idbExeName = "idb.exe";
        /// <summary>
        /// ReadOption appends to this list and nothing here clears it, so reading the same category
        /// twice stores duplicates. SearchOptions then returns the first of them.
        /// </summary>
        public static List<Options> taskOptions=new List<Options>();  //编译选项集
        public static DateTime compiler_time;
        public static string project_path;  // 方案目录
        public static string option_path;   // 选配目录
        public static string hrco_depends="";  // 路径下以.o名字为开头的文件
        public static string hlink_depends="";  // 路径下以.o, .obj, .lib名字为开头的文件
        public static string hasm_to_hlink_depends = "";  // 路径下以.asm名字为开头的文件
        /// <summary>
        /// Initial overwrites this through GetDependentLibs. CleanOutput reads it as a comma
        /// separated list and treats an empty string as meaning no libraries.
        /// </summary>
        public static string LibDependences = "";  //链接库依赖
        public static string c_bin_path;  // hrcc目录
        public static string c_library_path;  // hrcc库目录
        public static string c_script_path;  // hrcc脚本目录
        public static string hicc_sysinclude;  // evmeria sysinclude目录
        public static string hasm_sysinclude;  // hrcc的asm文件备用include路径
        public static string c_ext_processor_path;  // hrcc处理器目录
        public static string asm_bin_path;  // hasm目录
        public static string asm_include_path;  // hasm include目录
        public static string asm_script_path;  // hasm脚本目录
        public static string asm_ext_processor_path;  // hasm处理器目录
        public static string gcc_bin;
        public static string llvm_bin;
        public static string CC;
        public static string llvm_CC;
        public static string OBJCOPY;
        public static string OBJDUMP;
        public static string SIZE;
        public static string llvm_size;
        public static string SizeText;
        public static string IsMagicoKit = "False";

        public static string DefaultRamSize;
        public static string DefaultRomSize;
        public static bool DoneGenO = false;

        public static List<string> llvm_sys_include;//llvm include file dir
        public enum ToolChainType
        { 
            TC_LLVM,// clang for c file as default
            TC_GCC,//gcc for c file when Compile option changed
            TC_ES32CC//es32cc for C file when build request of mini release by Compile option changed
        }

        /// <summary>
        /// Defaults to clang; nothing in this file changes it.
        /// </summary>
        public static ToolChainType tool_chain_type = ToolChainType.TC_LLVM;
        public static string BuildSingleFile = null;  //编译一个指定的文件

        public static string LIBGEN;
        public static string STRIP;
        public static string GPP;
        public static string GCC_Name;
        public static string GCC_Version;

        public static string processor;
        public const string CortexM0 = "Cortex-M0";
        public const string CortexM3 = "Cortex-M3";
        
       
        public static string OptimizationLevel="O0";//优化等级编译选项
        public static string ProjectName;
        public static string OutputPath;
        public static string ProjectType;
        public static bool preprocessIsolated = true;  // 是否单独预处理只存在于Magico开发中。2014.05.17
        public static string preParameters = "";  // 预处理参数，用来填充@c

        /// <summary>
        /// Stays null until a caller sets it; CleanOutput deletes nothing while it is null.
        /// </summary>
        public static List<string> source_items=null;
        public static ITaskItem[] c_items;
        public static ITaskItem[] asm_items;
        public static ITaskItem[] obj_items;
        public static ITaskItem[] S_items;
        public static ITaskItem[] o_items;
        public static ITaskItem[] hicp_items;
        public static ITaskItem[] lib_items;
        public static List<string> o_rebuild=new List<string>();
        public static string[] asm_files;
        public static string[] obj_files;
        public static string[] lkr_files;
        
        public static ITaskItem[] cpp_items;

        public static string hrcoCompiledFile;
        public static string targetFile = "";
        public static object SafeVisitor = new object();//thread safe sync lock
        public static Dictionary<string, List<string>> dependence = new Dictionary<string, List<string>>();
        public static Dictionary<string, List<string>> Error = new Dictionary<string, List<string>>();

        public static IgnoreCaseCompare iCompare = new IgnoreCaseCompare();  //比较源文件和第一级依赖文件的大小写
        
        public class Options
        {
            public string optionname;
            public string valtype;
            public string defaultval;
            public string contype;
            public string ishow;
            public string paraname;
            public string ext;
            public string textlist;
        }

        

        public static List<string> IICList = new List<string>();  //iic案例列表 2013.3.26
        public static string LogDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
            + @"\Log\Compiler";  //日志文本所在目录  2013.10.31
        public static string ldFileName="";  //调用链接器所需要的脚本文件  2023.4.17

        /// <summary>
        /// Every path taken from CompileOption has '/' turned into '\'. project_path is read here
        /// but not assigned, so GetDependentLibs receives whatever value it holds at call time.
        /// Calling Initial again rebuilds llvm_sys_include rather than appending to it.
        /// </summary>
        public static void Initial()//initial all the configurations
        {
            CompileOption compOption = new CompileOption();

            c_bin_path = compOption.CBinPath.Replace('/', '\\');
            c_library_path = compOption.CLibrayPath.Replace('/', '\\');
            c_script_path = compOption.CScriptPath.Replace('/', '\\');
            c_ext_processor_path = Path.Combine(c_bin_path, "processors");

            hicc_sysinclude = compOption.CIncludePath.Replace('/', '\\');
            hasm_sysinclude = compOption.CASMPath.Replace('/', '\\');

            asm_bin_path = compOption.ASMBinPath.Replace('/', '\\');
            asm_include_path = compOption.ASMInludePath.Replace('/', '\\');
            asm_script_path = compOption.ASMScriptPath.Replace('/', '\\');
            asm_ext_processor_path = Path.Combine(asm_bin_path, "processors");

            processor = compOption.Processor;

            gcc_bin = compOption.GCCBin.Replace('/', '\\');
            CC = compOption.GCCExe.Replace('/', '\\');
            OBJCOPY = compOption.ObjCopy.Replace('/', '\\');
            OBJDUMP = compOption.ObjDump.Replace('/', '\\');
            SIZE = compOption.Size.Replace('/', '\\');
            compOption.GetSizeInfo(out DefaultRomSize, out DefaultRamSize);
            compOption.GetDependentLibs(project_path, out LibDependences);

            LIBGEN = compOption.ArExe;
            STRIP = compOption.StripExe;
            GPP = compOption.GppExe;
            GCC_Version = compOption.GCCVersion;
            GCC_Name = compOption.GCCName;

            llvm_sys_include = new List<string>();

            // Derives the parent of the GCC bin folder. For example, C:\tools\gcc\bin\ is trimmed
            // to C:\tools\gcc\bin, then cut at its last backslash to C:\tools\gcc, which gives
            // llvm_bin C:\tools\gcc\clang. Only one trailing backslash is removed. A value with no
            // backslash, such as bin, is kept whole and gives bin\clang.
            string tmpGcc_bin = gcc_bin.Trim();
            if (tmpGcc_bin.EndsWith("\\"))
            {
                tmpGcc_bin = tmpGcc_bin.Substring(0, tmpGcc_bin.Length - 1);
            }

            if (tmpGcc_bin.LastIndexOf('\\') != -1)
            {
                tmpGcc_bin = tmpGcc_bin.Substring(0, tmpGcc_bin.LastIndexOf('\\'));
            }
            llvm_bin = tmpGcc_bin + "\\clang";
            llvm_CC = llvm_bin + "\\clang.exe";
            llvm_size = llvm_bin + "\\llvm-size.exe";

            // The include folders are added in this fixed order, alternating between folders under
            // the toolchain root and folders under the application's Configure\include.
            llvm_sys_include.Add(tmpGcc_bin + "\\arm-none-eabi\\include");

            llvm_sys_include.Add(tmpGcc_bin + "\\lib\\gcc\\arm-none-eabi\\4.7.2\\include");

            llvm_sys_include.Add(Path.Combine(Application.StartupPath, "Configure\\include"));
            llvm_sys_include.Add(tmpGcc_bin + "\\arm-none-eabi\\cmsis_core");
            llvm_sys_include.Add(Path.Combine(Application.StartupPath, "Configure\\include\\cmsis_core"));
        }


        /// <summary>
        /// Reads IICSpec.ini under the application's Extensions\Application folder, one entry per
        /// line. Lines that are empty or only whitespace are skipped; the others are stored
        /// untrimmed. If the file is missing, IICList stays empty.
        /// </summary>
        private static void LoadIICProcessors()
        {
            string tmpFile = Application.StartupPath + "\\Extensions\\Application\\IICSpec.ini";

            if (File.Exists(tmpFile))
            {
                string[] iicInfo = File.ReadAllLines(tmpFile);
                foreach (string iic in iicInfo)
                {
                    if (iic.Trim() != "")
                    {
                        IICList.Add(iic);
                    }
                }
            }
        }

        /// <summary>
        /// Runs once, before the first use of any Configuration member, so IICList is filled before
        /// any task reads it and is never reloaded.
        /// </summary>
        static Configuration()
        {
            LoadIICProcessors();
        }

        public class Switch
        {
            public static string On = "True";
            public static string Off = "False";
        }

        /// <summary>
        /// A non-null inputVal decides alone: it is trimmed and compared case-sensitively with
        /// "True", so " True " gives true but "true" and "" give false. defaultVal is consulted
        /// only when inputVal is null, and only "True" turns it on.
        /// </summary>
        public static bool InputSwitch(string inputVal, string defaultVal)
        {
            if (inputVal == null && defaultVal == Switch.On)
                return true;
            if (inputVal != null && inputVal.Trim() == Switch.On)
                return true;
            return false;
        }

        /// <summary>
        /// Creates a fresh CompileOption on each call and keeps its parameter list in the static
        /// parameters field. Only parameters whose category equals task exactly are copied into new
        /// Options and appended to taskOptions.
        /// </summary>
        public static void ReadOption(string task)
        {
            CompileOption compOption = new CompileOption();
            parameters = compOption.ParaList;

            foreach(Parameter para in parameters)
            {
                if(para.category == task)
                {
                    Options op = new Options();
                    op.optionname = para.para_name;
                    op.valtype = para.value_type;
                    op.defaultval = para.default_value;
                    op.contype = para.control_type;
                    op.ishow = para.ishow;
                    op.paraname = para.para;
                    op.ext = para.other;
                    op.textlist = para.text_list;
                    taskOptions.Add(op);
                }
            }
        }

        /// <summary>
        /// Linear search with an exact, case-sensitive name match. It returns the first match, or
        /// null when nothing matches.
        /// </summary>
        public static Options SearchOptions(string optionname)
        {
            if (taskOptions == null)
                return null;
            foreach (Options op in taskOptions)
            {
                if (op.optionname == optionname)
                    return op;
            }
            return null;
        }

        /// <summary>
        /// Writes the stack trace and message to a new file in LogDirectory, creating the folder if
        /// needed. The file name is the current local time as DateTime.ToString formats it under
        /// the current culture, with '/', ' ' and ':' replaced by '-', and it has no extension. Two
        /// exceptions written within the same second share a name, and the later one overwrites the
        /// earlier.
        /// </summary>
        public static void ExceptionShoot(Exception e)
        {
            if (!Directory.Exists(LogDirectory))
                Directory.CreateDirectory(LogDirectory);
            string LogFileName = LogDirectory + "\\"
                + DateTime.Now.ToString().Replace('/', '-').Replace(' ', '-').Replace(':', '-');
            File.WriteAllText(LogFileName, e.StackTrace + ":\n" + e.Message);
        }

        /// <summary>
        /// 使用Magico的RV32处理器时，有返回true的调用
        /// </summary>
        /// <returns></returns>
        public static bool IsRV32()
        {
            // Case-insensitive substring test on processor, which Initial sets. Before Initial has
            // run, processor is null and this call throws a NullReferenceException.
            return processor.ToUpper().Contains("RV32");
        }
	}

    /// <summary>
    /// Equals uses string.Compare with ignoreCase set to true. GetHashCode returns the length, so
    /// strings that differ only in letter case share a hash. A null string makes GetHashCode throw.
    /// </summary>
    public class IgnoreCaseCompare : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return string.Compare(x, y, true) == 0;
        }

        public int GetHashCode(string obj)
        {
            return obj.Length;
        }
    }

    public class ErrorInfo
    {
        public String Type;
        public String FileName;
        public int Column;
        public int Line;        
        public String Information;
        public String Code;

        /// <summary>
        /// Collapsing works on non-overlapping pairs from the left: two backslashes become one, but
        /// three become two. On a platform whose separator is '/', the result is turned back to
        /// forward slashes. So src/a.c stays src/a.c there and becomes src\a.c on Windows.
        /// </summary>
        public static string NormalizePath(string fileName)
        {
            string s = fileName.Replace("\\\\", "\\").Replace("/", "\\");
            return System.IO.Path.DirectorySeparatorChar == '\\' ? s : s.Replace('\\', '/');
        }

        public ErrorInfo(String Type, String FileName, int Line, int Column, String Information, String Code)
        {
            this.Type = Type;
            // Collapses doubled backslashes and turns all slashes into the platform's separator, so
            // the same file reported in different styles compares equal. A null FileName throws.
            this.FileName = NormalizePath(FileName);
            this.Column = Column;
            this.Line = Line;
            this.Information = Information;
            this.Code = Code;
        }
    }

    public class Constants
    {
        public const int S_OK = 0; //Success
        public const int E_FALSE = -2147483648; //Generic Failure
        public const int E_NULLOBJECT = -2147483647;  // 空对象
        public const int E_NOTIMPL = -2147483646;  // 未实现
        public const int E_T_CONVERTOBJECT = -1073741823;  // 类型转换错误

    }

}
