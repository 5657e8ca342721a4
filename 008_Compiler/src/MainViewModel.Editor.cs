// The LD editor part of MainViewModel: the constructor (which fills the collections from the
// project files through 013's EVMERIALanguageService and the GCC tools), AddMemoryAllocation (013's
// EVMERIAParser/ParserBase) and the WPF RelayCommands. It joins the build with 013 and the editor
// window; until then MainViewModel holds only the state that GccGenH reads (see README).
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Threading;
using System.Collections.Specialized;
using System.IO;
using IXBEREX.EvnoDex;
using System.Diagnostics;
using static Compiler.LdFile;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace Compiler
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Builds the linker editor's model: the constructor seeds default flash, RAM and section
        /// entries and one memory allocation that lists, per project file, the global functions and
        /// variables read from a GCC object file's symbol listing. AddMemoryAllocation builds a
        /// further allocation on the UI context, taking function names from EVMERIAParser and
        /// variable names from ParserBase instead of the object file, then raises ProjectIsDirty.
        /// Both keep per-file results in Contents under the keys 变量 (variables), 函数 (functions) and
        /// 文件 (file). The two RelayCommand classes wrap the add and delete actions for WPF binding
        /// and can always execute.
        /// </summary>
        public EVMERIAParser parser;
        /// <summary>
        /// Its ProjectFiles() result is read only through its Values, each an enumerable of source
        /// file paths; both the constructor and AddMemoryAllocation walk every path in every list.
        /// </summary>
        public EVMERIALanguageService language_service;

        /// <summary>
        /// Runs a gcc and a symbol-listing process per project file, one after the other, so
        /// construction time grows with the number of files.
        /// </summary>
        public MainViewModel() 
        {
            // The static event keeps a reference to this instance, so SaveStateToFile runs for it
            // on every ApplyChanges for as long as the subscription stays.
            GlobalEvents.ApplyChanges += SaveStateToFile;
            FlashMemories = new ObservableCollection<FlashMemory>();
            RamMemories = new ObservableCollection<RamMemory>();
            Sections = new ObservableCollection<Section>();
            MemoryAllocations = new ObservableCollection<MemoryAllocation>();
            // The handlers are attached before any default is added, so each seeding Add below
            // already raises OnCollectionChanged.
            FlashMemories.CollectionChanged += OnCollectionChanged;
            RamMemories.CollectionChanged += OnCollectionChanged;
            Sections.CollectionChanged += OnCollectionChanged;
            MemoryAllocations.CollectionChanged += OnCollectionChanged;
            AddFlashMemoryCommand = new RelayCommand(() => AddFlashMemory());
            // The delete commands take the row object as the command parameter, typed through
            // RelayCommand<T>.
            DeleteFlashMemoryCommand = new RelayCommand<FlashMemory>(DeleteFlashMemory);
            AddRamMemoryCommand = new RelayCommand(() => AddRamMemory());
            DeleteRamMemoryCommand = new RelayCommand<RamMemory>(DeleteRamMemory);
            AddSectionCommand = new RelayCommand(() => AddSection());
            DeleteSectionCommand = new RelayCommand<Section>(DeleteSection);
            AddMemoryAllocationCommand = new RelayCommand(() => AddMemoryAllocation());
            DeleteMemoryAllocationCommand = new RelayCommand<MemoryAllocation>(DeleteMemoryAllocation);

            parser = new EVMERIAParser();
            language_service = new EVMERIALanguageService();

            //告诉这些集合，在ui线程上执行增，删任务
            var syncContext = UIContext;

            #region 初始化（没有这些代码前，程序启动就没有文件可以分配和查看了，我们希望做到一个项目文件都没加，这些也都有）

            //填入默认flash段
            FlashMemory flash1 = new FlashMemory() { flashName = "FLASH1", flashAddr = "0x00000000", flashSize = debug_config.RomSize };
            // The single default flash region starts at address 0 and takes its size from
            // debug_config.RomSize.
            FlashMemories.Add(flash1);

            //填入RAM
            RamMemory ram1 = new RamMemory() { ramName = "RAM1", ramAddr = "0x20000000", ramSize = debug_config.RamSize };
            // Only RAM1 gets a real base and size; RAM2 and RAM3 are listed with address 0x0 and
            // size 0.
            RamMemory ram2 = new RamMemory() { ramName = "RAM2", ramAddr = "0x0", ramSize = 0 };
            RamMemory ram3 = new RamMemory() { ramName = "RAM3", ramAddr = "0x0", ramSize = 0 };
            RamMemories.Add(ram1);
            RamMemories.Add(ram2);
            RamMemories.Add(ram3);

            //填入节，放置文件
            Section section = new Section() { Name = "ram1", Memory = "RAM1" };
            // All three default sections are placed in RAM1.
            Section section2 = new Section() { Name = "ram2", Memory = "RAM1" };
            Section section3 = new Section() { Name = "ram3", Memory = "RAM1" };
            Sections.Add(section);
            Sections.Add(section2);
            Sections.Add(section3);


            //填入自动分配文件
            MemoryAllocation memoryAllocation = new MemoryAllocation()
            {
                Files = new List<string>(),
                Contents = new Dictionary<string, Dictionary<string, List<string>>>(),
                AllocationTypeObservable = new ObservableCollection<string>(),
            };
            // Each file gets its own entry in the allocation; files are handled one at a time,
            // each waiting for its tool runs to end.
            foreach (var files in language_service.ProjectFiles().Values)
            {
                foreach (var file in files)
                {
                    //初始化文件内容分析出 函数列表和变量列表
                    int hang = 0;
                    int width = 0;
                    int i = 0;
                    List<string> funcs = new List<string>();
                    List<string> vars = new List<string>();
                    //获取文件内容（这种只是针对比较小的文件，如果文件很大，需要换内存映射文件，这里省略）
                    string[] content = File.ReadAllLines(file);
                    hang = content.Length;

                    //计算文件中最长一行的长度
                    foreach (string current_Hang in content)
                    {
                        if (current_Hang.Length > width)
                        {
                            width = current_Hang.Length;
                        }
                    }

                    // The object file is named after the source file with .o, so a.c and a.s would
                    // write the same object file.
                    string tempObjFilePath = Configuration.OutputPath + Path.ChangeExtension(Path.GetFileName(file), ".o");
                    //生成o文件的命令
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = global::Configuration.CompileOption.gcc_ld,
                        Arguments = "-c \"" + file + "\" -o \"" + tempObjFilePath + "\" ",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    //使用命令行生成该文件的o格式文件，等待生成完成
                    using (Process process = new Process())
                    {
                        process.StartInfo = startInfo;
                        process.Start();
                        // Compilation must finish before the symbol listing below reads the object
                        // file.
                        process.WaitForExit();
                    }
                    //获取o文件内容
                    startInfo = new ProcessStartInfo
                    {
                        FileName = "\"" + global::Configuration.CompileOption.obj_ld + "\" ",
                        Arguments = "-t \"" + tempObjFilePath + "\" ",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    string output;
                    using (Process process = new Process())
                    {
                        process.StartInfo = startInfo;
                        process.Start();
                        // 读取输出
                        output = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                    }
                    //分析o文件内容
                    string pattern = @"([0-9a-f]+)\s+([gl])\s+([FO])\s+\..*?\s+([a-zA-Z_]\w*)";
                    // Matches undefined-symbol lines: an address, *UND*, a hex field, then the
                    // symbol name.
                    string pattern2 = @"([0-9a-f]+)\s+(\*UND\*)\s+[0-9a-f]+\s+([A-Za-z_]\w*)";
                    // For a line like 00000000 g F .text 00000010 main the first pattern gives g,
                    // F and main: the lazy match after the section name skips 00000010 because a
                    // name must start with a letter or underscore.
                    MatchCollection matches = Regex.Matches(output, pattern);
                    MatchCollection matches2 = Regex.Matches(output, pattern2);
                    //o文件内部定义的函数和变量
                    foreach (Match match in matches)
                    {
                        if (match.Success)
                        {
                            string binding = match.Groups[2].Value; // "g" or "l"
                            string name = match.Groups[4].Value; // Name of the function or variable
                            string type = match.Groups[3].Value; // "F" or "O"

                            // Local symbols (binding l) are dropped; only global functions and
                            // global data objects are kept.
                            if (binding == "g" && type == "F")
                            {
                                funcs.Add(name);
                            }
                            else if (binding == "g" && type == "O")
                            {
                                vars.Add(name);
                            }

                        }
                    }
                    //o文件内部引用的函数和变量
                    foreach (Match match in matches2)
                    {
                        string symbol_value = match.Groups[2].Value; // "*UND*"
                        string name = match.Groups[3].Value; // Name of the function or variable

                        // Every undefined symbol, function or data alike, is added to the variable
                        // list, since the listing's pattern does not tell them apart.
                        if (symbol_value == "*UND*")
                        {
                            vars.Add(name);
                        }
                    }


                    //获取文件目录和文件名                   
                    string filePath = Path.GetFileName(file);
                    //文件目录添加到文件列表
                    memoryAllocation.Files.Add(filePath);
                    //文件添加到内容字典
                    memoryAllocation.Contents[filePath] = new Dictionary<string, List<string>>
                    {
                        { "变量", vars },
                        { "函数", funcs },
                        { "文件", new List<string> { filePath } }
                    };

                }
            }

            // One allocation holds all project files; with no project files it is added with empty
            // lists.
            MemoryAllocations.Add(memoryAllocation);

            #endregion


            //加载之前保存的状态
            if (GlobalEvents.IsSave)
            {
                // Runs after the defaults are in the collections, so it starts from the seeded
                // state.
                LoadStateFromFile();
            }
        }

        /// <summary>
        /// Unlike the constructor, no compiler is run: functions come from parser.methods after
        /// ParseMethod, and variables from ParserBase's global symbol list. Each call adds another
        /// allocation without removing earlier ones. Files with the same name in different folders
        /// share one Contents key, so the later one replaces the earlier while Files lists both.
        /// </summary>
        private void AddMemoryAllocation()
        {
            // Send runs the delegate on the UI context and blocks the caller until it ends, so the
            // collection changes happen on the UI thread.
            _uiContext.Send(_ =>
            {
                MemoryAllocation memoryAllocation = new MemoryAllocation()
                {
                    Files = new List<string>(),
                    Contents = new Dictionary<string, Dictionary<string, List<string>>>(),
                    AllocationTypeObservable = new ObservableCollection<string>(),
                };

                foreach (var files in language_service.ProjectFiles().Values)
                {
                    foreach (var file in files)
                    {
                        int hang = 0;
                        int width = 0;
                        int i = 0;
                        List<string> funcs = new List<string>();
                        List<string> vars = new List<string>();
                        //获取文件内容（这种只是针对比较小的文件，如果文件很大，需要换内存映射文件，这里省略）
                        string[] content = File.ReadAllLines(file);
                        hang = content.Length;

                        //计算文件中最长一行的长度
                        foreach (string current_Hang in content)
                        {
                            if (current_Hang.Length > width)
                            {
                                width = current_Hang.Length;
                            }
                        }

                        // ParseMethod must run before methods[file] is read; each value is a group
                        // of methods whose names are all added.
                        parser.ParseMethod(file);
                        foreach(var current in parser.methods[file].Values)
                        {
                            foreach (var f in current)
                            {
                                funcs.Add(f.Name);
                            }                           
                        }
                        //申请全局变量结构体内存
                        ParserBase.SymInfo[] symInfos;
                        //获取全局变量的个数
                        if (ParserBase.GetVarCount(file, hang + 1, width + 1, ref i, 0x1) == 0)
                        {
                            // GetVarCount writes the count into i and is treated as successful
                            // only when it returns 0; the line count and the longest line are each
                            // passed plus one, e.g. a 120-line file whose longest line has 80
                            // characters gives 121 and 81.
                            symInfos = new ParserBase.SymInfo[i];
                            //获取所有的变量名
                            if (ParserBase.GetVarList(file, hang + 1, width + 1, symInfos, i, 0x1) == 0)
                            {
                                foreach (ParserBase.SymInfo element in symInfos)
                                {
                                    string name = EVMERIAParser.GetStr(element.NameSID);
                                    // A name already listed as a function is not added again as a
                                    // variable; repeated variable names are kept.
                                    if (!funcs.Contains(name))
                                    {
                                        vars.Add(name);
                                    }
                                }
                            }
                        }


                        //获取文件目录和文件名                   
                        string filePath = Path.GetFileName(file);
                        //文件目录添加到文件列表
                        memoryAllocation.Files.Add(filePath);
                        //文件添加到内容字典
                        memoryAllocation.Contents[filePath] = new Dictionary<string, List<string>>
                        {
                            { "变量", vars },
                            { "函数", funcs },
                            { "文件", new List<string> { filePath } }
                        };

                    }
                }

                // ProjectIsDirty is raised only after the new allocation is in the collection, and
                // only when something is subscribed.
                MemoryAllocations.Add(memoryAllocation);
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty();
                }
            }, null);
        }
    }

    /// <summary>
    /// Generic command whose Execute passes its parameter, cast to T, to the wrapped action.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private Action<T> _execute;

        public event EventHandler CanExecuteChanged
        {
            // Listeners are forwarded to CommandManager.RequerySuggested, so WPF rechecks
            // CanExecute on its own requery events.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // A parameter of another type throws InvalidCastException, and null throws when T is a
            // value type.
            _execute((T)parameter);
        }
    }

    /// <summary>
    /// Command without a parameter; whatever parameter WPF passes is ignored.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private Action _execute;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            // Always true, so bound controls are never disabled by the command.
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
