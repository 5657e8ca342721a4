// The start program: Visual Studio's part in starting the IDE. It makes the host's pkgdef from
// the packages' registration attributes, creates and sites the packages (011 ProjectManager,
// 013 EvnoDex, 010 HSManager, 015 HASMManager) as Visual Studio does, then takes the IDE's
// commands on stdin, one a line, and prints what the IDE does:
//   open <file>            open a .hrccproj through its registered project factory, or a file in the editor
//   build | clean          build or clean the startup project (the Build pane is printed)
//   compile <file>         compile one file: its project node's build-one-file command, as its context menu gives it
//   debug                  build, then start debugging the startup project (F5)
//   break <file>:<line>    set a breakpoint (bound when the program has loaded)
//   continue | pause | step [into|over|out] | where | stop
//   mem <addr> <len>       read device memory (as the memory window does)
//   regs                   read the device registers
//   colors <file>          the colours of each token of a file, from its language service
//   complete <file> <line> <col>   the completion list at a place (line and column from 1), as typing
//                          there asks for it (the member list after '.' or '->')
//   comment <file> <line1> <line2> | uncomment ...   select the lines and give Edit.CommentSelection /
//                          UncommentSelection to the view; the lines after it are printed
//   window <name>          open a registered tool window
//   command <name> | dialog <name>  run a package command, by its command-table name (cmdidX or X) or number;
//                          the dialogs and message boxes it opens and the programs it starts are printed;
//                          a debug session it starts or a debug command it raises is waited for, as F5 and step are
//   answer [field=value | field ...] [; ...]  the next dialog a command opens gets these values (its fields by name;
//                          a field alone is printed) and OK; after ';' those of the dialog after it; a message box
//                          gets the button named
//   show <window>          what an open tool window shows: list and grid rows, property grid values, texts
//   type <window> <text>   type a line into the window's input box and press Enter
//   windows                the titles of the top-level windows on the display (the programs' windows)
//   idle <ms>              give the packages idle time
//   quit
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IOleCommandTarget = Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget;

namespace VSHost
{
    static partial class Program
    {
        /// <summary>The packages Visual Studio loads for the IDE.</summary>
        static readonly Type[] PackageTypes =
        {
            typeof(IXBEREX.ProjectManager.ProjectManagerPackage),
            typeof(IXBEREX.EvnoDex.EvnoDexPackage),
            typeof(IXBEREX.HSManager.HSManagerPackage),
            typeof(IXBEREX.HASMManager.HASMManagerPackage),
        };

        static Shell shell;
        static readonly List<Package> packages = new List<Package>();
        static readonly Dictionary<string, KeyValuePair<Guid, int>> commandTable = new Dictionary<string, KeyValuePair<Guid, int>>(StringComparer.OrdinalIgnoreCase);
        const int WaitMs = 60000;

        [STAThread]
        static int Main(string[] args)
        {
            // The host's main thread is the shell's UI thread.
            typeof(ThreadHelper).GetField("uiThreadDispatcher", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, System.Windows.Threading.Dispatcher.CurrentDispatcher);
            Application.EnableVisualStyles();
            // Windows gives every program TEMP (011 unpacks chip packs there).
            if (Environment.GetEnvironmentVariable("TEMP") == null) Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                Shell.Say("[error] a worker thread ended: " + ((Exception)e.ExceptionObject).GetBaseException().Message);
            shell = new Shell();
            var proffered = new Dictionary<Guid, Microsoft.VisualStudio.OLE.Interop.IServiceProvider>();
            var proffer = new Com(typeof(IProfferService));
            // ProfferService(rguidService, psp, out pdwCookie): a package's promoted service, reached through the package.
            proffer.On["ProfferService"] = a =>
            {
                Guid g = (Guid)a[0];
                var sp = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)a[1];
                if (Com.Trace) Console.Error.WriteLine("[vshost] proffered " + g);
                shell.Add(g, () => ((System.IServiceProvider)sp).GetService(ServiceType(g)));
                proffered[g] = sp;
                a[2] = (uint)proffered.Count;
                return VSConstants.S_OK;
            };
            proffer.On["RevokeService"] = a => VSConstants.S_OK;
            shell.Add(typeof(SProfferService), proffer.Proxy);

            foreach (Type t in PackageTypes)
                LoadPackage(t);
            // The language services' settings (EnableCommenting ...), which their preferences read from the config hive.
            using (Microsoft.Win32.RegistryKey config = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Shell.ConfigRoot))
                shell.Registry.WriteTo(config, @"Languages\");
            ReadCommandTables();
            Shell.Say("[host] ready");

            var watcher = new Timer { Interval = 200 };
            watcher.Tick += (s, e) => ReportDialogs();
            watcher.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                try
                {
                    Run(line);
                    Shell.Say("[done] " + line);
                }
                catch (Exception e)
                {
                    Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Shell.Say("[error] " + line + ": " + inner.GetType().Name + ": " + inner.Message);
                    if (Com.Trace) Console.Error.WriteLine(inner);
                }
                Application.DoEvents();
            }
            if (shell.Debugger.Engine != null)
                shell.Debugger.Stop();
            // A device a failed launch left open (the engine never came to end it).
            var device = draleLia.iDebugEngine.Utils.Instance.IDebugProcess as WeldeLia.IDeviceProcess;
            if (device != null)
                device.Close();
            foreach (ProjectNode p in shell.Projects)
                if (!p.IsClosed) p.Close();
            EndPrograms();
            Shell.Say("[host] end");
            Environment.Exit(0);
            return 0;
        }

        static Type ServiceType(Guid g)
        {
            foreach (Type pt in PackageTypes)
                foreach (Type t in pt.Assembly.GetTypes())
                    if (t.GUID == g && t.IsClass) return t;
            return null;
        }

        /// <summary>
        /// As Visual Studio loads a package: its registration goes into the pkgdef, then the package
        /// is created and sited (IVsPackage.SetSite, which runs its Initialize).
        /// </summary>
        static void LoadPackage(Type type)
        {
            shell.Registry.RegisterPackage(type);
            Package package;
            try { package = (Package)Activator.CreateInstance(type); }
            catch (TargetInvocationException e)
            {
                Shell.Say("[package] " + type.Name + " not created: " + e.InnerException.Message);
                return;
            }
            int hr = ((IVsPackage)package).SetSite(shell);
            packages.Add(package);
            Shell.Say("[package] " + type.Name + " {" + type.GUID + "} sited" + (hr == VSConstants.S_OK ? "" : " (0x" + hr.ToString("X8") + ")"));
            // The file extensions of its language services (ProvideLanguageExtension → Languages\File Extensions).
            foreach (ProvideLanguageExtensionAttribute ext in type.GetCustomAttributes(typeof(ProvideLanguageExtensionAttribute), true))
            {
                Type service = ServiceType(ext.LanguageService);
                if (service != null)
                    shell.Editor.Languages[ext.Extension.ToLowerInvariant()] = () => (LanguageService)shell.Get(service);
            }
        }

        /// <summary>The command tables (.vsct) shipped beside the host: command names to (group, id).</summary>
        static void ReadCommandTables()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CommandTables");
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.vsct"))
            {
                XDocument doc = XDocument.Load(file);
                foreach (XElement g in doc.Descendants().Where(e => e.Name.LocalName == "GuidSymbol"))
                {
                    Guid group;
                    if (!Guid.TryParse((string)g.Attribute("value"), out group)) continue;
                    foreach (XElement id in g.Elements().Where(e => e.Name.LocalName == "IDSymbol"))
                    {
                        string name = (string)id.Attribute("name"), v = (string)id.Attribute("value");
                        int n = v.StartsWith("0x") ? int.Parse(v.Substring(2), NumberStyles.HexNumber) : int.Parse(v);
                        commandTable[name] = new KeyValuePair<Guid, int>(group, n);
                        if (name.StartsWith("cmdid")) commandTable[name.Substring(5)] = commandTable[name];
                    }
                }
            }
        }

        static void Run(string line)
        {
            string[] w = line.Split(new[] { ' ' }, 2);
            string rest = w.Length > 1 ? w[1].Trim() : "";
            switch (w[0])
            {
                case "open": Open(rest); break;
                case "build": Say("[build] " + (shell.Build(Startup(), "Build") ? "succeeded" : "failed")); break;
                case "clean": Say("[clean] " + (shell.Build(Startup(), "Clean") ? "succeeded" : "failed")); break;
                case "compile": Compile(rest); break;
                case "new": New(rest); break;
                case "add": Add(rest); break;
                case "rename": Rename(rest); break;
                case "remove": Remove(rest); break;
                case "save": Save(); break;
                case "pages": Pages(rest); break;
                case "debug": Debug(); break;
                case "break": Break(rest); break;
                case "continue": Stopped(shell.Debugger.Continue, "Breakpoint", "Break", "StepComplete"); break;
                case "pause": Stopped(shell.Debugger.Break, "Break", "StepComplete"); break;
                case "step":
                    Step(rest); break;
                case "where": Say("[where] " + shell.Debugger.Where()); break;
                case "stop": shell.Debugger.Stop(); break;
                case "mem": Memory(rest); break;
                case "regs": Registers(); break;
                case "stack": Stack(); break;
                case "watch": Watch(rest); break;
                case "poke": Poke(rest); break;
                case "disasm": Disassembly(rest); break;
                case "unbreak": Unbreak(rest); break;
                case "runto": RunTo(rest); break;
                case "colors": Colors(rest); break;
                case "complete": Complete(rest); break;
                case "comment": Comment(rest, VSConstants.VSStd2KCmdID.COMMENT_BLOCK); break;
                case "uncomment": Comment(rest, VSConstants.VSStd2KCmdID.UNCOMMENT_BLOCK); break;
                case "outline": Outline(rest); break;
                case "braces": Braces(rest); break;
                case "enter": Enter(rest); break;
                case "validate": Validate(rest); break;
                case "openheader": OpenHeader(rest); break;
                case "gotobrace": GotoBrace(rest); break;
                case "dblclick": DoubleClick(rest); break;
                case "quickinfo": QuickInfo(rest); break;
                case "methodtip": MethodTip(rest); break;
                case "gotodef": GotoDefinition(rest); break;
                case "findrefs": FindReferences(rest); break;
                case "dropdowns": Dropdowns(rest); break;
                case "codedef": CodeDefinition(rest); break;
                case "window": Window(rest); break;
                case "command":
                case "dialog": Command(rest); break;
                case "answer": answer = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList(); break;
                case "show": Show(rest); break;
                case "type": TypeLine(rest); break;
                case "windows": Windows(); break;
                case "idle": Idle(rest.Length == 0 ? 1000 : int.Parse(rest)); break;
                default: throw new ArgumentException("unknown command");
            }
        }

        static void Say(string s) { Shell.Say(s); }

        static ProjectNode Startup()
        {
            ProjectNode p = shell.StartupProject;
            if (p == null) throw new InvalidOperationException("no project is open");
            return p;
        }

        static void Idle(int ms)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            do
            {
                shell.Idle();
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            } while (DateTime.UtcNow < end);
        }

        // ---- projects and documents ----

        /// <summary>
        /// Opens a project through the factory registered for its extension (Projects\{guid}
        /// DefaultProjectExtension in the pkgdef), or any other file in the editor.
        /// </summary>
        static void Open(string file)
        {
            file = Path.GetFullPath(file);
            string ext = Path.GetExtension(file).TrimStart('.');
            foreach (KeyValuePair<Guid, IVsProjectFactory> f in shell.ProjectFactories)
            {
                string key = @"Projects\" + f.Key.ToString("B").ToUpperInvariant();
                if (!shell.Registry.Has(key) || !string.Equals(shell.Registry[key]["DefaultProjectExtension"] as string, ext, StringComparison.OrdinalIgnoreCase))
                    continue;
                IntPtr unk;
                int canceled;
                Guid iid = VSConstants.IID_IUnknown;
                ErrorHandler.ThrowOnFailure(f.Value.CreateProject(file, Path.GetDirectoryName(file), null, (uint)__VSCREATEPROJFLAGS.CPF_OPENFILE, ref iid, out unk, out canceled));
                if (unk == IntPtr.Zero) throw new InvalidOperationException("the project factory made no project");
                var node = (ProjectNode)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(unk);
                shell.Projects.Add(node);
                Say("[project] " + node.Caption + " (" + node.GetProjectProperty("ProjectType") + ") loaded");
                Tree(node, "  ");
                return;
            }
            shell.Editor.Open(file);
        }

        /// <summary>
        /// The build-one-file command (cmdidBuildSingleFile) on the file's node, as Solution Explorer
        /// routes it from the file's context menu: the node's status first, and only an enabled command runs.
        /// </summary>
        static void Compile(string file)
        {
            file = Path.GetFullPath(file);
            HierarchyNode node = shell.Projects.Select(p => p.FindChild(file)).FirstOrDefault(n => n != null);
            if (node == null) throw new ArgumentException("no open project holds " + file);
            KeyValuePair<Guid, int> cmd = commandTable["BuildSingleFile"];
            var status = QueryStatusResult.NOTSUPPORTED;
            node.QueryStatusCommand(cmd.Key, (uint)cmd.Value, ref status);
            if ((status & QueryStatusResult.ENABLED) == 0)
            {
                Say("[compile] " + ((status & QueryStatusResult.INVISIBLE) != 0 ? "hidden" : "disabled"));
                return;
            }
            int hr = node.ExecCommand(cmd.Key, (uint)cmd.Value);
            Say("[compile] " + (hr == VSConstants.S_OK ? "run" : "0x" + hr.ToString("X8")));
        }

        static void Tree(HierarchyNode node, string indent)
        {
            for (HierarchyNode n = node.FirstChild; n != null; n = n.NextSibling)
            {
                Say("[tree]" + indent + n.Caption);
                Tree(n, indent + "  ");
            }
        }

        // ---- debugging ----

        /// <summary>F5: build the startup project, then its configuration's DebugLaunch, and wait until the program stops.</summary>
        static void Debug()
        {
            ProjectNode p = Startup();
            if (!shell.Build(p, "Build")) { Say("[debug] build failed"); return; }
            int from = shell.Debugger.EventCount;
            var config = ((IXBEREX.ProjectManager.EVMERIAProjectNode)p).GetProjectConfig();
            int hr = config.DebugLaunch(0);
            if (shell.Debugger.Engine == null) { Say("[debug] not started (0x" + hr.ToString("X8") + ")"); return; }
            // The debugger lets the program go after its entry point: the device resets and stops.
            string e = WaitPumping(from, "Breakpoint", "Break", "StepComplete");
            Say("[debug] " + (e == null ? "running" : "stopped: " + shell.Debugger.Where()));
            if (e != null) shell.Debugger.BindAll();
        }

        static void Break(string at)
        {
            int colon = at.LastIndexOf(':');
            string file = Path.GetFullPath(at.Substring(0, colon));
            shell.Debugger.AddBreakpoint(file, int.Parse(at.Substring(colon + 1)));
        }

        static void Step(string kind)
        {
            var k = kind == "into" ? Microsoft.VisualStudio.Debugger.Interop.enum_STEPKIND.STEP_INTO
                : kind == "out" ? Microsoft.VisualStudio.Debugger.Interop.enum_STEPKIND.STEP_OUT
                : Microsoft.VisualStudio.Debugger.Interop.enum_STEPKIND.STEP_OVER;
            Stopped(() => shell.Debugger.Step(k), "StepComplete", "Breakpoint", "Break");
        }

        static void Stopped(Func<int> go, params string[] events)
        {
            if (shell.Debugger.Engine == null) throw new InvalidOperationException("not debugging");
            int from = shell.Debugger.EventCount;
            int hr = go();
            if (hr != VSConstants.S_OK) { Say("[debugger] 0x" + hr.ToString("X8")); return; }
            string e = WaitPumping(from, events);
            Say(e == null ? "[stopped] no (still running)" : "[stopped] " + shell.Debugger.Where());
        }

        static string WaitPumping(int from, params string[] events)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(WaitMs);
            while (DateTime.UtcNow < end)
            {
                string e = shell.Debugger.WaitFor(from, 100, events);
                if (e != null) return e;
                Application.DoEvents();
            }
            return null;
        }

        static void Memory(string args)
        {
            if (shell.Debugger.Engine == null) throw new InvalidOperationException("not debugging");
            string[] a = args.Split(' ');
            uint address = Convert.ToUInt32(a[0], a[0].StartsWith("0x") ? 16 : 10);
            int length = int.Parse(a[1]);
            Dictionary<uint, byte[]> buffer;
            int rc = draleLia.iDebugEngine.Utils.Instance.ReadMemory(address, length, out buffer);
            if (buffer == null) { Say("[mem] failed " + rc); return; }
            foreach (KeyValuePair<uint, byte[]> b in buffer.OrderBy(x => x.Key))
                Say("[mem] 0x" + b.Key.ToString("X8") + ": " + BitConverter.ToString(b.Value).Replace("-", " "));
        }

        static void Registers()
        {
            if (shell.Debugger.Engine == null) throw new InvalidOperationException("not debugging");
            for (int r = 0; r < 16; r++)
            {
                byte[] value;
                int rc = draleLia.iDebugEngine.Utils.Instance.ReadRegisters(r, out value);
                if (value == null) { if (r == 0) Say("[regs] failed " + rc); break; }
                Say("[regs] " + r + ": " + BitConverter.ToString(value).Replace("-", ""));
            }
        }

        // ---- language services ----

        static Doc OpenDoc(string file)
        {
            Doc d = shell.Editor.Open(Path.GetFullPath(file));
            if (d.Language == null) throw new InvalidOperationException("no language service for " + Path.GetExtension(file));
            return d;
        }

        /// <summary>The colours the editor's colorizer gives each token, line by line.</summary>
        static void Colors(string file)
        {
            Doc d = OpenDoc(file);
            int state = 0;
            for (int i = 0; i < d.Lines.Count; i++)
            {
                d.Scanner.SetSource(d.Lines[i], 0);
                var tokens = new List<string>();
                var t = new TokenInfo();
                while (d.Scanner.ScanTokenAndProvideInfoAboutIt(t, ref state))
                {
                    if (t.Type != TokenType.WhiteSpace)
                        tokens.Add(d.Lines[i].Substring(t.StartIndex, Math.Max(0, Math.Min(t.EndIndex, d.Lines[i].Length - 1) - t.StartIndex + 1)) + "=" + t.Color);
                    t = new TokenInfo();
                }
                if (tokens.Count > 0) Say("[colors] " + (i + 1) + ": " + string.Join(" ", tokens));
            }
        }

        /// <summary>The completion list at a place, as the editor asks the language service for it.</summary>
        static void Complete(string args)
        {
            string[] a = args.Split(' ');
            Doc d = OpenDoc(a[0]);
            int line = int.Parse(a[1]) - 1, col = int.Parse(a[2]) - 1;
            d.CaretLine = line;
            d.CaretCol = col;
            TokenInfo info = d.Source.GetTokenInfo(line, col);
            // The editor's background parse of the opened file comes first; then the view filter's
            // request: a member list after a token that triggers one ('.', '->'), else the list of
            // names (as typing starts it).
            d.Language.ParseSource(new ParseRequest(line, col, info, d.Source.GetText(), d.Path, ParseReason.Check, d.View, null, true));
            ParseReason reason = (info.Trigger & TokenTriggers.MemberSelect) != 0 ? ParseReason.MemberSelect : ParseReason.DisplayMemberList;
            var req = new ParseRequest(line, col, info, d.Source.GetText(), d.Path, reason, d.View, null, true);
            AuthoringScope scope = d.Language.ParseSource(req);
            Declarations decls = scope == null ? null : scope.GetDeclarations(d.View, line, col, info, reason);
            if (decls == null) { Say("[complete] none"); return; }
            var names = new List<string>();
            for (int i = 0; i < decls.GetCount(); i++) names.Add(decls.GetDisplayText(i));
            Say("[complete] " + names.Count + ": " + string.Join(" ", names));
        }

        /// <summary>
        /// Edit.CommentSelection / UncommentSelection on whole lines (from 1): the lines are selected
        /// in the view and the command goes, after its status (as a menu shows it), into the view's
        /// command chain, where the language service's view filter (made when the document's code
        /// window was adorned) edits the buffer.
        /// </summary>
        static void Comment(string args, VSConstants.VSStd2KCmdID id)
        {
            string[] a = args.Split(' ');
            Doc d = OpenDoc(a[0]);
            int l1 = int.Parse(a[1]) - 1, l2 = int.Parse(a[2]) - 1;
            d.View.SetSelection(l1, 0, l2, d.Lines[l2].Length);
            Guid group = typeof(VSConstants.VSStd2KCmdID).GUID;
            var status = new[] { new Microsoft.VisualStudio.OLE.Interop.OLECMD { cmdID = (uint)id } };
            d.Filter.QueryStatus(ref group, 1, status, IntPtr.Zero);
            if ((status[0].cmdf & (uint)Microsoft.VisualStudio.OLE.Interop.OLECMDF.OLECMDF_ENABLED) == 0)
            {
                Say("[" + (id == VSConstants.VSStd2KCmdID.COMMENT_BLOCK ? "comment" : "uncomment") + "] disabled");
                return;
            }
            ErrorHandler.ThrowOnFailure(d.Filter.Exec(ref group, (uint)id, 0, IntPtr.Zero, IntPtr.Zero));
            for (int i = l1; i <= l2; i++)
                Say("[text] " + (i + 1) + ": " + d.Lines[i]);
        }

        // ---- tool windows, commands and dialogs ----

        /// <summary>Opens a registered tool window as the shell does: IVsPackage.CreateTool for its slot, then the frame is shown.</summary>
        static void Window(string name)
        {
            foreach (Package package in packages)
                foreach (ProvideToolWindowAttribute tw in package.GetType().GetCustomAttributes(typeof(ProvideToolWindowAttribute), true))
                {
                    if (!string.Equals(tw.ToolType.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    Guid slot = tw.ToolType.GUID;
                    int hr = ((IVsPackage)package).CreateTool(ref slot);
                    if (hr != VSConstants.S_OK) throw new InvalidOperationException("IVsPackage.CreateTool: 0x" + hr.ToString("X8"));
                    Frame f = shell.Frames.LastOrDefault(x => x.Slot == slot);
                    if (f == null) throw new InvalidOperationException("no frame made for " + name);
                    f.Com.As<IVsWindowFrame>().Show();
                    Application.DoEvents();
                    Describe("[window] ", f.Form);
                    return;
                }
            throw new ArgumentException("no tool window " + name);
        }

        /// <summary>Runs a package command as the shell routes it: IOleCommandTarget.Exec on the package that owns its group.</summary>
        static void Command(string name)
        {
            KeyValuePair<Guid, int> cmd;
            int n;
            if (!commandTable.TryGetValue(name, out cmd))
            {
                if (!int.TryParse(name, out n)) throw new ArgumentException("no command " + name);
                cmd = new KeyValuePair<Guid, int>(typeof(IXBEREX.ProjectManager.ProjectManagerPackage).Assembly.GetType("IXBEREX.ProjectManager.GuidList")
                    .GetField("guidProjectManagerCmdSet").GetValue(null) is Guid g ? g : Guid.Empty, n);
            }
            foreach (Package package in packages)
            {
                var mcs = ((System.IServiceProvider)package).GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
                if (mcs == null || mcs.FindCommand(new CommandID(cmd.Key, cmd.Value)) == null) continue;
                Guid group = cmd.Key;
                // As a menu does: the command's state first (BeforeQueryStatus), and only an enabled command runs.
                var status = new[] { new Microsoft.VisualStudio.OLE.Interop.OLECMD { cmdID = (uint)cmd.Value } };
                ((IOleCommandTarget)package).QueryStatus(ref group, 1, status, IntPtr.Zero);
                if ((status[0].cmdf & (uint)Microsoft.VisualStudio.OLE.Interop.OLECMDF.OLECMDF_ENABLED) == 0)
                {
                    Say("[command] " + name + " disabled");
                    return;
                }
                bool debugging = shell.Debugger.Engine != null;
                int from = shell.Debugger.EventCount, raised = shell.Raised;
                int hr = ((IOleCommandTarget)package).Exec(ref group, (uint)cmd.Value, 0, IntPtr.Zero, IntPtr.Zero);
                Application.DoEvents();
                Say("[command] " + name + (hr == VSConstants.S_OK ? " run" : " 0x" + hr.ToString("X8")));
                ReportPrograms();
                // A session the command started stops after its reset (as F5); a debug command it raised stops as a step does.
                if ((!debugging && shell.Debugger.Engine != null) || shell.Raised != raised)
                {
                    string e = WaitPumping(from, "Breakpoint", "Break", "StepComplete");
                    Say(e == null ? "[stopped] no (still running)" : "[stopped] " + shell.Debugger.Where());
                    if (e != null && !debugging) shell.Debugger.BindAll();
                }
                return;
            }
            throw new ArgumentException("no package handles " + name);
        }

        /// <summary>The programs a command started (the host's child processes), which end with the host.</summary>
        static readonly Dictionary<int, string> programs = new Dictionary<int, string>();

        /// <summary>
        /// Prints each program a command started (a child process of the host), with its command
        /// line once it runs its own image (up to 3 s after it was started).
        /// </summary>
        static void ReportPrograms()
        {
            int self = System.Diagnostics.Process.GetCurrentProcess().Id;
            string own = CommandLine(self);
            DateTime end = DateTime.UtcNow.AddSeconds(3);
            bool starting;
            do
            {
                starting = false;
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    if (!int.TryParse(Path.GetFileName(dir), out pid) || programs.ContainsKey(pid)) continue;
                    try
                    {
                        string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                        if (int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]) != self) continue;
                        string cmd = CommandLine(pid);
                        if (cmd.Length == 0 || cmd == own) { starting = true; continue; }   // not yet running its own image
                        programs[pid] = cmd;
                        Say("[program] " + cmd);
                    }
                    catch (IOException) { }
                }
                if (starting) System.Threading.Thread.Sleep(20);
            } while (starting && DateTime.UtcNow < end);
        }

        static string CommandLine(int pid)
        {
            try { return File.ReadAllText("/proc/" + pid + "/cmdline").TrimEnd('\0').Replace('\0', ' '); }
            catch (IOException) { return ""; }
        }

        static void EndPrograms()
        {
            foreach (int pid in programs.Keys)
                try { System.Diagnostics.Process.GetProcessById(pid).Kill(); }
                catch (Exception) { }
        }

        static readonly HashSet<Form> reported = new HashSet<Form>();
        /// <summary>The values the next dialog gets (field=value), then OK; null: it is closed with Cancel.</summary>
        static List<string> answer;

        /// <summary>The pane of an open tool window, by its type name.</summary>
        static Frame Find(string window)
        {
            Frame f = shell.Frames.LastOrDefault(x => x.Pane != null && string.Equals(x.Pane.GetType().Name, window, StringComparison.OrdinalIgnoreCase));
            if (f == null || f.Window == null) throw new ArgumentException("no open window " + window);
            return f;
        }

        static void Show(string window)
        {
            Frame f = Find(window);
            var lines = new List<string>();
            Contents(f.Window, lines);
            Say("[show] " + f.Caption);
            foreach (string l in lines) Say("[show] " + l);
        }

        /// <summary>What a control shows: list rows (cells joined by " | "), grid rows, property grid values, text box lines, labels and tabs.</summary>
        static void Contents(Control c, List<string> lines)
        {
            if (c is ListView)
                foreach (ListViewItem i in ((ListView)c).Items)
                    lines.Add(string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)));
            else if (c is DataGridView)
                foreach (DataGridViewRow r in ((DataGridView)c).Rows)
                    lines.Add(r.HeaderCell.Value + ": " + string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(x => Convert.ToString(x.Value))));
            else if (c is PropertyGrid && ((PropertyGrid)c).SelectedObject != null)
                Properties(((PropertyGrid)c).SelectedObject, "", TypeDescriptor.GetProperties(((PropertyGrid)c).SelectedObject, Browsable), lines);
            else if (c is TextBoxBase)
                lines.AddRange(((TextBoxBase)c).Lines);
            else if (c is TreeView)
                TreeLines(((TreeView)c).Nodes, "", lines);
            else if ((c is Label || c is TabPage) && c.Text.Length > 0)
                lines.Add(c.Text);
            foreach (Control child in c.Controls)
                Contents(child, lines);
        }

        static readonly Attribute[] Browsable = { BrowsableAttribute.Yes };

        /// <summary>A tree's nodes, each under its parent indented.</summary>
        static void TreeLines(TreeNodeCollection nodes, string indent, List<string> lines)
        {
            foreach (TreeNode n in nodes)
            {
                lines.Add(indent + n.Text);
                TreeLines(n.Nodes, indent + "  ", lines);
            }
        }

        /// <summary>Property grid rows (as the grid asks for them): name = value, with the rows of an expandable value under it.</summary>
        static void Properties(object o, string indent, PropertyDescriptorCollection properties, List<string> lines)
        {
            foreach (PropertyDescriptor p in properties)
            {
                object v = p.GetValue(o);
                lines.Add(indent + p.DisplayName + " = " + (v == null ? "" : p.Converter.ConvertToString(v)));
                if (v != null && indent.Length < 4 && p.Converter.GetPropertiesSupported())
                    Properties(v, indent + "  ", p.Converter.GetProperties(null, v, Browsable), lines);
            }
        }

        /// <summary>Types a line into the window's first editable text box and presses Enter there.</summary>
        static void TypeLine(string args)
        {
            string[] a = args.Split(new[] { ' ' }, 2);
            TextBox box = All(Find(a[0]).Window).OfType<TextBox>().FirstOrDefault(t => !t.ReadOnly);
            if (box == null) throw new ArgumentException("no input box in " + a[0]);
            box.Text = a.Length > 1 ? a[1] : "";
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
        }

        static IEnumerable<Control> All(Control c)
        {
            yield return c;
            foreach (Control child in c.Controls)
                foreach (Control d in All(child)) yield return d;
        }

        /// <summary>
        /// Gives a dialog the values asked for (text boxes, check boxes, numbers and lists, by field
        /// name), then clicks its OK button; one that stays open (its input refused) is printed again and cancelled.
        /// </summary>
        static void Answer(Form f, List<string> values)
        {
            foreach (string v in values)
            {
                int eq = v.IndexOf('=');
                // Mono's Open File dialog is a form of the FileDialog, which holds its fields (fileNameComboBox).
                object holder = f.GetType().DeclaringType == typeof(CommonDialog) ? f.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f) : f;
                FieldInfo field = (holder is FileDialog ? typeof(FileDialog) : holder.GetType()).GetField(eq < 0 ? v : v.Substring(0, eq), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object control = field == null ? null : field.GetValue(holder);
                string value = v.Substring(eq + 1);
                if (eq < 0 && control is Control)
                    Say("[dialog] " + v + ": " + (control is CheckBox ? ((CheckBox)control).Checked.ToString() : ((Control)control).Text));
                else if (control is CheckBox) ((CheckBox)control).Checked = value == "1" || value == "true";
                else if (control is NumericUpDown) ((NumericUpDown)control).Value = decimal.Parse(value);
                else if (control is Control) ((Control)control).Text = value;
                else throw new ArgumentException("no field " + v);
            }
            var ok = (f.AcceptButton ?? f.GetType().GetField("btnOK", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)) as Button;
            ok.PerformClick();
            if (f.Visible && f.DialogResult == DialogResult.None)
            {
                Describe("[dialog] not taken: ", f);
                f.DialogResult = DialogResult.Cancel;
            }
            else
                Say("[dialog] OK");
        }

        /// <summary>
        /// A modal dialog or message box a command opens: printed (title and texts), then closed
        /// with Cancel, so the next command can run.
        /// </summary>
        static void ReportDialogs()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Modal || reported.Contains(f)) continue;
                reported.Add(f);
                // A message box draws its text: print it from the box.
                FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                Describe("[dialog] " + (text == null ? "" : text.GetValue(f) + " "), f);
                if (f is JLinkServer.IProgressBar) continue;   // a progress form closes itself when its job ends
                List<string> values = answer;
                answer = null;
                if (values != null && values.Contains(";")) { answer = values.Skip(values.IndexOf(";") + 1).ToList(); values = values.Take(values.IndexOf(";")).ToList(); }
                if (values != null && text == null) { Answer(f, values); continue; }
                // A message box: the button named in the answer.
                Button button = values == null ? null : All(f).OfType<Button>().FirstOrDefault(b => values.Contains(b.Text.Replace("&", "")));
                if (button != null) { Say("[dialog] " + button.Text.Replace("&", "")); button.PerformClick(); continue; }
                f.DialogResult = DialogResult.Cancel;
                f.Close();
            }
        }

        static void Describe(string prefix, Control c)
        {
            var texts = new List<string>();
            Collect(c, texts);
            Say(prefix + c.Text + (texts.Count > 0 ? " | " + string.Join(" | ", texts.Take(30)) : ""));
        }

        static void Collect(Control c, List<string> texts)
        {
            foreach (Control child in c.Controls)
            {
                string t = child.Text;
                if (!string.IsNullOrWhiteSpace(t) && !(child is TextBoxBase)) texts.Add(child.GetType().Name + ":" + t.Replace("\n", " ").Replace("\r", ""));
                else if (string.IsNullOrWhiteSpace(t) && child.Controls.Count == 0) texts.Add(child.GetType().Name);
                Collect(child, texts);
            }
        }
    }
}
