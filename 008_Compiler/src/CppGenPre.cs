/*
 * Runs the link stage of a C/C++ build as an MSBuild task. Execute builds one g++ command line,
 * from GetParameters for Cortex-M targets or GetRV32Parameters for RV32 targets, and runs it to
 * produce the .elf. It then runs objcopy to write an Intel HEX target file and a size tool on the
 * .elf, stopping at the first failed exit code or logged error. Every process reports through
 * Print, which turns stderr lines into MSBuild errors and warnings using the regex fields at the
 * end of the class. Both parameter builders choose a linker script, possibly writing Default.ld
 * through GenerateDefaultLd, and store Configuration.OptimizationLevel and
 * Configuration.ldFileName as side effects.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;
namespace Compiler
{
    /// <summary>
    /// C/C++编译ANSI C库预编译
    /// </summary>
    public class CppGenPre : Task
    {
        /// <summary>
        /// The only input MSBuild must supply; the other inputs may be absent, and several are
        /// null-checked before use below.
        /// </summary>
        [Required()]
        public string OutputMap { get; set; }
        public string OutputList { get; set; }
        public string OutputSize { get; set; }
        /// <summary>
        /// Comma-separated list; each entry that is not exactly "" or " " is trimmed and emitted as
        /// "-" plus the GCCCPPDefine option's paraname plus the entry.
        /// </summary>
        public string GccCPPDefine { get; set; }
        /// <summary>
        /// Passed to Configuration.InputSwitch together with the UseUserLDFile option's default; a
        /// true result means the user's LDFilePath is tried first.
        /// </summary>
        public string UseUserLDFile { get; set; }
        public string NoDefaultLibs { get; set; }
        public string NoStdLib { get; set; }
        /// <summary>
        /// Must not be null, because both parameter builders call Trim on it directly; a blank
        /// value falls back to the GCCOptimizationSelect option's paraname and default.
        /// </summary>
        public string OptimizationSelect { get; set; }
        /// <summary>
        /// Used only when the UseUserLDFile switch is on; a path without ':' is treated as relative
        /// to the project file's directory.
        /// </summary>
        public string LDFilePath { get; set; }
        /// <summary>
        /// Used as the RAM1 origin in GenerateDefaultLd, but only when RamSize is not blank;
        /// otherwise that method falls back to 0x20000000.
        /// </summary>
        public string RamStartAddress { get; set; }
        public string RamSize { get; set; }
        /// <summary>
        /// Also doubles as the encoded region map that GenerateDefaultLd decodes when StartupRom
        /// parses as an integer.
        /// </summary>
        public string RomStartAddress { get; set; }
        public string RomSize { get; set; }
        /// <summary>
        /// Comma-separated library search directories, resolved and quoted the same way as
        /// UserCInclude.
        /// </summary>
        public string UserLibraryInclude { get; set; }
        /// <summary>
        /// Comma-separated library names, emitted unquoted and without path resolution.
        /// </summary>
        public string UserLibrary { get; set; }
        /// <summary>
        /// Appended to the command line as given; in IsMagicoKit mode its tokens containing "-l"
        /// are held back and placed after the built-in libraries.
        /// </summary>
        public string LinkerExtraOption { get; set; }
        /// <summary>
        /// Either an encoded region-to-files map or a ';'-separated file list, depending on whether
        /// StartupRom parses as an integer.
        /// </summary>
        public string RamFiles { get; set; }
        /// <summary>
        /// GenerateDefaultLd uses only whether this parses as an integer to pick how regions are
        /// read.
        /// </summary>
        public string StartupRom { get; set; }
        public string OptimizeLibrary { get; set; }
        /// <summary>
        /// Comma-separated include directories; trailing backslashes are stripped and relative
        /// entries are resolved against the project file's directory.
        /// </summary>
        public string UserCInclude { get; set; }
        /// <summary>
        /// 判断编译是否成功，返回1后面的编译过程继续运行
        /// </summary>
        [Output()]
        public int continueSwitch { get; private set; }

        /// <summary>
        /// 编译链接过程
        /// </summary>
        /// <returns></returns>
        public override bool Execute()
        {
            try
            {
                // Loads the "C++ Compiler" option set before any parameter builder calls
                // Configuration.SearchOptions.
                Configuration.ReadOption("C++ Compiler");
                LogFile.LogMessage("g++");
                ProcessInfo processInfo;
                    
                // Picks the argument builder by target family; either result is a single g++
                // invocation that compiles and links every item into the .elf.
                if (Configuration.IsRV32()) {
                    processInfo = new ProcessInfo(Configuration.GPP, GetRV32Parameters(), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                }
                else
                {
                    processInfo = new ProcessInfo(Configuration.GPP, GetParameters(), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                }
                    // The g++ exit code is kept and checked later with objcopy's; the 10 ms
                    // polling loop makes sure g++ has exited before objcopy reads its .elf.
                    SyncProcess syncProcess0 = new SyncProcess(processInfo);
                    int gppExitCode = syncProcess0.Execute();
                    while (syncProcess0.IsExited() == false)
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                // Errors that Print logged from g++ stderr stop the task here even when g++
                // returned zero.
                if (Log.HasLoggedErrors == true)
                {
                    continueSwitch = 0;
                    return false;
                }

                //arm-none-eabi-objcopy -O ihex out.obj out.mem
                LogFile.LogMessage("生成目标文件");
                // A missing objcopy is logged, with the error count capped at 50, but execution
                // still goes on to the run below.
                if (File.Exists(Configuration.OBJCOPY) == false)
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Configuration.OBJCOPY + " " + Message.DONOTEXIST);
                    }
                }
                // Reads the .elf that shares targetFile's name and writes Intel HEX to targetFile
                // itself; for example targetFile out.mem reads out.elf and writes out.mem.
                processInfo = new ProcessInfo(Configuration.OBJCOPY, string.Format("-O ihex \"{0}\" \"{1}\"", Path.ChangeExtension(Configuration.targetFile, ".elf"), Configuration.targetFile), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                syncProcess0 = new SyncProcess(processInfo);
                int objcopyExitCode = syncProcess0.Execute();
                // A nonzero code from either g++ or objcopy fails the task here; the message shows
                // objcopy's code in hexadecimal, so 255 appears as 0xff.
                if (objcopyExitCode != 0|| gppExitCode !=0)
                {
                    ErrorInfo errInfo = new ErrorInfo(
                        "error",
                        processInfo.Exe,
                        0,
                        0,
                        string.Format("执行失败，错误码:0x{0}", Convert.ToString(objcopyExitCode, 16)),
                        ""
                        );
                    Log.LogError(string.Empty, string.Empty, string.Empty, errInfo.FileName, errInfo.Line, errInfo.Column, errInfo.Line, errInfo.Column, errInfo.Information);
                    continueSwitch = 0;
                    return false;
                }
                // After the sync helper returns, any errors Print logged from objcopy's output
                // stop the task before the size step.
                Utils.WaitSyncComplete(syncProcess0);
                if (Log.HasLoggedErrors == true)
                {
                    continueSwitch = 0;
                    return false;
                }
                LogFile.LogMessage("空间分析");
                // Same pattern as the objcopy check: the absence is logged under the 50-error cap
                // and the run is still attempted.
                if (File.Exists(Configuration.SIZE) == false)
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Configuration.llvm_size + " " + Message.DONOTEXIST);
                    }
                }
                // Berkeley-format size report of the .elf with values in hexadecimal (-x); Print
                // logs the whole output at high importance, so the report appears in the build
                // log.
                processInfo = new ProcessInfo(Configuration.SIZE, string.Format(" --format=berkeley -x  \"{0}\"", Path.ChangeExtension(Configuration.targetFile, ".elf")), Configuration.gcc_bin, null, null, new MessagePrint(Print));

                syncProcess0 = new SyncProcess(processInfo);
                objcopyExitCode = syncProcess0.Execute();
                if (objcopyExitCode != 0)
                {
                    ErrorInfo errInfo = new ErrorInfo(
                        "error",
                        processInfo.Exe,
                        0,
                        0,
                        string.Format("执行失败，错误码:0x{0}", Convert.ToString(objcopyExitCode, 16)),
                        ""
                        );
                    Log.LogError(string.Empty, string.Empty, string.Empty, errInfo.FileName, errInfo.Line, errInfo.Column, errInfo.Line, errInfo.Column, errInfo.Information);
                    continueSwitch = 0;
                    return false;
                }

                Utils.WaitSyncComplete(syncProcess0);
                if (Log.HasLoggedErrors == true)
                {
                    continueSwitch = 0;
                    return false;
                }

                // The only place continueSwitch becomes 1; every failure path and the exception
                // handler set it to 0.
                continueSwitch = 1;
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions go to Configuration.ExceptionShoot and the task returns false instead
                // of throwing to MSBuild.
                Configuration.ExceptionShoot(ex);
                continueSwitch = 0;
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns and the exception handler.
                Util.EndCompiling();
            }
        }
        /// <summary>
        /// 生成编译参数
        /// </summary>
        /// <returns></returns>
        public string GetParameters()
        {
            LogFile.LogMessage("生成编译参数");
            // Builds the whole line in order: compile flags, defines, toolchain paths, linker
            // script, extra options, include and library paths, output and objects, then
            // libraries; GNU ld resolves libraries left to right, so the -l options must come
            // after the objects.
            string parameters = "";
            

            // If OptimizationSelect is blank and the option's paraname were "O" with default "s",
            // OptimizationLevel would become "Os" and the flag below "-Os".
            if (OptimizationSelect.Trim() != "")
            {
                Configuration.OptimizationLevel = OptimizationSelect.Trim();
            }
            else
            {
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname
                                                 + Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }
            parameters += " -" + Configuration.OptimizationLevel + " ";
            // Soft-float ABI, no RTTI or exceptions, one section per function and per data item;
            // those sections are what -Wl,--gc-sections added later can discard when unreferenced.
            parameters += "-gdwarf-3 -mfloat-abi=soft -fno-rtti -fno-exceptions -ffunction-sections " +
                " -fdata-sections ";
            // 芯片类型
            if (Configuration.processor == "Cortex-M0")
            {
                // Only the exact string "Cortex-M0" selects cortex-m0; any other processor value,
                // including other Cortex-M names, gets cortex-m3.
                parameters += " -mcpu=cortex-m0 ";
            }else
                parameters += " -mcpu=cortex-m3 ";
            // gcc 预编译变量
            if (GccCPPDefine != null)
            {
                // For example "A=1, B" splits into "A=1" and " B"; both pass the filter and become
                // "-<paraname>A=1" and "-<paraname>B".
                string[] splitC = GccCPPDefine.Split(',');
                foreach (var define in splitC)
                {
                    if (define != "" && define != " ")
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCCPPDefine").paraname + define.Trim() + " ";
                    }
                }
            }
            // Toolchain headers and libraries are located relative to gcc_bin's parent folder,
            // using fixed thumb\v6-m multilib subfolders and a fixed GCC version folder.
            parameters = parameters + " -I\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\include\" ";
            parameters = parameters + " -L\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\lib\\thumb\\v6-m\" ";
            parameters = parameters + " -L\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\lib\\gcc\\arm-none-eabi\\7.3.1\\thumb\\v6-m\" "; 
            // 链接器脚本
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                // A user script that exists is used; a path with no ':' is joined to the project
                // file's directory, so "app.ld" with project C:\p\x.proj gives C:\p\app.ld.
                if (File.Exists(LDFilePath))
                {
                    string ldfp = LDFilePath.Trim();
                    if (!ldfp.Contains(":"))
                    {
                        ldfp = Path.GetDirectoryName(Configuration.project_path) + "\\" + ldfp.Trim();
                    }
                    Configuration.ldFileName = ldfp;
                }
                else
                {
                    // A configured but missing script is replaced by a freshly generated
                    // Default.ld and a warning; this warning increments WarningCount without the
                    // 50 cap used elsewhere.
                    string genldPath = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + genldPath);
                    Configuration.ldFileName = genldPath;
                }

            }
            else
            {
                // With the switch off, an existing OutputPath\Default.ld is reused as it is, so
                // changed ROM or RAM settings only take effect once that file is absent.
                string defaultldPath = Path.Combine(Configuration.OutputPath, "Default.ld");
                string retStr="";
                if (File.Exists(defaultldPath) == false)
                {
                    retStr = GenerateDefaultLd();
                }
                else
                {
                    retStr = defaultldPath;
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + retStr);
                Configuration.ldFileName = retStr;
            }
            
            //有的话复制过来，要是不存在则提示生成了一个默认的，使用默认的
            LogFile.LogMessage("LD文件完成");
            // The mode is on only when IsMagicoKit is exactly the string "True".
            string IsMagicoKitStr = Configuration.IsMagicoKit;
            List<string> libs = new List<string>();
            if (IsMagicoKitStr == "True")
            {
                // That mode adds its own compile flags plus two include folders and one library
                // folder under the application's Configure\MagicoKitInclude directory.
                parameters += "-save-temps -dumpbase save/ -fpermissive -fexceptions -fpack-struct=4 ";
                parameters = parameters + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.Combine(Application.StartupPath, @"Configure\MagicoKitInclude\Include") + "\" ";
                parameters = parameters + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.Combine(Application.StartupPath, @"Configure\MagicoKitInclude\Include_view") + "\" ";
                parameters = parameters + "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + Path.Combine(Application.StartupPath, @"Configure\MagicoKitInclude\Lib") + "\" ";
            }
            // Null and a single space are skipped; an empty string passes the check but adds
            // nothing.
            if (LinkerExtraOption != null && LinkerExtraOption != " ")
            {
                if (IsMagicoKitStr == "True")
                {
                    //库文件放置到末尾部分
                    foreach (string lib in LinkerExtraOption.Split(' '))
                    {
                        // Every space-separated token containing "-l" anywhere is collected so it
                        // can be appended after the built-in libraries at the end of the line.
                        if (lib.IndexOf("-l")>=0)
                        {
                            libs.Add(lib.Trim());
                        }
                    }
                    // Only the text before the first "-l" stays here; for example "-Wl,--relax
                    // -lfoo -lbar" keeps "-Wl,--relax " and later appends -lfoo and -lbar.
                    int index=LinkerExtraOption.IndexOf("-l");
                    parameters += index >= 0 ? LinkerExtraOption.Substring(0, index) : LinkerExtraOption;
                    
                }
                else
                {
                    parameters += LinkerExtraOption;
                }
            }
            // The LLVM toolchain gets extra link flags: no startup files, a printed map, no
            // enum-size warnings, and Thumb interworking.
            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_LLVM)
            {
                parameters += "-nostartfiles -Xlinker --print-map ";
                parameters += "-Xlinker --no-enum-size-warning ";
                parameters += "-mthumb  -mthumb-interwork ";
            }

            // 包含目录
            if (UserCInclude != null&& UserCInclude.Trim()!="")
            {
                // For example UserCInclude "src\\,D:\inc" with project C:\p\x.proj gives
                // -<paraname>"C:\p\src" and -<paraname>"D:\inc"; every trailing backslash is
                // removed first.
                foreach (var dir in UserCInclude.Split(','))
                {
                    if (dir != " " && dir != "")
                    {
                        var dir2 = dir;
                        while (dir2[dir2.Length - 1] == '\\')
                        {
                            dir2 = dir2.Substring(0, dir2.Length - 1);
                        }
                        if (!dir2.Contains(":"))
                            dir2 = Path.GetDirectoryName(Configuration.project_path) + "\\" + dir2.Trim();
                        parameters = parameters + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + dir2.Trim() + "\" ";
                    }
                }
            }
            // Identical handling to the include directories above, but emitted with the
            // GCCLibraryInclude option's paraname.
            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                foreach (var dir in UserLibraryInclude.Split(','))
                {
                    if (dir != " "&& dir !="")
                    {
                        var dir2 = dir;
                        while (dir2[dir2.Length - 1] == '\\')
                        {
                            dir2 = dir2.Substring(0, dir2.Length - 1);
                        }
                        if (!dir2.Contains(":"))
                            dir2 = Path.GetDirectoryName(Configuration.project_path) + "\\" + dir2.Trim();
                        parameters = parameters + "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + dir2.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                foreach (var dir in UserLibrary.Split(','))
                {
                    if (dir != " " && dir != "")
                    {
                        // Each trimmed name is emitted as "-<paraname> name" with a space between,
                        // for example "-<paraname> m".
                        parameters = parameters + "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + dir.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");
            // The chosen linker script, garbage collection of unused sections, and a .map file
            // named after targetFile are added before the objects.
            parameters = parameters + " -T \"" + Configuration.ldFileName + "\" ";
            parameters += @"-Wl,--gc-sections ";
            parameters = parameters + "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";
            // Objects are listed in this order: C++ items, C items, assembly items, then prebuilt
            // object items; a null collection is skipped, and each path is quoted from its
            // FullPath metadata.
            string cpp_objs = "";
            if (Configuration.cpp_items != null)
            {
                foreach (var o in Configuration.cpp_items)
                {
                    cpp_objs = cpp_objs + "\"" + o.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("CPPOBJ完成");

            if (Configuration.c_items != null)
            {
                foreach (var o in Configuration.c_items)
                {
                    cpp_objs = cpp_objs + "\"" + o.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.S_items != null)
            {
                foreach (var o in Configuration.S_items)
                {
                    cpp_objs = cpp_objs + "\"" + o.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("SOBJ完成");
            if (Configuration.o_items != null)
            {
                foreach (var o in Configuration.o_items)
                {
                    cpp_objs = cpp_objs + "\"" + o.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("目标完成");
            string elfPath = Path.ChangeExtension(Configuration.targetFile, ".elf");
            parameters = parameters + "-o \"" + elfPath + "\" " + cpp_objs;
            // lib_items is not null-checked, so it must be set; each file becomes -l with its
            // extension dropped and a leading "lib" removed, so libmath.a gives -lmath, and its
            // folder must already be on a -L path.
            foreach (ITaskItem i in Configuration.lib_items)
            {
                string libname = Path.GetFileNameWithoutExtension(i.GetMetadata("FullPath"));
                if (libname.StartsWith("lib"))
                {
                    libname = libname.Substring(3);
                }
                parameters = parameters + " -l" + libname + " ";
            }
            // The fixed mode libraries come first, then the -l tokens held back from
            // LinkerExtraOption, keeping the user's libraries after the ones that may depend on
            // them.
            if (IsMagicoKitStr == "True")
            {
                parameters += " -lBattleArea -lPicturePuzzle -lES_MagicoKit_Go -lbasic_type_v7m ";
                foreach(var lib in libs)
                {
                    parameters += " " + lib + " ";
                }
            }
            // The nano variants of the C++ and C runtimes and the nosys stubs end the line in
            // every case.
            parameters += "  -lstdc++_nano -lc_nano -lg_nano -lnosys ";
            return parameters;
        }

        /// <summary>
        /// RV32 counterpart of GetParameters with the same linker script, include and object
        /// handling; the processor string goes straight into -march, defines precede the
        /// optimization flag, there is no IsMagicoKit or LLVM branch, and default libraries are
        /// added only on request.
        /// </summary>
        public string GetRV32Parameters()
        {
            LogFile.LogMessage("生成编译参数");
            string parameters = "";

            // The ABI derived from the processor is used both for -mabi and for the library search
            // folders at the end.
            var mabi = Util.GetRV32mabi(Configuration.processor);
            parameters += string.Format(" -march={0} -mabi={1} ", Configuration.processor, mabi);

            // gcc 预编译变量
            if (GccCPPDefine != null)
            {
                string[] splitC = GccCPPDefine.Split(',');
                foreach (var define in splitC)
                {
                    if (define != "" && define != " ")
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCCPPDefine").paraname + define.Trim() + " ";
                    }
                }
            }

            // Same fallback as in GetParameters, including the precondition that
            // OptimizationSelect is not null.
            if (OptimizationSelect.Trim() != "")
            {
                Configuration.OptimizationLevel = OptimizationSelect.Trim();
            }
            else
            {
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname
                                                 + Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }
            parameters += " -" + Configuration.OptimizationLevel + " ";
            parameters += " -gdwarf-3 ";
            // Medium-any code model and an 8-byte small-data limit.
            parameters += " -mcmodel=medany -msmall-data-limit=8 ";
            parameters += " -fmessage-length=0 -fsigned-char -ffunction-sections -fdata-sections -fno-move-loop-invariants ";

            // 链接器脚本
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                if (File.Exists(LDFilePath))
                {
                    string ldfp = LDFilePath.Trim();
                    if (!ldfp.Contains(":"))
                    {
                        ldfp = Path.GetDirectoryName(Configuration.project_path) + "\\" + ldfp.Trim();
                    }
                    Configuration.ldFileName = ldfp;
                }
                else
                {
                    string genldPath = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + genldPath);
                    Configuration.ldFileName = genldPath;
                }

            }
            else
            {
                string defaultldPath = Path.Combine(Configuration.OutputPath, "Default.ld");
                string retStr = "";
                if (File.Exists(defaultldPath) == false)
                {
                    retStr = GenerateDefaultLd();
                }
                else
                {
                    retStr = defaultldPath;
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + retStr);
                Configuration.ldFileName = retStr;
            }

            //有的话复制过来，要是不存在则提示生成了一个默认的，使用默认的
            LogFile.LogMessage("LD文件完成");
            // Appended whole with only a null check; if it contains -nodefaultlibs or -nostdlib,
            // the default libraries at the end are left out.
            if (LinkerExtraOption != null)
                parameters += LinkerExtraOption;

            // 包含目录
            if (UserCInclude != null && UserCInclude.Trim() != "")
            {
                foreach (var dir in UserCInclude.Split(','))
                {
                    if (dir != " " && dir != "")
                    {
                        var dir2 = dir;
                        while (dir2[dir2.Length - 1] == '\\')
                        {
                            dir2 = dir2.Substring(0, dir2.Length - 1);
                        }
                        if (!dir2.Contains(":"))
                            dir2 = Path.GetDirectoryName(Configuration.project_path) + "\\" + dir2.Trim();
                        parameters = parameters + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + dir2.Trim() + "\" ";
                    }
                }
            }
            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                foreach (var dir in UserLibraryInclude.Split(','))
                {
                    if (dir != " " && dir != "")
                    {
                        var dir2 = dir;
                        while (dir2[dir2.Length - 1] == '\\')
                        {
                            dir2 = dir2.Substring(0, dir2.Length - 1);
                        }
                        if (!dir2.Contains(":"))
                            dir2 = Path.GetDirectoryName(Configuration.project_path) + "\\" + dir2.Trim();
                        parameters = parameters + "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + dir2.Trim() + "\" ";
                    }
                }
            }

            LogFile.LogMessage("UserLibraryInclude完成");
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                foreach (var dir in UserLibrary.Split(','))
                {
                    if (dir != " " && dir != "")
                    {
                        parameters = parameters + "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + dir.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");
            // C++ runtime features are disabled here: exceptions, RTTI, registering destructors
            // through __cxa_atexit, and thread-safe local statics.
            parameters += " -fabi-version=0 -fno-exceptions -fno-rtti -fno-use-cxa-atexit -fno-threadsafe-statics ";
            parameters += " -nostartfiles -Xlinker ";

            parameters = parameters + " -T \"" + Configuration.ldFileName + "\" ";
            parameters += @"-Wl,--gc-sections ";
            parameters = parameters + "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";
            string cpp_objs = "";
            if (Configuration.cpp_items != null)
            {
                foreach (var o in Configuration.cpp_items)
                {
                    cpp_objs = cpp_objs + "\"" + o.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("CPPOBJ完成");

            if (Configuration.c_items != null)
            {
                foreach (var o in Configuration.c_items)
                {
                    cpp_objs = cpp_objs + "\"" + o.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.S_items != null)
            {
                foreach (var o in Configuration.S_items)
                {
                    cpp_objs = cpp_objs + "\"" + o.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("SOBJ完成");
            if (Configuration.o_items != null)
            {
                foreach (var o in Configuration.o_items)
                {
                    cpp_objs = cpp_objs + "\"" + o.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("目标完成");
            string elfPath = Path.ChangeExtension(Configuration.targetFile, ".elf");
            parameters = parameters + "-o \"" + elfPath + "\" " + cpp_objs;
            // 依赖库
            if (!parameters.Contains("-nodefaultlibs") && !parameters.Contains("-nostdlib"))
            {
                string libstr = "-lgcc";
                // libgcc is searched under
                // gcc_bin\..\lib\gcc\<GCC_Name>\<GCC_Version>\<processor>\<mabi>; with processor
                // rv32imac and mabi ilp32 the path ends in rv32imac\ilp32.
                parameters = parameters + libstr
                    + " -L\"" + Path.Combine(Configuration.gcc_bin + @"\..\lib\gcc", Configuration.GCC_Name, Configuration.GCC_Version, Configuration.processor, mabi) + "\" ";
                // The C++ runtime, newlib nano libraries and nosys stubs come from
                // gcc_bin\..\<GCC_Name>\lib\<processor>\<mabi>.
                parameters = parameters +
                 "-lstdc++ -lc_nano -lg_nano -lnosys  -L\"" + Path.Combine(Configuration.gcc_bin + @"\..",
                                Configuration.GCC_Name, "lib", Configuration.processor, mabi) + "\" ";
            }
            return parameters;
        }


        /// <summary>
        /// Output callback for every process this task starts; lock(this) serialises calls, and
        /// lastErr carries a pending diagnostic across lines until a caret line logs it.
        /// </summary>
        public void Print(CProcess cp)
        {
            try
            {
                lock (this)
                {
                    // The whole combined output is logged once at high importance before the error
                    // queue is parsed.
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    ErrorInfo lastErr = null;
                    // Stdout lines are dequeued and dropped; they appear only in the dump logged
                    // above.
                    while (cp.OutputQ.Count > 0)
                    {
                        string outputLine = cp.OutputQ.Dequeue();
                    }
                    while (cp.ErrorQ.Count > 0)
                    {

                        string errorLine = cp.ErrorQ.Dequeue();
                        // The order of the tests below matters: a location-only header resets the
                        // pending diagnostic, then error lines, then warning lines, then
                        // tool-level errors, and anything else counts as a continuation.
                        Match match1 = err1.Match(errorLine);
                        Match match2 = war2.Match(errorLine);
                        Match match3 = gccerrh.Match(errorLine);
                        Match match4 = gccerrh2.Match(errorLine);
                        Match match5 = gccerrl.Match(errorLine);
                        // 正则表达式匹配错误信息
                        if (match3.Success)
                        {
                            // Lines like "C:\p\a.h:12:", a path followed only by a line number,
                            // clear any pending diagnostic so later lines are not attached to it.
                            lastErr = null;
                        }
                        else if (match1.Success)
                        {
                            string message = match1.Result("${message}");
                            string file = match1.Result("${file}");
                            int line = int.Parse(match1.Result("${line}"));
                            int column = int.Parse(match1.Result("${column}"));
                            string name = match1.Result("${error}");
                            lastErr = new ErrorInfo(name, file, line, column, message, "");

                        }
                        else if (match2.Success)
                        {
                            string message = match2.Result("${message}");
                            string file = match2.Result("${file}");
                            int line = int.Parse(match2.Result("${line}"));
                            int column = int.Parse(match2.Result("${column}"));
                            string name = match2.Result("${warning}");
                            lastErr = new ErrorInfo(name, file, line, column, message, "");

                        }
                        else if (match4.Success)
                        {
                            string message = match4.Result("${message}");
                            Regex fileReg = new Regex(@"^(?<fpath>([a-zA-Z]:\\)([\s\.\-\w]+\\)*)(?<fname>[\w]+.[\w]+)", RegexOptions.Compiled);
                            string file = fileReg.Match(errorLine).Value;
                            lastErr = new ErrorInfo("Error", file, 1, 0, message, "");
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Log.LogError(string.Empty, string.Empty, string.Empty, lastErr.FileName, lastErr.Line, lastErr.Column, lastErr.Line, lastErr.Column, lastErr.Information);
                            }
                        }
                        else
                        {
                            // A line with no pending diagnostic is ignored; otherwise it is
                            // appended to that diagnostic's text.
                            if (lastErr != null)
                            {
                                lastErr.Information += "\n" + errorLine;
                            }
                            else
                                continue;
                            // A caret line, the marker under the faulty source column, logs the
                            // pending diagnostic as an error or warning according to its Type,
                            // each kind capped at 50; lastErr stays set, so later lines keep
                            // appending until the next header.
                            if (errorLine.Contains("^"))
                            {
                                if (lastErr.Type.Contains("error"))
                                {
                                    if (Configuration.ErrorCount < 50)
                                    {
                                        Configuration.ErrorCount++;
                                        Log.LogError(string.Empty, string.Empty, string.Empty, lastErr.FileName, lastErr.Line, lastErr.Column, lastErr.Line, lastErr.Column, lastErr.Information);
                                    }
                                }
                                else if (lastErr.Type.Contains("warning"))
                                {
                                    if (Configuration.WarningCount < 50)
                                    {
                                        Configuration.WarningCount++;
                                        Log.LogWarning(string.Empty, string.Empty, string.Empty, lastErr.FileName, lastErr.Line, lastErr.Column, lastErr.Line, lastErr.Column, lastErr.Information);
                                    }
                                }

                            }

                        }


                    }

                }
            }
            catch (Exception ex)
            {
                // Exceptions are handed to Utils.LogException and not rethrown; lines still queued
                // when one occurs are not processed in this call.
                Utils.LogException(ex);
            }

        }
        /// <summary>
        /// 生成默认链接器脚本
        /// </summary>
        /// <returns></returns>
        public string GenerateDefaultLd()
        {
            // Loads a template, replaces its $$$FLASH$$$ and $$$RAM$$$ placeholders with MEMORY
            // lines and writes the result to OutputPath\Default.ld, overwriting any earlier file;
            // IsMagicoKit "True" selects a different template.
            string ldTempPath = Path.Combine(Application.StartupPath, "Configure\\Default_CPP.ld");
            if (Configuration.IsMagicoKit == "True")
            {
                ldTempPath = Path.Combine(Application.StartupPath, "Configure\\Default_MagicoKit.ld");

            }
            string ldStr = File.ReadAllText(ldTempPath);
            //提取ram文件组和Rom文件组
            int controlType;
            Dictionary<string,Tuple<string,string>> romram;
            Dictionary<string, List<string>> ramFilesDict;
            // When StartupRom parses as an integer, the region map is decoded from RomStartAddress
            // after trimming '$' and spaces; if decoding throws, the plain size and address inputs
            // build the layout instead.
            if (Int32.TryParse(StartupRom, out controlType))
            {
                try
                {
                    romram = (Dictionary<string, Tuple<string, string>>)GccGenH.Decode(RomStartAddress.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, Tuple<string, string>>));

                }
                catch
                {
                    // romram 加载失败，用默认内存布局
                    romram = new Dictionary<string, Tuple<string, string>>();
                    // Fallback layout: ROM1 from RomStartAddress and RomSize when a size is given,
                    // else origin 0x0 with DefaultRomSize; RAM1 likewise with a 0x20000000
                    // default; the other four regions get zero length.
                    if (RomSize != null && RomSize.Trim() != "")
                    {
                        romram["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                    }
                    else
                    {
                        romram["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                    }
                    if (RamSize != null && RamSize.Trim() != "")
                    {
                        romram["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                    }
                    else
                    {
                        romram["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                    }

                    romram["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                    romram["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                    romram["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                    romram["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                }

                try
                {
                    // A failed decode leaves empty file lists for all six regions.
                    ramFilesDict = (Dictionary<string, List<string>>)GccGenH.Decode(RamFiles.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, List<string>>));
                }
                catch
                {
                    ramFilesDict = null;
                }
                if (ramFilesDict == null)
                {
                    ramFilesDict = new Dictionary<string, List<string>>();
                    ramFilesDict["RAM1"] = new List<string>();
                    ramFilesDict["RAM2"] = new List<string>();
                    ramFilesDict["RAM3"] = new List<string>();
                    ramFilesDict["ROM1"] = new List<string>();
                    ramFilesDict["ROM2"] = new List<string>();
                    ramFilesDict["ROM3"] = new List<string>();
                }
            }
            else
            {
                // Without an integer StartupRom the same default layout is built from the plain
                // inputs, and RamFiles is split on ';' with every name placed under RAM1.
                controlType = 1;
                //RAMSize 和 ROMSize
                romram = new Dictionary<string, Tuple<string, string>>();
                if (RomSize != null && RomSize.Trim() != "")
                {
                    romram["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                }
                else
                {
                    romram["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                }
                if (RamSize != null && RamSize.Trim() != "")
                {
                    romram["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                }
                else
                {
                    romram["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                }

                romram["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                romram["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                romram["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                romram["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");

                ramFilesDict = new Dictionary<string, List<string>>();
                ramFilesDict["RAM1"] = new List<string>();
                ramFilesDict["RAM2"] = new List<string>();
                ramFilesDict["RAM3"] = new List<string>();
                ramFilesDict["ROM1"] = new List<string>();
                ramFilesDict["ROM2"] = new List<string>();
                ramFilesDict["ROM3"] = new List<string>();
                if (RamFiles != null && RamFiles.Trim() != "")
                {
                    var filenames = RamFiles.Trim().Split(';');
                    foreach (var filename in filenames)
                    {
                        ramFilesDict["RAM1"].Add(filename);
                    }
                }
            }
            //替换链接脚本的Rom部分
            string rom_ldtemp = "";
            // Each key containing "ROM" yields a FLASH line named by the text after its first
            // three characters, so ROM2 gives FLASH2; lines follow the dictionary's enumeration
            // order.
            foreach (var de in romram)
            {
                if (de.Key.Contains("ROM"))
                {
                    // The origin is parsed as hexadecimal and rounded up to a multiple of 4:
                    // 0x1002 gives (4098 + 3) / 4 * 4 = 4100, written as 0x1004; an aligned origin
                    // keeps its original text, and the length is copied unchanged.
                    uint startAddr = Convert.ToUInt32(de.Value.Item1.Trim(), 16);
                    uint tmp = (startAddr + 3) / 4 * 4;
                    string newAddr;
                    if (tmp != startAddr)
                    {
                        newAddr = "0x" + Convert.ToString(tmp, 16);
                    }
                    else
                    {
                        newAddr = de.Value.Item1;
                    }
                    string linerom = string.Format(
                        "  FLASH{0} (rx)  : ORIGIN = {1}, LENGTH = {2}\n",
                        de.Key.Substring(3), newAddr, de.Value.Item2);
                    rom_ldtemp = rom_ldtemp + linerom;
                }
            }
            ldStr = ldStr.Replace("$$$FLASH$$$", rom_ldtemp);
            //替换链接脚本的RAM部分
            string ram_ldtemp = "";
            foreach (var de in romram)
            {
                if (de.Key.Contains("RAM"))
                {
                    // Same parsing and alignment as the ROM loop, so a RAM1 origin of 0x20000001
                    // is written as 0x20000004 on a RAM1 line.
                    uint startAddr = Convert.ToUInt32(de.Value.Item1.Trim(), 16);
                    uint tmp = (startAddr + 3) / 4 * 4;
                    string newAddr;
                    if (tmp != startAddr)
                    {
                        newAddr = "0x" + Convert.ToString(tmp, 16);
                    }
                    else
                    {
                        newAddr = de.Value.Item1;
                    }
                    string lineram = string.Format(
                        "  RAM{0}   (wx)  : ORIGIN = {1}, LENGTH = {2}\n",
                        de.Key.Substring(3), newAddr, de.Value.Item2);
                    ram_ldtemp = ram_ldtemp + lineram;
                }
            }
            ldStr = ldStr.Replace("$$$RAM$$$", ram_ldtemp);
            string ldFilePath = Configuration.OutputPath + "\\Default.ld";
            // The path written here is the same OutputPath\Default.ld that the parameter builders
            // reuse when their switch is off.
            File.WriteAllText(ldFilePath, ldStr);
            return ldFilePath;
        }

        /// <summary>
        /// Matches an optional drive and path ending in name.ext, optional line and column numbers,
        /// then the word "error", capturing the file, line, column and message groups.
        /// </summary>
        private Regex err1 = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ee]rror[\s]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Same shape as err1 but for lines containing "warning", with the folder part matched one
        /// backslash-terminated segment at a time.
        /// </summary>
        private Regex war2 = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ww]arning[\s]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);

        private Regex gccerr = new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\./]+\.([HhCcSs]|exe)):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)");
        /// <summary>
        /// Matches an absolute path to a .h, .c or .s file followed by ":line:" at the very end of
        /// the line.
        /// </summary>
        private Regex gccerrh = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):$", RegexOptions.Compiled);
        /// <summary>
        /// Matches a program name followed by "error:" and captures the rest as the message.
        /// </summary>
        private Regex gccerrh2 = new Regex(@"(?<errexe>[\w\-\s]+):[\w ]*[Ee]rror\s*:(?<message>.*)", RegexOptions.Compiled);
        private Regex gccerrl = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):(?<col>\d+):(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*warning\s*:)?(?<msg>.*)", RegexOptions.Compiled);
    }
}
