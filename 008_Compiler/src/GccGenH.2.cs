/*
 * Links a project's compiled objects into an ELF image, converts it to Intel HEX with objcopy,
 * prints a section size report, and writes a .rela file holding the project path. Execute drives
 * the whole sequence: it may first have an external tool write Default.ld from the GUI memory
 * tables, then regenerates the script from the ROM/RAM properties to decide whether relinking can
 * be skipped. It then picks clang or gcc and ARM or RV32 arguments. GetParameters and
 * GetRV32Parameters settle the linker script into Configuration.ldFileName and assemble objects,
 * libraries and search paths. Print is the output callback for the tools: it parses diagnostic
 * lines with two regexes and forwards at most 50 errors and 50 warnings, counted in the static
 * Configuration, to the MSBuild log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Newtonsoft.Json;
using static Compiler.LdFile;
using System.Windows.Forms;

namespace Compiler
{
    /// <summary>
    /// MSBuild task whose state is mostly the static Configuration; continueSwitch reports the
    /// outcome to the build, 1 after a successful or skipped link and 0 after a failure or
    /// exception.
    /// </summary>
    public class GccGenH : Microsoft.Build.Utilities.Task 
    {
        #region INPUTS AND OUTPUTS
        /// <summary>
        /// Marked [Required], so MSBuild refuses to run the task when the project leaves it unset.
        /// </summary>
        [Required]   public string OutputMap { get; set; }  
        public string OutputList { get; set; }
        public string OutputSize { get; set; }

        #endregion

        /// <summary>
        /// Executes the task
        /// </summary>
        public override bool Execute()
        {
            try
            {
                // Built the same way as the path GenerateDefaultLd writes to, so both refer to the
                // same file.
                string defaultldfile = Configuration.OutputPath + @"\Default.ld";
                // When no script has been generated yet, the UI context is reset before the
                // optional GUI-driven generation below.
                if (!File.Exists(defaultldfile))
                {
                    MainViewModel.ResetUIContext();
                }
                // C++ projects return success at once, without linking, leaving continueSwitch at
                // its default of 0.
                if (Configuration.ProjectType == "CPP")
                    return true;
                Configuration.ReadOption("Linker");
                // Send blocks until the delegate finishes on the UI thread, so any Default.ld
                // written by the external tool is on disk before the comparison below.
                if (MainViewModel.IsUIContextSet)
                    MainViewModel.UIContext.Send(_ => this.GenerateDefineLDFile(), null);
                LogFile.LogMessage("开始链接分析");
                // InputSwitch turns the UseUserLDFile string into a flag, falling back to the
                // option's default value; the change check runs only when the project does not
                // supply its own script.
                if (!Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
                {
                    // Change check: the current Default.ld is renamed to Default.ldbak, a fresh
                    // script is generated from the properties, both texts are read, the fresh one
                    // is deleted and the old one is renamed back, so the file on disk keeps its
                    // previous content.
                    if (File.Exists(defaultldfile))
                    {
                        string tempfile = defaultldfile + "bak";
                        if (File.Exists(tempfile))
                        {
                            File.Delete(tempfile);
                        }
                        File.Move(defaultldfile, tempfile);
                        GenerateDefaultLd();
                        string f1 = File.ReadAllText(tempfile);
                        string f2 = File.ReadAllText(defaultldfile);
                        File.Delete(defaultldfile);
                        File.Move(tempfile, defaultldfile);
                        // 参数没变，不需要重新链接
                        if (f1 == f2)
                        { // 资源没变，不需要重新编译
                            // Linking is skipped only when the script text is identical, DoneGenO
                            // is false, there are no extra .o items and the target file already
                            // exists; continueSwitch becomes 1 so the build proceeds.
                            if (!Configuration.DoneGenO && Configuration.o_items.Count() == 0 && File.Exists(Configuration.targetFile))
                            {
                                Configuration.DoneGenO = false;
                                continueSwitch = 1;
                                return true;
                            }
                        }
                    }
                    else
                        GenerateDefaultLd();
                }
                LogFile.LogMessage("链接");
                ProcessInfo gccpara;
                // ES32CC links through the clang driver (llvm_CC) and the other tool chains
                // through CC; RV32 processors take GetRV32Parameters. Building the arguments also
                // fixes Configuration.ldFileName.
                if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_ES32CC)
                {
                    if (Configuration.IsRV32())
                        gccpara = new ProcessInfo(Configuration.llvm_CC, GetRV32Parameters(), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                    else
                        gccpara = new ProcessInfo(Configuration.llvm_CC, GetParameters(), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                }
                else
                {
                    if (Configuration.IsRV32())
                        gccpara = new ProcessInfo(Configuration.CC, GetRV32Parameters(), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                    else
                        gccpara = new ProcessInfo(Configuration.CC, GetParameters(), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                }
                // The link runs synchronously; the loop waits in 10 ms steps until the process
                // reports it has exited.
                SyncProcess gcclink = new SyncProcess(gccpara);
                int gccexitcode = gcclink.Execute();
                while (!gcclink.IsExited())
                    System.Threading.Thread.Sleep(10);
                // Link failure shows up through Log.HasLoggedErrors, which Print sets when it logs
                // a parsed error line, rather than through the exit code.
                if (Log.HasLoggedErrors) { continueSwitch = 0; return false; }
                LogFile.LogMessage("生成目标文件");
                // A missing objcopy is logged as an error (within the 50-error cap) but the
                // conversion below is still attempted.
                if (!File.Exists(Configuration.OBJCOPY))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Configuration.OBJCOPY + " " + Message.DONOTEXIST);
                    }
                }
                // Converts the .elf sitting beside the target into Intel HEX at the target path
                // itself, e.g. targetFile out\app.hex reads out\app.elf. No print callback is
                // passed, so objcopy output is not parsed.
                gccpara = new ProcessInfo(Configuration.OBJCOPY, string.Format("-O ihex \"{0}\" \"{1}\"", Path.ChangeExtension(Configuration.targetFile, ".elf"), Configuration.targetFile), Configuration.gcc_bin, null, null, null);
                gcclink = new SyncProcess(gccpara);
                gccexitcode = gcclink.Execute();
                // A nonzero exit code is reported in hex, e.g. exit code 255 gives the message
                // ending 0xff.
                if (gccexitcode != 0)
                {
                    ErrorInfo info = new ErrorInfo("error", gccpara.Exe, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(gccexitcode, 16)), "");
                    this.Log.LogError(string.Empty, string.Empty, string.Empty, info.FileName, info.Line, info.Column, info.Line, info.Column, info.Information);
                    continueSwitch = 0;
                    return false;
                }
                Utils.WaitSyncComplete(gcclink);
                if (Log.HasLoggedErrors) { continueSwitch = 0; return false; }
                LogFile.LogMessage("空间分析");
                string sizeFilePath = "";
                // RV32 uses Configuration.SIZE; every other processor uses llvm_size, whichever
                // tool chain linked.
                if (Configuration.IsRV32())
                    sizeFilePath = Configuration.SIZE;
                else
                    sizeFilePath = Configuration.llvm_size;
                // As with objcopy, a missing size tool is only logged and the run below still
                // happens.
                if (!File.Exists(sizeFilePath))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, sizeFilePath + " " + Message.DONOTEXIST);
                    }
                }
                // Berkeley format with -x prints sizes in hex; the output goes through Print, so
                // it lands in the build log at high importance.
                gccpara = new ProcessInfo(sizeFilePath, string.Format(" --format=berkeley -x  \"{0}\"", Path.ChangeExtension(Configuration.targetFile, ".elf")), Configuration.gcc_bin, null, null, new MessagePrint(Print));
                gcclink = new SyncProcess(gccpara);
                gccexitcode = gcclink.Execute();
                if (gccexitcode != 0)
                {
                    ErrorInfo info = new ErrorInfo("error", gccpara.Exe, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(gccexitcode, 16)), "");
                    this.Log.LogError(string.Empty, string.Empty, string.Empty, info.FileName, info.Line, info.Column, info.Line, info.Column, info.Information);
                    continueSwitch = 0;
                    return false;
                }
                Utils.WaitSyncComplete(gcclink);
                if (Log.HasLoggedErrors) { continueSwitch = 0; return false; }
                LogFile.LogMessage("生成rela文件");
                // The .rela file is named after the project, lives in the output folder and holds
                // only the project file path, encoded in code page 936.
                string projpath = Configuration.OutputPath + @"\" + Configuration.ProjectName + ".rela";
                File.WriteAllText(projpath, Configuration.project_path, Encoding.GetEncoding(936));
                LogFile.LogMessage("链接完成");
                continueSwitch = 1;
                return true;
            }
            catch (Exception e)
            {
                // Any exception ends the task as failed, with continueSwitch 0.
                Configuration.ExceptionShoot(e);
                continueSwitch = 0;
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns for C++ projects and for a
                // skipped link.
                Util.EndCompiling();
            }
        }

        /// <summary>
        /// Output callback for linker and size runs. The lock serializes concurrent calls for one
        /// task. Standard output is logged whole, then its queue is drained and discarded; each
        /// stderr line is matched against llderr first and gccerr second, and a matched line
        /// becomes a warning or an error in the log.
        /// </summary>
        public void Print(CProcess cp)
        {
            try
            {
                lock (this)
                {
                    // The combined stdout/stderr text is logged at high importance before the
                    // queues are emptied.
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    while (cp.OutputQ.Count > 0)
                    {
                        string l = cp.OutputQ.Dequeue();
                    }
                    while (cp.ErrorQ.Count > 0)
                    {
                        string l = cp.ErrorQ.Dequeue();
                        // Both patterns are tried on every line; when both match, the lld form
                        // wins because it is checked first.
                        Match gccm = gccerr.Match(l);
                        Match llvmllvm = llderr.Match(l);
                        ErrorInfo error = null;
                        if (llvmllvm.Success)
                        {
                            string message = llvmllvm.Result("${msg}");
                            string file = llvmllvm.Result("${file}");
                            string err = llvmllvm.Result("${err}");
                            string war = llvmllvm.Result("${war}");
                            // Type is the concatenation of the err and war captures, and lld
                            // messages carry no line number, so 0 is used.
                            error = new ErrorInfo(err + war, file, 0, 0, message, "");
                        }
                        else if (gccm.Success)
                        {
                            string message = gccm.Result("${msg}");
                            string file = gccm.Result("${file}");
                            int line = gccm.Result("${line}").Trim() == "" ? 0 : int.Parse(gccm.Result("${line}"));
                            string subinfo = gccm.Result("${sub}");
                            string err = gccm.Result("${err}");
                            string war = gccm.Result("${war}");
                            // The parenthesised sub capture is prefixed to the message, giving ":"
                            // alone in front when it is empty.
                            error = new ErrorInfo(err + war, file, line, 0, subinfo + ":" + message, "");

                        }
                        // Lines matching neither pattern produce no log entry beyond the bulk
                        // message above.
                        if (error != null)
                        {
                            // Only types containing warning count as warnings; everything else,
                            // including an empty type, is an error.
                            if (error.Type.Contains("warning"))
                            {
                                // The counters are static and shared with the rest of the build,
                                // so the 50-entry caps apply across tasks, not per call.
                                if (Configuration.WarningCount < 50)
                                {
                                    Configuration.WarningCount++;
                                    this.Log.LogWarning(string.Empty, string.Empty, string.Empty, error.FileName, error.Line, error.Column, error.Line, error.Column, error.Information);
                                }
                            }
                            else
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    this.Log.LogError(string.Empty, string.Empty, string.Empty, error.FileName, error.Line, error.Column, error.Line, error.Column, error.Information);
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are swallowed after logging so a bad line never propagates out of the
                // callback.
                Utils.LogException(e);
            }
        }

        /// <summary>
        /// GCC/ld style diagnostic: a path ending in a one-letter c, o or s extension or in exe, a
        /// colon, then a line number, a parenthesised location, warning or error, another colon and
        /// the message.
        /// </summary>
        private Regex gccerr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+.([CcOoSs]|exe)):((?<line>\d+)|(?<sub>\(.*\))|(?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)", RegexOptions.Compiled);
        /// <summary>
        /// lld style diagnostic: a path, a colon, the [lld] tag, warning or error, a colon and the
        /// message.
        /// </summary>
        private Regex llderr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+):(?<lld>\s*\[lld\])((?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)", RegexOptions.Compiled);


        #region inputs and param
        #region link
        /// <summary>
        /// Parsed by InputSwitch; when on, LDFilePath names the project's own linker script.
        /// </summary>
        public string UseUserLDFile { get; set; }
        public string NoDefaultLibs { get; set; }
        public string NoStdLib { get; set; }
        /// <summary>
        /// Absolute when it contains a colon; otherwise resolved against the project folder.
        /// </summary>
        public string LDFilePath { get; set; }

        /// <summary>
        /// Hex start and size strings for the single-bank layout; when StartupRom is numeric
        /// RomStartAddress may instead carry a JSON map of all banks.
        /// </summary>
        public string RamStartAddress { get; set; }
        public string RamSize { get; set; }
        public string RomStartAddress { get; set; }
        public string RomSize { get; set; }

        public string UserLibraryInclude { get; set; }
        public string UserLibrary { get; set; }
        /// <summary>
        /// Inserted verbatim at the front of the argument list; containing -nodefaultlibs or
        /// -nostdlib suppresses the default libraries.
        /// </summary>
        public string LinkerExtraOption { get; set; }

        /// <summary>
        /// Files whose code goes to RAM: a semicolon list, or a JSON map of bank to file list when
        /// StartupRom is numeric.
        /// </summary>
        public string RamFiles { get; set; }
        /// <summary>
        /// 启动的ROM bank，1，2，3
        /// </summary>
        public string StartupRom { get; set; }
        /// <summary>
        /// Exactly "True" selects -lgcc_n instead of -lgcc on ARM; RV32 linking ignores it.
        /// </summary>
        public string OptimizeLibrary { get; set; }
        #endregion

        /// <summary>
        /// Output read by the build to decide whether to continue.
        /// </summary>
        [Output]
        public int continueSwitch
        {
            get;
            private set;
        }

        /// <summary>
        /// Fills the template Configure\Default.ld next to the application and writes it to the
        /// output folder, returning that path. Placeholders $$$SIZE$$$, $$$FLASH$$$, $$$RAM$$$,
        /// $$$TEXT$$$ and $$$RAM_TEXTn$$$ are replaced from a bank map (name to start and length)
        /// and a bank-to-files map.
        /// </summary>
        public string GenerateDefaultLd()
        {
            string defaultLdPath = Path.Combine(Application.StartupPath, @"Configure\Default.ld");
            string defaultLdFileContent = File.ReadAllText(defaultLdPath);
            // $$$SIZE$$$ always gets DefaultRamSize, not RamSize.
            defaultLdFileContent = defaultLdFileContent.Replace(@"$$$SIZE$$$", Configuration.DefaultRamSize);
            int startup = 0;
            Dictionary<string, Tuple<string, string>> map1;
            Dictionary<string, List<string>> includeObj1;
            // A numeric StartupRom selects the bank layout stored as JSON; Newtonsoft writes each
            // Tuple as Item1/Item2, e.g. {"ROM1":{"Item1":"0x0","Item2":"0x10000"}}. Leading and
            // trailing '$' and spaces are trimmed first.
            if (Int32.TryParse(this.StartupRom, out startup))
            {
                try
                {
                    map1 = (Dictionary<string, Tuple<string, string>>)Decode(RomStartAddress.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, Tuple<string, string>>));
                }
                catch
                {
                    // Malformed JSON or a null property lands here and falls back to the
                    // single-bank layout also used below.
                    map1 = new Dictionary<string, Tuple<string, string>>();
                    if (RomSize != null && RomSize.Trim() != "")
                        map1["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                    else
                        map1["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                    if (RamSize != null && RamSize.Trim() != "")
                        map1["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                    else
                        map1["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                    // Banks 2 and 3 are emitted with zero length, so every template memory region
                    // still gets a line.
                    map1["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                    map1["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                    map1["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                    map1["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                }
                try
                {
                    // Same JSON convention for the file lists, keyed by bank name.
                    includeObj1 = (Dictionary<string, List<string>>)Decode(RamFiles.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, List<string>>));
                }
                catch
                {
                    includeObj1 = null;
                }
                if (includeObj1 == null)
                {
                    // Every bank gets an empty list, because the section loops below index this
                    // map by each bank name in map1.
                    includeObj1 = new Dictionary<string, List<string>>();
                    includeObj1["RAM1"] = new List<string>();
                    includeObj1["RAM2"] = new List<string>();
                    includeObj1["RAM3"] = new List<string>();
                    includeObj1["ROM1"] = new List<string>();
                    includeObj1["ROM2"] = new List<string>();
                    includeObj1["ROM3"] = new List<string>();
                }
            }
            else
            {
                // Non-numeric StartupRom: ROM1 is the startup bank and all RamFiles entries go to
                // RAM1.
                startup = 1;
                map1 = new Dictionary<string, Tuple<string, string>>();
                if (RomSize != null && RomSize.Trim() != "")
                    map1["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                else
                    map1["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                if (RamSize != null && RamSize.Trim() != "")
                    map1["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                else
                    map1["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                map1["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                map1["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                map1["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                map1["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                includeObj1 = new Dictionary<string, List<string>>();
                includeObj1["RAM1"] = new List<string>();
                includeObj1["RAM2"] = new List<string>();
                includeObj1["RAM3"] = new List<string>();
                includeObj1["ROM1"] = new List<string>();
                includeObj1["ROM2"] = new List<string>();
                includeObj1["ROM3"] = new List<string>();
                if (RamFiles != null && RamFiles.Trim() != "")
                {
                    // Split on ';' only; entries keep inner spaces, and an empty piece from a
                    // trailing ';' becomes an empty name.
                    string[] files = RamFiles.Trim().Split(';');
                    foreach (string file in files)
                    {
                        includeObj1["RAM1"].Add(file);
                    }
                }
            }

            string FLASHstring = "";

            foreach (KeyValuePair<string, Tuple<string, string>> kvp in map1)
            {
                if (kvp.Key.Contains("ROM"))
                {
                    // Start parsed as hex (a 0x prefix is accepted) and rounded up to a multiple
                    // of 4: 0x1001 gives (0x1001+3)/4*4 = 0x1004, written as "0x1004"; an aligned
                    // start keeps its original text.
                    var start = Convert.ToUInt32(kvp.Value.Item1.Trim(), 16);
                    var sectionupend = ((start + 3) / 4) * 4;
                    string sectionend = "";
                    if (sectionupend != start)
                        sectionend = "0x" + Convert.ToString(sectionupend, 16);
                    else
                        sectionend = kvp.Value.Item1;
                    // The bank number is the key after its first three letters, so ROM2 becomes
                    // region FLASH2; the length string passes through unchanged.
                    string flashconfig = string.Format("  FLASH{0} (rx)  : ORIGIN = {1}, LENGTH = {2}\n", kvp.Key.Substring(3), sectionend, kvp.Value.Item2);
                    FLASHstring += flashconfig;
                }
            }
            defaultLdFileContent = defaultLdFileContent.Replace(@"$$$FLASH$$$", FLASHstring);
            string RAMstring = "";

            foreach (KeyValuePair<string, Tuple<string, string>> kvp in map1)
            {
                if (kvp.Key.Contains("RAM"))
                {
                    // Same 4-byte rounding for RAM starts, e.g. 0x20000002 becomes 0x20000004.
                    var start = Convert.ToUInt32(kvp.Value.Item1.Trim(), 16);
                    var sectionupend = ((start + 3) / 4) * 4;
                    string sectionend = "";
                    if (sectionupend != start)
                        sectionend = "0x" + Convert.ToString(sectionupend, 16);
                    else
                        sectionend = kvp.Value.Item1;
                    // RAM regions are writable and executable, so code placed in them by the
                    // RAM_TEXT sections can run there.
                    string raminfo = string.Format("  RAM{0}   (wx)  : ORIGIN = {1}, LENGTH = {2}\n", kvp.Key.Substring(3), sectionend, kvp.Value.Item2);
                    RAMstring += raminfo;
                }
            }
            defaultLdFileContent = defaultLdFileContent.Replace(@"$$$RAM$$$", RAMstring);
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Tuple<string, string>> kvp in map1)
            {
                if (kvp.Key.Contains("ROM"))
                {
                    // Keys must be ROM followed by a number; int.Parse throws on anything else and
                    // the exception reaches the caller.
                    int idx = int.Parse(kvp.Key.Substring(3));
                    // The startup bank gets the vector table first, then all remaining code and
                    // read-only data, and defines etext/_sidata after it.
                    if (idx == startup)
                    {
                        sb.Append(string.Format("  .text{0} : \n",idx.ToString()));
                        sb.Append("  {\n");
                        sb.Append(string.Format("    KEEP( *(.vectors));\n"));
                        // Files assigned to any other bank, RAM banks included, are gathered so
                        // their .text stays out of the startup section.
                        List<string> tempList = new List<string>();
                        foreach (var kvp0 in includeObj1)
                        {
                            if (kvp0.Key != kvp.Key)
                            {
                                tempList.AddRange(kvp0.Value);
                            }
                        }
                        if (tempList.Count > 0)
                        {
                            sb.Append("    *(EXCLUDE_FILE(");
                            foreach (var lv in tempList)
                            {
                                // Only the base name is used: src\drv\a.c becomes *a.o, so files
                                // with the same base name in different folders are all excluded.
                                sb.Append(string.Format("*{0}.o ", Path.GetFileNameWithoutExtension(lv)));
                            }
                            sb.Append(").text*);\n");
                        }
                        else
                        {
                            sb.Append("    *(.text*);\n");
                        }
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    KEEP(*(.init));\n");
                        sb.Append("    KEEP(*(.fini));\n");
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    *(.rodata);\n");
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    *(.rodata*);\n");
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    *(.glue_7t);\n");
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    *(.glue_7);\n");
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    etext = .;\n");
                        sb.Append("  }");
                        sb.Append(string.Format(" > FLASH{0}\n  \n",idx.ToString()));
                        sb.Append("  . = ALIGN(4);\n");
                        sb.Append("  _etext = . ;\n");
                        sb.Append("  PROVIDE (etext = .);\n");
                        sb.Append("  _sidata = .;\n  \n");
                    }
                    else
                    {
                        // A non-startup ROM bank gets a section only when files are assigned to
                        // it, each file's .text placed in order with 4-byte alignment.
                        if (includeObj1[kvp.Key].Count > 0)
                        {
                            sb.Append(string.Format("  .text{0} : \n",idx.ToString()));
                            sb.Append("  {\n");
                            foreach (string a in includeObj1[kvp.Key])
                            {
                                sb.Append(string.Format("    *{0}.o(.text*);\n    . = ALIGN(4);\n", Path.GetFileNameWithoutExtension(a)));
                            }
                            sb.Append("  }");
                            sb.Append(string.Format(" > FLASH{0}\n  \n",idx.ToString()));
                        }
                    }
                }
            }
            defaultLdFileContent = defaultLdFileContent.Replace(@"$$$TEXT$$$", sb.ToString());
            foreach (KeyValuePair<string, Tuple<string, string>> kvp in map1)
            {
                if (kvp.Key.Contains("RAM"))
                {
                    // The builder is reused, so it is cleared for each RAM bank before collecting
                    // that bank's files.
                    sb.Clear();
                    int idx = int.Parse(kvp.Key.Substring(3));

                    foreach (string a in includeObj1[kvp.Key])
                    {
                        sb.Append(string.Format("    *{0}.o(.text*);\n    . = ALIGN(4);\n", Path.GetFileNameWithoutExtension(a)));
                    }
                    // An empty list replaces the placeholder with nothing; placeholders for banks
                    // absent from map1 stay in the output unchanged.
                    defaultLdFileContent = defaultLdFileContent.Replace(string.Format("$$$RAM_TEXT{0}$$$",idx.ToString()), sb.ToString());
                }
            }
            string ldFilePath = Configuration.OutputPath + @"\Default.ld";
            // Overwrites any existing Default.ld.
            File.WriteAllText(ldFilePath, defaultLdFileContent);
            return ldFilePath;
        }

        /// <summary>
        /// 生成链接脚本
        /// </summary>
        public void GenerateDefineLDFile()
        {
            // Does nothing without a UI context. Otherwise removes incomplete rows from the GUI
            // memory tables on the UI thread, snapshots them as JSON and runs the GaldeRel tool,
            // which receives the JSON and the target script path.
            if (MainViewModel.UIContext != null)
            {
                MainViewModel.UIContext.Send(_ =>
                {
                    // Iterating backwards keeps indexes valid while rows are removed. Negative
                    // sizes are dropped; zero is kept.
                    for (int i = MainViewModel.FlashMemories.Count - 1; i >= 0; i--)
                    {
                        FlashMemory m = MainViewModel.FlashMemories[i];
                        if (string.IsNullOrWhiteSpace(m.flashName) || string.IsNullOrWhiteSpace(m.flashAddr) || m.flashSize < 0)
                        {
                            MainViewModel.FlashMemories.Remove(m);
                        }
                    }
                    for (int i = MainViewModel.RamMemories.Count - 1; i >= 0; i--)
                    {
                        RamMemory m = MainViewModel.RamMemories[i];
                        if (string.IsNullOrWhiteSpace(m.ramName) || string.IsNullOrWhiteSpace(m.ramAddr) || m.ramSize < 0)
                        {
                            MainViewModel.RamMemories.Remove(m);
                        }
                    }

                    for (int i = MainViewModel.Sections.Count - 1; i >= 0; i--)
                    {
                        Section m = MainViewModel.Sections[i];
                        if (string.IsNullOrWhiteSpace(m.Name) || string.IsNullOrWhiteSpace(m.Memory))
                        {
                            MainViewModel.Sections.Remove(m);
                        }
                    }
                    if (MainViewModel.MemoryAllocations != null)
                    {
                        for (int i = MainViewModel.MemoryAllocations.Count - 1; i >= 0; i--)
                        {
                            MemoryAllocation m = MainViewModel.MemoryAllocations[i];
                            // An allocation is dropped when any one of its content options is
                            // blank, not only when all are.
                            if (string.IsNullOrWhiteSpace(m.AllocationType) || m.ContentOptions.Any(string.IsNullOrWhiteSpace) || string.IsNullOrWhiteSpace(m.RuntimeClass) || string.IsNullOrWhiteSpace(m.FileName))
                            {
                                MainViewModel.MemoryAllocations.Remove(m);
                            }
                        }
                    }

                }, null);

                // ToArray copies the cleaned collections after Send has returned, so the snapshot
                // reflects the removals.
                LDFile currentLDFile = new LDFile
                {
                    Name = "<example>",
                    Type = "<example>",
                    FlashMemories = MainViewModel.FlashMemories.ToArray(),
                    RamMemories = MainViewModel.RamMemories.ToArray(),
                    Sections = MainViewModel.Sections.ToArray(),
                    MemoryAllocations = MainViewModel.MemoryAllocations.ToArray(),
                    FilePath = "example",
                    FileFormat = "example",
                    Describe = "example",
                    Entry = "example",
                    Ramend = "example",
                    Heapend = "example",
                };

                string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(currentLDFile);
                // Escapes for Windows argument parsing: each quote gets a backslash and any
                // backslashes before it are doubled, so a bare quote becomes \" and an existing \"
                // becomes \\\", keeping the whole JSON one argument.
                jsonString = Regex.Replace(jsonString, @"(\\*)""", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
                string ldFilePath = Path.Combine(Configuration.OutputPath, "Default.ld");

                // GaldeRel.exe (part 003) ships beside this task assembly.
                string serverPath = Path.Combine(Path.GetDirectoryName(typeof(GccGenH).Assembly.Location), "GaldeRel.exe");

                // Runs hidden without the shell and waits for exit, so the script exists before
                // Execute compares it.
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = serverPath;
                // Two quoted arguments: the escaped JSON, then the output script path.
                string arguments = string.Format("\"{0}\" \"{1}\"", jsonString, ldFilePath);
                process.StartInfo.Arguments = arguments;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                ProcessInfo.Fit(process.StartInfo);

                process.Start();
                process.WaitForExit();
            }
        }
        #endregion
        /// <summary>
        /// Builds the ARM link command line in this order: optimisation flag (GCC only),
        /// LinkerExtraOption, -T script, CPU flags, gcc-only flags, section GC, map file, -o target
        /// with objects and libraries, user library dirs and libraries, then the default C
        /// libraries.
        /// </summary>
        public string GetParameters()
        {
            LogFile.LogMessage("生成编译参数");
            string para = "";

            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
            {
                // The optimisation level is passed at link time only for the GCC tool chain.
                para = " -" + Configuration.OptimizationLevel + " ";
            }
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                // A value without a colon is relative: link\app.ld with project D:\p\x.proj
                // resolves to D:\p\link\app.ld.
                string f = LDFilePath.Trim();
                if (!f.Contains(":"))
                {
                    f = Path.GetDirectoryName(Configuration.project_path) + "\\" + f.Trim();
                }
                if (File.Exists(f))
                {
                    Configuration.ldFileName = f;
                }
                else
                {
                    // A missing user script falls back to a generated one with a warning; this
                    // increment does not check the 50-warning cap.
                    string defaultldfile = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + defaultldfile);
                    Configuration.ldFileName = defaultldfile;
                }
            }
            else
            {
                // Without a user script an existing Default.ld is reused as is, whether it came
                // from GaldeRel or was restored by Execute, and only generated when absent.
                string defaultldfile = Path.Combine(Configuration.OutputPath, "Default.ld");
                string defaultldfile1 = "";
                if (File.Exists(defaultldfile))
                {
                    defaultldfile1 = defaultldfile;
                }
                else
                {
                    defaultldfile1 = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + defaultldfile1);
                Configuration.ldFileName = defaultldfile1;
            }
            LogFile.LogMessage("LD文件完成");
            if (LinkerExtraOption != null)
                para += LinkerExtraOption;
            // The script path is quoted so folders with spaces survive.
            para += @" -T """ + Configuration.ldFileName + @""" ";
            // Every processor other than Cortex-M0 is linked as ARMv7-M Cortex-M3.
            // --target is clang's: only ES32CC links with clang (Execute), the others with gcc,
            // which rejects it.
            if (Configuration.processor == "Cortex-M0")
            {
                para += (Configuration.tool_chain_type == Configuration.ToolChainType.TC_ES32CC ? @" --target=armv6m-none-eabi" : "") + @" -mcpu=cortex-m0 -mthumb -mfloat-abi=soft -gdwarf-3 ";
            }
            else
            {
                para += (Configuration.tool_chain_type == Configuration.ToolChainType.TC_ES32CC ? @" --target=armv7m-none-eabi" : "") + @" -mcpu=cortex-m3 -mthumb -mfloat-abi=soft -gdwarf-3 ";
            }
            if (Configuration.tool_chain_type != Configuration.ToolChainType.TC_ES32CC)
            {
                // These gcc-only options print the link map and silence enum size warnings.
                para += "-nostartfiles -Xlinker --print-map ";
                para += "-Xlinker --no-enum-size-warning ";
                para += "-mthumb  -mthumb-interwork ";
            }
            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC || Configuration.tool_chain_type == Configuration.ToolChainType.TC_ES32CC)
            {
                para += "-Wl,--gc-sections ";
            }
            // The map file sits beside the target with a .map extension.
            para += @"-Wl,-Map,""" + Path.ChangeExtension(Configuration.targetFile, ".map") + @""" ";
            string para0 = "";
            if (Configuration.c_items != null)
            {
                foreach (Microsoft.Build.Framework.ITaskItem i in Configuration.c_items)
                {
                    // C and assembly sources map to OutputPath\<name>.o using only the file name,
                    // e.g. src\x\main.c becomes OutputPath\main.o.
                    para0 += @"""" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(i.GetMetadata("FullPath")), ".o") + @""" ";
                }
            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.S_items != null)
            {
                foreach (Microsoft.Build.Framework.ITaskItem i in Configuration.S_items)
                {
                    para0 += @"""" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(i.GetMetadata("FullPath")), ".o") + @""" ";
                }
            }
            LogFile.LogMessage("SOBJ完成");
            if (Configuration.o_items != null)
            {
                foreach (Microsoft.Build.Framework.ITaskItem i in Configuration.o_items)
                {
                    // Extra object items are passed by their own full path.
                    para0 += @"""" + i.GetMetadata("FullPath") + @""" ";
                }
            }
            LogFile.LogMessage("目标完成");
            if (Configuration.lib_items.Count() != 0)
            {
                foreach (Microsoft.Build.Framework.ITaskItem i in Configuration.lib_items)
                {
                    para0 += @"""" + i.GetMetadata("FullPath") + @""" ";
                }
            }
            // Comma-separated; blank entries are skipped but the rest are quoted untrimmed.
            if (Configuration.LibDependences != "")
            {
                foreach (string s in Configuration.LibDependences.Split(','))
                {
                    if (s.Trim() != "")
                    {
                        para0 += @"""" + s + @""" ";
                    }
                }
            }

            LogFile.LogMessage(".a完成");
            string TargetLDFile = Path.ChangeExtension(Configuration.targetFile, ".elf");

            // Objects and libraries follow -o, before the library search options.
            para += @"-o """+TargetLDFile+@""" " + para0;
            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                foreach (string s in UserLibraryInclude.Split(','))
                {
                    // Only entries exactly empty or a single space are skipped.
                    if (s != " " && s != "")
                    {
                        string dir = s;
                        // Trailing backslashes are removed so the closing quote is not escaped:
                        // lib\ becomes lib, then D:\p\lib when relative.
                        while(dir[dir.Length-1]=='\\')
                            dir = dir.Substring(0, dir.Length - 1);
                        if (!dir.Contains(":"))
                            dir = Path.GetDirectoryName(Configuration.project_path) + "\\" + dir.Trim();
                    
                        // The option letter comes from the GCCLibraryInclude option's paraname,
                        // with the quoted directory right after it.
                        para += "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname +"\"" +  dir.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                foreach (string s in UserLibrary.Split(','))
                {
                    if (s != " " && s != "")
                    {
                        // Each library name follows the GCCLibrary option and a space, trimmed.
                        para += "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + s.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");
            //只要有一个就都默认不连接外部库了
            if (!para.Contains("-nodefaultlibs") && !para.Contains("-nostdlib"))
            {
                string lgcc = "";
                if (OptimizeLibrary != null && OptimizeLibrary == "True")
                {
                    lgcc = "-lgcc_n";
                }
                else
                {
                    lgcc = "-lgcc";
                }
                // Cortex-M0 uses the thumb\v6m multilib and every other processor thumb\v7-m; with
                // gcc_bin C:\tc\bin, name N and GCC_Version V the libgcc dir is
                // C:\tc\bin\..\lib\gcc\N\V\thumb\v6m.
                if (Configuration.processor == "Cortex-M0")
                {
                    para += lgcc + @" -L""" + Path.Combine(Configuration.gcc_bin + @"\..\lib\gcc", Configuration.GCC_Name, Configuration.GCC_Version) + @"\thumb\v6m"" ";
                    para += @"-lc -L""" + Path.Combine(Configuration.gcc_bin + @"\..", Configuration.GCC_Name) + @"\lib\thumb\v6m"" ";
                }
                else
                {
                    para += lgcc + @" -L""" + Path.Combine(Configuration.gcc_bin + @"\..\lib\gcc", Configuration.GCC_Name, Configuration.GCC_Version) + @"\thumb\v7-m"" ";
                    para += @"-lc -L""" + Path.Combine(Configuration.gcc_bin + @"\..", Configuration.GCC_Name) + @"\lib\thumb\v7-m"" ";
                }
                // libm is added last, after libc.
                para += @"-lm ";
            }

            return para;
        }

        /// <summary>
        /// RV32 counterpart of GetParameters with the same object and library handling, but RISC-V
        /// arch/ABI flags, static linking, always -lgcc, and multilib dirs chosen by processor and
        /// ABI.
        /// </summary>
        public string GetRV32Parameters()
        {
            LogFile.LogMessage("生成编译参数");
            string para = "";

            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                // File.Exists runs on LDFilePath as given, so a relative path is tested against
                // the current working directory before being resolved against the project folder.
                if (File.Exists(LDFilePath))
                {
                    string f = LDFilePath.Trim();
                    if (!f.Contains(":"))
                    {
                        f = Path.GetDirectoryName(Configuration.project_path) + "\\" + f.Trim();
                    }
                    Configuration.ldFileName = f;
                }
                else
                {
                    string defaultldfile = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + defaultldfile);
                    Configuration.ldFileName = defaultldfile;
                }
            }
            else
            {
                string defaultldfile = Path.Combine(Configuration.OutputPath, "Default.ld");
                string defaultldfile1 = "";
                if (File.Exists(defaultldfile))
                {
                    defaultldfile1 = defaultldfile;
                }
                else
                {
                    defaultldfile1 = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + defaultldfile1);
                Configuration.ldFileName = defaultldfile1;
            }
            LogFile.LogMessage("LD文件完成");
            if (LinkerExtraOption != null)
                para += LinkerExtraOption;
            para += @" -T """ + Configuration.ldFileName + @""" ";            
            // The ABI name comes from Util.GetRV32mabi for the processor string.
            string mabi = Util.GetRV32mabi(Configuration.processor);
            // The processor string is used directly as the arch, e.g. processor rv32imac gives
            // -march=rv32imac.
            para += string.Format(@" -march={0} -mabi={1} ", Configuration.processor,mabi);
            // Startup files are left out, unused sections collected and linking forced static.
            para += @" -nostartfiles -Wl,--gc-sections " + " -static ";
            para += @"-Wl,-Map,""" + Path.ChangeExtension(Configuration.targetFile, ".map") + @""" ";
            string para0 = "";
            if (Configuration.c_items != null)
            {
                foreach (Microsoft.Build.Framework.ITaskItem i in Configuration.c_items)
                {
                    para0 += @"""" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(i.GetMetadata("FullPath")), ".o") + @""" ";
                }
            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.S_items != null)
            {
                foreach (Microsoft.Build.Framework.ITaskItem i in Configuration.S_items)
                {
                    para0 += @"""" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(i.GetMetadata("FullPath")), ".o") + @""" ";
                }
            }
            LogFile.LogMessage("SOBJ完成");
            if (Configuration.o_items != null)
            {
                foreach (Microsoft.Build.Framework.ITaskItem i in Configuration.o_items)
                {
                    para0 += @"""" + i.GetMetadata("FullPath") + @""" ";
                }
            }
            LogFile.LogMessage("目标完成");
            if (Configuration.lib_items.Count() != 0)
            {
                foreach (Microsoft.Build.Framework.ITaskItem i in Configuration.lib_items)
                {
                    para0 += @"""" + i.GetMetadata("FullPath") + @""" ";
                }
            }
            if (Configuration.LibDependences != "")
            {
                foreach (string s in Configuration.LibDependences.Split(','))
                {
                    if (s.Trim() != "")
                    {
                        para0 += @"""" + s + @""" ";
                    }
                }
            }

            LogFile.LogMessage(".a完成");
            string TargetLDFile = Path.ChangeExtension(Configuration.targetFile, ".elf");

            para += @"-o """ + TargetLDFile + @""" " + para0;
            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                foreach (string s in UserLibraryInclude.Split(','))
                {
                    if (s != " " && s != "")
                    {
                        string dir = s;
                        while (dir[dir.Length - 1] == '\\')
                            dir = dir.Substring(0, dir.Length - 1);
                        if (!dir.Contains(":"))
                            dir = Path.GetDirectoryName(Configuration.project_path) + "\\" + dir.Trim();

                        para += "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + dir.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                foreach (string s in UserLibrary.Split(','))
                {
                    if (s != " " && s != "")
                    {
                        para += "-" + Configuration.SearchOptions("GCCLibrary").paraname +" " + s.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");
            //只要有一个就都默认不连接外部库了
            if(!para.Contains("-nodefaultlibs")&&!para.Contains("-nostdlib"))
            {
                string lgcc = "-lgcc"; 

                // Multilib dirs are nested by processor and ABI under the tool chain's lib
                // folders.
                para += lgcc + @" -L""" + Path.Combine(Configuration.gcc_bin + @"\..\lib\gcc", Configuration.GCC_Name, Configuration.GCC_Version,Configuration.processor,mabi) + @""" ";
                para += @"-lc -L""" + Path.Combine(Configuration.gcc_bin + @"\..", Configuration.GCC_Name, "lib",Configuration.processor,mabi) + @""" ";                
                para += @"-lm ";
            }

            return para;
        }

        /// <summary>
        /// Serializes any object to JSON with default Newtonsoft settings and returns the text.
        /// </summary>
        public static string Encode(object obj)
        {
            JsonSerializer serializer = new JsonSerializer();
            StringBuilder stringBuilder = new StringBuilder();
            JsonTextWriter writer = new JsonTextWriter((TextWriter)new StringWriter(stringBuilder));
            serializer.Serialize((JsonWriter)writer, obj);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Deserializes JSON text into the given type; malformed text throws, which
        /// GenerateDefaultLd catches to fall back to its defaults.
        /// </summary>
        public static object Decode(string str, Type type)
        {
            JsonSerializer serializer = new JsonSerializer();
            JsonTextReader reader = new JsonTextReader((TextReader)new StringReader(str));
            object obj = serializer.Deserialize((JsonReader)reader, type);
            return obj;
        }

    }
}
