/*
 * Finds which object files need rebuilding by running the C compiler driver in dependency-listing
 * mode on every C and assembly source, then comparing each object's time stamp with those of the
 * files it depends on. Execute checks the preconditions, builds one AsyncProcess per source with
 * arguments from one of the four parameter builders, chosen by tool chain and by IsRV32, and hands
 * them all to Utils.WaitAsyncPoolComplete. While the processes run, OutputProc parses each one's
 * standard output into the shared Configuration.dependence map, and Print turns its error lines
 * into MSBuild errors and warnings. Both callbacks lock the task instance because they update
 * shared counters and that map. Configuration.o_rebuild receives the stale objects, and
 * continueSwitch is 1 on success and 0 on each failure path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Build.Utilities;
using System.IO;
using Microsoft.Build.Framework;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Forms;

namespace Compiler
{
    public class GccGenPre : Task
    {
        /// <summary>
        /// C源文件扩展包含路径设置
        /// </summary>
        [Required]
        public string UserCInclude { get; set; }
        /// <summary>
        /// 汇编源文件扩展包含路径设置
        /// </summary>
        public string UserSInclude { get; set; }
        /// <summary>
        /// C源文件宏定义设置
        /// </summary>
        public string GccCDefine { get; set; }
        /// <summary>
        /// C源文件反宏定义设置
        /// </summary>
        public string GccCUndefine { get; set; }
        /// <summary>
        /// 汇编源文件宏定义设置
        /// </summary>
        public string GccAsmDefine { get; set; }
        /// <summary>
        /// 汇编源文件反宏定义设置
        /// </summary>
        public string GccAsmUndefine { get; set; }
        /// <summary>
        /// C编译器其他编译参数
        /// </summary>
        public string CExtraOption { get; set; }
        /// <summary>
        /// 汇编器其他编译参数
        /// </summary>
        public string SExtraOption { get; set; }
        /// <summary>
        /// 编译器开关
        /// </summary>
        [Output]
        public int continueSwitch { get; set; }
        /// <summary>
        /// Used by Print on each error-queue line: the file group must end in .h, .c or .s (any
        /// case) or in exe, followed by a colon, then an optional line number and an optional
        /// column, each ending in a colon, then an optional "error:" or "warning:" marker, and the
        /// rest of the line as msg.
        /// </summary>
        Regex gccerr = new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\./]+\.([HhCcSs]|exe)):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)");
        /// <summary>
        /// Matches one absolute path on a drive lettered C to Z, made of word characters,
        /// backslashes, dots, spaces, hyphens and slashes, and ending in .c, .h or .s in either
        /// case; GetIsolateFile uses it to pull paths out of one stored dependency line.
        /// </summary>
        Regex FileRegex = new Regex(@"[C-Zc-z]:[\\\w\.\s\-/]+\.[cChHsS]", RegexOptions.Compiled);

        public override bool Execute()
        {
            try
            {
                // Set before any check, so the CPP early return and the normal success path both
                // report 1; every failure path below sets it back to 0.
                continueSwitch = 1;

                // CPP projects return here before the tool chain check and before any dependency
                // work.
                if (Configuration.ProjectType == "CPP")
                {
                    // 过滤CPP应用
                    return true;
                }

                List<AsyncProcess> ap_list = new List<AsyncProcess>();
                if (Configuration.ProjectType == "HR32Bit")
                {
                    // For HR32Bit the match is a case-insensitive substring test on the file name,
                    // so an item named "board_startup.s" also satisfies it.
                    string startupfileName = "_startup.S";
                    bool s_exist = false;
                    LogFile.LogMessage("检查启动文件");
                    foreach (ITaskItem item in Configuration.S_items)
                    {
                        if (Path.GetFileName(item.GetMetadata("FullPath")).ToLower().Contains(startupfileName.ToLower()))
                        {
                            s_exist = true;
                            break;
                        }
                    }
                    // With no assembly items, or none whose name holds the startup name, the build
                    // stops here.
                    if (Configuration.S_items.Count() == 0 || !s_exist)
                    {
                        // Errors are written only while fewer than 50 have been counted in
                        // Configuration.ErrorCount, but the failure still happens when the cap has
                        // been reached.
                        if (Configuration.ErrorCount < 50)
                        {
                            Configuration.ErrorCount++;
                            Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile,
                                1, 1, 0, 0, startupfileName + " " + Message.DONOTEXIST);
                        }
                        continueSwitch = 0;
                        // Util.EndCompiling is called on each path that returns false.
                        Util.EndCompiling();
                        return false;
                    }
                }

                LogFile.LogMessage("检查工具链");
                // Only Configuration.CC is tested here, also when the LLVM tool chain will later
                // run llvm_CC.
                if (!File.Exists(Configuration.CC))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile,
                            1, 1, 0, 0, Configuration.CC + " " + Message.DONOTEXIST);
                    }
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }

                // OutputProc adds to this map while the processes run, so it is emptied before any
                // process is created.
                Configuration.dependence.Clear();

                LogFile.LogMessage("读取C编译参数");
                // The C compiler section is read before any C arguments are built, and the
                // Assembler section only after the C loop has finished.
                Configuration.ReadOption("C Compiler");
                foreach (ITaskItem item in Configuration.c_items)
                {
                    LogFile.LogMessage(string.Format("分析C依赖，文件：{0}", item.GetMetadata("FullPath")));
                    ProcessInfo pi;
                    // The GCC chain runs CC with gcc_bin and any other chain runs llvm_CC with
                    // llvm_bin; IsRV32 picks the RV32 builder in either case. OutputProc receives
                    // standard output and Print receives the messages.
                    if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                    {
                        if (Configuration.IsRV32())
                        {
                            pi = new ProcessInfo(Configuration.CC, GetRV32CParameters(item)
                                , Configuration.gcc_bin, new MessageProc(this.OutputProc), null, new MessagePrint(Print));
                        }
                        else
                        {
                            pi = new ProcessInfo(Configuration.CC, GetCParameters(item)
                                , Configuration.gcc_bin, new MessageProc(this.OutputProc), null, new MessagePrint(Print));
                        }
                    }
                    else
                    {
                        if (Configuration.IsRV32())
                        {
                            pi = new ProcessInfo(Configuration.llvm_CC, GetRV32CParameters(item)
                                , Configuration.llvm_bin, new MessageProc(this.OutputProc), null, new MessagePrint(Print));
                        }
                        else
                        {
                            pi = new ProcessInfo(Configuration.llvm_CC, GetCParameters(item)
                                , Configuration.llvm_bin, new MessageProc(this.OutputProc), null, new MessagePrint(Print));
                        }
                    }

                    // Processes are only collected here, and ap_list is passed to
                    // Utils.WaitAsyncPoolComplete once both loops have ended; Log is set so that
                    // each process reports through this task's logger.
                    AsyncProcess ap = new AsyncProcess(pi);
                    ap.Log = this.Log;
                    ap_list.Add(ap);
                }

                LogFile.LogMessage("读取汇编参数");
                Configuration.ReadOption("Assembler");
                // Assembly sources go through the same C compiler driver as the C sources, with
                // the S argument builders.
                foreach (ITaskItem item in Configuration.S_items)
                {
                    LogFile.LogMessage(string.Format("分析S依赖，文件：{0}", item.GetMetadata("FullPath")));
                    ProcessInfo pi;
                    if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                    {
                        if (Configuration.IsRV32())
                        {
                            pi = new ProcessInfo(Configuration.CC, GetRV32SParameters(item)
                                , Configuration.gcc_bin, new MessageProc(this.OutputProc), null, new MessagePrint(Print));
                        }
                        else
                        {
                            pi = new ProcessInfo(Configuration.CC, GetSParameters(item)
                                , Configuration.gcc_bin, new MessageProc(this.OutputProc), null, new MessagePrint(Print));
                        }
                    }
                    else
                    {
                        if (Configuration.IsRV32())
                        {
                            pi = new ProcessInfo(Configuration.llvm_CC, GetRV32SParameters(item)
                                , Configuration.llvm_bin, new MessageProc(this.OutputProc), null, new MessagePrint(Print));
                        }
                        else
                        {
                            pi = new ProcessInfo(Configuration.llvm_CC, GetSParameters(item)
                                , Configuration.llvm_bin, new MessageProc(this.OutputProc), null, new MessagePrint(Print));
                        }
                    }

                    AsyncProcess ap = new AsyncProcess(pi);
                    ap.Log = this.Log;
                    ap_list.Add(ap);
                }

                // The code after this call reads Configuration.dependence and Log.HasLoggedErrors,
                // so it relies on the processes and their callbacks having run by the time the
                // call returns.
                Utils.WaitAsyncPoolComplete(ap_list, this);

                // Any error logged so far, including compiler diagnostics from Print, ends the
                // task before the time stamp check.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }

                LogFile.LogMessage("依赖结果检查");
                // The keys of dependence are the text before the first colon of each make rule,
                // such as "main.o", so each key is looked up under OutputPath.
                Configuration.o_rebuild.Clear();
                foreach (string o in Configuration.dependence.Keys)
                {
                    string outputfile = Configuration.OutputPath + @"\" + o;
                    FileInfo target = new FileInfo(outputfile);
                    // An object that does not exist yet is marked for rebuild at once, without
                    // reading its dependencies.
                    if (!File.Exists(outputfile))
                    {
                        Configuration.o_rebuild.Add(o);
                        continue;
                    }
                    foreach (string line in Configuration.dependence[o])
                    {
                        // One stored line can hold several paths, so it is split into single paths
                        // before each is compared.
                        string[] isolatefiles = GetIsolateFile(line);
                        foreach (string isofile in isolatefiles)
                        {
                            FileInfo source = new FileInfo(isofile);
                            // 只报告有问题的文件作为错误
                            if (!source.Exists)
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile,
                                        1, 1, 0, 0, isofile + " " + Message.DONOTEXIST);
                                }
                            }
                            // The object is stale as soon as any one dependency was written after
                            // it.
                            if (target.LastWriteTime < source.LastWriteTime)
                            {
                                Configuration.o_rebuild.Add(o);
                                // Ends the scan of this line's paths only; later lines of the same
                                // object are still read.
                                break;
                            }
                        }
                    }
                }
                LogFile.LogMessage("依赖分析完成");
                // continueSwitch is set to 0 only on paths that have already returned, so here it
                // holds 1 and Execute returns true, also after missing-dependency errors.
                if (continueSwitch == 0)
                {
                    Util.EndCompiling();
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception is handed to Configuration.ExceptionShoot and then ends the task
                // like the other failures.
                Configuration.ExceptionShoot(e);
                continueSwitch = 0;
                Util.EndCompiling();
                return false;
            }
        }

        /// <summary>
        /// Matches FileRegex from the start of the line, appends the match, removes as many leading
        /// characters as the match is long, and matches again; it stops at the first failed or
        /// blank match, so an empty line gives an empty array.
        /// </summary>
        private string[] GetIsolateFile(string line)
        {
            string[] dependences = new string[] { };
            string input = line;
            Match m = FileRegex.Match(input);
            while (m.Success && m.Value.Trim() != "")
            {
                dependences = dependences.Concat(new string[1] { m.Value }).ToArray();
                input = input.Remove(0, m.Value.Length);
                m = FileRegex.Match(input);
            }
            return dependences;
        }

        /// <summary>
        /// Builds the arguments for a non-RV32 C source in a fixed order: CExtraOption as given,
        /// defines, undefines, user include paths, system includes, then "-M" and the quoted source
        /// path. Each switch letter comes from SearchOptions(...).paraname, so with a paraname of D
        /// a GccCDefine of "A=1, B" yields " -DA=1  -DB ".
        /// </summary>
        private string GetCParameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            string paras = "";

            if (this.CExtraOption != null)
            {
                paras += (this.CExtraOption + " ");
            }
            LogFile.LogMessage("ExtraOption完成");

            if (this.GccCDefine != null)
            {
                string[] Defines = this.GccCDefine.Split(',');

                foreach (string define in Defines)
                {
                    // Entries that are empty or a single space are skipped; any other entry is
                    // trimmed before use.
                    if (define != "" && define != " ")
                    {
                        paras =
                            paras + " -" + Configuration.SearchOptions("GCCCDefine").paraname + define.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("Define完成");

            if (this.GccCUndefine != null)
            {
                string[] UnDefines = this.GccCUndefine.Split(',');

                foreach (string undef in UnDefines)
                {
                    if (undef != "" && undef != " ")
                    {
                        paras =
                            paras + " -" + Configuration.SearchOptions("GCCCUndefine").paraname + undef.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("Undefine完成");

            if (this.UserCInclude != null)
            {
                // Example: "inc\,C:\sdk\h" with project_path "C:\proj\app.prj" gives
                // "C:\proj\inc", which has no colon and so is joined to the project directory, and
                // "C:\sdk\h", which is kept because it holds a colon; each is quoted after the
                // include switch.
                string[] localIncludes = this.UserCInclude.Split(',');
                foreach (string include in localIncludes)
                {
                    if (include != " " && include != "")
                    {
                        string include_fix = include;
                        // Strips every trailing backslash, so "inc\\" and "inc" both become "inc".
                        while (include_fix[include_fix.Length - 1] == '\\')
                        {
                            include_fix = include_fix.Substring(0, include_fix.Length - 1);
                        }

                        if (!include_fix.Contains(":"))
                        {
                            include_fix = Path.GetDirectoryName(Configuration.project_path) + @"\" + include_fix.Trim();
                        }
                        paras = paras + " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                        + (include_fix.Trim()) + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserCInclude完成");

            // The test is a plain substring search of CExtraOption for "-nostdinc"; when it is
            // found, neither system include loop runs.
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                // LLVM 包含 系统文件 
                foreach (string sys_inc in Configuration.llvm_sys_include)
                {
                    paras += " -"
                    + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                    + sys_inc.Trim() + "\"";
                }
            }
            LogFile.LogMessage("System Include to User Include完成");

            // The same llvm_sys_include directories are added a second time here, as -isystem
            // switches, quoted but not trimmed.
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                // LLVM 包含 系统文件 
                foreach (string sys_inc in Configuration.llvm_sys_include)
                {
                    paras += " -isystem" + "\"" + sys_inc + "\" ";
                }
            }
            LogFile.LogMessage("System Include完成");

            // With -M the compiler prints a make rule of the form "object: dependencies", with
            // lines continued by a trailing backslash; OutputProc parses that output.
            paras += ("-M \"" + (item.GetMetadata("FullPath")) + "\" ");

            return paras;
        }

        /// <summary>
        /// Produces the same pieces as GetCParameters, then adds -march from
        /// Configuration.processor and -mabi from Util.GetRV32mabi, followed by a fixed set of
        /// flags.
        /// </summary>
        private string GetRV32CParameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            string paras = "";

            if (this.CExtraOption != null)
            {
                paras += (this.CExtraOption + " ");
            }
            LogFile.LogMessage("ExtraOption完成");

            if (this.GccCDefine != null)
            {
                string[] Defines = this.GccCDefine.Split(',');

                foreach (string define in Defines)
                {
                    if (define != "" && define != " ")
                    {
                        paras =
                            paras + " -" + Configuration.SearchOptions("GCCCDefine").paraname + define.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("Define完成");

            if (this.GccCUndefine != null)
            {
                string[] UnDefines = this.GccCUndefine.Split(',');

                foreach (string undef in UnDefines)
                {
                    if (undef != "" && undef != " ")
                    {
                        paras =
                            paras + " -" + Configuration.SearchOptions("GCCCUndefine").paraname + undef.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("Undefine完成");

            if (this.UserCInclude != null)
            {
                string[] localIncludes = this.UserCInclude.Split(',');
                foreach (string include in localIncludes)
                {
                    if (include != " " && include != "")
                    {
                        string include_fix = include;
                        while (include_fix[include_fix.Length - 1] == '\\')
                        {
                            include_fix = include_fix.Substring(0, include_fix.Length - 1);
                        }

                        if (!include_fix.Contains(":"))
                        {
                            include_fix = Path.GetDirectoryName(Configuration.project_path) + @"\" + include_fix.Trim();
                        }
                        paras = paras + " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                        + (include_fix.Trim()) + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserCInclude完成");

            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                // LLVM 包含 系统文件 
                foreach (string sys_inc in Configuration.llvm_sys_include)
                {
                    paras += " -"
                    + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                    + sys_inc.Trim() + "\"";
                }
            }
            LogFile.LogMessage("System Include to User Include完成");

            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                // LLVM 包含 系统文件 
                foreach (string sys_inc in Configuration.llvm_sys_include)
                {
                    paras += " -isystem" + "\"" + sys_inc + "\" ";
                }
            }
            LogFile.LogMessage("System Include完成");

            paras += string.Format(" -march={0} -mabi={1} "
                , Configuration.processor, Util.GetRV32mabi(Configuration.processor));

            // -MM leaves system headers out of the rule and -MG lets a missing header be listed
            // instead of stopping the run; the source path comes last.
            paras += (" -MM -MG -P -w -O0 -g3 -Wall -c -mcmodel=medany " +
                "-std=gnu99 -static -ffast-math -fno-common -fno-builtin-printf  ");

            paras += (" \"" + (item.GetMetadata("FullPath")) + "\" ");

            return paras;
        }

        /// <summary>
        /// Builds the arguments for a non-RV32 assembly source from SExtraOption, the assembler
        /// defines and undefines and UserSInclude; it adds no system include paths.
        /// </summary>
        private string GetSParameters(ITaskItem item)
        {
            string paras = "";
            LogFile.LogMessage("生成编译参数");
            if (this.SExtraOption != null)
            {
                paras = paras + this.SExtraOption + " ";
            }
            LogFile.LogMessage("SExtraOption完成");

            if (this.GccAsmDefine != null)
            {
                string[] Defines = this.GccAsmDefine.Split(',');

                foreach (string define in Defines)
                {
                    if (define != "" && define != " ")
                    {
                        paras =
                            paras + " -" + Configuration.SearchOptions("GCCASMDefine").paraname + define.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmDefine完成");

            if (this.GccAsmUndefine != null)
            {
                string[] UnDefines = this.GccAsmUndefine.Split(',');

                foreach (string undef in UnDefines)
                {
                    if (undef != "" && undef != " ")
                    {
                        paras =
                            paras + " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + undef.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmUndefine完成");

            if (this.UserSInclude != null)
            {
                string[] localIncludes = this.UserSInclude.Split(',');
                foreach (string include in localIncludes)
                {
                    if (include != " " && include != "")
                    {
                        string include_fix = include;
                        while (include_fix[include_fix.Length - 1] == '\\')
                        {
                            include_fix = include_fix.Substring(0, include_fix.Length - 1);
                        }

                        if (!include_fix.Contains(":"))
                        {
                            include_fix = Path.GetDirectoryName(Configuration.project_path) + @"\" + include_fix.Trim();
                        }
                        // Assembly include paths are emitted with the switch found under
                        // "GCCCInclude".
                        paras = paras + " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                        + (include_fix.Trim()) + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserSInclude完成");

            // Path.ChangeExtension turns "boot.s" into "boot.S"; gcc treats an uppercase .S source
            // as assembly that must be preprocessed, which is what the -M listing needs.
            paras += (" -M \"" + Path.ChangeExtension(item.GetMetadata("FullPath"), ".S") + "\" ");

            return paras;
        }

        /// <summary>
        /// Produces the same pieces as GetSParameters, then the RV32 -march and -mabi values, -MM
        /// -MG, and -Wa,--gdwarf2, which passes --gdwarf2 to the assembler.
        /// </summary>
        private string GetRV32SParameters(ITaskItem item)
        {
            string paras = "";
            LogFile.LogMessage("生成编译参数");
            if (this.SExtraOption != null)
            {
                paras = paras + this.SExtraOption + " ";
            }
            LogFile.LogMessage("SExtraOption完成");

            if (this.GccAsmDefine != null)
            {
                string[] Defines = this.GccAsmDefine.Split(',');

                foreach (string define in Defines)
                {
                    if (define != "" && define != " ")
                    {
                        paras =
                            paras + " -" + Configuration.SearchOptions("GCCASMDefine").paraname + define.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmDefine完成");

            if (this.GccAsmUndefine != null)
            {
                string[] UnDefines = this.GccAsmUndefine.Split(',');

                foreach (string undef in UnDefines)
                {
                    if (undef != "" && undef != " ")
                    {
                        paras =
                            paras + " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + undef.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmUndefine完成");

            if (this.UserSInclude != null)
            {
                string[] localIncludes = this.UserSInclude.Split(',');
                foreach (string include in localIncludes)
                {
                    if (include != " " && include != "")
                    {
                        string include_fix = include;
                        while (include_fix[include_fix.Length - 1] == '\\')
                        {
                            include_fix = include_fix.Substring(0, include_fix.Length - 1);
                        }

                        if (!include_fix.Contains(":"))
                        {
                            include_fix = Path.GetDirectoryName(Configuration.project_path) + @"\" + include_fix.Trim();
                        }
                        paras = paras + " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                        + (include_fix.Trim()) + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserSInclude完成");

            paras += string.Format(" -march={0} -mabi={1} "
                , Configuration.processor, Util.GetRV32mabi(Configuration.processor));
            paras += (" -MM -MG -P -w -c -Wa,--gdwarf2  ");
            paras += (" \"" + Path.ChangeExtension(item.GetMetadata("FullPath"), ".S") + "\" ");

            return paras;
        }

        // 捕获输出的回调函数
        public void OutputProc(Object stateInfo)
        {
            // Callbacks from several processes can run at the same time, and each one writes
            // Configuration.dependence, so the whole parse holds the lock on the task instance.
            lock (this)
            {
                try
                {
                    CProcess pi = (CProcess)stateInfo;

                    if (pi != null)
                    {
                        // Reads the child's standard output as UTF-8, one line at a time, until
                        // the stream ends.
                        StreamReader sr = new StreamReader(((Process)pi.iProcess).StandardOutput.BaseStream, System.Text.Encoding.UTF8);

                        string line = sr.ReadLine();

                        string key = "";
                        while (line != null)
                        {
                            // Each raw line is queued before it is cut up, so OutputQ keeps the
                            // compiler's text unchanged.
                            pi.OutputQ.Enqueue(line);

                            // 遇到.o的时候把依赖切分开
                            if (line.Contains(@".o"))
                            {
                                key = line.Substring(0, line.IndexOf(':'));
                                line = line.Substring(line.IndexOf(':') + 1).Trim();
                            }

                            // Lines read before any rule line have an empty key and are queued but
                            // not stored.
                            if (key != "")
                            {
                                if (!Configuration.dependence.ContainsKey(key))
                                {
                                    Configuration.dependence.Add(key, new List<string>());
                                }

                                // "\ " is how make escapes a space inside a path; for example
                                // "C:\my\ dir\a.h \" becomes "C:\my dir\a.h" after the trailing
                                // continuation backslash is removed below.
                                string dependence = line.Replace(@"\ ", " ");

                                // 去除末尾的分割符
                                if (dependence[dependence.Length - 1] == '\\')
                                {
                                    dependence = dependence.Substring(0, dependence.Length - 1).Trim();
                                }

                                // The same dependency line is stored only once for each key.
                                if (dependence != "" && !Configuration.dependence[key].Contains(dependence))
                                {
                                    Configuration.dependence[key].Add(dependence);
                                }
                            }

                            line = sr.ReadLine();
                        }

                        sr.Close();
                    }
                    else
                    {
                        // Reached when stateInfo is null; a fixed code is passed to
                        // Utils.LogError.
                        Compiler.Utils.LogError(unchecked((int)0xC0000001));
                    }
                    // 输出处理完成后将OutputFinished设为真，为了显示目的
                    pi.OutputFinished = true;
                }
                catch (Exception e)
                {
                    Compiler.Utils.LogException(e);
                }
            }
        }

        // 发出输出的回调函数
        public void Print(CProcess cp)
        {
            // Takes the same lock as OutputProc, writes the process's combined output text at high
            // importance, then empties ErrorQ.
            lock (this)
            {
                try
                {
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    while (cp.ErrorQ.Count > 0)
                    {
                        string line = cp.ErrorQ.Dequeue();
                        // Only lines that match gccerr are reported individually; other lines
                        // appear only in the combined text written above.
                        Match m = gccerr.Match(line);
                        if (m.Success)
                        {
                            string file = m.Result("${file}");
                            // An absent line or column group gives 0; otherwise the digits are
                            // trimmed, since the pattern allows spaces around them, and then
                            // parsed.
                            int line_num = (m.Result("${line}") == "" ? 0 : int.Parse(m.Result("${line}").Trim()));
                            int col = (m.Result("${col}") == "" ? 0 : int.Parse(m.Result("${col}").Trim()));
                            string err = m.Result("${err}");
                            string war = m.Result("${war}");
                            string msg = m.Result("${msg}");
                            ErrorInfo ei = new ErrorInfo(err + war, file, line_num, col, msg, string.Empty);

                            // The type checked here is the error and warning markers joined
                            // together, compared case-insensitively; a line with neither marker is
                            // not logged.
                            if (ei.Type.ToLower().Contains("error"))
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    // Errors and warnings share the cap of 50 with the other
                                    // counters of Configuration, and the same line and column are
                                    // passed as start and end.
                                    Log.LogError(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, msg);
                                }
                            }
                            else if (ei.Type.ToLower().Contains("warning"))
                            {
                                if (Configuration.WarningCount < 50)
                                {
                                    Configuration.WarningCount++;
                                    Log.LogWarning(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, msg);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Compiler.Utils.LogException(e);
                }
            }
        }
       
    }
}
