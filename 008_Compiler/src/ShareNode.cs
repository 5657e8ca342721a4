/*
 * An MSBuild task that runs at the start of a build, sorts the project's input items by file
 * extension into arrays on the static Configuration class, and prepares the output directory and
 * target file path that later steps read from there. Execute drives everything: it resets the
 * shared error counters and reads options. It then takes one of two paths: the single-file path,
 * which keeps only the item matching Configuration.BuildSingleFile, or the full-project path,
 * which first checks that every input exists. Only the full-project path then calls UpdateHead and
 * CheckCopyProj, which may run CleanOutput, and deletes the target file when a library it depends
 * on is newer. Every failure returns false after Util.EndCompiling, while success returns true and
 * exposes the output and project directories as MSBuild outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.IO;

namespace Compiler
{
    public class ShareNode : Microsoft.Build.Utilities.Task
    {
        /// <summary>
        /// Each item's FullPath metadata is what Execute compares, checks for existence and sorts
        /// by extension.
        /// </summary>
        [Microsoft.Build.Framework.Required]
        public ITaskItem[] InputItems
        {
            get;
            set;
        }
        /// <summary>
        /// May be null; UpdateHead reads the .h entries and Execute collects the .lkr entries, both
        /// matched case-insensitively, and all other extensions are ignored.
        /// </summary>
        public ITaskItem[] ContentItems
        {
            get;
            set;
        }
        /// <summary>
        /// Copied into Configuration.ProjectName, which gives the base name of the target file and
        /// of the .rela file that CheckCopyProj looks for.
        /// </summary>
        public String ProjectName
        {
            get;
            set;
        }
        public String OutputPath
        {
            get;
            set;
        }
        /// <summary>
        /// Chooses the target extension (.hrlib only for EVMERIALib, .hex otherwise) and which rule
        /// CheckCopyProj uses to decide whether the output directory belongs to this project.
        /// </summary>
        public string ProjectType
        {
            get;
            set;
        }
       

        /// <summary>
        /// Set only after Execute has an existing output directory; on an early false return it is
        /// not assigned.
        /// </summary>
        [Output]
        public string output_dir { get; private set; }
        [Output]
        public string project_file_dir { get; private set; }

        /// <summary>
        /// Compares each .h content item's last-write time with that of Configuration.targetFile,
        /// so it must run after Execute has built targetFile. When the target does not exist,
        /// File.GetLastWriteTime returns a fixed early time, so any existing header counts as newer
        /// and triggers CleanOutput. The loop does not stop at the first hit, so each newer header
        /// causes its own CleanOutput run and log line.
        /// </summary>
        private void UpdateHead()
        {
            //头文件更新检测
            if(this.ContentItems != null)
            {
                foreach (ITaskItem item in ContentItems)
                {
                    string fullPath = item.GetMetadata("FullPath");
                    if (Path.GetExtension(fullPath).ToLower() == ".h")
                    {
                        if (File.GetLastWriteTime(fullPath) > File.GetLastWriteTime(Configuration.targetFile))
                        {
                            //头文件有更新，执行清理操作
                            CleanOutput clean = new CleanOutput();
                            clean.Execute();
                            LogFile.LogMessage("头文件有更新，执行清理操作");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks for &lt;ProjectName&gt;.rela in the output directory and runs CleanOutput unless
        /// its lines show that the directory belongs to this project. The two project-type groups
        /// differ: for HR32Bit and ES32Lib a missing .rela file also leads to a clean, while for
        /// other types a missing file leaves the output alone and only an existing file without a
        /// matching line triggers it.
        /// </summary>
        private void CheckCopyProj()
        {
            if(ProjectType == "HR32Bit" || ProjectType == "ES32Lib")
            {
                //公共路径下是否存在工程副本
                string proj_path = Configuration.OutputPath + "\\" + Configuration.ProjectName + ".rela";
                if (File.Exists(proj_path))
                {
                    //副本含有自身的工程路径，表示已经副本存在
                    string[] content = File.ReadAllLines(proj_path, System.Text.Encoding.GetEncoding(936));
                    foreach(string item in content)
                    {
                        // The match is exact and case-sensitive, so a path differing only in
                        // letter case is treated as another project and the output is cleaned.
                        if(item == Configuration.project_path)
                        {
                            return;
                        }
                    }
                }
                //副本不存在，认为该工程为不同工程，执行clean
                CleanOutput clean = new CleanOutput();
                clean.Execute();
            }
            else
            {
                //公共路径下是否存在工程副本
                string proj_path = Configuration.OutputPath + "\\" + Configuration.ProjectName + ".rela";
                if (File.Exists(proj_path))
                {
                    //副本含有自身的c文件绝对路径，表示已经副本存在
                    string[] content = File.ReadAllLines(proj_path, System.Text.Encoding.GetEncoding(936));
                    foreach (string item in content)
                    {
                        // Only lines ending in .c count, and a line matches when it is one of this
                        // build's source paths under Configuration.iCompare; a .rela holding only
                        // .h and .asm lines therefore never matches and leads to a clean.
                        if (Path.GetExtension(item).ToLower() == ".c" && Configuration.source_items.Contains(item, Configuration.iCompare))
                        {
                            return;
                        }
                    }
                    //副本不存在，认为该工程为不同工程，执行clean
                    CleanOutput clean = new CleanOutput();
                    clean.Execute();
                }
            }
        }
        /// <summary>
        /// 分析Visual Studio工程树，分离出各种类型文件到不同的列表中
        /// </summary>
        public override bool Execute()
        {
            try
            {
                // Util.StartCompiling is paired with Util.EndCompiling on every false return
                // below, including the catch.
                Util.StartCompiling();
                // These counters are shared static state, so they are reset at the start of each
                // run before any error is counted.
                Configuration.ErrorCount = 0;
                Configuration.WarningCount = 0;

                LogFile.LogMessage("--------------------------------------------------------------------------------------");
                Configuration.ReadOption("project");
                Configuration.compiler_time = DateTime.Now;
                TaskLoggingHelper log = new TaskLoggingHelper(this);

                //检测是否包含源文件
                if (InputItems.Count() == 0)
                {
                    // Only the first 50 errors of a run reach the MSBuild log; every error is
                    // still written to LogFile.
                    if (Configuration.ErrorCount < 50)
                    {
                        ++Configuration.ErrorCount;
                        log.LogError(String.Empty, String.Empty, String.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.ATLEASTONESOURCE);
                    }
                    LogFile.LogError("编译错误：空项目");
                    Util.EndCompiling();
                    return false;
                }

                //单文件编译
                if (Configuration.BuildSingleFile != null)
                {
                    // Single-file build: most of these lists stay empty, and only the matching C
                    // item and its path are filled in.
                    List<ITaskItem> singelC_items = new List<ITaskItem>();
                    List<ITaskItem> singelASM_items = new List<ITaskItem>();
                    List<ITaskItem> singelObj_items = new List<ITaskItem>();
                    List<ITaskItem> S_items = new List<ITaskItem>();
                    List<ITaskItem> o_items = new List<ITaskItem>();
                    List<ITaskItem> lib_items = new List<ITaskItem>();

                    Configuration.source_items = new List<string>();
                    List<string> c_files = new List<string>();
                    List<string> asm_files = new List<string>();
                    List<string> obj_files = new List<string>();
                    List<string> lkr_files = new List<string>();
                    // FullPath is compared with BuildSingleFile ignoring case and the loop stops
                    // at the first match; with no match every array stays empty and the build
                    // still continues.
                    foreach (ITaskItem item in InputItems)
                    {
                        string fullPath = item.GetMetadata("FullPath");
                        if (fullPath.ToUpper() == Configuration.BuildSingleFile.ToUpper())
                        {
                            c_files.Add(fullPath);
                            asm_files.Add(fullPath);
                            singelC_items.Add(item);
                            Configuration.source_items.Add(fullPath);
                            //清除旧的此文件符号表
                            string symt_path = Configuration.OutputPath + "\\" + Path.GetFileName(Path.ChangeExtension(item.GetMetadata("FullPath"), ".symt"));
                            File.Delete(symt_path);
                            break;
                        }
                    }

                    Configuration.c_items = singelC_items.ToArray();
                    Configuration.asm_items = singelASM_items.ToArray();
                    Configuration.obj_items = singelObj_items.ToArray();
                    Configuration.S_items = S_items.ToArray();
                    Configuration.o_items = o_items.ToArray();
                    Configuration.lib_items = lib_items.ToArray();

                    // The C file list is also published as the assembly list, as in the full
                    // build, where C files head Configuration.asm_files.
                    Configuration.asm_files = c_files.ToArray();
                    Configuration.obj_files = obj_files.ToArray();
                    Configuration.lkr_files = lkr_files.ToArray();

                    Configuration.ProjectType = ProjectType;
                    Configuration.ProjectName = ProjectName;

                    //去除输出目录的尾部的'\'
                    while (Configuration.OutputPath.Length > 1 && Configuration.OutputPath[Configuration.OutputPath.Length - 1] == '\\')
                    {
                        // Removes one trailing backslash per pass, so D:\b\\ becomes D:\b and C:\
                        // ends as C:; the Length > 1 test keeps a lone backslash. This edits the
                        // shared Configuration.OutputPath, not this task's OutputPath property.
                        Configuration.OutputPath = Configuration.OutputPath.Remove(Configuration.OutputPath.Length - 1, 1);
                    }

                    //输出目录不存在，尝试创建输出目录
                    if (!System.IO.Directory.Exists(Configuration.OutputPath))
                    {
                        // CreateDirectory throws on an invalid path or missing rights, and the
                        // catch treats that like a directory that still does not exist, so both
                        // cases end the build here.
                        try
                        {
                            System.IO.DirectoryInfo d = System.IO.Directory.CreateDirectory(Configuration.OutputPath);
                            if (!d.Exists)
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    ++Configuration.ErrorCount;
                                    log.LogError(String.Empty, String.Empty, String.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST);
                                }
                                LogFile.LogError(String.Format(Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST));
                                Util.EndCompiling();
                                //继续运行会导致应产生错误，且因无法创建输出目录而无法输出错误导致无法检测，故在此直接退出
                                return false;
                            }
                        }
                        catch
                        {
                            if (Configuration.ErrorCount < 50)
                            {
                                ++Configuration.ErrorCount;
                                log.LogError(String.Empty, String.Empty, String.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST);
                            }
                            LogFile.LogError(String.Format(Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST));
                            Util.EndCompiling();
                            //继续运行会导致应产生错误，且因无法创建输出目录而无法输出错误导致无法检测，故在此直接退出
                            return false;
                        }
                    }
                    // Reached only with an existing output directory, so MSBuild receives these
                    // outputs only on a build that got this far.
                    output_dir = Configuration.OutputPath;
                    project_file_dir = Configuration.project_path;

                    //HR510.dir下存放该工程下的每个文件的编译后信息字符串
                    Configuration.hrcoCompiledFile = Configuration.OutputPath + "\\" + "compiled" + ".hrco";
                    // For example, OutputPath "D:\b" and ProjectName "p" give "D:\b\p.hex", or
                    // "D:\b\p.hrlib" for EVMERIALib.
                    Configuration.targetFile = Configuration.OutputPath + "\\" + Configuration.ProjectName;
                    if (ProjectType == "EVMERIALib")
                    {
                        Configuration.targetFile += ".hrlib";
                    }
                    else
                    {
                        Configuration.targetFile += ".hex";
                    }
                    // Initial is called only after every Configuration field above, including
                    // targetFile, has been set.
                    Configuration.Initial();
                }
                else //非单文件编译
                {
                    //检测输入文件是否都存在
                    foreach (ITaskItem item in InputItems)
                    {
                        // All inputs are checked before any sorting, and the first missing file
                        // ends the build with a single error.
                        if (!System.IO.File.Exists(item.GetMetadata("FullPath")))
                        {
                            if (Configuration.ErrorCount < 50)
                            {
                                ++Configuration.ErrorCount;
                                log.LogError(String.Empty, String.Empty, String.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.CANNOTFIND + item.GetMetadata("FullPath"));
                            }
                            LogFile.LogError(String.Format("编译错误：文件{0}不存在", item.GetMetadata("FullPath")));
                            Util.EndCompiling();
                            return false;
                        }
                    }
                    List<ITaskItem> c_items = new List<ITaskItem>();
                    List<ITaskItem> cpp_items = new List<ITaskItem>();
                    List<ITaskItem> asm_items = new List<ITaskItem>();
                    List<ITaskItem> obj_items = new List<ITaskItem>();
                    List<ITaskItem> S_items = new List<ITaskItem>();
                    List<ITaskItem> o_items = new List<ITaskItem>();
                    List<ITaskItem> lib_items = new List<ITaskItem>();

                    Configuration.source_items = new List<string>();
                    List<string> asm_files = new List<string>();
                    List<string> c_files = new List<string>();
                    List<string> obj_files = new List<string>();
                    List<string> asm_files_s = new List<string>();
                    List<string> lkr_files = new List<string>();
                    //分离出源文件、目标文件和链接脚本
                    foreach (ITaskItem item in InputItems)
                    {
                        string fullPath = item.GetMetadata("FullPath");
                        string extension = Path.GetExtension(fullPath);
                        // Extension tests ignore case, and .c files go to both c_files and
                        // asm_files. Every input, even one with an unrecognised extension, is also
                        // added to source_items after the if chain.
                        if (extension.ToLower() == ".c")
                        {
                            //将C文件转化成汇编文件，也放在Asm列表当中
                            asm_files.Add(fullPath);
                            c_files.Add(fullPath);
                            c_items.Add(item);
                        }
                        else if (extension.ToLower() == ".asm")
                        {
                            asm_files_s.Add(fullPath);
                            asm_items.Add(item);
                        }
                        else if (extension.ToLower() == ".obj")
                        {
                            obj_files.Add(fullPath);
                            obj_items.Add(item);
                        }
                        else if (extension.ToUpper() == ".S")
                        {
                            // Because this test upper-cases the extension, both .s and .S files
                            // land in S_items.
                            S_items.Add(item);
                        }
                        else if (extension.ToLower() == ".o")
                        {
                            o_items.Add(item);
                        }
                        else if (extension.ToLower() == ".hrlib" || extension.ToLower() == ".a")
                        {
                            // Both .hrlib and .a count as libraries; their timestamps are later
                            // compared with the target file.
                            lib_items.Add(item);
                        }
                        else if (extension.ToLower() == ".cpp")
                        {
                            // cpp_items is published only by this full-build path; the single-file
                            // path leaves Configuration.cpp_items as it was.
                            cpp_items.Add(item);
                        }
                        Configuration.source_items.Add(fullPath);
                    }

                    // All C files come first in asm_files, followed by the .asm files; inputs
                    // b.asm, a.c, c.asm give a.c, b.asm, c.asm.
                    asm_files.AddRange(asm_files_s);

                    //ContentItems为所有lkr文件
                    if (ContentItems != null)
                    {
                        foreach (ITaskItem item in ContentItems)
                        {
                            string fullPath = item.GetMetadata("FullPath");
                            string extension = Path.GetExtension(fullPath);
                            // Only .lkr content items are kept, in any letter case; headers and
                            // other content are used only by UpdateHead.
                            if (extension.ToUpper() == ".LKR")
                            {
                                //以Content的方式加入项目的lkr不是自动生成的lkr文件，C90会生成自带的lkr的路径
                                lkr_files.Add(fullPath);
                            }
                        }
                    }

                    Configuration.c_items = c_items.ToArray();
                    Configuration.asm_items = asm_items.ToArray();
                    Configuration.obj_items = obj_items.ToArray();
                    Configuration.S_items = S_items.ToArray();
                    Configuration.o_items = o_items.ToArray();
                    Configuration.lib_items = lib_items.ToArray();
                    
                    Configuration.asm_files = asm_files.ToArray();
                    Configuration.obj_files = obj_files.ToArray();
                    Configuration.lkr_files = lkr_files.ToArray();

                    Configuration.cpp_items = cpp_items.ToArray();

                    Configuration.ProjectType = ProjectType;

                    Configuration.ProjectName = ProjectName;

                    //去除输出目录的尾部的'\'
                    while (Configuration.OutputPath.Length > 1 && Configuration.OutputPath[Configuration.OutputPath.Length - 1] == '\\')
                    {
                        Configuration.OutputPath = Configuration.OutputPath.Remove(Configuration.OutputPath.Length - 1, 1);
                    }

                    //输出目录不存在，尝试创建输出目录
                    if (!System.IO.Directory.Exists(Configuration.OutputPath))
                    {
                        try
                        {
                            System.IO.DirectoryInfo d = System.IO.Directory.CreateDirectory(Configuration.OutputPath);
                            if (!d.Exists)
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    ++Configuration.ErrorCount;
                                    log.LogError(String.Empty, String.Empty, String.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST);
                                }
                                LogFile.LogError(String.Format(Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST));
                                Util.EndCompiling();
                                //继续运行会导致应产生错误，且因无法创建输出目录而无法输出错误导致无法检测，故在此直接退出
                                return false;
                            }
                        }
                        catch
                        {
                            if (Configuration.ErrorCount < 50)
                            {
                                ++Configuration.ErrorCount;
                                log.LogError(String.Empty, String.Empty, String.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST);
                            }
                            LogFile.LogError(String.Format(Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST));
                            Util.EndCompiling();
                            //继续运行会导致应产生错误，且因无法创建输出目录而无法输出错误导致无法检测，故在此直接退出
                            return false;
                        }
                    }
                    output_dir = Configuration.OutputPath;
                    project_file_dir = Configuration.project_path;
                    //HR510.dir下存放该工程下的每个文件的编译后信息字符串
                    Configuration.hrcoCompiledFile = Configuration.OutputPath + "\\" + "compiled" + ".hrco";
                    // Built exactly as in the single-file path, so both paths agree on the target
                    // name.
                    Configuration.targetFile = Configuration.OutputPath + "\\" + Configuration.ProjectName;
                    if (ProjectType == "EVMERIALib")
                    {
                        Configuration.targetFile += ".hrlib";
                    }
                    else
                    {
                        Configuration.targetFile += ".hex";
                    }
                    // Initial, UpdateHead and CheckCopyProj run in this order after targetFile,
                    // ProjectName and source_items are set, since both checks read those values.
                    Configuration.Initial();
                    //存在链接库加入的文件需特殊处理，检测头文件更新
                    UpdateHead();
                    //首先判断该输出目录下的副本是否为本工程，否则清理
                    CheckCopyProj();

                    //编译库检查，若有更新删除hex
                    if (Configuration.LibDependences.Count() > 0)
                    {
                        // LibDependences is a comma-separated list; entries are trimmed and blanks
                        // skipped, so "a.hrlib, ,b.hrlib" checks two files. The first entry newer
                        // than the target deletes the target and stops the loop, and File.Delete
                        // does not fail if the target is already gone.
                        string[] temp = Configuration.LibDependences.Split(',');
                        foreach (string s in temp)
                        {
                            if (s.Trim() != "" && File.GetLastWriteTime(s.Trim()) > File.GetLastWriteTime(Configuration.targetFile))
                            {
                                System.IO.File.Delete(Configuration.targetFile);
                                break;
                            }
                        }
                    }

                    //链接库检查，若有更新删除hex
                    if (Configuration.lib_items.Count() > 0)
                    {
                        // Same rule for the libraries among the input items: the first one newer
                        // than the target deletes it once.
                        foreach (ITaskItem item in Configuration.lib_items)
                        {
                            if (item.GetMetadata("FullPath").Trim() != "" && File.GetLastWriteTime(item.GetMetadata("FullPath").Trim()) > File.GetLastWriteTime(Configuration.targetFile))
                            {
                                System.IO.File.Delete(Configuration.targetFile);
                                break;
                            }
                        }
                    }
                }
                // The success path logs completion and returns true without calling
                // Util.EndCompiling.
                LogFile.LogMessage("ShareNode分析完成");
                return true;
            }
            catch (Exception e)
            {
                // Any exception from the steps above, such as a file I/O failure, is logged and
                // turned into a false result instead of propagating to MSBuild.
                LogFile.LogException(e);
                Util.EndCompiling();
                return false;
            }
        }

    }
   
}
