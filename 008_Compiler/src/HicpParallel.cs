/*
 * Runs the HICP analysis step of a build as an MSBuild task. If preprocessIsolated is not forced
 * and preprocess.dll is present, it only records which sources need preprocessing and returns.
 * Otherwise it starts an hicp process for each out-of-date source and pairs it with a
 * MessageController that shares the hicp_terminate event. A watcher thread waits on that event and
 * sets continueSwitch to 0. The polling loop in Execute reads that flag to kill the remaining
 * processes, then spins until every controller has drained both streams. continueSwitch is exposed
 * as an output, so later build steps can see whether this one succeeded.
 */
namespace Compiler
{
    using System;
    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;
    using System.Diagnostics;
    using System.Threading;

    public class HicpParallel : Microsoft.Build.Utilities.Task
    {
        #region Fields（静态变量)

        /// <summary>
        /// Static, so every instance of this task shares one list. It is rebuilt at the start of
        /// each Execute, and every access in this class locks on it.
        /// </summary>
        public static List<Process> hicp_processes;
        /// <summary>
        /// Handed to each MessageController. Once it is signalled, it wakes HicpTerminate, which
        /// marks the whole step as failed.
        /// </summary>
        private AutoResetEvent hicp_terminate;
        private List<MessageController> hicpMessages;
        private Thread hicp_thread;

        #endregion

        #region Properties（属性）

        [Required]
        public string hiccInclude { get; set; }
        public string hiccError { get; set; }
        public string macro { get; set; }
        public string preprocessIsolated { get; set; }
        /// <summary>
        /// Output flag: 1 lets later steps continue, 0 means this step failed or was terminated.
        /// Both Execute and the watcher thread write it.
        /// </summary>
        [Output]
        public int continueSwitch { get; set; }

        #endregion

        #region Methods
        public override bool Execute()
        {
            try
            {
                //是否自带预处理器
                Configuration.preprocessIsolated = true;
                TaskLoggingHelper logger = new TaskLoggingHelper(this);
                hicp_processes = new List<Process>();
                hicpMessages = new List<MessageController>();
                hicp_terminate = new AutoResetEvent(false);
                // Starts at 1. It drops to 0 on empty input, when the watcher sees the terminate
                // event, or when an exception is caught.
                continueSwitch = 1;
                try
                {
                    //如果任务设置为无产品，则返回错误
                    if (Configuration.c_items.Count() == 0)
                    {
                        // Error logging is capped: once ErrorCount reaches 50, no more errors are
                        // logged, but the failure still ends compilation below.
                        if (Configuration.ErrorCount < 50)
                        {
                            Configuration.ErrorCount += 1;
                            logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0,
                                            Message.ATLEASTONEC);
                        }
                        LogFile.LogError("编译失败：HICP 无输入");
                        continueSwitch = 0;
                        Util.EndCompiling();
                        return false;
                    }
                    Configuration.ReadOption("hicc");
                    //判断预处理器是否强制调用
                    if (preprocessIsolated != "True")
                    {
                        //是否有外部预处理器
                        string preprocessPath = Configuration.c_bin_path + "\\preprocess.dll";
                        // The integrated path runs only when preprocessIsolated is not the exact
                        // string "True" and preprocess.dll exists in c_bin_path. A missing DLL
                        // only logs a notice, and the code falls through to launching hicp
                        // processes.
                        if (!File.Exists(preprocessPath))
                        {
                            logger.LogMessage(MessageImportance.High, "\r\n" + preprocessPath + Message.DONOTEXIST + ", " + Message.IGNOREPREPROCESSPARAMETER);
                            LogFile.LogMessage(Message.IGNOREPREPROCESSPARAMETER);
                        }
                        else
                        {
                            //集成预处理器
                            LogFile.LogMessage("集成预处理");
                            continueSwitch = 1;
                            // Overrides the true set at the start of Execute and stores the
                            // preprocessor command line in Configuration.
                            Configuration.preprocessIsolated = false;
                            Configuration.preParameters = GetPreprocessParameter();
                            List<ITaskItem> passFile = new List<ITaskItem>();
                            foreach (ITaskItem item in Configuration.c_items)
                            {
                                string SYMTPath = Configuration.OutputPath + @"\" + Path.GetFileName(Path.ChangeExtension(item.GetMetadata("FullPath"), ".symt"));
                                FileInfo SYMTInfo = new FileInfo(SYMTPath);
                                // A source is queued when its .symt in OutputPath is missing or
                                // was written before the item's ModifiedTime metadata. For
                                // example, main.c modified at 10:05 with main.symt written at
                                // 10:00 is queued. If ModifiedTime does not parse as a DateTime,
                                // the inner catch fails the task.
                                if (!File.Exists(SYMTPath) ||
                                    (File.Exists(SYMTPath) &&
                                    SYMTInfo.LastWriteTime < DateTime.Parse(item.GetMetadata("ModifiedTime"))))
                                {
                                    passFile.Add(item);
                                }
                            }
                            Configuration.hicp_items = passFile.ToArray();
                            LogFile.LogMessage("hicp分析完成");
                            // Returns without starting a watcher thread or any process, so
                            // continueSwitch stays 1.
                            return true;
                        }
                    }
                    //启动监控线程
                    ThreadStart ts = new ThreadStart(HicpTerminate);
                    // The watcher stays blocked on hicp_terminate for the rest of the step. It is
                    // aborted at the end of the try block or in the catch.
                    hicp_thread = new Thread(ts);
                    hicp_thread.Start();
                    LogFile.LogMessage("hicp监控线程启动");
                    List<ITaskItem> hicp_items = new List<ITaskItem>();
                    foreach (ITaskItem item in Configuration.c_items)
                    {
                        // The .hex path depends only on the project, so every source is compared
                        // against the same output timestamp.
                        string filePath = Configuration.OutputPath + @"\" + Configuration.ProjectName + ".hex";
                        FileInfo hexInfo = new FileInfo(filePath);
                        string errPath = Configuration.OutputPath + @"\" + Path.GetFileName(Path.ChangeExtension(item.GetMetadata("FullPath"), ".symt"));
                        Process proc;
                        MessageController processMessage;
                        // Because && binds tighter than ||, a source is launched when the project
                        // .hex is missing, its own .symt is missing, or the .hex is older than the
                        // source's ModifiedTime. Sources that pass all three checks are skipped
                        // and left out of hicp_items.
                        if ((!File.Exists(filePath)) ||
                            (!File.Exists(errPath)) ||
                            (File.Exists(filePath)) &&
                            hexInfo.LastWriteTime < DateTime.Parse(item.GetMetadata("ModifiedTime")))
                        {
                            hicp_items.Add(item);
                            //启动hicp.exe
                            proc = new Process();
                            proc.StartInfo.FileName = Configuration.c_bin_path + "\\" + Configuration.hicpExeName;
                            // A missing executable is only logged. The process is still configured
                            // and added to hicp_processes.
                            if (!File.Exists(proc.StartInfo.FileName) && Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount += 1;
                                logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, proc.StartInfo.FileName + Message.DONOTEXIST);
                            }
                            proc.StartInfo.CreateNoWindow = true;
                            // Redirecting standard error and output requires UseShellExecute to be
                            // false.
                            proc.StartInfo.UseShellExecute = false;
                            proc.StartInfo.RedirectStandardError = true;
                            proc.StartInfo.RedirectStandardOutput = true;
                            proc.EnableRaisingEvents = true;
                            // The process is registered before the wait loop runs, so that loop
                            // covers it.
                            lock (hicp_processes) 
                            {
                                hicp_processes.Add(proc);
                            }
                            // Building the arguments also creates an empty .I file for this source
                            // in OutputPath.
                            proc.StartInfo.Arguments = GetHicpParameter(item);
                            proc.StartInfo.WorkingDirectory = Configuration.c_bin_path;
                            if (!File.Exists(proc.StartInfo.FileName) && Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount += 1;
                                logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, proc.StartInfo.FileName + Message.DONOTEXIST);
                            }
                            logger.LogMessage(MessageImportance.High, "---hicp---" + proc.StartInfo.Arguments + "------");
                            LogFile.LogMessage(string.Format("启动---hicp---{0}", proc.StartInfo.Arguments));
                            //启动message处理线程
                            processMessage = new MessageController(proc, MessageController.MESSAGETYPE.HICP, logger, hicp_terminate);
                            lock (hicpMessages) 
                            {
                                hicpMessages.Add(processMessage);
                            }
                            processMessage.Run(false);
                        }
                    }
                    // Only the sources actually launched are recorded, and they replace any
                    // earlier value.
                    Configuration.hicp_items = hicp_items.ToArray();
                    //等待所有进程结束；
                    bool hicp_exit = false;
                    int tempcontinueSwitch;

                    // Busy-polls with no sleep. Each pass starts by assuming everything has exited
                    // and reads continueSwitch once into a local, so a change by the watcher
                    // thread mid-pass takes effect on the next pass.
                    while (!hicp_exit)
                    {
                        hicp_exit = true;
                        tempcontinueSwitch = continueSwitch;
                        switch (tempcontinueSwitch) { 
                            // On failure, every still-running process is killed. hicp_exit stays
                            // true here, so the loop ends after this single pass without
                            // rechecking whether the killed processes have exited.
                            case 0:
                                lock (hicp_processes)
                                {
                                    foreach (Process p in hicp_processes)
                                    {
                                        if (!p.HasExited)
                                        {
                                            p.Kill();
                                        }
                                    }
                                    break;
                                } 
                            default:
                                lock (hicp_processes)
                                {
                                    foreach (Process p in hicp_processes)
                                    {
                                        // Any process still running clears hicp_exit and forces
                                        // another pass. An empty list ends the loop at once.
                                        hicp_exit &= p.HasExited;
                                    }
                                    break;
                                }
                        }
                    }
                    //等待所有线程消息传递完毕
                    lock (hicpMessages)
                    {
                        // Spins, holding the hicpMessages lock throughout, until every controller
                        // reports both its error and output streams finished. With no controllers,
                        // it ends immediately.
                        bool messageFinished = false;
                        while (!messageFinished)
                        {
                            messageFinished = true;
                            foreach (MessageController message in hicpMessages)
                            {
                                messageFinished &= message.IsErrorFinished() & message.IsOutputFinished();
                            }
                        }
                    }
                    //停止监控线程
                    if (hicp_thread.IsAlive)
                    {
                        // Without a terminate signal the watcher is still blocked in WaitOne, so
                        // it has to be stopped explicitly.
                        hicp_thread.Abort();
                    }
                }
                catch (Exception e)
                {
                    Console.Write(e.Message);
                    // Any exception in the launch or wait phase marks the step failed, stops the
                    // watcher if it is running, and ends compilation.
                    continueSwitch = 0;
                    if (hicp_thread != null && hicp_thread.IsAlive)
                    {
                        hicp_thread.Abort();
                    }
                    LogFile.LogException(e);
                    Util.EndCompiling();
                    return false;
                }
                // Reached after a normal wait. A 0 here can only come from the watcher seeing the
                // terminate event, so the processes were killed and the step fails.
                if (continueSwitch == 0)
                {
                    LogFile.LogMessage("hicp失败");
                    Util.EndCompiling();
                    return false;
                }
                LogFile.LogMessage("hicp完成");
                return true;
            }
            catch (Exception e)
            {
                // Catches failures outside the inner try, including exceptions thrown by the inner
                // catch itself. It shows them in a message box before ending compilation.
                System.Windows.Forms.MessageBox.Show(e.Message + "\n" + e.StackTrace);
                Util.EndCompiling();
                return false;
            }
        }

        /// <summary>
        /// 获取预处理参数
        /// </summary>

        private string GetPreprocessParameter()
        {
            // Builds the integrated preprocessor command line: -prep, then the system include
            // path, then each include and macro option in the order given.
            string param = "-prep ";
            param += "-si\"" + Configuration.hicc_sysinclude + "\" ";
            //预包含路径
            if ((hiccInclude != null) && (Configuration.SearchOptions("HiccInclude") != null))
            {
                string[] hiccIncludeArray = hiccInclude.Split(',');
                foreach (string s in hiccIncludeArray)
                {
                    // Entries that are exactly empty or a single space are skipped. Other
                    // whitespace-only entries resolve to the project directory itself.
                    if (!s.Equals(" ") && !s.Equals(""))
                    {
                        string tempstr = s;
                        // An entry without a drive colon is taken as relative to the project
                        // file's directory. For example, "inc\" with project_path C:\p\a.proj
                        // becomes C:\p\inc once trailing backslashes are stripped.
                        if (!tempstr.Contains(":"))
                        {
                            tempstr = Path.GetDirectoryName(Configuration.project_path) + "\\" + tempstr.Trim();
                        }
                        // Here only relative entries are trimmed before stripping, so an absolute
                        // entry ending in a space keeps its trailing backslash.
                        while (tempstr[tempstr.Length - 1] == '\\')
                        {
                            tempstr = tempstr.Substring(0, tempstr.Length - 1);
                        }
                        param += "-" + Configuration.SearchOptions("HiccInclude").paraname + "\"" + tempstr.Trim() + "\" ";
                    }
                }
            }
            {
                //预定义宏
                if (macro != null)
                {
                    string[] macroArray = macro.Split(',');
                    foreach (string s in macroArray)
                    {
                        // Macros are split on commas with no trimming or skipping. "A, B" passes "
                        // B" with its leading space, and a trailing comma adds an empty macro
                        // option.
                        param += "-" + Configuration.SearchOptions("PredefinitionMacro").paraname + "\"" + s + "\" ";
                    }
                }
                return param;
            }
        }
        /// <summary>
        /// 生成HICP的输入参数
        /// </summary>

        /// <param name="item"></param>
        /// <returns></returns>

        private string GetHicpParameter(ITaskItem item)
        {
            string param = "";
            // Arguments follow a fixed order: processor, optional processor .ini, source,
            // intermediate .I file, system include, include paths, optional error file, then
            // macros.
            param += "/p" + Configuration.processor + " ";
            string tempParameter;
            //处理器扩展INI文件
            if (File.Exists(Configuration.c_ext_processor_path + "\\" + Configuration.processor + ".ini"))
            {
                param += "-ini\"" + Configuration.c_ext_processor_path + "\\" + Configuration.processor + ".ini\" ";
            }
            //源文件
            param += "-sf\"" + item.GetMetadata("FullPath") + "\" ";
            //中间文件输入
            tempParameter = Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".I");
            // The output directory is created if needed, before the .I file is written into it.
            if (!Directory.Exists(Configuration.OutputPath))
            {
                Directory.CreateDirectory(Configuration.OutputPath);
            }
            // File.Create truncates an existing .I to zero length, so each launch starts from an
            // empty intermediate file. For example, C:\src\main.c with OutputPath C:\out gives
            // -df"C:\out\main.I". The stream is closed at once, so no handle stays open.
            FileStream fs = File.Create(tempParameter);
            fs.Close();
            param += "-df\"" + tempParameter + "\" ";
            //系统文件
            param += "-si\"" + Configuration.hicc_sysinclude + "\" ";
            //预包含路径
            if ((hiccInclude != null) && (Configuration.SearchOptions("HiccInclude") != null))
            {
                string[] hiccIncludeArray = hiccInclude.Split(',');
                foreach (string s in hiccIncludeArray)
                {
                    if (!s.Equals(" ") && !s.Equals(""))
                    {
                        string tempPath = s;
                        if (!tempPath.Contains(":"))
                        {
                            tempPath = Path.GetDirectoryName(Configuration.project_path) + "\\" + tempPath.Trim();
                        }
                        // Unlike GetPreprocessParameter, this also trims absolute entries before
                        // stripping trailing backslashes.
                        tempPath = tempPath.Trim();
                        while (tempPath[tempPath.Length - 1] == '\\')
                        {
                            tempPath = tempPath.Substring(0, tempPath.Length - 1);
                        }
                        param += "-" + Configuration.SearchOptions("HiccInclude").paraname + "\"" + tempPath.Trim() + "\" ";
                    }
                }
            }
            //错误信息文件
            if (Configuration.InputSwitch(hiccError, Configuration.SearchOptions("HiccError").defaultval))
            {
                // The error option is added when InputSwitch accepts hiccError, with the HiccError
                // option's default as fallback. The file sits in OutputPath and takes the source's
                // name with that option's extension.
                param += "-" + Configuration.SearchOptions("HiccError").paraname + "\""
                    + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), "." + Configuration.SearchOptions("HiccError").ext) + "\" ";
            }
            {
                //预定义宏
                if (macro != null)
                {
                    string[] macroArray = macro.Split(',');
                    foreach (string s in macroArray)
                    {
                        param += "-" + Configuration.SearchOptions("PredefinitionMacro").paraname + "\"" + s + "\" ";
                    }
                }
                return param;
            }
        }

        /// <summary>
        /// 监控线程，收到意外终止消息，设置后续动作全部失败
        /// </summary>

        private void HicpTerminate()
        {
            // Blocks the watcher thread until hicp_terminate is set. As an AutoResetEvent, it
            // releases one waiter and resets itself.
            hicp_terminate.WaitOne();
            // Only changes the shared flag. The polling loop in Execute does the killing on its
            // next pass.
            continueSwitch = 0;
        }
        #endregion
    }
}
