/*
 * Hosts a Visual Studio package for embedded chip projects: Initialize registers the project
 * factory, loads toolchain settings, wires menu commands to click and BeforeQueryStatus handlers,
 * and subscribes a DebugHandler to debugger events. Most handlers find the startup project through
 * DTE, or use DebuggingProjectNode during a session. They branch on its "ProjectType" property,
 * HR32Bit or CPP against every other type, and then open tool windows or dialogs. State is shared
 * through debug_config, chip_config, compiler and the Utils.Instance singleton, whose DebugState
 * drives most visibility handlers. Memory refresh and reset set Utils.Instance.VirtualStep and
 * then raise StepInto, while chip and toolchain changes push new properties and paths into the
 * project and language services.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using WeldeLia;
using UserInterface;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Design;
using Microsoft.VisualStudio.CommandBars;
using EnvDTE;
using EnvDTE80;
using draleLia.iDebugger;
using draleLia.iDebugger32;
using draleLia.iDebugEngine;
using IXBEREX.HASMManager;
using IXBEREX.EvnoDex;
using Microsoft.Build.Utilities;
using System.Threading;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the 
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell.
    /// </summary>
    // This attribute tells the PkgDef creation utility (CreatePkgDef.exe) that this class is
    // a package.
    [PackageRegistration(UseManagedResourcesOnly = true)]
    
    // This attribute is used to register the informations needed to show the this package
    // in the Help/About dialog of Visual Studio.
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    
    // This attribute is needed to let the shell know that this package exposes some menus.
    [ProvideMenuResource("Menus.ctmenu", 1)]

    // This attribute registers a tool window exposed by this package.
    [ProvideToolWindow(typeof(SFRWindow), Orientation = ToolWindowOrientation.Bottom,
 Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 350, Width = 250, PositionX = 200, PositionY = 200)]
    [ProvideToolWindow(typeof(EEPROMWindow), Orientation = ToolWindowOrientation.Bottom,
 Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 300, Width = 480, PositionX = 200, PositionY = 200)]
    [ProvideToolWindow(typeof(MemoryWindow), Orientation = ToolWindowOrientation.Bottom,
 Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 350, Width = 250, PositionX = 200, PositionY = 200)]
    [ProvideToolWindow(typeof(RunClockWindow), Orientation = ToolWindowOrientation.Bottom,
 Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 280, Width = 260, PositionX = 200, PositionY = 200)]
    [ProvideToolWindow(typeof(DebugStateWindow), Orientation = ToolWindowOrientation.Bottom,
 Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 260, Width = 150, PositionX = 200, PositionY = 200)]
    [ProvideToolWindow(typeof(IntSFRWindow), Orientation = ToolWindowOrientation.Bottom,
 Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 350, Width = 250, PositionX = 200, PositionY = 200)]
    [ProvideToolWindow(typeof(UserCommandWindow), Orientation = ToolWindowOrientation.none,
 Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 350, Width = 250, PositionX = 200, PositionY = 200)]

    [ProvideOptionPage(typeof(OptionPage), "智能编辑选项", "通用", 101, 106, true)]

    [ProvideProjectFactory(typeof(EVMERIAProjectFactory), null, "HRIDE Project Files (*.hrccproj);*.hrccproj", "hrccproj", "hrccproj",
        @".\NullPath", LanguageVsTemplate = "HRIDE Project")]
    [ProvideProjectItem(typeof(EVMERIAProjectFactory), "EVMERIA Items", @".\NullPath", 100)]
    // Project specific extensions
    [ProvideObject(typeof(CompilePropertyPage))]
    [ProvideObject(typeof(GeneralPropertyPage))]
    [ProvideObject(typeof(DevicePropertyDesigner))]
    [ProvideObject(typeof(GeneralPropertyDesigner))]
    [ProvideObject(typeof(MemoryAssignmentDesigner))]
    [ProvideObject(typeof(DebugPropertyDesigner))]
    [Guid("ea8e419e-8074-409d-9b80-0b372760fc46")]
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1649:File name must match first type name", Justification = "Generic package class file name")]
    public sealed class ProjectManagerPackage : ProjectPackage
    {
        // Memory-assignment control that ReBindMemoryAssign refreshes after
        // SetMemoryAssignToDefault rewrites the memory properties. It stays null until something
        // assigns it, and the rebind is skipped while it is null.
        public MemoryAssignmentControl memory_assign;
        // Compile property page that RebindCompileProperties refreshes after a chip change on a
        // project that is not HR32Bit or CPP. The rebind is skipped while this is null.
        public CompilePropertyPage compile_page;
        // Created and loaded with ReadReg in Initialize. SetToolChain and ShowToolChains use it
        // without checking it, so neither may run before Initialize has finished.
        public ToolChainsManager toolchains_mgr = null;
        // Shared, mutable debug settings: chip name, config word, device type, RAM size, interrupt
        // and verify flags, and condition-break text. Many callbacks overwrite ChipName from the
        // project's "ChipType" before using it, so its value reflects whichever callback ran last.
        public Configuration.DebugConfig debug_config = new Configuration.DebugConfig();
        // Chip lookup tables: ChipFileDict, DeviceIDDict, GetChipInfo arrays read by position,
        // default config words, and usable-chip lists for each project type. GetChipInfo entries 0
        // and 1 are the ROM size in words and the RAM size in bytes.
        public Configuration.ChipConfig chip_config = new Configuration.ChipConfig();
        // Compiler options. Initialize copies three of its flags into the language service, and
        // SetToolChain sets its C, ASM and GCC paths and then reads GDBExe, GCCSysIncludes and
        // CIncludePath back from it.
        public Configuration.CompileOption compiler = new Configuration.CompileOption();
        // Receives debugger events once Initialize has advised it to IVsDebugger. The package
        // passes itself for both constructor arguments.
        public DebugHandler debug_handler;
        // Cookie returned by AdviseDebuggerEvents, which identifies the subscription made in
        // Initialize.
        private uint pdw_cookie;
        private System.Threading.Thread refresh_thread;
        // Project factory created and registered in Initialize; it is kept here so the package
        // holds a reference to the registered instance.
        public EVMERIAProjectFactory factory;
        // While true, ConfigBeforeQueryStatus disables the chip-config and chip-select commands,
        // in the same way a running or broken debug session does.
        public bool is_property_shown = false;
        // Project of the current debug session. Break-time and run-time handlers read its
        // properties directly, so it must be set whenever Utils.Instance.DebugState is break or
        // run.
        public EVMERIAProjectNode DebuggingProjectNode;
        
        // A nonzero value makes MemoryCallbackProc raise a RefreshMemory step instead of redrawing
        // the windows. MemoryCallbackProc resets it to 0 every time it runs.
        public int write_memory_flag = 0;

        // Matches one guarded include block in a header, captured whole as "include", with the
        // quoted header name captured as "h_file". For example, "#if X\r\n#include
        // \"chip.h\"\r\n#endif" gives h_file = chip.h. CopyWholeFolder uses it to merge HIC.H
        // files.
        private Regex h_reg = new Regex("(?<include>(#if[\\w\\s\\(\\)#]+\"(?<h_file>(\\w+\\.[hH]))\"[\\w\\s\\(\\)]+#endif))");

        // Win32 imports that ShowICD uses to surface the window of a program that is already
        // running.
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        // Device connection opened by ShowVoltage; every path through that method that does not
        // throw closes it before returning.
        private draleLia.iDebugger.DeviceStatus device_status;

        private DateTime virtual_step_delay;
        /// <summary>
        /// Default constructor of the package.
        /// Inside this method you can place any initialization code that does not require 
        /// any Visual Studio service because at this point the package object is created but 
        /// not sited yet inside Visual Studio environment. The place to do all the other 
        /// initialization is the Initialize method.
        /// </summary>
        public ProjectManagerPackage()
        {
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering constructor for: {0}", this.ToString()));
        }

        #region Package Members

        /// <summary>
        /// Initialisation of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialisation code that rely on services provided by VisualStudio.
        /// </summary>
        protected override void Initialize()
        {
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering Initialize() of: {0}", this.ToString()));
            // base.Initialize must run first, because the MPF setup it performs is what GetService
            // and RegisterProjectFactory below rely on.
            base.Initialize();

            // Add our command handlers for menu (commands must exist in the .vsct file)
            factory = new EVMERIAProjectFactory(this);
            // Registering the factory lets the shell create .hrccproj projects through it, as
            // declared by the ProvideProjectFactory attribute.
            RegisterProjectFactory(factory);

            // The toolchain manager reads its registry settings once, here; later toolchain
            // selection in SetToolChain works from what was loaded at this point.
            toolchains_mgr = new ToolChainsManager(this);
            toolchains_mgr.ReadReg();

            // If the menu command service is unavailable, no command below is registered and the
            // menu entries from the .vsct file get no handlers.
            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if ( null != mcs )
            {
                // Create the command for the menu items.
                CommandID menuCommandID;
                OleMenuCommand menuItem;

                // Create the tool window commands.
                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 256);
                menuItem = new OleMenuCommand(AboutItemCallback, menuCommandID);
                mcs.AddCommand( menuItem );

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 273);
                menuItem = new OleMenuCommand(HelpItemCallback, menuCommandID);
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 274);
                // The voltage command is shown only in design mode for projects that are neither
                // HR32Bit nor CPP, as SimulateItemBeforeQueryStatus decides.
                menuItem = new OleMenuCommand(ShowVoltage, menuCommandID);
                menuItem.BeforeQueryStatus += new EventHandler(this.SimulateItemBeforeQueryStatus);
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 275);
                menuItem = new OleMenuCommand(ShowDebugSetting, menuCommandID);
                menuItem.BeforeQueryStatus += new EventHandler(this.DebugSettingBeforeQueryStatus);
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 260);
                menuItem = new OleMenuCommand(EEPItemCallback, menuCommandID);
                menuItem.BeforeQueryStatus += this.EEPItemBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 258);
                // The update command has an empty click handler, and UpdateBeforeQueryStatus
                // always hides and disables it.
                menuItem = new OleMenuCommand(UpdateItemCallback, menuCommandID);
                menuItem.BeforeQueryStatus += this.UpdateBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 259);
                // Commands 259 and 272 share ConfigBeforeQueryStatus, so both are disabled
                // together during debugging or while is_property_shown is set.
                menuItem = new OleMenuCommand(ConfigItemCallback, menuCommandID);
                menuItem.BeforeQueryStatus += new EventHandler(this.ConfigBeforeQueryStatus);
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 272);
                menuItem = new OleMenuCommand(ChipSelectCallback, menuCommandID);
                menuItem.BeforeQueryStatus += new EventHandler(this.ConfigBeforeQueryStatus);
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 286);
                // The memory window command is shown only while debugging, in break or run, an
                // HR32Bit or CPP project.
                menuItem = new OleMenuCommand(ShowMemory, menuCommandID);
                menuItem.BeforeQueryStatus += this.DebugRomItemBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 257);
                menuItem = new OleMenuCommand(ShowSFR, menuCommandID);
                menuItem.BeforeQueryStatus += this.DebugItemBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 279);
                // ShowIntSFR is reachable only in break mode for HR32Bit or CPP projects.
                menuItem = new OleMenuCommand(ShowIntSFR, menuCommandID);
                menuItem.BeforeQueryStatus += this.IntSFRBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 263);
                menuItem = new OleMenuCommand(ShowImport, menuCommandID);
                menuItem.BeforeQueryStatus += this.DebugItemBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 262);
                menuItem = new OleMenuCommand(ShowExport, menuCommandID);
                menuItem.BeforeQueryStatus += this.DebugItemBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 261);
                menuItem = new OleMenuCommand(ShowRunClock, menuCommandID);
                menuItem.BeforeQueryStatus += this.RunClockBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 264);
                menuItem = new OleMenuCommand(ShowConnectSetting, menuCommandID);
                menuItem.BeforeQueryStatus += this.ConnectBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 265);
                menuItem = new OleMenuCommand(ShowConditionBreak, menuCommandID);
                menuItem.BeforeQueryStatus += this.ConditionBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 266);
                menuItem = new OleMenuCommand(ShowState, menuCommandID);
                menuItem.BeforeQueryStatus += this.DebugStateWindowBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 269);
                menuItem = new OleMenuCommand(DebugWithoutDownload, menuCommandID);
                menuItem.BeforeQueryStatus += this.DebugBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 270);
                menuItem = new OleMenuCommand(ResetDebug, menuCommandID);
                menuItem.BeforeQueryStatus += this.ResetBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 276);
                menuItem = new OleMenuCommand(ShowHR10M, menuCommandID);
                menuItem.BeforeQueryStatus += this.HR10MBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 282);
                menuItem = new OleMenuCommand(ShowLinkv2, menuCommandID);
                menuItem.BeforeQueryStatus += this.LinkBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 277);
                menuItem = new OleMenuCommand(ShowToolChains, menuCommandID);
                menuItem.BeforeQueryStatus += new EventHandler(this.ToolChainsBeforeQueryStatus);
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 280);
                // The project translator command has no status handler, so it keeps the default
                // state given by the .vsct file.
                menuItem = new OleMenuCommand(ShowProjectTranslater, menuCommandID);
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 281);
                menuItem = new OleMenuCommand(ShowOperateSetting, menuCommandID);
                // OperateSettingBeforeQueryStatus always hides this command, so ShowOperateSetting
                // is not reachable from this menu entry.
                menuItem.BeforeQueryStatus += this.OperateSettingBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 285);
                menuItem = new OleMenuCommand(ShowCommandWindow, menuCommandID);
                menuItem.BeforeQueryStatus += this.DebugItemBeforeQueryStatus;
                mcs.AddCommand(menuItem);

                menuCommandID = new CommandID(GuidList.guidProjectManagerCmdSet, 287);
                // The chip-import command is always visible and enabled, whatever the debug state.
                menuItem = new OleMenuCommand(ShowImportChipWindow, menuCommandID);
                menuItem.BeforeQueryStatus += this.BeforeQueryStatusAlwaysVisiable;
                mcs.AddCommand(menuItem);
            }
            // Created after the commands, so it exists before any debugger events are advised to
            // it below.
            debug_handler = new DebugHandler(this, this);

            IVsDebugger dbgsvc = GetService(typeof(IVsDebugger)) as IVsDebugger;
            if (dbgsvc != null)
            {
                // Both event callbacks are advised only when IVsDebugger is available; without it
                // the handler receives no debugger events.
                dbgsvc.AdviseDebugEventCallback(debug_handler);
                dbgsvc.AdviseDebuggerEvents(debug_handler, out pdw_cookie);
            }
            // The language service starts with the formatting, parser and member-list flags held
            // by the compiler options at load time.
            EVMERIALanguageService.SetCodeFormat(compiler.AutoFomrat);
            EVMERIALanguageService.SetParserSwitch(compiler.EnableParser);
            EVMERIALanguageService.SetDisplayMembers(compiler.DisplayMembers);
        }

        #endregion

        #region IVsPackage Members

        public override string ProductUserContext
        {
            // Returning null provides no help user context for this package.
            get { return null; }
        }

        #endregion
        #region tool windows\menu's callbacks

        private void ShowMemory(object sender, EventArgs e)
        {
            // Masking out the Edit-and-Continue bits leaves the plain mode, so a running session
            // compares equal to DBGMODE_Run. Because DebuggingProjectNode.Site is used here, this
            // command needs an active debug project.
            DBGMODE dbgMode = (VsShellUtilities.GetDebugMode(DebuggingProjectNode.Site)) & ~DBGMODE.DBGMODE_EncMask;
            MemoryWindow window = FindToolWindow(typeof(MemoryWindow), 0, true) as MemoryWindow;
            // The hex data and file path are reset before the frame is shown, so the window starts
            // without a loaded file.
            window.SetHexData();
            window.SetHexFile("");
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(windowFrame.Show());
            // The current page is loaded once on show. Periodic refresh is started only when the
            // target is running, since in break mode the memory does not change on its own.
            window.RefreshCurrentPageData();
            if (dbgMode == DBGMODE.DBGMODE_Run)
            {
                window.StartRefresh();
            }
        }
        private void ShowSFR(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = DebuggingProjectNode;
            // Projects that are neither HR32Bit nor CPP use the generic SFRWindow, filled from the
            // chip file. HR32Bit and CPP projects use the peripheral-based IntSFRWindow.
            if (project.GetProjectProperty("ProjectType") != "HR32Bit" && project.GetProjectProperty("ProjectType") != "CPP")
            {
                SFRWindow window = FindToolWindow(typeof(SFRWindow), 0, true) as SFRWindow;
                // The chip definition file is looked up by the current debug chip name. The window
                // then gets length 2 here, while ShowIntSFR uses 8 for the same window type.
                window.SetFilePath(chip_config.ChipFileDict[debug_config.ChipName]);
                
                window.SetLength(2);
                window.SetCaption(Resources.SFRTitle);
                window.SetEditable(true);
                window.SetDevice(debug_config.DeviceType);
                if ((null == window) || (null == window.Frame))
                {
                    throw new NotSupportedException(Resources.CanNotCreateWindow);
                }
                IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
                // Refresh runs before Show, so the frame opens with current register values.
                window.Refresh();
                ErrorHandler.ThrowOnFailure(windowFrame.Show());
            }
            else
            {
                // The project's "Peripherals" property, a ';'-separated list, is split into
                // selected_peripherals. An empty or missing property gives an empty list.
                string peris = project.GetProjectProperty("Peripherals", true);
                List<string> selected_peripherals = new List<string>();
                if (peris != null && peris != "")
                {
                    selected_peripherals.AddRange(peris.Split(';'));
                }
                // The peripheral description comes from the chip configuration for the current
                // chip and is handed to the window together with the project node.
                string peripherals = chip_config.GetPeripherals(debug_config.ChipName);
                IntSFRWindow window = FindToolWindow(typeof(IntSFRWindow), 0, true) as IntSFRWindow;
                window.SetProjectNode(project);
                window.SetPeripherals(peripherals);
                window.SetEdit(true);
                if ((null == window) || (null == window.Frame))
                {
                    throw new NotSupportedException(Resources.CanNotCreateWindow);
                }
                IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
                ErrorHandler.ThrowOnFailure(windowFrame.Show());
            }
        }
        private void ShowIntSFR(object sender, EventArgs e)
        {
            // Uses the same SFRWindow type as ShowSFR, with a different caption and a register
            // length of 8, and is also filled from the chip file of the current chip.
            SFRWindow window = FindToolWindow(typeof(SFRWindow), 0, true) as SFRWindow;
            window.SetCaption(Resources.IntSFR);
            window.SetFilePath(chip_config.ChipFileDict[debug_config.ChipName]);
            window.SetLength(8);
            window.SetEditable(true);
            window.SetDevice(debug_config.DeviceType);
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            window.Refresh();
            ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }
        private void ShowState(object sender, EventArgs e)
        {
            DebugStateWindow window = FindToolWindow(typeof(DebugStateWindow), 0, true) as DebugStateWindow;
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(windowFrame.Show());
            // Refresh runs after Show, so the state window loads values once its frame exists.
            if (window != null)
            {
                window.Refresh();
            }
        }
        private void ShowCommandWindow(object sender, EventArgs e)
        {
            UserCommandWindow window = FindToolWindow(typeof(UserCommandWindow), 0, true) as UserCommandWindow;
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }
        private void ShowRunClock(object sender, EventArgs e)
        {
            // The run clock window needs no setup, and its frame is only created and shown.
            ToolWindowPane window = this.FindToolWindow(typeof(RunClockWindow), 0, true);
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }
        #endregion
        #region menu item callbacks

        private void AboutItemCallback(object sender, EventArgs e)
        {
            // Shows the about box modally, with the package window as context.
            UserInterface.AboutBox box = new UserInterface.AboutBox();
            box.ShowDialog();
        }

        private void HelpItemCallback(object sender, EventArgs e)
        {
            // Opens a file picker in the Docs folder next to the running executable. The chosen
            // file is started through Process, so the program registered for its type opens it.
            OpenFileDialog fd = new OpenFileDialog();
            fd.Filter = "pdf files (*.pdf)|*.pdf|All files (*.*)|*.*";
            string filepath = Application.ExecutablePath;
            filepath = Path.Combine(Path.GetDirectoryName(filepath), @"Docs");
            fd.InitialDirectory = filepath;
            fd.RestoreDirectory = true;
            fd.Multiselect = false;
            // CheckFileExists is the dialog option, true by default, which makes the dialog refuse
            // names of files that do not exist.
            if (fd.ShowDialog() == DialogResult.OK && fd.CheckFileExists)
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = fd.FileName;

                p.Start();
            }
        }

        private void ShowImport(object sender, EventArgs e)
        {
            // Without a debug project there is nothing to fill, so the command does nothing.
            if (DebuggingProjectNode == null)
            {
                return;
            }
            // HR32Bit and CPP projects fill RAM at the project's GCC RAM address. Other project
            // types fill from address 0 over the chip's RAM size.
            if (DebuggingProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || DebuggingProjectNode.GetProjectProperty("ProjectType") == "CPP")
            {
                string sram = DebuggingProjectNode.GetProjectProperty("GCCRamSize");
                string sram_addr = DebuggingProjectNode.GetProjectProperty("GCCRamAddress");
                int xram, xram_addr;
                // With no "GCCRamAddress" set, the RAM starts at 0x20000000 and its size is the
                // chip's RAM entry, read as decimal. Otherwise both the address and the size come
                // from project properties written in hexadecimal.
                if (sram_addr == null || sram_addr == "")
                {
                    xram_addr = 0x20000000;
                    string[] comb=chip_config.GetChipInfo(debug_config.ChipName);
                    xram = Convert.ToInt32(comb[1]);
                }
                else
                {
                    xram_addr = Convert.ToInt32(sram_addr, 16);
                    xram = Convert.ToInt32(sram, 16);
                }
                FillRam dlg = new FillRam(2);
                dlg.start_addr = xram_addr;
                dlg.fill_range = xram;
                // max_addr is the last byte of the range. For example, start 0x20000000 with 4096
                // bytes gives 0x20000FFF.
                dlg.max_addr = xram_addr + xram - 1;
                dlg.SetRange();
                DialogResult answer = dlg.ShowDialog();
                if (answer == DialogResult.OK)
                {
                    // On OK, RefreshMemory raises a virtual step so that the debugger views show
                    // the filled values.
                    RefreshMemory();
                }
            }
            else
            {
                FillRam dlg = new FillRam(1);
                dlg.start_addr = 0;
                // The chip-info lookup runs twice. For a RAM size of 256 the dialog covers
                // addresses 0 through 255.
                dlg.fill_range = Convert.ToInt32(chip_config.GetChipInfo(debug_config.ChipName)[1]);
                dlg.max_addr = Convert.ToInt32(chip_config.GetChipInfo(debug_config.ChipName)[1]) - 1;
                dlg.SetRange();
                DialogResult answer = dlg.ShowDialog();
                if (answer == DialogResult.OK)
                {
                    RefreshMemory();
                }
            }
        }

        private void ShowExport(object sender, EventArgs e)
        {
            if (DebuggingProjectNode == null)
            {
                return;
            }
            string filepath;
            // The export goes to saveram.txt inside the project's "TargetPath"; a missing property
            // counts as an empty path.
            string d_path = DebuggingProjectNode.GetProjectProperty("TargetPath");
            if (d_path == null)
            {
                d_path = "";
            }
            // A path containing ':' counts as absolute. Anything else is joined to the project
            // folder; for example "bin\Debug" becomes ProjectFolder\bin\Debug\saveram.txt once the
            // trailing backslash is added.
            if (d_path.Contains(":"))
            {
                filepath = d_path;
            }
            else
            {
                filepath = DebuggingProjectNode.ProjectFolder + "\\" + d_path;
            }
            if (filepath[filepath.Length - 1] != '\\')
            {
                filepath += '\\';
            }
            filepath += "saveram.txt";
            if (DebuggingProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || DebuggingProjectNode.GetProjectProperty("ProjectType") == "CPP")
            {
                string srom = DebuggingProjectNode.GetProjectProperty("GCCRomSize");
                string sram = DebuggingProjectNode.GetProjectProperty("GCCRamSize");
                string srom_addr = DebuggingProjectNode.GetProjectProperty("GCCRomAddress");
                string sram_addr = DebuggingProjectNode.GetProjectProperty("GCCRamAddress");
                
                int xram, xram_addr, xrom_addr, xrom;
                // Without a custom RAM address, the defaults are RAM at 0x20000000 and ROM at 0.
                // The ROM size is the chip's word count times 2, giving bytes; for example 8192
                // words gives 16384.
                if (sram_addr == null || sram_addr == "")
                {
                    xram_addr = 0x20000000;
                    xrom_addr = 0;
                    string[] comb = chip_config.GetChipInfo(debug_config.ChipName);
                    xram = Convert.ToInt32(comb[1]);
                    xrom = Convert.ToInt32(comb[0]) * 2;
                }
                else
                {
                    xram_addr = Convert.ToInt32(sram_addr, 16);
                    xrom_addr = Convert.ToInt32(srom_addr, 16);
                    xram = Convert.ToInt32(sram, 16);
                    xrom = Convert.ToInt32(srom, 16);
                }
                // MaxAddr is the higher end of the ROM and RAM ranges. For example, RAM 0x20000000
                // + 0x1000 against ROM 0 + 0x4000 gives 0x20001000, while Range covers only the
                // RAM size.
                int max_addr = Math.Max(xram_addr + xram, xrom_addr + xrom);
                ExportRam dlg = new ExportRam(2);
                dlg.SetFilepath(filepath);
                dlg.MaxAddr = max_addr;
                dlg.Range = xram;
                dlg.ShowDialog();
            }
            else
            {
                ExportRam dlg = new ExportRam(1);
                dlg.SetFilepath(filepath);
                // For types other than HR32Bit and CPP, both the upper address and the range are
                // the configured RAM size, so the export starts at 0.
                dlg.MaxAddr = debug_config.RamSize;
                dlg.Range = debug_config.RamSize;
                dlg.ShowDialog();
            }
        }

        private void EEPItemCallback(object sender, EventArgs e)
        {
            EEPROMWindow window = FindToolWindow(typeof(EEPROMWindow), 0, true) as EEPROMWindow;
            // Symbols and data are loaded into the EEPROM window before its frame is shown.
            window.SetSymbol();
            window.SetData();
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }

        private void UpdateItemCallback(object sender, EventArgs e)
        {
        }

        private void ShowConnectSetting(object sender, EventArgs e)
        {
            // Device enumeration uses metadata from the startup project's configuration 0. This
            // handler is reached only when ConnectBeforeQueryStatus has found a startup project.
            EVMERIAProjectNode project = GetStartUpProject();
            Metadata data = project.GetProjectConfig().GenMetadata(0);
            DeviceInfo[] list = null;
            // GetDeviceInfos returns 0 on success. The dialog opens only when at least one device
            // is listed, and otherwise the command does nothing.
            if (Utils.Instance.GetDeviceInfos(data, ref list) == 0 && list.Length > 0)
            {
                ConnectSetting dlg = new ConnectSetting();
                foreach (DeviceInfo info in list)
                {
                    dlg.AddItem(info.Name);
                }
                bool find=false;
                if (Utils.Instance.ConnectedDeviceInfo != null)
                {
                    foreach (DeviceInfo val in list)
                    {
                        if (Utils.Instance.ConnectedDeviceInfo.Name == val.Name)
                        {
                            find = true;
                            break;
                        }
                    }
                }
                // The currently connected device is preselected if its name is still in the list;
                // otherwise the first entry is selected.
                if (find)
                {
                    dlg.SetSelectedItem(Utils.Instance.ConnectedDeviceInfo.Name);
                }
                else
                {
                    dlg.SetSelectedItem(0);
                }
                DialogResult result = dlg.ShowDialog();
                if (result == DialogResult.OK)
                {
                    // On OK the first listed device whose name equals the selection becomes
                    // Utils.Instance.ConnectedDeviceInfo, which is shared with the debugger code.
                    foreach (DeviceInfo val in list)
                    {
                        if (val.Name == dlg.Selected)
                        {
                            Utils.Instance.ConnectedDeviceInfo = val;
                            break;
                        }
                    }
                }
            }
        }
        
        private void ConfigItemCallback(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = GetStartUpProject();
            if (project == null)
            {
                MessageBox.Show(Resources.NoStartupProject);
                return;
            }
            string cur_chip = project.GetProjectProperty("ChipType");
            // A missing "ChipType" or the placeholder "$defaultchip$" falls back to the first
            // usable chip for the project type. The same rule appears in ChipSelectCallback and
            // ShowDebugSetting.
            if (cur_chip == null || cur_chip == "$defaultchip$")
            {
                debug_config.ChipName = chip_config.GetUsefulChips(project.GetProjectProperty("ProjectType", false))[0];
            }
            else
            {
                debug_config.ChipName = cur_chip;
            }
            ConfigDialog dlg;
            // The crystal value stored in the project seeds the dialog, and an empty string is
            // used when none is stored.
            string cry = project.GetProjectProperty("Crystal");
            if (cry != null)
            {
                dlg = new ConfigDialog(false, cry);
            }
            else
            {
                dlg = new ConfigDialog(false, "");
            }
            dlg.SetChip(debug_config.ChipName, chip_config);

            dlg.Text = debug_config.ChipName;
            string configWord = project.GetProjectProperty("ChipConfig", false);
            // A missing, empty or "$defaultconfig$" config word is replaced by the chip's default
            // config word before it is loaded into the dialog.
            if (configWord == null || configWord == "$defaultconfig$" || configWord=="")
            {
                debug_config.ChipConfig = chip_config.GetDefaultConfig(debug_config.ChipName);
            }
            else
            {
                debug_config.ChipConfig = configWord;
            }
            // If the stored config word cannot be applied, the chip default is used instead. The
            // dialog's current ConfigWord is written back to the project, a message reports that
            // the config word was reset, and the default is loaded into the dialog.
            try
            {
                dlg.SetProperties(debug_config.ChipConfig);
            }
            catch
            {
                debug_config.ChipConfig = chip_config.GetDefaultConfig(debug_config.ChipName);
                project.SetProjectProperty("ChipConfig", dlg.ConfigWord);
                MessageBox.Show("项目配置字异常，恢复默认配置字");
                dlg.SetProperties(debug_config.ChipConfig);
            }
            
            dlg.MoveToCenter();
            dlg.ShowDialog();
            // Changes are stored only when the dialog set its save flag. Both the config word and
            // the crystal value are then written to the project and to debug_config.
            if (dlg.save)
            {
                debug_config.ChipConfig = dlg.ConfigWord;
                project.SetProjectProperty("ChipConfig", dlg.ConfigWord);
                project.SetProjectProperty("Crystal", dlg.crystal_value);
            }
        }

        private void ChipSelectCallback(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = GetStartUpProject();
            if (project == null)
            {
                MessageBox.Show(Resources.NoStartupProject);
                return;
            }
            string cur_chip = project.GetProjectProperty("ChipType");
            if (cur_chip == null || cur_chip == "$defaultchip$")
            {
                // The default chip is resolved as in ConfigItemCallback, so the selection dialog
                // opens on the effective current chip.
                debug_config.ChipName = chip_config.GetUsefulChips(project.GetProjectProperty("ProjectType"))[0];
            }
            else
            {
                debug_config.ChipName = cur_chip;
            }
            DeviceSelect dlg = new DeviceSelect(debug_config.ChipName, project.GetProjectProperty("ProjectType"));
            dlg.StartPosition = FormStartPosition.CenterScreen;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Nothing changes when the same chip is chosen again. A different chip triggers
                // the full reset sequence below.
                if (debug_config.ChipName != dlg.CurChip)
                {
                    try
                    {
                        // If assigning the new chip name throws, the message is shown and the
                        // project is left untouched.
                        debug_config.ChipName = dlg.CurChip;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        return;
                    }
                    // The config word falls back to the new chip's default. The project is cleaned
                    // before its chip properties change, so no build output from the old chip
                    // remains.
                    debug_config.ChipConfig = chip_config.GetDefaultConfig(dlg.CurChip);
                    project.Clean();
                    project.SetProjectProperty("ChipType", dlg.CurChip);
                    project.SetProjectProperty("ChipConfig", debug_config.ChipConfig);
                    // HR32Bit and CPP projects get their ROM and RAM layout reset for the new
                    // chip; other types only rebind the compile page.
                    if (project.GetProjectProperty("ProjectType") == "HR32Bit" || project.GetProjectProperty("ProjectType") == "CPP")
                    {
                        SetMemoryAssignToDefault(project);
                    }
                    else
                    {
                        RebindCompileProperties();
                    }
                    // Macros and file processing are updated from the new chip name last, after
                    // all project properties are written.
                    project.SetMacro(debug_config.ChipName);
                    project.SetFileProcessor(debug_config.ChipName);
                }
            }
        }

        private void ShowConditionBreak(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = GetStartUpProject();
            if (project == null)
            {
                return;
            }
            // The stored condition, or an empty string, is placed in debug_config before the form
            // opens. On OK, the value left in debug_config.ConditionBreak is saved to the project.
            string condition = project.GetProjectProperty("ConditionBreak", false);
            if (condition != null && condition != "")
            {
                debug_config.ConditionBreak = condition;
            }
            else
            {
                debug_config.ConditionBreak = "";
            }
            ConditionBreakpointForm dlg = new ConditionBreakpointForm();
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                project.SetProjectProperty("ConditionBreak", debug_config.ConditionBreak);
            }
        }
        #endregion

        // Shows the command only in break mode with a startup project. It is shared by the SFR,
        // import, export and command-window commands.
        private void DebugItemBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    item.Visible = false;
                    item.Enabled = false;
                    return;
                }
                else if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK)
                {
                    item.Visible = true;
                    item.Enabled = true;
                }
                else
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
            }
        }
        // The memory command is shown in break or run mode, but only when the debugged project is
        // HR32Bit or CPP.
        private void DebugRomItemBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    item.Visible = false;
                    item.Enabled = false;
                    return;
                }
                else if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK || Utils.Instance.DebugState==VsDebugState.DEBUG_MODE_RUN)
                {
                    if (DebuggingProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || DebuggingProjectNode.GetProjectProperty("ProjectType") == "CPP")
                    {
                        item.Visible = true;
                        item.Enabled = true;
                    }
                    else
                    {
                        item.Visible = false;
                        item.Enabled = false;
                    }
                }
                else
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
            }
        }
        // This is the reverse of IntSFRBeforeQueryStatus: in break mode the state window is
        // offered only for project types other than HR32Bit and CPP.
        private void DebugStateWindowBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    item.Visible = false;
                    item.Enabled = false;
                    return;
                }
                else if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK)
                {
                    if (DebuggingProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || DebuggingProjectNode.GetProjectProperty("ProjectType") == "CPP")
                    {
                        item.Visible = false;
                        item.Enabled = false;
                    }
                    else
                    {
                        item.Visible = true;
                        item.Enabled = true;
                    }
                }
                else
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
            }
        }
        // In break mode the interrupt-SFR command is offered only for HR32Bit and CPP projects; in
        // any other mode it is hidden.
        private void IntSFRBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    item.Visible = false;
                    item.Enabled = false;
                    return;
                }
                else if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK)
                {
                    if (DebuggingProjectNode.GetProjectProperty("ProjectType") != "HR32Bit" && DebuggingProjectNode.GetProjectProperty("ProjectType") != "CPP")
                    {
                        item.Visible = false;
                        item.Enabled = false;
                    }
                    else
                    {
                        item.Visible = true;
                        item.Enabled = true;
                    }
                }
                else
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
            }
        }
        // The debug settings command is hidden in run and break modes for every project type. In
        // design mode it is shown only for HR32Bit or CPP projects whose "DebugTool" is "ESLink"
        // or "HRLink".
        private void DebugSettingBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    item.Enabled = false;
                    item.Visible = false;
                    return;
                }
                else if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_RUN)
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
                else if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK)
                {
                    if (DebuggingProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || DebuggingProjectNode.GetProjectProperty("ProjectType") == "CPP")
                    {
                        item.Visible = false;
                        item.Enabled = false;
                    }
                    else
                    {
                        item.Enabled = false;
                        item.Visible = false;
                    }
                }
                else
                {
                    if (project.GetProjectProperty("ProjectType") == "HR32Bit" || project.GetProjectProperty("ProjectType") == "CPP")
                    {
                        string tool = project.GetProjectProperty("DebugTool");
                        if (tool != null && (tool == "ESLink" || tool == "HRLink"))
                        {
                            item.Visible = true;
                            item.Enabled = true;
                        }
                        else
                        {
                            item.Visible = false;
                            item.Enabled = false;
                        }
                    }
                    else
                    {
                        item.Enabled = false;
                        item.Visible = false;
                    }
                }
            }
        }
        // The voltage command is hidden for HR32Bit and CPP projects and otherwise shown only in
        // design mode.
        private void SimulateItemBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    item.Enabled = false;
                    item.Visible = false;
                    return;
                }
                if (project.GetProjectProperty("ProjectType") == "HR32Bit" || project.GetProjectProperty("ProjectType") == "CPP")
                {
                    item.Enabled = false;
                    item.Visible = false;
                    return;
                }
                DTE dte = GetService(typeof(DTE)) as DTE;
                if (Utils.Instance.DebugState != VsDebugState.DEBUG_MODE_DESIGN)
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
                else
                {
                    item.Visible = true;
                    item.Enabled = true;
                }
            }
        }
        // The run clock command is shown outside design mode, and only for device types 512, 1281
        // and 1539 in debug_config.
        private void RunClockBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                DTE dte = GetService(typeof(DTE)) as DTE;
                if (Utils.Instance.DebugState != VsDebugState.DEBUG_MODE_DESIGN
                    && (debug_config.DeviceType == 512
                    || debug_config.DeviceType == 1281
                    || debug_config.DeviceType == 1539))
                {
                    item.Visible = true;
                    item.Enabled = true;
                }
                else
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
            }
        }
        // Always hides and disables the operation-setting command.
        private void OperateSettingBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                item.Visible = false;
                item.Enabled = false;
            }
        }
        // During break or run the EEPROM command is always visible. It is enabled only when the
        // chip has EEPROM and EEPInfo.candebug equals 1.
        private void EEPItemBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                DTE dte = GetService(typeof(DTE)) as DTE;
                if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK || Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_RUN)
                {
                    item.Visible = true;
                    if (debug_config.HasEEP)
                    {
                        if (debug_config.EEPInfo.candebug == 1)
                        {
                            item.Enabled = true;
                        }
                        else
                        {
                            item.Enabled = false;
                        }
                    }
                    else
                    {
                        item.Enabled = false;
                    }
                }
                else
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
            }
        }
        // Always hides and disables the update command.
        private void UpdateBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                item.Enabled = false;
                item.Visible = false;
            }
        }
        // The connect command is hidden when there is no startup project and during break or run,
        // and shown otherwise.
        private void ConnectBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            EVMERIAProjectNode project = GetStartUpProject();
            if (project == null)
            {
                item.Visible = false;
                item.Enabled = false;
                return;
            }
            if (item != null)
            {
                DTE dte = GetService(typeof(DTE)) as DTE;
                if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK || Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_RUN)
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
                else
                {
                    item.Visible = true;
                    item.Enabled = true;
                }
            }
        }
        // Used for commands that should be available in every state.
        private void BeforeQueryStatusAlwaysVisiable(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                item.Visible = true;
                item.Enabled = true;
            }
        }
        // The burner launcher is hidden while a debug session is in break or run, and shown
        // otherwise.
        private void HR10MBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                DTE dte = GetService(typeof(DTE)) as DTE;
                if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK || Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_RUN)
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
                else
                {
                    item.Visible = true;
                    item.Enabled = true;
                }
            }
        }
        // Same rule as HR10MBeforeQueryStatus, applied to the ESLink2 launcher.
        private void LinkBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                DTE dte = GetService(typeof(DTE)) as DTE;
                if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK || Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_RUN)
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
                else
                {
                    item.Visible = true;
                    item.Enabled = true;
                }
            }
        }
        // Only Enabled is changed here, so these commands remain visible but greyed out without a
        // startup project, during debugging, or while is_property_shown is true.
        private void ConfigBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if(item!=null)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    item.Enabled = false;
                    return;
                }
                DTE dte = GetService(typeof(DTE)) as DTE;
                if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK || Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_RUN || is_property_shown)
                {
                    item.Enabled = false;
                }
                else
                {
                    item.Enabled = true;
                }
            }
        }
        // Hides the command for "EVMERIALib" projects. The mode check reads DTE's
        // Debugger.CurrentMode instead of Utils.Instance.DebugState, so the command is offered
        // only when the IDE is in design mode.
        private void DebugBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null || project.GetProjectProperty("ProjectType") == "EVMERIALib")
                {
                    item.Visible = false;
                    item.Enabled = false;
                    return;
                }
                DTE dte = GetService(typeof(DTE)) as DTE;
                if (dte.Debugger.CurrentMode == dbgDebugMode.dbgDesignMode)
                {
                    item.Enabled = true;
                    item.Visible = true;
                }
                else
                {
                    item.Enabled = false;
                    item.Visible = false;
                }
            }
        }
        // The reset command is offered only in break mode, when a StepInto can be raised.
        private void ResetBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK)
                {
                    item.Visible = true;
                    item.Enabled = true;
                }
                else
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
            }
        }
        // Sets Enabled on a registered command and returns false if no command with that id
        // exists. For commands with a BeforeQueryStatus handler, the next status query sets
        // Enabled again.
        public bool EnableCommand(int cmdID, bool flag)
        {
            bool ret = false;
            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            CommandID id = new CommandID(GuidList.guidProjectManagerCmdSet, cmdID);
            MenuCommand cmd = mcs.FindCommand(id);
            if (cmd != null)
            {
                cmd.Enabled = flag;
                ret = true;
            }
            return ret;
        }
        // The same lookup as EnableCommand, applied to Visible.
        public bool VisibleCommand(int cmdID, bool flag)
        {
            bool ret = false;
            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            CommandID id = new CommandID(GuidList.guidProjectManagerCmdSet, cmdID);
            MenuCommand cmd = mcs.FindCommand(id);
            if (cmd != null)
            {
                cmd.Visible = flag;
                ret = true;
            }
            return ret;
        }
        // Reads the solution's "StartupProject" property and returns the project with that name,
        // cast to EVMERIAProjectNode. It returns null for an empty value, when no project matches,
        // or when the match is another node type. Any exception, including one from a project that
        // is not an OAProject, also gives null.
        public EVMERIAProjectNode GetStartUpProject()
        {
            EVMERIAProjectNode ret;
            try
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                string startupProjectValue = dte.Solution.Properties.Item("StartupProject").Value as string;
                if (startupProjectValue == "")
                {
                    return null;
                }
                foreach (Project p in dte.Solution.Projects)
                {
                    if (p.Name == startupProjectValue)
                    {
                        OAProject OAProj = p as OAProject;
                        return OAProj.Project as EVMERIAProjectNode;
                    }
                }
                ret = null;
            }
            catch (Exception)
            {
                ret = null;
            }
            return ret;
        }
        private void ShowDebugSetting(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = GetStartUpProject();
            if (project == null)
            {
                return;
            }
            // In break mode the dialog edits the debugged project and also sends the new flags to
            // the live debug process. HR32Bit and CPP projects in other modes use the probe
            // dialog, and all remaining types only update the project.
            if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK)
            {
                project = DebuggingProjectNode;
                string cur_chip = project.GetProjectProperty("ChipType");
                if (cur_chip == null || cur_chip == "$defaultchip$")
                {
                    debug_config.ChipName = chip_config.GetUsefulChips(project.GetProjectProperty("ProjectType", false))[0];
                }
                else
                {
                    debug_config.ChipName = cur_chip;
                }
                DebugSetting dlg = new DebugSetting();
                // A missing "DebugInterrupt" counts as true, while a missing "VerifyAfterDownload"
                // counts as false.
                string isInt = project.GetProjectProperty("DebugInterrupt", false);
                if (isInt == null || isInt == "true")
                {
                    dlg.IsInterrupt = true;
                }
                else
                {
                    dlg.IsInterrupt = false;
                }
                string verify = project.GetProjectProperty("VerifyAfterDownload", false);
                if (verify == null || verify == "false")
                {
                    dlg.IsVerify = false;
                }
                else
                {
                    dlg.IsVerify = true;
                }
                dlg.SetCheckBox();
                dlg.SetInterrupt();
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // The chosen interrupt and verify flags are packed into Metadata and passed to
                    // Utils.Instance.IDebugProcess, so they take effect in the running session as
                    // well as in the project.
                    Metadata data = new Metadata();
                    if (dlg.IsInterrupt)
                    {
                        debug_config.DebugInterrupt = true;
                        project.SetProjectProperty("DebugInterrupt", "true");
                    }
                    else
                    {
                        debug_config.DebugInterrupt = false;
                        project.SetProjectProperty("DebugInterrupt", "false");
                    }
                    data.SetMetadata("DebugInterrupt", debug_config.DebugInterrupt);
                    debug_config.VerifyAfterDownload = dlg.IsVerify;
                    if (dlg.IsVerify)
                    {
                        project.SetProjectProperty("VerifyAfterDownload", "true");
                    }
                    else
                    {
                        project.SetProjectProperty("VerifyAfterDownload", "false");
                    }
                    data.SetMetadata("VerifyAfterDownload", debug_config.VerifyAfterDownload);
                    Utils.Instance.IDebugProcess.SetMetadata(data);
                }
            }
            else if (project.GetProjectProperty("ProjectType") == "HR32Bit" || project.GetProjectProperty("ProjectType") == "CPP")
            {
                // The device status object is built from the LinkServer.exe path under the
                // configured start-up folder. finally closes it whether the dialog succeeds, fails
                // or throws.
                string dllPath = Path.Combine(debug_config.StartUpPath, @"Extensions\Application\LinkServer.exe");
                draleLia.iDebugger32.DeviceStatus dev_status = new draleLia.iDebugger32.DeviceStatus(dllPath);
                try
                {
                    bool reset_been_set = false;
                    // A non-empty "ResetFunc" means reset-to-main is on. After the dialog closes,
                    // the checkbox state is written back as "main" or an empty string, whatever
                    // button was used to close it.
                    string reset_func=project.GetProjectProperty("ResetFunc");
                    if (reset_func == null || reset_func == "")
                    {
                        reset_been_set = false;
                    }
                    else
                    {
                        reset_been_set = true;
                    }
                    DebugSettingGCC dlg = new DebugSettingGCC(reset_been_set, dev_status);
                    if (dlg.InitData())
                    {
                        dlg.ShowDialog();
                        reset_been_set = dlg.ResetToMainCheck.Checked;
                        if (reset_been_set)
                        {
                            project.SetProjectProperty("ResetFunc", "main");
                        }
                        else
                        {
                            project.SetProjectProperty("ResetFunc", "");
                        }
                    }
                    else
                    {
                        // InitData returning false means the probe could not be reached, so a
                        // connection-failed message is shown instead of the dialog. Exceptions
                        // inside this block are swallowed.
                        MessageBox.Show(Resources.ConnectFailed);
                    }
                }
                catch
                {
                }
                finally
                {
                    dev_status.Close();
                }
            }
            else
            {
                // Design-mode path for types other than HR32Bit and CPP: the same dialog as in
                // break mode, but results go only to debug_config and the project, not to a debug
                // process.
                string cur_chip = project.GetProjectProperty("ChipType");
                if (cur_chip == null || cur_chip == "$defaultchip$")
                {
                    debug_config.ChipName = chip_config.GetUsefulChips(project.GetProjectProperty("ProjectType", false))[0];
                }
                else
                {
                    debug_config.ChipName = cur_chip;
                }
                DebugSetting dlg = new DebugSetting();
                string isInt = project.GetProjectProperty("DebugInterrupt", false);
                if (isInt == null || isInt == "true")
                {
                    dlg.IsInterrupt = true;
                }
                else
                {
                    dlg.IsInterrupt = false;
                }
                string verify = project.GetProjectProperty("VerifyAfterDownload", false);
                if (verify == null || verify == "false")
                {
                    dlg.IsVerify = false;
                }
                else
                {
                    dlg.IsVerify = true;
                }
                dlg.SetCheckBox();
                dlg.SetInterrupt();
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    if (dlg.IsInterrupt)
                    {
                        debug_config.DebugInterrupt = true;
                        project.SetProjectProperty("DebugInterrupt", "true");
                    }
                    else
                    {
                        debug_config.DebugInterrupt = false;
                        project.SetProjectProperty("DebugInterrupt", "false");
                    }
                    debug_config.VerifyAfterDownload = dlg.IsVerify;
                    if (dlg.IsVerify)
                    {
                        project.SetProjectProperty("VerifyAfterDownload", "true");
                    }
                    else
                    {
                        project.SetProjectProperty("VerifyAfterDownload", "false");
                    }
                }
            }
        }
        private void DebugWithoutDownload(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = GetStartUpProject();
            if (project != null)
            {
                // The startup project itself starts a debug session without downloading.
                project.StartDebugWithoutDownload();
            }
        }
        private void DownloadHex(object sender, EventArgs e)
        {
        }
        private void ResetDebug(object sender, EventArgs e)
        {
            // VirtualStep is set on the shared Utils.Instance before the standard StepInto command
            // is raised, so the value is already in place when the step is processed.
            Utils.Instance.VirtualStep = VirtualStepType.Reset;
            DTE dte = GetService(typeof(SDTE)) as DTE;
            object customIn = "";
            object customOut = null;
            dte.Commands.Raise("{" + typeof(VSConstants.VSStd97CmdID).GUID.ToString() + "}", (int)VSConstants.VSStd97CmdID.StepInto, ref customIn, ref customOut);
        }
        private void ConditionBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    item.Visible = false;
                    item.Enabled = false;
                    return;
                }
                // Condition breakpoints are hidden for HR32Bit and CPP projects. For other types
                // they are available in design and break modes only.
                if (project.GetProjectProperty("ProjectType") == "HR32Bit" || project.GetProjectProperty("ProjectType") == "CPP")
                {
                    item.Visible = false;
                    item.Enabled = false;
                    return;
                }
                if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_BREAK || Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_DESIGN)
                {
                    item.Visible = true;
                    item.Enabled = true;
                }
                else
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
            }
        }
        // Uses the same mechanism as ResetDebug, but marks the step as a memory refresh.
        public void RefreshMemory()
        {
            Utils.Instance.VirtualStep = VirtualStepType.RefreshMemory;
            DTE dte = GetService(typeof(SDTE)) as DTE;
            object customIn = "";
            object customOut = null;
            dte.Commands.Raise("{" + typeof(VSConstants.VSStd97CmdID).GUID.ToString() + "}", (int)VSConstants.VSStd97CmdID.StepInto, ref customIn, ref customOut);
        }
        // Runs on a worker thread started by RefreshWindows. The SFR, state and interrupt-SFR
        // windows are looked up without being created, and each is refreshed only if it exists and
        // its frame reports visible, which IsVisible signals by returning 0 (S_OK).
        public void MemoryCallbackProc()
        {
            if (write_memory_flag == 0)
            {
                SFRWindow win1 = FindToolWindow(typeof(SFRWindow), 0, false) as SFRWindow;
                IVsWindowFrame sfrframe = win1 == null ? null : (IVsWindowFrame)win1.Frame;
                if (sfrframe != null && sfrframe.IsVisible() == 0)
                {
                    win1.Refresh();
                }
                DebugStateWindow win2 = FindToolWindow(typeof(DebugStateWindow), 0, false) as DebugStateWindow;
                IVsWindowFrame dbgstframe = win2 == null ? null : (IVsWindowFrame)win2.Frame;
                if (dbgstframe != null && dbgstframe.IsVisible() == 0)
                {
                    win2.Refresh();
                }
                IntSFRWindow win3 = FindToolWindow(typeof(IntSFRWindow), 0, false) as IntSFRWindow;
                IVsWindowFrame iintFrame = win3 == null ? null : (IVsWindowFrame)win3.Frame;
                if (iintFrame != null && iintFrame.IsVisible() == 0)
                {
                    win3.Refresh();
                }
                // Unlike the three windows above, the memory window is created if it does not
                // exist yet, and it is then refreshed only when visible.
                MemoryWindow win4 = FindToolWindow(typeof(MemoryWindow), 0, true) as MemoryWindow;
                IVsWindowFrame memframe = (IVsWindowFrame)win4.Frame;
                if (memframe.IsVisible() == 0)
                {
                    win4.Refresh();
                }
            }
            else
            {
                // A pending memory write is handled by raising a memory-refresh step instead of
                // redrawing the windows.
                RefreshMemory();
            }
            // The flag is cleared on both paths, so a single write request causes a single
            // RefreshMemory.
            write_memory_flag = 0;
        }

        public void RefreshWindows()
        {
            // Each call starts a new thread, so the refresh does not block the caller. Calls made
            // close together can run concurrently.
            System.Threading.Thread proc = new System.Threading.Thread(this.MemoryCallbackProc);
            proc.Start();
        }

        // Returns false when the name contains any of the listed characters, and with shortname
        // also when it contains '-', '\' or ':'. It returns true otherwise, including for null.
        // For example, "a-b.c" gives false with shortname and true without it.
        public bool IsInvalidName(string name,bool shortname=true)
        {
            if (name == null)
            {
                return true;
            }
            if (name.Contains(",") || name.Contains(";") || name.Contains("=") || name.Contains("'") || name.Contains("+") || name.Contains("*")
                || name.Contains("$") || name.Contains("&") || name.Contains("~") || name.Contains("\"") || name.Contains("<")
                || name.Contains(">") || name.Contains("#") || name.Contains("/") || name.Contains("%") || name.Contains("?")
                || name.Contains("!") || name.Contains("^")
                )
            {
                return false;
            }
            if (shortname)
            {
                if (name.Contains("-") || name.Contains(@"\") || name.Contains(":"))
                {
                    return false;
                }
            }
            return true;
        }
        public void RefreshDebugTools()
        {
            try
            {
                DTE dte = GetService(typeof(DTE)) as DTE;
                // Debug.HexadecimalDisplay toggles a setting, so running it twice leaves the
                // display mode where it started. Any failure, such as the command being
                // unavailable, is ignored.
                dte.ExecuteCommand("Debug.HexadecimalDisplay", "");
                dte.ExecuteCommand("Debug.HexadecimalDisplay", "");
            }
            catch
            {
            }
        }

        public void ShowVoltage(object sender, EventArgs e)
        {
            // A new device connection is opened for the device id stored under "HR10M". It is
            // closed with a message if opening fails or if the connected device reports a
            // different type.
            device_status = new draleLia.iDebugger.DeviceStatus();
            DeviceInfo info;
            if (device_status.OpenDevice(out info, chip_config.DeviceIDDict["HR10M"]) != iConstants.S_OK)
            {
                this.device_status.Close();
                MessageBox.Show(Resources.NoHR10MConnected);
                return;
            }
            if (info.Type != chip_config.DeviceIDDict["HR10M"])
            {
                this.device_status.Close();
                MessageBox.Show(Resources.NoHR10MConnected);
                return;
            }
            Metadata dataIn = new Metadata();
            // The device's current voltage index is read back into start_index. If the status
            // query fails, the dialog starts at index 0.
            dataIn.SetMetadata("DeviceVoltage", (int)0);
            int start_index = 0;
            object volt;
            if (this.device_status.GetDeviceStatus(ref dataIn) == iConstants.S_OK)
            {
                dataIn.GetMetadata("DeviceVoltage", out volt);
                start_index = (int)volt;
            }
            // Entry 23 of the chip info holds a ';'-separated list of voltages. When that entry is
            // empty, three fixed choices are offered instead.
            string cur_cs = chip_config.GetChipInfo(debug_config.ChipName)[23];
            string[] vol_list;
            if (cur_cs == null || cur_cs == "")
            {
                vol_list = new string[] { "5V", "3.3V", "3V" };
            }
            else
            {
                vol_list = cur_cs.Split(';');
            }
            // On OK the chosen index is written back to the device. The connection is closed after
            // the dialog either way.
            VoltageDialog dlg = new VoltageDialog(vol_list, start_index);
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                start_index = (int)dlg.Index;
                dataIn.SetMetadata("DeviceVoltage", (int)start_index);
                device_status.SetDeviceStatus(dataIn);
            }
            device_status.Close();
        }
        private string GetESBurnerPath()
        {
            // Reads InstallPath from the burner's key under HKEY_CURRENT_USER. It returns an empty
            // string when the key or the value is missing.
            Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser;
            regKey = regKey.OpenSubKey(@"SOFTWARE\IXBEREX\ESBurner");
            if (regKey == null)
            {
                return "";
            }
            object o_portableDirectory = regKey.GetValue("InstallPath");
            if (o_portableDirectory == null)
            {
                return "";
            }
            return o_portableDirectory.ToString();
        }
        public void ShowHR10M(object sender, EventArgs e)
        {
            string filepath = GetESBurnerPath();
            // Burner.exe must exist in the install folder. It is started with that folder as its
            // working directory and "HR10M" as its argument.
            if (filepath == "" || !File.Exists(Path.Combine(filepath,"Burner.exe")))
            {
                MessageBox.Show(Resources.NoESBurner);
                return;
            }
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = Path.Combine(filepath,"Burner.exe");
            p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            p.StartInfo.WorkingDirectory = filepath;
            p.StartInfo.Arguments = "HR10M";
            p.Start();
        }
        public void ShowICD(object sender, EventArgs e)
        {
            // If a process named HR10M is already running, its main window is restored with show
            // command 0x09 and brought to the front, and the method returns after the first match.
            // Otherwise HR10M.exe in the startup folder is started with "ICD".
            System.Diagnostics.Process[] MyProcesses = System.Diagnostics.Process.GetProcesses();
            foreach (System.Diagnostics.Process p in MyProcesses)
            {
                if (p.ProcessName == "HR10M".ToUpper())
                {
                    try
                    {
                        IntPtr mainWindowHandle = p.MainWindowHandle;
                        ShowWindowAsync(mainWindowHandle, 0x09);
                        SetForegroundWindow(mainWindowHandle);
                    }
                    catch
                    {
                        MessageBox.Show(Resources.AlreadyRunning);
                    }
                    return;
                }
            }
            string filepath = Application.StartupPath + "\\HR10M.exe";
            System.Diagnostics.Process p2 = new System.Diagnostics.Process();
            p2.StartInfo.FileName = filepath;
            p2.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            p2.StartInfo.Arguments = "ICD";
            p2.Start();
        }
        public void ShowLinkv2(object sender, EventArgs e)
        {
            string filepath = GetESBurnerPath();
            // Same launcher as ShowHR10M, but passes "ESLink2" to Burner.exe.
            if (filepath == "" || !File.Exists(Path.Combine(filepath, "Burner.exe")))
            {
                MessageBox.Show(Resources.NoESBurner);
                return;
            }
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = Path.Combine(filepath, "Burner.exe");
            p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            p.StartInfo.WorkingDirectory = filepath;
            p.StartInfo.Arguments = "ESLink2";
            p.Start();
        }
        public List<EVMERIAProjectNode> GetProjectNodes()
        {
            // Collects the project node of each solution project, adding null for projects of
            // another node type. If an exception occurs, such as a project that is not an
            // OAProject, the method returns only the nodes gathered before it.
            List<EVMERIAProjectNode> ret = new List<EVMERIAProjectNode>();
            try
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                foreach (Project p in dte.Solution.Projects)
                {
                    OAProject OAProj = p as OAProject;
                    ret.Add(OAProj.Project as EVMERIAProjectNode);
                }
            }
            catch (Exception)
            {

            }
            return ret;
        }
        public void SetToolChain(EVMERIAProjectNode project_node)
        {
            if (project_node == null)
            {
                return;
            }
            // The project is prepared by the toolchain manager before its current toolchain is
            // asked for. An empty path leaves every setting unchanged.
            toolchains_mgr.InitProjectObjects(project_node);
            UserInterface.ToolChain t = toolchains_mgr.GetCurrentToolPath(project_node);
            if (t.Path == "")
            {
                return;
            }
            string toolspath = t.Path;
            // The processor file, compiler paths and GDB file are all derived from the toolchain
            // root. For example, a root of C:\T gives C:\T\tools\bin\processor.ini and GCC
            // binaries in C:\T\bin.
            debug_config.ProcessFile = Path.Combine(toolspath, @"tools\bin\processor.ini");
            compiler.SetCPath(Path.Combine(toolspath, @"tools\bin"));
            compiler.SetASMPath(Path.Combine(toolspath, @"toolsasm\bin"));
            compiler.SetGCCPath(Path.Combine(toolspath,@"bin"),t.Name,t.Version);
            debug_config.GdbFile = compiler.GDBExe;
            // Toolchains that support HR32Bit or CPP set the global toolchain type: GCC and ES32CC
            // map directly and any other type maps to None. The language service then searches the
            // GCC system includes followed by the project's user includes.
            if (t.Support.Contains("HR32Bit") || t.Support.Contains("CPP"))
            {
                if (t.Type == "GCC")
                {
                    Compiler.Configuration.tool_chain_type = Compiler.Configuration.ToolChainType.GCC;
                }
                else if (t.Type == "ES32CC")
                {
                    Compiler.Configuration.tool_chain_type = Compiler.Configuration.ToolChainType.ES32CC;
                }
                else
                {
                    Compiler.Configuration.tool_chain_type = Compiler.Configuration.ToolChainType.None;
                }
                project_node.sys_include = new List<string>();
                project_node.sys_include.AddRange(compiler.GCCSysIncludes);
                List<string> include_dirs = new List<string>();
                if (project_node.sys_include != null)
                {
                    include_dirs.AddRange(project_node.sys_include);
                }
                if (project_node.user_include != null)
                {
                    include_dirs.AddRange(project_node.user_include);
                }
                EVMERIALanguageService.SetSearchDirectories(project_node.Url, include_dirs);
            }
            else
            {
                // Other toolchains give the language service only the C include path, and the
                // assembler language service gets tools\bin under the toolchain root.
                project_node.sys_include = new List<string>();
                project_node.sys_include.Add(compiler.CIncludePath);
                EVMERIALanguageService.SetSearchDirectories(project_node.Url, project_node.sys_include);
                string tools_bin=Path.Combine(toolspath,@"tools\bin");
                HASMLanguageService.SetToolsBin(tools_bin);
            }
        }
        public void ShowToolChains(object sender, EventArgs e)
        {
            // After the settings dialog closes, the startup project is re-bound to the current
            // toolchain. A missing startup project makes SetToolChain return at once.
            toolchains_mgr.ShowToolchainSetting();
            SetToolChain(GetStartUpProject());
        }
        public void ShowOperateSetting(object sender, EventArgs e)
        {
            OperationSetting dlg = new OperationSetting();
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // On OK the dialog's status is stored in debug_config.OperateSetting.
                debug_config.OperateSetting = dlg.GetStatus();
            }
        }
        // Toolchain settings are available only in design mode with a startup project.
        private void ToolChainsBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand item = sender as OleMenuCommand;
            if (item != null)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    item.Visible = false;
                    item.Enabled = false;
                    return;
                }
                if (Utils.Instance.DebugState == VsDebugState.DEBUG_MODE_DESIGN)
                {
                    item.Visible = true;
                    item.Enabled = true;
                }
                else
                {
                    item.Visible = false;
                    item.Enabled = false;
                }
            }
        }
        private void ShowImportChipWindow(object sender, EventArgs e)
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Filter = "esc files (*.esc)|*.esc|All files (*.*)|*.*";
            fd.Title = Resources.ImportChip;
            fd.RestoreDirectory = true;
            fd.Multiselect = false;
            if (fd.ShowDialog() == DialogResult.OK && File.Exists(fd.FileName))
            {
                // The .esc archive is unpacked into a folder named eschip plus a random number
                // from 0 to 9999 under TEMP. A leftover folder of the same name is deleted first,
                // so the extraction starts empty.
                Random rnd = new Random();
                string Folder = Environment.GetEnvironmentVariable("TEMP");
                DirectoryInfo ParentDir = new DirectoryInfo(Folder);
                string WholeFolder = Path.Combine(ParentDir.FullName, "eschip" + rnd.Next(10000));
                if (Directory.Exists(WholeFolder))
                {
                    Directory.Delete(WholeFolder, true);
                }
                if (!ZipArchive.UnZip2(fd.FileName, WholeFolder))
                {
                    MessageBox.Show(string.Format(Resources.InvalidESC));
                    return;
                }
                // A Readme file at the archive root is required. It is read with code page 936 and
                // shown so the import can be confirmed.
                string readme = Path.Combine(WholeFolder, "Readme");
                if (!File.Exists(readme))
                {
                    MessageBox.Show(string.Format(Resources.InvalidESC));
                    return;
                }
                Encoding encoding = Encoding.GetEncoding(936);
                readme = File.ReadAllText(readme, encoding);
                DialogResult result = MessageBox.Show(string.Format(Resources.ConfirmImportESC, readme), Resources.ImportESC, MessageBoxButtons.YesNo);
                if (result != DialogResult.Yes)
                {
                    return;
                }
                // Every top-level folder except EVMERIA is copied over the IDE's startup folder.
                // The chip dictionaries are then reloaded so the new chips can be used right away.
                string[] sub_folders = System.IO.Directory.GetDirectories(WholeFolder);
                foreach (string sub in sub_folders)
                {
                    DirectoryInfo dif = new DirectoryInfo(sub);
                    string sub_folder = dif.Name;
                    if (sub_folder.ToUpper() == "EVMERIA")
                    {
                        continue;
                    }
                    string dest = Path.Combine(Application.StartupPath, sub_folder);
                    CopyWholeFolder(sub, dest,true);
                }
                Configuration.ChipConfig.RefreshDictionaries();
                foreach (string sub in sub_folders)
                {
                    DirectoryInfo dif = new DirectoryInfo(sub);
                    string sub_folder = dif.Name;
                    if (sub_folder.ToUpper() == "EVMERIA")
                    {
                        Microsoft.Win32.RegistryKey myReg;
                        // For the EVMERIA folder, the registered toolchains whose "type" value is
                        // EVMERIA are listed, and the folder is copied into the "path" of each one
                        // the user checks.
                        myReg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\IXBEREX\ToolChains");
                        if (myReg != null)
                        {
                            string[] subkeyNames = myReg.GetSubKeyNames();
                            List<string> evmeria_toolchains = new List<string>();
                            foreach (string keyName in subkeyNames)
                            {
                                Microsoft.Win32.RegistryKey subKey = myReg.OpenSubKey(keyName);
                                string tool_type = subKey.GetValue("type").ToString();
                                if (tool_type.ToUpper() == "EVMERIA")
                                {
                                    evmeria_toolchains.Add(keyName);
                                }
                            }
                            if (evmeria_toolchains.Count > 0)
                            {
                                UpdateToolchainsWindow dlg = new UpdateToolchainsWindow();
                                dlg.Init(evmeria_toolchains);
                                // Cancelling this dialog returns without the success message,
                                // although the chip folders copied above remain in place.
                                if (dlg.ShowDialog() != DialogResult.OK)
                                {
                                    return;
                                }
                                List<string> checkedItem = dlg.GetCheckedItems();
                                foreach (string tool in checkedItem)
                                {
                                    Microsoft.Win32.RegistryKey subKey = myReg.OpenSubKey(tool);
                                    string path = subKey.GetValue("path").ToString();
                                    CopyWholeFolder(sub, path,true);
                                }
                            }
                        }
                    }
                }
                MessageBox.Show(string.Format(Resources.ImportESCSucceed, readme));
            }
        }
        private bool CopyWholeFolder(string source, string dest,bool overwrite)
        {
            // Copies a folder tree into dest, creating folders as needed. It returns false only
            // when the source folder does not exist.
            if (!System.IO.Directory.Exists(source))
            {
                return false;
            }
            if (!System.IO.Directory.Exists(dest))
            {
                System.IO.Directory.CreateDirectory(dest);
            }
            string[] files = System.IO.Directory.GetFiles(source);
            foreach (string file in files)
            {
                string filename = Path.GetFileName(file);
                // A file named HIC.H is merged instead of copied. Each guarded include block found
                // by h_reg is appended to the existing destination file, unless that file already
                // mentions the header name, compared without regard to case.
                if (filename.ToUpper() == "HIC.H")
                {
                    string new_content = File.ReadAllText(file);
                    string destFile = Path.Combine(dest, filename);
                    string old_content = File.ReadAllText(destFile);
                    for (Match m = h_reg.Match(new_content); m.Success; m = m.NextMatch())
                    {
                        string h_name = m.Result("${h_file}").ToUpper();
                        if (!old_content.ToUpper().Contains(h_name))
                        {
                            File.AppendAllText(destFile, "\r\n");
                            File.AppendAllText(destFile, m.Result("${include}"));
                            File.AppendAllText(destFile, "\r\n");
                        }
                    }
                }
                else
                {
                    System.IO.File.Copy(file, Path.Combine(dest, filename),overwrite);
                }
            }
            string[] folders = System.IO.Directory.GetDirectories(source);
            foreach (string folder in folders)
            {
                // The parent path of each subfolder is replaced with dest to form the target. For
                // example, source\inc becomes dest\inc, and the copy recurses with the same
                // overwrite flag.
                string name = Path.GetDirectoryName(folder);
                CopyWholeFolder(folder, folder.Replace(name, dest),overwrite);
            }
            return true;
        }
        public void ShowMessge(string msg,int type=0)
        {
            Microsoft.VisualStudio.Shell.Interop.IVsOutputWindow outWindow = GetService(typeof(Microsoft.VisualStudio.Shell.Interop.IVsOutputWindow)) as Microsoft.VisualStudio.Shell.Interop.IVsOutputWindow;
            Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane pane;
            Guid paneid;
            // Type 0 writes to the Build pane and any other value writes to the Debug pane; the
            // pane is activated after the text is written.
            if (type == 0)
            {
                paneid = VSConstants.BuildOutput;
            }
            else
            {
                paneid = VSConstants.DebugOutput;
            }
            outWindow.GetPane(ref paneid, out pane);
            pane.OutputString(msg);
            pane.Activate();
        }
        public void HideMenu()
        {
            DTE dte = GetService(typeof(SDTE)) as DTE;
            if (dte != null)
            {
                // Walks the top-level menu bar to find the Debug popup and deletes the two
                // data-tip export and import entries, matched by their captions.
                CommandBars bars = dte.CommandBars as CommandBars;
                CommandBar menubar = bars["MenuBar"];
                CommandBarControls barcontrols = menubar.Controls;
                foreach (CommandBarControl bc in barcontrols)
                {
                    if (bc.Type == Microsoft.VisualStudio.CommandBars.MsoControlType.msoControlPopup)
                    {
                        CommandBarPopup popup = bc as CommandBarPopup;
                        if (popup.CommandBar.Name == "Debug")
                        {
                            // The loop runs from the last control down to index 1, so deleting a
                            // control does not shift the ones still to be visited. Errors for
                            // individual controls are ignored.
                            for (int i = popup.CommandBar.Controls.Count - 1; i > 0; i--)
                            {
                                CommandBarControl control = popup.CommandBar.Controls[i] as CommandBarControl;
                                try
                                {
                                    switch (control.Caption)
                                    {
                                        case "导出数据提示(&X) ...":
                                        case "导入数据提示(&P) ...":
                                            popup.CommandBar.Controls[control.Caption].Enabled = true;
                                            popup.CommandBar.Controls[control.Caption].Delete();
                                            break;
                                        
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
        }
        public void ShowProjectTranslater(object sender, EventArgs e)
        {
            try
            {
                // Launches the project conversion tool from the IDE's startup folder; any failure
                // to start it is ignored.
                string filepath = Application.StartupPath + "\\IDE项目文件转换工具.exe";
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = filepath;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                p.Start();
            }
            catch
            { }
        }

        public void ShowVedios(object sender, EventArgs e)
        {
            // Opens a .wmv picker in the Vedios folder under the startup path and starts the
            // chosen file through Process.
            string filepath = Application.StartupPath + @"\Vedios";
            OpenFileDialog fd = new OpenFileDialog();
            fd.Filter = "wmv files (*.wmv)|*.wmv|All files (*.*)|*.*";
            fd.InitialDirectory = filepath;
            fd.RestoreDirectory = true;
            fd.Multiselect = false;
            if (fd.ShowDialog() == DialogResult.OK && fd.CheckFileExists)
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = fd.FileName;

                p.Start();
            }
        }
        public List<EVMERIAProjectNode> GetDependentProjects(EVMERIAProjectNode project)
        {
            // Searches the solution build dependencies for the entry of the given project and
            // returns its required projects. Projects of another node type are added as null, and
            // the list is empty when there are no dependencies.
            DTE dte = (DTE)GetService(typeof(DTE));
            SolutionBuild slnBuild = dte.Solution.SolutionBuild;
            BuildDependencies buildDeps = slnBuild.BuildDependencies;
            List<EVMERIAProjectNode> required_projects = new List<EVMERIAProjectNode>();
            foreach (BuildDependency build_dependency in buildDeps)
            {
                EVMERIAProjectNode target_project = build_dependency.Project.Object as EVMERIAProjectNode;
                if (target_project == project)
                {
                    Array build_projects=build_dependency.RequiredProjects as Array;
                    if (build_projects != null)
                    {
                        foreach (Project proj in build_projects)
                        {
                            required_projects.Add(proj.Object as EVMERIAProjectNode);
                        }
                    }
                }
            }
            return required_projects;
        }
        public void ShowErrorListPane()
        {
            // A new ErrorListProvider is created on each call and used to bring the Error List to
            // the front.
            ErrorListProvider provider = new ErrorListProvider(this);
            provider.BringToFront();
            provider.ForceShowErrors();
        }
        public void SetMemoryAssignToDefault(EVMERIAProjectNode project)
        {
            // Resets an HR32Bit or CPP project to one ROM region and one RAM region sized from the
            // chip, with regions 2 and 3 set to zero size.
            project.SetProjectProperty("StartupRom", "1");
            Dictionary<string, Tuple<string, string>> ram_filed_addr = new Dictionary<string, Tuple<string, string>>();
            string type = project.GetProjectProperty("ChipType", false);
            string[] comb = chip_config.GetChipInfo(type);//0 rom size (words), 1 ram size (byte)
            // The ROM size in words is doubled into bytes and written as 8 hexadecimal digits. For
            // example, 8192 words gives 16384, which becomes "0x00004000", and 4096 bytes of RAM
            // becomes "0x00001000".
            string rom_max_addr = "0x" + Convert.ToString((Convert.ToInt32(comb[0]) * 2), 16).PadLeft(8, '0').ToUpper();
            string ram_max_addr = "0x" + Convert.ToString(Convert.ToInt32(comb[1]), 16).PadLeft(8, '0').ToUpper();
            ram_filed_addr["ROM1"] = new Tuple<string, string>("0x0", rom_max_addr);
            ram_filed_addr["RAM1"] = new Tuple<string, string>("0x20000000", ram_max_addr);
            ram_filed_addr["ROM2"] = new Tuple<string, string>("0x0", "0x0");
            ram_filed_addr["ROM3"] = new Tuple<string, string>("0x0", "0x0");
            ram_filed_addr["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
            ram_filed_addr["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
            // The region table is stored encoded, with a "$$$" prefix, in "GCCRomAddress". Empty
            // file lists for all six regions go into "RamFiles" the same way.
            project.SetProjectProperty("GCCRomAddress", "$$$" + Compiler.GccGenH.Encode(ram_filed_addr));
            Dictionary<string, List<string>> ram_files = new Dictionary<string, List<string>>();
            ram_files["RAM1"] = new List<string>();
            ram_files["RAM2"] =new List<string>();
            ram_files["RAM3"] =new List<string>();
            ram_files["ROM1"] =new List<string>();
            ram_files["ROM2"] =new List<string>();
            ram_files["ROM3"] =new List<string>();
            project.SetProjectProperty("RamFiles", "$$$" + Compiler.GccGenH.Encode(ram_files));
            // The memory assignment control is rebound last, so it shows the properties just
            // written.
            this.ReBindMemoryAssign();
        }
        public void ReBindMemoryAssign()
        {
            // Skipped while no memory assignment control has been assigned.
            if (memory_assign != null)
            {
                memory_assign.BindProperties();
            }
        }
        public void RebindCompileProperties()
        {
            // Skipped while no compile page has been assigned.
            if (compile_page != null)
            {
                compile_page.RebindProperties();
            }
        }
    }
}
