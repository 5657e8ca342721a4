using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Build.Utilities;

namespace Compiler
{
    /// <summary>
    /// What the HR 8-bit compile tasks (EVMERIA, HRCO, HASM) share: the option names from the
    /// Configure\compiler table (with the tool's own flag when the table has no entry), and the run
    /// of a tool through MessageController as HicpParallel and HLINK do it.
    /// </summary>
    internal static class HRTool
    {
        /// <summary>
        /// The option's paraname from the table read by Configuration.ReadOption, else fallback.
        /// </summary>
        public static string Para(string option, string fallback)
        {
            Configuration.Options op = Configuration.SearchOptions(option);
            return op != null && !string.IsNullOrEmpty(op.paraname) ? op.paraname : fallback;
        }

        /// <summary>
        /// True when the project value is "True", or, with no value, when the table's default is.
        /// </summary>
        public static bool On(string value, string option)
        {
            Configuration.Options op = Configuration.SearchOptions(option);
            return Configuration.InputSwitch(value, op != null ? op.defaultval : Configuration.Switch.Off);
        }

        /// <summary>
        /// "\"<dir>\<proc>.ini\" " behind -ini when the processor map exists, else "".
        /// </summary>
        public static string Ini(string processorDir)
        {
            string ini = processorDir + "\\" + Configuration.processor + ".ini";
            return File.Exists(ini) ? "-ini\"" + ini + "\" " : "";
        }

        /// <summary>
        /// A tool process as HicpParallel and HLINK set it up (no window, both streams read).
        /// </summary>
        public static Process Create(string exe, string arguments, string workDir)
        {
            Process p = new Process();
            p.StartInfo.FileName = exe;
            p.StartInfo.Arguments = arguments;
            p.StartInfo.WorkingDirectory = workDir;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardOutput = true;
            return p;
        }

        /// <summary>
        /// Runs the processes at once, each watched by a MessageController of the given type, and
        /// waits until all have exited and their messages are logged. True when every one exited
        /// with 0. A tool that is missing is logged as an error and nothing is started.
        /// </summary>
        public static bool RunAll(List<Process> processes, MessageController.MESSAGETYPE type, TaskLoggingHelper log, string name)
        {
            foreach (Process p in processes)
            {
                if (!File.Exists(p.StartInfo.FileName))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, p.StartInfo.FileName + Message.DONOTEXIST);
                    }
                    return false;
                }
            }
            List<MessageController> controllers = new List<MessageController>();
            foreach (Process p in processes)
            {
                log.LogMessage(Microsoft.Build.Framework.MessageImportance.High, "---" + name + "---" + p.StartInfo.Arguments + "------");
                LogFile.LogMessage(string.Format("启动---{0}---{1}", name, p.StartInfo.Arguments));
                MessageController mc = new MessageController(p, type, log);
                controllers.Add(mc);
                mc.Run(true);
            }
            bool ok = true;
            for (int i = 0; i < processes.Count; i++)
            {
                while (Started(processes[i]) && !(controllers[i].IsErrorFinished() & controllers[i].IsOutputFinished()))
                    Thread.Sleep(10);
                try
                {
                    processes[i].WaitForExit();
                    if (processes[i].ExitCode != 0)
                    {
                        LogFile.LogMessage(string.Format("{0}执行失败，返回码{1}", name, processes[i].ExitCode));
                        ok = false;
                    }
                }
                catch (Exception e)
                {
                    // Not started (MessageController logs the reason).
                    LogFile.LogException(e);
                    ok = false;
                }
            }
            return ok && !log.HasLoggedErrors;
        }

        private static bool Started(Process p)
        {
            try { return p.Id != 0; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// True when output is missing or older than any of the inputs.
        /// </summary>
        public static bool Stale(string output, params string[] inputs)
        {
            if (!File.Exists(output))
                return true;
            DateTime t = File.GetLastWriteTime(output);
            foreach (string i in inputs)
                if (File.GetLastWriteTime(i) > t)
                    return true;
            return false;
        }
    }
}
