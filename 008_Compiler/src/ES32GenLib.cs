/*
 * An MSBuild task that packs the build's object files into a static library named after
 * Configuration.targetFile using the ar tool, can strip debug symbols from it, and turns tool
 * stderr lines into MSBuild warnings and errors. Execute builds the argument list with
 * GetParameters, runs each tool synchronously with Print as the output callback, and reports the
 * result through continueSwitch as well as its return value. Util.EndCompiling runs at the end
 * whatever the outcome.
 */
using Configuration;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Compiler
{
    public class ES32GenLib : Task
    {
        /// <summary>
        /// Matches GNU tool lines "file:X:msg", where X is a line number, a parenthesised context,
        /// "warning" or a word ending in "error". For example, "main.o:(.text):undefined ..." fills
        /// sub with "(.text)" and leaves line empty.
        /// </summary>
        private Regex gccerr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+.([CcOoSs]|exe)):((?<line>\d+)|(?<sub>\(.*\))|(?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Matches lines whose file part is followed by ":" and "[lld]", then a warning or error
        /// word and ":"; Print tries this pattern before gccerr.
        /// </summary>
        private Regex llderr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+):(?<lld>\s*\[lld\])((?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)", RegexOptions.Compiled);

        /// <summary>
        /// Set to 1 after the archive step (and the strip step, if requested) succeeds, and to 0 on
        /// any logged error or exception.
        /// </summary>
        [Output]
        public int continueSwitch { get; private set; }
		
		public string RemoveDebugSymbol { get; set; }
		public override bool Execute()
        {
            try
            {               
				LogFile.LogMessage("ar");
                // ar -r inserts into an existing archive, so deleting the old one first keeps
                // members from earlier builds out of the new library.
                string targetFile = Path.ChangeExtension(Configuration.targetFile, ".a");
                if (File.Exists(targetFile))
                {
                    File.Delete(targetFile);
                }
                // ar runs with gcc_bin as its working directory, and Print receives its output.
                ProcessInfo info = new ProcessInfo(Configuration.LIBGEN, GetParameters(), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                SyncProcess proc = new SyncProcess(info);
                proc.Execute();
                // Blocks, polling every 10 ms, until the tool exits, and only then checks for
                // logged errors.
                while (proc.IsExited() == false)
                {
                    System.Threading.Thread.Sleep(10);
                }

                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }
				
				// Only the exact string "True" turns on stripping; strip -g removes debug symbols
				// from the archive in place.
				if(RemoveDebugSymbol!=null &&RemoveDebugSymbol=="True")
				{
					string parameteres = "-g \"" + targetFile + "\"";
					info = new ProcessInfo(Configuration.STRIP, parameteres, Configuration.gcc_bin, null, null, new MessagePrint(Print));
               		proc = new SyncProcess(info);
                	proc.Execute();
					while (proc.IsExited() == false)
					{
					    System.Threading.Thread.Sleep(10);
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
                Configuration.ExceptionShoot(e);
                continueSwitch = 0;
                return false;
            }
            finally
            {
                // Runs on success, failure and exception alike, clearing BuildSingleFile and the
                // Compiling flag.
                Util.EndCompiling();
            }
        }
        public void Print(CProcess cp)
        {
        	try 
        	{
        		// Serialises callbacks so that the counters and queues are never handled by two
        		// calls at once.
        		lock (this)
        		{
	            Log.LogMessage(MessageImportance.High, "{0}", cp.PrintStandardOuputError());
	
	            // Standard output has already been logged as a whole above, so its queue is just
	            // emptied.
	            while (cp.OutputQ.Count > 0)
	            {
	                cp.OutputQ.Dequeue();
	            }
	            while (cp.ErrorQ.Count > 0)
	            {
	                string content = cp.ErrorQ.Dequeue();
	                Match mat = gccerr.Match(content);
	                Match L = llderr.Match(content);
	                ErrorInfo einfo = null;
	                // llderr takes priority; a line that matches neither pattern gets no
	                // diagnostic of its own.
	                if (L.Success)
	                {
	                    string msg = L.Result("${msg}");
	                    string file = L.Result("${file}");
	                    string err = L.Result("${err}");
	                    string war = L.Result("${war}");
	                    einfo = new ErrorInfo(err + war, file, 0, 0, msg, "");
	                }
	                else if (mat.Success)
	                {
	                    string msg = mat.Result("${msg}");
	                    string file = mat.Result("${file}");
	                    int line = mat.Result("${line}").Trim()==""?0:int.Parse(mat.Result("${line}"));
	                    string sub = mat.Result("${sub}");
	                    string err = mat.Result("${err}");
	                    string war = mat.Result("${war}");
	                    // Type is err and war joined together, so a match on a line number or sub
	                    // leaves both empty.
	                    einfo = new ErrorInfo(err + war, file, line, 0, string.Format("{0}:{1}", sub, msg), "");
	                }
	                if (einfo != null)
	                {
	                    // Only types containing "warning" become warnings; everything else,
	                    // including the empty type from a line-number match, is logged as an
	                    // error, which sets HasLoggedErrors and fails the task.
	                    if (einfo.Type.Contains("warning"))
	                    {
	                        if (Configuration.WarningCount < 50)
	                        {
	                            Configuration.WarningCount++;
	                            Log.LogWarning(string.Empty, string.Empty, string.Empty, einfo.FileName, einfo.Line, einfo.Column, einfo.Line, einfo.Column, einfo.Information, new object[0]);
	                        }
	                    }
	                    else
	                    {
	                        if (Configuration.ErrorCount < 50)
	                        {
	
	                            Configuration.ErrorCount++;
	                            Log.LogError(string.Empty, string.Empty, string.Empty, einfo.FileName, einfo.Line, einfo.Column, einfo.Line, einfo.Column, einfo.Information, new object[0]);
	                        }
	
	                    }
	
	                }
	
	
	            }
        		}
        	}
        	catch(Exception e)
        	{
        		Utils.LogException(e);
        	}
        }
        /// <summary>
        /// Builds " -rv \"&lt;target&gt;.a\" " followed by one quoted object path per item,
        /// skipping null arrays. C and assembly sources map to OutputPath\&lt;name&gt;.o, so a C
        /// item "src\main.c" with OutputPath "obj" gives "\"obj\main.o\"", while o_items go in with
        /// their full path.
        /// </summary>
        public string GetParameters()
        {
        	 
        	LogFile.LogMessage("生成编译参数");
            string parameters = " -rv ";
            string targetFile = Path.ChangeExtension(Configuration.targetFile, ".a");
            parameters += "\"" + targetFile + "\" ";
            int objCount = 0;
            string objParam = "";

            if (Configuration.c_items != null)
            {
                foreach (ITaskItem taskItem in Configuration.c_items)
                {
                    objCount++;
                    objParam += ("\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(taskItem.GetMetadata("FullPath")), ".o") + "\" ");

                }
            }

            if (Configuration.S_items != null)
            {
                foreach (ITaskItem taskItem in Configuration.S_items)
                {
                    objCount++;
                    objParam += ("\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(taskItem.GetMetadata("FullPath")), ".o") + "\" ");

                }
            }

            if (Configuration.o_items != null)
            {
                foreach (ITaskItem taskItem in Configuration.o_items)
                {
                    objCount++;
                    objParam += ("\"" + taskItem.GetMetadata("FullPath") + "\" ");
                }
            }
            parameters += objParam;
            return parameters;
        }
    }
}
