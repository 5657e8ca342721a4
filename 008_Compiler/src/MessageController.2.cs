/*
 * Runs an external tool process, reads its standard error and standard output on two thread-pool
 * work items, and turns matching lines into MSBuild errors and warnings. The constructor picks the
 * error and warning regular expressions from the tool kind and the configured HRType, and those
 * patterns are static, so all instances share them. The error reader stores stderr lines raw and
 * parses them into MessageData entries. The output reader collects stdout and records preprocessor
 * dependencies. It then waits for the error reader and logs everything under a lock on
 * Configuration.SafeVisitor, and callers learn of completion by polling the two finished flags.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Text;

namespace Compiler
{
    /// <summary>
    /// Use one instance per process: construct it, set Encode if needed, call Run, then poll
    /// IsErrorFinished and IsOutputFinished. Collected messages reach the log only at the end of
    /// the output reader.
    /// </summary>
    public class MessageController
    {
        /// <summary>
        /// Static counter shared by all instances. Each constructor takes its current value as
        /// CurrnetID and then increments it, so the first controller gets 0 and the next gets 1;
        /// the ID only tags log lines.
        /// </summary>
        private static int mc_id = 0;

        /// <summary>
        /// Static flag raised by UserCancel; being static, it applies to every controller at once.
        /// </summary>
        public static bool mUserCancel = false;
        Process mProcess;
        /// <summary>
        /// Set by ErrorProc when it stops reading stderr, whether the stream ended or an exception
        /// stopped it. OutputProc spins on it before logging so that every parsed error is already
        /// in mData.
        /// </summary>
        bool ErrorFinished = false;
        /// <summary>
        /// Parsed messages for this process. Entries are added under a lock on
        /// Configuration.SafeVisitor because the handlers can run on both reader threads (HASM
        /// passes stdout lines to them too), and OutputProc reads the list under the same lock.
        /// </summary>
        List<MessageData> mData = new List<MessageData>();
        TaskLoggingHelper LoggingHelper;
        /// <summary>
        /// Raw stderr text kept for the final log block. ErrorProc appends to it only for the GCC
        /// and LLVM kinds, each line prefixed with CRLF and with '/' already turned into a
        /// backslash; for LLVM the extra line read into following is appended too.
        /// </summary>
        string _ErrorOutputStr = "";

        public string ErrorOutputStr
        {
            get { return _ErrorOutputStr; }
            set { _ErrorOutputStr = value; }
        }

        /// <summary>
        /// When true, both readers wrap the redirected stream's BaseStream in a UTF-8 StreamReader
        /// instead of using the process's own reader. The reader threads read it when they start,
        /// so set it before Run.
        /// </summary>
        public bool Encode = false;
        /// <summary>
        /// Set only by the four-argument constructor; ProcessExit signals it when the exit code is
        /// nonzero.
        /// </summary>
        AutoResetEvent terminate_event;
        /// <summary>
        /// Static, so every construction replaces the patterns for all live instances, and the most
        /// recently built controller decides how lines are matched from then on. GCCDUMP has no
        /// case in InitialRegex and leaves them as they were.
        /// </summary>
        static Regex errRegex = null;
        static Regex warRegex = null;

        bool OutputFinished = false;
        /// <summary>
        /// For LLVM, holds the stderr line read directly after each diagnostic. It is appended to
        /// the error message and cleared at the end of a handler call.
        /// </summary>
        string following = "";
        /// <summary>
        /// Becomes true once a line matches the error pattern, except GCCLINK lines containing
        /// warning; this class never sets it back to false.
        /// </summary>
        public bool CatchError = false;

        MESSAGETYPE message;

        public int CurrnetID;
        /// <summary>
        /// Target name from the most recent dependency line that contained .o. Continuation lines
        /// have no target of their own and are filed under it, so it must persist between
        /// HandleDependency calls.
        /// </summary>
        private string target32 = "";

        /// <summary>
        /// Leaves terminate_event null. ProcessExit calls Set on it for a nonzero exit code, so
        /// pair this form with Run(true), which does not attach the Exited handler.
        /// </summary>
        public MessageController(Process proc, MESSAGETYPE messagetype, TaskLoggingHelper log)
        {
            mProcess = proc;
            LoggingHelper = log;
            message = messagetype;
            CurrnetID = mc_id++;
            InitialRegex(messagetype);
        }

        public bool IsErrorFinished()
        {
            return ErrorFinished;
        }

        public bool IsOutputFinished()
        {
            return OutputFinished;
        }

        /// <summary>
        /// Process.ExitCode throws InvalidOperationException while the process is still running, so
        /// call this only after it has exited. Returns true only for exit code 0.
        /// </summary>
        public bool ProcessExitSucceed()
        {
            return mProcess.ExitCode == 0;
        }

        /// <summary>
        /// Same as the three-argument form plus the event that ProcessExit signals on a nonzero
        /// exit code.
        /// </summary>
        public MessageController(Process proc, MESSAGETYPE messagetype, TaskLoggingHelper log, AutoResetEvent result_event)
        {
            mProcess = proc;
            LoggingHelper = log;
            message = messagetype;
            terminate_event = result_event;
            CurrnetID = mc_id++;
            InitialRegex(messagetype);
        }

        /// <summary>
        /// Chooses the patterns by tool kind and, for EVMERIA, HRCO, HASM and HLINK, also by
        /// whether CompileOption.HRType is ESCC; HICP and the GCC and LLVM kinds use one pair
        /// regardless. Each pattern is compiled with RegexOptions.Compiled and stored in the static
        /// fields.
        /// </summary>
        private void InitialRegex(MESSAGETYPE messagetype)
        {
            switch (messagetype)
            {
                case MESSAGETYPE.HICP:
                    errRegex = new Regex("Error\\[\\\"(?<file>[^\\\"]*)\\\"\\][' ']*(?<line>(-*[0-9]+))[' ']*[\\t:]*(?<message>.*)",
                                            RegexOptions.Compiled);
                    break;
                case MESSAGETYPE.EVMERIA:
                    if (global::Configuration.CompileOption.HRType == "ESCC")
                    {
                        errRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ee]rror[\s]*[:]*[\s]*(?<message>.*)",
                                            RegexOptions.Compiled);
                        warRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ww]arning[\s]*[:]*[\s]*(?<message>.*)",
                                            RegexOptions.Compiled);
                    }
                    else
                    {
                        errRegex = new Regex("Error\\[(?<code>[0-9]*)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>(-*[0-9]+))[' ']*[:]*[' ']*(?<message>.*)",
                                            RegexOptions.Compiled);
                        warRegex = new Regex("Warning\\[(?<code>[0-9]+)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>[0-9]+)[' ']*[:][' ']*(?<message>.*)",
                                            RegexOptions.Compiled);
                    }
                    break;
                case MESSAGETYPE.HRCO:
                    if (global::Configuration.CompileOption.HRType == "ESCC")
                    {
                        errRegex = new Regex(@"(?i)ERROR\s*:\s*(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*\s*(?<message>.*)",
                                            RegexOptions.Compiled);
                        // Alternation: at each start position the path-shaped first branch is
                        // tried before the whole-line branch. When the first branch matches, the
                        // message group is empty; when the second matches, the file, line and
                        // column groups are empty.
                        warRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+\.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*|(?<message>.*(?i)warning.*)",
                                            RegexOptions.Compiled);
                    }
                    else
                    {
                        errRegex = new Regex("Error\\[(?<code>[0-9]*)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>(-*[0-9]+))[' ']*[\\t:]*(?<message>.*)",
                                            RegexOptions.Compiled);
                        warRegex = new Regex("Warning\\[(?<code>[0-9]+)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>(-*[0-9]+))[' ']*[:][' ']*(?<message>.*)",
                                            RegexOptions.Compiled);
                    }
                    break;
                case MESSAGETYPE.HASM:
                    if (global::Configuration.CompileOption.HRType == "ESCC")
                    {
                        errRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+\.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*|(?<message>.*(?i)error.*)",
                                            RegexOptions.Compiled);
                        warRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+\.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*|(?<message>.*(?i)warning.*)",
                                            RegexOptions.Compiled);
                    }
                    else
                    {
                        errRegex = new Regex("Error\\[(?<code>[0-9]*)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>(-*[0-9]+))[' ']*[\\t:]*(?<message>.*)",
                                            RegexOptions.Compiled);
                        warRegex = new Regex("Warning\\[(?<code>[0-9]+)\\][' ']*\\\"(?<file>[^\\\"]*)\\\"[' ']*(?<line>[0-9]+)[' ']*[:][' ']*(?<message>.*)",
                                            RegexOptions.Compiled);
                    }
                    break;
                case MESSAGETYPE.HLINK:

                    if (global::Configuration.CompileOption.HRType == "ESCC")
                    {
                        errRegex = new Regex(@"(?i)ERROR\s*:\s*(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*\s*(?<message>.*)",
                                            RegexOptions.Compiled);
                        warRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+\.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*|(?<message>.*(?i)warning.*)",
                                            RegexOptions.Compiled);
                    }
                    else
                    {
                        // Non-ESCC linker lines carry no location. The error pattern needs the
                        // exact word Error and the warning pattern accepts warning in any case,
                        // and the message is whatever follows any tabs, asterisks or colons.
                        errRegex = new Regex(@"Error[\t*:]*(?<message>.*)",
                                            RegexOptions.Compiled);
                        warRegex = new Regex(@"(?i)Warning[\t*:]*(?<message>.*)",
                                            RegexOptions.Compiled);
                    }
                    break;
                case MESSAGETYPE.GCC:
                case MESSAGETYPE.GCCPRE:
                    errRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ee]rror[\s]*[:]*[\s]*(?<message>.*)",
                                            RegexOptions.Compiled);
                    warRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ww]arning[\s]*[:]*[\s]*(?<message>.*)",
                                            RegexOptions.Compiled);
                    break;
                case MESSAGETYPE.GCCLINK:
                    // Link diagnostics: the file part only needs word characters on both sides of
                    // any one character, so names like a.o qualify. The warning pattern needs the
                    // literal lowercase warning: right before the message.
                    errRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[\w]+))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s]*[e]*[r]*[o]*[r]*[:](?<message>.*)",
                                            RegexOptions.Compiled);
                    warRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[\w]+))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s]*warning[:](?<message>.*)",
                                            RegexOptions.Compiled);
                    break;

                case MESSAGETYPE.LLVMPRE:
                case MESSAGETYPE.LLVM:
                    errRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ee]rror[\s]*[:]*[\s]*(?<message>.*)",
                                            RegexOptions.Compiled);
                    warRegex = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ww]arning[\s]*[:]*[\s]*(?<message>.*)",
                                            RegexOptions.Compiled);
                    break;
            }
        }

        /// <summary>
        /// Starts the process and queues ErrorProc and OutputProc with this instance as state, then
        /// returns at once. The value is 0 even when Start throws; in that case the exception is
        /// only written out and logged, the readers are never queued, and both finished flags stay
        /// false.
        /// </summary>
        public int Run(bool wait_for_exit)
        {
            try
            {
                if (!wait_for_exit)
                {
                    // ProcessExit is attached only when wait_for_exit is false, and Process raises
                    // Exited only when EnableRaisingEvents is true.
                    mProcess.Exited += new EventHandler(ProcessExit);
                }

                // StartInfo goes through ProcessInfo.Fit before Start, so whatever Fit changes
                // applies to this launch. Reading StandardError and StandardOutput later requires
                // both streams to be redirected by then.
                ProcessInfo.Fit(mProcess.StartInfo);
                mProcess.Start();
                // Both pipes are drained at the same time. Reading one to the end before the other
                // could stall a child that fills the other pipe's buffer.
                ThreadPool.QueueUserWorkItem(new WaitCallback(ErrorProc), this);
                ThreadPool.QueueUserWorkItem(new WaitCallback(OutputProc), this);
            }
            catch (Exception ex)
            {
                Console.Write(ex.StackTrace);
                LogFile.LogException(ex);
            }

            return 0;
        }

        /// <summary>
        /// Logs the controller ID and the exit code, and signals terminate_event only when the exit
        /// code is nonzero. Exceptions are written out and logged, not rethrown.
        /// </summary>
        private void ProcessExit(object sender, EventArgs e)
        {
            try
            {
                LogFile.LogMessage(string.Format("MC_ID:{0}进程结束，返回码:{1}", CurrnetID, mProcess.ExitCode));
                if (mProcess.ExitCode != 0)
                    terminate_event.Set();
            }
            catch (Exception ex)
            {
                Console.Write(ex.StackTrace);
                LogFile.LogException(ex);
            }
        }

        /// <summary>
        /// Stderr reader run on a pool thread. Each line is stored raw, slash-converted, added to
        /// ErrorOutputStr for GCC and LLVM, then parsed by the handler chosen from HRType. The loop
        /// ends at end of stream or on the first exception, and ErrorFinished is set in both cases.
        /// </summary>
        static void ErrorProc(Object stateInfo)
        {
            MessageController mc = (MessageController)stateInfo;
            string strLine = "";
            try
            {
                StreamReader outputStream = null;
                if (mc.Encode)
                {
                    outputStream = new StreamReader(mc.mProcess.StandardError.BaseStream, Encoding.UTF8);
                }
                else
                {
                    outputStream = mc.mProcess.StandardError;
                }

                while ((strLine = outputStream.ReadLine()) != null)
                {
                    string arguments = mc.mProcess.StartInfo.Arguments;
                    // Raw lines go into the shared Configuration.Error dictionary keyed by the
                    // command-line arguments, before any conversion. Two processes started with
                    // identical arguments share one list.
                    if (!Configuration.Error.ContainsKey(arguments))
                    {
                        Configuration.Error.Add(arguments, new List<string>());
                    }
                    Configuration.Error[arguments].Add(strLine);
                    // Every '/' becomes a backslash before matching, so the patterns only handle
                    // backslash paths; for example, src/a.c:3: error becomes src\a.c:3: error.
                    strLine = strLine.Replace('/', '\\');
                    if (mc.message == MESSAGETYPE.GCC || mc.message == MESSAGETYPE.GCCPRE || mc.message == MESSAGETYPE.GCCLINK || mc.message == MESSAGETYPE.LLVM || mc.message == MESSAGETYPE.LLVMPRE)
                    {
                        mc.ErrorOutputStr += "\r\n" + strLine;
                    }
                    // For LLVM the next line is consumed here. It goes into ErrorOutputStr and,
                    // through following, into the message of a matching error, but it is not
                    // stored in Configuration.Error and is not parsed itself. At end of stream
                    // ReadLine returns null and only CRLF is appended.
                    if (mc.message == MESSAGETYPE.LLVM)
                    {
                        mc.following = outputStream.ReadLine();
                        mc.ErrorOutputStr += "\r\n" + mc.following;
                    }

                    if (global::Configuration.CompileOption.HRType == "ESCC")
                        mc.ESHandleError(mc.LoggingHelper, strLine, mc.message, mc.terminate_event);
                    else
                        mc.HandleError(mc.LoggingHelper, strLine, mc.message, mc.terminate_event);
                }
            }
            catch (Exception ex)
            {
                // The flag is raised here and again below so that OutputProc's wait ends even
                // after a failure; reading does not resume.
                mc.ErrorFinished = true;
                Console.Write(ex.Message);
                LogFile.LogException(ex);
            }

            LogFile.LogMessage(string.Format("MC_ID:{0}错误线程处理完毕", mc.CurrnetID));
            mc.ErrorFinished = true;
        }

        /// <summary>
        /// Parses one line for the non-ESCC configuration: keyword filters first, then the error
        /// pattern, and the warning pattern only if that fails or the line is a GCCLINK warning. A
        /// match adds one MessageData. An exception, such as int.Parse failing on a line like --5
        /// in the HICP, HASM, EVMERIA or HRCO cases, is written to the console and the line is
        /// dropped.
        /// </summary>
        protected void HandleError(TaskLoggingHelper log, string str_line, MESSAGETYPE message_type, AutoResetEvent terminate_event)
        {
            try
            {
                // A line must mention error or warning, in any case, to go further; compiling a.c,
                // for example, returns at once.
                if (!str_line.ToLower().Contains("error") && !str_line.ToLower().Contains("warning"))
                {
                    return;
                }
                // Summary lines such as 0 errors, 2 warnings contain both plural words and are
                // skipped, so they are not reported as diagnostics.
                if (str_line.ToLower().Contains("errors") && str_line.ToLower().Contains("warnings"))
                {
                    return;
                }

                Match match = errRegex.Match(str_line);
                // For GCCLINK, a line containing lowercase warning goes to the warning branch even
                // when the error pattern matched.
                bool gccWarning = message_type == MESSAGETYPE.GCCLINK && str_line.Contains("warning");
                if (match.Success && !gccWarning)
                {
                    CatchError = true;
                    int line = 0;
                    int column = 0;
                    string fileName = "";
                    switch (message_type)
                    {
                        case MESSAGETYPE.HICP:
                        case MESSAGETYPE.HASM:
                            // Line numbers of 0 or below are reported as 1, so -3 or 0 gives 1 and
                            // 15 gives 15. HICP and HASM errors carry no code and column 0.
                            line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                            fileName = match.Result("${file}");
                            fileName = fileName.Replace('/', '\\');
                            lock (Configuration.SafeVisitor)
                            {
                                mData.Add(new MessageData("Error", fileName, line, 0, match.Result("${message}"), string.Empty));
                            }
                            break;
                        case MESSAGETYPE.EVMERIA:
                        case MESSAGETYPE.HRCO:
                            line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                            fileName = match.Result("${file}");
                            fileName = fileName.Replace('/', '\\');
                            lock (Configuration.SafeVisitor)
                            {
                                mData.Add(new MessageData("Error", fileName, line, 0, match.Result("${message}"), match.Result("${code}")));
                            }
                            break;
                        case MESSAGETYPE.HLINK:
                            lock (Configuration.SafeVisitor)
                            {
                                mData.Add(new MessageData("Error", Configuration.targetFile, 0, 0, match.Result("${message}"), match.Result("${code}")));
                            }
                            break;
                        case MESSAGETYPE.GCC:
                        case MESSAGETYPE.GCCPRE:
                        case MESSAGETYPE.GCCLINK:
                        case MESSAGETYPE.LLVMPRE:
                        case MESSAGETYPE.LLVM:
                            // The inner try keeps partial results. For a.c:12: error: x the line
                            // is 12 and the column text is empty, so int.Parse throws and column
                            // stays 0; if the line is missing too, both stay 0.
                            try
                            {
                                line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                                column = int.Parse(match.Result("${column}")) > 0 ? int.Parse(match.Result("${column}")) : 1;
                            }
                            catch (Exception) { }
                            fileName = match.Result("${file}");
                            lock (Configuration.SafeVisitor)
                            {
                                // For LLVM, the line read after the diagnostic is added as a
                                // second line of the message.
                                mData.Add(new MessageData("Error", fileName, line, column, message_type == MESSAGETYPE.LLVM ? string.Format("{0}\r\n{1}", match.Result("${message}"), following) : match.Result("${message}"), string.Empty));
                            }
                            break;
                    }
                }
                else
                {
                    match = warRegex.Match(str_line);
                    if (match.Success)
                    {
                        int line = 0;
                        int column = 0;
                        string fileName = "";
                        switch (message_type)
                        {
                            // HICP warnings match but are not stored, and HASM below does the
                            // same.
                            case MESSAGETYPE.HICP:
                                break;
                            case MESSAGETYPE.EVMERIA:
                                line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                                fileName = match.Result("${file}");
                                fileName = fileName.Replace('/', '\\');
                                lock (Configuration.SafeVisitor)
                                {
                                    mData.Add(new MessageData("Warning", fileName, line, 0, match.Result("${message}").Trim(), match.Result("${code}")));
                                }
                                break;
                            case MESSAGETYPE.HRCO:
                                line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                                fileName = match.Result("${file}");
                                fileName = fileName.Replace('/', '\\');
                                lock (Configuration.SafeVisitor)
                                {
                                    mData.Add(new MessageData("Warning", fileName, line, 0, match.Result("${message}").Trim(), match.Result("${code}")));
                                }
                                break;
                            case MESSAGETYPE.HASM:
                                break;
                            case MESSAGETYPE.HLINK:
                                lock (Configuration.SafeVisitor)
                                {
                                    mData.Add(new MessageData("Warning", Configuration.targetFile, 0, 0, match.Result("${message}").Trim(), match.Result("${code}")));
                                }
                                break;
                            case MESSAGETYPE.GCC:
                            case MESSAGETYPE.GCCPRE:
                            case MESSAGETYPE.GCCLINK:
                            case MESSAGETYPE.LLVMPRE:
                            case MESSAGETYPE.LLVM:
                                try
                                {
                                    line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                                    column = int.Parse(match.Result("${column}")) > 0 ? int.Parse(match.Result("${column}")) : 1;
                                }
                                catch (Exception) { }
                                fileName = match.Result("${file}");
                                lock (Configuration.SafeVisitor)
                                {
                                    mData.Add(new MessageData("Warning", fileName, line, column, match.Result("${message}").Trim(), string.Empty));
                                }
                                break;
                        }
                    }
                }
                // Cleared once a line has been handled; the early returns above leave it as it is.
                following = "";
            }
            catch (Exception ex) { Console.Write(ex.Message); }

        }

        /// <summary>
        /// ESCC counterpart of HandleError, with the same filters and branches. Its GCCLINK warning
        /// test ignores case. For HICP, HASM, EVMERIA and HRCO, an empty line group leaves line at
        /// 0 instead of throwing, since several ESCC patterns make the line optional.
        /// </summary>
        protected void ESHandleError(TaskLoggingHelper log, string str_line, MESSAGETYPE message_type, AutoResetEvent terminate_event)
        {
            try
            {
                if (!str_line.ToLower().Contains("error") && !str_line.ToLower().Contains("warning"))
                {
                    return;
                }
                if (str_line.ToLower().Contains("errors") && str_line.ToLower().Contains("warnings"))
                {
                    return;
                }
                string sLine = "";
                Match match = errRegex.Match(str_line);
                bool gccWarning = message_type == MESSAGETYPE.GCCLINK && str_line.ToLower().Contains("warning");
                if (match.Success && !gccWarning)
                {
                    CatchError = true;
                    int line = 0;
                    int column = 0;
                    string fileName = "";
                    switch (message_type)
                    {
                        case MESSAGETYPE.HICP:
                        case MESSAGETYPE.HASM:
                            sLine = match.Result("${line}");
                            if (sLine != "")
                            {
                                line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                            }
                            fileName = match.Result("${file}");
                            fileName = fileName.Replace('/', '\\');
                            lock (Configuration.SafeVisitor)
                            {
                                mData.Add(new MessageData("Error", fileName, line, 0, match.Result("${message}"), string.Empty));
                            }
                            break;
                        case MESSAGETYPE.EVMERIA:
                            sLine = match.Result("${line}");
                            if (sLine != "")
                            {
                                line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                            }
                            fileName = match.Result("${file}");
                            fileName = fileName.Replace('/', '\\');
                            sLine = "";
                            lock (Configuration.SafeVisitor)
                            {
                                mData.Add(new MessageData("Error", fileName, line, 0, match.Result("${message}"), match.Result("${code}")));
                            }
                            break;
                        case MESSAGETYPE.HRCO:
                            sLine = match.Result("${line}");
                            if (sLine != "")
                            {
                                line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                            }
                            fileName = match.Result("${file}");
                            fileName = fileName.Replace('/', '\\');
                            sLine = "";
                            lock (Configuration.SafeVisitor)
                            {
                                mData.Add(new MessageData("Error", fileName, line, 0, match.Result("${message}"), match.Result("${code}")));
                            }
                            break;
                        case MESSAGETYPE.HLINK:
                            lock (Configuration.SafeVisitor)
                            {
                                mData.Add(new MessageData("Error", Configuration.targetFile, 0, 0, match.Result("${message}"), match.Result("${code}")));
                            }
                            break;
                        case MESSAGETYPE.GCC:
                        case MESSAGETYPE.GCCPRE:
                        case MESSAGETYPE.GCCLINK:
                        case MESSAGETYPE.LLVMPRE:
                        case MESSAGETYPE.LLVM:
                            try
                            {
                                line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                                column = int.Parse(match.Result("${column}")) > 0 ? int.Parse(match.Result("${column}")) : 1;
                            }
                            catch (Exception) { }
                            fileName = match.Result("${file}");
                            lock (Configuration.SafeVisitor)
                            {
                                mData.Add(new MessageData("Error", fileName, line, column, message_type == MESSAGETYPE.LLVM ? string.Format("{0}\r\n{1}", match.Result("${message}"), following) : match.Result("${message}"), string.Empty));
                            }
                            break;
                    }
                }
                else
                {
                    match = warRegex.Match(str_line);
                    if (match.Success)
                    {
                        int line = 0;
                        int column = 0;
                        string fileName = "";
                        switch (message_type)
                        {
                            case MESSAGETYPE.HICP:
                                break;
                            case MESSAGETYPE.EVMERIA:
                                sLine = match.Result("${line}");
                                if (sLine != "")
                                {
                                    line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                                }
                                fileName = match.Result("${file}");
                                fileName = fileName.Replace('/', '\\');
                                sLine = "";
                                lock (Configuration.SafeVisitor)
                                {
                                    mData.Add(new MessageData("Warning", fileName, line, 0, match.Result("${message}").Trim(), match.Result("${code}")));
                                }
                                break;
                            case MESSAGETYPE.HRCO:
                                sLine = match.Result("${line}");
                                if (sLine != "")
                                {
                                    line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                                }
                                fileName = match.Result("${file}");
                                fileName = fileName.Replace('/', '\\');
                                sLine = "";
                                lock (Configuration.SafeVisitor)
                                {
                                    mData.Add(new MessageData("Warning", fileName, line, 0, match.Result("${message}").Trim(), match.Result("${code}")));
                                }
                                break;
                            case MESSAGETYPE.HASM:
                                break;
                            case MESSAGETYPE.HLINK:
                                lock (Configuration.SafeVisitor)
                                {
                                    mData.Add(new MessageData("Warning", Configuration.targetFile, 0, 0, match.Result("${message}").Trim(), match.Result("${code}")));
                                }
                                break;
                            case MESSAGETYPE.GCC:
                            case MESSAGETYPE.GCCPRE:
                            case MESSAGETYPE.GCCLINK:
                            case MESSAGETYPE.LLVMPRE:
                            case MESSAGETYPE.LLVM:
                                try
                                {
                                    line = int.Parse(match.Result("${line}")) > 0 ? int.Parse(match.Result("${line}")) : 1;
                                    column = int.Parse(match.Result("${column}")) > 0 ? int.Parse(match.Result("${column}")) : 1;
                                }
                                catch (Exception) { }
                                fileName = match.Result("${file}");
                                lock (Configuration.SafeVisitor)
                                {
                                    mData.Add(new MessageData("Warning", fileName, line, column, match.Result("${message}").Trim(), string.Empty));
                                }
                                break;
                        }
                    }
                }
                following = "";
            }
            catch (Exception ex) { Console.Write(ex.Message); }

        }

        /// <summary>
        /// Stdout reader and final reporter. It gathers all output into outputstr, passes HASM
        /// lines containing Error to the handlers and GCCPRE or LLVMPRE lines to HandleDependency.
        /// It then waits for ErrorFinished and writes the command line, stdout, stderr text and
        /// parsed messages to the MSBuild log.
        /// </summary>
        static void OutputProc(Object stateInfo)
        {
            MessageController mc = (MessageController)stateInfo;
            string strLine = "";
            string outputstr = "";
            try
            {

                StreamReader outputStream = null;
                if (mc.Encode)
                {
                    outputStream = new StreamReader(mc.mProcess.StandardOutput.BaseStream, Encoding.UTF8);
                }
                else
                {
                    outputStream = mc.mProcess.StandardOutput;
                }
                while ((strLine = outputStream.ReadLine()) != null)
                {
                    outputstr += "\r\n" + strLine;
                    // For HASM, stdout lines with the exact text Error are parsed too, on this
                    // thread. This is why mData is only added to under a lock.
                    if (mc.message == MESSAGETYPE.HASM && strLine.Contains("Error"))
                        if (global::Configuration.CompileOption.HRType == "ESCC")
                            mc.ESHandleError(mc.LoggingHelper, strLine, mc.message, mc.terminate_event);
                        else
                            mc.HandleError(mc.LoggingHelper, strLine, mc.message, mc.terminate_event);
                    // In dependency mode each stdout line goes to HandleDependency, which keeps
                    // the current target between calls.
                    if (mc.message == MESSAGETYPE.GCCPRE || mc.message == MESSAGETYPE.LLVMPRE)
                        mc.HandleDependency(strLine);
                }
            }
            catch (Exception ex)
            {
                // There is no return here. A read failure marks output finished early but still
                // falls through to the wait and logging below, so collected messages are still
                // reported.
                mc.OutputFinished = true;
                Console.Write(ex.Message);
            }
            LogFile.LogMessage(string.Format("MC_ID:{0}，输出信息：{1}", mc.CurrnetID, outputstr));
            // Polls every 10 ms until the stderr reader is done, so mData and ErrorOutputStr are
            // complete before logging.
            while (mc.ErrorFinished == false)
            {
                Thread.Sleep(10);
            }
            // The lock keeps the blocks of controllers running in parallel from interleaving in
            // the log, and it guards the shared counters.
            lock (Configuration.SafeVisitor)
            {
                mc.LoggingHelper.LogMessage(MessageImportance.High, "\r\n****" + mc.mProcess.StartInfo.FileName + " " + mc.mProcess.StartInfo.Arguments);
                mc.LoggingHelper.LogMessage(MessageImportance.High, outputstr);
                mc.LoggingHelper.LogMessage(MessageImportance.High, mc.ErrorOutputStr);
                foreach (MessageData md in mc.mData)
                {
                    if (md.Type == "Error")
                    {
                        // Errors and warnings are each capped at 50 across all controllers through
                        // the shared Configuration counters. With ErrorCount at 48, only the next
                        // two errors are logged, and the rest are dropped without being counted.
                        if (Configuration.ErrorCount < 50)
                        {
                            Configuration.ErrorCount++;
                            mc.LoggingHelper.LogError(string.Empty,//subcategory 
                                                        md.Code.ToString(),
                                                        string.Empty,//helpFile
                                                        md.FileName,
                                                        md.Line,
                                                        md.Column,
                                                        md.Line,
                                                        md.Column,
                                                        md.Information);
                        }
                    }
                    else
                    {
                        if (Configuration.WarningCount < 50)
                        {
                            Configuration.WarningCount++;
                            mc.LoggingHelper.LogWarning(string.Empty,//subcategory
                                                        md.Code,
                                                        string.Empty,//helpFile
                                                        md.FileName,
                                                        md.Line,
                                                        md.Column,
                                                        md.Line,
                                                        md.Column,
                                                        md.Information);
                        }
                    }
                }
            }

            LogFile.LogMessage(string.Format("MC_ID:{0}输出线程处理完毕", mc.CurrnetID));
            mc.OutputFinished = true;
        }

        /// <summary>
        /// Handles one line of tool output. GCCDUMP text is accumulated into Configuration.SizeText
        /// with CRLF; any other line is slash-converted and logged at high importance under a lock
        /// on the logger. A null line is ignored.
        /// </summary>
        protected void HandleOutput(TaskLoggingHelper log, string str_output)
        {
            if (str_output != null)
            {
                if (message == MESSAGETYPE.GCCDUMP)
                {
                    Configuration.SizeText = Configuration.SizeText + str_output + "\r\n";
                }
                else
                {
                    lock (log)
                    {
                        str_output = str_output.Replace('/', '\\');
                        log.LogMessage(MessageImportance.High, str_output);
                    }
                }
            }
        }

        /// <summary>
        /// Only raises the static flag and does not stop any running process.
        /// </summary>
        static public void UserCancel()
        {
            mUserCancel = true;
        }
        /// <summary>
        /// 解析GCC预处理的依赖关系
        /// 获得每个.o所依赖的源文件，包括所引用的.h文件
        /// </summary>
        protected void HandleDependency(string strLine)
        {
            // Empty lines carry no dependency and are skipped.
            if (strLine == "")
                return;

            // A line containing .o starts a new target taken from the text before the first colon.
            // For main.o: main.c inc\a.h \ the target is main.o, and the rest after trimming is
            // main.c inc\a.h \.
            if (strLine.Contains(".o"))
            {
                target32 = strLine.Substring(0, strLine.IndexOf(':'));
                strLine = strLine.Substring(strLine.IndexOf(':') + 1).Trim();
            }
            // Lines seen before any target are dropped. Each remaining line is stored as one entry
            // rather than split into files, so the example above is kept as the single string
            // main.c inc\a.h.
            if (target32 != "")
            {
                if (!Configuration.dependence.ContainsKey(target32))
                    Configuration.dependence.Add(target32, new List<string>());
                // Make escapes spaces in file names as backslash-space, and those are turned back
                // into plain spaces.
                string dependFileName = strLine.Replace(@"\ ", " ");
                // A trailing backslash marks a continued rule, so it is removed and the line
                // trimmed; without one the line is kept untrimmed.
                if (dependFileName.Length > 0 && dependFileName[dependFileName.Length - 1] == '\\')
                    dependFileName = dependFileName.Substring(0, dependFileName.Length - 1).Trim();
                // Entries already listed for the target are not added again, and an entry left
                // empty is skipped; a line holding only a backslash, for example, adds nothing.
                if (dependFileName != "" && !Configuration.dependence[target32].Contains(dependFileName))
                    Configuration.dependence[target32].Add(dependFileName);
            }
        }

        /// <summary>
        /// Tool kinds. GCCDUMP has no case in InitialRegex or in the handlers and is checked only
        /// by HandleOutput.
        /// </summary>
        public enum MESSAGETYPE
        {
            HICP,
            EVMERIA,
            HRCO,
            HASM,
            HLINK,
            GCC,
            GCCPRE,
            GCCDUMP,
            GCCLINK,
            LLVMPRE,
            LLVM
        }

        /// <summary>
        /// One parsed diagnostic, created by the handlers and turned into an MSBuild error or
        /// warning by OutputProc.
        /// </summary>
        public class MessageData
        {
            public MessageData(string Type, string FileName, int Line, int Column, string Information, string Code)
            {
                this.Type = Type;
                // Doubled backslashes are collapsed and slashes converted, so "src//a.c" and
                // "src\\a.c" both become "src\a.c" ("src/a.c" off Windows).
                this.FileName = ErrorInfo.NormalizePath(FileName);
                this.Column = Column;
                this.Line = Line;
                this.Information = Information;
                this.Code = Code;
            }
            /// <summary>
            /// Holds Error or Warning; OutputProc logs anything other than Error as a warning.
            /// </summary>
            public string Type;
            public string FileName;
            public int Column;
            /// <summary>
            /// Line and Column are 0 when unknown, as for linker messages or failed parses. Line
            /// numbers of 0 or below taken from the tool text are raised to 1, and GCC and LLVM
            /// columns are raised the same way.
            /// </summary>
            public int Line;
            public string Information;
            /// <summary>
            /// Filled from match.Result("${code}") for EVMERIA, HRCO and HLINK, and string.Empty
            /// for HICP, HASM, GCC and LLVM messages.
            /// </summary>
            public string Code;
        }
    }
}
