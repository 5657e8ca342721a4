/*
 * Runs an external tool process and turns its standard error and standard output into MSBuild
 * errors, warnings and messages. Run starts the process and queues two thread-pool workers.
 * ErrorProc reads stderr line by line and stores each raw line in Configuration.Error under the
 * process arguments. It passes each line to HandleError, which matches it against the patterns
 * InitialRegex chose for the tool type and collects MessageData entries. OutputProc reads stdout,
 * feeding preprocessor lines to HandleDependency, then waits for ErrorFinished before logging
 * everything under the Configuration.SafeVisitor lock; IsErrorFinished and IsOutputFinished expose
 * the two completion flags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Text.RegularExpressions;

namespace Compiler
{
    public class MessageController
    {
        /// <summary>
        /// Chooses the regex pair InitialRegex builds and the branches taken in the workers and
        /// HandleError; GCCDUMP has no regex case, so constructing with it leaves the static
        /// regexes unchanged and only changes HandleOutput.
        /// </summary>
        public enum MESSAGETYPE { HICP, EVMERIA, HRCO, HASM, HLINK, GCC, GCCPRE, GCCDUMP, GCCLINK, LLVMPRE, LLVM };
        /// <summary>
        /// One parsed diagnostic; Type is "Error" or "Warning" as set by HandleError, and
        /// OutputProc uses it to pick LogError or LogWarning.
        /// </summary>
        public class MessageData
        {
            public string Type;
            public string FileName;
            public int Column;
            public int Line;
            public string Information;
            public string Code;
            public MessageData(string Type,string FileName,int Line,int Column,string Information,string Code){
                this.Type=Type;
                // Normalizes separators: a doubled backslash becomes one and forward slashes
                // become backslashes, so "src/a.c" and "src\\a.c" both become "src\a.c".
                this.FileName = FileName.Replace("\\\\", "\\").Replace("/", "\\");
                this.Column=Column;
                this.Line=Line;
                this.Information=Information;
                this.Code=Code;
            }
        }
        /// <summary>
        /// Filled by HandleError inside the SafeVisitor lock from the error worker, and for HASM
        /// also from the output worker; OutputProc reads it only after ErrorFinished is set.
        /// </summary>
        List<MessageController.MessageData> mData = new List<MessageController.MessageData>();
        private Process mProcess;
        private TaskLoggingHelper LoggingHelper;
        // 消息内容
        public string ErrorOutputStr { get { return _ErrorOutputStr; } set { _ErrorOutputStr = value; } }
        private string _ErrorOutputStr = "";
        /// <summary>
        /// Supplied only by the four-argument constructor; ProcessExit signals it when the process
        /// ends with a nonzero exit code.
        /// </summary>
        private AutoResetEvent terminate_event;
        //标志error输出线程是否处理完毕
        private bool ErrorFinished = false;
        /// <summary>
        /// When true the workers wrap the raw stdout and stderr streams in a UTF-8 reader instead
        /// of using the process's own readers; it has to be set before Run for the workers to see
        /// it.
        /// </summary>
        public bool Encode=false;
        //标志输出线程是否处理完毕
        private bool OutputFinished = false;
        /// <summary>
        /// Static, so every constructor call replaces the patterns seen by all instances.
        /// </summary>
        private static Regex errRegex;
        private static Regex warRegex;
        /// <summary>
        /// The stderr line read right after an LLVM line; HandleError appends it to the LLVM error
        /// message and then clears it.
        /// </summary>
        private string following = "";
        /// <summary>
        /// Dependency target taken from the last preprocessor line containing ".o"; it is kept
        /// between calls so continuation lines are attached to the same target.
        /// </summary>
        private string target32 = "";
        /// <summary>
        /// Static counter; each constructor takes the current value as CurrnetID, so instances are
        /// numbered 0, 1, 2 and so on for log-file tagging.
        /// </summary>
        private static int mc_id = 0;
        private MESSAGETYPE message;
        public int CurrnetID;
        //true:cancel button clicked
        public static bool mUserCancel = false;
        /// <summary>
        /// Set once any stderr line matches the error pattern, linker warnings excluded; nothing in
        /// this class clears it.
        /// </summary>
        public bool CatchError = false;
        //判断是error输出线程是否处理完毕
        public bool IsErrorFinished()
        {
            return ErrorFinished;
        }
        //判断是output输出线程是否处理完毕
        public bool IsOutputFinished()
        {
            return OutputFinished;
        }
        // 判断进程是否异常退出
        public bool ProcessExitSucceed()
        {
            // 返回0为正常退出
            return mProcess.ExitCode == 0;
        }
        public static void UserCancel()
        {
            mUserCancel = true;
        }
        /// <summary>
        /// Leaves terminate_event null; only the other constructor supplies the event that
        /// ProcessExit signals.
        /// </summary>
        public MessageController(Process proc, MESSAGETYPE messagetype, TaskLoggingHelper log)
        {
            mProcess = proc;
            LoggingHelper = log;
            message = messagetype;
            CurrnetID = mc_id++;
            InitialRegex(messagetype);
        }
        public MessageController(Process proc, MESSAGETYPE messagetype, TaskLoggingHelper log,AutoResetEvent result_event)
        {
            mProcess = proc;
            LoggingHelper = log;
            message = messagetype;
            terminate_event = result_event;
            CurrnetID = mc_id++;
            InitialRegex(messagetype);
        }
        /// <summary>
        /// Builds the error and warning patterns for the tool type; HICP sets only errRegex, and
        /// GCCDUMP matches no case.
        /// </summary>
        private void InitialRegex(MESSAGETYPE messagetype)
        {
            switch (messagetype)
            {
                case MESSAGETYPE.HICP:
                    errRegex = new Regex("Error\\[\\\"(?<file>[^\\\"]*)\\\"\\][' ']*(?<line>(-*[0-9]+))[' ']*[\\t:]*(?<message>.*)", RegexOptions.Compiled);
                    break;
                case MESSAGETYPE.EVMERIA:
                    errRegex = new Regex("Error\\[(?<code>[0-9]*)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>(-*[0-9]+))[' ']*[:]*[' ']*(?<message>.*)", RegexOptions.Compiled);
                    warRegex = new Regex("Warning\\[(?<code>[0-9]+)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>[0-9]+)[' ']*[:][' ']*(?<message>.*)", RegexOptions.Compiled);
                    break;
                case MESSAGETYPE.HRCO:
                    errRegex = new Regex("Error\\[(?<code>[0-9]*)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>(-*[0-9]+))[' ']*[\\t:]*(?<message>.*)", RegexOptions.Compiled);
                    warRegex = new Regex("Warning\\[(?<code>[0-9]+)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>(-*[0-9]+))[' ']*[:][' ']*(?<message>.*)", RegexOptions.Compiled);
                    break;
                case MESSAGETYPE.HASM:
                    errRegex = new Regex("Error\\[(?<code>[0-9]*)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>(-*[0-9]+))[' ']*[\\t:]*(?<message>.*)", RegexOptions.Compiled);
                    warRegex = new Regex("Warning\\[(?<code>[0-9]+)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>[0-9]+)[' ']*[:][' ']*(?<message>.*)", RegexOptions.Compiled);
                    break;
                case MESSAGETYPE.HLINK:
                    // Linker lines carry no file or line; the message is whatever follows "Error"
                    // after any tabs, asterisks or colons.
                    errRegex = new Regex("Error[\\t*:]*(?<message>.*)", RegexOptions.Compiled);
                    warRegex = new Regex("Warning[\\t*:]*(?<message>.*)", RegexOptions.Compiled);
                    break;
                case MESSAGETYPE.GCC:
                case MESSAGETYPE.GCCPRE:
                    errRegex = new Regex("(?<file>([a-zA-Z]:\\\\)*[\\s\\.\\-\\w\\\\]+([\\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\\s\\w]*[Ee]rror[\\s]*[:]*[\\s]*(?<message>.*)", RegexOptions.Compiled);
                    warRegex = new Regex("(?<file>([a-zA-Z]:\\\\)*([\\s\\.\\-\\w]+\\\\)*([\\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\\s\\w]*[Ww]arning[\\s]*[:]*[\\s]*(?<message>.*)", RegexOptions.Compiled);
                    break;
                case MESSAGETYPE.GCCLINK:
                    // Each letter of "error" is optional here, so the file name followed by any
                    // colon can fit; HandleError sends lines containing "warning" to the warning
                    // pattern instead.
                    errRegex = new Regex("(?<file>([a-zA-Z]:\\\\)*([\\s\\.\\-\\w]+\\\\)*([\\w]+.[\\w]+))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\\s]*[e]*[r]*[o]*[r]*[:](?<message>.*)", RegexOptions.Compiled);
                    warRegex = new Regex("(?<file>([a-zA-Z]:\\\\)*([\\s\\.\\-\\w]+\\\\)*([\\w]+.[\\w]+))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\\s]*warning[:](?<message>.*)", RegexOptions.Compiled);
                    break;
                case MESSAGETYPE.LLVM:
                case MESSAGETYPE.LLVMPRE:
                    errRegex = new Regex("(?<file>([a-zA-Z]:\\\\)*[\\s\\.\\-\\w\\\\]+([\\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\\s\\w]*[Ee]rror[\\s]*[:]*[\\s]*(?<message>.*)", RegexOptions.Compiled);
                    warRegex = new Regex("(?<file>([a-zA-Z]:\\\\)*([\\s\\.\\-\\w]+\\\\)*([\\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\\s\\w]*[Ww]arning[\\s]*[:]*[\\s]*(?<message>.*)", RegexOptions.Compiled);
                    break;
            }
        }
        #region functions
        // 执行进程
        public int Run(bool wait_for_exit)
        {
            try
            {
                if (!wait_for_exit)
                {
                    mProcess.Exited += new EventHandler(this.ProcessExit);
                }
                mProcess.Start();
                // Both workers get this instance as state and run concurrently; OutputProc holds
                // back its reporting until ErrorProc has finished.
                ThreadPool.QueueUserWorkItem(new WaitCallback(ErrorProc), this);
                ThreadPool.QueueUserWorkItem(new WaitCallback(OutputProc), this);

            }
            catch (Exception e)
            {
                Console.Write(e.StackTrace);
                LogFile.LogException(e);
                
            }
            return 0;
        }
        /// <summary>
        /// Logs the exit code and signals terminate_event only for a nonzero code.
        /// </summary>
        private void ProcessExit(object sender, EventArgs e)
        {
            try
            {
                LogFile.LogMessage(string.Format("MC_ID:{0}进程结束，返回码:{1}", CurrnetID, mProcess.ExitCode));
                if (mProcess.ExitCode != 0)
                {
                    terminate_event.Set();
                }

            }
            catch (Exception ex)
            {
                Console.Write(ex.StackTrace);
                LogFile.LogException(ex);
            }
        }
        /// <summary>
        /// process the informations from the error stream . 
        /// </summary>
        static void ErrorProc(object stateInfo)
        {
            MessageController me_cl = (MessageController)stateInfo;
            try
            {
                
                StreamReader str_error=null;
                if(me_cl.Encode)
                {
                    str_error = new StreamReader(me_cl.mProcess.StandardError.BaseStream, System.Text.Encoding.UTF8);
                }
                else
                {
                    str_error = me_cl.mProcess.StandardError;
                }
                string str_line = str_error.ReadLine();
                while (str_line != null)
                {
                    // Raw lines are grouped in the shared Configuration.Error dictionary keyed by
                    // the process arguments, so runs with identical arguments add to one list.
                    string key =me_cl.mProcess.StartInfo.Arguments;
                    
                    if(!Configuration.Error.ContainsKey(key))
                    {
                        Configuration.Error.Add(key, new List<string>());
                    }
                    Configuration.Error[key].Add(str_line);
                    // Slashes become backslashes only after the raw line is stored, so the
                    // patterns always see Windows-style paths.
                    str_line=str_line.Replace('/', '\\');
                    if ((me_cl.message == MESSAGETYPE.GCC) || (me_cl.message == MESSAGETYPE.GCCPRE) || (me_cl.message == MESSAGETYPE.GCCLINK)
                        ||( me_cl.message==MESSAGETYPE.LLVM)||(me_cl.message==MESSAGETYPE.LLVMPRE))
                    {
                        me_cl.ErrorOutputStr += "\r\n" + str_line;
                    }
                    // For LLVM the next stderr line is consumed here, so the loop never handles it
                    // as a line of its own; at end of stream it is null, which adds an empty tail.
                    if (me_cl.message == MESSAGETYPE.LLVM)
                    {
                        me_cl.following = str_error.ReadLine();
                        me_cl.ErrorOutputStr += "\r\n" + me_cl.following;

                    }
                    me_cl.HandleError(me_cl.LoggingHelper, str_line, me_cl.message, me_cl.terminate_event);
                    str_line = str_error.ReadLine();
                }
            }
            catch (Exception e)
            {
                me_cl.ErrorFinished = true;
                Console.Write(e.Message);
                LogFile.LogException(e);

            }
            LogFile.LogMessage(string.Format("MC_ID:{0}错误线程处理完毕",me_cl.CurrnetID));
            // Set on both normal end and exception, which lets OutputProc's wait loop finish.
            me_cl.ErrorFinished = true;
        }
        /// <summary>
        /// process the string that comes from the error stream
        /// </summary>
        protected void HandleError(TaskLoggingHelper log, string str_line, MESSAGETYPE message_type, AutoResetEvent terminate_event)
        {
            try
            {
                // Prefilter: lines mentioning neither word, in any case, are ignored.
                if (!str_line.ToLower().Contains("error") && !str_line.ToLower().Contains("warning"))
                {
                    return;
                }
                // Summary lines naming both plurals, such as "0 errors, 2 warnings", are skipped.
                if (str_line.ToLower().Contains("errors") && str_line.ToLower().Contains("warnings"))
                {
                    return;
                }
                Match rm = errRegex.Match(str_line);
                // For GCCLINK, a line containing lowercase "warning" goes to the warning pattern
                // even if the loose error pattern matched.
                bool isLinkerWarning = (message_type == MESSAGETYPE.GCCLINK) && str_line.Contains("warning");
                if (rm.Success && (!isLinkerWarning))
                {
                    this.CatchError = true;
                    int intline = 0; int column=0;
                    string filename = "";
                    switch (message_type)
                    {
                        case MESSAGETYPE.HICP:
                        case MESSAGETYPE.HASM:

                            intline = int.Parse(rm.Result("${line}")) > 0 ? int.Parse(rm.Result("${line}")) : 1;
                            filename = rm.Result("${file}");
                            filename = filename.Replace('/', '\\');
                            lock (Configuration.SafeVisitor)
                                this.mData.Add(new MessageData("Error",filename,intline,0, rm.Result("${message}"), string.Empty));
                            break;
                        case MESSAGETYPE.EVMERIA:
                        case MESSAGETYPE.HRCO:
                            intline = int.Parse(rm.Result("${line}")) > 0 ? int.Parse(rm.Result("${line}")) : 1;
                            filename = rm.Result("${file}");
                            filename = filename.Replace('/', '\\');
                            lock (Configuration.SafeVisitor)
                                this.mData.Add(new MessageData("Error", filename,intline,0, rm.Result("${message}"), rm.Result("${code}")));
                            break;
                        case MESSAGETYPE.HLINK:
                            lock (Configuration.SafeVisitor)
                                this.mData.Add(new MessageData("Error", Configuration.targetFile, 0, 0, rm.Result("${message}"), rm.Result("${code}")));
                            break;
                        case MESSAGETYPE.GCC:
                        case MESSAGETYPE.GCCPRE:
                        case MESSAGETYPE.GCCLINK:
                        case MESSAGETYPE.LLVM:
                        case MESSAGETYPE.LLVMPRE:
                            try
                            {
                                // Line and column groups are optional; an empty group makes
                                // int.Parse throw and the empty catch absorbs it. A missing line
                                // leaves both at 0 because column is never tried; a missing column
                                // leaves only column at 0.
                                intline = int.Parse(rm.Result("${line}")) > 0 ? int.Parse(rm.Result("${line}")) : 1;
                                column = int.Parse(rm.Result("${column}")) > 0 ? int.Parse(rm.Result("${column}")) : 1;
                            }
                            catch (Exception ex)
                            { }
                            filename = rm.Result("${file}");
                            lock (Configuration.SafeVisitor)
                                this.mData.Add(new MessageData("Error", filename, intline, column, message_type == MESSAGETYPE.LLVM ?
                                    string.Format("{0}\r\n{1}", rm.Result("${message}"),following) : rm.Result("${message}"), string.Empty));
                            break;
                    }
                }
                else
                {
                    rm = warRegex.Match(str_line);
                    if (rm.Success)
                    {
                        int intline = 0; int column=0;
                        string filename = "";
                        switch (message_type)
                        {
                            // HICP warnings are matched but not recorded.
                            case MESSAGETYPE.HICP:
                                break;
                            case MESSAGETYPE.EVMERIA:
                                intline = int.Parse(rm.Result("${line}")) > 0 ? int.Parse(rm.Result("${line}")) : 1;
                                filename = rm.Result("${file}");
                                filename = filename.Replace('/', '\\');
                                lock (Configuration.SafeVisitor)
                                    this.mData.Add(new MessageData("Warning", filename, intline, 0, rm.Result("${message}").Trim(), rm.Result("${code}")));
                                break;
                            case MESSAGETYPE.HRCO:
                                intline = int.Parse(rm.Result("${line}")) > 0 ? int.Parse(rm.Result("${line}")) : 1;
                                filename = rm.Result("${file}");
                                filename = filename.Replace('/', '\\');
                                lock (Configuration.SafeVisitor)
                                    this.mData.Add(new MessageData("Warning", filename, intline, 0, rm.Result("${message}").Trim(), rm.Result("${code}")));
                                break;
                            case MESSAGETYPE.HLINK:
                                lock (Configuration.SafeVisitor)
                                    this.mData.Add(new MessageData("Warning", Configuration.targetFile, 0, 0,  rm.Result("${message}").Trim(), rm.Result("${code}")));
                                break;
                            case MESSAGETYPE.GCC:
                            case MESSAGETYPE.GCCPRE:
                            case MESSAGETYPE.GCCLINK:
                            case MESSAGETYPE.LLVM:
                            case MESSAGETYPE.LLVMPRE:
                                try
                                {
                                    intline = int.Parse(rm.Result("${line}")) > 0 ? int.Parse(rm.Result("${line}")) : 1;
                                    column = int.Parse(rm.Result("${column}")) > 0 ? int.Parse(rm.Result("${column}")) : 1;
                                }
                                catch (Exception ex)
                                { }
                                filename = rm.Result("${file}");
                                lock (Configuration.SafeVisitor)
                                    this.mData.Add(new MessageData("Warning", filename, intline, column, rm.Result("${message}").Trim(), string.Empty));
                                break;
                        }
                    }
                }
                // Cleared after each filtered-in line; ErrorProc reassigns it before every LLVM
                // call anyway.
                following = "";
            }
            catch (Exception e)
            {
                // Any parse failure drops the line; the exception goes only to the console.
                Console.Write(e.Message);
            }

        }
        /// <summary>
        /// process the informations from the output stream . 
        /// </summary>
        static void OutputProc(object stateInfo)
        {
            MessageController me_cl = (MessageController)stateInfo;
            string output = "";
            try
            {
                StreamReader str_output = null;
                if (me_cl.Encode)
                {
                    str_output = new StreamReader(me_cl.mProcess.StandardOutput.BaseStream, System.Text.Encoding.UTF8);
                }
                else
                {
                    str_output = me_cl.mProcess.StandardOutput;
                }

                string str_line = str_output.ReadLine();
                while (str_line != null)
                {
                    output += "\r\n" + str_line;
                    // HASM also reports errors on stdout; only lines with capitalized "Error" are
                    // passed on, through the same errRegex and into the same mData.
                    if (me_cl.message == MESSAGETYPE.HASM && str_line.Contains("Error"))
                    {
                        me_cl.HandleError(me_cl.LoggingHelper, str_line, me_cl.message, me_cl.terminate_event);
                    }
                    if (me_cl.message == MESSAGETYPE.GCCPRE || me_cl.message == MESSAGETYPE.LLVMPRE)
                    {
                        // Preprocessor runs print make-style dependency lines on stdout, which
                        // HandleDependency collects.
                        me_cl.HandleDependency(str_line);
                    }
                    str_line = str_output.ReadLine();
                }
            }
            catch (Exception e)
            {
                me_cl.OutputFinished = true;
                Console.Write(e.Message);

            }
            // The whole stdout text goes to the log file before waiting on the error worker.
            LogFile.LogMessage(string.Format("MC_ID:{0}，输出信息：{1}",me_cl.CurrnetID,output));
            //wait for the error processing to be done
            while (me_cl.ErrorFinished == false)
            {
                // Polls every 10 ms until ErrorProc is done, so mData and ErrorOutputStr are
                // complete before reporting.
                Thread.Sleep(10);
            }
            bool Locked = false;
            try
            {
                // The ref flag makes the finally block exit only a lock actually taken; holding it
                // keeps each process's report in one block and guards the shared counters.
                Monitor.Enter(Configuration.SafeVisitor, ref Locked);

                // Logs the command line, then stdout, then the collected stderr text.
                me_cl.LoggingHelper.LogMessage(Microsoft.Build.Framework.MessageImportance.High, "\r\n****" + me_cl.mProcess.StartInfo.FileName + " " + me_cl.mProcess.StartInfo.Arguments);
                me_cl.LoggingHelper.LogMessage(Microsoft.Build.Framework.MessageImportance.High, output);
                me_cl.LoggingHelper.LogMessage(Microsoft.Build.Framework.MessageImportance.High, me_cl.ErrorOutputStr);
                foreach (MessageData mdata in me_cl.mData)
                {
                    if (mdata.Type == "Error")
                    {
                        // The global counter caps reported errors at 50 across all controllers;
                        // later ones stay in mData but are not sent to MSBuild.
                        if (Configuration.ErrorCount < 50)
                        {
                            Configuration.ErrorCount++;
                            // Line and column are passed as both start and end of the span.
                            me_cl.LoggingHelper.LogError(string.Empty, mdata.Code.ToString(), string.Empty, mdata.FileName, mdata.Line, mdata.Column, mdata.Line, mdata.Column, mdata.Information); 
                        }
                    }
                    else
                    {
                        // Warnings have their own cap of 50.
                        if (Configuration.WarningCount < 50)
                        {
                            Configuration.WarningCount++;
                            me_cl.LoggingHelper.LogWarning(string.Empty, mdata.Code, string.Empty, mdata.FileName, mdata.Line, mdata.Column, mdata.Line, mdata.Column, mdata.Information);
                        }
                    }
                }
            }
            finally
            {
                if (Locked) Monitor.Exit(Configuration.SafeVisitor);
            }
            LogFile.LogMessage(string.Format("MC_ID:{0}输出线程处理完毕", me_cl.CurrnetID));
            // Set last, after all logging, so a caller checking it sees the report finished.
            me_cl.OutputFinished = true;


        }
        /// <summary>
        /// process the string that comes from the output stream
        /// </summary>
        protected void HandleOutput(TaskLoggingHelper log, string str_output)
        {
            if (str_output != null)
            {
                // Dump output is gathered into Configuration.SizeText line by line; other output
                // is logged with backslash paths under a lock on the logger.
                if (message == MESSAGETYPE.GCCDUMP)
                {
                    Configuration.SizeText += str_output+"\r\n";
                }
                else
                {
                    lock (log)
                    {
                        str_output = str_output.Replace('/', '\\');
                        log.LogMessage(Microsoft.Build.Framework.MessageImportance.High, str_output);
                    }
                }

            }
        }
        /// <summary>
        /// analysis the dependence file
        /// </summary>
        protected void HandleDependency(string strLine)
        {
            if (strLine == "")
            {
                return;
            }
            // Any line containing ".o" is treated as a new target line, split at its first colon.
            if (strLine.Contains(".o"))
            {
                target32 = strLine.Substring(0, strLine.IndexOf(':'));
                strLine = strLine.Substring(strLine.IndexOf(':') + 1).Trim();
            }
            if (target32 != "")
            {
                if (!Configuration.dependence.ContainsKey(target32))
                {
                    Configuration.dependence.Add(target32, new List<string>());
                }
                // Escaped spaces in paths ("my\ dir") become plain spaces.
                string pre = strLine.Replace("\\ ", " ");
                // Drops the trailing backslash that marks a continued line, then trims.
                if (pre.Length > 0 && pre[pre.Length - 1] == '\\')
                {
                    pre = pre.Substring(0, pre.Length - 1).Trim();
                }
                // Empty remainders and entries already in the target's list are skipped.
                if (pre != "" && !Configuration.dependence[target32].Contains(pre))
                {
                    Configuration.dependence[target32].Add(pre);
                }
            }
        }
        #endregion
    }
}
