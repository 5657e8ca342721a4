/*
 * Links an embedded C++ project as an MSBuild task, then turns the result into an Intel HEX image
 * and a size report. Execute picks a linker script: the user's file, an existing Default.ld in the
 * output folder, or one rendered by GenerateDefaultLd from a template and the memory settings. It
 * then runs g++ with a command line from GetParameters (ARM Cortex-M) or GetRV32Parameters (RV32),
 * and after that objcopy and size on the resulting .elf. Each tool's output goes to Print, which
 * turns compiler and linker lines into MSBuild errors and warnings. Paths, item lists, error
 * counters and the chosen ldFileName live in the static Configuration, which every method here
 * reads or updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Compiler
{
    /// <summary>
    /// Every input is a plain string set by MSBuild, so switches, numbers and lists are parsed
    /// inside the methods below rather than typed here.
    /// </summary>
    public class CppGenH : Task
    {
        [Required]
        public string OutputMap { get; set; }
        public string OutputList { get; set; }
        public string OutputSize { get; set; }

        public string GccCPPDefine { get; set; }

        public string GccCPPExtraOption { get; set; }

        /// <summary>
        /// Read through Configuration.InputSwitch, with the option table's default as the fallback;
        /// when on, LDFilePath is used if that file exists.
        /// </summary>
        public string UseUserLDFile { get; set; }

        public string NoDefaultLibs { get; set; }

        public string NoStdLib { get; set; }

        public string OptimizationSelect { get; set; }

        /// <summary>
        /// Path of the user linker script; a value without ':' has no drive letter and is joined to
        /// the project folder.
        /// </summary>
        public string LDFilePath { get; set; }


        /// <summary>
        /// When StartupRom parses as an integer, RomStartAddress holds text that GccGenH.Decode
        /// turns into a region-name to (start, length) map; otherwise it and RamStartAddress are
        /// plain hex start addresses paired with RomSize and RamSize.
        /// </summary>
        public string RamStartAddress { get; set; }
        public string RamSize { get; set; }

        public string RomStartAddress { get; set; }
        public string RomSize { get; set; }

        /// <summary>
        /// Comma-separated library search folders; entries that are empty or a single space are
        /// skipped, and relative ones are resolved against the project folder.
        /// </summary>
        public string UserLibraryInclude { get; set; }
        /// <summary>
        /// Comma-separated library names, each trimmed and passed after the library option prefix
        /// from the option table.
        /// </summary>
        public string UserLibrary { get; set; }

        /// <summary>
        /// Read only by GetRV32Parameters, which puts it at the front of the command line exactly
        /// as written.
        /// </summary>
        public string LinkerExtraOption { get; set; }

        /// <summary>
        /// Either encoded text decoded into a region-name to file-list map, or, when StartupRom is
        /// not an integer, a ';'-separated list that is placed under RAM1.
        /// </summary>
        public string RamFiles { get; set; }

        /// <summary>
        /// Selects GenerateDefaultLd's mode: any integer means the region settings are encoded
        /// maps; anything else, null included, since int.TryParse returns false for it, uses the
        /// single ROM/RAM properties.
        /// </summary>
        public string StartupRom { get; set; }

        public string OptimizeLibrary { get; set; }

        /// <summary>
        /// Comma-separated C include folders, used only by GetRV32Parameters and handled like
        /// UserLibraryInclude.
        /// </summary>
        public string UserCInclude { get; set; }


        /// <summary>
        /// Set to 1 only after link, HEX conversion and size report all succeed, and to 0 on every
        /// failure or exception path, so later build steps can test it.
        /// </summary>
        [Output]
        public int continueSwitch { get; private set; }

        /// <summary>
        /// Runs the three tool steps in order and returns at the first failure; the finally block
        /// calls Util.EndCompiling on every exit, exceptions included.
        /// </summary>
        public override bool Execute()
        {
            try
            {
                // Loads the C++ compiler option table before any SearchOptions lookup below.
                Configuration.ReadOption("C++ Compiler");

                //用户是否选择自定义LD脚本
                if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
                {
                    // Existence is tested on LDFilePath as given, before a relative path is
                    // resolved; for example "link\app.ld" then becomes "<project
                    // folder>\link\app.ld".
                    if (File.Exists(LDFilePath))
                    {
                        var tPath = LDFilePath.Trim();
                        if (!tPath.Contains(":"))
                        {
                            tPath = Path.GetDirectoryName(Configuration.project_path) + "\\" + tPath.Trim();
                        }
                        Configuration.ldFileName = tPath;
                    }
                    else
                    {
                        // A missing user script only raises a warning and falls back to a freshly
                        // generated script, so the link still runs.
                        var defaultLd = GenerateDefaultLd();
                        Configuration.WarningCount++;
                        Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
                        Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + defaultLd);
                        Configuration.ldFileName = defaultLd;
                    }
                }
                else
                {
                    // Without a user script, a Default.ld already in the output folder is reused
                    // as is; the template is rendered only when none exists, so changed memory
                    // settings take effect once that file is removed or rewritten.
                    var pDefaultLd = Path.Combine(Configuration.OutputPath, "Default.ld");
                    var defaultLd = "";
                    if (File.Exists(pDefaultLd))
                    {
                        defaultLd = pDefaultLd;
                    }
                    else
                    {
                        defaultLd = GenerateDefaultLd();
                    }
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + defaultLd);
                    Configuration.ldFileName = defaultLd;
                }

                LogFile.LogMessage("LD文件完成");

                LogFile.LogMessage("link");
                //link
                ProcessInfo pi;


                // IsRV32 selects the RISC-V argument set, and every other processor gets the
                // Cortex-M set; both builders repeat the linker-script choice above and set
                // Configuration.ldFileName again.
                if (Configuration.IsRV32())
                {
                    // Print is the callback that receives the finished process and parses what it
                    // wrote.
                    pi = new ProcessInfo(Configuration.GPP, GetRV32Parameters(), Configuration.gcc_bin, null, null, Print);
                }
                else
                {
                    pi = new ProcessInfo(Configuration.GPP, GetParameters(), Configuration.gcc_bin, null, null, Print);
                }



                SyncProcess sp = new SyncProcess(pi);

                // The link exit code is kept for the combined check after objcopy; the loop below
                // polls every 10 ms until the process has exited.
                int returnvalue = sp.Execute();

                while (!sp.IsExited())
                {
                    Thread.Sleep(10);
                }

                // Errors that Print logged from linker output stop the task here, before objcopy
                // runs.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }


                LogFile.LogMessage("生成目标文件");
                //生成目标文件ihex
                //-O ihex test1.elf test1.hex

                if (!File.Exists(Configuration.OBJCOPY))
                {
                    // A missing objcopy is logged only while ErrorCount is under 50, and the
                    // objcopy call below is still attempted.
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Configuration.OBJCOPY + " " + Message.DONOTEXIST);
                    }
                }

                // Configuration.targetFile is itself the HEX output path, and the .elf and .map
                // names are derived from it by changing the extension, for example app.hex gives
                // app.elf.
                pi = new ProcessInfo(Configuration.OBJCOPY, string.Format("-O ihex \"{0}\" \"{1}\"", Path.ChangeExtension(Configuration.targetFile, ".elf"), Configuration.targetFile),Configuration.gcc_bin, null, null, Print);
                sp = new SyncProcess(pi);
                int ret = sp.Execute();

                // A nonzero exit from either the link or objcopy fails the task; the message shows
                // objcopy's code in hex, for example 1 gives "0x1" and -1 gives "0xffffffff".
                if (ret != 0 || returnvalue != 0)
                {
                    ErrorInfo currentok = new ErrorInfo(
                        "error",
                        pi.Exe,
                        0,
                        0,
                        string.Format("执行失败，错误码:0x{0}", Convert.ToString(ret, 16)), "");
                    Log.LogError(string.Empty, string.Empty, string.Empty, currentok.FileName, currentok.Line, currentok.Column, currentok.Line, currentok.Column,
                        currentok.Information);
                    continueSwitch = 0;
                    return false;
                }

                Utils.WaitSyncComplete(sp);

                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }

                LogFile.LogMessage("空间分析");
                //空间分析
                if (!File.Exists(Configuration.SIZE))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Configuration.llvm_size + " " + Message.DONOTEXIST);
                    }
                }

                // Runs size on the .elf with Berkeley format and -x for hexadecimal figures; its
                // output reaches the build log through Print.
                pi = new ProcessInfo(Configuration.SIZE, string.Format(" --format=berkeley -x  \"{0}\"",
                    Path.ChangeExtension(Configuration.targetFile, ".elf")), Configuration.gcc_bin, null,null, Print);
                sp = new SyncProcess(pi);
                ret = sp.Execute();

                // Only size's own exit code is checked here; link and objcopy were already checked
                // above.
                if (ret != 0)
                {
                    ErrorInfo currentok = new ErrorInfo(
                        "error",
                        pi.Exe,
                        0,
                        0,
                        string.Format("执行失败，错误码:0x{0}", Convert.ToString(ret, 16)), "");
                    Log.LogError(string.Empty, string.Empty, string.Empty, currentok.FileName, currentok.Line, currentok.Column, currentok.Line, currentok.Column,
                        currentok.Information);
                    continueSwitch = 0;
                    return false;
                }

                Utils.WaitSyncComplete(sp);

                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }


                // Reached only when no step returned early and no error was logged.
                continueSwitch = 1;
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one from GenerateDefaultLd, a missing template or a bad
                // hex address, is passed to Configuration.ExceptionShoot and the task reports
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
        /// Builds the ARM Cortex-M g++ link command line as one string: CPU flags, optional
        /// MagicoKit and LLVM flags, toolchain and user search paths, linker script and map, output
        /// file, object and archive inputs, then -l libraries.
        /// </summary>
        public string GetParameters()
        {
            LogFile.LogMessage("生成编译参数");
            string para = "";

            //处理LD文件
            //用户是否选择自定义LD脚本
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                // Same linker-script choice as in Execute; when Execute is the caller, the
                // Default.ld it wrote to the output folder is found and reused here.
                if (File.Exists(LDFilePath))
                {
                    var tPath = LDFilePath.Trim();
                    if (!tPath.Contains(":"))
                    {
                        tPath = Path.GetDirectoryName(Configuration.project_path) + "\\" + tPath.Trim();
                    }
                    Configuration.ldFileName = tPath;
                }
                else
                {
                    var defaultLd = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + defaultLd);
                    Configuration.ldFileName = defaultLd;
                }
            }
            else
            {
                var pDefaultLd = Path.Combine(Configuration.OutputPath, "Default.ld");
                var defaultLd = "";
                if (File.Exists(pDefaultLd))
                {
                    defaultLd = pDefaultLd;
                }
                else
                {
                    defaultLd = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + defaultLd);
                Configuration.ldFileName = defaultLd;
            }

            LogFile.LogMessage("LD文件完成");

            // Only the exact string "Cortex-M0" selects cortex-m0; any other processor value, null
            // included, gets cortex-m3.
            if (Configuration.processor == "Cortex-M0")
            {
                para += " -mcpu=" + "cortex-m0 ";
            }
            else
            {
                para += " -mcpu=" + "cortex-m3 ";
            }
            para += "-mthumb -mfloat-abi=soft -gdwarf-3 ";

            //如果是MagicoKit项目，设置头文件路径
            var magicoKit = Configuration.IsMagicoKit;
            var magicoLibs = new List<string>();
            // IsMagicoKit is a string flag compared with exactly "True"; its include and library
            // folders are resolved under the application's Configure folder.
            if (magicoKit == "True")
            {
                para += "-save-temps -dumpbase save/ -fpermissive -fexceptions -fpack-struct=4 ";

                para += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.Combine(System.Windows.Forms.Application.StartupPath, "Configure\\MagicoKitInclude\\Include") + "\" ";
                para += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.Combine(System.Windows.Forms.Application.StartupPath, "Configure\\MagicoKitInclude\\Include_view") + "\" ";

                para += "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + Path.Combine(System.Windows.Forms.Application.StartupPath, "Configure\\MagicoKitInclude\\Lib") + "\" ";
            }

            

            // The LLVM toolchain type adds map printing by the linker, enum-size warning
            // suppression and thumb interworking.
            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_LLVM)
            {
                para += "-nostartfiles -Xlinker --print-map ";
                para += "-Xlinker --no-enum-size-warning ";
                para += "-mthumb  -mthumb-interwork ";
            }

            //添加刻意写的参数

            para += " -I\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\include" + "\" ";
            // Fixed search paths next to gcc_bin for the arm-none-eabi headers and the thumb v6-m
            // library folders.
            para += " -L\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\lib\\thumb\\v6-m" + "\" ";
            para += " -L\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\lib\\gcc\\arm-none-eabi\\7.3.1\\thumb\\v6-m" + "\" ";


            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                var dirs = UserLibraryInclude.Split(new char[] { ',' });
                foreach (var dir in dirs)
                {
                    if (dir != " " && dir != "")
                    {
                        var fname = dir;
                        // Trailing backslashes are removed because the path is followed by a
                        // closing quote, and the usual Windows argument parsing reads a backslash
                        // before a quote as an escaped quote; for example "libs\\" becomes "libs".
                        while (fname[fname.Length - 1] == '\\')
                        {
                            fname = fname.Substring(0, fname.Length - 1);
                        }

                        // A relative folder is joined to the project folder and then trimmed; only
                        // entries that are empty or exactly one space were skipped above, so
                        // longer runs of spaces still get through.
                        if (!fname.Contains(":"))
                            fname = Path.GetDirectoryName(Configuration.project_path) + "\\" + fname.Trim();
                        para += "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + fname.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");

            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                var files = UserLibrary.Split(new char[] { ',' });
                foreach (var file in files)
                {
                    if (file != " " && file != "")
                    {
                        // Each entry becomes its own argument after the prefix, for example "m,
                        // foo" gives the prefix followed by m and the prefix followed by foo.
                        para += "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + file.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");


            // The chosen script is passed with -T, unreferenced sections are dropped by
            // --gc-sections, and the map file is written next to the target.
            para += " -T \"" + Configuration.ldFileName + "\" ";
            para += " -Wl,--gc-sections ";
            para += "-Wl,-Map,\"" + System.IO.Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";

            // Collects input files in order: C++, C and assembly objects, prebuilt objects,
            // library item files, and library dependencies.
            string CPPOBJ = "";
            string Output = System.IO.Path.ChangeExtension(Configuration.targetFile, ".elf");
            para = para + "-o \"" + Output + "\" ";
            if (Configuration.cpp_items != null)
            {
                foreach (var i in Configuration.cpp_items)
                {
                    // Only the file name is kept, so src\main.cpp maps to "<OutputPath>\main.o",
                    // and two sources with the same name in different folders map to the same
                    // object.
                    CPPOBJ += "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(i.GetMetadata("FullPath")), ".o") + "\" ";
                }
            }
            LogFile.LogMessage("CPPOBJ完成");

            if (Configuration.c_items != null)
            {
                foreach (var i in Configuration.c_items)
                {
                    CPPOBJ += "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(i.GetMetadata("FullPath")), ".o") + "\" ";
                }
            }

            LogFile.LogMessage("COBJ完成");

            if (Configuration.S_items != null)
            {
                foreach (var i in Configuration.S_items)
                {
                    CPPOBJ += "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(i.GetMetadata("FullPath")), ".o") + "\" ";
                }
            }

            LogFile.LogMessage("SOBJ完成");

            if (Configuration.o_items != null)
            {
                foreach (var i in Configuration.o_items)
                {
                    // Prebuilt objects are passed at their own full path, not looked up in
                    // OutputPath.
                    CPPOBJ += "\"" + i.GetMetadata("FullPath") + "\" ";
                }
            }

            LogFile.LogMessage("目标完成");

            // lib_items is enumerated here and again below without a null test, unlike the lists
            // above, so it must be set before this call.
            if (Configuration.lib_items.Count() != 0)
            {
                foreach (var l in Configuration.lib_items)
                {
                    CPPOBJ += "\"" + l.GetMetadata("FullPath") + "\" ";
                }
            }


            // LibDependences is comma-separated; entries that are blank after trimming are
            // skipped, but the others are quoted untrimmed, so "a.a, b.a" yields "a.a" and " b.a".
            if (Configuration.LibDependences != "")
            {
                var libs = Configuration.LibDependences.Split(new char[] { ',' });
                foreach (var lib in libs)
                {
                    if (lib.Trim() != "")
                    {
                        CPPOBJ += "\"" + lib + "\" ";
                    }
                }
            }
            LogFile.LogMessage(".a完成");
            para += CPPOBJ;


            // Each library item is also passed as -l with its base name, minus any leading "lib",
            // for example libfoo.a gives -lfoo.
            foreach (var l in Configuration.lib_items)
            {
                string filename = Path.GetFileNameWithoutExtension(l.GetMetadata("FullPath"));
                if (filename.StartsWith("lib"))
                {
                    filename = filename.Substring(3);
                }
                para += " -l" + filename + " ";
            }

            if (magicoKit == "True")
            {
                para += " -lBattleArea -lPicturePuzzle -lES_MagicoKit_Go -lbasic_type_v7m ";
                foreach (var l in magicoLibs)
                {
                    para += " " + l + " ";
                }
            }

            // The nano newlib variants and nosys stubs come last, after all inputs, since the
            // linker resolves archives in command-line order.
            para += "  -lstdc++_nano -lc_nano -lg_nano -lnosys ";

            return para;
        }

        /// <summary>
        /// Builds the RISC-V g++ command line; unlike the ARM builder it takes -march directly from
        /// the processor, adds user C include folders and LinkerExtraOption, compiles C++ sources
        /// in the same call, and adds runtime libraries only when not disabled.
        /// </summary>
        public string GetRV32Parameters()
        {
            LogFile.LogMessage("生成编译参数");
            string para = "";

            // Configuration.processor is used directly as the -march value, and the mabi derived
            // from it also forms part of the library folder paths at the end.
            string mabi = Util.GetRV32mabi(Configuration.processor);
            para += string.Format(" -march={0} -mabi={1} ", Configuration.processor, mabi);

            //处理LD文件
            //用户是否选择自定义LD脚本
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                // Same linker-script choice as in Execute, resolved the same way for relative
                // paths.
                if (File.Exists(LDFilePath))
                {
                    var tPath = LDFilePath.Trim();
                    if (!tPath.Contains(":"))
                    {
                        tPath = Path.GetDirectoryName(Configuration.project_path) + "\\" + tPath.Trim();
                    }
                    Configuration.ldFileName = tPath;
                }
                else
                {
                    var defaultLd = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + defaultLd);
                    Configuration.ldFileName = defaultLd;
                }
            }
            else
            {
                var pDefaultLd = Path.Combine(Configuration.OutputPath, "Default.ld");
                var defaultLd = "";
                if (File.Exists(pDefaultLd))
                {
                    defaultLd = pDefaultLd;
                }
                else
                {
                    defaultLd = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + defaultLd);
                Configuration.ldFileName = defaultLd;
            }

            LogFile.LogMessage("LD文件完成");

            // Appended with no separator, so unless LinkerExtraOption ends in whitespace it runs
            // into the next option; any -nodefaultlibs or -nostdlib given here is honored by the
            // test below.
            if (LinkerExtraOption != null)
                para += LinkerExtraOption;


            if (UserCInclude != null && UserCInclude.Trim() != "")
            {
                var dirs = UserCInclude.Split(new char[] { ',' });
                foreach (var dir in dirs)
                {
                    if (dir != " " && dir != "")
                    {
                        var fname = dir;
                        // Trailing backslashes are stripped so the quoted path does not end in an
                        // escaped quote, for example "inc\\" becomes "inc".
                        while (fname[fname.Length - 1] == '\\')
                        {
                            fname = fname.Substring(0, fname.Length - 1);
                        }

                        if (!fname.Contains(":"))
                            fname = Path.GetDirectoryName(Configuration.project_path) + "\\" + fname.Trim();
                        para += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + fname.Trim() + "\" ";
                    }
                }
            }

            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                var dirs = UserLibraryInclude.Split(new char[] { ',' });
                foreach (var dir in dirs)
                {
                    if (dir != " " && dir != "")
                    {
                        var fname = dir;
                        while (fname[fname.Length - 1] == '\\')
                        {
                            fname = fname.Substring(0, fname.Length - 1);
                        }

                        if (!fname.Contains(":"))
                            fname = Path.GetDirectoryName(Configuration.project_path) + "\\" + fname.Trim();
                        para += "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + fname.Trim() + "\" ";
                    }
                }
            }

            LogFile.LogMessage("UserLibraryInclude完成");

            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                var files = UserLibrary.Split(new char[] { ',' });
                foreach (var file in files)
                {
                    if (file != " " && file != "")
                    {
                        para += "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + file.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");


            // These C++ code generation flags take effect because the .cpp sources below are
            // compiled in this same g++ call.
            para += " -fabi-version=0 -fno-exceptions -fno-rtti -fno-use-cxa-atexit -fno-threadsafe-statics ";
            para += " -nostartfiles -Xlinker ";

            para += " -T \"" + Configuration.ldFileName + "\" ";
            para += "-Wl,--gc-sections ";
            para += "-Wl,-Map,\"" + System.IO.Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";

            string CPPOBJ = "";
            if (Configuration.cpp_items != null)
            {
                foreach (var i in Configuration.cpp_items)
                {
                    // C++ items are passed as source paths, not .o files, so g++ compiles them
                    // during this link; C and assembly items use their .o in OutputPath as in
                    // GetParameters.
                    CPPOBJ += "\"" + i.GetMetadata("FullPath") + "\" ";
                }
            }

            LogFile.LogMessage("CPPOBJ完成");

            if (Configuration.c_items != null)
            {
                foreach (var i in Configuration.c_items)
                {
                    CPPOBJ += "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(i.GetMetadata("FullPath")), ".o") + "\" ";
                }
            }

            LogFile.LogMessage("COBJ完成");

            if (Configuration.S_items != null)
            {
                foreach (var i in Configuration.S_items)
                {
                    CPPOBJ += "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(i.GetMetadata("FullPath")), ".o") + "\" ";
                }
            }

            LogFile.LogMessage("SOBJ完成");

            if (Configuration.o_items != null)
            {
                foreach (var i in Configuration.o_items)
                {
                    CPPOBJ += "\"" + i.GetMetadata("FullPath") + "\" ";
                }
            }

            LogFile.LogMessage("目标完成");


            string Output = System.IO.Path.ChangeExtension(Configuration.targetFile, ".elf");
            // The output and all inputs are placed after the option text, and the library test
            // below then scans this whole string, file paths included.
            para = para + "-o \"" + Output + "\" " + CPPOBJ ;



            // When neither -nodefaultlibs nor -nostdlib appears anywhere in the string, libgcc and
            // the C and C++ runtime libraries are added together with their search folders.
            if (!(para.Contains("-nodefaultlibs") || para.Contains("-nostdlib")))
            {
                string lgcc= "-lgcc";
             
               // The libgcc folder is
               // "<gcc_bin>\..\lib\gcc\<GCC_Name>\<GCC_Version>\<processor>\<mabi>", so it has to
               // match the multilib layout of the installed toolchain.
               para += lgcc + " -L\"" + System.IO.Path.Combine(new string[] { Configuration.gcc_bin + "\\..\\lib\\gcc", Configuration.GCC_Name, Configuration.GCC_Version, Configuration.processor, mabi }) + "\" ";



                // The runtime library folder is "<gcc_bin>\..\<GCC_Name>\lib\<processor>\<mabi>",
                // built the same way from the processor and mabi.
                para += "-lstdc++ -lc_nano -lg_nano -lnosys  -L\"" + System.IO.Path.Combine(new string[] { Configuration.gcc_bin + "\\..", Configuration.GCC_Name, "lib", Configuration.processor, mabi }) + "\" ";

            }

            return para;
        }

        //成功执行的后续处理
        public void Print(CProcess cp)
        {
            // Callback for each tool run: logs the process text, drops queued stdout, then walks
            // stderr line by line with currentok holding the diagnostic being collected.
            try
            {
                // Locking serializes callbacks, so queue handling and the shared error and warning
                // counters are not interleaved.
                lock (this)
                {
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());

                    // Standard output lines are dequeued and discarded without parsing.
                    while (cp.OutputQ.Count > 0)
                    {
                        var outmsg = cp.OutputQ.Dequeue();
                    }

                    ErrorInfo currentok = null;

                    // Patterns are tried in a fixed order: gccerrh, then err1, err, war2 and
                    // gccerrh2, and the first one that matches decides the branch.
                    while (cp.ErrorQ.Count > 0)
                    {
                        var outmsg = cp.ErrorQ.Dequeue();
                        var mwerr1 = err1.Match(outmsg);
                        var mwerr = err.Match(outmsg);
                        var mwwar2 = war2.Match(outmsg);
                        var gccerrh_match = gccerrh.Match(outmsg);
                        var gccerrh2_match = gccerrh2.Match(outmsg);
                        var gccerrl_match = gccerrl.Match(outmsg);

                        if (gccerrh_match.Success)
                        {
                            currentok = null;
                            continue;
                        }
                        else if (mwerr1.Success)
                        {
                            string msg = mwerr1.Result("${message}");
                            string file = mwerr1.Result("${file}");
                            // If the line group is empty, int.Parse throws, and the catch below
                            // logs the exception; the rest of the queue is then left unread.
                            int line = int.Parse(mwerr1.Result("${line}"));
                            int col = int.Parse(mwerr1.Result("${column}"));
                            string date = mwerr1.Result("${error}");

                            currentok = new ErrorInfo(date, file, line, col, msg, "");
                        }
                        else if (mwerr.Success)
                        {
                            string msg = mwerr.Result("${message}");
                            string file = mwerr.Result("${file}");
                            int line = int.Parse(mwerr.Result("${line}"));
                            int col = int.Parse(mwerr.Result("${column}"));

                            // A match of err alone always becomes an "error" type diagnostic.
                            currentok = new ErrorInfo("error", file, line, col, msg, "");
                        }
                        else if (mwwar2.Success)
                        {
                            string msg = mwwar2.Result("${message}");
                            string file = mwwar2.Result("${file}");
                            int line = int.Parse(mwwar2.Result("${line}"));
                            int col = int.Parse(mwwar2.Result("${column}"));
                            string date = mwwar2.Result("${warning}");

                            currentok = new ErrorInfo(date, file, line, col, msg, "");
                        }
                        else if (gccerrh2_match.Success)
                        {
                            string msg = gccerrh2_match.Result("${message}");
                            Regex pathRegex = new Regex(@"^(?<fpath>([a-zA-Z]:\\)([\s\.\-\w]+\\)*)(?<fname>[\w]+.[\w]+)", RegexOptions.Compiled);
                            var mpath = pathRegex.Match(outmsg).Value;
                            currentok = new ErrorInfo("Error", mpath, 1, 0, msg, "");

                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Log.LogError(string.Empty, string.Empty, string.Empty, currentok.FileName, currentok.Line, currentok.Column, currentok.Line, currentok.Column,
                                currentok.Information);
                            }
                        }
                        else
                        {
                            // Any other line is continuation text: it is appended to the pending
                            // diagnostic, or dropped when nothing is pending.
                            if (currentok != null)
                                currentok.Information += "\n" + outmsg;
                            else
                                continue;

                            // A line containing '^', the marker under the source column, completes
                            // the diagnostic, which is logged by type with each kind capped at 50;
                            // it stays pending, so further lines keep being appended.
                            if (outmsg.Contains("^"))
                            {
                                if (currentok.Type.Contains("error"))
                                {
                                    if (Configuration.ErrorCount < 50)
                                    {
                                        Configuration.ErrorCount++;
                                        Log.LogError(string.Empty, string.Empty, string.Empty, currentok.FileName, currentok.Line, currentok.Column, currentok.Line, currentok.Column,
                                        currentok.Information);
                                    }
                                }
                                else if (currentok.Type.Contains("warning"))
                                {
                                    if (Configuration.WarningCount < 50)
                                    {
                                        Configuration.WarningCount++;
                                        Log.LogWarning(string.Empty, string.Empty, string.Empty, currentok.FileName, currentok.Line, currentok.Column, currentok.Line, currentok.Column,
                                        currentok.Information);
                                    }
                                }
                            }

                            continue;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Exceptions are logged and not rethrown, so a line that fails to parse cannot
                // fail the tool step.
                Utils.LogException(e);
            }
        }

        /// <summary>
        /// Optional drive and folders, a file name ending in '.' plus a letter, optional
        /// ":line:column", optional words, then the rest of the line as the message.
        /// </summary>
        private Regex err = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Same shape as err, but requires "error" or "Error" before the message, which is why it
        /// is tried before err.
        /// </summary>
        private Regex err1 = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ee]rror[\s]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Same shape as err, but requires "warning" or "Warning" before the message.
        /// </summary>
        private Regex war2 = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ww]arning[\s]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);

        private Regex gccerr = new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\./]+\.([HhCcSs]|exe)):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)");
        /// <summary>
        /// A drive-rooted path to a .h, .c or .s file followed by ":&lt;line&gt;:" at the very end
        /// of the line.
        /// </summary>
        private Regex gccerrh = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):$", RegexOptions.Compiled);
        /// <summary>
        /// A name of word characters, hyphens and spaces, a colon, optional words, then "error:"
        /// and the message.
        /// </summary>
        private Regex gccerrh2 = new Regex(@"(?<errexe>[\w\-\s]+):[\w ]*[Ee]rror\s*:(?<message>.*)", RegexOptions.Compiled);

        private Regex gccerrl = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):(?<col>\d+):(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*warning\s*:)?(?<msg>.*)", RegexOptions.Compiled);

        /// <summary>
        /// Renders a linker script from a template in the application's Configure folder, fills in
        /// its FLASH and RAM memory lines from the region settings, writes it to
        /// OutputPath\Default.ld, overwriting any existing file, and returns that path.
        /// </summary>
        public string GenerateDefaultLd()
        {
            string defaultLdPath;
            if (Configuration.IsMagicoKit == "True")
            {
                defaultLdPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "Configure\\Default_MagicoKit.ld");
            }
            else
            {
                defaultLdPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "Configure\\Default_CPP.ld");
            }

            // A missing template makes this read throw, which Execute's catch reports.
            var defaultCont = File.ReadAllText(defaultLdPath);
            //ROM
            int StartRom;
            Dictionary<string, Tuple<string, string>> RomParas;
            Dictionary<string, List<string>> RamFileParas;
            if (int.TryParse(StartupRom, out StartRom))
            {
                try
                {
                    // '$' and spaces are trimmed from both ends before decoding; any failure,
                    // including a null RomStartAddress, falls back to the single ROM1/RAM1
                    // settings and the zero-length extras below.
                    RomParas =
                        (Dictionary<string, Tuple<string, string>>)GccGenH.Decode(RomStartAddress.Trim(new char[] { '$', ' ' }),
                            typeof(Dictionary<string, Tuple<string, string>>));
                }
                catch
                {
                    RomParas = new Dictionary<string, Tuple<string, string>>();
                    if (RomSize != null && RomSize.Trim() != "")
                    {
                        RomParas["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                    }
                    else
                    {
                        // A blank RomSize gives ROM1 at 0x0 with Configuration.DefaultRomSize, and
                        // a blank RamSize gives RAM1 at 0x20000000 with DefaultRamSize.
                        RomParas["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                    }

                    if (RamSize != null && RamSize.Trim() != "")
                    {
                        RomParas["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                    }
                    else
                    {
                        RomParas["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                    }
                    // The extra regions get length 0x0 and are still written to the script as
                    // empty memory lines.
                    RomParas["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                    RomParas["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                    RomParas["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                    RomParas["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                }

                //RAM file config 
                try
                {
                    // A failed decode or a null result gives empty file lists for all six regions.
                    RamFileParas =
                         (Dictionary<string, List<string>>)GccGenH.Decode(RamFiles.Trim(new char[] { '$', ' ' }),
                             typeof(Dictionary<string, List<string>>));
                }
                catch
                {
                    RamFileParas = null;
                }

                if (RamFileParas == null)
                {
                    RamFileParas = new Dictionary<string, List<string>>();
                    RamFileParas["RAM1"] = new List<string>();
                    RamFileParas["RAM2"] = new List<string>();
                    RamFileParas["RAM3"] = new List<string>();
                    RamFileParas["ROM1"] = new List<string>();
                    RamFileParas["ROM2"] = new List<string>();
                    RamFileParas["ROM3"] = new List<string>();
                }
            }
            else
            {
                //兼容
                StartRom = 1;

                // Used when StartupRom is not an integer: the regions come from the single start
                // and size properties, with the same defaults as the fallback above.
                RomParas = new Dictionary<string, Tuple<string, string>>();
                if (RomSize != null && RomSize.Trim() != "")
                {
                    RomParas["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                }
                else
                {
                    RomParas["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                }

                if (RamSize != null && RamSize.Trim() != "")
                {
                    RomParas["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                }
                else
                {
                    RomParas["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                }
                RomParas["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                RomParas["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                RomParas["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                RomParas["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");

                RamFileParas = new Dictionary<string, List<string>>();
                RamFileParas["RAM1"] = new List<string>();
                RamFileParas["RAM2"] = new List<string>();
                RamFileParas["RAM3"] = new List<string>();
                RamFileParas["ROM1"] = new List<string>();
                RamFileParas["ROM2"] = new List<string>();
                RamFileParas["ROM3"] = new List<string>();

                if (RamFiles != null && RamFiles.Trim() != "")
                {
                    // Entries are not trimmed, and all of them go to RAM1; for example "a.o;b.o"
                    // gives RAM1 = [a.o, b.o].
                    var files = RamFiles.Trim().Split(new char[] { ';' });
                    foreach (var f in files)
                    {
                        RamFileParas["RAM1"].Add(f);
                    }
                }
            }

            // FLASH lines are built from keys containing "ROM", in the dictionary's enumeration
            // order.
            string romSection = "";
            foreach (var pair in RomParas)
            {
                if (pair.Key.Contains("ROM"))
                {

                    //check 4 bytes align
                    uint startAddress = System.Convert.ToUInt32(pair.Value.Item1.Trim(), 16);
                    // Rounds the origin up to a multiple of 4, for example 0x1001 becomes 0x1004
                    // while 0x1004 keeps its own text; near the top the sum wraps in unchecked
                    // arithmetic, so 0xFFFFFFFE becomes 0x0. Lengths are left unchanged.
                    uint align = (uint)(startAddress + 3) / 4 * 4;
                    string astring;
                    if (align != startAddress)
                    {
                        astring = "0x" + System.Convert.ToString(align, 16);
                    }
                    else
                    {
                        astring = pair.Value.Item1;
                    }

                    // The key's suffix names the line, for example "ROM1" gives "FLASH1 (rx) :
                    // ORIGIN = 0x0, LENGTH = <size>".
                    var romConfigSection = string.Format("  FLASH{0} (rx)  : ORIGIN = {1}, LENGTH = {2}\n", pair.Key.Substring(3)
                            , astring, pair.Value.Item2);
                    romSection += romConfigSection;
                }
            }

            // The template has to contain the $$$FLASH$$$ marker; without it, no FLASH lines are
            // inserted.
            defaultCont = defaultCont.Replace("$$$FLASH$$$", romSection);

            string ramStrSection = "";
            foreach (var pair in RomParas)
            {
                // Keys containing "RAM" produce lines such as "RAM1 (wx) : ORIGIN = 0x20000000,
                // LENGTH = <size>", aligned the same way as the FLASH lines.
                if (pair.Key.Contains("RAM"))
                {

                    //check 4 bytes align
                    uint startAddress = System.Convert.ToUInt32(pair.Value.Item1.Trim(), 16);
                    uint align = (uint)(startAddress + 3) / 4 * 4;
                    string astring;
                    if (align != startAddress)
                    {
                        astring = "0x" + System.Convert.ToString(align, 16);
                    }
                    else
                    {
                        astring = pair.Value.Item1;
                    }

                    var romConfigSection = string.Format("  RAM{0}   (wx)  : ORIGIN = {1}, LENGTH = {2}\n", pair.Key.Substring(3)
                            , astring, pair.Value.Item2);
                    ramStrSection += romConfigSection;
                }
            }

            // The $$$RAM$$$ marker in the template is replaced the same way with the RAM lines.
            defaultCont = defaultCont.Replace("$$$RAM$$$", ramStrSection);

           

            // The file is written where Execute and the parameter builders look for Default.ld, so
            // later calls reuse it.
            string newLdPath = Configuration.OutputPath + "\\Default.ld";
            File.WriteAllText(newLdPath, defaultCont);
            return newLdPath;
        }

    }
}
