/*
 * Builds object files for a project's C and assembly sources as an MSBuild task. Execute walks
 * Configuration.c_items and then Configuration.S_items, keeps only the sources whose object name
 * appears in Configuration.o_rebuild, and creates one AsyncProcess per kept source. Each command
 * line comes from one of six builders, picked by toolchain type and by whether IsRV32 holds. On
 * the LLVM toolchain LLVMOutputProc and LLVMErrorProc fill each process's OutputQ and ErrorQ, and
 * LLVMPrint or GCCPrint turns ErrorQ lines into MSBuild errors and warnings. The error and warning
 * counters on Configuration cap each at 50 across all files, and Execute fails once the pool is
 * done if anything was logged as an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;
using System.Reflection;

namespace Compiler
{
    public class GccGenO : Task
    {
        /// <summary>
        /// Comma-separated include directories for C sources. Each entry has its trailing
        /// backslashes removed and, if it has no ':', is taken as relative to the project file's
        /// folder. [Required] makes MSBuild report an error when the task is used without it.
        /// </summary>
        [Required]
        public string UserCInclude
        {
            get;
            set;
        }
        /// <summary>
        /// Same comma-separated format and path rules as UserCInclude, read by the assembly
        /// builders instead of the C ones.
        /// </summary>
        public string UserSInclude
        {
            get;
            set;
        }
        /// <summary>
        /// Comma-separated macro definitions for C; each piece other than "" or " " is trimmed and
        /// emitted behind the prefix from the GCCCDefine option. For example " A, B=1,," yields
        /// options for "A" and "B=1" and skips the two empty pieces.
        /// </summary>
        public string GccCDefine
        {
            get;
            set;
        }

        /// <summary>
        /// Comma-separated macros to undefine for C, split and trimmed like GccCDefine but emitted
        /// under the GCCCUndefine prefix.
        /// </summary>
        public string GccCUndefine
        {
            get;
            set;
        }

        /// <summary>
        /// Assembler counterpart of GccCDefine, using the GCCASMDefine prefix.
        /// </summary>
        public string GccAsmDefine
        {
            get;
            set;
        }

        /// <summary>
        /// Assembler counterpart of GccCUndefine, using the GCCASMUndefine prefix.
        /// </summary>
        public string GccAsmUndefine
        {
            get;
            set;
        }

        /// <summary>
        /// Optimization flag without its leading dash, so " Os " is trimmed and emitted as " -Os ".
        /// A blank value falls back to the GCCOptimizationSelect option's prefix joined with its
        /// default value. Only the C builders read it.
        /// </summary>
        public string OptimizationSelect
        {
            get;
            set;
        }

        public string ExtraOption
        {
            get;
            set;
        }
        /// <summary>
        /// Text appended verbatim to every C command line after the optimization flag. In
        /// GetLLVMCparameters, text containing "-nostdinc" also keeps the LLVM system include
        /// directories off the line.
        /// </summary>
        public string CExtraOption
        {
            get;
            set;
        }
        /// <summary>
        /// Text appended verbatim to every assembler command line, right after the define and
        /// undefine options.
        /// </summary>
        public string SExtraOption
        {
            get;
            set;
        }
        //Project::gccgenO::sw
        [Output]
        public int continueSwitch
        {
            get;
            private set;
        }
        
        /// <summary>
        /// continueSwitch is set to 1 first and dropped to 0 on both failure paths, so it reads 0
        /// only when the run logged an error or threw. A "CPP" project returns true at once without
        /// compiling anything. All processes are created and pooled before the single wait, and the
        /// result is decided only after that wait by Log.HasLoggedErrors.
        /// </summary>
        public override bool Execute()
        {
            //GCC的并发编译，每个文件占用1个进程
            try
            {
                // Holds one AsyncProcess per queued source; every one is created before the task
                // waits on any.
                List<AsyncProcess> asyncProcessPool = new List<AsyncProcess>();
                continueSwitch = 1;
                if (Configuration.ProjectType == "CPP")
                {
                    //cpp项目，暂不支持create库，所以此处不做编译。
                    return true; 
                }
                LogFile.LogMessage ("开始C文件并发编译" );
                // C只编译相应的文件
                if (Configuration.c_items != null)
                {
                    foreach (ITaskItem ct in Configuration.c_items)
                    {
                        LogFile.LogMessage(string.Format("开始编译文件：,{0}",ct.GetMetadata("FullPath") ));
                        // A source is compiled only when its object name is in o_rebuild. The
                        // object name is the file name with its extension swapped, so
                        // "C:\p\src\main.c" is looked up as "main.o", with iCompare as the
                        // comparer. A null o_rebuild compiles nothing. Because only the file name
                        // counts, two main.c files in different folders share one entry and one
                        // output path.
                        if( (Configuration.o_rebuild != null) &&
                            (Configuration.o_rebuild.Contains(Path.ChangeExtension(Path.GetFileName(ct.GetMetadata("FullPath")), ".o"), Configuration.iCompare)
                        ))
                        {
                            ProcessInfo pi1 = null;
                            // TC_GCC uses CC from gcc_bin and passes null for both stream
                            // procedures. Any other toolchain uses llvm_CC from llvm_bin with
                            // LLVMOutputProc and LLVMErrorProc. IsRV32 then picks the RV32 builder
                            // over the ARM one. On the GCC path a C file's print callback is
                            // LLVMPrint for RV32 and GCCPrint otherwise.
                            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                            {
                                if (Configuration.IsRV32())
                                {
                                    pi1 = new ProcessInfo(Configuration.CC, GetRV32Cparameters(ct), Configuration.gcc_bin, null, null, LLVMPrint);
                                }
                                else
                                {
                                    pi1 = new ProcessInfo(Configuration.CC, GetCparameters(ct), Configuration.gcc_bin, null, null, GCCPrint);
                                }
                            }
                            else
                            {
                                if (Configuration.IsRV32())
                                {
                                    pi1 = new ProcessInfo(Configuration.llvm_CC, GetRV32Cparameters(ct), Configuration.llvm_bin, LLVMOutputProc, LLVMErrorProc, LLVMPrint);
                                }
                                else
                                {
                                    //支持llvm的子流程标准错误和标准输出并发处理
                                    pi1 = new ProcessInfo(Configuration.llvm_CC, GetLLVMCparameters(ct), Configuration.llvm_bin, LLVMOutputProc, LLVMErrorProc, LLVMPrint);
                                }
                            }
                            // DoneGenO is set as soon as one source is queued, before any compile
                            // result exists. It is left untouched when no source matches
                            // o_rebuild.
                            AsyncProcess ap1 = new AsyncProcess(pi1);
                            asyncProcessPool.Add(ap1);
                            //设置编译是否成功
                            Configuration.DoneGenO = true;
                        }
                    }
                }
                LogFile.LogMessage("开始S文件并发编译" );
                
                //TASK启动并发编译S文件 编译指定相应的文件
                if (Configuration.S_items != null)
                {
                    foreach (ITaskItem st in Configuration.S_items)
                    {
                        LogFile.LogMessage(string.Format("开始编译文件：,{0}",st.GetMetadata("FullPath") ));
                        // Assembly sources go through the same o_rebuild lookup: "C:\p\boot.s" is
                        // looked up as "boot.o". A C file and an assembly file with the same base
                        // name therefore map to the same object name.
                        if( (Configuration.o_rebuild != null) &&
                            (Configuration.o_rebuild.Contains(Path.ChangeExtension(Path.GetFileName(st.GetMetadata("FullPath")), ".o"), Configuration.iCompare)
                        ))
                        {
                            ProcessInfo pi1 = null;
                            // On the GCC path RV32 assembly is given GCCPrint, whereas RV32 C
                            // above is given LLVMPrint; the LLVM path uses LLVMPrint for both.
                            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                            {
                                if (Configuration.IsRV32())
                                {
                                    pi1 = new ProcessInfo(Configuration.CC, GetRV32Sparameters(st), Configuration.gcc_bin, null, null, GCCPrint);
                                }
                                else
                                {
                                    pi1 = new ProcessInfo(Configuration.CC, GetSparameters(st), Configuration.gcc_bin, null, null, GCCPrint);
                                }
                            }
                            else
                            {
                                if (Configuration.IsRV32())
                                {
                                    pi1 = new ProcessInfo(Configuration.llvm_CC, GetRV32Sparameters(st), Configuration.llvm_bin, LLVMOutputProc, LLVMErrorProc, LLVMPrint);
                                }
                                else
                                {
                                    //支持llvm的子流程标准错误和标准输出并发处理
                                    pi1 = new ProcessInfo(Configuration.llvm_CC, GetLLVMSparameters(st), Configuration.llvm_bin, LLVMOutputProc, LLVMErrorProc, LLVMPrint);
                                }
                            }
                            AsyncProcess ap1 = new AsyncProcess(pi1);
                            asyncProcessPool.Add(ap1);
                            //设置编译是否成功
                            Configuration.DoneGenO = true;
                        }
                    }
                }
                // The error check below runs only after this call returns, with the task itself
                // passed in, so it sees whatever was logged up to that point.
                Utils.WaitAsyncPoolComplete(asyncProcessPool,this);
                // Any error logged during the run fails the task. continueSwitch drops to 0 and
                // Util.EndCompiling runs before returning false.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;//Project::gccgenO::sw
                    Util.EndCompiling();
                    return false;
                }
                LogFile.LogMessage ("编译完成");
                return true;
               
            }
            catch(Exception ex)
            {
                // An exception thrown while building command lines, queuing processes or waiting
                // goes to Configuration.ExceptionShoot, and the task then ends the same way as on
                // logged errors.
                Configuration.ExceptionShoot(ex);
                continueSwitch = 0;//Project::gccgenO::sw
                Util.EndCompiling();
                return false;
            }
        }

        /// <summary>
        /// Builds the LLVM command line for one C source on an ARM Cortex-M target. The order is
        /// defines, undefines, optimization, -mno-global-merge, CExtraOption, target flags, user
        /// includes, LLVM system includes, then -o with the object path and the quoted source last.
        /// The chosen optimization flag is also stored in Configuration.OptimizationLevel, so that
        /// shared value reflects the last C file whose line was built.
        /// </summary>
        public string GetLLVMCparameters(ITaskItem item)
        {
            // ReadOption runs with its section name ("C Compiler" here, "Assembler" in the
            // assembly builders) before any SearchOptions lookup in each builder.
            Configuration.ReadOption("C Compiler");
            string parameters = "";
            if (GccCDefine != null)
            {
                // The split is on commas only, with no quoting or escaping, so a value such as
                // X=a,b becomes two entries: X=a and b.
                string[] devide = GccCDefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "")&&(dd!=" "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCCDefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            if (GccCUndefine != null)
            {
                string[] devide = GccCUndefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "") && (dd != " "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + dd.Trim() + " ";
                    }
                }
            }

            // A non-blank OptimizationSelect wins; otherwise the GCCOptimizationSelect prefix and
            // default value are joined. Either way the result is written to
            // Configuration.OptimizationLevel and then emitted with a leading dash.
            if (OptimizationSelect.Trim() != "")
            {
                Configuration.OptimizationLevel = OptimizationSelect.Trim();
            }
            else
            {
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }
            parameters = parameters + " -" + Configuration.OptimizationLevel + " ";
            
            // 发现需要添加该选项
            parameters += " -mno-global-merge ";
            if (CExtraOption != null)
            {
                parameters = parameters + CExtraOption + " ";
            }
            // m3 参数需要添加 
            if (Configuration.processor == "Cortex-M0")
            {
                // Only the exact processor string "Cortex-M0" selects armv6m and cortex-m0; any
                // other value gets armv7m and cortex-m3. Both branches add per-function and
                // per-data sections, DWARF 3 debug info and -fpack-struct=4.
                parameters+="-ffunction-sections -fdata-sections --target=armv6m-none-eabi -mcpu=cortex-m0 " +
                "-c -gdwarf-3 -fpack-struct=4 ";
            }
            else
            {
                parameters+="-ffunction-sections -fdata-sections --target=armv7m-none-eabi -mcpu=cortex-m3 " +
                "-c -gdwarf-3 -fpack-struct=4 ";
            }
            if (UserCInclude != null)
            {
                if (UserCInclude.Trim() != "")
                {
                    string[] devide = UserCInclude.Split(',');
                    foreach (string dd in devide)
                    {
                        if ((dd != " ")&&(dd != ""))
                        {
                            string finalinclude=dd;
                            // Trailing backslashes are removed before the path is wrapped in
                            // quotes, so "inc\\" becomes "inc". Under the usual Windows argument
                            // parsing, a backslash right before the closing quote would be read as
                            // escaping that quote.
                            while(finalinclude[finalinclude.Length-1]== '\\')//为了防止路径name\格式的
                            {
                               finalinclude=finalinclude.Substring(0,finalinclude.Length-1)  ;
                            }
                            // An entry without ':' is made relative to the project file's folder:
                            // with project_path C:\p\demo.proj, "inc" becomes "C:\p\inc". A drive
                            // path such as "D:\lib" passes through unchanged apart from trimming.
                            if (!finalinclude.Contains(":"))//一定是相对include路径。
                            {
                                finalinclude = Path.GetDirectoryName(Configuration.project_path) + @"\" + finalinclude.Trim();
                            }
                            parameters += @"-" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                                + finalinclude.Trim() + "\" ";
                        }
                    }
                }
            }
            // Without "-nostdinc" in CExtraOption, each LLVM system include directory is added
            // twice: once here with the include prefix, and once after -isystem in the loop below.
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                //llvm加入它自己带的include文件
                foreach (string x in Configuration.llvm_sys_include)
                {
                    parameters += @"-" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                        + x.Trim() + "\" ";
                }
            }
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (string x in Configuration.llvm_sys_include)
                {
                    parameters += " -isystem" + "\"" + x + "\" ";
                }
            }
            // The object goes to OutputPath under the source's file name with .o, so
            // "C:\p\src\main.c" becomes OutputPath\main.o, the same name Execute matched in
            // o_rebuild. The quoted source path comes last.
            parameters = parameters + " -o \"" + Configuration.OutputPath
                                    + @"\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o")
                                    + "\" ";
            parameters = parameters + "\"" + item.GetMetadata("FullPath") + "\"";
            return parameters;
        }

        /// <summary>
        /// Builds the LLVM command line for one assembly source on ARM Cortex-M. It has no
        /// optimization flag and no system include directories. The order is defines, undefines,
        /// SExtraOption, target flags with -integrated-as, user includes, then -o and the source.
        /// </summary>
        public string GetLLVMSparameters(ITaskItem item)
        {
            Configuration.ReadOption("Assembler");
            string parameters = "";
            if (GccAsmDefine != null)
            {
                string[] devide = GccAsmDefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "")&&(dd!=" "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            if (GccAsmUndefine != null)
            {
                string[] devide = GccAsmUndefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "") && (dd != " "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            if (SExtraOption != null)
            {
                parameters = parameters + SExtraOption + " ";
            }
            // m3 参数需要添加 
            if (Configuration.processor == "Cortex-M0")
            {
                // As in the C builder, only "Cortex-M0" selects armv6m; every other processor
                // value is assembled for armv7m and cortex-m3. Both use DWARF 3 debug info and the
                // integrated assembler.
                parameters += " --target=armv6m-none-eabi -mcpu=cortex-m0 "+
                "-c -gdwarf-3 -integrated-as ";
            }
            else
            {
                parameters += " --target=armv7m-none-eabi -mcpu=cortex-m3 "+
                "-c -gdwarf-3 -integrated-as ";
            }
            if (UserSInclude != null)
            {
                if (UserSInclude.Trim() != "")
                {
                    string[] devide = UserSInclude.Split(',');
                    foreach (string dd in devide)
                    {
                        if ((dd != " ")&&(dd != ""))
                        {
                            string finalinclude=dd;
                            while(finalinclude[finalinclude.Length-1]== '\\')//为了防止路径name\格式的
                            {
                                finalinclude=finalinclude.Substring(0,finalinclude.Length-1)  ;
                            }
                            if (!finalinclude.Contains(":"))//一定是相对include路径。
                            {
                                finalinclude = Path.GetDirectoryName(Configuration.project_path) + @"\" + finalinclude.Trim();
                            }
                            // The include prefix is looked up under the GCCCInclude option name,
                            // even though the Assembler section was the one read at the top.
                            parameters += @" -" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                                + finalinclude.Trim() + "\" ";
                        }
                    }
                }
            }
            parameters = parameters + " -o \"" + Configuration.OutputPath
                                    + @"\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o")
                                    + "\" ";
            // The input path is the item's full path with its extension replaced by ".S", so
            // "C:\p\boot.s" is passed as "C:\p\boot.S". The object name still comes from the
            // original file name.
            parameters = parameters + "\"" + Path.ChangeExtension(item.GetMetadata("FullPath"), ".S") + "\"";

            return parameters;
        }
        /// <summary>
        /// Builds the GCC command line for one C source. The CPU is fixed at cortex-m0 in Thumb
        /// mode with soft float, whatever Configuration.processor holds. Unlike GetLLVMCparameters
        /// it leaves Configuration.OptimizationLevel untouched, and it writes a LogFile message
        /// after each stage.
        /// </summary>
        public string GetCparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");

            Configuration.ReadOption("C Compiler");

            string parameters = "";
            if (GccCDefine != null)
            {
                string[] devide = GccCDefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "")&&(dd!=" "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCCDefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccCDefine完成");
            if (GccCUndefine != null)
            {
                string[] devide = GccCUndefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "")&&(dd!=" "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccCUndefine完成");
            // Same choice as in GetLLVMCparameters, but the flag goes straight onto the line
            // without being stored.
            if (OptimizationSelect.Trim() != "")
            {
                parameters = parameters + " -" + OptimizationSelect.Trim() + " ";
            }
            else
            {
                parameters = parameters + " -" + Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval + " ";
            }
            LogFile.LogMessage("Ox完成");
            
            if (CExtraOption != null)
            {
                parameters = parameters + CExtraOption + " ";
            }

            // -fmessage-length=0 keeps each diagnostic on one line. GCCPrint depends on that,
            // because it matches stderr one line at a time with no state between lines.
            parameters = parameters + "-Wall -c -ffunction-sections -fmessage-length=0 "
                + "-mcpu=cortex-m0 "
                + "-mthumb -mfloat-abi=soft -g3 -gdwarf-2 ";

            if (UserCInclude != null)
            {
                if (UserCInclude.Trim() != "")
                {
                    string[] devide = UserCInclude.Split(',');
                    foreach (string dd in devide)
                    {
                        if ((dd != " ")&&(dd != ""))
                        {
                            string finalinclude=dd;
                            while(finalinclude[finalinclude.Length-1]== '\\')//为了防止路径name\格式的
                            {
                               finalinclude=finalinclude.Substring(0,finalinclude.Length-1)  ;
                            }
                            if (!finalinclude.Contains(":"))//一定是相对include路径。
                            {
                                finalinclude = Path.GetDirectoryName(Configuration.project_path) + @"\" + finalinclude.Trim();
                            }
                            parameters += @"-" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                                + finalinclude.Trim() + "\" ";
                        }
                    }
                }
            }
            // After the user includes, a cmsis_core directory is always added. It is found two
            // levels above the executing assembly's folder under Configure\arm\m0, and since
            // include directories are searched in order it comes after every user directory.
            LogFile.LogMessage("UserCInclude完成");
            //加入外部工具的CMSIS include
            parameters += @"-" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                    + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\..\..\Configure\arm\m0\cmsis_core" + "\" ";
            parameters = parameters + " -o \"" + Configuration.OutputPath
                                    + @"\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o")
                                    + "\" ";
            parameters = parameters + "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("obj完成");

            return parameters;
        }

        /// <summary>
        /// Builds the GCC command line for one assembly source. -x assembler-with-cpp sends the
        /// file through the C preprocessor whatever its extension, so the define, undefine and
        /// include options apply to it. The CPU is fixed at cortex-m0 as in GetCparameters, and no
        /// optimization flag is added.
        /// </summary>
        public string GetSparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");

            Configuration.ReadOption("Assembler");

            string parameters = "";
            if (GccAsmDefine != null)
            {
                string[] devide = GccAsmDefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "") && (dd != " "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmDefine完成");
            if (GccAsmUndefine != null)
            {
                string[] devide = GccAsmUndefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "")&&(dd!=" "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmUndefine完成");
            if (SExtraOption != null)
            {
                parameters = parameters + SExtraOption + " ";
            }

            parameters = parameters + " -x assembler-with-cpp -Wall "
                + "-c -fmessage-length=0 -mcpu=cortex-m0 "
                + "-mthumb -mfloat-abi=soft -g3 -gdwarf-2 ";

            if (UserSInclude != null)
            {
                if (UserSInclude.Trim() != "")
                {
                    string[] devide = UserSInclude.Split(',');
                    foreach (string dd in devide)
                    {
                        if ((dd != " ")&&(dd !=""))
                        {
                            string finalinclude=dd;
                            while(finalinclude[finalinclude.Length-1]== '\\')//为了防止路径name\格式的
                            {
                               finalinclude=finalinclude.Substring(0,finalinclude.Length-1)  ;
                            }
                            if (!finalinclude.Contains(":"))//一定是相对include路径。
                            {
                                finalinclude = Path.GetDirectoryName(Configuration.project_path) + @"\" + finalinclude.Trim();
                            }
                            parameters += @" -" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                                + finalinclude.Trim() + "\" ";
                        }
                    }
                }
            }
            LogFile.LogMessage("UserSInclude完成");
            parameters = parameters + " -o \"" + Configuration.OutputPath
                                    + @"\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o")
                                    + "\" ";
            // Unlike GetLLVMSparameters, the source path is passed as it is, with its extension
            // unchanged.
            parameters = parameters + "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("-o完成");

            return parameters;
        }

        /// <summary>
        /// Builds the RISC-V C command line, and both toolchains use it when IsRV32 holds.
        /// Configuration.processor goes straight to -march, and -mabi comes from Util.GetRV32mabi
        /// of the same string, so processor has to hold an architecture string here rather than a
        /// part name such as "Cortex-M0".
        /// </summary>
        public string GetRV32Cparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");

            Configuration.ReadOption("C Compiler");

            string parameters = "";
            if (GccCDefine != null)
            {
                string[] devide = GccCDefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "") && (dd != " "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCCDefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccCDefine完成");
            if (GccCUndefine != null)
            {
                string[] devide = GccCUndefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "") && (dd != " "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccCUndefine完成");
            if (OptimizationSelect.Trim() != "")
            {
                parameters = parameters + " -" + OptimizationSelect.Trim() + " ";
            }
            else
            {
                parameters = parameters + " -" + Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval + " ";
            }
            LogFile.LogMessage("Ox完成");

            if (CExtraOption != null)
            {
                parameters = parameters + CExtraOption + " ";
            }

            // -fno-builtin-printf keeps printf calls as real calls instead of letting the compiler
            // rewrite them as built-ins. -fno-common places tentative definitions in the data
            // sections rather than as common symbols.
            parameters = parameters + "-g3 -Wall -c "
                + " -mcmodel=medany -std=gnu99 -static -ffast-math -fno-common -fno-builtin-printf ";
            parameters += string.Format(" -march={0} -mabi={1} ", Configuration.processor, Util.GetRV32mabi(Configuration.processor));

            if (UserCInclude != null)
            {
                if (UserCInclude.Trim() != "")
                {
                    string[] devide = UserCInclude.Split(',');
                    foreach (string dd in devide)
                    {
                        if ((dd != " ") && (dd != ""))
                        {
                            string finalinclude = dd;
                            while (finalinclude[finalinclude.Length - 1] == '\\')//为了防止路径name\格式的
                            {
                                finalinclude = finalinclude.Substring(0, finalinclude.Length - 1);
                            }
                            if (!finalinclude.Contains(":"))//一定是相对include路径。
                            {
                                finalinclude = Path.GetDirectoryName(Configuration.project_path) + @"\" + finalinclude.Trim();
                            }
                            parameters += @"-" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                                + finalinclude.Trim() + "\" ";
                        }
                    }
                }
            }
            // The same Configure\arm\m0\cmsis_core directory as in GetCparameters is appended here
            // too, after the user includes.
            LogFile.LogMessage("UserCInclude完成");
            //加入外部工具的CMSIS include
            parameters += @"-" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                    + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\..\..\Configure\arm\m0\cmsis_core" + "\" ";
            parameters = parameters + " -o \"" + Configuration.OutputPath
                                    + @"\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o")
                                    + "\" ";
            parameters = parameters + "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("obj完成");

            return parameters;
        }

        /// <summary>
        /// Builds the RISC-V assembly command line, deriving -march and -mabi the same way as
        /// GetRV32Cparameters. It adds no -x option, so the driver picks the language from the
        /// file's extension. --gdwarf2 reaches the assembler through -Wa.
        /// </summary>
        public string GetRV32Sparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");

            Configuration.ReadOption("Assembler");

            string parameters = "";
            if (GccAsmDefine != null)
            {
                string[] devide = GccAsmDefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "") && (dd != " "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmDefine完成");
            if (GccAsmUndefine != null)
            {
                string[] devide = GccAsmUndefine.Split(',');
                foreach (string dd in devide)
                {
                    if ((dd != "") && (dd != " "))
                    {
                        parameters += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + dd.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccAsmUndefine完成");
            if (SExtraOption != null)
            {
                parameters = parameters + SExtraOption + " ";
            }

            parameters += string.Format(" -march={0} -mabi={1} ", Configuration.processor, Util.GetRV32mabi(Configuration.processor));
            parameters += " -c "
                + " -Wa,--gdwarf2 ";

            if (UserSInclude != null)
            {
                if (UserSInclude.Trim() != "")
                {
                    string[] devide = UserSInclude.Split(',');
                    foreach (string dd in devide)
                    {
                        if ((dd != " ") && (dd != ""))
                        {
                            string finalinclude = dd;
                            while (finalinclude[finalinclude.Length - 1] == '\\')//为了防止路径name\格式的
                            {
                                finalinclude = finalinclude.Substring(0, finalinclude.Length - 1);
                            }
                            if (!finalinclude.Contains(":"))//一定是相对include路径。
                            {
                                finalinclude = Path.GetDirectoryName(Configuration.project_path) + @"\" + finalinclude.Trim();
                            }
                            parameters += @" -" + Configuration.SearchOptions("GCCCInclude").paraname + "\""
                                + finalinclude.Trim() + "\" ";
                        }
                    }
                }
            }
            LogFile.LogMessage("UserSInclude完成");
            parameters = parameters + " -o \"" + Configuration.OutputPath
                                    + @"\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o")
                                    + "\" ";
            parameters = parameters + "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("-o完成");

            return parameters;
        }

        //支持llvm的子流程标准错误和标准输出并发处理
        public void LLVMErrorProc(Object stateInfo)
        {
            // Reads the child's stderr as UTF-8 until end of stream, one ErrorQ entry per line,
            // then sets ErrorFinished. stateInfo has to be the AsyncProcess whose iProcess is
            // running, and a null state logs a fixed error code. Exceptions go to
            // Utils.LogException instead of escaping to the caller.
            try
            {
                AsyncProcess aProcess = (AsyncProcess)stateInfo;
                if (aProcess != null)
                {
                    // A fresh reader over the base stream decodes the bytes as UTF-8, whatever
                    // encoding StandardError itself was set up with.
                    StreamReader myErr = new StreamReader(aProcess.iProcess.StandardError.BaseStream, System.Text.Encoding.UTF8);
                    String sLine = myErr.ReadLine(); 
                    while (sLine != null)
                    {
                        aProcess.ErrorQ.Enqueue(sLine);
                        sLine = myErr.ReadLine();
                    }
                }
                else
                {
                    Utils.LogError(unchecked((int)(0xC0000001)));
                }
                aProcess.ErrorFinished = true;
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
        }

        public void LLVMOutputProc(Object stateInfo)
        {
            // Stdout counterpart of LLVMErrorProc: lines go to OutputQ and OutputFinished is set
            // at end of stream. With a separate reader for each stream, both pipes can be drained
            // at once, so a child that fills one is not left waiting while only the other is read.
            try
            {
                AsyncProcess aProcess = (AsyncProcess)stateInfo;
                if (aProcess != null)
                {
                    StreamReader myOutput = new StreamReader(aProcess.iProcess.StandardOutput.BaseStream, System.Text.Encoding.UTF8);
                    String sLine = myOutput.ReadLine();
                    while (sLine != null)
                    {
                        aProcess.OutputQ.Enqueue(sLine);
                        sLine = myOutput.ReadLine();
                    }
                }
                else
                {
                    Utils.LogError(unchecked((int)(0xC0000001)));
                }
                aProcess.OutputFinished = true;
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
        }

        /// <summary>
        /// Matches a header such as "In file included from C:\p\a.h:12:". This is a drive-letter
        /// path (or, on Unix, one from '/') to a .h, .c or .s file, then a line number and nothing else.
        /// </summary>
        Regex llvmerrh = new Regex(
            @"[\w\s]*(?<file>(?:[\w]:|/)[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):$",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches a tool-level error that has no source location, such as "clang: error: no input
        /// files", capturing "clang" as errexe and " no input files" as message. Match searches the
        /// whole line, so it also hits the tail of a located diagnostic like "5: error: x"; this is
        /// why LLVMPrint tries llvmerrl first.
        /// </summary>
        Regex llvmerrh2 =new Regex(
            @"(?<errexe>[\w\-\s]+):[\w ]*[Ee]rror\s*:(?<message>.*)",
            RegexOptions.Compiled);
        #region llvmerrl
        /// <summary>
        /// Matches the head of a clang diagnostic: a drive-letter path (or, on Unix, one from '/'),
        /// then line and column (both required), an optional error or warning tag, and the message.
        /// Relative paths never match.
        /// </summary>
        Regex llvmerrl = new Regex(
            @"[\w\s]*(?<file>(?:[\w]:|/)[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):(?<col>\d+):(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*warning\s*:)?(?<msg>.*)",
            RegexOptions.Compiled);
        #endregion
        #region GccPrint
        /// <summary>
        /// GCC的并发输出
        /// </summary>
        /// 
        public void LLVMPrint(CProcess cp)
        {
            // Parses an LLVM process's stderr as a small state machine. ef holds the diagnostic
            // being collected: a llvmerrl line starts one, the lines that follow are appended to
            // its text, and a line containing '^' logs it according to its tag. An include-chain
            // header clears ef, and unmatched lines that arrive while ef is null are dropped.
            // Stdout is shown through PrintStandardOuputError and then only discarded.
            try
            {
                // 加锁 用来 保证stderr的判断顺序。
                //可以使整个处理能够有序，改善了第一个链接和error
                lock (this)
                {
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    while (cp.OutputQ.Count > 0)
                    {
                        cp.OutputQ.Dequeue();
                    }

                    //如果仍有错误信息未处理，继续处理
                    //Log Err
                    ErrorInfo ef = null;
                    while (cp.ErrorQ.Count > 0)
                    {
                        string Info = cp.ErrorQ.Dequeue();
                        Match x = llvmerrh.Match(Info);
                        Match x2 = llvmerrh2.Match(Info);
                        Match y = llvmerrl.Match(Info);
                        // The header check comes first, so an "In file included from" line closes
                        // the open diagnostic instead of being appended to it.
                        if (x.Success) //若为进入if，则结束m_Procedure错误记录
                        {
                            ef = null;
                        }
                        else if (y.Success) 
                        {
                            // Located diagnostics are tried before llvmerrh2, which would
                            // otherwise match their "N: error:" tail. err and war are empty when
                            // their tags are absent, so a note line gets an empty Type and is
                            // never logged.
                            string sLine = y.Result("${msg}"); //message
                            string sfile = y.Result("${file}");
                            int iLine = int.Parse(y.Result("${line}"));
                            int iCol = int.Parse(y.Result("${col}"));
                            string err = y.Result("${err}");
                            string war = y.Result("${war}");
                            ef = new ErrorInfo(err + war, sfile, iLine, iCol, sLine, "");
                        }
                        else if (x2.Success)
                        {
                            string message = x2.Result("${message}");//错误信息
                            string errexe = x2.Result("${errexe}");
                            ef = new ErrorInfo("Error", errexe, 1, 0, message, "");
                            //记录错误或警告的数目，这是一种特殊错误，无法通过每个文件来产生
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Log.LogError(string.Empty, string.Empty, string.Empty
                                                        , ef.FileName, ef.Line, ef.Column
                                                        , ef.Line, ef.Column, ef.Information, null);
                            }
                            continue;
                        }
                        else if (ef != null)
                        {
                            // Any other line extends the open diagnostic's message; only a line
                            // containing '^' logs it.
                            ef.Information = ef.Information + "\n" + Info;

                            if (Info.Contains(@"^"))
                            {
                                // The tag test is case-sensitive, and clang's "error:" and "fatal
                                // error:" both contain "error". Errors and warnings stop being
                                // logged once Configuration.ErrorCount or WarningCount reaches 50.
                                // The counters live on Configuration, so the cap is shared by
                                // every file and by both print methods; a 51st error is neither
                                // counted nor shown.
                                if (ef.Type.Contains(@"error"))
                                {
                                    //此处设置错误数目。
                                    if (Configuration.ErrorCount < 50)
                                    {
                                        Configuration.ErrorCount++;
                                        Log.LogError(string.Empty, string.Empty, string.Empty
                                                                , ef.FileName, ef.Line, ef.Column
                                                                , ef.Line, ef.Column, ef.Information, null);
                                    }
                                }
                                else if (ef.Type.Contains(@"warning"))
                                {
                                    if (Configuration.WarningCount < 50)
                                    {
                                        Configuration.WarningCount++;
                                        Log.LogWarning(string.Empty, string.Empty, string.Empty
                                                                , ef.FileName, ef.Line, ef.Column
                                                                , ef.Line, ef.Column, ef.Information, null);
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
        /// Unlike llvmerrl, line and column are optional and may contain spaces. The path class is
        /// narrower: it has no $, ^, brackets, braces, parentheses or +. The path starts at a drive
        /// letter or, on Unix, at '/'; '-' is allowed in it.
        /// </summary>
        Regex gccerr = new Regex(
            @"[\w\s]*(?<file>(?:[\w]:|/)[\\\w\s\./\-]+\.[HhCcSs]):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>\s*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)",
            RegexOptions.Compiled);
        /// <summary>
        /// Handles a process run through GCC. The text from PrintStandardOuputError is logged at
        /// High importance, then each ErrorQ line is matched against gccerr on its own, with no
        /// lock and no state between lines. A match whose tag contains "error" or "warning" in any
        /// case becomes a located error or warning under the shared 50-entry caps. A match with
        /// neither tag, such as "C:\p\main.c: In function 'f':", is dropped, and a missing line or
        /// column becomes 0.
        /// </summary>
        public void GCCPrint(CProcess cp)
        {
            try
            {
                Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError(),null);
                while (cp.ErrorQ.Count > 0)
                {
                    string sLine = cp.ErrorQ.Dequeue();
                    //记录错误
                    Match x = gccerr.Match(sLine);
                    if (x.Success)
                    {
                        string sfile = x.Result("${file}");
                        int iLine = (x.Result("${line}") == "" ? 0 : int.Parse(x.Result("${line}").Trim()));
                        int iCol = (x.Result("${col}") == "" ? 0 : int.Parse(x.Result("${col}").Trim()));
                        string err = x.Result("${err}");
                        string war = x.Result("${war}");
                        string msg = x.Result("${msg}");
                        ErrorInfo ef = new ErrorInfo(err + war, sfile, iLine, iCol, msg, string.Empty);
                        // ToLower makes the tag test case-insensitive here, unlike in LLVMPrint.
                        // Type is err followed by war, and error is tested first.
                        if (ef.Type.ToLower().Contains("error"))
                        {
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Log.LogError(string.Empty, string.Empty, string.Empty
                                                        , ef.FileName, ef.Line, ef.Column
                                                        , ef.Line, ef.Column, msg, null);
                            }
                        }
                        else if (ef.Type.ToLower().Contains("warning"))
                        {
                            if (Configuration.WarningCount < 50)
                            {
                                Configuration.WarningCount++;
                                Log.LogWarning(string.Empty, string.Empty, string.Empty
                                                        , ef.FileName, ef.Line, ef.Column
                                                        , ef.Line, ef.Column, msg, null);
                            }
                        }
                    }
                    else
                    {
                        // Every stderr line that does not match gccerr, such as a source echo or a
                        // relative path, is logged as a build error. Any such output
                        // makes Execute return false.
                        Log.LogError(sLine, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
        }
        #endregion
    }
}
