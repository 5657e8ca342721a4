/*
 * Compiles every C++, C and assembly source in the project into an object file by starting one g++
 * process per source and then waiting for all of them to finish. Execute reads the source lists
 * and shared settings from the static Configuration class. For each source it picks RISC-V (RV32)
 * or Cortex-M arguments from the matching parameter builder, and passes Print as the callback that
 * turns compiler stderr into MSBuild errors and warnings. Print shares the error and warning
 * counters in Configuration, each capped at 50, and locks the task object while it parses.
 * GenerateDefaultLd fills a linker-script template with FLASH and RAM regions and writes the
 * result into the output folder.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;


using System.Windows.Forms;



using Newtonsoft.Json;
namespace Compiler
{
    public class CppGenO : Microsoft.Build.Utilities.Task
    {
        private Regex err1 = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*(?i:error|sorry)[\s]*[:]*[\s]*(?<message>.*)", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Same shape as err1, but keyed on the lowercase word warning. Print only tries it when
        /// err1 did not match.
        /// </summary>
        private Regex war2 = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*warning[\s]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);

        /// <summary>
        /// Matches include-chain lines that end in "file:line:", such as "In file included from
        /// C:\p\a.h:3:". The file needs a drive letter and a single-letter H, C or S extension in
        /// either case.
        /// </summary>
        private Regex gccerrh = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):$", RegexOptions.Compiled);

        /// <summary>
        /// Matches tool-level errors that carry no source position. For "collect2: error: ld
        /// returned 1 exit status", errexe is "collect2" and message is " ld returned 1 exit
        /// status".
        /// </summary>
        private Regex gccerrh2 = new Regex(@"(?<errexe>[\w\-\s]+):[\w ]*[Ee]rror\s*:(?<message>.*)", RegexOptions.Compiled);

        /// <summary>
        /// Required by MSBuild, so the task will not run unless the project supplies a value.
        /// </summary>
        [Microsoft.Build.Framework.Required]
        public string OutputMap { get; set; }

        public string OutputList { get; set; }

        public string OutputSize { get; set; }

        /**
         * Gcc compiler information for c/c++
         */

        public string GccCPPDefine { get; set; }

        public string UseUserLDFile { get; set; }
        public string NoDefaultLibs { get; set; }
        public string NoStdLib { get; set; }
        /// <summary>
        /// Trimmed and placed after a dash as the optimization switch, so "O2" becomes " -O2 ". It
        /// must not be null, because both C/C++ builders call Trim on it. An empty value falls back
        /// to the option table.
        /// </summary>
        public string OptimizationSelect { get; set; }
        public string LDFilePath { get; set; }
        /// <summary>
        /// The RAM and ROM start addresses and sizes are hex strings that GenerateDefaultLd parses
        /// with base 16. When StartupRom is numeric, RomStartAddress is first tried as an encoded
        /// region dictionary.
        /// </summary>
        public string RamStartAddress { get; set; }
        public string RamSize { get; set; }
        public string RomStartAddress { get; set; }
        public string RomSize { get; set; }
        /// <summary>
        /// The comma-separated library directories and library names are only added to the RV32
        /// C/C++ command line.
        /// </summary>
        public string UserLibraryInclude { get; set; }
        public string UserLibrary { get; set; }
        /// <summary>
        /// Appended verbatim to the Cortex-M compile line. In MagicoKit mode, only the text before
        /// the first "-l" is appended.
        /// </summary>
        public string LinkerExtraOption { get; set; }
        /// <summary>
        /// Read as an encoded dictionary when StartupRom is numeric. Otherwise it is a
        /// semicolon-separated list of file names that all go under RAM1.
        /// </summary>
        public string RamFiles { get; set; }
        /// <summary>
        /// Any value that parses as an integer selects the encoded-parameter branch of
        /// GenerateDefaultLd.
        /// </summary>
        public string StartupRom { get; set; }
        public string OptimizeLibrary { get; set; }
        /// <summary>
        /// Comma-separated include directories for the Cortex-M C/C++ command line. Relative
        /// entries are resolved against the project folder.
        /// </summary>
        public string UserCInclude { get; set; }
        public string GccCPPExtraOption { get; set; }

        /// <summary>
        /// Set to 1 when Execute starts and set to 0 on both failure paths, so later build steps
        /// can tell whether object generation succeeded.
        /// </summary>
        [Microsoft.Build.Framework.Output]
        public int continueSwitch { get; private set; }

        public override bool Execute()
        {
            try {
                // Holds every started process so WaitAsyncPoolComplete can block until all of them
                // are done.
                List<AsyncProcess> lap = new List<AsyncProcess>();
                continueSwitch = 1;
                // Loads the C++ option set that SearchOptions reads inside GetParameters and
                // GetRV32Parameters, so it must run before any command line is built.
                Configuration.ReadOption("C++ Compiler");

                LogFile.LogMessage("g++");

                // A null source list is skipped, not treated as an error.
                if (Configuration.cpp_items != null) {
                    foreach (ITaskItem item in Configuration.cpp_items) {
                        ProcessInfo pc = null;
                        LogFile.LogMessage(string.Format("开始编译文件：,{0}", item.GetMetadata("FullPath")));
                        // Configuration.IsRV32 picks the RISC-V flag set. Every other target gets
                        // the Cortex-M flags.
                        if (Configuration.IsRV32()) {
                            // Print is handed over as the output callback, which is how the
                            // compiler diagnostics from this process reach the MSBuild log.
                            pc = new ProcessInfo(Configuration.GPP, GetRV32Parameters(item), Configuration.gcc_bin, null, null, Print);
                        } else {
                            pc = new ProcessInfo(Configuration.GPP, GetParameters(item), Configuration.gcc_bin, null, null, Print);
                        }
                        AsyncProcess ap = new AsyncProcess(pc);
                        lap.Add(ap);
                        // DoneGenO is set once at least one C or C++ source has been queued.
                        // Assembly sources do not set it.
                        Configuration.DoneGenO = true;
                    }
                }

                // C sources use the same g++ executable and the same parameter builders as C++
                // sources.
                if (Configuration.c_items != null) {
                    foreach (ITaskItem item in Configuration.c_items) {
                        ProcessInfo pc = null;
                        LogFile.LogMessage(string.Format("开始编译文件：,{0}", item.GetMetadata("FullPath")));
                        if (Configuration.IsRV32()) {
                            pc = new ProcessInfo(Configuration.GPP, GetRV32Parameters(item), Configuration.gcc_bin, null, null, Print);
                        } else {
                            pc = new ProcessInfo(Configuration.GPP, GetParameters(item), Configuration.gcc_bin, null, null, Print);
                        }
                        AsyncProcess ap = new AsyncProcess(pc);
                        lap.Add(ap);
                        Configuration.DoneGenO = true;
                    }
                }

                LogFile.LogMessage("开始S文件并发编译");
                // Assembly sources are queued last, and their builders call
                // ReadOption("Assembler"). Because of this order, every C and C++ command line is
                // already built before the assembler options are read.
                if (Configuration.S_items != null) {
                    foreach (ITaskItem item in Configuration.S_items) {
                        LogFile.LogMessage(string.Format("开始编译文件：,{0}", item.GetMetadata("FullPath")));
                        ProcessInfo pc = null;
                        if (Configuration.IsRV32()) {
                            pc = new ProcessInfo(Configuration.GPP, GetRV32Sparameters(item), Configuration.gcc_bin, null, null, Print);
                        } else {
                            pc = new ProcessInfo(Configuration.GPP, GetSparameters(item), Configuration.gcc_bin, null, null, Print);
                        }
                        AsyncProcess ap = new AsyncProcess(pc);
                        lap.Add(ap);
                    }
                }
                // Blocks until every queued compiler process has finished, so all Print callbacks
                // have run before the error check below.
                Utils.WaitAsyncPoolComplete(lap, this);

                // HasLoggedErrors becomes true when Print, or anything else, has called
                // Log.LogError during this task. In that case compilation is ended and the task
                // fails.
                if (Log.HasLoggedErrors) {
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }
                LogFile.LogMessage("编译完成");
                return true;
            } catch (Exception ex) {
                // Exceptions are reported through Configuration.ExceptionShoot and the task fails
                // with continueSwitch at 0. Util.EndCompiling is not called on this path.
                Configuration.ExceptionShoot(ex);
                continueSwitch = 0;
                return false;
            }
        }

        /// <summary>
        /// Builds the Cortex-M g++ argument string in this order: -c, optimization, fixed
        /// debug/ABI/section flags, CPU, defines, MagicoKit extras, extra options, include dirs,
        /// toolchain include, LLVM extras, then output and source. As a side effect it stores the
        /// chosen level in Configuration.OptimizationLevel.
        /// </summary>
        public string GetParameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            string strparameter = " -c ";

            if (OptimizationSelect.Trim() != "") {
                Configuration.OptimizationLevel = OptimizationSelect.Trim();
            } else {
                // Fallback optimization level: the option's parameter prefix joined with its
                // default value from the option table loaded by ReadOption.
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }

            strparameter += " -" + Configuration.OptimizationLevel + " ";
            strparameter += "-gdwarf-3 -mfloat-abi=soft -fno-rtti -fno-exceptions -ffunction-sections  -fdata-sections ";

            // Only the exact string "Cortex-M0" selects cortex-m0. Every other processor value
            // compiles for cortex-m3.
            if (Configuration.processor == "Cortex-M0") {
                strparameter += " -mcpu=cortex-m0 ";
            } else {

                strparameter += " -mcpu=cortex-m3 ";
            }
            strparameter += "-mthumb ";
            if (GccCPPDefine != null) {
                // GccCPPDefine is split on commas, and entries that are empty or a single space
                // are skipped. "DEBUG, USE_HAL" produces two switches, each with the define prefix
                // from the option table followed by the trimmed name.
                string[] gccCPPDefine = GccCPPDefine.Split(',');
                foreach (string oneGccDefine in gccCPPDefine) {
                    if (oneGccDefine != "" && oneGccDefine != " ") {
                        strparameter += " -" + Configuration.SearchOptions("GCCCPPDefine").paraname + oneGccDefine.Trim() + " ";
                    }
                }
            }

            // Compared as a string, so only the exact value "True" enables the MagicoKit flags and
            // include paths.
            string isMagicoKit = Configuration.IsMagicoKit;
            List<string> errplibnames = new List<string>();
            //判断是不是magico kit类型

            if (isMagicoKit == "True") {
                strparameter += "-save-temps -dumpbase save/ -fpermissive -fexceptions -fpack-struct=4 ";
                // MagicoKit include and library folders are found under the running application's
                // startup directory, not under the project.
                strparameter += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.Combine(Application.StartupPath, "Configure\\MagicoKitInclude\\Include") + "\" ";
                strparameter += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.Combine(Application.StartupPath, "Configure\\MagicoKitInclude\\Include_view") + "\" ";
                strparameter += "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + Path.Combine(Application.StartupPath, "Configure\\MagicoKitInclude\\Lib") + "\" ";
            }

            if (LinkerExtraOption != null && LinkerExtraOption != " ") {
                if (isMagicoKit == "True") {
                    //如果是magico kit那么需要将外接库的名字放置在最后
                    string[] linkoptionlist = LinkerExtraOption.Split(' ');
                    // Every space-separated token that contains "-l" anywhere is collected into
                    // errplibnames.
                    foreach (string itemro in linkoptionlist) {
                        if (itemro.IndexOf("-l") >= 0) {
                            errplibnames.Add(itemro.Trim());
                        }

                    }
                    //如果是magico kit需要将连接库的名字放置在最后
                    int lindex = LinkerExtraOption.IndexOf("-l");
                    // Cuts the options at the first "-l". For "-Wl,--gc-sections -lm -lfoo" only
                    // "-Wl,--gc-sections " is appended. With no "-l" the whole string is used.
                    strparameter += lindex >= 0 ? LinkerExtraOption.Substring(0, lindex) : LinkerExtraOption;
                }
                else {
                    strparameter += LinkerExtraOption;
                }
            }

            if (UserCInclude != null && UserCInclude.Trim() != "") {
                foreach (string opin in UserCInclude.Split(',')) {
                    if (opin != " " && opin != "") {
                        string tmopin = opin;
                        // Trailing backslashes are stripped because the path is wrapped in quotes.
                        // A final backslash would sit right before the closing quote, where
                        // Windows argument parsing reads \" as an escaped quote.
                        while (tmopin[tmopin.Length - 1] == '\\') {
                            tmopin = tmopin.Substring(0, tmopin.Length - 1);
                        }
                        // An entry without a colon is treated as relative to the project folder.
                        // With project C:\w\app.proj, "inc" becomes C:\w\inc.
                        if (!tmopin.Contains(':')) {
                            tmopin = Path.GetDirectoryName(Configuration.project_path) + "\\" + tmopin.Trim();
                        }
                        strparameter += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + tmopin.Trim() + "\" ";
                    }
                }
            }

            // Adds the toolchain's own arm-none-eabi include folder, found relative to the gcc bin
            // directory.
            strparameter += " -I\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\include\" ";
            // The LLVM toolchain type gets extra linker pass-through and thumb-interwork flags.
            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_LLVM) {
                strparameter += "-nostartfiles -Xlinker --print-map ";
                strparameter += "-Xlinker --no-enum-size-warning ";
                strparameter += "-mthumb  -mthumb-interwork ";

            }
            LogFile.LogMessage("obj完成");
            // The object name is the source file name with a .o extension, placed directly in
            // OutputPath. "C:\src\main.cpp" becomes "<OutputPath>\main.o".
            strparameter += " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
            strparameter += "\"" + item.GetMetadata("FullPath") + "\"";
            return strparameter;
        }

        /// <summary>
        /// Builds the Cortex-M assembler command line: -c, debug info, thumb, CPU, defines, output
        /// and source. It uses no optimization or include options.
        /// </summary>
        public string GetSparameters(ITaskItem item) {
            LogFile.LogMessage("生成编译参数");
            // Loads the assembler option set so the define prefix below comes from the
            // "GCCASMDefine" entry.
            Configuration.ReadOption("Assembler");
            string strparameter = " -c ";
            strparameter += "-gdwarf-3 -mthumb ";
            if (Configuration.processor == "Cortex-M0") {
                strparameter += " -mcpu=cortex-m0 ";
            } else {

                strparameter += " -mcpu=cortex-m3 ";
            }
            if (GccCPPDefine != null) {
                string[] gccCPPDefine = GccCPPDefine.Split(',');
                foreach (string oneGccDefine in gccCPPDefine) {
                    if (oneGccDefine != "" && oneGccDefine != " ") {
                        strparameter += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + oneGccDefine.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmDefine完成");
            strparameter += " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
            strparameter += "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("-o完成");
            return strparameter;
        }

        /// <summary>
        /// Builds the RV32 C/C++ command line. The processor string is used directly as the -march
        /// value, and Util.GetRV32mabi derives the -mabi value from it. For processor "rv32imac"
        /// the line starts " -march=rv32imac -mabi=" followed by that result.
        /// </summary>
        public string GetRV32Parameters(ITaskItem item) {
            LogFile.LogMessage("生成编译参数");
            string cflags = "";

            string mabi = Util.GetRV32mabi(Configuration.processor);
            cflags += String.Format(" -march={0} -mabi={1} ", Configuration.processor, mabi);

            if (GccCPPDefine != null) {
                string[] gccCPPDefine = GccCPPDefine.Split(',');
                foreach (string oneGccDefine in gccCPPDefine) {
                    if (oneGccDefine != "" && oneGccDefine != " ") {
                        cflags += " -" + Configuration.SearchOptions("GCCCPPDefine").paraname + oneGccDefine.Trim() + " ";
                    }
                }
            }

            // Same optimization choice as GetParameters, and it also updates
            // Configuration.OptimizationLevel.
            if (OptimizationSelect.Trim() != "") {
                Configuration.OptimizationLevel = OptimizationSelect.Trim();
            } else {
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }

            cflags += " -" + Configuration.OptimizationLevel + " ";
            cflags += " -gdwarf-3 ";

            cflags += " -mcmodel=medany -msmall-data-limit=8 ";
            cflags += " -fmessage-length=0 -fsigned-char -ffunction-sections -fdata-sections -fno-move-loop-invariants ";
            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "") {
                // Library directories get the same trailing-backslash trimming and
                // project-relative resolution as the C include directories, but use the
                // library-path prefix.
                foreach (string opin in UserLibraryInclude.Split(',')) {
                    if (opin != " " && opin != "") {
                        string tmopin = opin;
                        while (tmopin[tmopin.Length - 1] == '\\') {
                            tmopin = tmopin.Substring(0, tmopin.Length - 1);
                        }
                        if (!tmopin.Contains(':')) {
                            tmopin = Path.GetDirectoryName(Configuration.project_path) + "\\" + tmopin.Trim();
                        }
                        cflags += "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + tmopin.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");
            if (UserLibrary != null && UserLibrary.Trim() != "") {
                foreach (string opin in UserLibrary.Split(',')) {
                    if (opin != " " && opin != "") {
                        // Each library name is placed after the library option prefix with a space
                        // between them, trimmed of surrounding spaces.
                        cflags += "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + opin.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");

            //stdlib和defaultlibs
            cflags += " -fabi-version=0 -fno-exceptions -fno-rtti -fno-use-cxa-atexit -fno-threadsafe-statics ";
            cflags += "-Wl,--gc-sections ";

            // -lgcc, the C++/newlib-nano libraries and their search paths are added only when the
            // flags built so far contain neither -nodefaultlibs nor -nostdlib.
            if (!cflags.Contains("-nodefaultlibs") && !cflags.Contains("-nostdlib")) {
                string lgccLib = "-lgcc";
                // The libgcc folder is the multilib path
                // gcc_bin\..\lib\gcc\<GCC_Name>\<GCC_Version>\<processor>\<mabi>, so it follows
                // the chosen -march and -mabi.
                cflags += lgccLib + " -L\"" + Path.Combine(Configuration.gcc_bin + "\\..\\lib\\gcc", Configuration.GCC_Name, Configuration.GCC_Version, Configuration.processor, mabi) + "\" ";
                cflags += "-lstdc++ -lc_nano -lg_nano -lnosys  -L\"" + Path.Combine(Configuration.gcc_bin + "\\..", Configuration.GCC_Name, "lib", Configuration.processor, mabi) + "\" ";
            }

            cflags += " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

            cflags += "\"" + item.GetMetadata("FullPath") + "\"";
            return cflags;
        }

        /// <summary>
        /// Builds the RV32 assembler command line: defines with the assembler prefix, -march/-mabi
        /// as in GetRV32Parameters, -c with DWARF2 passed to the assembler, then output and source.
        /// </summary>
        public string GetRV32Sparameters(ITaskItem item) {
            LogFile.LogMessage("生成编译参数");
            Configuration.ReadOption("Assembler");
            string cflags = "";

            if (GccCPPDefine != null) {
                string[] gccCPPDefine = GccCPPDefine.Split(',');
                foreach (string oneGccDefine in gccCPPDefine) {
                    if (oneGccDefine != "" && oneGccDefine != " ") {
                        cflags += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + oneGccDefine.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccCPPDefine完成");

            string mabi = Util.GetRV32mabi(Configuration.processor);
            cflags += string.Format(" -march={0} -mabi={1} ", Configuration.processor, mabi);

            cflags += " -c  -Wa,--gdwarf2 ";
            cflags += " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
            cflags += "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("-o完成");
            return cflags;
        }

        /// <summary>
        /// Called with each finished compiler process. The lock serialises calls, so the shared
        /// counters and the MSBuild log are updated one process at a time.
        /// </summary>
        public void Print(CProcess cp) {
            try {
                lock (this) {
                    // The whole standard output and error text is logged at high importance before
                    // any structured parsing.
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    // The standard-output queue is emptied without further parsing. Only ErrorQ
                    // lines become structured errors or warnings.
                    while (cp.OutputQ.Count > 0) {
                        string errormsg = cp.OutputQ.Dequeue();
                    }
                    ErrorInfo ei = null;
                    // Works through stderr as a small state machine. ei is the diagnostic
                    // currently being collected, and the regexes are tried in a fixed order:
                    // include chain, error, warning, tool error.
                    while (cp.ErrorQ.Count > 0) {
                        string errormsg = cp.ErrorQ.Dequeue();
                        //只是gcc报错的时候出现
                        Match m1 = err1.Match(errormsg);
                        Match m2 = war2.Match(errormsg);
                        Match mas = gccerrh.Match(errormsg);
                        Match mgcce = gccerrh2.Match(errormsg);

                        // An include-chain line clears the current diagnostic, so the lines after
                        // it are not appended to an earlier message.
                        if (mas.Success) {
                            ei = null;
                        }
                        else if (m1.Success) {
                            string error_message = m1.Result("${message}");
                            string file_name = m1.Result("${file}");
                            int line_num = Int32.Parse(m1.Result("${line}"));
                            int column_num = Int32.Parse(m1.Result("${column}"));
                            string error_level = m1.Result("${error}");
                            // The error is not logged yet. It is reported only when a later line
                            // contains "^", and the lines in between are appended to its text.
                            ei = new ErrorInfo(error_level, file_name, line_num, column_num, error_message, "");
                        }
                        else if (m2.Success) {
                            string error_message = m2.Result("${message}");
                            string file_name = m2.Result("${file}");
                            int line_num = Int32.Parse(m2.Result("${line}"));
                            int column_num = Int32.Parse(m2.Result("${column}"));
                            string error_level = m2.Result("${warning}");
                            ei = new ErrorInfo(error_level, file_name, line_num, column_num, error_message, "");
                        }
                        else
                         {
                            if (mgcce.Success) {
                                string gcce_message = mgcce.Result("${message}");
                                System.Text.RegularExpressions.Regex pathre = new System.Text.RegularExpressions.Regex(@"^(?<fpath>([a-zA-Z]:\\)([\s\.\-\w]+\\)*)(?<fname>[\w]+.[\w]+)", RegexOptions.Compiled);
                                string gcce_fileName = pathre.Match(errormsg).Value;
                                ei = new ErrorInfo("Error", gcce_fileName, 1, 0, gcce_message, "");
                                // The cap is shared through Configuration, so no more than 50
                                // errors are logged whether they come from here or from the caret
                                // branch.
                                if (Configuration.ErrorCount < 50) {
                                    Configuration.ErrorCount++;
                                    Log.LogError(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
                                }
                            }
                            else {
                                // Continuation lines are appended to the current diagnostic. When
                                // none is open, the line is dropped.
                                if (ei != null) {
                                    ei.Information += "\n" + errormsg;
                                }
                                else
                                {
                                    continue;
                                }
                                //出现"^",则报错
                                if (errormsg.Contains("^")) {
                                    if (ei.Type.Contains("error")) {
                                        if (Configuration.ErrorCount < 50) {
                                            Configuration.ErrorCount++;
                                            Log.LogError(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
                                        }
                                    }
                                    else if (ei.Type.Contains("warning")) {

                                        if (Configuration.WarningCount < 50) {
                                            Configuration.WarningCount++;
                                            Log.LogWarning(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // Exceptions are logged and not rethrown, so a line that fails to parse does not
                // end the callback for the whole build.
                Utils.LogException(ex);
            }
        }

        /// <summary>
        /// Picks the MagicoKit or default linker-script template from the application's Configure
        /// folder. It builds FLASH and RAM region lines and replaces the $$$FLASH$$$ and $$$RAM$$$
        /// placeholders with them.
        /// </summary>
        public string GenerateDefaultLd() {
            //读取默认ld文件，根据输入参数生成新ld文件并返回新ld文件路径
            string tempLdPath;
            if (Configuration.IsMagicoKit == "True") {
                tempLdPath = Path.Combine(Application.StartupPath, "Configure\\Default_MagicoKit.ld");
            }
            else {
                tempLdPath = Path.Combine(Application.StartupPath, "Configure\\Default_CPP.ld");
            }
            string stTempLd = File.ReadAllText(tempLdPath);


            int stMode;
            Dictionary<string, Tuple<string, string>> addrLength;
            Dictionary<string, List<string>> ramfilenames;
            //传入参数是一句话模式
            if (Int32.TryParse(StartupRom, out stMode)) {
                //传入参数是addrlength结构
                try {
                    addrLength = (Dictionary<string, Tuple<string, string>>)GccGenH.Decode(RomStartAddress.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, Tuple<string, string>>));
                }
                catch {
                    addrLength = new Dictionary<string, Tuple<string, string>>();
                    if (RomSize != null && RomSize.Trim() != "") {
                        // ROM1 takes the given start and size. When RomSize is empty, it defaults
                        // to start 0x0 with Configuration.DefaultRomSize, and RAM1 likewise
                        // defaults to 0x20000000 with DefaultRamSize.
                        addrLength["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                    }
                    else {
                        addrLength["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                    }
                    if (RamSize != null && RamSize.Trim() != "") {
                        addrLength["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                    }
                    else {
                        addrLength["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                    }
                    // The second and third ROM and RAM regions are added with length 0x0, so the
                    // script always lists three FLASH and three RAM regions in this fallback.
                    addrLength["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                    addrLength["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                    addrLength["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                    addrLength["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                }

                //检查检查传入参数3
                try {
                    // RamFiles is decoded the same way. A decode failure leaves null, which the
                    // next block replaces with empty lists for all six regions.
                    ramfilenames = (Dictionary<string, List<string>>)GccGenH.Decode(RamFiles.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, List<string>>));
                }
                catch {
                    ramfilenames = null;
                }
                //如果没有传入参数，则采用默认格式
                if (ramfilenames == null) {
                    ramfilenames = new Dictionary<string, List<string>>();
                    ramfilenames["RAM1"] = new List<string>();
                    ramfilenames["RAM2"] = new List<string>();
                    ramfilenames["RAM3"] = new List<string>();
                    ramfilenames["ROM1"] = new List<string>();
                    ramfilenames["ROM2"] = new List<string>();
                    ramfilenames["ROM3"] = new List<string>();
                }
            }
            //传入参数不是一句话模式，则应该是老模式
            else {
                // In this branch the memory layout is built only from the separate start and size
                // properties, with the same defaults as the fallback above.
                stMode = 1;
                addrLength = new Dictionary<string, Tuple<string, string>>();
                //传入参数是addrlength结构
                if (RomSize != null && RomSize.Trim() != "") {
                    addrLength["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                }
                else {
                    addrLength["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                }
                if (RamSize != null && RamSize.Trim() != "") {
                    addrLength["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                }
                else {
                    addrLength["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                }
                addrLength["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                addrLength["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                addrLength["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                addrLength["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");

                ramfilenames = new Dictionary<string, List<string>>();
                ramfilenames["RAM1"] = new List<string>();
                ramfilenames["RAM2"] = new List<string>();
                ramfilenames["RAM3"] = new List<string>();
                ramfilenames["ROM1"] = new List<string>();
                ramfilenames["ROM2"] = new List<string>();
                ramfilenames["ROM3"] = new List<string>();
                if (RamFiles != null && RamFiles.Trim() != "") {
                    // RamFiles in this branch is a plain semicolon-separated list, and every entry
                    // goes under RAM1.
                    foreach (string filename in RamFiles.Trim().Split(new char[] { ';' })) {
                        ramfilenames["RAM1"].Add(filename);
                    }
                }
            }

            string FlashPart = "";
            foreach (var item in addrLength) {
                if (item.Key.Contains("ROM")) {
                    // Convert.ToUInt32 with base 16 accepts an optional "0x" prefix. A value that
                    // is not hex throws out of this method.
                    uint startaddr = Convert.ToUInt32(item.Value.Item1.Trim(), 16);
                    // Rounds the origin up to a multiple of 4. 0x801 gives (0x801 + 3) / 4 * 4 =
                    // 0x804, written as "0x804". An origin that is already aligned keeps its
                    // original text, padding included.
                    uint alignedaddr = (startaddr + 3) / 4 * 4;
                    string newstartaddr = alignedaddr == startaddr ? item.Value.Item1 : "0x" + Convert.ToString(alignedaddr, 16);
                    // The region suffix is the key after its first three letters, so ROM1 with
                    // start 0x0 and length 0x40000 becomes "  FLASH1 (rx)  : ORIGIN = 0x0, LENGTH
                    // = 0x40000".
                    string flashpartstr = string.Format("  FLASH{0} (rx)  : ORIGIN = {1}, LENGTH = {2}\n", item.Key.Substring(3), newstartaddr, item.Value.Item2);
                    FlashPart += flashpartstr;
                }
            }
            stTempLd = stTempLd.Replace(@"$$$FLASH$$$", FlashPart);
            string RamPart = "";
            foreach (var item in addrLength) {
                if (item.Key.Contains("RAM")) {
                    uint startaddr = Convert.ToUInt32(item.Value.Item1.Trim(), 16);
                    uint alignedaddr = (startaddr + 3) / 4 * 4;
                    string newstartaddr = alignedaddr == startaddr ? item.Value.Item1 : "0x" + Convert.ToString(alignedaddr, 16);
                    // RAM keys produce read-write-execute regions named RAM plus the same suffix,
                    // in the same line format as the FLASH regions.
                    string ram_part_str = string.Format("  RAM{0}   (wx)  : ORIGIN = {1}, LENGTH = {2}\n", item.Key.Substring(3), newstartaddr, item.Value.Item2);
                    RamPart += ram_part_str;
                }
            }
            stTempLd = stTempLd.Replace(@"$$$RAM$$$", RamPart);

            // The finished script is always written as Default.ld in OutputPath, replacing any
            // earlier file, and that path is returned.
            string path = Configuration.OutputPath + "\\Default.ld";
            File.WriteAllText(path, stTempLd);
            return path;
        }
    }
}
