/*
 * Builds a static archive from the project's compiled objects as an MSBuild task, then optionally
 * strips debug information from it. Execute deletes any old archive, runs the archiver with the
 * argument string from GetParameters, and, if RemoveDebugSymbol is "True", runs strip on the
 * result. Each process reports back through Print, which turns error-stream lines into MSBuild
 * warnings and errors. The per-build warning and error counters in Configuration are shared with
 * Print. Success is judged by whether any error was logged, not by the process exit code.
 * Util.EndCompiling runs on every exit path.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using Microsoft.Build.Framework;
using System.Text.RegularExpressions;
using Configuration;

namespace Compiler
{
    public class ES32GenLib : Microsoft.Build.Utilities.Task
    {
        /// <summary>
        /// Set to 1 on success and 0 on any failure or exception, and exposed to MSBuild as an
        /// output.
        /// </summary>
        [Output]
        public int continueSwitch { get; private set; }
        /// <summary>
        /// Compared against the exact string "True", so "true" or "TRUE" skips the strip step.
        /// </summary>
        public string RemoveDebugSymbol { get; set; }
        public override bool Execute()
        {
            try
            {
                LogFile.LogMessage("ar");
                // Replaces the target's extension, so a target of "out\app.elf" gives the archive
                // "out\app.a".
                string libfilename = Path.ChangeExtension(Configuration.targetFile, ".a");
                if (File.Exists(libfilename))
                {
                    // The archiver's r mode inserts into an existing archive, so deleting first
                    // keeps members from an earlier build out of the new archive.
                    File.Delete(libfilename);
                }
                // Print is passed as the callback that receives this process's output and error
                // lines.
                ProcessInfo pp = new ProcessInfo(Configuration.LIBGEN, GetParameters(), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                SyncProcess ap = new SyncProcess(pp);
                int lCompileExitCode = ap.Execute();
                // Polls every 10 ms until the process has exited, so its output has been reported
                // before Log.HasLoggedErrors is checked.
                while (!ap.IsExited())
                {
                    Thread.Sleep(10);
                }

                // The outcome rests on errors logged through Log, mostly by Print, and not on
                // lCompileExitCode.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }
                if (RemoveDebugSymbol != null && RemoveDebugSymbol == "True")
                {
                    // strip's -g option removes only debugging symbols, and the quotes keep a path
                    // with spaces as one argument.
                    string para = "-g " + "\"" + libfilename + "\"";
                    pp = new ProcessInfo(Configuration.STRIP, para, Configuration.gcc_bin, null, null, new MessagePrint(Print));
                    ap = new SyncProcess(pp);
                    lCompileExitCode = ap.Execute();
                    while (!ap.IsExited())
                    {
                        Thread.Sleep(10);
                    }

                    if (Log.HasLoggedErrors)
                    {
                        continueSwitch = 0;
                        return false;
                    }
                }
                continueSwitch = 1;
                return true;
            }
            catch (Exception e)
            {
                // Any exception is passed to Configuration.ExceptionShoot and the task reports
                // failure.
                Configuration.ExceptionShoot(e);
                continueSwitch = 0;
                return false;
            }
            finally
            {
                Util.EndCompiling();
            }
        }
        /// <summary>
        /// Callback for both processes; the lock stops calls on the same task instance from
        /// interleaving their log output.
        /// </summary>
        public void Print(CProcess cp)
        {
            try
            {
                lock (this)
                {
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());

                    // Standard-output lines are dequeued without being parsed, so only
                    // error-stream lines become diagnostics.
                    while (cp.OutputQ.Count > 0)
                    {
                        String oneLine = cp.OutputQ.Dequeue();
                    }
                    while (cp.ErrorQ.Count > 0)
                    {
                        String oneLine = cp.ErrorQ.Dequeue();
                        Match u = gccerr.Match(oneLine);
                        Match u1 = llderr.Match(oneLine);
                        ErrorInfo ei = null;
                        // The lld pattern is tried first because a linker-script line such as the
                        // sample below can also satisfy the gcc pattern.
                        if (u1.Success)
                        {
                            //kk_linker.lds:3:8: [lld] error: expected expression
                            string msg = u1.Result("${msg}");
                            string fi = u1.Result("${file}");
                            string err = u1.Result("${err}");
                            string war = u1.Result("${war}");
                            // For the sample line, file captures "kk_linker.lds:3:8", because the
                            // file class allows colons. Type becomes " error", and the line is 0
                            // since this pattern has no line group.
                            ei = new ErrorInfo(err + war, fi, 0, 0, msg, "");
                        }
                        else if (u.Success)
                        {
                            //Fld.c: In function ‘fl_tool_sw_fun8’:  Fld.c:30:11: error: variable ‘curr_flight_info’ has initializer but incomplete type
                            string msg = u.Result("${msg}");
                            string fi = u.Result("${file}");
                            // An unmatched group yields an empty string, so line is 0 unless the
                            // line-number branch matched. For "Fld.c:30:11: error: x", file is
                            // "Fld.c", line is 30, msg is "11: error: x", and err is empty.
                            int li = u.Result("${line}").Trim() == "" ? 0 : int.Parse(u.Result("${line}"));
                            string sub = u.Result("${sub}");
                            string err = u.Result("${err}");
                            string war = u.Result("${war}");
                            ei = new ErrorInfo(err + war, fi, li, 0, string.Format("{0}:{1}", sub, msg), "");
                        }
                        if (ei != null)
                        {
                            // Only a Type containing "warning" is a warning; everything else,
                            // including an empty Type, is logged as an error.
                            if (ei.Type.Contains("warning"))
                            {
                                // Both caps use counters stored in Configuration, and diagnostics
                                // beyond 50 are dropped without being logged.
                                if (Configuration.WarningCount < 50)
                                {
                                    Log.LogWarning(string.Empty,
                                                                  string.Empty,
                                                                  string.Empty,
                                                                  ei.FileName,
                                                                  ei.Line,
                                                                  ei.Column,
                                                                  ei.Line,
                                                                  ei.Column,
                                                                  ei.Information);
                                    Configuration.WarningCount++;
                                }

                            }
                            else
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    Log.LogError(string.Empty,
                                      string.Empty,
                                      string.Empty,
                                      ei.FileName,
                                      ei.Line,
                                      ei.Column,
                                      ei.Line,
                                      ei.Column,
                                      ei.Information);
                                    Configuration.ErrorCount++;
                                }

                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so the process callback never throws.
                Utils.LogException(e);
            }
        }


        /// <summary>
        /// Matches a file name ending in one of the single letters c, o or s (either case) or in
        /// exe, then a colon, then a line number, a parenthesized part, a warning word or an error
        /// word, then a colon and the message.
        /// </summary>
        private Regex gccerr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+.([CcOoSs]|exe)):((?<line>\d+)|(?<sub>\(.*\))|(?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)"
                                         , RegexOptions.Compiled);
        //kk_linker.lds:3:8: [lld] error: expected expression
        private Regex llderr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+):(?<lld>\s*\[lld\])((?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)"
                                         , RegexOptions.Compiled);
        /// <summary>
        /// Produces " -rv "&lt;archive&gt;" "obj1" "obj2" ...": C objects first, then assembly
        /// objects, then prebuilt objects.
        /// </summary>
        public string GetParameters()
        {
            LogFile.LogMessage("生成编译参数");
            string para = " -rv ";
            string libfilename = Path.ChangeExtension(Configuration.targetFile, ".a");
            para += "\"" + libfilename + "\" ";
            int norsp = 0;
            string alllibfiles = "";
            if (Configuration.c_items != null)
            {
                foreach (ITaskItem item in Configuration.c_items)
                {
                    norsp++;
                    // Only the source's file name is kept, so "src\main.c" with OutputPath "obj"
                    // becomes "obj\main.o".
                    alllibfiles += "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
                }
            }

            if (Configuration.S_items != null)
            {
                foreach (ITaskItem item in Configuration.S_items)
                {
                    norsp++;
                    alllibfiles += "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

                }
            }

            if (Configuration.o_items != null)
            {
                foreach (ITaskItem item in Configuration.o_items)
                {
                    norsp++;
                    // Prebuilt objects are passed by their own full path, unchanged.
                    alllibfiles += "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }

            para += alllibfiles;

            return para;
        }
    }
}
