/*
 * Holds the compiler's process-wide build state as static fields that the build tasks read and
 * write: tool and include paths, the toolchain choice, source item lists, option lists and
 * diagnostic counters. The static constructor fills in the external tool names and the custom
 * processor list on first use. Initial must then be called to resolve the toolchain paths from
 * CompileOption, with project_path already set, because Initial passes it on for the
 * dependent-library lookup. ReadOption fills taskOptions from the parameter list, and
 * SearchOptions looks up entries in that list.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Build.Framework;
using Configuration;

namespace Compiler
{
	public class Configuration
	{
		#region 内核结构体
		/// <summary>
		/// One option row that ReadOption copies from a CompileOption Parameter; every value is
		/// kept as the string the parameter gives.
		/// </summary>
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
		public const string CortexM0 = "Cortex-M0";
		public const string CortexM3 = "Cortex-M3";
		//定义错误数和警告数，避免错误或这个警告的数目很大且垂直增长
		internal static int ErrorCount ;
		internal static int WarningCount ;
		#endregion
		
		#region 外部函数
		public static void Initial()
		{
			CompileOption tmpOption = new CompileOption();
			// Each path is switched to backslash separators because later code joins paths with
			// literal "\\" strings.
			c_bin_path = tmpOption.CBinPath.Replace('/','\\');
			c_library_path = tmpOption.CLibrayPath.Replace('/','\\');
			c_script_path = tmpOption.CScriptPath.Replace('/','\\');
			c_ext_processor_path = Path.Combine( c_bin_path,"processors");
			hicc_sysinclude = tmpOption.CIncludePath.Replace('/','\\');
			hasm_sysinclude = tmpOption.CASMPath.Replace('/','\\');
			asm_bin_path = tmpOption.ASMBinPath.Replace('/','\\');
			asm_include_path = tmpOption.ASMInludePath.Replace('/','\\');
			asm_script_path = tmpOption.ASMScriptPath.Replace('/','\\');
			asm_ext_processor_path = Path.Combine( asm_bin_path, "processors");
			processor = tmpOption.Processor;
			
			gcc_bin = tmpOption.GCCBin.Replace('/','\\');
			CC = tmpOption.GCCExe.Replace('/','\\');
			OBJCOPY = tmpOption.ObjCopy.Replace('/','\\');
			OBJDUMP = tmpOption.ObjDump.Replace('/','\\');
			SIZE = tmpOption.Size.Replace('/','\\');
			tmpOption.GetSizeInfo(out DefaultRomSize, out DefaultRamSize);
			// Reads project_path as it stands at the moment of the call.
			tmpOption.GetDependentLibs(project_path, out LibDependences);
	
			LIBGEN = tmpOption.ArExe;
			STRIP = tmpOption.StripExe;
			GPP =tmpOption.GppExe;
			GCC_Version = tmpOption.GCCVersion;
			GCC_Name = tmpOption.GCCName;


			// A new list is created on each call, so calling Initial again replaces the include
			// set rather than extending it.
			llvm_sys_include = new List<string> ();
			// The llvm paths come from the parent of gcc_bin: a trailing backslash is removed,
			// then the last segment is dropped. For example, "C:\tc\bin\" becomes "C:\tc\bin",
			// then "C:\tc", giving llvm_bin "C:\tc\clang" and llvm_CC "C:\tc\clang\clang.exe"; if
			// gcc_bin has no backslash, g stays whole.
			string g = gcc_bin.Trim ();
			if (g.EndsWith ("\\")) {
				g = g.Substring (0, g.Length - 1);
			}
			if (g.LastIndexOf ('\\') != -1) {
				g = g.Substring (0, g.LastIndexOf ('\\'));
			}
			llvm_bin = g + "\\clang";	
 
			llvm_CC =llvm_bin + "\\clang.exe";

			llvm_size =llvm_bin +"\\llvm-size.exe";

			// Include order is the toolchain headers first, then the application's
			// Configure\include, then the CMSIS core folders from both places.
			llvm_sys_include.Add (g + "\\arm-none-eabi\\include");
			llvm_sys_include.Add (g + "\\lib\\gcc\\arm-none-eabi\\4.7.2\\include");
			llvm_sys_include.Add (System.IO.Path.Combine (System.Windows.Forms.Application.StartupPath, "Configure\\include"));

			llvm_sys_include.Add (g + "\\arm-none-eabi\\cmsis_core");
			llvm_sys_include.Add (System.IO.Path.Combine (System.Windows.Forms.Application.StartupPath, "Configure\\include\\cmsis_core"));






		}
		#endregion
		
		#region 屏蔽全局变量
		static bool coherence;
		#endregion
		
		#region 加载外部工具的文件名
		public static string hicpExeName;
		public static string evmeriaExeName;
		public static string hrcoExeName;
		public static string hasmExeName;
		public static string hlinkExeName;
		public static string hdasmExeName;
		public static string idbExeName;
		#endregion
		
		/// <summary>
		/// ReadOption appends to this list and SearchOptions scans it; entries accumulate across
		/// ReadOption calls.
		/// </summary>
		public static List<Options> taskOptions = new List<Options>();
		private static List<Parameter> parameters;
		public static DateTime compiler_time;
		public static string project_path;
		public static string option_path;
		
		public static string LinkReserved{get;set;}
		public static string StackReserved{get;set;}	
		#region 一致性检查和环境检查
		public static string hrco_depends="";
		public static string hlink_depends="";
		public static string hasm_to_hlink_depends="";
		public static string LibDependences="";
		#endregion
		#region 命令行选项
		public static string c_bin_path;
		public static string c_library_path;
		public static string c_script_path;
		public static string hicc_sysinclude;
		public static string hasm_sysinclude;
		public static string c_ext_processor_path;
		
		public static string asm_bin_path;
		public static string asm_include_path;
		public static string asm_script_path;
		public static string asm_ext_processor_path;
		public static string gcc_bin;
		public static string llvm_bin;
		public static string CC;
		public static string llvm_CC;
		public static string OBJCOPY;
		public static string OBJDUMP;
		public static string SIZE;
		public static string llvm_size;
		public static string SizeText;
		public static string DefaultRamSize;
		public static string DefaultRomSize;
		public static bool DoneGenO;
		#endregion
		
		#region llvm include path 
		public static List<string> llvm_sys_include;
		#endregion


		#region 编译工具链选择
		/// <summary>
		/// LLVM - GCC - esup32cc 3 选1！
		/// </summary>
		public enum ToolChainType
		{
			TC_LLVM,
			TC_GCC,
			TC_ES32CC
		}
		/// <summary>
		/// LLVM is the default unless something else sets this field.
		/// </summary>
		public  static ToolChainType tool_chain_type = ToolChainType.TC_LLVM;
		#endregion
		/// <summary>
		/// Util.EndCompiling resets this to null at the end of each archive task.
		/// </summary>
		public static String BuildSingleFile = null;
		#region 工具条选项
		public static string LIBGEN;
		public static string STRIP;
		public static string GPP;
		public static string GCC_Name;
		public static string GCC_Version;
		public static string processor;
		public static string OptimizationLevel="O0";
		public static string ProjectName;
		public static string OutputPath;
		public static string ProjectType;
		public static bool preprocessIsolated = true;
		public static string preParameters = "";
		#endregion
		#region 编译变量
		public static List<string> source_items;
		
		public static ITaskItem[] c_items;
		public static ITaskItem[] asm_items;
		public static ITaskItem[] obj_items;
		
		public static ITaskItem[] S_items;
		public static ITaskItem[] o_items;
		public static ITaskItem[] hicp_items;
		public static ITaskItem[] lib_items;
		
		
		public static List<string> o_rebuild=new List<string> ();
		public static string[] asm_files;
		public static string[] obj_files;
		public static string[] lkr_files;
		public static ITaskItem[] cpp_items;
		
		#endregion
		
		#region 其他变量
		public static string hrcoCompiledFile;
		public static string targetFile="";
		public static object SafeVisitor = new Object();
		public static Dictionary<string,List<string>> dependence = new Dictionary<string,List<string>>();
		public static Dictionary<string,List<string>> Error = new Dictionary<string,List<string>>();
		public static IgnoreCaseCompare iCompare = new IgnoreCaseCompare();
		public static List<string> IICList = new List<string>();
		/// <summary>
		/// Folder next to the executing assembly; ExceptionShoot creates it on demand.
		/// </summary>
		public static string LogDirectory=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)+"\\Log\\Compiler";
		public static string ldFileName = "";
		#endregion
		/// <summary>
		/// Runs once, before the first access to any Configuration member, so the tool names and
		/// IICList are ready before Initial.
		/// </summary>
		static Configuration()
		{
			coherence = true;
			hicpExeName = "hicp.exe";
			evmeriaExeName = "evmeria.exe";
			hrcoExeName = "hrco.exe";
			hasmExeName = "hasm.exe";
			hlinkExeName = "hlink.exe";
			hdasmExeName = "HDASM.exe";
			idbExeName = "idb.exe";
			LoadIICProcessors();
			
		}
		/// <summary>
		/// 加载已经定制的处理器的列表
		/// </summary>
		static void LoadIICProcessors()
		{
			// A missing file leaves IICList empty; empty or whitespace-only lines are skipped, and
			// other lines are added untrimmed.
			string fileName = Application.StartupPath+"\\Extensions\\Application\\IICSpec.ini";
			if(File.Exists(fileName))
			{
				string[] content = File.ReadAllLines(fileName);
				foreach(string procname in content)
				{
					if(procname.Trim()!="")
					IICList.Add(procname);
				}
			}
		}
		#region 内部函数
		/// <summary>
		/// A null input falls back to the default; otherwise the trimmed input is compared
		/// case-sensitively with Switch.On. For example, (null,"True") gives true, " True " gives
		/// true, "true" gives false, and (null,"False") gives false.
		/// </summary>
		public static bool InputSwitch(string inputVal,string defaultVal)
		{
			if(inputVal==null&&defaultVal == Switch.On)
				return true;
			if(inputVal!=null&&inputVal.Trim()==Switch.On)
				return true;
			return false;
		}
		public class Switch
		{
			public static string On="True";
			public static string Off="False";
		}
		/// <summary>
		/// Appends to taskOptions every parameter whose category equals task exactly; the list is
		/// not cleared, so a second call with the same task adds duplicate entries, and
		/// SearchOptions returns the first of them.
		/// </summary>
		public static void ReadOption(string task)
		{
			CompileOption option = new CompileOption();
			parameters = option.ParaList;
			foreach(Parameter para in parameters)
			{
				if(para.category == task)
				{
					Options info= new Options();
					info.optionname = para.para_name;
					info.valtype = para.value_type;
					info.defaultval = para.default_value;
					info.contype = para.control_type;
					info.ishow = para.ishow;
					info.paraname = para.para;
					info.ext = para.other;
					info.textlist =para.text_list;
					taskOptions.Add(info);
				}
			}
		}
		/// <summary>
		/// A linear, case-sensitive match on optionname that returns the first hit, or null when
		/// the list is null or nothing matches.
		/// </summary>
		public static Options SearchOptions(string optionname)
		{
			if(taskOptions==null)
				return null;
			foreach(Options option in taskOptions)
			{
				if(option.optionname == optionname)
					return option;
			}
			return null;
		}
		#endregion
		public static void ExceptionShoot(Exception e)
		{
			if(!Directory.Exists(LogDirectory))
			{
				Directory.CreateDirectory(LogDirectory);
			}
			// The file name is the current local time in its default string form with '/', ' ' and
			// ':' turned into '-', with no extension; WriteAllText overwrites, so of two
			// exceptions within the same second only the later one is kept.
			string logfile = LogDirectory+"\\"+DateTime.Now.ToString().Replace('/','-').Replace(' ','-').Replace(':','-');
			File.WriteAllText(logfile,e.StackTrace+":\n"+e.Message);
		}
		public static bool IsRV32()
		{
			// A case-insensitive substring test for "RV32"; processor must already have been set
			// by Initial.
			return processor.ToUpper().Contains("RV32");
		}
	}
	
	
	public class IgnoreCaseCompare:IEqualityComparer<string>
	{
		#region IEqualityComparer<string> 成员

		public bool Equals(string x, string y)
		{
			return string.Compare(x,y,true)==0;
		}

		public int GetHashCode(string obj)
		{
			// The hash is just the length, which stays the same for strings that differ only in
			// case, so it agrees with the case-insensitive Equals; all keys of the same length
			// share a bucket.
			return obj.Length;
		}
		#endregion
	}
}
