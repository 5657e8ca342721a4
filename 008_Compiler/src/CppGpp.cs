/*
 * Links a C++ firmware image with the g++ driver, converts the resulting .elf into an Intel HEX
 * target file, and reports section sizes, all as one MSBuild task. Execute runs three external
 * tools in order, and each step stops the chain when it logs an error. The g++ command line comes
 * from either the RISC-V builder or the Arm Thumb builder. Both builders fill
 * Configuration.ldFileName, either from a user linker script or from GenerateDefaultLd, before
 * adding the -T option. Print handles the output of all three processes and turns matching
 * compiler or linker lines into MSBuild warnings and errors, under the shared Configuration
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;
using GCC.Compiler.Util;


namespace Compiler
{
    /// <summary>
    /// Settings arrive as MSBuild task properties, and the shared Configuration object supplies the
    /// tool paths, the processor, the input item lists and the running warning and error counts
    /// used here.
    /// </summary>
    public class CppGpp : Task
    {
        /// <summary>
        /// MSBuild refuses to run the task when this required property is not supplied.
        /// </summary>
        [Required]
        public string OutputMap { get; set; }
        public string OutputList { get; set; }
        public string OutputSize { get; set; }

        /// <summary>
        /// A comma-separated list of preprocessor definitions. Each non-blank entry is trimmed and
        /// emitted as its own option.
        /// </summary>
        public string GccCPPDefine { get; set; }
        public string UseUserLDFile { get; set; }
        public string NoDefaultLibs { get; set; }
        public string NoStdLib { get; set; }
        /// <summary>
        /// Trim is called on this value with no null check in both parameter builders, so it must
        /// be supplied, even as an empty string. An empty value selects the option table's default.
        /// </summary>
        public string OptimizationSelect { get; set; }
        /// <summary>
        /// Read only when the UseUserLDFile switch is on. A value without ':' is treated as
        /// relative to the project directory.
        /// </summary>
        public string LDFilePath { get; set; }
        /// <summary>
        /// Holds a plain hex start address, or, when StartupRom parses as an integer, an encoded
        /// ROM/RAM layout that GenerateDefaultLd decodes.
        /// </summary>
        public string RamStartAddress { get; set; }
        public string RamSize { get; set; }
        public string RomStartAddress { get; set; }
        public string RomSize { get; set; }
        public string UserLibraryInclude { get; set; }
        public string UserLibrary { get; set; }
        public string LinkerExtraOption { get; set; }
        /// <summary>
        /// Either an encoded region-to-file map, when StartupRom is numeric, or a plain
        /// ';'-separated file list, all of which is placed under RAM1.
        /// </summary>
        public string RamFiles { get; set; }

        /// <summary>
        /// When this parses as an integer, GenerateDefaultLd decodes RomStartAddress and RamFiles.
        /// Otherwise it builds a single ROM1/RAM1 layout from the plain address and size
        /// properties.
        /// </summary>
        public string StartupRom { get; set; }
        public string OptimizeLibrary { get; set; }
        public string UserCInclude { get; set; }
        /// <summary>
        /// Set to 1 only when link, hex conversion and size analysis all succeed. Every failure or
        /// exception path sets it to 0.
        /// </summary>
        [Output]
        public int continueSwitch { get; private set; }
        /// <summary>
        /// Parses gcc-style lines. For example, "main.o: warning: text" yields file "main.o", war "
        /// warning " and msg " text". A line matched through the numeric line branch leaves err and
        /// war empty, and Print then drops it because its type contains neither word.
        /// </summary>
        private Regex gccerr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+.([CcOoSs]|exe)):((?<line>\d+)|(?<sub>\(.*\))|(?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)", RegexOptions.Compiled);
        private Regex llderr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+):(?<lld>\s*\[lld\])((?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Runs link, objcopy and size in that order, because each later tool reads the .elf that
        /// g++ writes. After each step, Log.HasLoggedErrors is checked, so an error reported
        /// through Print at any stage ends the task with false.
        /// </summary>
        public override bool Execute()
        {
            try
            {
                // Loads the "C++ Compiler" option set, which SearchOptions reads inside the
                // parameter builders.
                Configuration.ReadOption("C++ Compiler");
                LogFile.LogMessage("g++");
                ProcessInfo pi;


                /*  build the parameters to compile the file */

                if (Configuration.IsRV32() == true)
                {
                    // rv32
                    pi = new ProcessInfo(Configuration.GPP, GetRV32Parameters(), Configuration.gcc_bin, null, null, Print);
                }
                else
                {
                    // Arm thumb
                    pi = new ProcessInfo(Configuration.GPP, GetParameters(), Configuration.gcc_bin, null, null, Print);
                }

                // Print is passed in as the output handler, so compiler diagnostics are logged
                // while this process runs.
                SyncProcess syncp = new SyncProcess(pi);
                Int32 returnStatus = syncp.Execute();
                // Polls every 10 ms until the g++ process has exited, so the error check below
                // sees every diagnostic Print logged.
                while (!syncp.IsExited())
                {
                    Thread.Sleep(10);
                }

                // Link errors arrive only through Print's LogError calls, so the logged-error flag
                // is the link step's pass/fail signal here.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }

                /*  elf convert to hex  */
                LogFile.LogMessage("生成目标文件");
                // A missing tool is logged as an error, but the process is still started. The
                // logged error makes the HasLoggedErrors check after this step return false. The
                // check against 50 keeps to the same error cap that Print uses.
                if (!File.Exists(Configuration.OBJCOPY) && Configuration.ErrorCount < 50)
                {
                    Configuration.ErrorCount++;
                    Log.LogError("", "", "", Configuration.targetFile, 1, 1, 0, 0, Configuration.OBJCOPY + " " + CompilerMsg.Message.DONOTEXIST);
                }
                // Reads targetFile with its extension swapped to .elf and writes Intel HEX to
                // targetFile itself. The .elf is the file g++ produced through "-o".
                pi = new ProcessInfo(Configuration.OBJCOPY, string.Format("-O ihex \"{0}\" \"{1}\"", Path.ChangeExtension(Configuration.targetFile, ".elf"), Configuration.targetFile), Configuration.gcc_bin, null, null, Print);
                syncp = new SyncProcess(pi);
                returnStatus = syncp.Execute();
                // A non-zero exit code fails the step directly, without waiting for diagnostics.
                if (returnStatus != 0)
                {
                    // The code is printed in hex. For example, exit code 1 becomes "0x1", and -1
                    // becomes "0xffffffff" because Convert.ToString renders negative values in
                    // two's complement.
                    var ei = new ErrorInfo("error", pi.Exe, 0, 0, String.Format("执行失败，错误码:0x{0}", Convert.ToString(returnStatus, 16)), "");
                    Log.LogError("", "", "", ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
                    continueSwitch = 0;
                    return false;
                }
                // Waits for the objcopy process before the logged-error check, mirroring the
                // polling loop used after g++.
                Utils.WaitSyncComplete(syncp);
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }
                /*  size analysis  */

                LogFile.LogMessage("空间分析");
                // Same missing-tool handling as for objcopy: the error is logged and the later
                // HasLoggedErrors check ends the task.
                if (!File.Exists(Configuration.SIZE) && Configuration.ErrorCount < 50)
                {
                    Configuration.ErrorCount++;
                    Log.LogError("", "", "", Configuration.targetFile, 1, 1, 0, 0, Configuration.llvm_size + " " + CompilerMsg.Message.DONOTEXIST);
                }
                // Runs the size tool in Berkeley format with hex output ("-x") on the linked .elf.
                // Its output reaches the build log through Print.
                pi = new ProcessInfo(Configuration.SIZE, string.Format(" --format=berkeley -x  \"{0}\"", Path.ChangeExtension(Configuration.targetFile, ".elf")), Configuration.gcc_bin, null, null, Print);
                syncp = new SyncProcess(pi);
                returnStatus = syncp.Execute();
                if (returnStatus != 0)
                {
                    var ei = new ErrorInfo("error", pi.Exe, 0, 0, String.Format("执行失败，错误码:0x{0}", Convert.ToString(returnStatus, 16)), "");
                    Log.LogError("", "", "", ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
                    continueSwitch = 0;
                    return false;
                }
                Utils.WaitSyncComplete(syncp);
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }


                // Reached only after all three tools ran without a non-zero exit code or a logged
                // error.
                continueSwitch = 1;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the tools, the file I/O or the parameter builders ends the
                // task as failed.
                Configuration.ExceptionShoot(ex);
                continueSwitch = 0;
                return false;
            }
            finally
            {
                // Runs on every exit path, including early returns and exceptions.
                Util.EndCompiling();
            }
        }

        /// <summary>
        /// Builds the Arm Thumb g++ command line. Part of the result is a side effect:
        /// Configuration.OptimizationLevel and Configuration.ldFileName are both set here, and the
        /// linker script may be written to disk. The order ends with the options, then "-T script",
        /// then the map file, then "-o elf", then the sources and objects, then the libraries.
        /// </summary>
        public string GetParameters()
        {

            LogFile.LogMessage("生成编译参数");
            string arg = "";

            // For example, "O2" gives " -O2 ". When empty, the flag is assembled from the option
            // table's paraname and default value.
            if (OptimizationSelect.Trim() != "")
            {
                Configuration.OptimizationLevel = OptimizationSelect.Trim();
            }
            else
            {
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }

            arg = arg + " -" + Configuration.OptimizationLevel + " ";

            // Soft-float ABI with RTTI and exceptions disabled. Per-function and per-data sections
            // let the later --gc-sections drop unreferenced code.
            arg += "-gdwarf-3 -mfloat-abi=soft -fno-rtti -fno-exceptions -ffunction-sections  -fdata-sections ";

            // Only "Cortex-M0" selects cortex-m0. Any other processor string, null included, falls
            // through to cortex-m3.
            if (Configuration.processor == "Cortex-M0")
            {
                arg += " -mcpu=cortex-m0 ";
            }
            else
            {
                arg += " -mcpu=cortex-m3 ";
            }

            if (GccCPPDefine != null)
            {
                // For example, "A, B=1" splits into "A" and " B=1". Both are trimmed and each
                // becomes "-" + paraname + name. Only entries that are exactly "" or " " are
                // skipped.
                foreach (string g in GccCPPDefine.Split(','))
                {
                    if (g != "" && g != " ")
                    {
                        arg = arg + " -" + Configuration.SearchOptions("GCCCPPDefine").paraname + g.Trim() + " ";
                    }
                }
            }

            // The toolchain include directory and two Thumb v6-m library directories are located
            // relative to gcc_bin. The second path names a fixed GCC version directory.
            arg = arg + " -I\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\include\" ";
            arg = arg + " -L\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\lib\\thumb\\v6-m\" ";
            arg = arg + " -L\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\lib\\gcc\\arm-none-eabi\\7.3.1\\thumb\\v6-m\" ";
            // UseUserLDFile is interpreted by Configuration.InputSwitch, falling back to the
            // option table default when the property is unset.
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                // Existence is tested on LDFilePath as given. The value then kept is made absolute
                // by prefixing the project directory when it has no drive colon.
                if (File.Exists(LDFilePath))
                {
                    string filePath = LDFilePath.Trim();
                    if (!filePath.Contains(":"))
                    {
                        filePath = Path.GetDirectoryName(Configuration.project_path) + "\\" + filePath.Trim();
                    }
                    Configuration.ldFileName = filePath;
                }
                else
                {
                    // A requested script that is missing produces a warning, not an error, and the
                    // generated default script is used instead.
                    string ldFile = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning("", "", "", Configuration.targetFile, 1, 1, 0, 0, LDFilePath + " " + CompilerMsg.Message.DONOTEXIST + ", " + CompilerMsg.Message.GENERATEDEFAULTLD);
                    Log.LogMessage(MessageImportance.High, "\r\n" + CompilerMsg.Message.DEFUALTGENERATED + ldFile);
                    Configuration.ldFileName = ldFile;
                }
            }
            else
            {
                string ldFile = GenerateDefaultLd();
                Log.LogMessage(MessageImportance.High, "\r\n" + CompilerMsg.Message.DEFUALTGENERATED + ldFile);
                Configuration.ldFileName = ldFile;
            }
            LogFile.LogMessage("LD文件完成");


            /*  LinkerExtraOption*/

            if (LinkerExtraOption != null)
            {
                // Appended verbatim with no separator added, so any spacing between it and the
                // next option must be part of the value itself.
                arg += LinkerExtraOption;
            }
            // The Thumb and map-printing linker options are added only for the ARM_NONE_EABI
            // toolchain type.
            if (Configuration.tool_chain_type == XMLOperation.ToolChainType.ARM_NONE_EABI)
            {
                arg += "-nostartfiles -Xlinker --print-map ";


                arg += "-Xlinker --no-enum-size-warning ";
                arg += "-mthumb  -mthumb-interwork ";
            }

            /*  include path   -I\"C:\WorkSpace\TestProject\test test\include\"  */
            if (UserCInclude != null && UserCInclude.Trim() != "")
            {

                // Each include path loses all trailing backslashes. For example, "inc\\" becomes
                // "inc", so a closing quote is not escaped on the command line.
                foreach (string ucinc in UserCInclude.Split(','))
                {
                    if (ucinc != " " && ucinc != "")
                    {
                        string temp = ucinc;
                        while (temp[temp.Length - 1] == '\\')
                        {
                            temp = temp.Substring(0, temp.Length - 1);
                        }

                        // A path with no ':' is treated as relative and rebased on the project
                        // file's directory. For example, "inc" becomes "<projectdir>\inc".
                        if (!temp.Contains(":"))
                        {
                            temp = Path.GetDirectoryName(Configuration.project_path) + "\\" + temp.Trim();

                        }

                        arg = arg + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + temp.Trim() + "\" ";

                    }
                }
            }
            // Library search paths get the same trailing-backslash and relative-path handling as
            // the include paths, but use the GCCLibraryInclude option prefix.
            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                ///  C++
                foreach (string ulinc in UserLibraryInclude.Split(','))
                {
                    if (ulinc != " " && ulinc != "")
                    {
                        string temp = ulinc;
                        while (temp[temp.Length - 1] == '\\')
                        {
                            temp = temp.Substring(0, temp.Length - 1);
                        }
                        if (!temp.Contains(":"))
                        {
                            temp = Path.GetDirectoryName(Configuration.project_path) + "\\" + temp.Trim();

                        }

                        arg = arg + "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + temp.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");
            // Each user library name is trimmed and emitted with the GCCLibrary prefix followed by
            // a space, without any lib-prefix stripping.
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                foreach (string ul in UserLibrary.Split(','))
                {
                    if (ul != " " && ul != "")
                    {
                        arg = arg + "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + ul.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");
            /*  ld file  */
            arg = arg + " -T \"" + Configuration.ldFileName + "\" ";
            // Discards unreferenced sections, which pairs with -ffunction-sections and
            // -fdata-sections above.
            arg += "-Wl,--gc-sections ";


            // The map file sits beside the target with a .map extension, for example "out\app.hex"
            // gives "out\app.map".
            arg = arg + "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";

            {
                // Collects the quoted full paths of the C++, C, assembly and object items in that
                // order. A null list is skipped, so a project may supply any subset.
                string tempstring = "";
                if (Configuration.cpp_items != null)
                {
                    foreach (ITaskItem obj in Configuration.cpp_items)
                    {
                        tempstring = tempstring + "\"" + obj.GetMetadata("FullPath") + "\" ";
                    }
                }
                LogFile.LogMessage("CPPOBJ完成");
                if (Configuration.c_items != null)
                {
                    foreach (ITaskItem obj in Configuration.c_items)
                    {
                        tempstring = tempstring + "\"" + obj.GetMetadata("FullPath") + "\" ";
                    }
                }
                LogFile.LogMessage("COBJ完成");
                if (Configuration.S_items != null)
                {
                    foreach (ITaskItem obj in Configuration.S_items)
                    {
                        tempstring = tempstring + "\"" + obj.GetMetadata("FullPath") + "\" ";
                    }
                }
                LogFile.LogMessage("SOBJ完成");
                if (Configuration.o_items != null)
                {
                    foreach (ITaskItem obj in Configuration.o_items)
                    {
                        tempstring = tempstring + "\"" + obj.GetMetadata("FullPath") + "\" ";
                    }
                }
                LogFile.LogMessage("目标完成");

                // The .elf name is derived from targetFile, which must match the path that Execute
                // later passes to objcopy and size.
                string elf_name = Path.ChangeExtension(Configuration.targetFile, ".elf");
                arg = arg + "-o \"" + elf_name + "\" " + tempstring;

                // For example, "C:\x\libMyLib.a" becomes "MyLib" and then "-lMyLib". A name
                // without the "lib" prefix is passed through unchanged. Unlike the other item
                // lists, lib_items is not null-checked.
                foreach (ITaskItem lib in Configuration.lib_items)
                {
                    string libname = Path.GetFileNameWithoutExtension(lib.GetMetadata("FullPath"));
                    if (libname.StartsWith("lib"))
                    {
                        libname = libname.Substring(3);
                    }
                    //  -l option only accept file name without "lib"(ex. MyLib is right,libMyLin is wrong)
                    arg = arg + " -l" + libname + " ";
                }
                // The newlib nano C and C++ runtimes and the nosys stubs are always linked after
                // the user libraries.
                arg += "  -lstdc++_nano -lc_nano -lg_nano -lnosys ";
            }
            return arg;
        }

        /// <summary>
        /// 用于rv编译命令参数生成
        /// </summary>
        /// <returns></returns>
        public string GetRV32Parameters()
        {

            // Builds the RISC-V g++ command line with the same linker-script, include, library and
            // input handling as GetParameters, and the same side effects on Configuration. It
            // differs in the architecture flags, the C++ code-generation options, and in adding
            // the runtime libraries only when no-default-library flags are absent.
            LogFile.LogMessage("生成编译参数");
            string arg = "";
            // The -mabi value comes from Util.GetRV32mabi for the processor string. The same value
            // is reused below as a path component of the library search directories.
            string rv = Util.GetRV32mabi(Configuration.processor);
            arg += $" -march={Configuration.processor} -mabi={rv} ";

            if (GccCPPDefine != null)
            {
                foreach (string g in GccCPPDefine.Split(','))
                {
                    if (g != "" && g != " ")
                    {
                        arg = arg + " -" + Configuration.SearchOptions("GCCCPPDefine").paraname + g.Trim() + " ";
                    }
                }
            }
            // Same rule as in GetParameters: a non-empty selection is used as is, otherwise the
            // table default. This must run before OptimizationLevel is appended.
            if (OptimizationSelect.Trim() != "")
            {
                Configuration.OptimizationLevel = OptimizationSelect.Trim();
            }
            else
            {
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }

            arg = arg + " -" + Configuration.OptimizationLevel + " ";

            arg += " -gdwarf-3 ";


            // medany code model with small-data placement limited to 8-byte objects.
            arg += " -mcmodel=medany -msmall-data-limit=8 ";
            arg += " -fmessage-length=0 -fsigned-char -ffunction-sections -fdata-sections -fno-move-loop-invariants ";

            // Same linker-script selection as GetParameters: an existing user script is used, and
            // a missing one produces a warning and the generated default.
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))

            {
                if (File.Exists(LDFilePath))
                {

                    string filePath = LDFilePath.Trim();
                    if (!filePath.Contains(":"))
                    {
                        filePath = Path.GetDirectoryName(Configuration.project_path) + "\\" + filePath.Trim();
                    }
                    Configuration.ldFileName = filePath;
                }
                else
                {
                    string ldFile = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning("", "", "", Configuration.targetFile, 1, 1, 0, 0, LDFilePath + " " + CompilerMsg.Message.DONOTEXIST + ", " + CompilerMsg.Message.GENERATEDEFAULTLD);
                    Log.LogMessage(MessageImportance.High, "\r\n" + CompilerMsg.Message.DEFUALTGENERATED + ldFile);
                    Configuration.ldFileName = ldFile;
                }
            }
            else
            {
                string ldFile = GenerateDefaultLd();
                Log.LogMessage(MessageImportance.High, "\r\n" + CompilerMsg.Message.DEFUALTGENERATED + ldFile);
                Configuration.ldFileName = ldFile;
            }
            LogFile.LogMessage("LD文件完成");


            /*  LinkerExtraOption*/

            if (LinkerExtraOption != null)
            {
                // Appended verbatim. A "-nodefaultlibs" or "-nostdlib" placed here is what the
                // check near the end detects.
                arg += LinkerExtraOption;
            }

            /*  include path   -I\"C:\WorkSpace\TestProject\test test\include\"  */
            if (UserCInclude != null && UserCInclude.Trim() != "")
            {

                foreach (string ucinc in UserCInclude.Split(','))
                {
                    if (ucinc != " " && ucinc != "")
                    {
                        string temp = ucinc;
                        while (temp[temp.Length - 1] == '\\')
                        {
                            temp = temp.Substring(0, temp.Length - 1);
                        }

                        if (!temp.Contains(":"))
                        {
                            temp = Path.GetDirectoryName(Configuration.project_path) + "\\" + temp.Trim();

                        }

                        arg = arg + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + temp.Trim() + "\" ";

                    }
                }
            }
            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                ///  C++
                foreach (string ulinc in UserLibraryInclude.Split(','))
                {
                    if (ulinc != " " && ulinc != "")
                    {
                        string temp = ulinc;
                        while (temp[temp.Length - 1] == '\\')
                        {
                            temp = temp.Substring(0, temp.Length - 1);
                        }
                        if (!temp.Contains(":"))
                        {
                            temp = Path.GetDirectoryName(Configuration.project_path) + "\\" + temp.Trim();

                        }

                        arg = arg + "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + temp.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                foreach (string ul in UserLibrary.Split(','))
                {
                    if (ul != " " && ul != "")
                    {
                        arg = arg + "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + ul.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");
            // Disables exceptions, RTTI, atexit registration through __cxa_atexit and thread-safe
            // static initialisation.
            arg += " -fabi-version=0 -fno-exceptions -fno-rtti -fno-use-cxa-atexit -fno-threadsafe-statics ";
            // Startup files are not linked.
            arg += " -nostartfiles -Xlinker ";
            /*  ld file  */
            arg = arg + " -T \"" + Configuration.ldFileName + "\" ";
            arg += "-Wl,--gc-sections ";


            arg = arg + "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";

            {
                string tempstring = "";
                if (Configuration.cpp_items != null)
                {
                    foreach (ITaskItem obj in Configuration.cpp_items)
                    {
                        tempstring = tempstring + "\"" + obj.GetMetadata("FullPath") + "\" ";
                    }
                }
                LogFile.LogMessage("CPPOBJ完成");
                if (Configuration.c_items != null)
                {
                    foreach (ITaskItem obj in Configuration.c_items)
                    {
                        tempstring = tempstring + "\"" + obj.GetMetadata("FullPath") + "\" ";
                    }
                }
                LogFile.LogMessage("COBJ完成");
                if (Configuration.S_items != null)
                {
                    foreach (ITaskItem obj in Configuration.S_items)
                    {
                        tempstring = tempstring + "\"" + obj.GetMetadata("FullPath") + "\" ";
                    }
                }
                LogFile.LogMessage("SOBJ完成");
                if (Configuration.o_items != null)
                {
                    foreach (ITaskItem obj in Configuration.o_items)
                    {
                        tempstring = tempstring + "\"" + obj.GetMetadata("FullPath") + "\" ";
                    }
                }
                LogFile.LogMessage("目标完成");

                string elf_name = Path.ChangeExtension(Configuration.targetFile, ".elf");
                arg = arg + "-o \"" + elf_name + "\" " + tempstring;

                // The check is a substring search over the whole command line built so far, so
                // these flags suppress the default libraries wherever they appear, whether in
                // LinkerExtraOption, the defines or a path.
                if (!arg.Contains("-nodefaultlibs") && !arg.Contains("-nostdlib"))
                {

                    string math_lib = "-lgcc";
                    // For example, with GCC_Name "N", GCC_Version "V", processor "P" and mabi "M",
                    // the search path is gcc_bin\..\lib\gcc\N\V\P\M.
                    arg = arg + math_lib + " -L\"" + Path.Combine(Configuration.gcc_bin + "\\..\\lib\\gcc", Configuration.GCC_Name, Configuration.GCC_Version, Configuration.processor, rv) + "\" ";
                    arg = arg + "-lstdc++ -lc_nano -lg_nano -lnosys " + " -L\"" + Path.Combine(Configuration.gcc_bin + "\\..\\", Configuration.GCC_Name, "lib", Configuration.processor, rv) + "\" ";
                }

            }
            return arg;
        }
        /// <summary>
        /// Output handler for every process this task starts. It logs the raw text, empties the
        /// stdout queue, then classifies each stderr line as a warning or an error. Lines that
        /// neither pattern matches are skipped.
        /// </summary>
        public void Print(CProcess cp)
        {
            try
            {
                // Serialises calls, so concurrent output callbacks cannot interleave logging or
                // race on the shared counters.
                lock (this)
                {
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    // Standard output is already printed through PrintStandardOuputError, so its
                    // queue is just cleared.
                    while (cp.OutputQ.Count > 0)
                        cp.OutputQ.Dequeue();
                    while (cp.ErrorQ.Count > 0)
                    {
                        string component = cp.ErrorQ.Dequeue();
                        Match mcErr = gccerr.Match(component);
                        Match mcErr1 = llderr.Match(component);
                        ErrorInfo ei = null;
                        // The lld pattern is tested first. A line matching both patterns is
                        // therefore reported in the lld form, without a line number.
                        if (mcErr1.Success)
                        {
                            string msg = mcErr1.Result("${msg}");
                            string file = mcErr1.Result("${file}");
                            string err = mcErr1.Result("${err}");
                            string war = mcErr1.Result("${war}");
                            ei = new ErrorInfo(err + war, file, 0, 0, msg, "");
                        }
                        else if (mcErr.Success)
                        {
                            string msg = mcErr.Result("${msg}");
                            string file = mcErr.Result("${file}");
                            // An empty line group parses as 0 instead of throwing in int.Parse.
                            int line = mcErr.Result("${line}").Trim() == "" ? 0 : int.Parse(mcErr.Result("${line}"));
                            string sub = mcErr.Result("${sub}");
                            string err = mcErr.Result("${err}");
                            string war = mcErr.Result("${war}");
                            // The message is prefixed with the sub group and a colon. When sub is
                            // empty the message starts with ":".
                            ei = new ErrorInfo(err + war, file, line, 0, String.Format("{0}:{1}", sub, msg), "");
                        }
                        if (ei == null)
                            continue;

                        // Warnings stop being logged once 50 have been counted in the shared
                        // Configuration count, which other steps also increment.
                        if (ei.Type.Contains("warning"))
                        {
                            if (Configuration.WarningCount < 50)
                            {
                                Configuration.WarningCount++;
                                Log.LogWarning("", "", "", ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
                            }
                        }
                        else
                        {
                            // A type containing neither "warning" nor "error" is silently ignored.
                            // Errors are capped at 50 like warnings.
                            if (ei.Type.Contains("error") && Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Log.LogError("", "", "", ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);

                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions during parsing or logging are recorded and swallowed, so a bad output
                // line does not break the running process handler.
                Utils.LogException(e);
            }
        }

        /// <summary>
        /// Fills the Default_CPP.ld template shipped in the Configure folder beside the
        /// application. The $$$FLASH$$$ placeholder is replaced with ROM region lines and $$$RAM$$$
        /// with RAM region lines, and the result is written to OutputPath\Default.ld. Returns that
        /// path, which the callers store in Configuration.ldFileName.
        /// </summary>
        public string GenerateDefaultLd()
        {
            string ldfile = Path.Combine(Application.StartupPath, "Configure", "Default_CPP.ld");
            string data = File.ReadAllText(ldfile);
            int romcount;

            Dictionary<string, Tuple<string, string>> RAM_ROMInfo;
            Dictionary<string, List<string>> RamFilesInfo;

            // A numeric StartupRom switches to reading a full multi-region layout from
            // RomStartAddress. A non-numeric value uses the single-region properties.
            if (Int32.TryParse(StartupRom, out romcount))
            {
                try
                {
                    // '$' and space are trimmed from both ends before decoding. Any decode
                    // failure, whether from a bad format or a null value, falls back to the
                    // single-region layout in the catch block.
                    RAM_ROMInfo = (Dictionary<string, Tuple<string, string>>)GccGenH.Decode(RomStartAddress.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, Tuple<string, string>>));
                }
                catch
                {
                    // Fallback layout: ROM1 defaults to address 0x0 and RAM1 to 0x20000000 when
                    // their size properties are empty. Without a size, the configured default
                    // sizes are used and the address properties are ignored.
                    RAM_ROMInfo = new Dictionary<string, Tuple<string, string>>();
                    if (RomSize != null && RomSize.Trim() != "")
                    {
                        RAM_ROMInfo["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                    }
                    else
                    {
                        RAM_ROMInfo["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                    }


                    if (RamSize != null && RamSize.Trim() != "")
                    {

                        RAM_ROMInfo["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);

                    }
                    else
                    {
                        RAM_ROMInfo["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                    }

                    // The unused regions 2 and 3 get zero length, so the template still receives
                    // lines for all six region names.
                    RAM_ROMInfo["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                    RAM_ROMInfo["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                    RAM_ROMInfo["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                    RAM_ROMInfo["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                }
                try
                {
                    // A failed decode leaves the map null, which the next block replaces with
                    // empty lists for all six regions.
                    RamFilesInfo = (Dictionary<string, List<string>>)GccGenH.Decode(RamFiles.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, List<string>>));
                }
                catch
                {
                    RamFilesInfo = null;
                }

                if (RamFilesInfo == null)
                {
                    RamFilesInfo = new Dictionary<string, List<string>>();
                    RamFilesInfo["RAM1"] = new List<string>();
                    RamFilesInfo["RAM2"] = new List<string>();
                    RamFilesInfo["RAM3"] = new List<string>();
                    RamFilesInfo["ROM1"] = new List<string>();
                    RamFilesInfo["ROM2"] = new List<string>();
                    RamFilesInfo["ROM3"] = new List<string>();
                }
            }
            else
            {
                // Same single-region layout as the fallback above.
                romcount = 1;
                RAM_ROMInfo = new Dictionary<string, Tuple<string, string>>();
                if (RomSize != null && RomSize.Trim() != "")
                {
                    RAM_ROMInfo["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                }
                else
                {
                    RAM_ROMInfo["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                }


                if (RamSize != null && RamSize.Trim() != "")
                {

                    RAM_ROMInfo["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);

                }
                else
                {
                    RAM_ROMInfo["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                }

                RAM_ROMInfo["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                RAM_ROMInfo["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                RAM_ROMInfo["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                RAM_ROMInfo["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");

                RamFilesInfo = new Dictionary<string, List<string>>();
                RamFilesInfo["RAM1"] = new List<string>();
                RamFilesInfo["RAM2"] = new List<string>();
                RamFilesInfo["RAM3"] = new List<string>();
                RamFilesInfo["ROM1"] = new List<string>();
                RamFilesInfo["ROM2"] = new List<string>();
                RamFilesInfo["ROM3"] = new List<string>();
                // For example, "a.o;b.o" becomes two entries under RAM1. Every entry goes to RAM1,
                // because the plain format has no region names.
                if (RamFiles != null && RamFiles.Trim() != "")
                {
                    foreach (string ramname in RamFiles.Trim().Split(';'))
                    {
                        RamFilesInfo["RAM1"].Add(ramname);
                    }
                }
            }

            {
                string rom_text = "";
                foreach (KeyValuePair<string, Tuple<string, string>> pair in RAM_ROMInfo)
                {
                    if (pair.Key.Contains("ROM"))
                    {

                        // Convert.ToUInt32 with base 16 accepts an optional "0x" prefix. A value
                        // that is not hex throws, and the exception propagates to Execute's catch.
                        uint romstart = Convert.ToUInt32(pair.Value.Item1.Trim(), 16);
                        // Rounds up to a multiple of 4. For example, 0x1001 → (4097 + 3) / 4 * 4 =
                        // 4100 = 0x1004. An already aligned address keeps its original text
                        // unchanged.
                        uint romstart4 = ((romstart + 3) / 4) * 4;
                        string calstart;
                        if (romstart4 != romstart)
                        {
                            calstart = "0x" + Convert.ToString(romstart4, 16);
                        }
                        else
                        {
                            calstart = pair.Value.Item1;
                        }
                        // The region number is the key text after its three-letter prefix, for
                        // example "ROM2" → "FLASH2". LENGTH is copied as given, without alignment
                        // or validation.
                        string line = String.Format("  FLASH{0} (rx)  : ORIGIN = {1}, LENGTH = {2}\n", pair.Key.Substring(3),calstart, pair.Value.Item2);
                        rom_text = rom_text + line;

                    }
                }
                // Each key containing "ROM" contributes one line, in dictionary enumeration order.
                data = data.Replace("$$$FLASH$$$", rom_text); 
                {
                    string ram_text = "";
                    foreach (KeyValuePair<string, Tuple<string, string>> pair in RAM_ROMInfo)
                    {
                        if (pair.Key.Contains("RAM"))
                        {
                            uint ramstart = Convert.ToUInt32(pair.Value.Item1.Trim(), 16);
                            uint ramstart4 = ((ramstart + 3) / 4) * 4;
                            string calstart;
                            if (ramstart4 != ramstart)
                            {
                                calstart = "0x" + Convert.ToString(ramstart4, 16);
                            }
                            else
                            {
                                calstart = pair.Value.Item1;
                            }
                            // RAM regions get the same 4-byte start rounding and are named "RAM"
                            // plus the key suffix, for example "RAM1".
                            string line = string.Format("  RAM{0}   (wx)  : ORIGIN = {1}, LENGTH = {2}\n", pair.Key.Substring(3), calstart, pair.Value.Item2);
                            ram_text = ram_text + line;
                        }
                    }
                    data = data.Replace("$$$RAM$$$", ram_text);
                }
            }
            // The generated script overwrites any previous Default.ld in the output folder on
            // every call.
            string defaultLdFile = Configuration.OutputPath + "\\Default.ld";
            File.WriteAllText(defaultLdFile, data);
            return defaultLdFile;
        }
    }
}
