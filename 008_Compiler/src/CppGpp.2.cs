/*
 * Builds the final firmware image for a project as an MSBuild task, in three stages. First, a
 * single g++ run receives every C++, C, assembly and object item together with the libraries, and
 * writes an ELF. Next, objcopy turns that ELF into an Intel-hex file at the target path, and
 * finally size reports the section sizes of the ELF. Execute chooses either the ARM or the RV32
 * argument builder; each builder first resolves a linker script into Configuration.ldFileName,
 * either the user's own or one written by GenerateDefaultLd, and then references it with -T. Print
 * is the output callback handed to every child process; it echoes the output and turns stderr
 * lines into MSBuild errors and warnings, with the static Configuration error and warning counters
 * shared across stages. continueSwitch reports 1 only when all three stages finish without logged
 * errors.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;

namespace Compiler
{
    /// <summary>
    /// CppGpp编译器对接
    /// </summary>
    public class CppGpp : Task
    {
        Regex err1 = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ee]rror[\s]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Same shape as the error pattern but keyed on "warning"/"Warning", and the path is
        /// matched as backslash-separated directory segments before the file name.
        /// </summary>
        Regex war2 = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ww]arning[\s]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);
        Regex gccerr = new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\./]+\.([HhCcSs]|exe)):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)");
        /// <summary>
        /// Matches a line that is only a drive-letter path to a .h/.c/.s file followed by ":line:"
        /// and nothing else, e.g. "C:\src\a.c:12:"; in Print such a line drops any pending
        /// diagnostic.
        /// </summary>
        Regex gccerrh = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):$",RegexOptions.Compiled);
        /// <summary>
        /// Matches a tool-level error of the form "name: ... error: message", e.g. "collect2:
        /// error: ld returned 1 exit status" gives errexe "collect2" and the text after the colon
        /// as message.
        /// </summary>
        Regex gccerrh2 = new Regex(@"(?<errexe>[\w\-\s]+):[\w ]*[Ee]rror\s*:(?<message>.*)",RegexOptions.Compiled);
        /// <summary>
        /// Full gcc diagnostic pattern with drive-letter path, line and column, and an optional
        /// error or lowercase warning marker before the message.
        /// </summary>
        Regex gccerrl = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):(?<col>\d+):(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*warning\s*:)?(?<msg>.*)", RegexOptions.Compiled);

        /// <summary>
        /// MSBuild refuses to run the task when a [Required] property is not set by the project.
        /// </summary>
        [Required]
        public string OutputMap { get; set; }
        public string OutputList { get; set; }
        public string OutputSize { get; set; }

        /// <summary>
        /// Comma-separated macro list; each entry other than "" or " " is trimmed and appended
        /// after the GCCCPPDefine option prefix, in both argument builders.
        /// </summary>
        public string GccCPPDefine { get; set; }
        /// <summary>
        /// Read through Configuration.InputSwitch with the UseUserLDFile option's default; when it
        /// is on, LDFilePath is used if the file exists, otherwise a default script is generated
        /// with a warning.
        /// </summary>
        public string UseUserLDFile { get; set; }
        public string NoDefaultLibs { get; set; }
        public string NoStdLib { get; set; }
        /// <summary>
        /// When non-blank after trimming it becomes the optimization flag verbatim after a dash,
        /// e.g. "O2" yields " -O2 "; otherwise the GCCOptimizationSelect option's prefix plus
        /// default value is used.
        /// </summary>
        public string OptimizationSelect { get; set; }
        public string LDFilePath { get; set; }

        /// <summary>
        /// In GenerateDefaultLd, RamStartAddress/RamSize give the RAM1 region when the address
        /// table is not decoded; an empty RamSize selects origin 0x20000000 and
        /// Configuration.DefaultRamSize.
        /// </summary>
        public string RamStartAddress { get; set; }
        public string RamSize { get; set; }
        /// <summary>
        /// Either an encoded region table decoded by GccGenH.Decode (when StartupRom parses as an
        /// integer) or a plain hex ROM1 origin paired with RomSize.
        /// </summary>
        public string RomStartAddress { get; set; }
        public string RomSize { get; set; }
        /// <summary>
        /// Comma-separated library search directories; trailing backslashes are stripped and
        /// entries without ':' are rebased onto the project directory.
        /// </summary>
        public string UserLibraryInclude { get; set; }
        /// <summary>
        /// Comma-separated library names, each passed after the GCCLibrary option prefix and a
        /// space.
        /// </summary>
        public string UserLibrary { get; set; }
        /// <summary>
        /// Raw extra options appended to the command line; the ARM builder reorders "-l" tokens in
        /// IsMagicoKit mode, the RV32 builder appends the text unchanged.
        /// </summary>
        public string LinkerExtraOption { get; set; }
        /// <summary>
        /// Either an encoded region-to-files table or, when StartupRom is not an integer, a
        /// ';'-separated list that all goes to RAM1.
        /// </summary>
        public string RamFiles { get; set; }
        /// <summary>
        /// Only its parseability as an integer is used: it selects the encoded-table branch in
        /// GenerateDefaultLd.
        /// </summary>
        public string StartupRom { get; set; }
        public string OptimizeLibrary { get; set; }
        /// <summary>
        /// Comma-separated include directories, normalized like UserLibraryInclude and passed with
        /// the GCCCInclude prefix.
        /// </summary>
        public string UserCInclude { get; set; }

        /// <summary>
        /// 标记编译过程是否需要继续
        /// </summary>
        [Output]
        public int continueSwitch { get; private set; }
        /// <summary>
        /// Runs g++, objcopy and size in order, returning false and setting continueSwitch to 0 at
        /// the first stage that fails, and true only after all three pass.
        /// </summary>
        public override bool Execute()
        {
            // Any exception, including one thrown while building arguments or generating the
            // linker script, lands in the catch below.
            try
            {
                /** 读取配置 */
                Configuration.ReadOption("C++ Compiler");
                LogFile.LogMessage("g++");
                //执行C++编译，并获取标准输入输出
                //Print打印获取的编译输出
                ProcessInfo pi=null;
                // The RV32 check decides which argument builder runs; both builders write
                // Configuration.OptimizationLevel and Configuration.ldFileName as side effects.
                if (Configuration.IsRV32())
                {
                    pi = new ProcessInfo(Configuration.GPP, GetRV32Parameters(), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                }
                else
                {
                    pi = new ProcessInfo(Configuration.GPP, GetParameters(), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                }
                SyncProcess sp = new SyncProcess(pi);
                // The g++ exit code is kept in result and only tested together with objcopy's exit
                // code after objcopy has run.
                int result = sp.Execute();
                //等待输出完成
                while (!sp.IsExited())
                {
                    // Polls every 10 ms until SyncProcess reports the process exited, before
                    // Log.HasLoggedErrors is consulted.
                    Thread.Sleep(10);
                }
                //结束
                if (Log.HasLoggedErrors)
                {
                    // Diagnostics logged by Print during the g++ run stop the build here, before
                    // objcopy.
                    continueSwitch = 0;
                    return false;
                }


                LogFile.LogMessage("生成目标文件");
                if (!File.Exists(Configuration.OBJCOPY))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Configuration.OBJCOPY + " " + Message.DONOTEXIST, new object[] { });
                    }
                }
                // "-O ihex" reads the ELF that g++ wrote beside the target and writes the hex to
                // the target path itself, e.g. out\app.elf becomes out\app.hex when targetFile is
                // out\app.hex.
                pi = new ProcessInfo(Configuration.OBJCOPY
                   , string.Format("-O ihex \"{0}\" \"{1}\"", Path.ChangeExtension(Configuration.targetFile, ".elf"), Configuration.targetFile)
                   , Configuration.gcc_bin, null, null, new MessagePrint(Print));
                sp = new SyncProcess(pi);
                int p = sp.Execute();
                // A nonzero exit from either g++ or objcopy fails the task; the message shows
                // objcopy's code in hex, e.g. exit code 255 is reported as "0xff".
                if (p != 0 || result != 0)
                {
                    ErrorInfo e = new ErrorInfo("error", pi.Exe, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(p, 16)), "");
                    Log.LogError(string.Empty, string.Empty, string.Empty, e.FileName, e.Line, e.Column, e.Line, e.Column, e.Information, new object[] { });
                    continueSwitch = 0;
                    return false;
                }
                // Waits for objcopy's output to be processed before checking for errors logged
                // from it.
                Utils.WaitSyncComplete(sp);
                //结束
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }
                
                
                // Size analysis runs against the same .elf path derived from targetFile.
                LogFile.LogMessage("空间分析");
                //生成大小分析
                if (!File.Exists(Configuration.SIZE))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Configuration.llvm_size + " " + Message.DONOTEXIST, new object[] { });
                    }
                }
                // Berkeley format with -x prints the text, data and bss sizes in hexadecimal; the
                // output reaches the build log through Print.
                pi = new ProcessInfo(Configuration.SIZE
                    , string.Format(" --format=berkeley -x  \"{0}\"", Path.ChangeExtension(Configuration.targetFile, ".elf"))
                    , Configuration.gcc_bin, null, null, new MessagePrint(Print));
                sp = new SyncProcess(pi);
                p = sp.Execute();
                // Only size's own exit code is checked here; earlier exit codes were already
                // handled.
                if (p != 0)
                {
                    ErrorInfo e = new ErrorInfo("error", pi.Exe, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(p, 16)), "");
                    Log.LogError(string.Empty, string.Empty, string.Empty, e.FileName, e.Line, e.Column, e.Line, e.Column, e.Information, new object[] { });
                    continueSwitch = 0;
                    return false;
                }
                Utils.WaitSyncComplete(sp);
                //结束
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }
                // The only place continueSwitch becomes 1, so later build steps proceed only after
                // all three tools succeed.
                continueSwitch = 1;
                return true;
            }
            catch (Exception e)
            {
                // Exceptions are reported through Configuration.ExceptionShoot rather than
                // rethrown, so MSBuild sees a plain false result.
                Configuration.ExceptionShoot(e);
                continueSwitch = 0;
                return false;
            }
            finally
            {
                // Util.EndCompiling runs on every exit path, including the early returns and the
                // exception path.
                Util.EndCompiling();
            }
        }
        /// <summary>
        /// Assembles the ARM g++ command line in a fixed order: optimization, fixed code-generation
        /// flags, CPU, defines, toolchain paths, IsMagicoKit options, extra linker options,
        /// toolchain-type flags, user include and library paths, libraries, linker script, map,
        /// output and inputs, then the -l libraries. The order matters because the linker resolves
        /// libraries left to right after the object inputs.
        /// </summary>
        public string GetParameters()
        {

            LogFile.LogMessage("生成编译参数");
            string parameters = "";
            //优化level

            if (OptimizationSelect.Trim() != "")
            {
                Configuration.OptimizationLevel = OptimizationSelect.Trim();
            }
            else
            {
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }
            parameters = parameters + " -" + Configuration.OptimizationLevel + " ";
            //优化level
            parameters += "-gdwarf-3 -mfloat-abi=soft -fno-rtti -fno-exceptions -ffunction-sections  -fdata-sections ";
            //cpu选项
            if (Configuration.processor == "Cortex-M0")
            {
                // Any processor string other than exactly "Cortex-M0" selects cortex-m3.
                parameters += " -mcpu=cortex-m0 ";
            }
            else
            {
                parameters += " -mcpu=cortex-m3 ";
            }

            //-DUSE_ASYNC -DARM_MATH_CM3 -DUSE_HAL_DRIVER -DSTM32F100xB -DUSE_STM32100B_EVAL -DDEBUG 
            if (GccCPPDefine != null)
            {
                // Splitting "A, B" gives "A" and " B"; the second is trimmed, so both become
                // "-<prefix>A" and "-<prefix>B".
                string[] strs = GccCPPDefine.Split(',');
                foreach (var s in strs)
                {
                    if (s != "" && s !=" ")
                    {
                        parameters = parameters + " -" + Configuration.SearchOptions("GCCCPPDefine").paraname + s.Trim() + " ";
                    }
                }
            }

            //-I"Cat/mdk/arm-gcc/arm-none-eabi142/include"
            parameters = parameters + " -I\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\include\" ";
            //-L"Cat/mdk/arm-gcc/arm-none-eabi142/lib"
            parameters = parameters + " -L\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\lib\\thumb\\v6-m\" ";
            //-L"Cat/mdk/arm-gcc/lib/gcc/arm-none-eabi/5.4.1/interwork/v6-m"
            parameters = parameters + " -L\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\lib\\gcc\\arm-none-eabi\\7.3.1\\thumb\\v6-m\" ";

            // Linker script choice: switch on and file present uses LDFilePath; switch on and file
            // missing generates a default and logs a warning; switch off reuses or generates
            // OutputPath\Default.ld. File.Exists tests LDFilePath as given, and only afterwards is
            // a path without ':' rebased.
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                if (File.Exists(LDFilePath))
                {
                    string ld = LDFilePath.Trim();
                    // A path without ':' counts as relative, e.g. "link\app.ld" with project_path
                    // C:\proj\a.proj becomes C:\proj\link\app.ld.
                    if (!ld.Contains(":"))
                    {
                        ld = Path.GetDirectoryName(Configuration.project_path) + "\\" + ld.Trim();
                    }
                    Configuration.ldFileName = ld;
                }
                else
                {
                    string fname = GenerateDefaultLd();
                    // This warning increments WarningCount without the 50-warning cap that Print
                    // applies.
                    Configuration.WarningCount++;
                    Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD, new object[] { });
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + fname);
                    Configuration.ldFileName = fname;
                }
            }
            else
            {
                // An existing Default.ld is reused as is; GenerateDefaultLd, which rewrites it
                // from the address properties, runs only when the file is absent.
                string newPath = Path.Combine(Configuration.OutputPath, "Default.ld");
                string fname = "";
                if (File.Exists(newPath))
                {
                    fname = newPath;
                }
                else
                {
                    fname = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + fname);
                Configuration.ldFileName = fname;
            }
            LogFile.LogMessage("LD文件完成");
            // IsMagicoKit is compared as the exact string "True"; any other value takes the plain
            // path.
            string isMagicoKit=Configuration.IsMagicoKit;
            // Collects "-l" tokens from LinkerExtraOption so they can be placed after the object
            // inputs near the end of the command line.
            List<string> mgc_list = new List<string>();
            if (isMagicoKit == "True")
            {
                // IsMagicoKit mode adds its own code-generation flags plus header and library
                // directories under the application's Configure\MagicoKitInclude folder.
                parameters += "-save-temps -dumpbase save/ -fpermissive -fexceptions -fpack-struct=4 ";
                parameters += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.Combine(Application.StartupPath, @"Configure\MagicoKitInclude\Include") + "\" ";
                parameters += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.Combine(Application.StartupPath, @"Configure\MagicoKitInclude\Include_view") + "\" ";
                parameters += "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + Path.Combine(Application.StartupPath, @"Configure\MagicoKitInclude\Lib") + "\" ";

            }

            //用户自定义的链接参数
            if (LinkerExtraOption != null && LinkerExtraOption!=" ")
            {
                if (isMagicoKit == "True")//magico kit特殊处理：强行调整参数位置
                {
                    // Tokens are split on single spaces; a token containing "-l" (case-sensitive)
                    // is saved for the end, e.g. "-Wl,--foo -lm" saves "-lm".
                    string[] links = LinkerExtraOption.Split(' ');
                    foreach (var s in links)
                    {
                        if (s.IndexOf("-l") >= 0)//可以保证magico kit的所有说明包含-l和-L
                        {
                            mgc_list.Add(s.Trim());
                            continue;
                        }
                        
                    }

                    //分开处理Magico kit需要的留在末尾的库
                    int index = LinkerExtraOption.IndexOf("-l");
                    // Only the text before the first "-l" is placed here; with "-Wl,--foo -lm"
                    // that is "-Wl,--foo ", and "-lm" is appended after the kit libraries.
                    parameters += LinkerExtraOption.Substring(0, index);
                }
                else
                {
                    parameters += LinkerExtraOption;
                }
            }
            
            // Extra startup, map-printing and Thumb options are added only for the LLVM toolchain
            // type.
            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_LLVM)
            {
                parameters += "-nostartfiles -Xlinker --print-map ";
                parameters += "-Xlinker --no-enum-size-warning ";
                parameters += "-mthumb " + " -mthumb-interwork ";
            }

            // Each entry has trailing backslashes removed and is rebased if it lacks ':', e.g.
            // "inc\" with project C:\proj\a.proj becomes "C:\proj\inc", then quoted after the
            // GCCCInclude prefix.
            if (UserCInclude != null && UserCInclude.Trim()!="")
            {
                var dirs = UserCInclude.Split(',');
                foreach (var s in dirs)
                {
                    if (s != " " && s != "")
                    {
                        string tmp = s;

                        while (tmp[tmp.Length - 1] == '\\')
                        {
                            tmp = tmp.Substring(0, tmp.Length - 1);
                        }
                        if (!tmp.Contains(":"))
                            tmp = Path.GetDirectoryName(Configuration.project_path) + "\\" + tmp.Trim();
                        parameters = parameters + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + tmp.Trim() + "\" ";
                    }
                }

            }
            
            // Library search directories follow the same normalization as include directories but
            // use the GCCLibraryInclude prefix.
            if (UserLibraryInclude != null && UserLibraryInclude.Trim()!="")
            {
                var dirs = UserLibraryInclude.Split(',');
                foreach (var s in dirs)
                {
                    if (s != " " && s != "")
                    {
                        string tmp = s;

                        while (tmp[tmp.Length - 1] == '\\')
                        {
                            tmp = tmp.Substring(0, tmp.Length - 1);
                        }
                        if (!tmp.Contains(":"))
                        {
                            tmp = Path.GetDirectoryName(Configuration.project_path) + "\\" + tmp.Trim();
                        }
                        parameters = parameters + "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + tmp.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");
            // Library names are only trimmed; no path resolution is applied.
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {

                var dirs = UserLibrary.Split(',');
                foreach (var s in dirs)
                {
                    if (s != " " && s != "")
                    {
                        parameters = parameters + "-"+Configuration.SearchOptions("GCCLibrary").paraname +" "+ s.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");
            // 4. 链接ld文件路径
            // -Tarm-ac6/arm-none-eabi142/EWARM/arm-ac6/arm-none-eabi142/EWARM/stm32f100rb_flash.ld
            parameters = parameters + " -T \"" + Configuration.ldFileName + "\" ";
            // --gc-sections works with -ffunction-sections and -fdata-sections added earlier, so
            // unreferenced functions and data are dropped; the map file goes beside the target
            // with a .map extension.
            parameters += "-Wl,--gc-sections ";
            //-Wl,-Map,"build/src/arm-ac6/arm-none-eabi142/EWARM/arm-ac6/-arm-none-eabi142-EWARM/arm-ac6/arm-none-eabi142/EWARM/Map/stm32f100rb_flash.map" -o 
            //根据C++ map分配路径
            parameters = parameters + "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";
            // Inputs are quoted full paths in the order C++, C, assembly, then object items; null
            // item lists are skipped.
            string cppobj = "";
            if (Configuration.cpp_items != null)
            {
                foreach (var s in Configuration.cpp_items)
                {
                    cppobj = cppobj + "\"" + s.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("CPPOBJ完成");
            if (Configuration.c_items != null)
            {
                foreach (var s in Configuration.c_items)
                {
                    cppobj = cppobj + "\"" + s.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.S_items != null)
            {
                foreach (var s in Configuration.S_items)
                {
                    cppobj = cppobj + "\"" + s.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("SOBJ完成");
            if (Configuration.o_items != null)
            {
                foreach (var s in Configuration.o_items)
                {
                    cppobj = cppobj + "\"" + s.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("目标完成");

            // This .elf path is the same one objcopy and size read in Execute, so the three stages
            // stay in step.
            string temp = Path.ChangeExtension(Configuration.targetFile, ".elf");
            parameters = parameters + "-o \"" + temp + "\" " + cppobj;

            // Each library item becomes "-l" plus its file name without extension and a leading
            // "lib", e.g. libfoo.a gives -lfoo and mylib.a gives -lmylib.
            foreach (var l in Configuration.lib_items)
            {
                //-lfoo链接libfoo.a库文件
                string name = Path.GetFileNameWithoutExtension(l.GetMetadata("FullPath"));
                if (name.StartsWith("lib"))
                {
                    name = name.Substring(3);
                }

                parameters = parameters + " -l" + name + " ";
            }
            // The fixed kit libraries come first, then the "-l" tokens saved from
            // LinkerExtraOption.
            if (isMagicoKit == "True")
            {
                parameters += " -lBattleArea -lPicturePuzzle -lES_MagicoKit_Go -lbasic_type_v7m ";
                foreach(string s in mgc_list)
                {
                    parameters = parameters + " "+s+" ";
                }
            }
            // The nano C++ and C runtimes and nosys are always appended last, so any earlier
            // object or library can resolve against them.
            parameters += "  -lstdc++_nano -lc_nano -lg_nano -lnosys ";
            
            return parameters;
        }

        /// <summary>
        /// Builds the RISC-V g++ command line. It differs from the ARM builder in a few ways:
        /// -march and -mabi come from Configuration.processor, defines come before optimization,
        /// LinkerExtraOption is appended whole, and runtime libraries are added only when neither
        /// "-nodefaultlibs" nor "-nostdlib" appears anywhere in the assembled text.
        /// </summary>
        public string GetRV32Parameters()
        {
            LogFile.LogMessage("生成编译参数");
            string parameters = "";
            // The ABI string comes from Util.GetRV32mabi and is reused below in the libgcc and
            // runtime library paths.
            string mabi_param = Util.GetRV32mabi(Configuration.processor);
            parameters += string.Format(" -march={0} -mabi={1} ", Configuration.processor, mabi_param);
            if (GccCPPDefine != null)
            {
                string[] strs = GccCPPDefine.Split(',');
                foreach (var s in strs)
                {
                    if (s != "" && s != " ")
                    {
                        parameters = parameters + " -" + Configuration.SearchOptions("GCCCPPDefine").paraname + s.Trim() + " ";
                    }
                }
            }

            //优化level
            if (OptimizationSelect.Trim() != "")
            {
                Configuration.OptimizationLevel = OptimizationSelect.Trim();
            }
            else
            {
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }
            parameters = parameters + " -" + Configuration.OptimizationLevel + " ";
            //优化level
            parameters += " -gdwarf-3 ";
            // 代码模型
            parameters += " -mcmodel=medany -msmall-data-limit=8 ";
            parameters += " -fmessage-length=0 -fsigned-char -ffunction-sections -fdata-sections -fno-move-loop-invariants ";

            // Same linker-script resolution as the ARM builder, writing Configuration.ldFileName
            // before "-T" uses it.
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                if (File.Exists(LDFilePath))
                {
                    string ld = LDFilePath.Trim();
                    if (!ld.Contains(":"))
                    {
                        ld = Path.GetDirectoryName(Configuration.project_path) + "\\" + ld.Trim();
                    }
                    Configuration.ldFileName = ld;
                }
                else
                {
                    string fname = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD, new object[] { });
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + fname);
                    Configuration.ldFileName = fname;

                }


            }
            else
            {
                string newPath = Path.Combine(Configuration.OutputPath, "Default.ld");
                string fname = "";
                if (File.Exists(newPath))
                {
                    fname = newPath;
                }
                else
                {
                    fname = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + fname);
                Configuration.ldFileName = fname;
            }
            LogFile.LogMessage("LD文件完成");

            // Appended unchanged with no separator; its content counts in the
            // -nodefaultlibs/-nostdlib test further down.
            if (LinkerExtraOption != null) parameters += LinkerExtraOption;

            // Include and library directories are normalized exactly as in the ARM builder.
            if (UserCInclude != null && UserCInclude.Trim()!="")
            {
                var dirs = UserCInclude.Split(',');
                foreach (var s in dirs)
                {
                    if (s != " " && s != "")
                    {
                        string tmp = s;

                        while (tmp[tmp.Length - 1] == '\\')
                        {
                            tmp = tmp.Substring(0, tmp.Length - 1);
                        }
                        if (!tmp.Contains(":"))
                            tmp = Path.GetDirectoryName(Configuration.project_path) + "\\" + tmp.Trim();
                        parameters = parameters + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + tmp.Trim() + "\" ";
                    }
                }
            }

            if (UserLibraryInclude != null && UserLibraryInclude.Trim()!="")
            {
                var dirs = UserLibraryInclude.Split(',');
                foreach (var s in dirs)
                {
                    if (s != " " && s != "")
                    {
                        string tmp = s;

                        while (tmp[tmp.Length - 1] == '\\')
                        {
                            tmp = tmp.Substring(0, tmp.Length - 1);
                        }
                        if (!tmp.Contains(":"))
                        {
                            tmp = Path.GetDirectoryName(Configuration.project_path) + "\\" + tmp.Trim();
                        }
                        parameters = parameters + "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + tmp.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {

                var dirs = UserLibrary.Split(',');
                foreach (var s in dirs)
                {
                    if (s != " " && s != "")
                    {
                        parameters = parameters + "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + s.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");

            // C++ runtime features are switched off here, after the user paths and before the
            // linker script.
            parameters += " -fabi-version=0 -fno-exceptions -fno-rtti -fno-use-cxa-atexit -fno-threadsafe-statics ";
            parameters += " -nostartfiles -Xlinker ";
            parameters = parameters + " -T \"" + Configuration.ldFileName + "\" ";
            // Unreferenced sections are discarded, and a map file is written beside the target
            // with a .map extension.
            parameters += "-Wl,--gc-sections ";
            //-Wl,-Map,"build/src/arm-ac6/arm-none-eabi142/EWARM/arm-ac6/-arm-none-eabi142-EWARM/arm-ac6/arm-none-eabi142/EWARM/Map/stm32f100rb_flash.map" -o 
            //根据C++ map分配路径
            parameters = parameters + "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";
            // Input ordering matches the ARM builder: C++, C, assembly, then object items.
            string cppobj = "";
            if (Configuration.cpp_items != null)
            {
                foreach (var s in Configuration.cpp_items)
                {
                    cppobj = cppobj + "\"" + s.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("CPPOBJ完成");
            if (Configuration.c_items != null)
            {
                foreach (var s in Configuration.c_items)
                {
                    cppobj = cppobj + "\"" + s.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.S_items != null)
            {
                foreach (var s in Configuration.S_items)
                {
                    cppobj = cppobj + "\"" + s.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("SOBJ完成");
            if (Configuration.o_items != null)
            {
                foreach (var s in Configuration.o_items)
                {
                    cppobj = cppobj + "\"" + s.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("目标完成");

            string temp = Path.ChangeExtension(Configuration.targetFile, ".elf");
            parameters = parameters + "-o \"" + temp + "\" " + cppobj;

            // The test searches the whole string built so far, so these flags passed through
            // LinkerExtraOption or UserLibrary also suppress the default libraries.
            if (!parameters.Contains("-nodefaultlibs") && !parameters.Contains("-nostdlib"))
            {
                string libgcc = "-lgcc";
                // The libgcc directory is
                // gcc_bin\..\lib\gcc\<GCC_Name>\<GCC_Version>\<processor>\<mabi>, e.g. a multilib
                // folder per ISA and ABI.
                parameters = parameters + libgcc + " -L\"" + Path.Combine(Configuration.gcc_bin + @"\..\lib\gcc", Configuration.GCC_Name, Configuration.GCC_Version, Configuration.processor, mabi_param) + "\" ";
                // The C++ and nano C runtimes are searched under
                // gcc_bin\..\<GCC_Name>\lib\<processor>\<mabi>.
                parameters = parameters + "-lstdc++ -lc_nano -lg_nano -lnosys "
                    + " -L\"" + Path.Combine(Configuration.gcc_bin + @"\..", Configuration.GCC_Name, "lib", Configuration.processor, mabi_param) + "\" ";
            }
            return parameters;
        }


        /// <summary>
        /// 根据Gcc的标准输出和错误输出记录错误和警告
        /// </summary>
        public void Print(CProcess cp)
        {
            // Any exception while parsing is caught below so one malformed line does not escape
            // into the process callback.
            try
            {
                // Calls are serialized so two callbacks do not dequeue and log at the same time.
                lock (this)
                {

                    // The process's combined output text is echoed to the build log at high
                    // importance before stderr is parsed.
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());


                    // Standard output is drained and discarded; only the error queue is turned
                    // into diagnostics.
                    while (cp.OutputQ.Count > 0)
                    {
                        string msgo = cp.OutputQ.Dequeue();
                    }
                    // Holds the diagnostic being assembled across consecutive stderr lines; it is
                    // local, so it starts empty on every Print call.
                    ErrorInfo currearr=null;
                    while (cp.ErrorQ.Count > 0)
                    {
                        string errl = cp.ErrorQ.Dequeue();
                        Match m1 = err1.Match(errl);
                        Match w2 = war2.Match(errl);
                        Match gccerm = gccerrh.Match(errl);
                        Match gccerrh2m = gccerrh2.Match(errl);
                        Match gccerrm = gccerrl.Match(errl);
                        // Patterns are tried in a fixed priority: a bare "path:line:" line, error
                        // header, warning header, tool-level error, then continuation text.
                        if (gccerm.Success)
                        {
                            currearr = null;
                        }
                        else if (m1.Success)
                        {
                            // An error header only starts a pending diagnostic; nothing is logged
                            // until a later line containing '^' closes it.
                            string message = m1.Result("${message}");

                            string fname = m1.Result("${file}");
                            // Int32.Parse needs the line and column groups; a header without them
                            // throws, which ends this Print call at the catch below.
                            int line = Int32.Parse(m1.Result("${line}"));
                            int column = Int32.Parse(m1.Result("${column}"));
                            string error = m1.Result("${error}");
                            currearr = new ErrorInfo(error, fname, line, column, message, "");
                            continue;
                        }
                        else if (w2.Success)
                        {

                            string message = w2.Result("${message}");

                            string fname = w2.Result("${file}");
                            int line = Int32.Parse(w2.Result("${line}"));
                            int column = Int32.Parse(w2.Result("${column}"));
                            string warning = w2.Result("${warning}");
                            currearr = new ErrorInfo(warning, fname, line, column, message, "");
                            continue;
                        }
                        else if(gccerrh2m.Success)
                        {
                            string message = gccerrh2m.Result("${message}");

                            Regex filepathm=new Regex(@"^(?<fpath>([a-zA-Z]:\\)([\s\.\-\w]+\\)*)(?<fname>[\w]+.[\w]+)",RegexOptions.Compiled);
                            // If the line does not begin with a drive-letter path the match fails
                            // and its Value is an empty string, so the error has no file name.
                            string fname = filepathm.Match(errl).Value;
                            currearr = new ErrorInfo("Error", fname, 1, 0, message, "");
                            // At most 50 errors are counted and logged across the build through
                            // the shared ErrorCount.
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Log.LogError(string.Empty, string.Empty, string.Empty, currearr.FileName, currearr.Line, currearr.Column, currearr.Line, currearr.Column, currearr.Information, new object[] { });
                            }
                        }
                        else
                        {
                            // Continuation lines are appended to the pending diagnostic; lines
                            // arriving before any header are ignored.
                            if (currearr != null)
                            {
                                currearr.Information += "\n" + errl;
                            }
                            else
                            {
                                continue;
                            }
                            // A line containing '^' (gcc's caret marker) triggers logging of the
                            // accumulated text as an error or warning, chosen by the pending
                            // diagnostic's Type.
                            if (errl.Contains("^"))
                            {
                                if (currearr.Type.Contains("error"))
                                {
                                    if (Configuration.ErrorCount < 50)
                                    {
                                        Configuration.ErrorCount++;
                                        Log.LogError(string.Empty, string.Empty, string.Empty, currearr.FileName, currearr.Line, currearr.Column, currearr.Line, currearr.Column, currearr.Information, new object[] { });
                                    }
                                }
                                else if (currearr.Type.Contains("warning"))
                                {
                                    // Warnings have their own 50-entry cap through WarningCount.
                                    if (Configuration.WarningCount < 50)
                                    {
                                        Configuration.WarningCount++;
                                        Log.LogWarning(string.Empty, string.Empty, string.Empty, currearr.FileName, currearr.Line, currearr.Column, currearr.Line, currearr.Column, currearr.Information, new object[] { });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged through Utils.LogException and not rethrown, so the
                // remaining queued lines of this call are dropped.
                Utils.LogException(ex);
            }
        }

        /// <summary>
        /// 生成默认ld
        /// </summary>
        /// <returns></returns>
        public string GenerateDefaultLd()
        {
            //1. cpp工程生成默认ld
            string templatePath;
            // IsMagicoKit mode selects a different template; both need the same two placeholders.
            if (Configuration.IsMagicoKit == "True")
            {
                templatePath = Path.Combine(Application.StartupPath, @"Configure\Default_MagicoKit.ld");
            }
            else
            {
                templatePath = Path.Combine(Application.StartupPath, @"Configure\Default_CPP.ld");
            }
            string text = File.ReadAllText(templatePath);
            int Num;
            Dictionary<string, Tuple<string, string>> address;
            Dictionary<string, List<String>> rfiles;
            // An integer StartupRom selects the encoded format; any other value uses the plain
            // RomStartAddress, RomSize, RamStartAddress and RamSize fields.
            if (int.TryParse(StartupRom,out Num))
            {
                //1.1 解析地址, 先尝试用新版本的编码解析
                try
                {
                    // The table is decoded after trimming '$' and spaces from both ends; any
                    // decode failure falls into the catch, which rebuilds the table from the plain
                    // fields.
                    address = (Dictionary<string, Tuple<string, string>>)GccGenH.Decode(RomStartAddress.Trim(new[] { '$', ' ' }), typeof(Dictionary<string, Tuple<string, string>>));
                }
                catch  // 是旧的编码, 缺ROM2, 需要合入
                {
                    address = new Dictionary<string, Tuple<string, string>>();
                    if (RomSize != null && RomSize.Trim()!= "" )
                    {
                        address["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                    }
                    else
                    {
                        // An empty RomSize ignores RomStartAddress and uses origin 0x0 with
                        // Configuration.DefaultRomSize.
                        address["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                    }
                    if (RamSize != null && RamSize.Trim()!= "")
                    {
                        address["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                    }
                    else
                    {
                        address["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                    }

                    // Regions 2 and 3 are added with zero length, so the template always receives
                    // six region lines.
                    address["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                    address["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                    address["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                    address["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                }
                //1.2 解析位置, 如果是不合法的, 则全部分配给RAM1
                try
                {
                    // Region file lists decode the same way; a failure leaves rfiles null, which
                    // is replaced below by six empty lists.
                    rfiles = (Dictionary<string, List<String>>)GccGenH.Decode(RamFiles.Trim(new[] { '$', ' ' }), typeof(Dictionary<string, List<String>>));
                }
                catch
                {
                    rfiles = null;
                }

                if (rfiles == null)
                {
                    rfiles = new Dictionary<string, List<string>>();
                    rfiles["RAM1"] = new List<string>();
                    rfiles["RAM2"] = new List<string>();
                    rfiles["RAM3"] = new List<string>();
                    rfiles["ROM1"] = new List<string>();
                    rfiles["ROM2"] = new List<string>();
                    rfiles["ROM3"] = new List<string>();
                }
                
            }
            else
            {
                // Plain-field branch: the same address defaults as the fallback above, with every
                // ';'-separated RamFiles entry listed under RAM1.
                Num = 1;
                address = new Dictionary<string, Tuple<string, string>>();
                if (RomSize != null && RomSize.Trim()!= "" )
                {
                    address["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                }
                else
                {
                    address["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                }
                if (RamSize != null && RamSize.Trim()!= "")
                {
                    address["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                }
                else
                {
                    address["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                }

                address["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                address["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                address["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                address["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                rfiles = new Dictionary<string, List<string>>();
                rfiles["RAM1"] = new List<string>();
                rfiles["RAM2"] = new List<string>();
                rfiles["RAM3"] = new List<string>();
                rfiles["ROM1"] = new List<string>();
                rfiles["ROM2"] = new List<string>();
                rfiles["ROM3"] = new List<string>();
                if (RamFiles != null && RamFiles.Trim()!="")
                {
                    string[] files = RamFiles.Trim().Split(';');
                    foreach (string s in files)
                    {
                        rfiles["RAM1"].Add(s); 
                    }
                }
            }

            string rom = "";
            foreach (var kv in address)
            {
                if (kv.Key.Contains("ROM") )
                {
                    // The origin is parsed as hex, with an optional 0x prefix, and rounded up to a
                    // multiple of 4, e.g. 0x8000001 gives (0x8000001+3)/4*4 = 0x8000004; a non-hex
                    // origin throws FormatException.
                    uint d = Convert.ToUInt32(kv.Value.Item1.Trim(), 16);
                    uint size = (d + 3) / 4 * 4;
                    string address_t;
                    if (size != d)
                    {
                        address_t = "0x" + Convert.ToString(size, 16);
                    }
                    else
                    {
                        // Already-aligned origins keep their original text, so "0x08000000" stays
                        // as written.
                        address_t = kv.Value.Item1;
                    }
                    // The key's suffix numbers the region, e.g. ROM2 yields "FLASH2 (rx) : ORIGIN
                    // = 0x0, LENGTH = 0x0"; lengths are copied without rounding.
                    string item = string.Format("  FLASH{0} (rx)  : ORIGIN = {1}, LENGTH = {2}\n", kv.Key.Substring(3),address_t, kv.Value.Item2);
                    rom = rom + item;
                }
            }

            text = text.Replace("$$$FLASH$$$", rom);

            string ram = "";
            foreach (var kv in address)
            {
                if (kv.Key.Contains("RAM"))
                {
                    uint d = Convert.ToUInt32(kv.Value.Item1.Trim(), 16);
                    uint size = (d + 3) / 4 * 4;
                    string address_t;
                    if (size != d)
                    {
                        address_t = "0x" + Convert.ToString(size, 16);
                    }
                    else
                    {
                        address_t = kv.Value.Item1;
                    }
                    // RAM regions use the same alignment and produce lines such as "RAM1 (wx) :
                    // ORIGIN = 0x20000000, LENGTH = ..." with the key's digit as suffix.
                    string item = string.Format("  RAM{0}   (wx)  : ORIGIN = {1}, LENGTH = {2}\n",kv.Key.Substring(3), address_t, kv.Value.Item2);
                    ram = ram + item;
                }
            }
            text = text.Replace("$$$RAM$$$", ram);

            //1.4 产生最终ld文件
            string filename = Configuration.OutputPath + @"\Default.ld";
            // The file is overwritten on every call, so the address properties of the current
            // build always take effect when this method runs.
            File.WriteAllText(filename, text);
            return filename;
        }
    }
}
