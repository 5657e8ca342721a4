using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Build.Utilities;

namespace Compiler
{
    /// <summary>
    /// What to run and how to read it: the tool, its arguments, its working folder, the readers of
    /// its standard output and standard error (null: the lines are queued in OutputQ/ErrorQ), and
    /// the callback that prints the result once the process has exited and both streams are read.
    /// </summary>
    public class ProcessInfo
    {
        public string Exe;
        public string Arguments;
        public string WorkDir;
        public MessageProc OutputProc;
        public MessageProc ErrorProc;
        public MessagePrint Print;

        public ProcessInfo(string exe, string args, string workDir, MessageProc outProc, MessageProc errProc, MessagePrint print)
        {
            Exe = exe;
            Arguments = args;
            WorkDir = workDir;
            OutputProc = outProc;
            ErrorProc = errProc;
            Print = print;
        }

        /// <summary>
        /// The tasks build Windows command lines ("C:\tools\gcc.exe", -o "out\a.o"). On Windows this
        /// does nothing. Elsewhere the backslashes in the program, the working folder and the
        /// arguments become '/', except a backslash that escapes a quote; file names are otherwise
        /// kept, so a tool that the code calls "x.exe" is a file of that name (a script with a
        /// shebang, or a managed program, both of which Mono starts).
        /// </summary>
        public static void Fit(ProcessStartInfo si)
        {
            if (Path.DirectorySeparatorChar == '\\')
                return;
            if (!string.IsNullOrEmpty(si.FileName))
                si.FileName = si.FileName.Replace('\\', '/');
            if (!string.IsNullOrEmpty(si.WorkingDirectory))
            {
                si.WorkingDirectory = si.WorkingDirectory.Replace('\\', '/');
                if (!Directory.Exists(si.WorkingDirectory))
                    si.WorkingDirectory = "";
            }
            if (!string.IsNullOrEmpty(si.Arguments))
            {
                StringBuilder sb = new StringBuilder(si.Arguments.Length);
                string a = si.Arguments;
                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i] == '\\' && !(i + 1 < a.Length && a[i + 1] == '"'))
                        sb.Append('/');
                    else
                        sb.Append(a[i]);
                }
                si.Arguments = sb.ToString();
            }
        }
    }

    /// <summary>
    /// One tool run whose standard output and standard error are read on their own threads. The
    /// process is created by Initialize and started by the subclass (SyncProcess, AsyncProcess);
    /// Execute then starts the readers. IsExited is true once the process has exited and both
    /// streams are read, and calls Print once.
    /// </summary>
    public class CProcess : IProcess
    {
        public Process iProcess;
        public ProcessInfo Info;
        public Queue<string> OutputQ = new Queue<string>();
        public Queue<string> ErrorQ = new Queue<string>();
        public volatile bool OutputFinished = false;
        public volatile bool ErrorFinished = false;
        protected bool started = false;
        private bool printed = false;
        private readonly List<string> outputLines = new List<string>();
        private readonly List<string> errorLines = new List<string>();

        public CProcess()
        {
        }

        public int Initialize(ProcessInfo info)
        {
            Info = info;
            iProcess = new Process();
            iProcess.StartInfo.FileName = info.Exe;
            iProcess.StartInfo.Arguments = info.Arguments ?? "";
            iProcess.StartInfo.WorkingDirectory = info.WorkDir ?? "";
            iProcess.StartInfo.UseShellExecute = false;
            iProcess.StartInfo.CreateNoWindow = true;
            iProcess.StartInfo.RedirectStandardOutput = true;
            iProcess.StartInfo.RedirectStandardError = true;
            ProcessInfo.Fit(iProcess.StartInfo);
            return Constants.S_OK;
        }

        /// <summary>
        /// Starts the two readers; the process must already be started. A reader given in the
        /// ProcessInfo receives this object; otherwise the lines go to OutputQ/ErrorQ.
        /// </summary>
        public int Execute()
        {
            started = true;
            StartReader(Info.OutputProc, false);
            StartReader(Info.ErrorProc, true);
            return Constants.S_OK;
        }

        private void StartReader(MessageProc proc, bool error)
        {
            Thread t = new Thread(() =>
            {
                try
                {
                    if (proc != null)
                    {
                        proc(this);
                    }
                    else
                    {
                        StreamReader reader = error ? iProcess.StandardError : iProcess.StandardOutput;
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            lock (this)
                            {
                                if (error) ErrorQ.Enqueue(line); else OutputQ.Enqueue(line);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Utils.LogException(e);
                }
                finally
                {
                    if (error) ErrorFinished = true; else OutputFinished = true;
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public int ReadStandardOutput(out string[] output)
        {
            lock (this) { output = OutputQ.ToArray(); }
            return Constants.S_OK;
        }

        public int ReadStandardError(out string[] error)
        {
            lock (this) { error = ErrorQ.ToArray(); }
            return Constants.S_OK;
        }

        public int ExePre()
        {
            return Constants.S_OK;
        }

        public int ExePost()
        {
            return Constants.S_OK;
        }

        public bool IsExited()
        {
            if (!started)
            {
                OutputFinished = ErrorFinished = true;
            }
            else
            {
                try
                {
                    if (!iProcess.HasExited)
                        return false;
                }
                catch (InvalidOperationException)
                {
                    // never started
                }
                if (!(OutputFinished && ErrorFinished))
                    return false;
            }
            bool print = false;
            lock (this)
            {
                if (!printed)
                {
                    printed = true;
                    print = true;
                    outputLines.AddRange(OutputQ);
                    errorLines.AddRange(ErrorQ);
                }
            }
            if (print && Info != null && Info.Print != null)
                Info.Print(this);
            return true;
        }

        /// <summary>
        /// The command line and what the tool wrote, for the build log. The queues are left as
        /// they are, for the Print callback to parse.
        /// </summary>
        public string PrintStandardOuputError()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(iProcess.StartInfo.FileName).Append(' ').Append(iProcess.StartInfo.Arguments);
            lock (this)
            {
                foreach (string l in (printed ? (IEnumerable<string>)outputLines : OutputQ)) sb.Append("\r\n").Append(l);
                foreach (string l in (printed ? (IEnumerable<string>)errorLines : ErrorQ)) sb.Append("\r\n").Append(l);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// A tool run started by Execute and waited for by the pools in Utils (IsExited).
    /// </summary>
    public class AsyncProcess : CProcess
    {
        public TaskLoggingHelper Log;

        public AsyncProcess(ProcessInfo info)
        {
            this.Initialize(info);
        }

        /// <summary>
        /// Starts the process and its readers. 0 when started; otherwise the failure is logged and
        /// a non-zero code is returned.
        /// </summary>
        public new int Execute()
        {
            try
            {
                iProcess.Start();
                base.Execute();
                return Constants.S_OK;
            }
            catch (Exception e)
            {
                Utils.LogException(e);
                if (Log != null)
                    Log.LogMessage(Microsoft.Build.Framework.MessageImportance.High, iProcess.StartInfo.FileName + ": " + e.Message);
                return Constants.E_FALSE;
            }
        }
    }
}
