/*
 * Runs as an MSBuild task at the start of a build. It copies its inputs (project file, output
 * folder, chip, tool chain) into the shared static Configuration, sorts the input items by
 * extension into the arrays later steps read, and fixes the target file path. Execute calls
 * ApplyInputs, then keeps either the one file named by Configuration.BuildSingleFile or, in a full
 * build, all inputs after checking they exist. After Configuration.Initial, a full build checks
 * for stale output: UpdateHead and CheckCopyProj may run CleanOutput, and newer libraries delete
 * the target. Every failure path calls Util.EndCompiling and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Linq;


namespace Compiler
{
    /// <summary>
    /// ShareNode.cs。分析文件
    /// </summary>
    public class ShareNode : Task
    {
        /// <summary>
        /// 输入文件
        /// </summary>
        [Required]
        public ITaskItem[] InputItems { set; get; }
        //内容文件
        public ITaskItem[] ContentItems { set; get; }
        /// <summary>
        /// 项目名称
        /// </summary>
        public string ProjectName { set; get; }
        /// <summary>
        /// 输出目录
        /// </summary>
        public string OutputPath { set; get; }
        /// <summary>
        /// Compared below against "HR32Bit", "ES32Lib" and "EVMERIALib". Any other value produces a
        /// .hex target and uses the source-based clean check in CheckCopyProj.
        /// </summary>
        public string ProjectType { set; get; }
        /// <summary>
        /// When true, Configuration.IsMagicoKit is set to the string "True"; when false it is left
        /// as it was.
        /// </summary>
        public bool IsMagicoKit { set; get; }
        /// <summary>
        /// The project file (.hrccproj). With OutputPath and ChipType it gives Configuration what
        /// the VS host (011) otherwise sets in-process before a build, so that a build run by
        /// MSBuild alone has its paths, chip and tool chain (see ApplyInputs).
        /// </summary>
        public string ProjectFile { set; get; }
        /// <summary>
        /// Chip name; when set, ApplyInputs writes it to DebugConfig.ChipName and takes the
        /// compiler Processor from it, and a failing chip lookup fails the task.
        /// </summary>
        public string ChipType { set; get; }
        /// <summary>
        /// Final output folder, published to MSBuild only after Execute has made sure it exists.
        /// </summary>
        [Output]
        public string output_dir { get; private set; }
        /// <summary>
        /// Holds whatever Configuration.project_path is, which ApplyInputs sets to ProjectFile when
        /// one is given.
        /// </summary>
        [Output]
        public string project_file_dir { get; private set; }


        /// <summary>
        /// Runs CleanOutput when any .h content file was written after the target file.
        /// GetLastWriteTime returns an early fixed date for a missing file, so when the target does
        /// not exist yet every existing header counts as newer and the output is cleaned.
        /// </summary>
        private void UpdateHead()
        {
            //删除头文件依赖
            if (ContentItems != null)
            {
                foreach (var item in ContentItems)
                {
                    string file = item.GetMetadata("FullPath");
                    if (Path.GetExtension(file).ToLower() == ".h")
                    {
                        if (File.GetLastWriteTime(file) > File.GetLastWriteTime(Configuration.targetFile))
                        {
                            CleanOutput co = new CleanOutput();
                            co.Execute();
                            LogFile.LogMessage("头文件有更新，执行清理操作");
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Decides whether the output folder belongs to this project, using the
        /// &lt;ProjectName&gt;.rela file in it, read as code page 936. For HR32Bit and ES32Lib the
        /// folder is kept only if a line equals the project path; a missing .rela also cleans. For
        /// other types, a missing .rela keeps the folder, and an existing one is kept only if one
        /// of its .c lines is among the current source items under Configuration.iCompare.
        /// </summary>
        private void CheckCopyProj()
        {
            if (ProjectType == "HR32Bit" || ProjectType == "ES32Lib") {
                string rela_file = Configuration.OutputPath + "\\" + Configuration.ProjectName + ".rela";
                if (File.Exists(rela_file)) {
                    string[] lines = File.ReadAllLines(rela_file, Encoding.GetEncoding(936));
                    foreach (var line in lines) {
                        // Exact, case-sensitive string match against the project file path.
                        if (line == Configuration.project_path) {
                            return;
                        }
                    }
                }
                // Reached when the .rela file is missing or none of its lines matched.
                CleanOutput co = new CleanOutput();
                co.Execute();
            }
            else {
                string file = Configuration.OutputPath + "\\" + Configuration.ProjectName + ".rela";
                if (File.Exists(file)) {
                    string[] lines = File.ReadAllLines(file, Encoding.GetEncoding(936));
                    foreach (var line in lines) {
                        // Only .c lines take part, so an existing .rela with no .c line always
                        // leads to a clean.
                        if (Path.GetExtension(line).ToLower() == ".c") {
                            if (Configuration.source_items.Contains(line, Configuration.iCompare))
                                return;
                        }
                    }
                    CleanOutput co = new CleanOutput();
                    co.Execute();
                }
            }

        }
        /// <summary>
        /// Copies the task inputs into Configuration: the project file, the output folder (relative
        /// to the project folder; the project folder when empty, as 011's SetBuildInfo does), the
        /// chip (DebugConfig.ChipName and the compiler's Processor, as 011 sets them) and, when
        /// no host has set a GCC tool chain, the current one from the registry
        /// (HKCU\SOFTWARE\IXBEREX\ToolChains: "current" names the subkey whose values path, name,
        /// version and type 011's SetToolChain uses).
        /// </summary>
        private bool ApplyInputs()
        {
            // A ProjectFile input overrides any path a host set earlier; without it, an earlier
            // value is kept.
            if (!string.IsNullOrEmpty(ProjectFile))
                Configuration.project_path = ProjectFile;
            // With no project path at all, relative outputs resolve against the process's current
            // directory.
            string projectDir = Configuration.project_path != null ? Path.GetDirectoryName(Configuration.project_path) : Directory.GetCurrentDirectory();
            if (OutputPath != null && OutputPath.Trim() != "")
            {
                string o = OutputPath.Trim();
                // Example: project "C:\p\demo.hrccproj" and OutputPath "bin\Debug\" give
                // "C:\p\bin\Debug\", trimmed below to "C:\p\bin\Debug". Any value containing ':'
                // is taken as already absolute.
                Configuration.OutputPath = Path.IsPathRooted(o) || o.Contains(":") ? o : Path.Combine(projectDir, o);
            }
            else if (Configuration.OutputPath == null)
            {
                Configuration.OutputPath = projectDir;
            }
            // Trailing separators are removed so the later OutputPath + "\\" + name joins never
            // produce a doubled separator.
            Configuration.OutputPath = Configuration.OutputPath.TrimEnd('\\', '/');
            if (IsMagicoKit)
                Configuration.IsMagicoKit = "True";

            // GCCBin on this new instance decides below whether the registry tool chain is loaded.
            global::Configuration.CompileOption compOption = new global::Configuration.CompileOption();
            if (!string.IsNullOrEmpty(ChipType))
            {
                try
                {
                    global::Configuration.DebugConfig dc = new global::Configuration.DebugConfig();
                    // Writes the chip name only when it differs from the stored one.
                    if (dc.ChipName != ChipType)
                        dc.ChipName = ChipType;
                    // Element 8 of the chip's info array is used as the processor; any exception
                    // from the lookup, a too-short array included, lands in the catch.
                    compOption.Processor = new global::Configuration.ChipConfig().GetChipInfo(ChipType)[8];
                }
                catch (Exception e)
                {
                    // Reported as an MSBuild error against the project file; returning false makes
                    // Execute end compiling and fail.
                    Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.project_path ?? string.Empty, 0, 0, 0, 0, "ChipType " + ChipType + ": " + e.Message);
                    return false;
                }
            }
            if (string.IsNullOrEmpty(compOption.GCCBin))
            {
                try
                {
                    // The "current" value names the active subkey; if it is missing, GetValue
                    // gives null, ToString throws, and the catch only logs it, so the build
                    // continues without a registry tool chain.
                    Microsoft.Win32.RegistryKey chains = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\IXBEREX\ToolChains");
                    Microsoft.Win32.RegistryKey chain = chains == null ? null : chains.OpenSubKey(chains.GetValue("current").ToString());
                    if (chain != null)
                    {
                        // Missing values fall back: type to "", name to "arm-none-eabi", version
                        // to ""; "path" has no fallback, and the GCC folder is its "bin"
                        // subfolder.
                        string type = (chain.GetValue("type") ?? "").ToString();
                        compOption.SetGCCPath(Path.Combine(chain.GetValue("path").ToString(), "bin"), (chain.GetValue("name") ?? "arm-none-eabi").ToString(), (chain.GetValue("version") ?? "").ToString());
                        global::Configuration.CompileOption.HRType = type;
                        // Only the exact "GCC" and "ES32CC" types map to their own tool chains;
                        // any other type, the empty string included, selects LLVM.
                        if (type == "GCC")
                            Configuration.tool_chain_type = Configuration.ToolChainType.TC_GCC;
                        else if (type == "ES32CC")
                            Configuration.tool_chain_type = Configuration.ToolChainType.TC_ES32CC;
                        else
                            Configuration.tool_chain_type = Configuration.ToolChainType.TC_LLVM;
                    }
                }
                catch (Exception e)
                {
                    // Registry failures are logged only; ApplyInputs still returns true.
                    LogFile.LogException(e);
                }
            }
            return true;
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <returns></returns>
        public override bool Execute()
        {
            // Any exception escaping the steps below ends compiling, is written to LogFile and
            // fails the task.
            try
            {
                //开始编译
                Util.StartCompiling();
                // Counters reset per build. Below, an error is sent to MSBuild only while
                // ErrorCount is under 50, while LogFile always receives it.
                Configuration.ErrorCount = 0;
                Configuration.WarningCount = 0;
                // A new build: nothing compiled yet, so GccGenH may skip an unchanged link.
                Configuration.DoneGenO = false;
                // Runs first so OutputPath and project_path are set before the steps below use
                // them.
                if (!ApplyInputs())
                {
                    Util.EndCompiling();
                    return false;
                }
                LogFile.LogMessage("--------------------------------------------------------------------------------------");
                Configuration.ReadOption("project");//读取option文件
                Configuration.compiler_time = DateTime.Now;
                // MSBuild logger bound to this task, used for the error reports below.
                TaskLoggingHelper Logger = new TaskLoggingHelper(this);

                // An empty item list fails the build with ATLEASTONESOURCE; targetFile, used as
                // the error's file, is only assigned further down in this method.
                if (InputItems.Count() == 0)
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.ATLEASTONESOURCE);
                    }
                    LogFile.LogError("编译错误：空项目");
                    Util.EndCompiling();
                    return false;
                }

                //单文件编译
                if (Configuration.BuildSingleFile != null)
                {
                    // Single-file build: only the input whose full path matches BuildSingleFile,
                    // compared case-insensitively, is kept, and every other item array is left
                    // empty. The kept file goes into c_items whatever its extension, and if
                    // nothing matches, all arrays stay empty.
                    List<string> c_items_not_empty = new List<string>();

                    List<ITaskItem> c_items1 = new List<ITaskItem>();
                    List<ITaskItem> asm_items1 = new List<ITaskItem>();
                    List<ITaskItem> obj_items1 = new List<ITaskItem>();
                    List<ITaskItem> S_items1 = new List<ITaskItem>();
                    List<ITaskItem> o_items1 = new List<ITaskItem>();
                    List<ITaskItem> lib_items1 = new List<ITaskItem>();

                    //单文件编译所用的项都只能有一个，所以要初始化
                    Configuration.source_items = new List<string>();
                    List<string> asm_files1 = new List<string>();
                    List<string> obj_files1 = new List<string>();
                    List<string> lkr_files1 = new List<string>();

                    foreach (var ti in InputItems)
                    {
                        string file = ti.GetMetadata("FullPath");

                        if (file.ToUpper() == Configuration.BuildSingleFile.ToUpper())
                        {
                            asm_files1.Add(file);
                            c_items_not_empty.Add(file);
                            c_items1.Add(ti);
                            Configuration.source_items.Add(file);
                            // Example: "C:\p\src\main.c" maps to OutputPath + "\main.symt", which
                            // is deleted before the build.
                            string symt_file = Configuration.OutputPath + "\\" + Path.GetFileName(Path.ChangeExtension(ti.GetMetadata("FullPath"), ".symt"));
                            File.Delete(symt_file);
                            // Stops at the first match, so at most one file is built.
                            break;
                        }
                    }
                    Configuration.c_items = c_items1.ToArray();
                    Configuration.cpp_items = new ITaskItem[0];
                    Configuration.asm_items = asm_items1.ToArray();
                    Configuration.obj_items = obj_items1.ToArray();
                    Configuration.S_items = S_items1.ToArray();
                    Configuration.o_items = o_items1.ToArray();
                    Configuration.lib_items = lib_items1.ToArray();

                    Configuration.asm_files = asm_files1.ToArray();
                    Configuration.obj_files = obj_files1.ToArray();
                    Configuration.lkr_files = lkr_files1.ToArray();

                    Configuration.ProjectType = ProjectType;
                    Configuration.ProjectName = ProjectName;
                    // Strips any trailing backslashes while keeping at least one character; after
                    // the trim in ApplyInputs this normally changes nothing.
                    while (Configuration.OutputPath.Length > 1 && Configuration.OutputPath[Configuration.OutputPath.Length - 1] == '\\')
                        Configuration.OutputPath = Configuration.OutputPath.Remove(Configuration.OutputPath.Length - 1, 1);
                    //创建输出目录
                    if (!Directory.Exists(Configuration.OutputPath))
                    {
                        try
                        {
                            // CreateDirectory also creates missing parent folders; a failure or an
                            // exception is reported as output path plus "does not exist".
                            DirectoryInfo dirInfo = Directory.CreateDirectory(Configuration.OutputPath);
                            if (!dirInfo.Exists)
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    Logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST);
                                }
                                LogFile.LogError(string.Format(Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST));
                                Util.EndCompiling();
                                return false;
                            }
                        }
                        catch
                        {
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST);
                            }
                            LogFile.LogError(string.Format(Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST));
                            Util.EndCompiling();
                            return false;
                        }
                    }
                    // Published to MSBuild only once the folder exists.
                    output_dir = Configuration.OutputPath;
                    project_file_dir = Configuration.project_path;
                    // Example: OutputPath "bin\Debug" and ProjectName "demo" give
                    // "bin\Debug\demo.hex", or "bin\Debug\demo.hrlib" for EVMERIALib. compiled.hrco
                    // is placed in the same folder.
                    Configuration.hrcoCompiledFile = Configuration.OutputPath + "\\compiled.hrco";
                    Configuration.targetFile = Configuration.OutputPath + "\\" + Configuration.ProjectName;
                    if (ProjectType == "EVMERIALib")
                    {
                        Configuration.targetFile += ".hrlib";
                    }
                    else
                    {
                        Configuration.targetFile += ".hex";
                    }
                    // Called once the arrays, names and paths above are set.
                    Configuration.Initial();
                }
                else
                {
                    // A full build first checks that every input exists; the first missing one
                    // fails the task with CANNOTFIND.
                    foreach (var input in InputItems)
                    {
                        if (!File.Exists(input.GetMetadata("FullPath")))
                        {
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.CANNOTFIND + input.GetMetadata("FullPath"));
                            }
                            LogFile.LogError(string.Format("编译错误：文件{0}不存在", input.GetMetadata("FullPath")));
                            Util.EndCompiling();
                            return false;
                        }
                    }
                    List<ITaskItem> c_items_list = new List<ITaskItem>();
                    List<ITaskItem> cpp_items_list = new List<ITaskItem>();
                    List<ITaskItem> asm_items_list = new List<ITaskItem>();
                    List<ITaskItem> obj_items_list = new List<ITaskItem>();
                    List<ITaskItem> S_items_list = new List<ITaskItem>();
                    List<ITaskItem> o_items_list = new List<ITaskItem>();
                    List<ITaskItem> lib_items_list = new List<ITaskItem>();

                    Configuration.source_items = new List<string>();
                    List<string> asm_files = new List<string>();
                    List<string> c_files = new List<string>();
                    List<string> obj_files = new List<string>();
                    List<string> lkr_files = new List<string>();
                    List<string> asm_only = new List<string>();

                    // Sorts by extension, case-insensitively: .c, .asm, .obj, .S, .o, .hrlib/.a
                    // and .cpp each go to their own item list. .c files also go into asm_files,
                    // and .obj files into obj_files. Every input, even one with an unknown
                    // extension, is added to source_items.
                    foreach (var input in InputItems)
                    {
                        string file = input.GetMetadata("FullPath");
                        string ext = Path.GetExtension(file);

                        if (ext.ToLower() == ".c")
                        {
                            asm_files.Add(file);
                            c_files.Add(file);
                            c_items_list.Add(input);
                        }
                        else if (ext.ToLower() == ".asm")
                        {
                            asm_only.Add(file);
                            asm_items_list.Add(input);
                        }
                        else if (ext.ToLower() == ".obj")
                        {
                            obj_files.Add(file);
                            obj_items_list.Add(input);
                        }
                        else if (ext.ToUpper() == ".S")
                        {
                            S_items_list.Add(input);
                        }
                        else if (ext.ToLower() == ".o")
                        {
                            o_items_list.Add(input);
                        }
                        else if (ext.ToLower() == ".hrlib" || ext.ToLower() == ".a")
                        {
                            lib_items_list.Add(input);
                        }
                        else if (ext.ToLower() == ".cpp")
                        {
                            cpp_items_list.Add(input);
                        }
                        Configuration.source_items.Add(file);
                    }

                    // Appended after the loop, so asm_files lists all .c files first and then all
                    // .asm files; for example, inputs a.asm, b.c give b.c, a.asm.
                    asm_files.AddRange(asm_only);

                    // Only content items with a .LKR extension, in any case, go into lkr_files.
                    if (ContentItems != null)
                    {
                        foreach (var content in ContentItems)
                        {
                            string file = content.GetMetadata("FullPath");
                            string ext = Path.GetExtension(file);
                            if (ext.ToUpper() == ".LKR")
                            {
                                lkr_files.Add(file);
                            }
                        }
                    }

                    Configuration.c_items = c_items_list.ToArray();
                    Configuration.cpp_items = cpp_items_list.ToArray();

                    Configuration.asm_items = asm_items_list.ToArray();
                    Configuration.obj_items = obj_items_list.ToArray();
                    Configuration.S_items = S_items_list.ToArray();
                    Configuration.o_items = o_items_list.ToArray();
                    Configuration.lib_items = lib_items_list.ToArray();

                    Configuration.asm_files = asm_files.ToArray();
                    Configuration.obj_files = obj_files.ToArray();

                    Configuration.lkr_files = lkr_files.ToArray();

                    Configuration.ProjectType = ProjectType;
                    Configuration.ProjectName = ProjectName;
                    while (Configuration.OutputPath.Length > 1 && Configuration.OutputPath[Configuration.OutputPath.Length - 1] == '\\')
                        Configuration.OutputPath = Configuration.OutputPath.Remove(Configuration.OutputPath.Length - 1, 1);
                    //创建输出目录
                    if (!Directory.Exists(Configuration.OutputPath))
                    {
                        try
                        {
                            DirectoryInfo dirInfo = Directory.CreateDirectory(Configuration.OutputPath);
                            if (!dirInfo.Exists)
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    Logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST);
                                }
                                LogFile.LogError(string.Format(Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST));
                                Util.EndCompiling();
                                return false;
                            }
                        }
                        catch
                        {
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Logger.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST);
                            }
                            LogFile.LogError(string.Format(Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST));

                            Util.EndCompiling();
                            return false;
                        }
                    }
                    output_dir = Configuration.OutputPath;
                    project_file_dir = Configuration.project_path;
                    Configuration.hrcoCompiledFile = Configuration.OutputPath + "\\compiled.hrco";
                    // Same target naming as the single-file branch; UpdateHead and the library
                    // checks below compare timestamps against this file.
                    Configuration.targetFile = Configuration.OutputPath + "\\" + Configuration.ProjectName;
                    if (ProjectType == "EVMERIALib")
                    {
                        Configuration.targetFile += ".hrlib";
                    }
                    else
                    {
                        Configuration.targetFile += ".hex";
                    }

                    // Order matters: UpdateHead needs targetFile, and CheckCopyProj needs
                    // source_items, OutputPath and ProjectName, all set above.
                    Configuration.Initial();
                    UpdateHead();
                    CheckCopyProj();

                    // LibDependences is a comma-separated list; Count() on the string is its
                    // character count, so any non-empty text enters. The first entry newer than
                    // the target deletes the target and stops the loop. A missing library reports
                    // an early date and never counts as newer; when the target is missing, any
                    // existing library counts as newer.
                    if (Configuration.LibDependences.Count() > 0)
                    {
                        foreach (var lib in Configuration.LibDependences.Split(','))
                        {
                            if (lib.Trim() != "")
                            {
                                if (File.GetLastWriteTime(lib.Trim()) > File.GetLastWriteTime(Configuration.targetFile))
                                {
                                    File.Delete(Configuration.targetFile);
                                    break;
                                }
                            }
                        }
                    }
                    // Same rule for library items given as inputs, using their trimmed full paths.
                    if (Configuration.lib_items.Count() > 0)
                    {
                        foreach (var lib in Configuration.lib_items)
                        {
                            if (lib.GetMetadata("FullPath").Trim() != "")
                            {
                                if (File.GetLastWriteTime(lib.GetMetadata("FullPath").Trim()) > File.GetLastWriteTime(Configuration.targetFile))
                                {
                                    File.Delete(Configuration.targetFile);
                                    break;
                                }
                            }
                        }
                    }
                }
                // Success returns without Util.EndCompiling; only the failure paths in this method
                // call it.
                LogFile.LogMessage("ShareNode分析完成");
                return true;
            }
            catch (Exception e)
            {
                LogFile.LogException(e);
                Util.EndCompiling();
                return false;
            }
        }
    }
}
