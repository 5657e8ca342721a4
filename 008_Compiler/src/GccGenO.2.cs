/*
 * Compiles each C and assembly source that is due for rebuild into an object file by launching
 * compiler processes side by side, as an MSBuild task. Execute walks the C items and then the S
 * items, keeps only those whose ".o" name is listed for rebuild, and builds a command line for
 * each with one of six parameter builders. The builder is chosen by toolchain (GCC or LLVM), by
 * the RV32 check and by source kind. Each process gets stream readers that fill line queues and a
 * print callback that turns compiler diagnostics into MSBuild errors and warnings, capped at 50
 * each through counters shared in Configuration. After all processes finish, any logged error sets
 * continueSwitch to 0 and fails the task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Compiler;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Compiler
{
    /// <summary>
    /// Task properties are set by MSBuild before Execute runs; every list-valued property is one
    /// comma-separated string whose entries are trimmed, with entries that are empty or a single
    /// space skipped.
    /// </summary>
    public class GccGenO : Task
    {
        /// <summary>
        /// Comma-separated C include directories; an entry without a ':' is treated as relative and
        /// prefixed with the project file's directory.
        /// </summary>
        [Required]
        public string UserCInclude
        {
            get; set;
        }
        /// <summary>
        /// Assembly include directories, handled the same way as UserCInclude but only by the
        /// S-file builders.
        /// </summary>
        public string UserSInclude
        {
            get; set;
        }
        /// <summary>
        /// Each entry becomes "-" + the GCCCDefine option's paraname + the trimmed entry, e.g. "
        /// -&lt;paraname&gt;DEBUG ".
        /// </summary>
        public string GccCDefine
        {
            get; set;
        }
        public string GccCUndefine
        {
            get; set;
        }
        public string GccAsmDefine
        {
            get; set;
        }
        public string GccAsmUndefine
        {
            get; set;
        }
        /// <summary>
        /// When not blank, it is appended after a "-" exactly as given (trimmed); when blank, the
        /// default from the option table is used instead.
        /// </summary>
        public string OptimizationSelect
        {
            get; set;
        }
        public string ExtraOption
        {
            get; set;
        }
        /// <summary>
        /// Appended verbatim to every C command line; if it contains "-nostdinc", the LLVM C
        /// builder leaves out the toolchain system include directories.
        /// </summary>
        public string CExtraOption
        {
            get; set;
        }
        /// <summary>
        /// Appended verbatim to every assembly command line.
        /// </summary>
        public string SExtraOption
        {
            get; set;
        }
        /// <summary>
        /// 1 means later build steps may continue, 0 means compilation failed or threw.
        /// </summary>
        [Output]
        public int continueSwitch
        {
            get;
            private set;
        }
        /// <summary>
        /// Returns true when nothing failed; every queued process is waited for before errors are
        /// judged, so one bad file does not stop the others from being compiled and reported.
        /// </summary>
        public override bool Execute()
        {
            try
            {
                List<Compiler.AsyncProcess> processlist = new List<AsyncProcess>();
                // Set before the CPP early return so that path also reports success to later
                // targets.
                continueSwitch = 1;
                // CPP projects are not compiled by this task at all.
                if (Configuration.ProjectType == "CPP")
                {
                    return true;
                }
                LogFile.LogMessage("开始C文件并发编译");

                if (Configuration.c_items != null)
                {
                    foreach (var item in Configuration.c_items)
                    {
                        LogFile.LogMessage(string.Format("开始编译文件：,{0}", item.GetMetadata("FullPath")));
                        // A file is compiled only if its name with the extension swapped for ".o"
                        // is in o_rebuild, compared with iCompare; e.g. "C:\p\main.c" is looked up
                        // as "main.o". With o_rebuild null, nothing is compiled.
                        if(Configuration.o_rebuild!= null && Configuration.o_rebuild.Contains(System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(item.GetMetadata("FullPath")), ".o"), Configuration.iCompare))
                        {
                            ProcessInfo pi = null;
                            // GCC processes get no stream-reader callbacks, only a print callback;
                            // under GCC an RV32 C file is printed with LLVMPrint and every other
                            // file with GCCPrint.
                            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                            {
                                if (Configuration.IsRV32())
                                {
                                    pi=new ProcessInfo(Configuration.CC, GetRV32Cparameters(item), Configuration.gcc_bin, null, null, new MessagePrint(LLVMPrint));
                                }
                                else
                                {
                                    pi=new ProcessInfo(Configuration.CC, GetCparameters(item), Configuration.gcc_bin, null, null, new MessagePrint(GCCPrint));
                                }
                            }
                            else
                            {
                                if (Configuration.IsRV32())
                                {
                                    pi = new ProcessInfo(Configuration.llvm_CC, GetRV32Cparameters(item), Configuration.llvm_bin, new MessageProc(LLVMOutputProc), new MessageProc(LLVMErrorProc), new MessagePrint(LLVMPrint));
                                }
                                else
                                {
                                    pi = new ProcessInfo(Configuration.llvm_CC, GetLLVMCparameters(item), Configuration.llvm_bin, new MessageProc(LLVMOutputProc), new MessageProc(LLVMErrorProc), new MessagePrint(LLVMPrint));
                                }

                            }
                            AsyncProcess ap = new AsyncProcess(pi);
                            processlist.Add(ap);
                            // Marks that at least one object file was scheduled in this run.
                            Configuration.DoneGenO = true;
                        }
                    }
                }
                LogFile.LogMessage("开始S文件并发编译");
                if (Configuration.S_items != null)
                {
                    foreach (var item in Configuration.S_items)
                    {
                        LogFile.LogMessage(string.Format("开始编译文件：,{0}", item.GetMetadata("FullPath")));
                        // Same rebuild filter as for C files; a C file and an S file with the same
                        // base name map to the same ".o" entry.
                        if (Configuration.o_rebuild != null && Configuration.o_rebuild.Contains(System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(item.GetMetadata("FullPath")), ".o"), Configuration.iCompare))
                        {

                            ProcessInfo pi = null;
                            // For assembly, GCC always uses GCCPrint, including for RV32.
                            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                            {
                                if (Configuration.IsRV32())
                                {
                                    pi=new ProcessInfo(Configuration.CC, GetRV32Sparameters(item), Configuration.gcc_bin, null, null, new MessagePrint(GCCPrint));
                                }
                                else
                                {
                                    pi=new ProcessInfo(Configuration.CC, GetSparameters(item), Configuration.gcc_bin, null, null, new MessagePrint(GCCPrint));
                                }
                            }
                            else
                            {
                                if (Configuration.IsRV32())
                                {
                                    pi = new ProcessInfo(Configuration.llvm_CC, GetRV32Sparameters(item), Configuration.llvm_bin, new MessageProc(LLVMOutputProc), new MessageProc(LLVMErrorProc), new MessagePrint(LLVMPrint));
                                }
                                else
                                {
                                    pi = new ProcessInfo(Configuration.llvm_CC, GetLLVMSparameters(item), Configuration.llvm_bin, new MessageProc(LLVMOutputProc), new MessageProc(LLVMErrorProc), new MessagePrint(LLVMPrint));
                                }
                            }

                            AsyncProcess ap = new AsyncProcess(pi);
                            processlist.Add(ap);
                            Configuration.DoneGenO = true;
                        }
                    }
                }
                // Blocks until every process in the list has finished; the print callbacks log
                // through this task's Log while this waits.
                Utils.WaitAsyncPoolComplete(processlist, this);
                // HasLoggedErrors covers errors logged by any callback during the wait, including
                // every unmatched stderr line in GCCPrint.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }
                LogFile.LogMessage("编译完成");
            }
            catch (Exception ex)
            {
                // Any exception while scheduling or waiting is reported and treated the same as a
                // compile failure.
                Configuration.ExceptionShoot(ex);
                continueSwitch = 0;
                Util.EndCompiling();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the clang command line for an ARM C file: defines, undefines, optimization, fixed
        /// target flags, user includes, system includes, then "-o" with the object path and the
        /// quoted source path last.
        /// </summary>
        public string GetLLVMCparameters(ITaskItem item)
        {
            // Loads the "C Compiler" option table so the SearchOptions lookups below return its
            // paranames.
            Configuration.ReadOption("C Compiler");
            string parameter = "";
            if (GccCDefine != null)
            {
                // Split on ',' only; e.g. "DEBUG, X=1" yields " -<p>DEBUG  -<p>X=1 ", where the
                // second entry is trimmed of its leading space.
                string[] spl = GccCDefine.Split(',');
                foreach (string cd in spl)
                {
                    if (cd != "" && cd != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCCDefine").paraname + cd.Trim() + " ";
                    }
                }
            }
            if (GccCUndefine != null)
            {
                string[] spl = GccCUndefine.Split(',');
                foreach (string cd in spl)
                {
                    if (cd != "" && cd != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + cd.Trim() + " ";
                    }
                }
            }
            // Unlike the GCC builders, the chosen level is stored in the shared
            // Configuration.OptimizationLevel and then appended from there.
            if (OptimizationSelect.Trim() != "")
            {
                Configuration.OptimizationLevel = OptimizationSelect.Trim();
            }
            else
            {
                // Default level is the option's paraname immediately followed by its defaultval.
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }
            parameter += " -" + Configuration.OptimizationLevel + " ";
            parameter += " -mno-global-merge"; //禁用全局变量优化
            if (CExtraOption != null) parameter += CExtraOption + " ";
            // Only the exact string "Cortex-M0" selects the armv6m target; any other processor
            // value gets the armv7m / cortex-m3 flags.
            if (Configuration.processor == "Cortex-M0")
            {
                parameter += "-ffunction-sections -fdata-sections --target=armv6m-none-eabi -mcpu=cortex-m0 -c -gdwarf-3 -fpack-struct=4 ";
            }
            else
            {
                parameter += "-ffunction-sections -fdata-sections --target=armv7m-none-eabi -mcpu=cortex-m3 -c -gdwarf-3 -fpack-struct=4 ";
            }
            if (UserCInclude != null && UserCInclude.Trim() != "")
            {
                string[] spl = UserCInclude.Split(',');
                foreach (string sp in spl)
                {
                    if (sp != " " && sp != "")
                    {
                        string ssp = sp;
                        // Strips all trailing backslashes, e.g. "inc\\" becomes "inc", so the
                        // closing quote added below is not escaped by a backslash.
                        for (; ssp[ssp.Length - 1] == '\\'; ssp = ssp.Substring(0, ssp.Length - 1))
                            ;
                        // A path with no ':' is taken as relative; with the project at
                        // "C:\p\a.proj", "inc" becomes "C:\p\inc".
                        if (!ssp.Contains(":"))
                            ssp = System.IO.Path.GetDirectoryName(Configuration.project_path) + "\\" + ssp.Trim();
                        parameter += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + ssp.Trim() + "\" ";
                    }
                }        
            }

            // The system include directories are added twice, once as ordinary include options and
            // again below as -isystem; both loops are skipped when CExtraOption contains
            // "-nostdinc".
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach(string iter in Configuration.llvm_sys_include)
                {
                    parameter += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + iter.Trim() + "\" ";
                }
            }

            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (string iter in Configuration.llvm_sys_include)
                {
                    parameter += " -isystem\"" + iter + "\" ";
                }
            }
            // The object goes to OutputPath with only the source's file name kept, e.g.
            // "C:\src\x\main.c" becomes "<OutputPath>\main.o".
            parameter += " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
            parameter += "\"" + item.GetMetadata("FullPath") + "\"";

            return parameter;
        }
        /// <summary>
        /// Builds the clang command line for an ARM assembly file with the integrated assembler, in
        /// the same order as the C builder but without optimization or system includes.
        /// </summary>
        public string GetLLVMSparameters(ITaskItem item)
        {
            // Loads the "Assembler" option table, which the ASM define and undefine lookups below
            // read from.
            Configuration.ReadOption("Assembler");
            string parameter = "";
            if (GccAsmDefine != null)
            {
                string[] spl = GccAsmDefine.Split(',');
                foreach (string as_ in spl)
                {
                    if (as_ != "" && as_ != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + as_.Trim() + " ";
                    }
                }
            }
            if (GccAsmUndefine != null)
            {
                string[] spl = GccAsmUndefine.Split(',');
                foreach (string as_ in spl)
                {
                    if (as_ != "" && as_ != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + as_.Trim() + " ";
                    }
                }
            }
            if (SExtraOption != null) parameter += SExtraOption + " ";
            // Same processor rule as for C: exactly "Cortex-M0" gets armv6m, anything else armv7m
            // / cortex-m3.
            if (Configuration.processor == "Cortex-M0")
            {
                parameter += " --target=armv6m-none-eabi -mcpu=cortex-m0 -c -gdwarf-3 -integrated-as ";
            }
            else
            {
                parameter += " --target=armv7m-none-eabi -mcpu=cortex-m3 -c -gdwarf-3 -integrated-as ";
            }

            if (UserSInclude != null && UserSInclude.Trim() != "")
            {
                string[] spl = UserSInclude.Split(',');
                foreach (string sp in spl)
                {
                    if (sp != " " && sp != "")
                    {
                        string ssp = sp;
                        for (; ssp[ssp.Length - 1] == '\\'; ssp = ssp.Substring(0, ssp.Length - 1))
                            ;
                        if (!ssp.Contains(":"))
                            ssp = System.IO.Path.GetDirectoryName(Configuration.project_path) +"\\"+ ssp.Trim();
                        // Assembly include directories use the GCCCInclude paraname, looked up
                        // after the "Assembler" table was loaded.
                        parameter += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + ssp.Trim() + "\" ";
                    }
                }
            }
            parameter += " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
            // The source is passed with its extension changed to ".S", e.g. "start.s" is given as
            // "start.S", while the object name comes from the item's own file name.
            parameter += "\"" + Path.ChangeExtension(item.GetMetadata("FullPath"), ".S") + "\"";
            return parameter;
        }

        /// <summary>
        /// Builds the arm GCC command line for a C file; the CPU flags are fixed to cortex-m0 with
        /// soft float whatever Configuration.processor holds.
        /// </summary>
        public string GetCparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            Configuration.ReadOption("C Compiler");
            string parameter = "";
            if (GccCDefine != null)
            {
                string[] spl = GccCDefine.Split(',');
                foreach (string cd in spl)
                {
                    if (cd != "" && cd != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCCDefine").paraname + cd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccCDefine完成");
            if (GccCUndefine != null)
            {
                string[] spl = GccCUndefine.Split(',');
                foreach (string cd in spl)
                {
                    if (cd != "" && cd != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + cd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccCUndefine完成");
            // The optimization text is appended directly and Configuration.OptimizationLevel is
            // not updated here.
            if (OptimizationSelect.Trim() != "") parameter += " -" + OptimizationSelect.Trim() + " ";
            else parameter += " -" + Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval + " ";
            LogFile.LogMessage("Ox完成");

            if (CExtraOption != null) parameter += CExtraOption + " ";
            parameter += "-Wall -c -ffunction-sections -fmessage-length=0 -mcpu=cortex-m0 ";// gcc specific
            parameter += "-mthumb -mfloat-abi=soft -g3 -gdwarf-2 ";

            if (UserCInclude != null && UserCInclude.Trim() != "")
            {
                string[] spl = UserCInclude.Split(',');
                foreach (string sp in spl)
                {
                    if (sp != " " && sp != "")
                    {
                        string ssp = sp;
                        for (; ssp[ssp.Length - 1] == '\\'; ssp = ssp.Substring(0, ssp.Length - 1))
                            ;
                        if (!ssp.Contains(":"))
                            ssp = System.IO.Path.GetDirectoryName(Configuration.project_path) + "\\" + ssp.Trim();
                        parameter += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + ssp.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserCInclude完成");
            // Adds the CMSIS core directory found two levels above this assembly's folder, under
            // Configure\arm\m0\cmsis_core.
            parameter += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\..\\..\\Configure\\arm\\m0\\cmsis_core\" ";
            parameter += " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
            parameter += "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("obj完成");

            return parameter;
        }
        /// <summary>
        /// Builds the arm GCC command line for an assembly file; "-x assembler-with-cpp" runs the C
        /// preprocessor first so the defines and include directories take effect.
        /// </summary>
        public string GetSparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            Configuration.ReadOption("Assembler");
            string parameter = "";
            if (GccAsmDefine != null)
            {
                string[] spl = GccAsmDefine.Split(',');
                foreach (string as_ in spl)
                {
                    if (as_ != "" && as_ != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + as_.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmDefine完成");

            if (GccAsmUndefine != null)
            {
                string[] spl = GccAsmUndefine.Split(',');
                foreach (string as_ in spl)
                {
                    if (as_ != "" && as_ != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + as_.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmUndefine完成");

            if (SExtraOption != null) parameter += SExtraOption + " ";
            parameter += " -x assembler-with-cpp -Wall -c -fmessage-length=0 -mcpu=cortex-m0 "; // gcc specific
            parameter += "-mthumb -mfloat-abi=soft -g3 -gdwarf-2 ";

            if (UserSInclude != null && UserSInclude.Trim() != "")
            {
                string[] spl = UserSInclude.Split(',');
                foreach (string sp in spl)
                {
                    if (sp != " " && sp != "")
                    {
                        string ssp = sp;
                        for (; ssp[ssp.Length - 1] == '\\'; ssp = ssp.Substring(0, ssp.Length - 1))
                            ;
                        if (!ssp.Contains(":"))
                            ssp = System.IO.Path.GetDirectoryName(Configuration.project_path) + "\\" + ssp.Trim();
                        parameter += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + ssp.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserSInclude完成");
            parameter += " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
            parameter += "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("-o完成");

            return parameter;
        }

        /// <summary>
        /// Builds the GCC command line for an RV32 C file; -march is the processor string itself
        /// and -mabi comes from Util.GetRV32mabi for that same string.
        /// </summary>
        public string GetRV32Cparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            Configuration.ReadOption("C Compiler");
            string parameter = "";
            if (GccCDefine != null)
            {
                string[] spl = GccCDefine.Split(',');
                foreach (string cd in spl)
                {
                    if (cd != "" && cd != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCCDefine").paraname + cd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccCDefine完成");
            if (GccCUndefine != null)
            {
                string[] spl = GccCUndefine.Split(',');
                foreach (string cd in spl)
                {
                    if (cd != "" && cd != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + cd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccCUndefine完成");
            if (OptimizationSelect.Trim() != "") parameter += " -" + OptimizationSelect.Trim() + " ";
            else parameter += " -" + Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval + " ";
            LogFile.LogMessage("Ox完成");

            if (CExtraOption != null) parameter += CExtraOption + " ";
            parameter += "-g3 -Wall -c  -mcmodel=medany -std=gnu99 -static -ffast-math -fno-common -fno-builtin-printf ";
            parameter += string.Format(" -march={0} -mabi={1} ",Configuration.processor,Util.GetRV32mabi(Configuration.processor));
            
            if (UserCInclude != null && UserCInclude.Trim() != "")
            {
                string[] spl = UserCInclude.Split(',');
                foreach (string sp in spl)
                {
                    if (sp != " " && sp != "")
                    {
                        string ssp = sp;
                        for (; ssp[ssp.Length - 1] == '\\'; ssp = ssp.Substring(0, ssp.Length - 1))
                            ;
                        if (!ssp.Contains(":"))
                            ssp = System.IO.Path.GetDirectoryName(Configuration.project_path) + "\\" + ssp.Trim();
                        parameter += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + ssp.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserCInclude完成");
            // The same arm m0 CMSIS core directory is appended here as in the ARM GCC builder.
            parameter += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\..\\..\\Configure\\arm\\m0\\cmsis_core\" ";
            parameter += " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
            parameter += "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("obj完成");

            return parameter;
        }

        /// <summary>
        /// Builds the GCC command line for an RV32 assembly file; "-Wa,--gdwarf2" passes the DWARF2
        /// debug flag through to the assembler.
        /// </summary>
        public string GetRV32Sparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            Configuration.ReadOption("Assembler");
            string parameter = "";
            if (GccAsmDefine != null)
            {
                string[] spl = GccAsmDefine.Split(',');
                foreach (string as_ in spl)
                {
                    if (as_ != "" && as_ != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + as_.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmDefine完成");

            if (GccAsmUndefine != null)
            {
                string[] spl = GccAsmUndefine.Split(',');
                foreach (string as_ in spl)
                {
                    if (as_ != "" && as_ != " ")
                    {
                        parameter += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + as_.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmUndefine完成");

            if (SExtraOption != null) parameter += SExtraOption + " ";
            parameter += string.Format(" -march={0} -mabi={1} ", Configuration.processor, Util.GetRV32mabi(Configuration.processor));
            parameter += " -c  -Wa,--gdwarf2 ";
            if (UserSInclude != null && UserSInclude.Trim() != "")
            {
                string[] spl = UserSInclude.Split(',');
                foreach (string sp in spl)
                {
                    if (sp != " " && sp != "")
                    {
                        string ssp = sp;
                        for (; ssp[ssp.Length - 1] == '\\'; ssp = ssp.Substring(0, ssp.Length - 1))
                            ;
                        if (!ssp.Contains(":"))
                            ssp = System.IO.Path.GetDirectoryName(Configuration.project_path) + "\\" + ssp.Trim();
                        parameter += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + ssp.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserSInclude完成");
            parameter += " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
            parameter += "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("-o完成");

            return parameter;
        }

        /// <summary>
        /// Runs as a callback with the AsyncProcess as its state; reads the process's stderr as
        /// UTF-8 line by line into ErrorQ until the stream ends.
        /// </summary>
        public void LLVMErrorProc(object stateInfo)
        {
            try
            {
                AsyncProcess l = (AsyncProcess)stateInfo;
                if (l != null)
                {
                    // The stream is decoded as UTF-8 regardless of the process's configured
                    // encoding.
                    StreamReader e = new StreamReader(l.iProcess.StandardError.BaseStream, Encoding.UTF8);
                    string line = e.ReadLine();
                    while (line != null)
                    {
                        l.ErrorQ.Enqueue(line);
                        line = e.ReadLine();
                    }
                }
                else
                {
                    Utils.LogError(unchecked((int)0xC0000001));
                }
                // Set only after the stream is exhausted, marking that ErrorQ now holds every
                // stderr line.
                l.ErrorFinished = true;
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
        }

        /// <summary>
        /// Same as LLVMErrorProc but for stdout into OutputQ, finishing with OutputFinished.
        /// </summary>
        public void LLVMOutputProc(object stateInfo)
        {
            try
            {
                AsyncProcess l = (AsyncProcess)stateInfo;
                if (l != null)
                {
                    StreamReader e = new StreamReader(l.iProcess.StandardOutput.BaseStream, Encoding.UTF8);
                    string line = e.ReadLine();
                    while (line != null)
                    {
                        l.OutputQ.Enqueue(line);
                        line = e.ReadLine();
                    }
                }
                else
                {
                    Utils.LogError(unchecked((int)0xC0000001));
                }
                l.OutputFinished = true;
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
        }

        /// <summary>
        /// Matches a line that ends right after "drive:path.ext:line:" with no column, such as an
        /// include-chain line "In file included from C:\s\a.h:12:"; the extension must be h, c or s
        /// in either case.
        /// </summary>
        Regex llvmerrh = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):$", RegexOptions.Compiled);
        /// <summary>
        /// Matches a diagnostic with no file location, such as "clang: error: no input files"; it
        /// is unanchored, so it also matches the tail of located lines.
        /// </summary>
        Regex llvmerrh2 = new Regex(@"(?<errexe>[\w\-\s]+):[\w ]*[Ee]rror\s*:(?<message>.*)", RegexOptions.Compiled);
        Regex llvmerrl = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):(?<col>\d+):(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*warning\s*:)?(?<msg>.*)", RegexOptions.Compiled);

        /// <summary>
        /// Parses stderr as a small state machine under a lock on the task, so concurrent callbacks
        /// do not interleave counter updates and log calls. The full output text is logged first,
        /// and stdout lines are dequeued and dropped. A located line opens a diagnostic, following
        /// unmatched lines are appended to it, and a line with '^' logs it.
        /// </summary>
        public void LLVMPrint(CProcess cp)
        {
            try
            {
                lock (this)
                {
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    while (cp.OutputQ.Count > 0)
                    {
                        string line = cp.OutputQ.Dequeue();
                    }
                    ErrorInfo errinfo = null;
                    while (cp.ErrorQ.Count > 0)
                    {
                        string line = cp.ErrorQ.Dequeue();
                        
                        Match err = llvmerrh.Match(line);
                        Match err2 = llvmerrh2.Match(line);
                        Match err1 = llvmerrl.Match(line);
                        // llvmerrl must be tried before llvmerrh2: because llvmerrh2 is
                        // unanchored, "C:\s\a.c:3:4: error: x" also matches it, taking "4" as the
                        // tool name.
                        if (err.Success)
                        {
                            // An include-chain line closes any open diagnostic so its context is
                            // not appended to the previous message.
                            errinfo = null;
                        }
                        else if (err1.Success)
                        {
                            string msg = err1.Result("${msg}");
                            string file = err1.Result("${file}");
                            int l = int.Parse(err1.Result("${line}"));
                            int c = int.Parse(err1.Result("${col}"));
                            string err_war1 = err1.Result("${err}");
                            string err_war2 = err1.Result("${war}");
                            // Type is the two labels joined, e.g. " error:" or " warning:"; a
                            // located line with neither label gets an empty Type and is never
                            // logged at the caret.
                            errinfo = new ErrorInfo(err_war1 + err_war2, file, l, c, msg, ""); ;
                        }
                        else
                        {
                            if (err2.Success)
                            {
                                string msg = err2.Result("${message}");
                                string errexe = err2.Result("${errexe}");
                                errinfo = new ErrorInfo("Error", errexe, 1, 0, msg, "");
                                // ErrorCount is shared across all files of the build, so at most
                                // 50 errors are logged in total.
                                if (Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    Log.LogError(String.Empty, String.Empty, String.Empty, errinfo.FileName,
                                                           errinfo.Line, errinfo.Column, errinfo.Line, errinfo.Column,
                                                           errinfo.Information);
                                }
                            }
                            else
                            {
                                // Any other line is context (source snippet) for the open
                                // diagnostic; with none open it is ignored.
                                if (errinfo != null)
                                {
                                    ErrorInfo info = errinfo;
                                    info.Information = info.Information + "\n" + line;
                                }
                                else
                                {
                                    continue;
                                }
                                // The caret line ends the snippet; the diagnostic is logged by a
                                // case-sensitive search for "error" or "warning" in Type, with the
                                // collected lines as its message.
                                if (line.Contains("^"))
                                {
                                    if (errinfo.Type.Contains("error"))
                                    {
                                        if (Configuration.ErrorCount < 50)
                                        {
                                            Configuration.ErrorCount++;
                                            Log.LogError(String.Empty, String.Empty, String.Empty, errinfo.FileName,
                                                errinfo.Line, errinfo.Column, errinfo.Line, errinfo.Column,
                                                errinfo.Information);
                                        }
                                    }

                                    else if (errinfo.Type.Contains("warning"))
                                    {
                                        // Warnings have their own shared cap of 50.
                                        if (Configuration.WarningCount < 50)
                                        {
                                            Configuration.WarningCount++;
                                            Log.LogWarning(String.Empty, String.Empty, String.Empty, errinfo.FileName,
                                                           errinfo.Line, errinfo.Column, errinfo.Line, errinfo.Column,
                                                           errinfo.Information);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
        }
        /// <summary>
        /// Handles GCC stderr one line at a time with no multi-line state and no lock; each
        /// matching line is logged as an error or warning by a case-insensitive check of its label.
        /// </summary>
        public void GCCPrint(CProcess cp)
        {
            try
            {
                Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                while (cp.ErrorQ.Count > 0)
                {
                    string line = cp.ErrorQ.Dequeue();
                    Match err = gccerr.Match(line);
                    if (err.Success)
                    {
                        string file = err.Result("${file}");
                        // The line and column groups are optional; an empty group becomes 0, and
                        // Trim removes the spaces the groups may capture.
                        int l = (err.Result("${line}") == "") ? 0 : int.Parse(err.Result("${line}").Trim());
                        int c = (err.Result("${col}") == "") ? 0 : int.Parse(err.Result("${col}").Trim());
                        string err_war1 = err.Result("${err}");
                        string err_war2 = err.Result("${war}");
                        string msg = err.Result("${msg}");
                        ErrorInfo errinfo = new ErrorInfo(err_war1 + err_war2, file, l, c, msg, string.Empty);
                        // A matched line with neither label, such as "C:\s\a.c: In function 'f':",
                        // gets an empty Type and is dropped.
                        if (errinfo.Type.ToLower().Contains("error"))
                        {
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Log.LogError(String.Empty, String.Empty, String.Empty, errinfo.FileName,
                                    errinfo.Line, errinfo.Column, errinfo.Line, errinfo.Column,
                                    msg);
                            }
                        }

                        else if (errinfo.Type.ToLower().Contains("warning"))
                        {
                            if (Configuration.WarningCount < 50)
                            {
                                Configuration.WarningCount++;
                                Log.LogWarning(String.Empty, String.Empty, String.Empty, errinfo.FileName,
                                                errinfo.Line, errinfo.Column, errinfo.Line, errinfo.Column,
                                                msg);
                            }
                        }

                    }
                    else
                    {
                        // Any stderr line that does not match gccerr is logged as an error without
                        // a location and without the 50 cap, which also fails Execute through
                        // HasLoggedErrors.
                        Log.LogError(line);
                    }
                }

            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
        }
        Regex gccerr = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\./]+\.[HhCcSs]):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>\s*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)", RegexOptions.Compiled);
    }
}
