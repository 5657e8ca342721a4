/*
 * Links compiled object files into a hex image as an MSBuild task, then runs the IDB database tool
 * and the hdasm disassembler on the result. Execute reads and updates the shared static
 * Configuration: it merges the assembler lists into the object lists, then skips work for
 * single-file builds, library projects and outputs that are already up to date. A HASM project
 * with one object is not linked; its cof and hex are renamed instead. Otherwise the task copies
 * .obj files to the output folder, picks hlink or eslink by HRType, builds arguments with
 * GetHlinkParameter or GetESlinkParameter, and runs the linker through MessageController.
 * continueSwitch tells the next task whether to run, and Util.EndCompiling runs on every exit.
 */
using System;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Diagnostics;
using Compiler;
using System.Windows.Forms;
using System.IO;
using Configuration;

namespace Compiler
{
    /// <summary>
    /// The linker options below are raw strings from the build script. Most are turned into flags
    /// by Configuration.InputSwitch against the default of the matching SearchOptions entry, and
    /// the argument builders append those flags in a fixed order.
    /// </summary>
    public class HLINK : Task
    {
        #region 对应hlink.exe的选项
        /// <summary>
        /// This is the only option MSBuild requires. It is compared with the default of the "NT"
        /// option entry, and only GetHlinkParameter reads it.
        /// </summary>
        [Required]//是否支持非异地机制
        public string nt { get; set; }

        public string ol { get; set; }//是否优化

        public string hlinkMap { get; set; } //map文件  

        /// <summary>
        /// This text is appended to the command line as it is, followed by a space, and is skipped
        /// when it is null.
        /// </summary>
        public string hlinkOther { get; set; } //其他选项 ex(ADC)

        public string hlinkError { get; set; }     //err文件 

        public string list { get; set; } //lst文件

        /// <summary>
        /// This option, like outcg, is considered only when it is not null. When it is set, it is
        /// still switched against the default of the "TMPM" entry.
        /// </summary>
        public string tmpm { get; set; }

        public string outcg { get; set; }    // 优化选项 (删除使用未明确的对象)
        #endregion

        /// <summary>
        /// Every return path in Execute sets this value before it leaves. It is 1 on the early
        /// skips and on success, and 0 on any failure or exception.
        /// </summary>
        [Output]
        public int continueSwitch { get; private set; }  //用于判断下一个task是否执行.0:不执行下一个Task;1:执行下一个Task

        /// <summary>
        /// 初始化参数,然后编译
        /// </summary>
        public override bool Execute()
        {
            // The outer catch logs any exception and sets continueSwitch to 0. The finally block
            // calls Util.EndCompiling on every return, including the early skips.
            try
            {
                //新建Log记录器
                TaskLoggingHelper Log = new TaskLoggingHelper(this);

                #region //检查参数并初始化
                // The shared arrays are merged in place before any early return, so later tasks
                // see the combined lists. Assembler items go first in obj_items, but assembler
                // files go last in obj_files.
                Configuration.obj_items = Configuration.asm_items.Concat(Configuration.obj_items).ToArray();
                Configuration.obj_files = Configuration.obj_files.Concat(Configuration.asm_files).ToArray(); 

                // Single-file builds never link. They report success so that the next task still
                // runs.
                if (Configuration.BuildSingleFile != null)
                {
                    continueSwitch = 1;
                    return true;
                }

                //如果当前项目为库项目则return
                if (Configuration.ProjectType == "EVMERIALib")
                {
                    LogFile.LogMessage("库项目不执行hlink");
                    continueSwitch = 1;
                    return true;
                }

                #endregion

                // This start time is used only for the hlink duration written to the log file. The
                // total build time is measured from Configuration.compiler_time instead.
                DateTime FirstTick = DateTime.Now;

                //单个文件汇编后进行hlink优化，即最后的汇编结果和源文件不同名时需要重命名这两个文件
                if (Configuration.ProjectType == "HASM" && Configuration.obj_items.Count() == 1)
                {
                    //file.cof
                    if (Path.GetFileNameWithoutExtension(Configuration.obj_items[0].GetMetadata("FullPath")) 
                        != Path.GetFileNameWithoutExtension(Configuration.ProjectName))
                    {
                        // This is the cof file named after the single object. For example,
                        // OutputPath C:\out and item D:\src\main.asm give C:\out\main.cof, which
                        // is moved to C:\out\<ProjectName>.cof.
                        string cofpath = Path.ChangeExtension(Configuration.OutputPath + @"\" +
                        Path.GetFileName(Configuration.obj_items[0].GetMetadata("FullPath")), ".cof");

                        if (File.Exists(cofpath))
                        {
                            // File.Copy without overwrite throws if the target exists, so any old
                            // project-named file is deleted first.
                            if (File.Exists(Configuration.OutputPath + @"\" +
                                Configuration.ProjectName + ".cof")) File.Delete(Configuration.OutputPath + @"\" +
                                Configuration.ProjectName + ".cof");

                            File.Copy(cofpath, Configuration.OutputPath + @"\" +
                            Configuration.ProjectName + ".cof");

                            File.Delete(cofpath);
                        }

                        //file.hex
                        string hexpath = Path.ChangeExtension(Configuration.OutputPath + @"\" +
                            Path.GetFileName(Configuration.obj_items[0].GetMetadata("FullPath")), ".hex");

                        // The hex file is renamed the same way as the cof file. The disassembler
                        // then runs only when such a hex file existed.
                        if (File.Exists(hexpath))
                        {
                            if (File.Exists(Configuration.OutputPath + @"\" +
                                Configuration.ProjectName + ".hex")) File.Delete(Configuration.OutputPath + @"\" +
                                Configuration.ProjectName + ".hex");

                            File.Copy(hexpath, Configuration.OutputPath + @"\" +
                                Configuration.ProjectName + ".hex");

                            File.Delete(hexpath);

                            //反汇编hex代码
                            Process DisProcess1 = new Process();
                            // On this path hdasm comes from the assembler bin folder, but the
                            // processor .ini is still looked up under c_ext_processor_path.
                            DisProcess1.StartInfo.FileName = Configuration.asm_bin_path + "\\" + Configuration.hdasmExeName;

                            // When the .ini exists, a -ini"<path>" argument is added. In both
                            // branches the output goes to "<ProjectName> dis.asm" in OutputPath,
                            // and it is quoted because the name contains a space.
                            string iniPath1 = Configuration.c_ext_processor_path + @"\" + Configuration.processor + ".ini";
                            if (File.Exists(iniPath1))
                            {
                                //有ini文件时
                                DisProcess1.StartInfo.Arguments = " -ide /p" + Configuration.processor + @" -ini""" + iniPath1 + @"""  """
                                    + Configuration.OutputPath + "\\" + Configuration.ProjectName + @".hex"" """ + Configuration.OutputPath + "\\"
                                    + Configuration.ProjectName + @" dis.asm""";
                            }
                            else
                            {
                                DisProcess1.StartInfo.Arguments = " -ide /p" + Configuration.processor + @" """
                                    + Configuration.OutputPath + "\\" + Configuration.ProjectName + @".hex"" """ + Configuration.OutputPath + "\\"
                                    + Configuration.ProjectName + @" dis.asm""";
                            }

                            DisProcess1.StartInfo.CreateNoWindow = true;
                            DisProcess1.StartInfo.UseShellExecute = false;

                            ProcessInfo.Fit(DisProcess1.StartInfo);

                            DisProcess1.Start();
                            DisProcess1.WaitForExit();
                            LogFile.LogMessage(string.Format("启动---hdasm---{0}", DisProcess1.StartInfo.Arguments));

                            // The hdasm exit code is only logged. It does not change the result
                            // that this branch returns.
                            if (DisProcess1.ExitCode == 0)
                            {
                                Log.LogMessage(MessageImportance.High, "\r\nExecute succeed...");
                                LogFile.LogMessage("hdasm完成");
                                
                            }
                            else
                            {
                                Log.LogMessage(MessageImportance.High, "\r\nExecute failed...");
                                LogFile.LogMessage("hdasm失败");
                            }
                        }
                    }
                    #region //调用IDB程序，生成或更新IDB数据库文件
                    // This IDB step runs for every single-object HASM project, whether or not a
                    // rename took place. Its result alone decides continueSwitch and the return
                    // value.
                    LogFile.LogMessage("单文件汇编项目不执行hlink");
                    // If idb.exe is missing from the assembler bin folder, IDBpro(1) uses the copy
                    // under the installation's Extensions\Application folder. Otherwise IDBpro(2)
                    // uses the copy in the assembler bin folder.
                    if (!HasIDB())
                    {
                        bool result = IDBpro(1);
                        if (result)
                        {
                            continueSwitch = 1;
                        }
                        else
                        {
                            continueSwitch = 0;
                        }
                        return result;
                    }
                    bool result2 = IDBpro(2);
                    if (result2)
                    {
                        continueSwitch = 1;
                    }
                    else
                    {
                        continueSwitch = 0;
                    }
                    return result2;
                    #endregion
                }

                //判断objs中文件最晚修改时间是否早于目标文件的修改时间，如果早或相同则不需重新生成目标文件
                bool isNewerThanTargetFile = false;

                // File.GetLastWriteTime returns a 1601 date for a missing file. So when the target
                // does not exist, any existing object counts as newer and the link runs. An empty
                // obj_files leaves the flag false, which skips the link and reports success.
                foreach (string file in Configuration.obj_files)
                {

                    if (File.GetLastWriteTime(file) > File.GetLastWriteTime(Configuration.targetFile))
                    {
                        isNewerThanTargetFile = true;
                        break;
                    }

                }
                if (!isNewerThanTargetFile)
                {
                    LogFile.LogMessage("没有新obj文件，不执行hlink");
                    continueSwitch = 1;
                    return true;
                }

                //处理obj文件，把不同名称的obj文件拷贝到输出目录
                foreach (ITaskItem f in Configuration.obj_items)
                {
                    // Only items whose extension is exactly ".obj" (case-sensitive) are copied.
                    // They are copied flat by file name, so two items with the same name in
                    // different folders end up as the later one.
                    if (File.Exists(f.GetMetadata("FullPath")) && Path.GetExtension(f.GetMetadata("FullPath")) == ".obj")
                    {
                        if (File.Exists(Configuration.OutputPath + @"\" + Path.GetFileName(f.GetMetadata("FullPath"))))
                            File.Delete(Configuration.OutputPath + @"\" + Path.GetFileName(f.GetMetadata("FullPath")));

                        if (!Directory.Exists(Configuration.OutputPath)) Directory.CreateDirectory(Configuration.OutputPath);
                        File.Copy(f.GetMetadata("FullPath"),
                            Configuration.OutputPath + @"\" + Path.GetFileName(f.GetMetadata("FullPath")));
                    }
                }

                // Exceptions in the link, IDB and disassembly steps are caught here. The message
                // is also written to the console before the task reports failure.
                try
                {
                #region hlink
                Configuration.ReadOption("hlink");

                Process compilerController = new Process();

                bool ESCCMode = false;

                #region set linker path

                // The linker executable comes from the C bin folder for EVMERIA and from the
                // assembler bin folder for HASM. In both cases eslink is used when HRType is
                // "ESCC". Any other project type gets no FileName and no working directory.
                if (Configuration.ProjectType == "EVMERIA")
                {
                    if (global::Configuration.CompileOption.HRType == "ESCC")
                    {
                        ESCCMode = true;
                        compilerController.StartInfo.FileName = Configuration.c_bin_path + "\\" + Configuration.eslinkExeName;
                    }
                    else
                    {
                        compilerController.StartInfo.FileName = Configuration.c_bin_path + "\\" + Configuration.hlinkExeName;
                    }
                }
                else if (Configuration.ProjectType == "HASM")
                {
                    ESCCMode = global::Configuration.CompileOption.HRType == "ESCC";
                    if (ESCCMode)
                    {
                        compilerController.StartInfo.FileName = Configuration.asm_bin_path + "\\" + Configuration.eslinkExeName;
                    }
                    else
                    {
                        compilerController.StartInfo.FileName = Configuration.asm_bin_path + "\\" + Configuration.hlinkExeName;
                    }
                }
                
                compilerController.StartInfo.CreateNoWindow = true;
                compilerController.StartInfo.UseShellExecute = false;
                // Both output streams are redirected so that MessageController, which receives
                // this process, can read them. The busy loop further down waits until both are
                // finished.
                compilerController.StartInfo.RedirectStandardError = true;
                compilerController.StartInfo.RedirectStandardOutput = true;

                #endregion

                #region Build HLINK's Parameter

                if (ESCCMode)
                {
                    // ESCC mode uses the shorter eslink argument set. Both builders clear
                    // hlink_depends and hasm_to_hlink_depends after they use them.
                    compilerController.StartInfo.Arguments = GetESlinkParameter();
                }
                else
                {
                    compilerController.StartInfo.Arguments = GetHlinkParameter();
                }

                //设置工作路径
                if (Configuration.ProjectType == "EVMERIA")
                    compilerController.StartInfo.WorkingDirectory = Configuration.c_bin_path;
                else if (Configuration.ProjectType == "HASM")
                    compilerController.StartInfo.WorkingDirectory = Configuration.asm_bin_path;

                #endregion

                LogFile.LogMessage(string.Format("启动---hlink---{0}", compilerController.StartInfo.Arguments));

                // A Run result of -1 fails the task at once. Otherwise the code waits for both
                // streams and then for the process, and a non-zero exit code also fails the task.
                MessageController controller = new MessageController(compilerController, MessageController.MESSAGETYPE.HLINK, Log);
               
                //error code.
                if (controller.Run(true) == -1)
                {
                    continueSwitch = 0;
                    return false;
                }

                //等待Task完成
                while (!(controller.IsErrorFinished() & controller.IsOutputFinished()))
                { ; }

                //output  error 完成，退出码不为零
                // The streams can close before the process has exited: wait, then read the code.
                compilerController.WaitForExit();
                if (compilerController.ExitCode != 0)
                {
                    LogFile.LogMessage(string.Format("hlink执行失败，返回码{0}", compilerController.ExitCode));
                    continueSwitch = 0;
                    return false;
                }

                //output  error 完成，退出码为零
                Log.LogMessage(MessageImportance.High, "\r\n***************Complete****************");

                #endregion

                #region //调用IDB程序，生成或更新IDB数据库文件
                

                // The elapsed ticks are wrapped in a DateTime so that minute and second can be
                // read. For example, 125 s gives 2 min 5 s, and any hour part is not printed.
                DateTime drs = new DateTime(DateTime.Now.Ticks - Configuration.compiler_time.Ticks);
                Log.LogMessage(MessageImportance.High, "\r\nCompile time is : " + drs.Minute + " min " + drs.Second + " s");


                TimeSpan FileRunningUseTime = DateTime.Now - FirstTick;
                LogFile.LogMessage(string.Format("hlink完成，耗时：{0}秒", FileRunningUseTime.TotalSeconds));
                LogFile.LogMessage(string.Format("总编译时间：{0}分{1}秒", drs.Minute, drs.Second));
  
                // The IDB result is ignored on this path. An EVMERIA project with an idb in the
                // assembler folder runs no IDB step here.
                if (!HasIDB())
                {
                    IDBpro(1);
                }
                else if (Configuration.ProjectType == "HASM")
                {
                    IDBpro(2);
                }

                #endregion

                #region //调用hdasm程序，生成反汇编程序
                Process DisProcess = new Process();
                // After a link, hdasm always runs from the C bin folder and reads the .ini from
                // c_ext_processor_path, for HASM projects too. It disassembles
                // Configuration.targetFile into "<ProjectName> dis.asm".
                DisProcess.StartInfo.FileName = Configuration.c_bin_path + "\\" + Configuration.hdasmExeName;

                string iniPath = Configuration.c_ext_processor_path + @"\" + Configuration.processor + ".ini";
                if (File.Exists(iniPath))
                {
                    //有ini文件时
                    DisProcess.StartInfo.Arguments = " -ide /p" + Configuration.processor + @" -ini""" + iniPath + @"""  """ 
                        + Configuration.targetFile + @""" """ + Configuration.OutputPath + "\\" + Configuration.ProjectName + @" dis.asm""";
                }
                else
                {
                    DisProcess.StartInfo.Arguments = " -ide /p" + Configuration.processor + @" """
                        + Configuration.targetFile + @""" """ + Configuration.OutputPath + "\\" + Configuration.ProjectName + @" dis.asm""";
                }
                DisProcess.StartInfo.CreateNoWindow = true;
                DisProcess.StartInfo.UseShellExecute = false;

                ProcessInfo.Fit(DisProcess.StartInfo);

                DisProcess.Start();
                DisProcess.WaitForExit();
                LogFile.LogMessage(string.Format("启动---hdasm---{0}", DisProcess.StartInfo.Arguments));

                // A failed disassembly is only logged. Execute still falls through to report
                // success.
                if (DisProcess.ExitCode == 0)
                {
                    Log.LogMessage(MessageImportance.High, "\r\nExecute succeed...");
                    LogFile.LogMessage("hdasm完成");
                    
                }
                else
                {
                    Log.LogMessage(MessageImportance.High, "\r\nExecute failed...");
                    LogFile.LogMessage("hdasm失败");
                }
                #endregion
                }
                catch (Exception ex)
                {
                    // This inner catch sets continueSwitch to 0 and returns false, the same as the
                    // outer catch.
                    Console.Write(ex.Message);
                    LogFile.LogException(ex);
                    continueSwitch = 0;
                    return false;
                }

            }
            catch (Exception e)
            {
                LogFile.LogException(e);
                continueSwitch = 0;
                return false;
            }
            finally
            {
                Util.EndCompiling();
            }
            // This point is reached only after a full link whose linker exit code was zero.
            continueSwitch = 1;
            return true;
        }
        /// <summary>
        /// 编译器hlink和hasmlink的编译参数
        /// </summary>
        private string GetHlinkParameter()
        {
            // The command line is built as space-separated pieces in this order: processor,
            // optional ini, optimization, library and script paths, HASM -ns, NT, map, first lkr,
            // reserved ranges, extra options, err and lst files, TMPM, OUTCG, dependency strings,
            // objects, and /out.
            string Parameter = "";

            //芯片型号
            Parameter = Parameter + "/p" + Configuration.processor + " ";

            string iniPath = "";
            if (Configuration.ProjectType == "EVMERIA")
            {
                // EVMERIA and HASM read the processor .ini from different extension folders. Any
                // other project type leaves the path empty, so File.Exists is false and no -ini is
                // added.
                iniPath = Configuration.c_ext_processor_path + @"\" + Configuration.processor + ".ini";
            }
            else if (Configuration.ProjectType == "HASM")
            {
                iniPath = Configuration.asm_ext_processor_path + @"\" + Configuration.processor + ".ini";
            }

            if (File.Exists(iniPath))
            {
                Parameter = Parameter + "-ini\"" + iniPath + "\" ";
            }

            //优化
            if (Configuration.InputSwitch(ol, Configuration.SearchOptions("OL").defaultval))
                Parameter = Parameter + "-" +
                   Configuration.SearchOptions("OL").paraname + " ";

            //指定路径(对应openFile.bat)
            Parameter = Parameter + "/lp\"" + Configuration.c_library_path + "\" ";
            Parameter = Parameter + "/sp\"" + Configuration.c_script_path + "\" ";

            if (Configuration.ProjectType == "HASM") Parameter += "-ns ";

            //是否支持非异地机制
            if (Configuration.InputSwitch(nt, Configuration.SearchOptions("NT").defaultval))
                Parameter = Parameter + "-" +
                   Configuration.SearchOptions("NT").paraname + " ";

            //生成MAP文件
            if (Configuration.InputSwitch(hlinkMap, Configuration.SearchOptions("HlinkMap").defaultval))
                Parameter = Parameter + "-" +
                   Configuration.SearchOptions("HlinkMap").paraname + " ";
            else
                Parameter = Parameter + "-" +
                   Configuration.SearchOptions("HlinkMap").paraname + "- ";

            //.lkr文件(链接表)
            if (Configuration.lkr_files.Length != 0)
            {
                // Only the first linker script in lkr_files is passed, quoted.
                Parameter = Parameter + '"' + Configuration.lkr_files[0] + @""" ";
            }

            if (Configuration.LinkReserved != null)
            {
                Parameter += "/reserved\"" + Configuration.LinkReserved + "\" ";
            }
            if (Configuration.StackReserved != null)
            {
                Parameter += "/ramrsv" + Configuration.StackReserved + " ";
            }

            //其他链接选项
            if (hlinkOther != null) Parameter = Parameter + hlinkOther + " ";

            //err文件
            if (Configuration.InputSwitch(hlinkError, Configuration.SearchOptions("HlinkError").defaultval))
                Parameter = Parameter + "-" +
                   Configuration.SearchOptions("HlinkError").paraname + "\"" +
                   Configuration.OutputPath + "\\" + Configuration.ProjectName + "." +
                   Configuration.SearchOptions("HlinkError").ext + "\" ";

            //lst文件
            if (Configuration.InputSwitch(list, Configuration.SearchOptions("HlinkList").defaultval))
                Parameter = Parameter + "-" +
                   Configuration.SearchOptions("HlinkList").paraname + "\"" +
                   Configuration.OutputPath + "\\" + Configuration.ProjectName + "." +
                   Configuration.SearchOptions("HlinkList").ext + "\" ";

            if (tmpm != null)
            {
                if (Configuration.InputSwitch(tmpm, Configuration.SearchOptions("TMPM").defaultval))
                    Parameter = Parameter + "-" + Configuration.SearchOptions("TMPM").paraname + " ";
            }

            if (outcg != null)
            {
                if (Configuration.InputSwitch(outcg, Configuration.SearchOptions("OUTCG").defaultval))
                    Parameter = Parameter + "-" + Configuration.SearchOptions("OUTCG").paraname + " ";
            }

            // The dependency strings are appended as they are, with no separator added, so they
            // must carry their own trailing space.
            if (Configuration.hlink_depends != null && Configuration.hlink_depends != null)
            {
                Parameter += Configuration.hlink_depends;
            }
            //asm -link-
            if (Configuration.hasm_to_hlink_depends != null && Configuration.hasm_to_hlink_depends != null)
            {
                Parameter += Configuration.hasm_to_hlink_depends;
            }

            // Both strings are cleared after use, so a second call in the same build adds no
            // dependencies.
            Configuration.hlink_depends = "";
            Configuration.hasm_to_hlink_depends = "";

            //所有的目标文件，一般放在路径最后
            foreach (string file in Configuration.obj_files)
            {
                // A .alist entry keeps its own folder and only swaps its extension to .obj. Any
                // other file maps to its name in OutputPath; for example, D:\src\a.c becomes
                // "C:\out\a.obj", which matches the copies Execute made.
                if (Path.GetExtension(file).ToLower() == ".alist")
                {
                    Parameter = Parameter + "\"" + Path.ChangeExtension(file, ".obj") + "\" ";
                }
                else
                {
                    Parameter = Parameter + "\"" + Path.ChangeExtension(Configuration.OutputPath + "\\" +
                        Path.GetFileName(file), ".obj") + "\" ";
                }
            }


            //-out指定生成的hex文件路径，也指定了cof文件的生成路径
            Parameter = Parameter + "/out\"" + Configuration.OutputPath + "\\" + Configuration.ProjectName + ".hex\" ";

            return Parameter;
        }

        /// <summary>
        /// This builds the eslink command line. It always uses the ES7P85S linker script and
        /// processor, whatever the configured processor is, and reads only the .ini by processor
        /// name. Unlike the hlink line, it has no optimization, path, NT, reserved, TMPM or OUTCG
        /// flags, and it uses "-out" rather than "/out".
        /// </summary>
        private string GetESlinkParameter()
        {
            string Parameter = "";

            // The script path is built relative to the C bin folder, one level up in its Scripts
            // folder, for HASM projects too.
            Parameter += "-lkr\"" + Configuration.c_bin_path + @"\../Scripts/ES7P85S.lkr"" ";
            Parameter += "-pES7P85S ";

            string iniPath = "";
            if (Configuration.ProjectType == "EVMERIA")
            {
                iniPath = Configuration.c_ext_processor_path + @"\" + Configuration.processor + ".ini";
            }
            else if (Configuration.ProjectType == "HASM")
            {
                iniPath = Configuration.asm_ext_processor_path + @"\" + Configuration.processor + ".ini";
            }

            if (File.Exists(iniPath))
            {
                Parameter = Parameter + "-ini\"" + iniPath + "\" ";
            }

            //生成MAP文件
            if (Configuration.InputSwitch(hlinkMap, Configuration.SearchOptions("HlinkMap").defaultval))
            {
                if(Configuration.SearchOptions("HlinkMap").paraname.Length == 3)
                // ESCC 编译模式中 -map+ 这种形式 , -map 形式会报警
                {
                    Parameter = Parameter + "-" +
                      Configuration.SearchOptions("HlinkMap").paraname + "+ ";
                }
                else
                {
                    Parameter = Parameter + "-" +
                       Configuration.SearchOptions("HlinkMap").paraname + " ";
                }
            }
            else
                Parameter = Parameter + "-" +
                   Configuration.SearchOptions("HlinkMap").paraname + "+ ";

            //.lkr文件(链接表)
            if (Configuration.lkr_files.Length != 0)
            {
                // As in GetHlinkParameter, only the first lkr file is passed. The err, lst,
                // dependency and object pieces below follow the same rules as there.
                Parameter = Parameter + '"' + Configuration.lkr_files[0] + @""" ";
            }

            //其他链接选项
            if (hlinkOther != null) Parameter = Parameter + hlinkOther + " ";

            //err文件
            if (Configuration.InputSwitch(hlinkError, Configuration.SearchOptions("HlinkError").defaultval))
                Parameter = Parameter + "-" +
                   Configuration.SearchOptions("HlinkError").paraname + "\"" +
                   Configuration.OutputPath + "\\" + Configuration.ProjectName + "." +
                   Configuration.SearchOptions("HlinkError").ext + "\" ";

            //lst文件
            if (Configuration.InputSwitch(list, Configuration.SearchOptions("HlinkList").defaultval))
                Parameter = Parameter + "-" +
                   Configuration.SearchOptions("HlinkList").paraname + "\"" +
                   Configuration.OutputPath + "\\" + Configuration.ProjectName + "." +
                   Configuration.SearchOptions("HlinkList").ext + "\" ";

            if (Configuration.hlink_depends != null && Configuration.hlink_depends != null)
            {
                Parameter += Configuration.hlink_depends;
            }
            //asm -link-
            if (Configuration.hasm_to_hlink_depends != null && Configuration.hasm_to_hlink_depends != null)
            {
                Parameter += Configuration.hasm_to_hlink_depends;
            }

            Configuration.hlink_depends = "";
            Configuration.hasm_to_hlink_depends = "";

            //所有的目标文件，一般放在路径最后
            foreach (string file in Configuration.obj_files)
            {
                if (Path.GetExtension(file).ToLower() == ".alist")
                {
                    Parameter = Parameter + "\"" + Path.ChangeExtension(file, ".obj") + "\" ";
                }
                else
                {
                    Parameter = Parameter + "\"" + Path.ChangeExtension(Configuration.OutputPath + "\\" +
                        Path.GetFileName(file), ".obj") + "\" ";
                }
            }


            //-out指定生成的hex文件路径，也指定了cof文件的生成路径
            Parameter = Parameter + "-out\"" + Configuration.OutputPath + "\\" + Configuration.ProjectName + ".hex\" ";

            return Parameter;
        }
        /// <summary>
        /// 调用IDB程序，生成或更新IDB数据库文件
        /// </summary>
        private bool IDBpro(int type)
        {
            // A type of 1 takes the IDB tool from the installation's Extensions\Application
            // folder, and any other value takes it from the assembler bin folder. The method
            // returns true only when the tool exists and exits with code 0.
            Process IDBProcess = new Process();
            if (type == 1) //从安装目录里面获取
            {
                IDBProcess.StartInfo.FileName = Path.Combine(Application.StartupPath, "Extensions\\Application\\" + Configuration.idbExeName);
            }
            else           //从HASM目录下获取
            {
                IDBProcess.StartInfo.FileName = Path.Combine(Configuration.asm_bin_path, Configuration.idbExeName);
            }
            if (!File.Exists(IDBProcess.StartInfo.FileName))
            {
                // A missing tool is reported through the Task base class Log, not the local logger
                // in Execute. It is reported only while ErrorCount is below 50, so the build error
                // list is capped at 50, but the log file entry and the false result always follow.
                if (Configuration.ErrorCount < 50)
                {
                    Configuration.ErrorCount++;
                    Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0,
                                 IDBProcess.StartInfo.FileName + Compiler.Message.DONOTEXIST);
                }
                LogFile.LogError("IDB文件不存在");
                return false;
            }

            if (Configuration.ProjectType == "EVMERIA")
            {
                // For EVMERIA, the tool gets the .ccof and .rela files next to the target. For
                // example, C:\out\proj.hex gives C:\out\proj.ccof and C:\out\proj.rela. Other
                // project types pass only the .cof.
                IDBProcess.StartInfo.Arguments = " -coff\"" + Path.ChangeExtension(Configuration.targetFile, ".ccof") + "\" ";
                IDBProcess.StartInfo.Arguments += " -rela\"" + Path.ChangeExtension(Configuration.targetFile, ".rela") + "\" ";
            }
            else    //为IDB提供完整的cof文件库
            {
                IDBProcess.StartInfo.Arguments = " -coff\"" + Path.ChangeExtension(Configuration.targetFile, ".cof") + "\" ";
            }
            Log.LogMessage(MessageImportance.High, "\r\n---idb---" + IDBProcess.StartInfo.Arguments + "------");

            IDBProcess.StartInfo.CreateNoWindow = true;
            IDBProcess.StartInfo.UseShellExecute = false;

            ProcessInfo.Fit(IDBProcess.StartInfo);

            IDBProcess.Start();
            // The call blocks until the tool exits. Its output is not redirected, so only the exit
            // code is examined.
            IDBProcess.WaitForExit();
            LogFile.LogMessage(string.Format("启动---idb---{0}", IDBProcess.StartInfo.Arguments));

            return IDBProcess.ExitCode == 0;
        }
        /// <summary>
        /// 判断该目下是否有idb.exe存在
        /// </summary>
        private bool HasIDB()
        {
            // Directory.GetFiles throws if the assembler bin folder does not exist. That exception
            // reaches the catch blocks in Execute.
            string[] fileList = Directory.GetFiles(Configuration.asm_bin_path);   //获取该目录下所有文件
            foreach (string file in fileList)
            {
                // The match is a substring test on the upper-cased full path. A name such as
                // myidb.exe also counts, and case differences are ignored.
                if (file.ToUpper().Contains("IDB.EXE"))                        //忽略大小写
                {
                    return true;
                }
            }
            return false;
        }
    }
}
