/*
 * Runs a dependency scan before compilation as an MSBuild task. Execute first checks
 * preconditions: a startup file for HR32Bit projects, and the compiler executable. It then queues
 * one compiler run per C and assembler source with make-style dependency switches. The argument
 * string comes from one of four builders, picked by IsRV32 and by source kind, and the toolchain
 * type picks gcc or llvm. OutputProc parses each run's standard output into
 * Configuration.dependence, keyed by object name, and Print turns standard-error lines into
 * MSBuild errors and warnings. Once all runs finish, Execute compares write times to fill
 * Configuration.o_rebuild and reports through continueSwitch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;

namespace Compiler
{
    /// <summary>
    /// The task holds no scan state of its own; results go into the shared Configuration members,
    /// and the two callbacks lock on this instance because several compiler runs report
    /// concurrently.
    /// </summary>
    public class GccGenPre : Task
    {
        /// <summary>
        /// Each comma-separated entry has trailing backslashes stripped, and an entry without ':'
        /// is taken as relative to the directory of Configuration.project_path.
        /// </summary>
        [Required]
        public string UserCInclude { get; set; } // 项目使用头文件路径根据",隔开
        /// <summary>
        /// Treated like UserCInclude but only for assembler sources; when null, no user include
        /// switches are added for them.
        /// </summary>
        public string UserSInclude { get; set; } // 项目使用头文件路径根据",隔开

        /// <summary>
        /// Entries are split on ',', and only entries exactly equal to "" or " " are skipped; each
        /// other entry is trimmed and emitted behind "-" plus the switch name that SearchOptions
        /// returns.
        /// </summary>
        public string GccCDefine { get; set; }       // 用户定义的宏
        public string GccCUndefine { get; set; }       // 用户取消的宏
        public string GccAsmDefine { get; set; }       // 用户定义的宏
        public string GccAsmUndefine { get; set; }       // 用户取消的宏

        /// <summary>
        /// Prepended verbatim to every C argument string; if it contains "-nostdinc" anywhere, both
        /// groups of system include directories are left out.
        /// </summary>
        public string CExtraOption { get; set; } // c额外编译参数
        public string SExtraOption { get; set; } // asm额外编译参数
        /// <summary>
        /// Set to 1 on entry to Execute; each return of false leaves it 0.
        /// </summary>
        [Output]
        public int continueSwitch { get; set; }//  0 stop build ,1 continue build 

        //工程污染引起的错误全部进行过滤输出，防止识别错误
        private Regex FileRegex = new Regex(@"[C-Zc-z]:[\\\w\.\s\-/]+\.[cChHsS]|/[\w\.\-/]+\.[cChHsS]\b", RegexOptions.Compiled);
        private Regex gccerr = new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\./]+\.([HhCcSs]|exe)):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)");

        /// <summary>
        /// Order matters: preconditions, then argument building and launching of all scans, then
        /// one wait for all of them, then the timestamp comparison that needs the complete
        /// dependence map.
        /// </summary>
        public override bool Execute()
        {
            try
            {
                // Starts as "continue"; each failure path below clears it before returning false.
                continueSwitch = 1;
                // CPP projects skip the scan entirely and report success with continueSwitch still
                // 1.
                if (Configuration.ProjectType == "CPP")
                {
                    return true;
                }
                List<AsyncProcess> tasks = new List<AsyncProcess>();
                // HR32Bit projects must include an assembler source whose file name contains
                // "_startup.S" in any letter case.
                if (Configuration.ProjectType== "HR32Bit")
                {
                    string StartupFilename = "_startup.S";
                    bool found_1 = false;
                    LogFile.LogMessage("检查启动文件");
                    foreach (ITaskItem s in Configuration.S_items)
                    {
                        // A case-insensitive substring test, so a file such as "board_startup.s"
                        // also satisfies the check.
                        if (Path.GetFileName(s.GetMetadata("FullPath")).ToLower().Contains(StartupFilename.ToLower()))
                        {
                            found_1 = true;
                            break;
                        }
                    }
                    if (Configuration.S_items.Count() == 0 || !found_1)
                    {
                        // ErrorCount is shared through Configuration; once it reaches 50, further
                        // errors are not logged, but the build still stops here.
                        if (Configuration.ErrorCount < 50)
                        {
                            Log.LogError(String.Empty, String.Empty, String.Empty, Configuration.targetFile, 1, 1, 0, 0, StartupFilename + " " +
                              Message.DONOTEXIST);
                            Configuration.ErrorCount++;
                        }
                        continueSwitch = 0;
                        // Util.EndCompiling is called on every path that returns false.
                        Util.EndCompiling();
                        return false;
                    }
                }
                LogFile.LogMessage("检查工具链");
                // Only Configuration.CC is tested here; a missing file aborts before any compiler
                // run is created.
                if (!File.Exists(Configuration.CC))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Log.LogError(String.Empty, String.Empty, String.Empty, Configuration.targetFile, 1, 1, 0, 0, Configuration.CC + " " + Message.DONOTEXIST);
                        Configuration.ErrorCount++;
                    }
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }

                //将依赖文件清空防止上次编译出错造成污染
                Configuration.dependence.Clear();
                LogFile.LogMessage("读取C编译参数");
                // Each argument string is built right here in the loop, so every C string is
                // produced while this "C Compiler" option set is the one last read, and before the
                // assembler set below is read.
                Configuration.ReadOption("C Compiler");
                foreach (ITaskItem s in Configuration.c_items)
                {
                    LogFile.LogMessage(string.Format("分析C依赖，文件：{0}", s.GetMetadata("FullPath")));
                    ProcessInfo pi;
                    // The toolchain type picks the executable and its bin directory; IsRV32 picks
                    // the argument builder. OutputProc and Print are passed as callbacks for this
                    // run's output.
                    if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                    {
                        if (Configuration.IsRV32())
                        {
                            pi = new ProcessInfo(Configuration.CC, GetRV32CParameters(s), Configuration.gcc_bin, new MessageProc(OutputProc), null, new MessagePrint(Print));
                        }
                        else
                        {
                            pi = new ProcessInfo(Configuration.CC, GetCParameters(s), Configuration.gcc_bin, new MessageProc(OutputProc), null, new MessagePrint(Print));
                        }
                    }
                    else
                    {
                        if (Configuration.IsRV32())
                        {
                            pi = new ProcessInfo(Configuration.llvm_CC, GetRV32CParameters(s), Configuration.llvm_bin, new MessageProc(OutputProc), null, new MessagePrint(Print));
                        }
                        else
                        {
                            pi = new ProcessInfo(Configuration.llvm_CC, GetCParameters(s), Configuration.llvm_bin, new MessageProc(OutputProc), null, new MessagePrint(Print));
                        }
                    }

                    // Runs are only collected here and awaited together below; each one is given
                    // this task's Log for reporting.
                    AsyncProcess asyp = new AsyncProcess(pi);
                    asyp.Log = Log;
                    tasks.Add(asyp);
                }
                LogFile.LogMessage("读取汇编参数");
                // Reading the assembler option set comes after every C argument string has been
                // built, so the C strings are not affected by it.
                Configuration.ReadOption("Assembler");
                // Same four-way choice as for C sources, using the assembler argument builders.
                foreach (ITaskItem s in Configuration.S_items)
                {
                    LogFile.LogMessage(string.Format("分析S依赖，文件：{0}", s.GetMetadata("FullPath")));
                    ProcessInfo pi;
                    if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                    {
                        if (Configuration.IsRV32())
                        {
                            pi = new ProcessInfo(Configuration.CC, GetRV32SParameters(s), Configuration.gcc_bin, new MessageProc(OutputProc), null, new MessagePrint(Print));
                        }
                        else
                        {
                            pi = new ProcessInfo(Configuration.CC, GetSParameters(s), Configuration.gcc_bin, new MessageProc(OutputProc), null, new MessagePrint(Print));
                        }
                    }
                    else
                    {
                        if (Configuration.IsRV32())
                        {
                            pi = new ProcessInfo(Configuration.llvm_CC, GetRV32SParameters(s), Configuration.llvm_bin, new MessageProc(OutputProc), null, new MessagePrint(Print));
                        }
                        else
                        {
                            pi = new ProcessInfo(Configuration.llvm_CC, GetSParameters(s), Configuration.llvm_bin, new MessageProc(OutputProc), null, new MessagePrint(Print));
                        }
                    }
                    AsyncProcess asyp = new AsyncProcess(pi);
                    asyp.Log = Log;
                    tasks.Add(asyp);
                }

                // After this wait, Configuration.dependence holds every rule that OutputProc
                // parsed.
                Utils.WaitAsyncPoolComplete(tasks, this);

                // Any error logged so far, including compiler diagnostics reported by Print, stops
                // the build before any rebuild decision is made.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }

                LogFile.LogMessage("依赖结果检查");
                // o_rebuild is recomputed from scratch on each run; it ends up listing object
                // names, the same keys used in dependence.
                Configuration.o_rebuild.Clear();
                foreach (string key in Configuration.dependence.Keys)
                {
                    // The key is the object name taken from the rule (for example "main.o"), so
                    // the object is looked up directly under OutputPath, e.g. OutputPath\main.o.
                    string value = Configuration.OutputPath + "\\" + key;
                    FileInfo fi = new FileInfo(value);
                    // An object that has not been built yet is always rebuilt, and its
                    // dependencies are not checked.
                    if (!File.Exists(value))
                    {
                        Configuration.o_rebuild.Add(key);
                        continue;
                    }
                    foreach (string depend in Configuration.dependence[key])
                    {
                        // One stored entry can carry several paths from a single output line;
                        // GetIsolateFile splits them apart.
                        foreach (string s in GetIsolateFile(depend))
                        {
                            FileInfo file = new FileInfo(s);
                            // A missing dependency is logged but does not set continueSwitch.
                            // FileInfo reports the earliest file time for a missing file, so that
                            // file alone does not mark the object for rebuild.
                            if (!file.Exists)
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    Log.LogError(String.Empty, String.Empty, String.Empty, Configuration.targetFile, 1, 1, 0, 0, s + " " +
                                      Message.DONOTEXIST);
                                    Configuration.ErrorCount++;
                                }
                            }
                            // For example, if main.o was written before a.h was last saved, main.o
                            // is added for rebuild.
                            if (fi.LastWriteTime < file.LastWriteTime)
                            {
                                Configuration.o_rebuild.Add(key);
                                // Stops scanning this entry's paths once one newer file has been
                                // found.
                                break;
                            }
                        }
                    }
                }
                LogFile.LogMessage("依赖分析完成");
                if (continueSwitch == 0)
                {
                    Util.EndCompiling();
                    return false;
                }

                // Success: o_rebuild lists the stale objects and continueSwitch stays 1.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception during the scan is reported through ExceptionShoot and ends the
                // build like the other failure paths.
                Configuration.ExceptionShoot(ex);
                continueSwitch = 0;
                Util.EndCompiling();
                return false;
            }

        }
        //获得依赖文件行里面的所有依赖文件
        private string[] GetIsolateFile(string line)
        {
            // An entry in which no path matches yields an empty array, so it can never mark its
            // object for rebuild.
            string[] result = new string[0];
            string regexstring = line;
            // Each pass matches the first absolute drive path in what is left, then removes as
            // many characters as the match has from the start of the string. For "C:\a.c D:\b.h"
            // the first match is "C:\a.c", leaving " D:\b.h" for the next pass. An absolute Unix path
            // (from '/', without spaces) matches too; relative paths never match.
            Match m = FileRegex.Match(regexstring);
            while (m.Success && m.Value.Trim() != "")
            {
                // A match begins at the drive letter or '/' and ends at the extension letter, so
                // no surrounding spaces are kept.
                result = result.Concat(new string[] { m.Value }).ToArray();

                regexstring = regexstring.Remove(0, m.Value.Length);
                m = FileRegex.Match(regexstring);
            }

            return result;
        }
        /// <summary>
        /// Builds the non-RV32 C scan arguments in a fixed order: extra options, defines,
        /// undefines, user includes, system includes twice, then "-M" and the quoted source path.
        /// </summary>
        private string GetCParameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            string cparameters = "";
            //用户定义的额外参数
            if (CExtraOption != null) cparameters += CExtraOption + " ";
            LogFile.LogMessage("ExtraOption完成");


            //宏定义
            if (GccCDefine != null)
            {
                string[] define = GccCDefine.Split(',');
                foreach (var dd in define)
                {
                    // For GccCDefine "A=1, B", both entries pass and each is trimmed, giving "
                    // -<switch>A=1  -<switch>B ".
                    if (dd != "" && dd != " ")
                    {
                        cparameters += " -" + Configuration.SearchOptions("GCCCDefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("Define完成");
            //取消宏定义
            if (GccCUndefine != null)
            {
                string[] define = GccCUndefine.Split(',');
                foreach (var dd in define)
                {
                    if (dd != "" && dd != " ")
                    {
                        cparameters += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("Undefine完成");
            //用户头文件
            if (UserCInclude != null)
            {
                foreach (string dd in UserCInclude.Split(','))
                {
                    if (dd != " " && dd != "")
                    {
                        // Trailing backslashes are removed before the path is wrapped in quotes;
                        // under the usual Windows argument parsing, a backslash just before the
                        // closing quote would escape that quote.
                        string id = dd;
                        while (id[id.Length - 1] == '\\') id = id.Substring(0, id.Length - 1);
                        // Absence of ':' is the test for a relative path: "inc\" with project_path
                        // "D:\p\x.proj" becomes "D:\p\inc".
                        if (!id.Contains(':')) id = Path.GetDirectoryName(Configuration.project_path) + "\\" + id.Trim();
                        cparameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + id.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserCInclude完成");
            //系统头文件
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (string s in Configuration.llvm_sys_include)
                {
                    // This group adds no trailing space, but each item starts with " -", so
                    // consecutive switches stay separated.
                    cparameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + s.Trim() + "\"";
                }
            }
            LogFile.LogMessage("System Include to User Include完成");
            //编译器建议不要添加， 会替换掉原有系统库,已经在GCC_CDEFAULTSY_INCLUDE定义
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (var s in Configuration.llvm_sys_include)
                {
                    // Each system directory is given a second time, here as -isystem with the
                    // quoted path directly after the switch.
                    cparameters += $" -isystem\"{s}\" ";
                }
            }
            LogFile.LogMessage("System Include完成");


            // With -M, gcc writes a make rule listing the object and all headers to standard
            // output instead of compiling; OutputProc parses that output.
            cparameters += "-M \"" + item.GetMetadata("FullPath") + "\" ";
            return cparameters;
        }
        /// <summary>
        /// Same as GetCParameters up to the system includes, then adds the architecture switches
        /// and a fixed set of switches, and passes the source path without -M.
        /// </summary>
        private string GetRV32CParameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            string cparameters = "";
            //用户定义的额外参数
            if (CExtraOption != null) cparameters += CExtraOption + " ";
            LogFile.LogMessage("ExtraOption完成");


            //宏定义
            if (GccCDefine != null)
            {
                string[] define = GccCDefine.Split(',');
                foreach (var dd in define)
                {
                    if (dd != "" && dd != " ")
                    {
                        cparameters += " -" + Configuration.SearchOptions("GCCCDefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("Define完成");
            //取消宏定义
            if (GccCUndefine != null)
            {
                string[] define = GccCUndefine.Split(',');
                foreach (var dd in define)
                {
                    if (dd != "" && dd != " ")
                    {
                        cparameters += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("Undefine完成");
            //用户头文件
            if (UserCInclude != null)
            {
                foreach (string dd in UserCInclude.Split(','))
                {
                    if (dd != " " && dd != "")
                    {
                        string id = dd;
                        while (id[id.Length - 1] == '\\') id = id.Substring(0, id.Length - 1);
                        if (!id.Contains(':')) id = Path.GetDirectoryName(Configuration.project_path) + "\\" + id.Trim();
                        cparameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + id.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserCInclude完成");
            //系统头文件
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (string s in Configuration.llvm_sys_include)
                {
                    cparameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + s.Trim() + "\"";
                }
            }
            LogFile.LogMessage("System Include to User Include完成");
            //编译器建议不要添加， 会替换掉原有系统库,已经在GCC_CDEFAULTSY_INCLUDE定义
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (var s in Configuration.llvm_sys_include)
                {
                    cparameters += $" -isystem\"{s}\" ";
                }
            }
            LogFile.LogMessage("System Include完成");
            // Configuration.processor goes straight into -march and is mapped to the -mabi value
            // by Util.GetRV32mabi.
            cparameters += $" -march={Configuration.processor} -mabi={Util.GetRV32mabi(Configuration.processor)} ";
            // -MM leaves system headers out of the rule, and -MG lists missing headers instead of
            // failing; -w silences warnings, so Print mostly sees errors.
            cparameters += " -MM -MG -P -w -O0 -g3 -Wall -c -mcmodel=medany -std=gnu99 -static -ffast-math -fno-common -fno-builtin-printf  ";

            cparameters += " \"" + item.GetMetadata("FullPath") + "\" ";
            return cparameters;
        }
        /// <summary>
        /// Assembler scan arguments: extra options, assembler defines and undefines, and user
        /// includes, with no system include directories. The source path follows "-M" with its
        /// extension changed to ".S": "C:\p\boot.s" becomes "C:\p\boot.S", which gcc preprocesses
        /// as assembler.
        /// </summary>
        private string GetSParameters(ITaskItem item)
        {
            // 生成编译参数
            string sparameters = ""; 
            LogFile.LogMessage("生成编译参数");
            //用户定义的额外参数
            if (SExtraOption != null) sparameters += SExtraOption + " ";
            LogFile.LogMessage("SExtraOption完成");
            //宏定义
            if (GccAsmDefine != null)
            {
                string[] define = GccAsmDefine.Split(',');
                foreach (var dd in define)
                {
                    if (dd != "" && dd != " ")
                    {
                        sparameters += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmDefine完成");
            //取消宏定义
            if (GccAsmUndefine != null)
            {
                string[] define = GccAsmUndefine.Split(',');
                foreach (var dd in define)
                {
                    if (dd != "" && dd != " ")
                    {
                        sparameters += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmUndefine完成");
            //用户头文件
            if (UserSInclude != null)
            {
                foreach (string dd in UserSInclude.Split(','))
                {
                    if (dd != " " && dd != "")
                    {
                        string id = dd;
                        while (id[id.Length - 1] == '\\') id = id.Substring(0, id.Length - 1);
                        if (!id.Contains(':')) id = Path.GetDirectoryName(Configuration.project_path) + "\\" + id.Trim();
                        // Assembler include directories use the switch name found under
                        // "GCCCInclude", the same one used for C.
                        sparameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + id.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserSInclude完成"); 
            /*
              生成输出文件
            */
            sparameters += $" -M \"{Path.ChangeExtension(item.GetMetadata("FullPath"),".S")}\" "; 

            return sparameters;
        }
        /// <summary>
        /// RV32 variant of GetSParameters: the same define and include handling, then architecture
        /// switches, -MM -MG, -Wa,--gdwarf2 passed to the assembler, and the quoted ".S" path.
        /// </summary>
        private string GetRV32SParameters(ITaskItem item)
        {
            // 生成编译参数
            string sparameters = "";
            LogFile.LogMessage("生成编译参数");
            //用户定义的额外参数
            if (SExtraOption != null) sparameters += SExtraOption + " ";
            LogFile.LogMessage("SExtraOption完成");
            //宏定义
            if (GccAsmDefine != null)
            {
                string[] define = GccAsmDefine.Split(',');
                foreach (var dd in define)
                {
                    if (dd != "" && dd != " ")
                    {
                        sparameters += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmDefine完成");
            //取消宏定义
            if (GccAsmUndefine != null)
            {
                string[] define = GccAsmUndefine.Split(',');
                foreach (var dd in define)
                {
                    if (dd != "" && dd != " ")
                    {
                        sparameters += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmUndefine完成");
            //用户头文件
            if (UserSInclude != null)
            {
                foreach (string dd in UserSInclude.Split(','))
                {
                    if (dd != " " && dd != "")
                    {
                        string id = dd;
                        while (id[id.Length - 1] == '\\') id = id.Substring(0, id.Length - 1);
                        if (!id.Contains(':')) id = Path.GetDirectoryName(Configuration.project_path) + "\\" + id.Trim();
                        sparameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + id.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserSInclude完成");
            /*
              生成输出文件
            */
            sparameters += $" -march={Configuration.processor} -mabi={Util.GetRV32mabi(Configuration.processor)} ";
            sparameters += " -MM -MG -P -w -c -Wa,--gdwarf2  ";
            // Path.ChangeExtension replaces only the last extension, so "a.b.s" becomes "a.b.S".
            sparameters += " \"" + Path.ChangeExtension(item.GetMetadata("FullPath"), ".S") + "\" ";
            return sparameters;
        }
        //获取进程的标准
        public void OutputProc(object stateInfo)
        {
            // Callback for a finished compiler run: it reads the make rule from standard output
            // and merges it into Configuration.dependence.
            try
            {
                // Several runs finish concurrently and all write to the shared dependence
                // dictionary, so the work is serialized on this task, together with Print.
                lock (this)
                {
                    CProcess cp = (CProcess)stateInfo; //当前进程
                    if (cp != null)
                    {
                        // Standard output is decoded as UTF-8 and read line by line until it ends.
                        StreamReader sr = new StreamReader(cp.iProcess.StandardOutput.BaseStream, Encoding.UTF8);
                        string line = sr.ReadLine();
                        string key = "";
                        while (line != null)//获取输出依赖
                        {
                            // Every line is kept in OutputQ, including the dependency lines parsed
                            // below.
                            cp.OutputQ.Enqueue(line);

                            // A line containing ".o" is taken as the start of a rule: the text
                            // before the first ':' becomes the key, and the rest of the line is
                            // kept as its first dependency text.
                            if (line.Contains(".o"))
                            {
                                key = line.Substring(0, line.IndexOf(':'));
                                line = line.Substring(line.IndexOf(':') + 1).Trim();
                            }


                            // Lines seen before any rule start are ignored; continuation lines
                            // keep adding to the last key.
                            if (key != "")
                            {
                                if (!Configuration.dependence.ContainsKey(key)) Configuration.dependence.Add(key, new List<string>());
                                // For "main.o: C:\src\main.c C:\inc\a.h \", the stored entry is
                                // "C:\src\main.c C:\inc\a.h". Escaped spaces become plain spaces,
                                // which FileRegex accepts inside a path.
                                string sss = line.Replace("\\ ", " ");
                                if (sss[sss.Length - 1] == '\\') sss = sss.Substring(0, sss.Length - 1).Trim();
                                // An identical entry already stored for the same key is not added
                                // again.
                                if (sss != "" && !Configuration.dependence[key].Contains(sss)) Configuration.dependence[key].Add(sss);
                            }
                            line = sr.ReadLine();
                        }
                        sr.Close();
                    }
                    else
                    {
                        // With no process object, only a fixed code is reported.
                        Utils.LogError(-1073741823);
                    }
                    // Marks this run's standard output as fully consumed.
                    cp.OutputFinished = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so a failed read does not end the build
                // here.
                Utils.LogException(ex);
            }
        }
        /// <summary>
        /// Reports a run's diagnostics under the same lock as OutputProc: it logs the combined
        /// output text, then classifies each queued standard-error line.
        /// </summary>
        public void Print(CProcess cp)
        {
            try
            {
                lock (this)
                {
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    // Drains ErrorQ completely, so each line is handled once.
                    while (cp.ErrorQ.Count > 0)
                    {
                        string line = cp.ErrorQ.Dequeue();
                        // Lines that do not match the pattern are dropped from this loop.
                        Match match = gccerr.Match(line);
                        if (match.Success)
                        {
                            string file = match.Result("${file}");
                            // A missing line or column capture becomes 0.
                            int lineNumber = match.Result("${line}") == "" ? 0 : int.Parse(match.Result("${line}").Trim());
                            int columnNumber = match.Result("${col}") == "" ? 0 : int.Parse(match.Result("${col}").Trim());
                            string error = match.Result("${err}");
                            string warning = match.Result("${war}");
                            string msg = match.Result("${msg}");
                            // The err and war captures are joined into one type text; the branches
                            // below test it for "error" first, then "warning".
                            ErrorInfo err = new ErrorInfo(error + warning,
                              file, lineNumber, columnNumber, msg, string.Empty);
                            // A matched line tagged neither error nor warning, such as "In file
                            // included from ...", is dropped.
                            if (err.Type.ToLower().Contains("error"))
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    Log.LogError(String.Empty, String.Empty, String.Empty, err.FileName, err.Line, err.Column, err.Line, err.Column,
                                      msg);
                                    Configuration.ErrorCount++;
                                }
                            }
                            else if (err.Type.ToLower().Contains("warning"))
                            {
                                // Warnings have their own cap of 50, kept in
                                // Configuration.WarningCount.
                                if (Configuration.WarningCount < 50)
                                {
                                    Log.LogWarning(String.Empty, String.Empty, String.Empty, err.FileName, err.Line, err.Column, err.Line, err.Column,
                                      msg);
                                    Configuration.WarningCount++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, as in OutputProc.
                Utils.LogException(ex);
            }
        }
    };
}
