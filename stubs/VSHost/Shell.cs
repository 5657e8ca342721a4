// Stand-in for the Visual Studio shell around the IDE's packages: the service provider that sites
// them, the UI shell (tool window frames as WinForms forms, message boxes), the output window and
// its panes, project type registration, the idle-time component manager, the file-change and
// project-document services, and the DTE members the packages read. Only the members the packages
// call are implemented (see Com.cs for the rest).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using IServiceProvider = System.IServiceProvider;

namespace VSHost
{
    /// <summary>
    /// The shell's service provider (OLE and managed): what Visual Studio hands to IVsPackage.SetSite,
    /// and the global services every package and project node reaches through it.
    /// </summary>
    sealed class Shell : IOleServiceProvider, IServiceProvider
    {
        readonly Dictionary<Guid, Func<object>> services = new Dictionary<Guid, Func<object>>();
        /// <summary>The pkgdef made from the packages' registration attributes.</summary>
        public readonly Registry Registry = new Registry();
        public readonly Dictionary<Guid, IVsProjectFactory> ProjectFactories = new Dictionary<Guid, IVsProjectFactory>();
        public readonly Dictionary<Guid, Pane> Panes = new Dictionary<Guid, Pane>();
        public readonly List<Frame> Frames = new List<Frame>();
        public readonly Dictionary<uint, IOleComponent> Components = new Dictionary<uint, IOleComponent>();
        public readonly List<ProjectNode> Projects = new List<ProjectNode>();
        public readonly Editor Editor;
        public readonly Sdm Debugger;
        public readonly object Dte;

        public Shell()
        {
            Editor = new Editor(this);
            Debugger = new Sdm(this);
            Dte = NewDte();
            Add(typeof(SVsUIShell), UiShell().Proxy);
            Add(typeof(SVsOutputWindow), OutputWindow().Proxy);
            Add(typeof(IVsOutputWindow), Get(typeof(SVsOutputWindow)));
            Add(typeof(SVsRegisterProjectTypes), ProjectTypes().Proxy);
            Add(typeof(SOleComponentManager), ComponentManager().Proxy);
            Add(typeof(SVsFileChangeEx), FileChange().Proxy);
            Add(typeof(SVsTrackProjectDocuments), TrackDocuments().Proxy);
            Add(typeof(SVsUIShellOpenDocument), OpenDocument().Proxy);
            Add(typeof(SVsSolution), Solution().Proxy);
            Add(typeof(IVsAddProjectItemDlg), AddItemDialog().Proxy);
            Add(typeof(Microsoft.VisualStudio.Designer.Interfaces.IVSMDPropertyBrowser), PropertyBrowser().Proxy);
            Add(typeof(SVsTextManager), Editor.TextManager);
            Add(typeof(SVsCodeDefView), Editor.CodeDefView);
            Add(typeof(SDTE), Dte);
            Add(typeof(IVsDebugger), Debugger.Proxy);
            Add(typeof(SVsShellDebugger), Debugger.Proxy);
            Add(typeof(IOleServiceProvider), this);
            // The local registry: the config hive (the merged pkgdef) and the user settings, under HKCU.
            var localRegistry = new Com(typeof(ILocalRegistry4), typeof(ILocalRegistry3));
            // CreateInstance: the editor's method tip window.
            localRegistry.On["CreateInstance"] = Editor.CreateInstance;
            localRegistry.On["GetLocalRegistryRootEx"] = a =>
            {
                a[1] = unchecked((uint)__VsLocalRegistryRootHandle.RegHandle_CurrentUser);
                a[2] = (uint)a[0] == (uint)__VsLocalRegistryType.RegType_Configuration ? ConfigRoot : UserRoot;
                return VSConstants.S_OK;
            };
            Add(typeof(SLocalRegistry), localRegistry.Proxy);
            var log = new Com(typeof(IVsActivityLog));
            // The shell's activity log: the host keeps it on stderr when VSHOST_TRACE=1.
            log.On["LogEntry"] = a => { if (Com.Trace) Console.Error.WriteLine("[log] " + a[1] + ": " + a[2]); return VSConstants.S_OK; };
            Add(typeof(SVsActivityLog), log.Proxy);
            // The task scheduler's JoinableTaskContext, on the shell's main (UI) thread: tool windows need it.
            if (!(System.Threading.SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var jtc = new Microsoft.VisualStudio.Threading.JoinableTaskContext(System.Threading.Thread.CurrentThread, System.Threading.SynchronizationContext.Current);
            var tasks = new Com(typeof(IVsTaskSchedulerService), typeof(IVsTaskSchedulerService2));
            tasks.On["GetAsyncTaskContext"] = a => jtc;
            // CreateTask(context, pTaskBody): a task that, once started, runs its body on the UI thread.
            var ui = System.Threading.SynchronizationContext.Current;
            tasks.On["CreateTask"] = a =>
            {
                var body = (IVsTaskBody)a[1];
                var task = new Com(typeof(IVsTask));
                task.On["Start"] = b => { ui.Post(_ => { object result; body.DoWork(task.As<IVsTask>(), 0, new IVsTask[0], out result); }, null); return null; };
                return task.As<IVsTask>();
            };
            Add(typeof(SVsTaskSchedulerService), tasks.Proxy);
            // The panes the shell always has.
            Panes[VSConstants.BuildOutput] = new Pane("Build");
            Panes[VSConstants.DebugOutput] = new Pane("Debug");
        }

        public const string UserRoot = @"Software\IXBEREX\HRIDE4.0\1.0", ConfigRoot = UserRoot + "_Config";

        public void Add(Type type, object service) { services[type.GUID] = () => service; }
        public void Add(Type type, Func<object> service) { services[type.GUID] = service; }
        public void Add(Guid guid, Func<object> service) { services[guid] = service; }

        public object Get(Type type) { return Get(type.GUID); }
        public object Get(Guid guid)
        {
            Func<object> s;
            return services.TryGetValue(guid, out s) ? s() : null;
        }

        public object GetService(Type serviceType) { return Get(serviceType); }

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            object s = Get(guidService);
            ppvObject = IntPtr.Zero;
            if (s == null) return VSConstants.E_NOINTERFACE;
            IntPtr unk = Marshal.GetIUnknownForObject(s);
            if (riid == VSConstants.IID_IUnknown) { ppvObject = unk; return VSConstants.S_OK; }
            int hr = Marshal.QueryInterface(unk, ref riid, out ppvObject);
            Marshal.Release(unk);
            return hr;
        }

        public static void Say(string what) { lock (typeof(Console)) Console.WriteLine(what); }

        // ---- the UI shell: tool windows and message boxes ----

        Com UiShell()
        {
            var c = new Com(typeof(IVsUIShell));
            // CreateToolWindow(grfCTW, dwToolWindowId, punkTool, rclsidTool, rguidPersistenceSlot, rguidAutoActivate, psp, pszCaption, pfDefaultPosition, out ppWindowFrame)
            c.On["CreateToolWindow"] = a =>
            {
                var frame = new Frame(this, (Guid)a[4], (uint)a[1], a[2] as IVsWindowPane, (string)a[7]);
                Frames.Add(frame);
                // CTW_fForceCreate: the pane's window is made now, not when the frame is first shown.
                if (((uint)a[0] & (uint)__VSCREATETOOLWIN.CTW_fForceCreate) != 0) frame.Create();
                a[9] = frame.Com.As<IVsWindowFrame>();
                return VSConstants.S_OK;
            };
            // FindToolWindow(grfFTW, rguidPersistenceSlot, out ppWindowFrame)
            c.On["FindToolWindow"] = a =>
            {
                Guid slot = (Guid)a[1];
                Frame f = Frames.FirstOrDefault(x => x.Slot == slot);
                a[2] = f == null ? null : f.Com.As<IVsWindowFrame>();
                return f == null ? VSConstants.E_FAIL : VSConstants.S_OK;
            };
            // ShowMessageBox(dwCompRole, rclsidComp, pszTitle, pszText, pszHelpFile, dwHelpContextID, msgbtn, msgdefbtn, msgicon, fSysAlert, out pnResult)
            c.On["ShowMessageBox"] = a =>
            {
                Say("[message] " + a[2] + ": " + a[3]);
                // The user takes the box's default button.
                DialogResult[] buttons = MessageBoxButtons[(int)(OLEMSGBUTTON)a[6]];
                a[10] = (int)buttons[Math.Min(Array.IndexOf(Enum.GetValues(typeof(OLEMSGDEFBUTTON)), a[7]), buttons.Length - 1)];
                return VSConstants.S_OK;
            };
            c.On["GetDialogOwnerHwnd"] = a => { a[0] = IntPtr.Zero; return VSConstants.S_OK; };
            c.On["EnableModeless"] = a => VSConstants.S_OK;
            c.On["SetWaitCursor"] = a => VSConstants.S_OK;
            c.On["UpdateCommandUI"] = a => VSConstants.S_OK;
            c.On["RefreshPropertyBrowser"] = a => VSConstants.S_OK;
            return c;
        }

        /// <summary>The buttons of each OLEMSGBUTTON, in order: what each returns.</summary>
        static readonly DialogResult[][] MessageBoxButtons =
        {
            new[] { DialogResult.OK }, new[] { DialogResult.OK, DialogResult.Cancel },
            new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore },
            new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }, new[] { DialogResult.Yes, DialogResult.No },
            new[] { DialogResult.Retry, DialogResult.Cancel },
        };

        // ---- the output window ----

        Com OutputWindow()
        {
            var c = new Com(typeof(IVsOutputWindow));
            c.On["GetPane"] = a =>
            {
                Pane p;
                Panes.TryGetValue((Guid)a[0], out p);
                a[1] = p == null ? null : p.Com.As<IVsOutputWindowPane>();
                return p == null ? VSConstants.E_FAIL : VSConstants.S_OK;
            };
            c.On["CreatePane"] = a =>
            {
                Guid g = (Guid)a[0];
                if (!Panes.ContainsKey(g)) Panes[g] = new Pane((string)a[1]);
                return VSConstants.S_OK;
            };
            c.On["DeletePane"] = a => { Panes.Remove((Guid)a[0]); return VSConstants.S_OK; };
            return c;
        }

        public Pane BuildPane
        {
            get
            {
                Guid g = VSConstants.BuildOutput;
                if (!Panes.ContainsKey(g)) Panes[g] = new Pane("Build");
                return Panes[g];
            }
        }

        // ---- project types, idle components, file changes, project documents, open document ----

        Com ProjectTypes()
        {
            var c = new Com(typeof(IVsRegisterProjectTypes));
            c.On["RegisterProjectType"] = a =>
            {
                Guid g = (Guid)a[0];
                var factory = (IVsProjectFactory)a[1];
                ProjectFactories[g] = factory;
                factory.SetSite(this);
                a[2] = (uint)ProjectFactories.Count;
                return VSConstants.S_OK;
            };
            c.On["UnregisterProjectType"] = a => VSConstants.S_OK;
            return c;
        }

        Com ComponentManager()
        {
            var c = new Com(typeof(IOleComponentManager));
            c.On["FRegisterComponent"] = a =>
            {
                uint id = (uint)Components.Count + 1;
                Components[id] = (IOleComponent)a[0];
                a[2] = id;
                return 1;
            };
            c.On["FRevokeComponent"] = a => { Components.Remove((uint)a[0]); return 1; };
            return c;
        }

        /// <summary>Gives idle time to the registered components, as the shell's message loop does.</summary>
        public void Idle()
        {
            foreach (IOleComponent component in Components.Values.ToList())
                component.FDoIdle((uint)(_OLEIDLEF.oleidlefPeriodic | _OLEIDLEF.oleidlefNonPeriodic));
        }

        Com FileChange()
        {
            var c = new Com(typeof(IVsFileChangeEx));
            // No other program edits the project's files under the host, so there is nothing to report.
            c.On["IgnoreFile"] = a => VSConstants.S_OK;
            c.On["AdviseFileChange"] = a => { a[3] = 1u; return VSConstants.S_OK; };
            c.On["UnadviseFileChange"] = a => VSConstants.S_OK;
            return c;
        }

        Com TrackDocuments()
        {
            // No source control or other listener: every add, remove and rename may go ahead.
            var c = new Com(typeof(IVsTrackProjectDocuments2));
            c.On["OnQueryAddFiles"] = a =>
            {
                var summary = (VSQUERYADDFILERESULTS[])a[4];
                if (summary != null && summary.Length > 0) summary[0] = VSQUERYADDFILERESULTS.VSQUERYADDFILERESULTS_AddOK;
                return VSConstants.S_OK;
            };
            foreach (string m in new[] { "OnAfterAddFilesEx", "OnAfterAddDirectoriesEx", "OnAfterRemoveFiles", "OnAfterRemoveDirectories", "OnAfterRenameFiles", "OnAfterRenameFile" })
                c.On[m] = a => VSConstants.S_OK;
            c.On["OnQueryRemoveFiles"] = a => VSConstants.S_OK;
            c.On["OnQueryRenameFile"] = a => { a[4] = 1; return VSConstants.S_OK; };
            return c;
        }

        Com OpenDocument()
        {
            var c = new Com(typeof(IVsUIShellOpenDocument));
            // OpenSpecificEditor(grfOpenSpecific, pszMkDocument, ...): the host has one editor for every file.
            c.On["OpenSpecificEditor"] = a => { Editor.Open((string)a[1]); a[10] = null; return VSConstants.S_OK; };
            // OpenDocumentViaProject(pszMkDocument, rguidLogicalView, out ppSP, out ppHier, out pitemid, out ppWindowFrame)
            c.On["OpenDocumentViaProject"] = a => { a[5] = Editor.DocFrames[Editor.Open((string)a[0])]; return VSConstants.S_OK; };
            // IsDocumentOpen(pHierCaller, itemidCaller, pszMkDocument, rguidLogicalView, grfIDO, out ppHierOpen, pitemidOpen, out ppWindowFrame, out pfOpen)
            c.On["IsDocumentOpen"] = a =>
            {
                Doc d = Editor.Find((string)a[2]);
                a[7] = d == null ? null : Editor.DocFrames[d];
                a[8] = d != null ? 1 : 0;
                return VSConstants.S_OK;
            };
            return c;
        }

        /// <summary>
        /// The solution, as New Project uses it: CreateProject through the project type's factory (for
        /// GUID_NULL, the one registered for the file's extension); the project joins the solution.
        /// </summary>
        Com Solution()
        {
            var c = new Com(typeof(IVsSolution));
            // CreateProject(rguidProjectType, lpszMoniker, lpszLocation, lpszName, grfCreateFlags, iidProject, out ppProject)
            c.On["CreateProject"] = a =>
            {
                Guid type = (Guid)a[0], iid = (Guid)a[5];
                string ext = System.IO.Path.GetExtension((string)a[1]).TrimStart('.');
                if (type == Guid.Empty)
                    type = ProjectFactories.Keys.FirstOrDefault(g => Registry.Has(@"Projects\" + g.ToString("B").ToUpperInvariant())
                        && string.Equals(Registry[@"Projects\" + g.ToString("B").ToUpperInvariant()]["DefaultProjectExtension"] as string, ext, StringComparison.OrdinalIgnoreCase));
                IVsProjectFactory factory;
                if (!ProjectFactories.TryGetValue(type, out factory)) return VSConstants.E_INVALIDARG;
                IntPtr unk;
                int canceled;
                int hr = factory.CreateProject((string)a[1], (string)a[2], (string)a[3], (uint)a[4], ref iid, out unk, out canceled);
                a[6] = unk;
                if (ErrorHandler.Failed(hr) || unk == IntPtr.Zero) return ErrorHandler.Failed(hr) ? hr : VSConstants.OLE_E_PROMPTSAVECANCELLED;
                Projects.Add((ProjectNode)Marshal.GetObjectForIUnknown(unk));
                return VSConstants.S_OK;
            };
            return c;
        }

        /// <summary>The files the user picks in the next Add Item dialog (for a new item: its name); null: the dialog is cancelled.</summary>
        public string[] Pick;

        /// <summary>
        /// The Add New Item / Add Existing Item dialog: the picked files go to the project's AddItem
        /// (a new item is the dialog's blank file template cloned under the name given).
        /// </summary>
        Com AddItemDialog()
        {
            var c = new Com(typeof(IVsAddProjectItemDlg));
            // AddProjectItemDlg(itemidLoc, rguidProject, pProject, grfAddFlags, lpszExpand, lpszSelect, out pbstrLocation, out pbstrFilter, out pfDontShowAgain)
            c.On["AddProjectItemDlg"] = a =>
            {
                string[] files = Pick;
                Pick = null;
                bool add = ((uint)a[3] & (uint)__VSADDITEMFLAGS.VSADDITEM_AddNewItems) != 0;
                Say("[dialog] " + (add ? "Add New Item: " : "Add Existing Item: ") + (files == null ? "cancelled" : string.Join(", ", files)));
                a[8] = 0;
                if (files == null) return VSConstants.S_OK;
                var project = (IVsProject)a[2];
                var result = new VSADDRESULT[1];
                if (!add) return project.AddItem((uint)a[0], VSADDITEMOPERATION.VSADDITEMOP_OPENFILE, null, (uint)files.Length, files, IntPtr.Zero, result);
                string blank = System.IO.Path.GetTempFileName();
                try { return project.AddItem((uint)a[0], VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE, files[0], 1, new[] { blank }, IntPtr.Zero, result); }
                finally { System.IO.File.Delete(blank); }
            };
            return c;
        }

        /// <summary>The property browser's grids, which property pages show their objects in: WinForms property grids.</summary>
        static Com PropertyBrowser()
        {
            var c = new Com(typeof(Microsoft.VisualStudio.Designer.Interfaces.IVSMDPropertyBrowser));
            c.On["CreatePropertyGrid"] = a =>
            {
                var grid = new PropertyGrid { ToolbarVisible = false };
                var g = new Com(typeof(Microsoft.VisualStudio.Designer.Interfaces.IVSMDPropertyGrid));
                g.On["get_Handle"] = b => grid.Handle;
                g.On["set_GridSort"] = b => null;
                g.On["SetSelectedObjects"] = b => { grid.SelectedObjects = ((IntPtr[])b[1]).Take((int)b[0]).Select(Marshal.GetObjectForIUnknown).ToArray(); return null; };
                g.On["Refresh"] = b => { grid.Refresh(); return null; };
                return g.Proxy;
            };
            return c;
        }

        // ---- DTE ----

        /// <summary>The debug commands raised through DTE.Commands so far.</summary>
        public int Raised;

        /// <summary>The startup project: the first project opened, as a one-project solution has it.</summary>
        public ProjectNode StartupProject { get { return Projects.FirstOrDefault(); } }

        object NewDte()
        {
            var dte = new Com(typeof(_DTE), typeof(DTE));
            var ops = new Com(typeof(ItemOperations));
            ops.On["OpenFile"] = a => { Editor.Open((string)a[0]); return null; };
            dte.On["get_ItemOperations"] = a => ops.Proxy;

            var solution = new Com(typeof(Solution));
            var projects = new Com(typeof(Projects));
            projects.On["GetEnumerator"] = a => Projects.Select(p => (Project)new OAProject(p)).ToList().GetEnumerator();
            projects.On["get_Count"] = a => Projects.Count;
            solution.On["get_Projects"] = a => projects.Proxy;
            var properties = new Com(typeof(Properties));
            properties.On["Item"] = a =>
            {
                var property = new Com(typeof(Property));
                string name = a[0] as string;
                property.On["get_Value"] = b => name == "StartupProject" && StartupProject != null ? StartupProject.Caption : "";
                return property.Proxy;
            };
            solution.On["get_Properties"] = a => properties.Proxy;
            var build = new Com(typeof(SolutionBuild));
            // BuildProject(SolutionConfiguration, ProjectUniqueName, WaitForBuildToFinish)
            build.On["BuildProject"] = a =>
            {
                ProjectNode p = Projects.FirstOrDefault(x => string.Equals(x.Url, (string)a[1], StringComparison.OrdinalIgnoreCase));
                if (p != null) Build(p, "Build");
                return null;
            };
            var deps = new Com(typeof(BuildDependencies));
            deps.On["GetEnumerator"] = a => new List<BuildDependency>().GetEnumerator();
            build.On["get_BuildDependencies"] = a => deps.Proxy;
            solution.On["get_SolutionBuild"] = a => build.Proxy;
            dte.On["get_Solution"] = a => solution.Proxy;

            var documents = new Com(typeof(Documents));
            documents.On["GetEnumerator"] = a => Editor.Docs.Select(d => d.DteDocument).ToList().GetEnumerator();
            dte.On["get_Documents"] = a => documents.Proxy;
            dte.On["get_Mode"] = a => Debugger.Mode == DBGMODE.DBGMODE_Design ? vsIDEMode.vsIDEModeDesign : vsIDEMode.vsIDEModeDebug;
            dte.On["get_Debugger"] = a => Debugger.Dte;
            dte.On["ExecuteCommand"] = a => { Say("[command] " + a[0] + " " + a[1]); return null; };
            var commands = new Com(typeof(Commands));
            // Raise(Guid, ID, CustomIn, CustomOut): the standard debug commands the packages raise.
            commands.On["Raise"] = a =>
            {
                Raised++;
                Debugger.Raise(new Guid((string)a[0]), (int)a[1]);
                return null;
            };
            dte.On["get_Commands"] = a => commands.Proxy;
            object bars = CommandBars();
            dte.On["get_CommandBars"] = a => bars;
            return dte.Proxy;
        }

        /// <summary>
        /// The shell's menu bar, as far as the packages edit it: the Debug menu with the items the
        /// product's shell has there (011 removes the two data-tip items).
        /// </summary>
        static object CommandBars()
        {
            var debugItems = new List<object>();
            var debugBar = new Com(typeof(Microsoft.VisualStudio.CommandBars.CommandBar));
            debugBar.On["get_Name"] = a => "Debug";
            debugBar.On["get_Controls"] = a => Controls(debugItems);
            foreach (string caption in new[] { "窗口(&W)", "开始调试(&S)", "导出数据提示(&X) ...", "导入数据提示(&P) ...", "选项(&O)..." })
            {
                var item = new Com(typeof(Microsoft.VisualStudio.CommandBars.CommandBarControl), typeof(Microsoft.VisualStudio.CommandBars.CommandBarButton));
                item.On["get_Caption"] = a => caption;
                item.On["get_Type"] = a => Microsoft.VisualStudio.CommandBars.MsoControlType.msoControlButton;
                item.On["set_Enabled"] = a => null;
                item.On["Delete"] = a => { debugItems.Remove(item.Proxy); Say("[menu] Debug: " + caption + " removed"); return null; };
                debugItems.Add(item.Proxy);
            }
            var debugPopup = new Com(typeof(Microsoft.VisualStudio.CommandBars.CommandBarControl), typeof(Microsoft.VisualStudio.CommandBars.CommandBarPopup));
            debugPopup.On["get_Type"] = a => Microsoft.VisualStudio.CommandBars.MsoControlType.msoControlPopup;
            debugPopup.On["get_Caption"] = a => "调试(&D)";
            debugPopup.On["get_CommandBar"] = a => debugBar.Proxy;
            var menuItems = new List<object> { debugPopup.Proxy };
            var menuBar = new Com(typeof(Microsoft.VisualStudio.CommandBars.CommandBar));
            menuBar.On["get_Name"] = a => "MenuBar";
            menuBar.On["get_Controls"] = a => Controls(menuItems);
            var bars = new Com(typeof(Microsoft.VisualStudio.CommandBars.CommandBars));
            bars.On["get_Item"] = a => "MenuBar".Equals(a[0]) ? menuBar.Proxy : null;
            return bars.Proxy;
        }

        /// <summary>A menu's controls: enumerated, counted, and taken by 1-based index or caption.</summary>
        static object Controls(List<object> items)
        {
            var c = new Com(typeof(Microsoft.VisualStudio.CommandBars.CommandBarControls));
            c.On["GetEnumerator"] = a => items.ToList().GetEnumerator();
            c.On["get_Count"] = a => items.Count;
            c.On["get_Item"] = a => a[0] is string
                ? items.FirstOrDefault(i => ((Microsoft.VisualStudio.CommandBars.CommandBarControl)i).Caption == (string)a[0])
                : items[Convert.ToInt32(a[0]) - 1];
            return c.Proxy;
        }

        /// <summary>
        /// Builds (or cleans) a project as the solution build manager does: the project's buildable
        /// configuration runs the target and writes to the Build pane.
        /// </summary>
        public bool Build(ProjectNode project, string target)
        {
            var config = ((IXBEREX.ProjectManager.EVMERIAProjectNode)project).GetProjectConfig();
            IVsBuildableProjectCfg buildable;
            ErrorHandler.ThrowOnFailure(config.get_BuildableProjectCfg(out buildable));
            IVsOutputWindowPane pane = BuildPane.Com.As<IVsOutputWindowPane>();
            int hr = target == "Clean" ? buildable.StartClean(pane, 0) : buildable.StartBuild(pane, 0);
            return hr == VSConstants.S_OK;
        }
    }

    /// <summary>An output window pane: what the packages write shows on the host's stdout.</summary>
    sealed class Pane
    {
        public readonly Com Com = new Com(typeof(IVsOutputWindowPane));
        public string Name;
        public readonly System.Text.StringBuilder Text = new System.Text.StringBuilder();

        public Pane(string name)
        {
            Name = name;
            Com.On["OutputString"] = a => Write((string)a[0]);
            Com.On["OutputStringThreadSafe"] = a => Write((string)a[0]);
            // OutputTaskItemString(pszOutputString, nPriority, nCategory, pszSubcategory, nBitmap, pszFilename, nLineNum, pszTaskItemText)
            Com.On["OutputTaskItemString"] = a => Write((string)a[0]);
            Com.On["OutputTaskItemStringEx"] = a => Write((string)a[0]);
            Com.On["FlushToTaskList"] = a => VSConstants.S_OK;
            Com.On["Activate"] = a => VSConstants.S_OK;
            Com.On["Hide"] = a => VSConstants.S_OK;
            Com.On["Clear"] = a => { lock (Text) Text.Clear(); return VSConstants.S_OK; };
            Com.On["GetName"] = a => { a[0] = Name; return VSConstants.S_OK; };
            Com.On["SetName"] = a => { Name = (string)a[0]; return VSConstants.S_OK; };
        }

        int Write(string s)
        {
            lock (Text) Text.Append(s);
            foreach (string line in (s ?? "").TrimEnd('\r', '\n').Split('\n'))
                Shell.Say("[output:" + Name + "] " + line.TrimEnd('\r'));
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// A tool window frame: a WinForms form that shows the pane's window when the frame is shown.
    /// </summary>
    sealed class Frame
    {
        public readonly Com Com = new Com(typeof(IVsWindowFrame), typeof(IVsWindowFrame2));
        public readonly Guid Slot;
        public readonly IVsWindowPane Pane;
        public string Caption;
        public Form Form;
        readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public Frame(Shell shell, Guid slot, uint id, IVsWindowPane pane, string caption)
        {
            Slot = slot;
            Pane = pane;
            Caption = caption;
            Com.On["Show"] = a => Show();
            Com.On["ShowNoActivate"] = a => Show();
            Com.On["Hide"] = a => { if (Form != null) Form.Hide(); return VSConstants.S_OK; };
            Com.On["CloseFrame"] = a => { if (Form != null) Form.Close(); Form = null; return VSConstants.S_OK; };
            Com.On["IsVisible"] = a => Form != null && Form.Visible ? VSConstants.S_OK : VSConstants.S_FALSE;
            Com.On["IsOnScreen"] = a => { a[0] = Form != null && Form.Visible ? 1 : 0; return VSConstants.S_OK; };
            Com.On["SetProperty"] = a =>
            {
                properties[(int)a[0]] = a[1];
                if ((int)a[0] == (int)__VSFPROPID.VSFPROPID_Caption) SetCaption(a[1] as string);
                return VSConstants.S_OK;
            };
            Com.On["GetProperty"] = a =>
            {
                object v;
                if ((int)a[0] == (int)__VSFPROPID.VSFPROPID_Caption) v = Caption;
                else if ((int)a[0] == (int)__VSFPROPID.VSFPROPID_DocView) v = Pane;
                else properties.TryGetValue((int)a[0], out v);
                a[1] = v;
                return v == null ? VSConstants.E_FAIL : VSConstants.S_OK;
            };
            Com.On["SetGuidProperty"] = a => VSConstants.S_OK;
            Com.On["GetGuidProperty"] = a => { a[1] = (int)a[0] == (int)__VSFPROPID.VSFPROPID_GuidPersistenceSlot ? Slot : Guid.Empty; return VSConstants.S_OK; };
            Com.On["SetFramePos"] = a => VSConstants.S_OK;
            Com.On["Advise"] = a => { a[1] = 1u; return VSConstants.S_OK; };
            Com.On["Unadvise"] = a => VSConstants.S_OK;
            if (pane != null) pane.SetSite(shell);
        }

        void SetCaption(string caption)
        {
            Caption = caption;
            if (Form != null) Form.Text = caption;
        }

        /// <summary>The pane's WinForms window, as the frame hosts it.</summary>
        public Control Window
        {
            get
            {
                var tool = Pane as WindowPane;
                IWin32Window w = tool == null ? null : tool.Window;
                return w as Control ?? (w == null ? null : Control.FromHandle(w.Handle));
            }
        }

        /// <summary>The frame's form with the pane's window in it, both with their window handles.</summary>
        public void Create()
        {
            if (Form != null) return;
            Form = new Form { Text = Caption, Width = 480, Height = 360, ShowInTaskbar = false };
            Control c = Window;
            if (c != null)
            {
                c.Dock = DockStyle.Fill;
                Form.Controls.Add(c);
                IntPtr made = c.Handle;   // reading Handle makes the window
            }
        }

        int Show()
        {
            Create();
            Form.Show();
            Shell.Say("[window] " + Caption + " shown");
            return VSConstants.S_OK;
        }
    }
}
