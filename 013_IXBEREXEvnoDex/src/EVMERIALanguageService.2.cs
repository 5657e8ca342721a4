/*
 * Provides C-language editor support inside Visual Studio: per-project file lists, search paths
 * and macros are held in static dictionaries keyed by project path, and each setter raises a
 * matching *_modified flag. OnIdle starts a background thread running ParseTimer. Each cycle, that
 * thread pushes any flagged settings to ParserBase once, clears the flag, parses the active
 * .c/.cpp file and any queued flex files, and refreshes the EVMERIAParser caches. ParseSource
 * answers editor requests from those caches and returns results in a fresh HAuthoringScope for
 * each request. OnIdle suspends the parse thread while CompileOption.Compiling is set and resumes
 * it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using draleLia.iDebugEngine;
using Configuration;
using Microsoft.VisualStudio.Project;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Management;
using System.Collections;
using System.Runtime.CompilerServices;

namespace IXBEREX.EvnoDex {
    /// <summary>
    /// Registered language service; most state is static, so every instance shares the same project
    /// settings, flags, parse thread and goto mode.
    /// </summary>
    public class EVMERIALanguageService : LanguageService {

        /// <summary>
        /// Carries one request's answers back to the editor: ParseSource fills only the parts
        /// relevant to the request's reason through the Set* methods, and the overridden getters
        /// ignore their position arguments and hand back whatever was stored.
        /// </summary>
        public class HAuthoringScope : AuthoringScope
        {
            /// <summary>
            /// Replaced wholesale by SetDeclarations; starts empty so GetDeclarations never returns
            /// null.
            /// </summary>
            private HDeclarations declarations;
            /// <summary>
            /// Accumulates every Method passed to SetMethod, so overloads found in several files
            /// all appear in the tip.
            /// </summary>
            private Methods methods;

            /// <summary>
            /// Target of GotoDefn; stays null unless SetGoTo was called, and Goto then returns
            /// null.
            /// </summary>
            private string gotoFile;
            private TextSpan gotoSpan;

            /// <summary>
            /// Hover text and the span it covers; both stay at their defaults when SetTipInfo is
            /// never called.
            /// </summary>
            private TextSpan tipSpan;
            private string tipType;

            /// <summary>
            /// Both collections are created up front so the getters are usable even when
            /// ParseSource exits early.
            /// </summary>
            public HAuthoringScope()
            {
                declarations = new HDeclarations();
                methods = new Methods();
            }

            /// <summary>
            /// Line and column are ignored; the tip comes only from SetTipInfo, so a scope without
            /// it yields null text and an empty span.
            /// </summary>
            public override string GetDataTipText(int line, int col, out TextSpan span) {
                span = tipSpan;
                return tipType;
            }

            /// <summary>
            /// Returns the stored list regardless of view, position, token or reason.
            /// </summary>
            public override Declarations GetDeclarations(IVsTextView view, int line, int col, TokenInfo info, ParseReason reason) {
                return declarations;
            }

            /// <summary>
            /// The name argument is ignored; every method added through SetMethod is returned.
            /// </summary>
            public override Methods GetMethods(int line, int col, string name) {
                return methods;
            }

            /// <summary>
            /// Only GotoDefn is answered; any other command gets a zeroed span and null, which
            /// reports no target.
            /// </summary>
            public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span) {
                span = new TextSpan();
                switch (cmd) {
                    case VSConstants.VSStd97CmdID.GotoDefn:
                        {
                            span = gotoSpan;

                            return gotoFile;
                        }
                    default:
                        {
                            break;
                        }
                }

                return null;
            }

            /// <summary>
            /// Wraps the given list in a new HDeclarations, discarding any earlier list instead of
            /// appending to it.
            /// </summary>
            public void SetDeclarations(List<HDeclaration> decs) {
                declarations = new HDeclarations(decs);
            }

            public void SetGoTo(string file, TextSpan span) {
                gotoFile = file;
                gotoSpan = span;
            }

            public void SetTipInfo(string tipType, TextSpan tipSpan) {
                this.tipSpan = tipSpan;
                this.tipType = tipType;
            }
            

            /// <summary>
            /// Appends rather than replaces, so repeated calls for matching methods build up the
            /// overload list.
            /// </summary>
            public void SetMethod(Method med) {
                methods.AddMethod(med);
            }
        };

        /// <summary>
        /// Stores a list of expression strings for callers that read them back by count and index;
        /// InitialExpressions must run first, because until then expressions is null and
        /// GetAutoExpressionCount throws on the Count access.
        /// </summary>
        internal class AutoAuthoringSink : AuthoringSink {
            private List<string> expressions;

            public AutoAuthoringSink(ParseReason reason, int line, int col, int maxErrors) : base(reason, line, col, maxErrors) {
            }

            /// <summary>
            /// Keeps the caller's list object itself, so later changes the caller makes to it show
            /// through here; always returns 0.
            /// </summary>
            public int InitialExpressions(List<string> exps) {
                expressions = exps;
                return 0;
            }

            /// <summary>
            /// Returns 0 as a success code with the count in the out parameter.
            /// </summary>
            public int GetAutoExpressionCount(out int count) {
                count = expressions.Count;
                return 0;
            }

            /// <summary>
            /// index must lie in 0..Count-1; List&lt;T&gt; throws ArgumentOutOfRangeException
            /// otherwise.
            /// </summary>
            public string GetAutoExpression(int index) {
                return expressions[index];
            }

            /// <summary>
            /// Adds nothing beyond the base behaviour.
            /// </summary>
            public override void AutoExpression(TextSpan expr) {
                base.AutoExpression(expr);
            }
        }

        #region Private members
        //配置参数
        private Configuration.DebugConfig debug_config = new Configuration.DebugConfig();

        //词法分析需要的成员
        private LanguagePreferences m_preferences;
        /// <summary>
        /// Created from the first buffer passed to GetScanner and then reused for every later
        /// buffer.
        /// </summary>
        private EVMERIAScanner m_scanner;

        //当前打开文件
        private Source m_source;

        //解析参数存储
        //项目中的源文件列表
        private static Dictionary<string, string[]> project_files = new Dictionary<string, string[]>();
        /// <summary>
        /// Header (.h) files per project, filled by SetProjectFiles alongside project_files.
        /// </summary>
        private static Dictionary<string, string[]> head_files = new Dictionary<string, string[]>();
        //系统搜索路径列表
        private static Dictionary<string, string[]> search_directories = new Dictionary<string, string[]>();
        //用户搜索路径列表
        private static Dictionary<string, string[]> user_path = new Dictionary<string, string[]>();
        //宏定义
        private static Dictionary<string, string[]> macros = new Dictionary<string, string[]>();

        //解析虚函数标志
        public static bool project_files_modified = false;
        /// <summary>
        /// Set by SetSearchDirectories; ParseTimer pushes the paths to ParserBase, marks the
        /// project unparsed and clears it.
        /// </summary>
        public static bool sys_directory_modified = false;
        /// <summary>
        /// Set by SetUserPath; consumed and cleared by ParseTimer in the same way as
        /// sys_directory_modified.
        /// </summary>
        public static bool user_directory_modified = false;
        /// <summary>
        /// Set by SetMacros; ParseTimer pushes the macros and clears it, but unlike the path flags
        /// it does not mark the project unparsed.
        /// </summary>
        public static bool macros_modified = false;
        /// <summary>
        /// When true, the next Check request recomputes hidden regions even if the file already has
        /// cached ones; ParseSource resets it afterwards.
        /// </summary>
        public static bool enter_check = false;

        //记录项目是否已经解析
        public static Dictionary<string, bool> ParsedProject = new Dictionary<string, bool>();

        //flex已经解析的文件记录
        private static List<string> flexFiles = new List<string>();

        //类型解析器
        private EVMERIAParser m_parser;

        private static bool keywords_modified = false;
        //解析线程

        private static Thread parse_source;
        private static Thread listener_parser;

        private static DateTime last_parse = new DateTime();

        /// <summary>
        /// Chooses what a Goto request does: CODECONTEXT resolves a definition through the parser,
        /// while SEARCHSYMBOL only selects the token in the current view and then reverts to
        /// CODECONTEXT.
        /// </summary>
        public enum GOTOSPAN { CODECONTEXT, SEARCHSYMBOL };
        //goto变量记录
        private static GOTOSPAN goto_span = GOTOSPAN.CODECONTEXT;
        /// <summary>
        /// Null until the first SetProjectWatchVariables call, which is why WatchVariables checks
        /// for null before looking up a project.
        /// </summary>
        private static Dictionary<string, List<string>> watchVariables;
        /// <summary>
        /// Read by ParseTimer to decide whether parsing may run during a debug session.
        /// </summary>
        private static string currentProject;

        /// <summary>
        /// Raised by InitializeParser when the parser type changes; the next ParseTimer cycle calls
        /// ClearAll on the parser and lowers it again.
        /// </summary>
        private static bool switched = false;

        private static ParseRequest request = new ParseRequest(true);

        #endregion

        #region Public API

        /// <summary>
        /// true selects ParserBase mode 1 and false selects mode 0.
        /// </summary>
        public static void SetParserSwitch(bool flag) {
            if (flag)
                ParserBase.SetMode(1);
            else
                ParserBase.SetMode(0);
        }

        /// <summary>
        /// Returns 1 for a null list and 0 otherwise. Files are sorted by extension,
        /// case-insensitively: .h goes to head_files, .c and .cpp go to project_files, and anything
        /// else is dropped. For example, {"a.C","b.h","c.txt"} stores {"a.C"} as sources and
        /// {"b.h"} as headers. A category with no files removes the project's key from that
        /// dictionary.
        /// </summary>
        public static int SetProjectFiles(string projectpath, List<string> sourcelist) {
            if (null == sourcelist)
                return 1;

            List<string> csourcelist = new List<string>();
            List<string> cheadlist = new List<string>();
            foreach (string source in sourcelist) {
                if (Path.GetExtension(source).ToLower() == ".h")
                    cheadlist.Add(source);
                else if (Path.GetExtension(source).ToLower() == ".c")
                    csourcelist.Add(source);
                else if (Path.GetExtension(source).ToLower() == ".cpp")
                    csourcelist.Add(source);
            }

            //存储.cpp/.c文件
            lock (project_files) {
                // Held under the dictionary's lock because ParseTimer and ParseSource read
                // project_files from other threads.
                if (csourcelist.Count != 0) {
                    if (project_files.ContainsKey(projectpath))
                        project_files[projectpath] = new string[csourcelist.Count];
                    else
                        project_files.Add(projectpath, new string[csourcelist.Count]);

                    // The entry ends up as the array produced by ToArray, so later edits to the
                    // caller's list do not reach it.
                    project_files[projectpath] = csourcelist.ToArray();
                } else {
                    // With no sources the key is dropped, and ParseTimer then sends ParserBase an
                    // empty buffer for this project.
                    project_files.Remove(projectpath);
                }
            }

            //存储.h文件
            lock (head_files) {
                // Same store-or-remove rule as for the sources, applied to headers.
                if (cheadlist.Count != 0) {
                    if (head_files.ContainsKey(projectpath))
                        head_files[projectpath] = new string[cheadlist.Count];
                    else
                        head_files.Add(projectpath, new string[cheadlist.Count]);

                    head_files[projectpath] = cheadlist.ToArray();
                } else {
                    head_files.Remove(projectpath);
                }
            }




            //标记项目源文件修改
            foreach (string proj in project_files.Keys) {
                // This runs for every project that has sources, not only projectpath; removing and
                // re-adding resets each entry to false, so each such project counts as unparsed
                // again. Projects without sources are not in the keys and keep their old entry.
                if (ParsedProject.ContainsKey(proj))
                    ParsedProject.Remove(proj);

                ParsedProject.Add(proj, false);
            }
            // Tells ParseTimer to resend the project's source list to ParserBase on its next
            // cycle.
            project_files_modified = true;
            return 0;
            
        }

        /// <summary>
        /// Hands out the live queue; files added to it are parsed by ParseTimer after the active
        /// file, and the queue is cleared once they are done.
        /// </summary>
        public static List<string> FlexFiles() {
            return flexFiles;
        }

        /// <summary>
        /// directories must not be null, since there is no null check before Contains. Empty
        /// strings are removed from the caller's own list in place, and the method always returns
        /// 0.
        /// </summary>
        public static int SetSearchDirectories(string projectpath, List<string> directories) {
            //移除空串
            while (directories.Contains(""))
                directories.Remove("");

            lock (search_directories) {
                // If only empty strings were given, the project's entry is removed rather than
                // stored as an empty array.
                if (directories.Count != 0) {
                    if (search_directories.ContainsKey(projectpath))
                        search_directories[projectpath] = new string[directories.Count];
                    else
                        search_directories.Add(projectpath, new string[directories.Count]);

                    search_directories[projectpath] = directories.ToArray();
                } else
                    search_directories.Remove(projectpath);
            }

            //标记项目头文件目录修改
            sys_directory_modified = true;
            return 0;
        }

        /// <summary>
        /// Returns the stored list object itself, or null when nothing has been registered or the
        /// project is unknown.
        /// </summary>
        public static List<string> WatchVariables(string project) {
            if (watchVariables != null && watchVariables.ContainsKey(project))
                return watchVariables[project];
            else
                return null;
        }

        public static void SetCurrentProject(string project) {
            currentProject = project;
        }

        public static string CurrentProject() {
            return currentProject;
        }

        /// <summary>
        /// Creates the dictionary on first use. The project ends up mapped to the caller's list
        /// object, replacing any earlier list, and 0 is always returned.
        /// </summary>
        public static int SetProjectWatchVariables(string project, List<string> preWatches) {
            if(watchVariables == null)
                watchVariables = new Dictionary<string, List<string>>();

            if (!watchVariables.ContainsKey(project))
                watchVariables.Add(project, new List<string>());

            watchVariables[project] = preWatches;

            return 0;
        }

        /// <summary>
        /// Forwards the flag to EVMERIASource.
        /// </summary>
        public static void SetCodeFormat(bool flag) {
            EVMERIASource.SetCodeFormat(flag);
            EVMERIASource.SetCodeFormat(flag);
        }

        /// <summary>
        /// Stored globally in Configuration, so it applies to every project.
        /// </summary>
        public static void SetDisplayMembers(bool flag) {
            Configuration.Configuration.DisplayMembers = flag;
        }

        /// <summary>
        /// Returns 1 for null and otherwise 0. Empty strings are stripped from the caller's list in
        /// place, an empty result removes the project's entry, and user_directory_modified is
        /// raised for ParseTimer.
        /// </summary>
        public static int SetUserPath(string projectpath, List<string> value) {
            //移除空串
            if (null == value)
                return 1;

            while (value.Contains(""))
                value.Remove("");

            lock (user_path) {
                if (value.Count != 0) {
                    if (user_path.ContainsKey(projectpath))
                        user_path[projectpath] = new string[value.Count];
                    else
                        user_path.Add(projectpath, new string[value.Count]);

                    user_path[projectpath] = value.ToArray();
                } else
                    user_path.Remove(projectpath);
            }

            //标记项目用户目录修改
            user_directory_modified = true;
            return 0;
        }

        /// <summary>
        /// Same store-or-remove rule as SetUserPath, applied to preprocessor macros;
        /// macros_modified makes ParseTimer send the new set on its next cycle.
        /// </summary>
        public static int SetMacros(string projectpath, List<string> value) {
            //移除空串
            if (null == value)
                return 1;

            while (value.Contains(""))
                value.Remove("");

            lock (macros) {
                if (value.Count != 0) {
                    if (macros.ContainsKey(projectpath))
                        macros[projectpath] = new string[value.Count];
                    else
                        macros.Add(projectpath, new string[value.Count]);

                    macros[projectpath] = value.ToArray();
                } else
                    macros.Remove(projectpath);
            }

            //标记预处理器宏定义修改
            macros_modified = true;
            return 0;
        }

        /// <summary>
        /// Rebuilds the keyword set from the built-in defaults each time, so user keywords left out
        /// of this call are dropped. Each entry is trimmed and added once: with defaults {"int"}
        /// and value {" foo ","int","foo"}, the result is {"int","foo"}. Returns 1 only for a null
        /// list.
        /// </summary>
        public static int SetUserKeywords(List<string> value) {
            if (null == value)
                return 1;


            
            Configuration.Configuration.InitialKeywords();
            List<string> copyKeywords = new List<string>(Configuration.Configuration.Keywords);
            

            foreach (string keyword in value) {
                string keystr = keyword.Trim();
                if (!copyKeywords.Contains(keystr))
                    copyKeywords.Add(keystr);
            }

            Configuration.Configuration.SetKeywords(copyKeywords);
            return 0;
        }

        /// <summary>
        /// Writes the static mode, so the change affects every instance; the next Goto request
        /// reads it, and SEARCHSYMBOL resets itself after one use.
        /// </summary>
        public int UpdateGotoSpan(GOTOSPAN type) {
            goto_span = type;
            return 0;
        }

        /// <summary>
        /// These accessors return the shared static dictionaries themselves, not copies; the Set*
        /// methods change them under a lock.
        /// </summary>
        public Dictionary<string, string[]> ProjectFiles() {
            return project_files;
        }

        public Dictionary<string, string[]> HeadFiles() {
            return head_files;
        }

        public Dictionary<string, string[]> SearchDirectories() {
            return search_directories;
        }

        public Dictionary<string, string[]> UserPath() {
            return user_path;
        }

        public Dictionary<string, string[]> Macros() {
            return macros;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Each service instance owns its own EVMERIAParser, whose caches ParseTimer fills and
        /// ParseSource reads.
        /// </summary>
        public EVMERIALanguageService() {
            this.m_parser = new EVMERIAParser();
        }

        public EVMERIAParser Parser() {
            return m_parser;
        }

        /// <summary>
        /// Description and pattern are separated by a newline; only the .c pattern is offered.
        /// </summary>
        public override string GetFormatFilterList() {
            return "EVMERIA File (*.c)\n*.c";
        }

        /// <summary>
        /// Built once on first request with outlining, parameter info and auto member lists turned
        /// on before Init, then cached.
        /// </summary>
        public override LanguagePreferences GetLanguagePreferences() {
            if (m_preferences == null) {
                m_preferences = new LanguagePreferences(this.Site, typeof(EVMERIALanguageService).GUID, this.Name);
                m_preferences.AutoOutlining = true;
                m_preferences.ParameterInformation = true;
                m_preferences.AutoListMembers = true;
                m_preferences.Init();
            }
            return m_preferences;
        }

        /// <summary>
        /// The scanner is bound to the first buffer seen; later buffers receive the same instance.
        /// </summary>
        public override IScanner GetScanner(IVsTextLines buffer) {
            if (m_scanner == null) {
                m_scanner = new EVMERIAScanner(buffer);
            }
            return m_scanner;
        }

        /// <summary>
        /// Also passed to LanguagePreferences as the language name.
        /// </summary>
        public override string Name {
            get { return "C Language"; }
        }

        #endregion

        #region Other
        /// <summary>
        /// Does nothing when the type is unchanged. Otherwise it clears ParserBase, records the new
        /// type, and raises switched so the parse thread also clears EVMERIAParser's caches.
        /// </summary>
        public static void InitializeParser(ParserBase.ParserType type) {
            if (type != ParserBase.Type) {
                ParserBase.Clear();
                ParserBase.Type = type;
                switched = true;
            }
        }

        /// <summary>
        /// Clears ParserBase when this process's working set exceeds a quarter of physical memory.
        /// For example, 16 GiB of RAM and a 5 GiB working set give 0.3125 &gt; 0.25, which triggers
        /// the clear. Physical memory comes from WMI's Win32_ComputerSystem; if no instance is
        /// returned, the string stays empty, Int64.Parse throws, and ParseTimer's catch ends the
        /// loop.
        /// </summary>
        private void LoseMemory() {
            string str_TotalPhysicalMemory = "";
            ManagementClass managementClass = new ManagementClass("Win32_ComputerSystem");
            ManagementObjectCollection instances = managementClass.GetInstances();
            foreach (ManagementObject obj in instances) {
                //将物理内存数值赋给strTotalPhysicalMemory
                str_TotalPhysicalMemory = obj["TotalPhysicalMemory"].ToString();
            }
            double dbl_TotalPhysicalMemory = Int64.Parse(str_TotalPhysicalMemory); //系统物理内存

            // Working set is in bytes, the same unit as TotalPhysicalMemory, so the ratio is
            // unitless.
            double process_memory = (Process.GetCurrentProcess().WorkingSet64) / (1.0 * 1);
            double memoryRate = process_memory / dbl_TotalPhysicalMemory;

            if (memoryRate > 0.25) {
                ParserBase.Clear();
            }
        }

        /// <summary>
        /// Body of the parse thread. It loops forever, sleeping ParseFrequence between cycles, and
        /// leaves only through an exception. Each cycle checks memory, applies a pending parser
        /// switch, then parses the focused .c/.cpp file. It pushes changed settings first, then
        /// parses the text, then methods, global and local declarations, pre-parses the rest of the
        /// project, and finally handles queued flex files.
        /// </summary>
        private void ParseTimer() {
            //每隔一段时间分析一下当前view中的源文件
            //启动线程调用此函数，在其他地方将其终止。以终止线程
            try {
                while (true) {
                    //监控系统可用内存
                    LoseMemory();

                    IVsTextManager textManager;
                    IVsTextView textView;

                    // Handled before any parsing so the new parser type never sees stale
                    // EVMERIAParser caches.
                    if (switched) {
                        Parser().ClearAll();
                        switched = false;
                    }


                    // Outside debugging, a parse runs every cycle. During a debug session it runs
                    // only when currentProject has a ParsedProject entry that is still false.
                    if (Utils.Instance.DebugState == VsDebugState.none || ((currentProject != null && ParsedProject.ContainsKey(currentProject)) && !ParsedProject[currentProject])) {

                        if (Configuration.Configuration.OutputRuntime)
                            Console.WriteLine("[ParseTimer]Begin parse : " + DateTime.Now);

                        //获得活动滚动框
                        textManager = GetService(typeof(SVsTextManager)) as IVsTextManager;
                        // A missing service is reported, then the thread waits one second and
                        // retries instead of stopping.
                        if (null == textManager) {
                            Configuration.Configuration.ExceptionShoot(new Exception("GetService(typeof(SVsTextManager))失败，textManager对象为空"));
                            Thread.Sleep(1000);
                            continue;
                        }

                        // The first argument of 1 asks for a view that has focus; ParseSource
                        // passes 0 instead.
                        textManager.GetActiveView(1, null, out textView);
                        if (null == textView) {
                            Thread.Sleep(1000);
                            continue;
                        }
                        // Kept in a field so the later steps of this cycle all work on the same
                        // Source.
                        m_source = GetSource(textView);
                        if (null == m_source) {
                            Thread.Sleep(1000);
                            continue;
                        }

                        if (Configuration.Configuration.OutputRuntime)
                            Console.WriteLine("[ParseTimer]Parse braces begin : " + DateTime.Now);


                        if (Configuration.Configuration.OutputRuntime)
                            Console.WriteLine("[ParseTimer]Parse braces end   : " + DateTime.Now);

                        //分析类型
                        if (Path.GetExtension(m_source.GetFilePath()).ToLower() == ".c" || Path.GetExtension(m_source.GetFilePath()).ToLower() == ".cpp") {
                            //获得当前项目管理名
                            string projName = "";
                            // Lines are normalised to LF before being given to ParserBase.
                            string file = m_source.GetFilePath();
                            string text = m_source.GetText().Replace("\r\n", "\n");
                            // The last project whose source list holds the file wins. If none
                            // holds it, projName stays "" and the settings below send empty
                            // buffers.
                            foreach (string key in this.ProjectFiles().Keys) {
                                if (ProjectFiles()[key].Contains(file)) {
                                    projName = key;
                                }
                            }
                            //具体分析

                            //设置parser
                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse parameters set begin : " + DateTime.Now);

                            //加入系统查找文件路径
                            if (sys_directory_modified) {
                                // A changed setting marks the file's project unparsed, which
                                // re-enables parsing during a debug session.
                                ParsedProject[Parser().GetCurrentProject(this, file)] = false;
                                if (SearchDirectories().ContainsKey(projName)) {
                                    // The project's paths are packed into one byte buffer and
                                    // passed with its length.
                                    byte[] buf = ParserBase.ConvertStringArrayToByteArray(SearchDirectories()[projName]);
                                    ParserBase.SetSysPathFromBuf(buf, buf.Length);
                                } else {
                                    // When the project has no entry, a two-byte zero buffer is
                                    // sent so ParserBase drops the previous project's values.
                                    byte[] buf = new byte[] { 0 , 0 };
                                    ParserBase.SetSysPathFromBuf(buf, buf.Length);
                                }
                                // Cleared after one push, so the values sent are those of the
                                // project owning whichever file is active when the flag is first
                                // seen.
                                sys_directory_modified = false;
                            }

                            //加入用户查找路径
                            if (user_directory_modified) {
                                ParsedProject[Parser().GetCurrentProject(this, file)] = false;
                                if (UserPath().ContainsKey(projName)) {
                                    byte[] buf = ParserBase.ConvertStringArrayToByteArray(UserPath()[projName]);
                                    ParserBase.SetUserPathFromBuf(buf, buf.Length);
                                } else {
                                    byte[] buf = new byte[] { 0 , 0 };
                                    ParserBase.SetUserPathFromBuf(buf, buf.Length);
                                }
                                user_directory_modified = false;
                            }

                            //加入project_files,用于宏定义解析
                            if (project_files_modified) {
                                // Source files are pushed so ParserBase can resolve macros across
                                // the project.
                                ParsedProject[Parser().GetCurrentProject(this, file)] = false;
                                if (ProjectFiles().ContainsKey(projName)) {
                                    byte[] buf = ParserBase.ConvertStringArrayToByteArray(ProjectFiles()[projName]);
                                    ParserBase.SetProjectFilesFromBuf(buf, buf.Length);
                                } else {
                                    byte[] buf = new byte[] { 0 , 0 };
                                    ParserBase.SetProjectFilesFromBuf(buf, buf.Length);
                                }
                                project_files_modified = false;
                            }

                            //加入预处理器宏定义
                            if (macros_modified) {
                                // Unlike the three blocks above, this one leaves ParsedProject
                                // unchanged.
                                if (Macros().ContainsKey(projName)) {
                                    byte[] buf = ParserBase.ConvertStringArrayToByteArray(Macros()[projName]);
                                    ParserBase.SetPreMarcoFromBuf(buf, buf.Length);
                                } else {
                                    byte[] buf = new byte[] { 0 , 0 };
                                    ParserBase.SetPreMarcoFromBuf(buf, buf.Length);
                                }
                                macros_modified = false;
                            }

                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse parameters set end   : " + DateTime.Now);
                            int err = 0;
                            // Blocks while a compile runs so ParserBase is not used at the same
                            // time.
                            WaitForCompile();
                            //解析该源码
                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse source begin : " + DateTime.Now);
                            // Filename and text must both be set before ParseAll, which parses the
                            // pair just set.
                            ParserBase.SetFilename(file);
                            ParserBase.SetText(text);
                            ParserBase.ParseAll();
                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse source end   : " + DateTime.Now);

                            // The file was just parsed, so it is dropped from the flex queue to
                            // avoid parsing it twice.
                            if (flexFiles.Contains(file))
                                flexFiles.Remove(file);

                            //分析Methods
                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse method begin : " + DateTime.Now);
                            // Methods are parsed first, then global and then local declarations,
                            // and these caches feed later MethodTip and DisplayMemberList
                            // requests.
                            m_parser.ParseMethod(file);

                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse method end   : " + DateTime.Now);

                            //分析<<全局>>声明
                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse global declarations begin : " + DateTime.Now);
                            m_parser.ParseGlobalDeclarations(textView, m_source);
                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse global declarations end   : " + DateTime.Now);


                            //分析<<局部>>声明
                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse local declarations begin : " + DateTime.Now);
                            m_parser.ParseLocalDeclarations(textView, m_source);
                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse local declarations end   : " + DateTime.Now);

                            //预分析所有其它文件
                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse preparseall begin : " + DateTime.Now);
                            // The remaining project files are pre-parsed after the active file.
                            Parser().PreParseAll(this, file);
                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]Parse preparseall end   : " + DateTime.Now);


                            //解析flex文件
                            if (flexFiles.Count > 0) {
                                // Each queued file waits for compilation to finish. Its text comes
                                // from the open editor buffer when there is one, otherwise from
                                // disk decoded with code page 936, normalised to LF either way.
                                foreach (string flex in flexFiles) {
                                    WaitForCompile();
                                    Source fsrc = GetSource(flex);
                                    string ftext = "";


                                    ParserBase.SetFilename(flex);

                                    if (null != fsrc)
                                        ftext = fsrc.GetText().Replace("\r\n", "\n");
                                    else
                                        ftext = File.ReadAllText(flex, Encoding.GetEncoding(936)).Replace("\r\n", "\n");

                                    ParserBase.SetText(ftext);
                                    ParserBase.ParseAll();
                                }
                                // Emptied only after all queued files are parsed.
                                flexFiles.Clear();
                            }
                            //更新线程
                            Configuration.Configuration.ParseAlive = true;

                            // ParseAlive is set true after each completed cycle.
                            if (Configuration.Configuration.OutputRuntime)
                                Console.WriteLine("[ParseTimer]End parse   : " + DateTime.Now);
                        }

                    }
                    // Also reached when nothing was parsed this cycle, so the loop never spins
                    // without sleeping.
                    Thread.Sleep(Configuration.Configuration.ParseFrequence);
                }
            } catch (Exception e) {
                // Lowering ParseAlive lets the next OnIdle start a fresh parse thread.
                Configuration.Configuration.ParseAlive = false;
                try {
                    parse_source.Abort();
                } catch { }
                Console.WriteLine();
                Configuration.Configuration.ExceptionShoot(e);
            }
        }

        #endregion

        #region Overrides

        //打开VS编辑代码时,VS调用此函数获取指示器列表
        public override AuthoringScope ParseSource(ParseRequest req) {
            if (Configuration.Configuration.OutputRuntime)
                Console.WriteLine("[ParseSource]Begin " + req.Reason.ToString() + " : " + DateTime.Now);

            // A fresh scope per request, filled according to req.Reason. Every branch returns this
            // scope, empty when data is missing, and any exception is reported and the partly
            // filled scope returned.
            HAuthoringScope scope = new HAuthoringScope();
            try {

                IVsTextView view;
                IVsTextManager textManager;
                // Check turns cached brace pairs into collapsible hidden regions.
                if (req.Reason == ParseReason.Check) {


                    //得到当前活动语文本
                    textManager = GetService(typeof(SVsTextManager)) as IVsTextManager;
                    // 0 accepts the active view even without focus.
                    textManager.GetActiveView(0, null, out view);
                    Source src = GetSource(view);
                    if (null == src)
                        return scope;

                    //比较相应的是否在检测枚单中存在重入口
                    string text = src.GetText();
                    string file = src.GetFilePath();
                    // Pairs are recomputed only for a file without cached pairs, or when
                    // enter_check forces it.
                    if (!m_parser.HiddenScope.ContainsKey(file) || enter_check) {
                        if (Configuration.Configuration.OutputRuntime)
                            Console.WriteLine("[ParseSource] Parse braces in ParseReson.Check begin : " + DateTime.Now);
                        m_parser.ParseHiddenScope(view, src);
                        if (Configuration.Configuration.OutputRuntime)
                            Console.WriteLine("[ParseSource] Parse braces in ParseReson.Check end   : " + DateTime.Now);
                        enter_check = false;
                    }

                    //显示隐藏框
                    if (null != req.Sink) {
                        if (m_parser.HiddenScope[file].Count != 0) {
                            for (int i = 0; i < m_parser.HiddenScope[file].Count; i++) {
                                TextSpan span = new TextSpan();
                                span.iStartLine = m_parser.HiddenScope[file][i][0].iEndLine;
                                span.iStartIndex = m_parser.HiddenScope[file][i][0].iEndIndex;
                                span.iEndLine = m_parser.HiddenScope[file][i][1].iStartLine;
                                span.iEndIndex = m_parser.HiddenScope[file][i][1].iStartIndex;
                                req.Sink.ProcessHiddenRegions = true;
                                req.Sink.AddHiddenRegion(span);
                            }
                        }
                    }

                }
                else if (req.Reason == ParseReason.HighlightBraces) {
                    //查找花括号,圆括号和方括号
                    Source source = GetSource(req.View);
                    if (null == source)
                        return scope;

                    // With no pairs cached for the file, nothing is highlighted.
                    if (!m_parser.HighlightBraces.ContainsKey(source.GetFilePath()))
                        return scope;
                    //深度拷贝一份记录
                    TextSpan[][] curHighlightType = new TextSpan[m_parser.HighlightBraces[source.GetFilePath()].Count][];
                    m_parser.HighlightBraces[source.GetFilePath()].CopyTo(curHighlightType);

                    List<TextSpan[]> list = curHighlightType.ToList();

                    foreach (TextSpan[] span in list) {
                        string currentStr = "";
                        // currentStr is the character at the caret and backStr the one before it;
                        // each stays "" at line end or column 0.
                        if (req.Col < source.GetLineLength(req.Line))
                            currentStr = source.GetText(req.Line, req.Col, req.Line, req.Col + 1);

                        string backStr = "";
                        if (req.Col > 0)
                            backStr = source.GetText(req.Line, req.Col - 1, req.Line, req.Col);

                        //VS的坐标系是0开始，花括号必须在字母后,对应 "{([".Contains(backStr)
                        //VS的坐标系却是1开始，对应"{([".Contains(currentStr)
                        if (("{([".Contains(backStr) && span[0].iStartLine == req.Line && span[0].iStartIndex + 1 == req.Col)
                            || ("{([".Contains(currentStr) && span[0].iStartLine == req.Line && span[0].iStartIndex == req.Col)
                            || ("})]".Contains(backStr) && span[1].iStartLine == req.Line && span[1].iStartIndex + 1 == req.Col)
                            || ("})]".Contains(currentStr) && span[1].iStartLine == req.Line && span[1].iStartIndex == req.Col)) {
                            // Passes both spans of the matched pair (count 2) so each bracket is
                            // highlighted.
                            req.View.HighlightMatchingBrace(0, 2, span);
                        }
                    }
                }

                // Member lists are built only outside debugging and never inside comments or
                // strings.
                if (Utils.Instance.DebugState == VsDebugState.none
                    && req.Reason == ParseReason.DisplayMemberList && req.TokenInfo.Type != TokenType.Comment
                    && req.TokenInfo.Type != TokenType.String) {
                    List<HDeclaration> gldecs = m_parser.GlobalDeclarations(req.FileName);
                    List<HDeclaration> lodecs = m_parser.LocalDeclarations(req.FileName);
                    // Either cache missing means the file has not been parsed yet, so the list
                    // stays empty.
                    if (gldecs == null || lodecs == null)
                        return scope;
                    // Global then local declarations are merged and sorted before being stored in
                    // the scope.
                    List<HDeclaration> decsInfo = Enumerable.Concat(gldecs, lodecs).ToList();

                    decsInfo.Sort();

                    scope.SetDeclarations(decsInfo);
                }
                else if (req.Reason == ParseReason.MemberSelect && req.TokenInfo.Type != TokenType.Comment && req.TokenInfo.Type != TokenType.String
                    && Utils.Instance.DebugState == VsDebugState.none) {


                    //源文件左侧成员列表
                    textManager = GetService(typeof(SVsTextManager)) as IVsTextManager;
                    textManager.GetActiveView(0, null, out view);
                    Source src = GetSource(view);
                    if (null != src) {
                        List<HDeclaration> members;

                        // Parser32 gets the whole file text and a 1-based caret position; the
                        // other parser gets only the current line up to the caret plus the 1-based
                        // start of the enclosing block.
                        if (ParserBase.Type == ParserBase.ParserType.Parser32) {
                            string text = src.GetText();
                            m_parser.ParseMembers(text, src.GetFilePath(), req.Line + 1, req.Col + 1, out members);
                        } else {
                            // Without cached braces for this file the enclosing block cannot be
                            // found.
                            if (!m_parser.Braces.ContainsKey(src.GetFilePath()))
                                return scope;

                            List<TextSpan[]> braceList = m_parser.Braces[src.GetFilePath()];
                            int startLine = 0;
                            int startIndex = 0;
                            foreach (TextSpan[] span in braceList) {
                                TextSpan curSpan = new TextSpan();
                                curSpan.iStartLine = span[0].iStartLine;
                                curSpan.iStartIndex = span[0].iStartIndex;
                                curSpan.iEndLine = span[1].iEndLine;
                                curSpan.iEndIndex = span[1].iEndIndex;

                                // The first pair in list order whose outer span strictly contains
                                // the caret is used. If none does, the start stays 0,0 and is sent
                                // as 1,1.
                                if (TextSpanHelper.ContainsExclusive(curSpan, req.Line, req.Col)) {
                                    startLine = curSpan.iStartLine;
                                    startIndex = curSpan.iStartIndex;
                                    break;
                                }
                            }

                            // Text from the start of the caret's line up to the caret.
                            string text = src.GetText(req.Line, 0, req.Line, req.Col);
                            m_parser.ParseMembers(text, src.GetFilePath(), startLine + 1, startIndex + 1, out members);
                        }
                        //将解析结果导入scope
                        scope.SetDeclarations(members);

                    }
                } else if (req.Reason == ParseReason.CodeSpan) {

                    // CodeSpan looks up the definition of the token at the caret and shows it in
                    // the code definition window.
                    if (null != req.View) {

                        //获得方法名
                        ParserBase.SymInfo[] sym = new ParserBase.SymInfo[1];
                        IVsTextLines fileText;
                        string lineText = "";
                        string data = "";
                        int ret = 0;
                        req.View.GetBuffer(out fileText);
                        // Token text; the end index is inclusive in TokenInfo, hence the +1.
                        req.View.GetTextStream(req.Line, req.TokenInfo.StartIndex, req.Line, req.TokenInfo.EndIndex + 1, out data);
                        // The whole line is read so the #undef test can see it. On such a line the
                        // lookup passes column 1 instead of the token's 1-based column.
                        if (null != fileText) {
                            int length;
                            fileText.GetLengthOfLine(req.Line, out length);
                            fileText.GetLineText(req.Line, 0, req.Line, length, out lineText);
                        }
                        //特殊处理#undef替换
                        if (!lineText.Contains("#undef"))
                            ParserBase.GetSymDef(req.FileName, data, req.Line + 1, req.TokenInfo.StartIndex + 1, ref ret, ref sym[0]);
                        else
                            ParserBase.GetSymDef(req.FileName, data, req.Line + 1, 1, ref ret, ref sym[0]);

                        // A non-zero ret means a definition was found. Its position is 1-based and
                        // converted back to 0-based below, and its file id becomes a path through
                        // GetStr.
                        if (ret != 0) {
                            EVMERIACodeDefViewContext context
                                = new EVMERIACodeDefViewContext(sym[0].Pos.Col - 1, sym[0].Pos.Row - 1, EVMERIAParser.GetStr(sym[0].Pos.FileSID), data);
                            IVsCodeDefView codeDefView = GetService(typeof(SVsCodeDefView)) as IVsCodeDefView;
                            codeDefView.SetContext(null);
                            if (null != codeDefView)
                                codeDefView.SetContext(context);

                        } else {
                            // When nothing is found, the definition window context is cleared.
                            IVsCodeDefView codeDefView = GetService(typeof(SVsCodeDefView)) as IVsCodeDefView;
                            if (null != codeDefView)
                                codeDefView.SetContext(null);
                        }
                    }
                } else if (req.Reason == ParseReason.MethodTip) {
                    //有参数弹框信息

                    Source source = GetSource(req.View);
                    // MethodTip needs the source to read the current line.
                    if (null == source)
                        return scope;

                    //获(逆序)得分析行
                    string ParseLine = source.GetLine(req.Line);

                    //获得匹配的左括号的下标
                    Stack<int> leftParentheses = new Stack<int>();

                    // The scan below stops at the caret's offset within the line and keeps the
                    // indexes of '(' not yet closed. For "foo(a, bar(b), " with the caret at the
                    // end, it pushes 3, pushes 10, pops at 12, leaving {3}. result_char takes the
                    // caret offset, or stays 0 if the line ends first.
                    int result_char = 0;
                    int parseLen = 0;
                    int left = 0;
                    int textpos = 0;
                    // textpos is the character position of the line start, and parseLen the
                    // caret's character offset within the line.
                    textpos = source.GetPositionOfLineIndex(req.Line, 0);

                    parseLen = source.GetPositionOfLineIndex(req.Line, req.Col) - textpos;

                    for (int i = 0; i < ParseLine.Length; i++) {
                        if (i >= parseLen) {
                            result_char = i;
                            break;
                        }

                        if (ParseLine[i].Equals('(')) {
                            leftParentheses.Push(i);
                            continue;
                        }

                        if (ParseLine[i].Equals(')')) {
                            if (leftParentheses.Count > 0)
                                leftParentheses.Pop();
                            continue;
                        }

                        if (ParseLine[i].Equals('/') && i + 1 < ParseLine.Length && ParseLine[i + 1].Equals('*')) {
                            i = ParseLine.Substring(i + 2).IndexOf("*/") + i + 1;
                        }
                    }

                    //存储方法的起始位置
                    TextSpan span;
                    // The span covers the method name on the caret's line.
                    span.iStartLine = span.iEndLine = req.Line;
                    TokenInfo refsymbol = null;

                    //获得方法的名称,sourcetoken可能是括号，用while解决，如果回到行头还没有获得名字则参数提示框无效
                    //parsePos为左括号的位置
                    {
                        int parsePos = 0;
                        int name_col = 0;

                        // The innermost unclosed '(' is used; with none, position 0 of the line is
                        // used.
                        if (leftParentheses.Count > 0)
                            parsePos = leftParentheses.Pop();
                        source.GetLineIndexOfPosition(parsePos + textpos, out left, out name_col);

                        //对表达式(a+b)(c+d)处理,左括号前没有函数名处理
                        while (name_col > 0 || null == refsymbol) {
                            //方法名前有空格，sourcetoken=null
                            //方法名前有左规范计数,比如:
                            /* 
                             * ((void (*)(unsigned long))pgd_val(*pgd))((unsigned long)pgd);
                             */
                            refsymbol = GetSource(req.FileName).GetTokenInfo(req.Line, name_col);
                            // Walks left from the parenthesis column until an identifier token is
                            // found. For "foo (x" the '(' at column 4 and the space at column 3
                            // are skipped and "foo" at column 2 is taken. If column 0 is passed
                            // without finding one, the last non-identifier token is kept.
                            if (refsymbol.Type == TokenType.Identifier)
                                break;
                            name_col--;
                        }


                        string curToken = "";
                        // curToken is the method name text that is matched against parsed methods
                        // below.
                        req.View.GetTextStream(req.Line, refsymbol.StartIndex, req.Line, refsymbol.EndIndex + 1, out curToken);
                        //存储方法名位置
                        span.iEndIndex = refsymbol.EndIndex;
                        span.iStartIndex = refsymbol.StartIndex;

                        //方法前是左规范计数字符
                        int next_param = 0;
                        // Counts commas between the '(' and the caret to get the argument index.
                        // It skips a nested '(' up to the next ')', skips block comments, and
                        // stops at "//". For "f(a, g(b, c), d" with the caret at the end,
                        // next_param is 2, so the third parameter is marked.
                        int tempPos = parsePos + 1;

                        for (int start_n = tempPos; start_n < ParseLine.Length; start_n++) {
                            //实参定位
                            int p2l, p2c;
                            source.GetLineIndexOfPosition(start_n + textpos, out p2l, out p2c);

                            // Characters at or after the caret column do not count.
                            if (p2c >= req.Col)
                                break;

                            if (ParseLine[start_n] == ',')
                                next_param++;
                            else if (ParseLine[start_n] == '(') {
                                int close_n = ParseLine.Substring(start_n).IndexOf(')');
                                if (close_n < 0)
                                    break;
                                start_n += close_n;
                            }
                            else if (ParseLine[start_n] == '/' && ParseLine[start_n + 1] == '*') {
                                int close_n = ParseLine.Substring(start_n).IndexOf("*/");
                                if (close_n < 0)
                                    break;
                                start_n += close_n;
                            }
                            else if (ParseLine[start_n] == '/' && ParseLine[start_n + 1] == '/')
                                break;
                        }

                        // A ')' at the caret offset closes the parameter tip.
                        if (ParseLine[result_char] == ')') {
                            req.Sink.EndParameters(span);
                        }


                        // No method cache for this file means it has not been parsed yet.
                        if (m_parser.Methods(req.FileName) == null)
                            return scope;

                        //返回参数提示框
                        //curToken方法名
                        string curProject = m_parser.GetCurrentProject(this, req.FileName);
                        // A file outside every project gets no tip.
                        if (curProject == "")
                            return scope;

                        // Every source file of the project is searched, and each method whose name
                        // equals curToken is added, so same-named methods from several files all
                        // appear.
                        foreach (string fileName in ProjectFiles()[curProject]) {
                            if (null == m_parser.Methods(fileName))
                                continue;
                            foreach (List<Method> methods in m_parser.Methods(fileName).Values) {
                                foreach (Method method in methods) {
                                    if (method.Name == curToken) {
                                        Method med = new Method();

                                        if (ParserBase.Type == ParserBase.ParserType.Parser32) {
                                            // Parser32 needs a space between type and name; the
                                            // other parser's type text is joined directly.
                                            med.Name = method.Type + " " + method.Name;
                                        } else {
                                            med.Name = method.Type + method.Name;
                                        }

                                        med.Type = "";
                                        med.Parameters = method.Parameters;
                                        med.Description = "";
                                        med.DropDownDisplay = "";
                                        med.span = method.span;
                                        scope.SetMethod(med);

                                        // Both branches start the name and parameters;
                                        // NextParameter is then called once per counted comma to
                                        // move the highlight.
                                        if (next_param == 0) {
                                            req.Sink.StartName(span, curToken);
                                            req.Sink.StartParameters(span);
                                        }else {
                                            req.Sink.StartName(span, curToken);
                                            req.Sink.StartParameters(span);

                                            for (int i = 0; i < next_param; i++) {
                                                req.Sink.NextParameter(span);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                } else if (req.Reason == ParseReason.QuickInfo) {
                    //快速信息提示

                    TokenInfo refSymbol = GetSource(req.View).GetTokenInfo(req.Line, req.Col);
                    // QuickInfo shows a tip only for identifiers.
                    string curToken = "";


                    if (refSymbol.Type == TokenType.Identifier) {
                        req.View.GetTextStream(req.Line, refSymbol.StartIndex, req.Line, refSymbol.EndIndex + 1, out curToken);
                        TextSpan pos = new TextSpan();
                        pos.iStartIndex = refSymbol.StartIndex;
                        pos.iEndIndex = refSymbol.EndIndex;
                        pos.iStartLine = pos.iEndLine = req.Line;
                        // A zero-width span is widened to one character.
                        if (pos.iEndIndex == pos.iStartIndex)
                            pos.iEndIndex = pos.iEndIndex + 1;
                        string curProject = m_parser.GetCurrentProject(this, req.FileName);
                        if (curProject == "")
                            return scope;
                        // The tip text comes from ParseVariable, which is given the token, its
                        // position, the file and the project's source list.
                        scope.SetTipInfo(m_parser.ParseVariable(this, curToken, req.Line, refSymbol.StartIndex, req.FileName, ProjectFiles()[curProject]), pos);

                    }
                } else if (req.Reason == ParseReason.Goto) {

                    // DTE is needed to open the target file.
                    EnvDTE.DTE dte = GetService(typeof(SDTE)) as EnvDTE.DTE;

                    if (null == dte)
                        return scope;

                    if (goto_span == GOTOSPAN.CODECONTEXT) {

                        int row;
                        int col;
                        // The caret position is read again, because the token is taken from where
                        // the caret actually is.
                        req.View.GetCaretPos(out row, out col);

                        //再次获得当前token信息
                        int token_col = col;
                        // If the caret is not on an identifier, the next column is tried, covering
                        // a caret placed just before the name.
                        TokenInfo refsource = GetSource(req.FileName).GetTokenInfo(row, col);
                        if (refsource.Type != TokenType.Identifier)
                            refsource = GetSource(req.FileName).GetTokenInfo(row, col + 1);

                        //获得非注释有效token
                        string curToken = "";
                        req.View.GetTextStream(req.Line, refsource.StartIndex, req.Line, refsource.EndIndex + 1, out curToken);


                        //尝试找出Location
                        m_parser.ParseGoTo(req.FileName, curToken, req.Line, refsource.StartIndex, row, token_col, this);
                        // The target file is opened before GetSource reads its lines below.
                        dte.ItemOperations.OpenFile(m_parser.GetGotoFile(), "");


                        //特殊处理#undef替换后的查找
                        string str_line = GetSource(m_parser.GetGotoFile()).GetLine(m_parser.GetGotoSpan().iStartLine);

                        TextSpan pos = new TextSpan();
                        // When the target line contains #undef and the parser reports a hit, the
                        // span is shifted by the token's position in that line. For "#undef FOO"
                        // with a parser span of 0..3, IndexOf gives 7, so 7..10 is used.
                        if (str_line.Contains("#undef") && m_parser.GotoFind()) {
                            pos.iStartIndex = str_line.IndexOf(curToken) + m_parser.GetGotoSpan().iStartIndex;
                            pos.iEndIndex = str_line.IndexOf(curToken) + m_parser.GetGotoSpan().iEndIndex;
                            pos.iEndLine = pos.iStartLine = m_parser.GetGotoSpan().iStartLine;
                            scope.SetGoTo(m_parser.GetGotoFile(), pos);
                        } else {
                            scope.SetGoTo(m_parser.GetGotoFile(), m_parser.GetGotoSpan());
                        }
                    } else if (goto_span == GOTOSPAN.SEARCHSYMBOL) {
                        // SEARCHSYMBOL only selects the token in this view, centres and focuses
                        // it, sets no goto target, and then switches the mode back to CODECONTEXT.
                        if (null == req.FileName)
                            return scope;

                        IVsTextLines pBuffer;
                        req.View.GetBuffer(out pBuffer);
                        textManager = GetService(typeof(SVsTextManager)) as IVsTextManager;
                        Guid pViewGUID = VSConstants.LOGVIEWID_Code;
                        req.View.SetCaretPos(req.Line, req.Col);
                        req.View.CenterLines(req.Line, 1);
                        req.View.SetSelection(req.Line, req.TokenInfo.StartIndex, req.Line, req.TokenInfo.EndIndex);
                        req.View.SendExplicitFocus();
                        goto_span = GOTOSPAN.CODECONTEXT;

                    }
                }
            } catch (Exception e) {
                // Any failure in the branches above is reported, and the scope built so far is
                // still returned.
                Configuration.Configuration.ExceptionShoot(e);
            }

            if (Configuration.Configuration.OutputRuntime)
                Console.WriteLine("[ParseSource]End   " + req.Reason.ToString() + " : " + DateTime.Now);
            return scope;
        }

        /// <summary>
        /// Each buffer gets its own EVMERIASource, using the colorizer the service provides for
        /// that buffer.
        /// </summary>
        public override Source CreateSource(IVsTextLines buffer) {
            int size;
            buffer.GetSize(out size);
            return new EVMERIASource(this, buffer, this.GetColorizer(buffer));
        }

        public override void OnIdle(bool periodic) {
            Source source = GetSource(LastActiveTextView);

            // LastParseTime is reset to 0 once it reaches 524287.
            if (null != source)
                if (source.LastParseTime >= 524287)
                    source.LastParseTime = 0;

            //启动编辑文件变化的解析线程
            if (!Configuration.Configuration.ParseAlive) {

                //解析线程
                ThreadStart start = new ThreadStart(ParseTimer);
                // A new parse thread starts whenever ParseAlive is false, which happens at startup
                // and after ParseTimer has failed.
                parse_source = new Thread(start);
                parse_source.Start();
                Configuration.Configuration.ParseAlive = true;
            }

            // Suspends the parse thread while compiling and resumes it afterwards; ParseTimer also
            // waits on the same flag before using ParserBase.
            if (parse_source.IsAlive) {
                //如果编译正在进行，则线程挂起
                if (CompileOption.Compiling) {
                    if (parse_source.ThreadState != System.Threading.ThreadState.Suspended &&
                        parse_source.ThreadState != System.Threading.ThreadState.SuspendRequested) {
                        parse_source.Suspend();
                    }
                } else {
                    if (parse_source.ThreadState == System.Threading.ThreadState.Suspended)
                        parse_source.Resume();
                }
            }

            //为了让ParseReason.MatchBraces和ParseReason.QuickInfo执行
            //必须调用基类的OnIdle()
            //ParseReason.QuickInfo产生于鼠标悬浮视图,ParseReason.MatchBraces产生于使用键盘光标移动
            //两个消息由Ocm.cs中的OnIdle函数,GetIdleTasks发布,基类的OnIdle()函数起的就是这个作用
            base.OnIdle(periodic);
        }

        /// <summary>
        /// Polls every 10 ms and returns at once when no compile is running.
        /// </summary>
        public static void WaitForCompile() {
            while (CompileOption.Compiling) {
                Thread.Sleep(10);
            }
        }

        //初始化
        public override void Initialize() {
            // Built-in keywords load only when none are present, so keywords already set by
            // SetUserKeywords survive.
            base.Initialize();
            if (Configuration.Configuration.Keywords.Count == 0)
                Configuration.Configuration.InitialKeywords();
        }

        /// <summary>
        /// Holds only the most recently created filter, which is what GetViewFilter returns.
        /// </summary>
        EVMERIAViewFilter filter;

        //滚动框控制
        public override ViewFilter CreateViewFilter(CodeWindowManager mgr, IVsTextView newView) {
            // Each new view gets its own filter, and it is given the service site.
            filter = new EVMERIAViewFilter(mgr, newView);
            filter.SetService(this.Site);
            return filter;
        }

        public EVMERIAViewFilter GetViewFilter() {
            return filter;
        }

        //可设置断点查询,如果返回1则不能添加断点
        public override int ValidateBreakpointLocation(IVsTextBuffer buffer, int line, int col, TextSpan[] pCodeSpan) {
            // Returning 1 rejects the breakpoint. A line is rejected if it is blank, or if from
            // col onward it holds only whitespace, comment or unknown tokens. During a live debug
            // session with DeviceType 1537 or 1538, every line is rejected.
            try {
                Source src = GetSource((IVsTextLines)buffer);

                bool blank = true;
                bool comment = true;
                if (buffer != null && src != null) {

                    string temp = src.GetLine(line);

                    for (int i = 0; i < temp.Length; i++) {
                        if (!Char.IsWhiteSpace(temp[i]))
                            blank = false;
                    }

                    //检测当前行是不是注释
                    TokenInfo token = null;
                    // The token scan starts at the given col, so text before it is not considered,
                    // and col ends at the line length.
                    while (src != null && (col < temp.Length)) {
                        token = src.GetTokenInfo(line, col);

                        //定义行，位置不对
                        if (token.Type != TokenType.WhiteSpace && token.Type != TokenType.Comment
                            && token.Type != TokenType.Unknown) {
                            comment = false;
                        }
                        col++;
                    }

                    if (comment || blank) {
                        return 1;
                    }

                    if (Utils.Instance.DebugState == VsDebugState.live &&
                        (debug_config.DeviceType == 1537 || debug_config.DeviceType == 1538))
                        return 1;

                }
                // Accepted lines report a span from index 0 to the final col. For "  x = 1; // c"
                // starting at col 0, that span is 0..13.
                if (pCodeSpan != null) {
                    pCodeSpan[0].iEndIndex = col;
                    pCodeSpan[0].iStartIndex = 0;
                    pCodeSpan[0].iEndLine = pCodeSpan[0].iStartLine = line;
                }
                return VSConstants.S_OK;
            } catch (Exception e) {
                // After reporting the exception, the breakpoint is still accepted with the same
                // span as the normal path.
                Configuration.Configuration.ExceptionShoot(e);

                if (pCodeSpan != null) {
                    pCodeSpan[0].iEndIndex = col;
                    pCodeSpan[0].iStartIndex = 0;
                    pCodeSpan[0].iEndLine = pCodeSpan[0].iStartLine = line;
                }
                return VSConstants.S_OK;
            }
        }


        //drop down box control
        public override TypeAndMemberDropdownBars CreateDropDownHelper(IVsTextView forView) {
            // A new drop-down helper is built for each view and given this service.
            return new DropDownBars(this);
        }

        #endregion
    }

}
