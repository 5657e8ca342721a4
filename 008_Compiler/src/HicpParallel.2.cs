/*
 * Runs the hicp step of a build as an MSBuild task: for each C source whose outputs are stale it
 * starts a separate hicp process, waits for all of them, and reports through continueSwitch
 * whether the build may go on. When integrated preprocessing is selected and preprocess.dll is
 * present, it starts no process and only builds the preprocessor argument string and the list of
 * stale sources for a later step. Each started process is paired with a MessageController that
 * shares one AutoResetEvent with a monitor thread; once that event is set, the monitor clears
 * continueSwitch and the polling loop kills every process still running. Results go out through
 * static Configuration fields (hicp_items, preParameters, preprocessIsolated), so
 * Configuration.c_items must be filled before Execute runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Configuration;

namespace Compiler
{
    /// <summary>
    /// MSBuild sets the input properties before calling Execute, and reads continueSwitch
    /// afterwards.
    /// </summary>
    public class HicpParallel : Task
    {
        /// <summary>
        /// Static, so every instance shares one list, and Execute replaces it on each run; code
        /// that touches it locks the list object itself.
        /// </summary>
        public static List<Process> hicp_processes;       //当前运行的hicp进程
        /// <summary>
        /// Starts unsignalled. Because it resets automatically, one Set wakes only one waiter:
        /// either the monitor thread or the WaitOne(0) check near the end of Execute.
        /// </summary>
        AutoResetEvent hicp_terminate;            //线程关闭事件
        /// <summary>
        /// Holds one controller per started process; after all processes exit, Execute polls these
        /// until both output streams report finished.
        /// </summary>
        List<MessageController> hicpMessages;                //hicp线程输出
        /// <summary>
        /// Runs HicpTerminate. It is a foreground thread by default and blocks until the event is
        /// set, so Execute must join or abort it.
        /// </summary>
        Thread hicp_thread;     //监听线程
        /// <summary>
        /// Comma-separated list of include directories; an entry without ':' is taken relative to
        /// the project file's directory.
        /// </summary>
        [Required]
        public string hiccInclude      //外部参数：hicc用户头文件目录列表
        {
            get;
            set;
        }
        /// <summary>
        /// Passed to Configuration.InputSwitch with the HiccError option's default value; when that
        /// returns true, an error-capture file option is added for each source.
        /// </summary>
        public string hiccError     //外部参数：hicc是否捕获错误
        {
            get;
            set;
        }
        /// <summary>
        /// Comma-separated macro list. The ESCC form drops the last character of each piece; the
        /// other forms pass each piece unchanged.
        /// </summary>
        public string macro         //外部参数：hicc宏列表
        {
            get;
            set;
        }
        /// <summary>
        /// Compared with the exact string "True"; null, "true" or any other value selects
        /// integrated preprocessing when preprocess.dll exists.
        /// </summary>
        public string preprocessIsolated    //是否隔离预处理
        {
            get;
            set;
        }
        /// <summary>
        /// 1 lets the build continue and 0 stops it. It is cleared by the empty-input check, the
        /// monitor thread, the final event check or the inner catch.
        /// </summary>
        [Output]
        public int continueSwitch           //输出参数：继续执行
        {
            get;
            set;
        }

        #region Execute函数

        /// <summary>
        /// Every false return first calls Util.EndCompiling; true is returned either after the
        /// integrated branch or when continueSwitch is still 1 once all processes and their output
        /// have finished.
        /// </summary>
        public override bool Execute()
        {
            try
            {
                // Isolated is the default, and only the integrated branch below sets it to false,
                // so later steps can tell which mode ran.
                Configuration.preprocessIsolated = true;
                TaskLoggingHelper logger = new TaskLoggingHelper(this);
                hicp_processes = new List<Process>();
                hicpMessages = new List<MessageController>();
                hicp_terminate = new AutoResetEvent(false);
                continueSwitch = 1;

                try
                {
                    //结果分析：
                    //检查c_items，如果为0则失败
                    if (Configuration.c_items.Count() == 0)
                    {
                        // Errors are capped: once Configuration.ErrorCount reaches 50, the error
                        // goes only to LogFile and not to MSBuild. The same cap is applied below.
                        if (Configuration.ErrorCount < 50)
                        {
                            Configuration.ErrorCount++;
                            logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.ATLEASTONEC);
                        }
                        LogFile.LogError("编译失败：HICP 无输入");
                        continueSwitch = 0;
                        Util.EndCompiling();
                        return false;
                    }
                    Configuration.ReadOption("hicc");

                    #region 集成预处理
                    if (preprocessIsolated != "True")
                    {
                        string preprocessPath = (Configuration.c_bin_path + @"\preprocess.dll");
                        // A missing preprocess.dll does not fail the build; control falls through
                        // to starting separate hicp processes.
                        if (!File.Exists(preprocessPath))
                        {
                            logger.LogMessage(MessageImportance.High, "\r\n" + preprocessPath + Message.DONOTEXIST + ", " + Message.IGNOREPREPROCESSPARAMETER);
                            LogFile.LogMessage(Message.IGNOREPREPROCESSPARAMETER);
                        }
                        else
                        {
                            LogFile.LogMessage("集成预处理");

                            continueSwitch = 1;

                            Configuration.preprocessIsolated = false;
                            //获取预处理参数
                    if(global::Configuration.CompileOption.HRType == "ESCC")
                    {
                        // ESCC gets -isystem/-I/-D style arguments; every other HRType gets the
                        // -prep/-si form with option names taken from Configuration.
                        Configuration.preParameters = GetESPreprocessParameter();
                    }
                    else
                    {
                        Configuration.preParameters = GetPreprocessParameter();
                    }

                            //将相应.I文件从[Output]->[c_items]
                            List<ITaskItem> _items = new List<ITaskItem>();
                            foreach (ITaskItem item in Configuration.c_items)
                            {
                                // A source is kept when OutputPath\<name>.symt is missing or older
                                // than the item's ModifiedTime metadata; for example, main.c
                                // edited after main.symt was written is kept. A ModifiedTime value
                                // that DateTime.Parse rejects throws, and the inner catch ends the
                                // build.
                                string preprocessFile = Configuration.OutputPath + @"\" + Path.GetFileName(Path.ChangeExtension(item.GetMetadata("FullPath"), ".symt"));
                                FileInfo fi = new FileInfo(preprocessFile);
                                if (!File.Exists(preprocessFile) || (File.Exists(preprocessFile) && fi.LastWriteTime < DateTime.Parse(item.GetMetadata("ModifiedTime"))))
                                    _items.Add(item);
                            }
                            // Only stale sources are listed, so an up-to-date project yields an
                            // empty array while still returning true.
                            Configuration.hicp_items = _items.ToArray();
                            LogFile.LogMessage("hicp分析完成");
                            // Returns before any thread or process exists, so there is nothing to
                            // clean up.
                            return true;
                        }
                    }
                    #endregion


                    #region hicp参数
                    //监听线程
                    ThreadStart terminateThread = new ThreadStart(HicpTerminate);
                    hicp_thread = new Thread(terminateThread);
                    hicp_thread.Start();
                    LogFile.LogMessage("hicp监控线程启动");

                    List<ITaskItem> items = new List<ITaskItem>();

                    foreach (ITaskItem item in Configuration.c_items)
                    {
                        //目录下文件，判断最后修改时间
                        string hexPath = Configuration.OutputPath + @"\" + Configuration.ProjectName + ".hex";
                        FileInfo fi = new FileInfo(hexPath);
                        string symtPath = Configuration.OutputPath + @"\" + Path.GetFileName(Path.ChangeExtension(item.GetMetadata("FullPath"), ".symt"));

                        // The .hex file is shared by the whole project, so a missing .hex, or one
                        // older than a source's ModifiedTime, makes that source stale even when
                        // its .symt exists. A missing .symt alone also forces a rebuild.
                        if ((!File.Exists(hexPath) || !File.Exists(symtPath))
                                || (File.Exists(hexPath) && fi.LastWriteTime < DateTime.Parse(item.GetMetadata("ModifiedTime"))))
                        {
                            //需要编译的文件
                            items.Add(item);
                            Process p = new Process();

                            //设置进程调用的程序名
                            p.StartInfo.FileName = Configuration.c_bin_path + @"\" + Configuration.hicpExeName;
                            // A missing executable is logged, but setup of the process still
                            // continues.
                            if (!File.Exists(p.StartInfo.FileName))//hicp.exe is missing
                                if (Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, p.StartInfo.FileName + Message.DONOTEXIST);
                                }

                            p.StartInfo.CreateNoWindow = true;
                            // Redirecting standard output and error requires UseShellExecute to be
                            // false.
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.RedirectStandardError = true;
                            p.StartInfo.RedirectStandardOutput = true;
                            p.EnableRaisingEvents = true;
                            lock (hicp_processes)
                            {
                                hicp_processes.Add(p);
                            }

                            // Building the arguments also creates or empties the source's .I file,
                            // so this runs exactly once per process that is set up.
                            p.StartInfo.Arguments
                                = GetHicpParameter(item);
                            p.StartInfo.WorkingDirectory = Configuration.c_bin_path;
                            if (!File.Exists(p.StartInfo.FileName))//hicp.exe is missing
                                if (Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, p.StartInfo.FileName + Message.DONOTEXIST);
                                }
                            logger.LogMessage(MessageImportance.High, "---hicp---" + p.StartInfo.Arguments + "------");
                            LogFile.LogMessage(string.Format("启动---hicp---{0}", p.StartInfo.Arguments));
                            // Every controller gets the same event that the monitor thread waits
                            // on.
                            MessageController mc = new MessageController(p, MessageController.MESSAGETYPE.HICP, logger, hicp_terminate);

                            lock (hicpMessages)
                            {
                                hicpMessages.Add(mc);
                            }
                            mc.Run(false);
                        }
                    }

                    // Only the sources that got a process are listed here for later steps.
                    Configuration.hicp_items = items.ToArray();

                    // Polls without sleeping. When continueSwitch is 0, one pass kills the
                    // remaining processes and ends the loop, because finished stays true. With no
                    // processes, the first pass ends it.
                    bool finished = false;
                    //等hicp或其他hicp运行返回出错结果后杀死hicp.exe
                    while (!finished)
                    {
                        finished = true;
                        if (continueSwitch == 0)    //如果后续编译终止，则杀掉所有hicp进程
                        {
                            lock (hicp_processes)
                            {
                                foreach (Process process in hicp_processes)
                                {
                                    try
                                    {
                                        if (!process.HasExited)
                                        {
                                            process.Kill();
                                        }
                                    }
                                    catch (InvalidOperationException)
                                    {
                                        // it exited between the check and the kill
                                    }
                                }
                            }
                        }
                        else
                        {
                            lock (hicp_processes)
                            {
                                foreach (Process process in hicp_processes)     //查询hicp运行状态
                                {
                                    // One running process keeps finished false, so the loop
                                    // repeats until all have exited.
                                    finished &= process.HasExited;
                                }
                            }
                        }
                    }
                    // Ensures all hicp output has been handled before the result is decided. The
                    // non-short-circuit & calls both checks on every controller.
                    lock (hicpMessages)
                    {
                        bool msgfinished = false;
                        while (!msgfinished)
                        {
                            msgfinished = true;
                            foreach (MessageController mc in hicpMessages)
                                msgfinished &= mc.IsErrorFinished() & mc.IsOutputFinished();
                        }
                    }
                    // A failed run's signal may not have reached the monitor thread yet, or the
                    // monitor may still be setting continueSwitch: take the signal here, give the
                    // monitor a moment, and only then abort it (it waits for good when no run failed).
                    if (hicp_terminate.WaitOne(0))
                        continueSwitch = 0;
                    if (!hicp_thread.Join(50))
                        hicp_thread.Abort();
                    #endregion
                }
                catch (System.Exception e)
                {
                    // Any failure after setup also clears continueSwitch and ends the monitor
                    // thread, so it cannot outlive the task.
                    Console.Write(e.Message);
                    continueSwitch = 0;
                    if (hicp_thread != null && hicp_thread.IsAlive)
                        hicp_thread.Abort();
                    LogFile.LogException(e);
                    Util.EndCompiling();
                    return false;
                }
                // continueSwitch may have been cleared by the monitor thread or by the event check
                // above; either way the step fails.
                if (continueSwitch == 0)
                {
                    LogFile.LogMessage("hicp失败");
                    Util.EndCompiling();
                    return false;
                }
                else
                {
                    LogFile.LogMessage("hicp完成");
                    return true;
                }
            }
            catch (System.Exception e)
            {
                // Errors outside the inner try, such as from creating the logger or the event, are
                // shown in a message box and not logged to MSBuild.
                MessageBox.Show(e.Message + "\n" + e.StackTrace);
                Util.EndCompiling();
                return false;
            }
        }
        #endregion
        #region 生成预处理参数

        /// <summary>
        /// 获取预处理参数
        /// </summary>
        /// <returns>预处理参数</returns>
        string GetPreprocessParameter()
        {
            // Yields, for example, -prep -si"<sysinclude>" -<inc>"C:\proj\inc" -<macro>"DEBUG" ,
            // where <inc> and <macro> are the paraname values Configuration holds for those
            // options.
            string pre_parameter = "-prep ";        //加入集成预处理标志
            //加上系统头文件路径
            pre_parameter += "-si" + "\"" + Configuration.hicc_sysinclude + "\" ";

            // Include entries are skipped entirely when hiccInclude is null or the HiccInclude
            // option is not defined.
            if (hiccInclude != null && Configuration.SearchOptions("HiccInclude") != null)
            {
                foreach (string s in hiccInclude.Split(new char[] { ',' }))
                {
                    // Only "" and a single space are skipped; other whitespace-only entries go on
                    // to the path handling below.
                    if (s != " " && s != "")
                    {
                        string s_ = s;
                        // With project_path C:\proj\a.proj, the entry "inc" becomes C:\proj\inc,
                        // while "D:\lib" is left as it is.
                        if (!s_.Contains(":"))
                            s_ = Path.GetDirectoryName(Configuration.project_path) + "\\" + s_.Trim();
                        // A trailing backslash would escape the closing quote when Windows parses
                        // the command line, so "C:\inc\" is trimmed to "C:\inc".
                        while (s_[s_.Length - 1] == '\\')
                        {
                            s_ = s_.Substring(0, s_.Length - 1);        //去除最后一个'\'
                        }
                        pre_parameter += "-" + Configuration.SearchOptions("HiccInclude").paraname + "\"" + s_.Trim() + "\" ";
                    }
                }
            }

            if (macro != null)
            {
                string[] macros = macro.Split(new char[] { ',' });
                // Every comma-separated piece, including an empty one from a trailing comma,
                // becomes its own quoted option.
                foreach (string s in macros)
                    pre_parameter += "-" + Configuration.SearchOptions("PredefinitionMacro").paraname + "\"" + s + "\" ";
            }
            return pre_parameter;
        }

        /// <summary>
        /// 获取预处理参数
        /// </summary>
        /// <returns>预处理参数</returns>
        string GetESPreprocessParameter()
        {
            // Starts with a space, unlike the other two builders.
            string pre_parameter = " ";
            //加上系统头文件路径
            pre_parameter += "-isystem" + "\"" + Configuration.hicc_sysinclude + "\" ";

            if (hiccInclude != null && Configuration.SearchOptions("HiccInclude") != null)
            {
                foreach (string s in hiccInclude.Split(new char[] { ',' }))
                {
                    if (s != " " && s != "")
                    {
                        string s_ = s;
                        if (!s_.Contains(":"))
                            s_ = Path.GetDirectoryName(Configuration.project_path) + "\\" + s_.Trim();
                        while (s_[s_.Length - 1] == '\\')
                        {
                            s_ = s_.Substring(0, s_.Length - 1);        //去除最后一个'\'
                        }
                        pre_parameter += "-I\"" + s_.Trim() + "\" ";
                    }
                }
            }

            if (macro != null)
            {
                string[] macros = macro.Split(new char[] { ',' });
                // The last character of each piece is dropped unconditionally: "DEBUG=1;" becomes
                // -DDEBUG=1. An empty piece makes Substring throw.
                foreach (string s in macros)
                    pre_parameter += "-D" + s.Substring(0, s.Length - 1) + " ";//去掉分号
            }
            return pre_parameter;
        }

        /// <summary>
        /// 根据传入参数，获取hicp参数
        /// </summary>
        /// <returns>hicp参数</returns>
        string GetHicpParameter(ITaskItem item)
        {
            string hicp_parameter = "";
            // For processor X with an existing X.ini, this begins /pX -ini"<ext path>\X.ini"
            // -sf"<source>" .
            hicp_parameter = "/p" + Configuration.processor + " ";      //处理器
            // The processor mapping file is passed only when it exists; otherwise hicp runs
            // without -ini.
            if (File.Exists(Configuration.c_ext_processor_path + "\\" + Configuration.processor + ".ini"))
            {
                hicp_parameter += "-ini" + "\"" + Configuration.c_ext_processor_path + "\\" + Configuration.processor + ".ini" + "\" "; //处理器映射文件
            }
            hicp_parameter += "-sf" + "\"" + item.GetMetadata("FullPath") + "\" ";

            // For C:\proj\src\main.c with OutputPath C:\out, this gives C:\out\main.I.
            string dfString = Configuration.OutputPath + @"\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".I");
            if (!Directory.Exists(Configuration.OutputPath))
                Directory.CreateDirectory(Configuration.OutputPath);
            // File.Create empties any earlier .I file and closing it at once releases the handle
            // before hicp runs.
            FileStream dfFile = File.Create(dfString);
            dfFile.Close();
            hicp_parameter += "-df" + "\"" + dfString + "\" ";                    //.I预处理结果

            //加上系统头文件路径
            hicp_parameter += "-si" + "\"" + Configuration.hicc_sysinclude + "\" ";

            if (hiccInclude != null && Configuration.SearchOptions("HiccInclude") != null)
            {
                foreach (string s in hiccInclude.Split(new char[] { ',' }))
                {
                    if (s != " " && s != "")
                    {
                        string s_ = s;
                        if (!s_.Contains(":"))
                            s_ = Path.GetDirectoryName(Configuration.project_path) + "\\" + s_.Trim();
                        while (s_[s_.Length - 1] == '\\')
                        {
                            s_ = s_.Substring(0, s_.Length - 1);        //去除最后一个'\'
                        }
                        hicp_parameter += "-" + Configuration.SearchOptions("HiccInclude").paraname + "\"" + s_.Trim() + "\" ";
                    }
                }
            }

            // The capture file sits in OutputPath with the source's name and the extension
            // configured for HiccError, for example C:\out\main.<ext>.
            if (Configuration.InputSwitch(hiccError, Configuration.SearchOptions("HiccError").defaultval))
                hicp_parameter += "-" + Configuration.SearchOptions("HiccError").paraname + "\""
                    + Configuration.OutputPath + @"\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), "." + Configuration.SearchOptions("HiccError").ext)
                    + "\" ";     //捕获错误
            if (macro != null)
            {
                string[] macros = macro.Split(new char[] { ',' });
                foreach (string s in macros)
                    hicp_parameter += "-" + Configuration.SearchOptions("PredefinitionMacro").paraname + "\"" + s + "\" ";
            }
            return hicp_parameter;

        }
        #endregion

        #region hicp线程函数

        /// <summary>
        /// Blocks until the shared event is set, then stops the build by clearing continueSwitch.
        /// If the event is never set it never returns, which is why Execute joins it with a timeout
        /// and aborts it.
        /// </summary>
        void HicpTerminate()
        {
            hicp_terminate.WaitOne();
            continueSwitch = 0;
        }
        #endregion
    }
}
