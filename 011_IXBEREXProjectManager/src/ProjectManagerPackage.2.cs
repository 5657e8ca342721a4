/*
 * Implements the Visual Studio package for HRIDE projects. The class attributes register the
 * project factory, property pages, debug engine and tool windows, and Initialize binds each menu
 * command ID to an action handler and usually to a BeforeQueryStatus handler. Query handlers show
 * or hide commands based on the project's ProjectType property and the shared
 * Utils.Instance.DebugState (Design, Run or Break). Action handlers open windows and dialogs that
 * move values between project properties and the shared debug_config, chip_config and compiler
 * objects. Memory refreshes and resets set Utils.Instance.VirtualStep and then raise the shell's
 * Step Into command, while SetToolChain pushes the chosen tool chain's paths into the compiler,
 * the debug configuration and the language services.
 */
namespace IXBEREX.ProjectManager
{
    using System;
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using System.Runtime.CompilerServices;
    using UserInterface;
    using System.Windows.Forms;
    using Compiler;
    using System.Diagnostics;
    using Configuration;
    using System.Data;
    using System.Text;
    using System.Text.RegularExpressions;
    using Microsoft.VisualStudio;
    using System.Globalization;
    using Microsoft.VisualStudio.Project.Automation;
    using System.IO;
    using System.Timers;
    using System.Collections.Generic;
    using Microsoft.VisualStudio.Project;
    using System.ComponentModel.Design;
    using EnvDTE;
    using VsDebugState = draleLia.iDebugEngine.VsDebugState;

    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the
    /// IVsPackage interface.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    // This attribute is used to register the information needed to show the this package in the Help/About dialog of Visual Studio.
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    // This attribute is needed to register the spacial menu with the shell
    [ProvideMenuResource("Menus.ctmenu", 1)]
    // This attribute is used to register the template project, and to ask the shell
    //   to call our IVsProjectFactory implemenation when a project of our type needs
    //   to be opened
    [ProvideProjectFactory(typeof(EVMERIAProjectFactory), null, "HRIDE Project Files (*.hrccproj);*.hrccproj", "hrccproj", "hrccproj", ".\\NullPath", LanguageVsTemplate = "HRIDE Project")]
    // This attribute is needed to let the shell know that this project exports templates
    [ProvideProjectItem(typeof(EVMERIAProjectFactory), "EVMERIA Items", @".\NullPath", 100)]
    [ProvideObject(typeof(CompilePropertyPage))]
    [ProvideObject(typeof(GeneralPropertyPage))]
    [ProvideObject(typeof(DevicePropertyDesigner))]
    [ProvideObject(typeof(GeneralPropertyDesigner))]
    [ProvideObject(typeof(LDConfigDesigner))]
    [ProvideObject(typeof(DebugPropertyDesigner))]
    // The debug engine (004) that DebugLaunch asks the debugger for: AD7Metrics and its classes.
    [draleLia.iDebugEngine.ProvideDebugEngine]
    [ProvideOptionPage(typeof(OptionPage), "智能编辑选项", "通用", 101, 106, true)]
    [ProvideToolWindow(typeof(MemoryWindow), Orientation = ToolWindowOrientation.Right,
        Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 350, Width = 250, PositionX = 200, PositionY = 200)] //// 内存窗口
    [ProvideToolWindow(typeof(SFRWindow), Orientation = ToolWindowOrientation.Right,
        Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 350, Width = 250, PositionX = 200, PositionY = 200)] //// SFR
    [ProvideToolWindow(typeof(RunClockWindow), Orientation = ToolWindowOrientation.Right,
        Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 280, Width = 260, PositionX = 200, PositionY = 200)]//// 运行时钟
    [ProvideToolWindow(typeof(EEPROMWindow), Orientation = ToolWindowOrientation.Right,
        Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 300, Width = 480, PositionX = 200, PositionY = 200)]//// EEPROM
    [ProvideToolWindow(typeof(IntSFRWindow), Orientation = ToolWindowOrientation.Right,
        Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 350, Width = 250, PositionX = 200, PositionY = 200)]//// 内部SFR
    [ProvideToolWindow(typeof(UserCommandWindow), Orientation = ToolWindowOrientation.Bottom,
        Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 350, Width = 250, PositionX = 200, PositionY = 200)]//// 用户命令窗口
    [ProvideToolWindow(typeof(DebugStateWindow), Orientation = ToolWindowOrientation.Right,
        Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 260, Width = 150, PositionX = 200, PositionY = 200)]//// 调式状态窗口
    [ProvideToolWindow(typeof(StackInfoWindow), Orientation = ToolWindowOrientation.Right,
        Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Height = 350, Width = 250, PositionX = 200, PositionY = 200)]//// 堆栈窗口
    [Guid("ea8e419e-8074-409d-9b80-0b372760fc46")]
    public sealed class ProjectManagerPackage : ProjectPackage
    {
        // Tool chain registry. Initialize creates it and loads the installed chains with ReadReg,
        // and SetToolChain and ShowToolChains use it to find the chain selected for a project.
        public ToolChainsManager toolchains_mgr;
        // Thread running debug_handler.RefreshState. Initialize starts it once and nothing joins
        // it; because IsBackground is set, it ends with the process.
        private System.Threading.Thread refresh_thread;
        // Project factory registered with the shell in Initialize. It is public so other code can
        // reach the same instance the shell uses to open .hrccproj projects.
        public EVMERIAProjectFactory factory = null;
        // Device handle used by ShowVoltage. Each ShowVoltage call replaces it with a new
        // DeviceStatus and closes it before returning, on every exit path.
        private DeviceStatus device_status = null;
        private DateTime virtual_step_delay;
        // Win32 imports used only by ShowICD, to restore an already running process's main window
        // and bring it to the foreground.
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        // Compile property page that RebindCompileProperties refreshes after a chip change. It
        // stays null until it is assigned from outside, and until then RebindCompileProperties
        // does nothing.
        public CompilePropertyPage compile_page = null;
        // Shared debug settings: chip name, configuration word, condition breakpoint, interrupt
        // and verify flags, and tool paths. Menu handlers fill it from project properties before
        // opening dialogs and copy values back afterwards.
        public DebugConfig debug_config = new DebugConfig();
        // Chip database queried by chip name: ChipFileDict, GetChipInfo field arrays, default
        // configuration words, peripherals and device IDs. Handlers index GetChipInfo by position,
        // so fields 0, 1 and 23 must keep their meaning and order.
        public ChipConfig chip_config = new ChipConfig();
        // Compiler options. Its AutoFomrat, EnableParser and DisplayMembers values seed the
        // language service in Initialize, and SetToolChain sets its C, assembler and GCC paths.
        public CompileOption compiler = new CompileOption();
        public LDConfig ld_config = null;
        // Receives debugger events once Initialize advises them, and supplies the RefreshState
        // loop that runs on refresh_thread. It is constructed with this package passed for both
        // arguments.
        public DebugHandler debug_handler = null;
        // Cookie returned by AdviseDebuggerEvents. It stays 0 when the IVsDebugger service is
        // unavailable.
        uint pdw_cookie = 0;
        // Finds conditional include blocks in HIC.H for CopyWholeFolder. A block is "#if", then
        // word, space, parenthesis or '#' characters, then a quoted name ending in .h or .H
        // (captured as h_file), then word, space or parenthesis characters, then "#endif"; the
        // whole block is captured as include. For example, #if defined(X) / #include "chip.h" /
        // #endif matches with h_file chip.h. A block that has another quoted name or a '#' between
        // the header and #endif does not match.
        private Regex h_reg = new Regex("(?<include>(#if[\\w\\s\\(\\)#]+\"(?<h_file>(\\w+\\.[hH]))\"[\\w\\s\\(\\)]+#endif))");
        #region HexManagerWindow
        // Set elsewhere while a property view is open. While it is true, ConfigBeforeQueryStatus
        // disables the chip configuration and chip selection commands.
        public bool is_property_shown = false;
        #endregion

        // Project being debugged, assigned outside this class. Window commands and several query
        // handlers dereference it once DebugState is Break or Run, so it must be set before the
        // debugger reaches those states.
        public EVMERIAProjectNode DebuggingProjectNode = null;
        // When non-zero, MemoryCallbackProc calls RefreshMemory instead of refreshing the visible
        // windows. MemoryCallbackProc resets it to 0 after either path.
        public int write_memory_flag = 0;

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
        private bool uiContextSet = false;
        // Runs after the package is sited, so GetService works here. The order is: base
        // initialization, project factory registration, tool chain registry load, menu commands,
        // debugger event hookup, and finally the language service switches. Menu commands are
        // added only when the menu command service is available; without it, none of the handlers
        // below is ever invoked by the shell.
        protected override void Initialize()
        {
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering Initialize() of: {0}", this.ToString()));
            // Runs before everything else so that the base ProjectPackage is initialized before
            // factory registration and the later service lookups use it.
            base.Initialize();

            // 项目工厂
            factory = new EVMERIAProjectFactory(this);
            // After registration the shell calls this factory whenever a project of the type
            // declared in ProvideProjectFactory is created or opened.
            RegisterProjectFactory(factory);

            toolchains_mgr = new ToolChainsManager(this);
            // Loads the installed tool chains from the registry before any project can reach
            // SetToolChain.
            toolchains_mgr.ReadReg();
            // 添加命令
            OleMenuCommandService menu_cmd_srv = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (null != menu_cmd_srv)
            {
                // Each command ID is paired with an action handler and, for most IDs, a
                // BeforeQueryStatus handler that the shell calls before showing the command, so
                // visibility follows the current project and debug state. The IDs and the command
                // set GUID must match the Menus.ctmenu command table for the shell to route the
                // commands here.
                CommandID menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 256);
                OleMenuCommand menu_item = new OleMenuCommand(new EventHandler(AboutItemCallback), menu_cmd);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 273);
                menu_item = new OleMenuCommand(new EventHandler(HelpItemCallback), menu_cmd);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 274);
                // The voltage command is gated by SimulateItemBeforeQueryStatus, so it appears
                // only for projects that are neither HR32Bit nor CPP, and only in Design state.
                menu_item = new OleMenuCommand(new EventHandler(ShowVoltage), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(SimulateItemBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 275);
                menu_item = new OleMenuCommand(new EventHandler(ShowDebugSetting), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(DebugSettingBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 260);
                menu_item = new OleMenuCommand(new EventHandler(EEPItemCallback), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(EEPItemBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 258);
                menu_item = new OleMenuCommand(new EventHandler(UpdateItemCallback), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(UpdateBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 259);
                menu_item = new OleMenuCommand(new EventHandler(ConfigItemCallback), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(ConfigBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 272);
                menu_item = new OleMenuCommand(new EventHandler(ChipSelectCallback), menu_cmd);
                // Chip selection shares ConfigBeforeQueryStatus with the configuration command, so
                // both are disabled together during Run or Break, or while is_property_shown is
                // true.
                menu_item.BeforeQueryStatus += new EventHandler(ConfigBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                // 调试
                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 286);//内存窗口
                // The memory command uses the ROM variant of the query handler: it is offered in
                // Run as well as Break, but only for HR32Bit or CPP projects.
                menu_item = new OleMenuCommand(new EventHandler(ShowMemory), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(DebugRomItemBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 257);//SFR窗口
                menu_item = new OleMenuCommand(new EventHandler(ShowSFR), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(DebugItemBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 279);//内部SFR窗口
                menu_item = new OleMenuCommand(new EventHandler(ShowIntSFR), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(IntSFRBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 289);//堆栈窗口
                menu_item = new OleMenuCommand(new EventHandler(ShowStackInfo), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(StackInfoBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 263);
                // The fill-memory and export-memory commands share DebugItemBeforeQueryStatus, so
                // they appear only while the debugger is stopped in Break.
                menu_item = new OleMenuCommand(new EventHandler(ShowImport), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(DebugItemBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 262);
                menu_item = new OleMenuCommand(new EventHandler(ShowExport), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(DebugItemBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 261);
                menu_item = new OleMenuCommand(new EventHandler(ShowRunClock), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(RunClockBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 265);
                menu_item = new OleMenuCommand(new EventHandler(ShowConditionBreak), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(ConditionBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 266);
                menu_item = new OleMenuCommand(new EventHandler(ShowState), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(DebugStateWindowBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                // 运行
                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 269);//不重新下载仿真
                // DebugBeforeQueryStatus reads the EnvDTE debugger mode instead of
                // Utils.DebugState, and it hides the command for library projects.
                menu_item = new OleMenuCommand(new EventHandler(DebugWithoutDownload), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(DebugBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 270);
                menu_item = new OleMenuCommand(new EventHandler(ResetDebug), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(ResetBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                // 工具
                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 276);
                menu_item = new OleMenuCommand(new EventHandler(ShowHR10M), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(HR10MBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 282);
                menu_item = new OleMenuCommand(new EventHandler(ShowLinkv2), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(LinkBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 277);
                menu_item = new OleMenuCommand(new EventHandler(ShowToolChains), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(ToolChainsBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 280);
                // No BeforeQueryStatus handler is attached to this command or to command 288. As
                // far as this code goes, they stay at the MenuCommand defaults of visible and
                // enabled.
                menu_item = new OleMenuCommand(new EventHandler(ShowProjectTranslater), menu_cmd);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 281);
                menu_item = new OleMenuCommand(new EventHandler(ShowOperateSetting), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(OperateSettingBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 285);
                menu_item = new OleMenuCommand(new EventHandler(ShowCommandWindow), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(DebugItemBeforeQueryStatus);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 287);
                // BeforeQueryStatusAlwaysVisiable forces the chip import command to be visible and
                // enabled in every state, even when there is no startup project.
                menu_item = new OleMenuCommand(new EventHandler(ShowImportChipWindow), menu_cmd);
                menu_item.BeforeQueryStatus += new EventHandler(BeforeQueryStatusAlwaysVisiable);
                menu_cmd_srv.AddCommand(menu_item);

                menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, 288);
                menu_item = new OleMenuCommand(new EventHandler(ShowMagicoKit), menu_cmd);
                menu_cmd_srv.AddCommand(menu_item);
            }

            // The handler receives this package for both of its arguments. Its RefreshState loop
            // runs on a background thread, so it does not keep Visual Studio alive at shutdown.
            debug_handler = new DebugHandler(this, this);
            refresh_thread = new System.Threading.Thread(debug_handler.RefreshState);
            refresh_thread.IsBackground = true;
            refresh_thread.Start();
            IVsDebugger vs_debugger = GetService(typeof(IVsDebugger)) as IVsDebugger;
            // When the debugger service is missing, no events are advised and pdw_cookie stays 0.
            if (vs_debugger != null)
            {
                vs_debugger.AdviseDebugEventCallback(debug_handler);
                vs_debugger.AdviseDebuggerEvents(debug_handler, out pdw_cookie);
            }
            // Pushes the compiler's stored editor options into the language service once, at
            // startup. Later changes to compiler are not pushed from this method.
            EvnoDex.EVMERIALanguageService.SetCodeFormat(compiler.AutoFomrat);
            EvnoDex.EVMERIALanguageService.SetParserSwitch(compiler.EnableParser);
            EvnoDex.EVMERIALanguageService.SetDisplayMembers(compiler.DisplayMembers);
        }
        #endregion

        /// <summary>
        /// This property returns an application specific string to be used for the creation of object Caps names in the project 
        /// A project capabilities include the project specific flavor (for example CSharp) and the AppDesigner
        /// (for example in VB.Net Application designer).
        /// </summary>
        public override string ProductUserContext
        {
            // Every read throws NotSupportedException, so no caller can obtain a value from this
            // property.
            get { throw new NotSupportedException(); }
        }

        #region OptionsPage

        #endregion

        #region 窗口

        // Opens the memory tool window with its data reset, shows it and loads the current page.
        // When the debugger is running, it also starts the window's periodic refresh. The debug
        // mode is read through DebuggingProjectNode's site, so that node must be set.
        private void ShowMemory(object sender, EventArgs e)
        {
            // The mask clears the top four bits of the mode before the equality test with
            // DBGMODE_Run, so a flag held in those bits cannot make a running session compare
            // unequal.
            DBGMODE mode = VsShellUtilities.GetDebugMode(DebuggingProjectNode.Site) & (DBGMODE)0xfffffff;
            // Passing true creates the window on first use. Instance 0 is reused on later calls,
            // so the reset calls that follow clear whatever the window showed before.
            MemoryWindow window = (MemoryWindow)FindToolWindow(typeof(MemoryWindow), 0, true);
            window.SetHexData();
            window.SetHexFile("");
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame window_frame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(window_frame.Show());
            window.RefreshCurrentPageData();
            // Only a running target gets live refresh. In Break, the single RefreshCurrentPageData
            // call above is the only load.
            if (mode == DBGMODE.DBGMODE_Run)
                window.StartRefresh();
        }

        // Chooses the SFR view by project type. Projects that are neither HR32Bit nor CPP get the
        // file-based SFRWindow with length 2; HR32Bit and CPP projects get an IntSFRWindow filled
        // with the chip's peripherals. Both paths take the chip from debug_config.ChipName, and
        // the first path needs that name to be a key of chip_config.ChipFileDict.
        private void ShowSFR(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = DebuggingProjectNode;
            if (project.GetProjectProperty("ProjectType") != "HR32Bit" && project.GetProjectProperty("ProjectType") != "CPP")
            {
                // SFRWindow instance 0 is shared with ShowIntSFR, which sets a different caption
                // and length 8. Whichever of the two commands ran last decides what the window
                // shows.
                SFRWindow window = (SFRWindow)FindToolWindow(typeof(SFRWindow), 0, true);
                window.SetFilePath(chip_config.ChipFileDict[debug_config.ChipName]);
                window.SetLength(2);
                window.SetCaption(Resources.SFRTitle);
                window.SetEditable(true);
                window.SetDevice(debug_config.DeviceType);
                if ((null == window) || (null == window.Frame))
                {
                    throw new NotSupportedException(Resources.CanNotCreateWindow);
                }
                IVsWindowFrame window_frame = (IVsWindowFrame)window.Frame;
                // Refresh runs before Show, so the contents are loaded before the window appears.
                window.Refresh();
                ErrorHandler.ThrowOnFailure(window_frame.Show());
            }
            else
            {
                string peripherals = project.GetProjectProperty("Peripherals", true);
                List<string> sel_attris = new List<string>();
                if (peripherals != null && peripherals != "")
                {
                    sel_attris.AddRange(peripherals.Split(';'));
                }
                // The IntSFRWindow receives the project node and the chip's peripheral list from
                // chip_config, and editing is switched on.
                IntSFRWindow window = (IntSFRWindow)FindToolWindow(typeof(IntSFRWindow), 0, true);
                window.SetProjectNode(project);
                window.SetPeripherals(chip_config.GetPeripherals(debug_config.ChipName));
                window.SetEdit(true);
                if ((null == window) || (null == window.Frame))
                {
                    throw new NotSupportedException(Resources.CanNotCreateWindow);
                }
                IVsWindowFrame window_frame = (IVsWindowFrame)window.Frame;
                ErrorHandler.ThrowOnFailure(window_frame.Show());
            }
        }

        // Reconfigures the same SFRWindow instance as ShowSFR, with the internal-SFR caption and
        // length 8. Its query handler offers the command only for HR32Bit and CPP projects in
        // Break, while ShowSFR uses SFRWindow only for the other project types.
        private void ShowIntSFR(object sender, EventArgs e)
        {
            SFRWindow window = (SFRWindow)FindToolWindow(typeof(SFRWindow), 0, true);
            window.SetCaption(Resources.IntSFR);
            window.SetFilePath(chip_config.ChipFileDict[debug_config.ChipName]);
            window.SetLength(8);
            window.SetEditable(true);
            window.SetDevice(debug_config.DeviceType);
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame window_frame = (IVsWindowFrame)window.Frame;
            window.Refresh();
            ErrorHandler.ThrowOnFailure(window_frame.Show());
        }

        // Every exception, including the NotSupportedException thrown when no frame exists, is
        // caught here. Its message is kept only in a local variable, so a failure leaves the user
        // with neither a window nor a message.
        private void ShowStackInfo(object sender, EventArgs e)
        {
            try
            {
                StackInfoWindow window = (StackInfoWindow)FindToolWindow(typeof(StackInfoWindow), 0, true);
                window.SetCaption(Resources.StackInfoTitle);
                if ((null == window) || (null == window.Frame))
                {
                    throw new NotSupportedException(Resources.CanNotCreateWindow);
                }
                IVsWindowFrame window_frame = (IVsWindowFrame)window.Frame;
                window.Refresh();
                ErrorHandler.ThrowOnFailure(window_frame.Show());
            }
            catch (Exception ex)
            {
                string errstr = ex.Message;
            }
        }

        // Shows the debug-state window first and refreshes it afterwards, whereas the SFR windows
        // refresh before they are shown.
        private void ShowState(object sender, EventArgs e)
        {
            DebugStateWindow window = (DebugStateWindow)FindToolWindow(typeof(DebugStateWindow), 0, true);
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame window_frame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(window_frame.Show());
            if (window != null)
                window.Refresh();
        }

        // Shows the user command window without any data setup. The window is created on first
        // use.
        private void ShowCommandWindow(object sender, EventArgs e)
        {
            UserCommandWindow window = (UserCommandWindow)FindToolWindow(typeof(UserCommandWindow), 0, true);
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame window_frame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(window_frame.Show());
        }

        // Only the frame is needed, so the base ToolWindowPane type is enough. The run clock
        // window is created on first use and shown without any data setup.
        private void ShowRunClock(object sender, EventArgs e)
        {
            ToolWindowPane window = FindToolWindow(typeof(RunClockWindow), 0, true);
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame window_frame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(window_frame.Show());
        }

        #endregion

        #region 菜单响应

        // Modal dialog: the call blocks until the user closes it.
        private void AboutItemCallback(object sender, EventArgs e)
        {
            AboutBox ab = new AboutBox();
            ab.ShowDialog();
        }

        // Lets the user pick a document from the Docs folder next to the running executable, then
        // opens it with its associated program. For an executable at C:\VS\devenv.exe, the dialog
        // starts in C:\VS\Docs.
        private void HelpItemCallback(object sender, EventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            openFileDialog1.Filter = "pdf files (*.pdf)|*.pdf|All files (*.*)|*.*";
            string app_path = System.Windows.Forms.Application.ExecutablePath;
            app_path = Path.Combine(Path.GetDirectoryName(app_path), "Docs");
            openFileDialog1.InitialDirectory = app_path;
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.Multiselect = false;
            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // CheckFileExists is the dialog option (true by default), which makes the dialog
                // itself refuse a missing file. It does not test the chosen file.
                if (openFileDialog1.CheckFileExists)
                {
                    // Starting a Process with only a document path relies on shell execution, the
                    // .NET Framework default, which opens the file in its associated viewer.
                    System.Diagnostics.Process myprocess = new System.Diagnostics.Process();
                    myprocess.StartInfo.FileName = openFileDialog1.FileName;
                    myprocess.Start();
                }
            }
        }
        #endregion

        #region 菜单
        // Opens the fill-memory dialog with the memory range of the debugged project. On OK it
        // raises a RefreshMemory step so the windows see the new contents. Nothing happens when no
        // project is being debugged.
        private void ShowImport(object sender, EventArgs e)
        {
            if (DebuggingProjectNode == null)
                return;
            if (DebuggingProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || DebuggingProjectNode.GetProjectProperty("ProjectType") == "CPP")
            {
                string size_str = DebuggingProjectNode.GetProjectProperty("GCCRamSize");
                string address_str = DebuggingProjectNode.GetProjectProperty("GCCRamAddress");
                int start_addr;
                int range;
                // Without a GCCRamAddress property, the range comes from the chip database: start
                // 0x20000000 and a size taken from chip-info field 1, read as a decimal number.
                // With the property, both address and size are parsed as hexadecimal, so
                // GCCRamSize must be set whenever GCCRamAddress is.
                if (address_str == null || address_str == "")
                {
                    start_addr = Convert.ToInt32("20000000", 16);
                    string[] info = chip_config.GetChipInfo(debug_config.ChipName);
                    range = Convert.ToInt32(info[1]);
                }
                else
                {
                    start_addr = Convert.ToInt32(address_str, 16);
                    range = Convert.ToInt32(size_str, 16);
                }
                FillRam win = new FillRam(2);
                win.start_addr = start_addr;
                win.fill_range = range;
                // Last valid address. For start 0x20000000 and range 8192 (0x2000), max_addr is
                // 0x20001FFF.
                win.max_addr = start_addr + range - 1;
                win.SetRange();
                DialogResult res = win.ShowDialog();
                if (res == System.Windows.Forms.DialogResult.OK)
                {
                    RefreshMemory();
                }
            }
            else
            {
                // Other project types fill from address 0 up to chip-info field 1 minus one.
                // FillRam is constructed with argument 1 instead of 2.
                FillRam win = new FillRam(1);
                win.start_addr = 0;
                win.fill_range = Convert.ToInt32(chip_config.GetChipInfo(debug_config.ChipName)[1]);
                win.max_addr = Convert.ToInt32(chip_config.GetChipInfo(debug_config.ChipName)[1]) - 1;
                win.SetRange();
                DialogResult res = win.ShowDialog();
                if (res == System.Windows.Forms.DialogResult.OK)
                {
                    RefreshMemory();
                }
            }
        }

        // Opens the export dialog with a default file named saveram.txt in the project's output
        // folder and the address limits of the debugged project. Nothing happens when no project
        // is being debugged.
        private void ShowExport(object sender, EventArgs e)
        {
            if (DebuggingProjectNode == null)
                return;

            string filepath;
            string target_path = DebuggingProjectNode.GetProjectProperty("TargetPath");
            if (target_path == null)
                target_path = "";
            // A TargetPath that contains a colon is used as an absolute path; any other TargetPath
            // is taken as relative to the project folder. With ProjectFolder C:\proj and
            // TargetPath Debug, the file is C:\proj\Debug\saveram.txt. With TargetPath D:\out, it
            // is D:\out\saveram.txt.
            if (target_path.Contains(":"))
            {
                filepath = target_path;
            }
            else
            {
                filepath = DebuggingProjectNode.ProjectFolder + "\\" + target_path;
            }
            if (filepath[filepath.Length - 1] != '\\')
                filepath += "\\";
            filepath += "saveram.txt";

            if (DebuggingProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || DebuggingProjectNode.GetProjectProperty("ProjectType") == "CPP")
            {
                string rom_range_str = DebuggingProjectNode.GetProjectProperty("GCCRomSize");
                string ram_range_str = DebuggingProjectNode.GetProjectProperty("GCCRamSize");
                string rom_str = DebuggingProjectNode.GetProjectProperty("GCCRomAddress");
                string ram_str = DebuggingProjectNode.GetProjectProperty("GCCRamAddress");
                int ram_start;
                int ram_range;
                int rom_start;
                int rom_range;
                // Without GCCRamAddress, the defaults come from the chip info: RAM starts at
                // 0x20000000 with field 1 as its size, and ROM starts at 0 with twice field 0 as
                // its size. Otherwise all four properties are parsed as hexadecimal. The ROM start
                // goes through LDConfig.RomStart because GCCRomAddress holds the encoded layout
                // written by SetMemoryAssignToDefault.
                if (ram_str == null || ram_str == "")
                {
                    ram_start = Convert.ToInt32("20000000", 16);
                    rom_start = 0;
                    string[] info = chip_config.GetChipInfo(debug_config.ChipName);
                    ram_range = Convert.ToInt32(info[1]);
                    rom_range = Convert.ToInt32(info[0]) * 2;
                }
                else
                {
                    ram_start = Convert.ToInt32(ram_str, 16);
                    rom_start = Convert.ToInt32(LDConfig.RomStart(rom_str), 16);
                    ram_range = Convert.ToInt32(ram_range_str, 16);
                    rom_range = Convert.ToInt32(rom_range_str, 16);
                }
                // The dialog's upper limit covers whichever region ends higher. With RAM at
                // 0x20000000 + 0x2000 and ROM at 0 + 0x10000, max_addr is 0x20002000, while Range
                // stays the RAM size.
                int max_addr = Math.Max(ram_start + ram_range, rom_start + rom_range);
                ExportRam win = new ExportRam(2);
                win.SetFilepath(filepath);
                win.MaxAddr = max_addr;
                win.Range = ram_range;
                win.ShowDialog();
            }
            else
            {
                // Other project types export only RAM, so both limits are debug_config.RamSize.
                ExportRam win = new ExportRam(1);
                win.SetFilepath(filepath);
                win.MaxAddr = debug_config.RamSize;
                win.Range = debug_config.RamSize;
                win.ShowDialog();
            }
        }

        // Loads symbols and then data into the EEPROM window before showing it. Its query handler
        // enables the command only when the chip has EEPROM that can be debugged.
        private void EEPItemCallback(object sender, EventArgs e)
        {
            EEPROMWindow window = (EEPROMWindow)FindToolWindow(typeof(EEPROMWindow), 0, true);
            window.SetSymbol();
            window.SetData();
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            IVsWindowFrame window_frame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(window_frame.Show());
        }

        private void UpdateItemCallback(object sender, EventArgs e)
        {
        }

        // Lets the user choose which detected debug device to use. Devices are queried with
        // metadata generated from the startup project's configuration. No dialog appears unless
        // the query returns 0 and lists at least one device.
        private void ShowConnectSetting(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = GetStartUpProject();
            WeldeLia.Metadata metadata = project.GetProjectConfig().GenMetadata(0u);//获取编译参数
            WeldeLia.DeviceInfo[] infos = null;
            if (draleLia.iDebugEngine.Utils.Instance.GetDeviceInfos(metadata, ref infos) == 0 && infos.Length > 0)
            {
                ConnectSetting win = new ConnectSetting();
                foreach (WeldeLia.DeviceInfo info in infos)
                {
                    win.AddItem(info.Name);
                }
                bool connected = false;
                // The device held in Utils.Instance.ConnectedDeviceInfo is preselected only if a
                // device with the same name is still in the list. Otherwise the first entry is
                // selected.
                if (draleLia.iDebugEngine.Utils.Instance.ConnectedDeviceInfo != null)
                {
                    foreach (WeldeLia.DeviceInfo info in infos)
                    {
                        if (draleLia.iDebugEngine.Utils.Instance.ConnectedDeviceInfo.Name == info.Name)
                        {
                            connected = true;
                            break;
                        }
                    }
                }
                if (connected)
                    win.SetSelectedItem((object)draleLia.iDebugEngine.Utils.Instance.ConnectedDeviceInfo.Name);
                else
                    win.SetSelectedItem(0);

                if (win.ShowDialog() == DialogResult.OK)
                {
                    // The dialog returns a name, so the choice is mapped back to its DeviceInfo by
                    // name. If several devices share a name, the first match wins.
                    foreach (WeldeLia.DeviceInfo info in infos)
                    {
                        if (info.Name == win.Selected)
                        {
                            draleLia.iDebugEngine.Utils.Instance.ConnectedDeviceInfo = info;
                            break;
                        }
                    }
                }
            }
        }

        // Edits the configuration word of the startup project's chip. The chip is ChipType, or the
        // first chip usable for the project type when ChipType is missing or still the
        // $defaultchip$ placeholder. The word is ChipConfig, or the chip's default when ChipConfig
        // is missing, empty or $defaultconfig$. The word and the crystal value are written back
        // only when the dialog reports save.
        private void ConfigItemCallback(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = GetStartUpProject();
            if (project == null)
            {
                MessageBox.Show(Resources.NoStartupProject);
                return;
            }
            String target = project.GetProjectProperty("ChipType");

            if (target == null || target == "$defaultchip$")
            {
                debug_config.ChipName = chip_config.GetUsefulChips(project.GetProjectProperty("ProjectType", false))[0];
            }
            else
            {
                debug_config.ChipName = target;
            }
            UserInterface.ConfigDialog config = null;
            string crystal = project.GetProjectProperty("Crystal");
            // A missing Crystal property is passed to the dialog as an empty string.
            if (crystal != null)
            {
                config = new UserInterface.ConfigDialog(false, crystal);
            }
            else
            {
                config = new UserInterface.ConfigDialog(false, "");
            }
            config.SetChip(debug_config.ChipName, chip_config);
            config.Text = debug_config.ChipName;

            string config_str = project.GetProjectProperty("ChipConfig", false);
            if (config_str != null && config_str != "$defaultconfig$" && config_str != "")
            {
                debug_config.ChipConfig = config_str;
            }
            else
            {
                debug_config.ChipConfig = chip_config.GetDefaultConfig(debug_config.ChipName);
            }
            try
            {
                config.SetProperties(debug_config.ChipConfig);
            }
            catch
            {
                // Reached when the dialog rejects the stored word. The word is padded on the right
                // with 'F' up to the default word's length and applied again. For an 8-character
                // default and a stored word 1234, addlen is 4 and the word becomes 1234FFFF. A
                // stored word that is already as long or longer is left unchanged, and addlen is
                // then zero or negative. A second failure is not caught here.
                string default_str = chip_config.GetDefaultConfig(debug_config.ChipName);
                int addlen = default_str.Length - debug_config.ChipConfig.Length;
                debug_config.ChipConfig = debug_config.ChipConfig.PadRight(default_str.Length, 'F');
                // At this point the project property receives the dialog's current ConfigWord,
                // which is set before the padded word is applied to the dialog.
                project.SetProjectProperty("ChipConfig", config.ConfigWord);
                // A new Log replaces whatever logger the shared Utils instance held before the
                // message is written.
                draleLia.iDebugEngine.Utils.Instance.Logger = new draleLia.iDebugEngine.Log();
                draleLia.iDebugEngine.Utils.Instance.Logger.LogDebugMessage("配置字异常，已将配置字末尾补齐F:" + addlen);
                config.SetProperties(debug_config.ChipConfig);
            }
            config.MoveToCenter();
            config.ShowDialog();
            if (config.save)
            {
                debug_config.ChipConfig = config.ConfigWord;
                project.SetProjectProperty("ChipConfig", config.ConfigWord);
                project.SetProjectProperty("Crystal", config.crystal_value);
            }
        }

        // Changes the startup project's chip. The chip name is resolved the same way as in
        // ConfigItemCallback. Nothing changes when the dialog is cancelled or the same chip is
        // chosen again.
        private void ChipSelectCallback(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = GetStartUpProject();
            if (project == null)
            {
                MessageBox.Show(Resources.NoStartupProject);
                return;
            }
            String target = project.GetProjectProperty("ChipType");

            if (target == null || target == "$defaultchip$")
            {
                // GetUsefulChips must return at least one chip for the project type, because
                // element 0 is read without a check.
                debug_config.ChipName = chip_config.GetUsefulChips(project.GetProjectProperty("ProjectType"))[0];
            }
            else
            {
                debug_config.ChipName = target;
            }
            UserInterface.DeviceSelect dialog = new UserInterface.DeviceSelect(debug_config.ChipName, project.GetProjectProperty("ProjectType"));
            dialog.StartPosition = FormStartPosition.CenterScreen;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (debug_config.ChipName != dialog.CurChip)
                {
                    try
                    {
                        debug_config.ChipName = dialog.CurChip;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        return;
                    }

                    // A new chip gets its default configuration word, the project is cleaned, and
                    // then ChipType and ChipConfig are stored. ChipType must be written before
                    // SetMemoryAssignToDefault, which reads it back from the project to size the
                    // memory layout.
                    debug_config.ChipConfig = chip_config.GetDefaultConfig(dialog.CurChip);
                    project.Clean();
                    project.SetProjectProperty("ChipType", dialog.CurChip);
                    project.SetProjectProperty("ChipConfig", debug_config.ChipConfig);
                    if (project.GetProjectProperty("ProjectType") == "HR32Bit" || project.GetProjectProperty("ProjectType") == "CPP")
                    {
                        SetMemoryAssignToDefault(project);
                    }
                    else
                    {
                        RebindCompileProperties();
                    }
                    // Macros and the file processor are updated last, from the new chip name,
                    // after the memory or compile settings.
                    project.SetMacro(debug_config.ChipName);
                    project.SetFileProcessor(debug_config.ChipName);
                }
            }
        }

        // Loads the project's ConditionBreak text into debug_config before the dialog opens, using
        // an empty string when the property is missing. On OK, whatever
        // debug_config.ConditionBreak holds at that moment is saved back to the project.
        private void ShowConditionBreak(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = GetStartUpProject();
            if (project == null)
                return;
            string condition = project.GetProjectProperty("ConditionBreak", false);
            if (condition == null || condition == "")
            {
                debug_config.ConditionBreak = "";
            }
            else
            {
                debug_config.ConditionBreak = condition;
            }
            UserInterface.ConditionBreakpointForm dialog = new UserInterface.ConditionBreakpointForm();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                project.SetProjectProperty("ConditionBreak", debug_config.ConditionBreak);
            }
        }
        #endregion

        #region 菜单可用
        // Shared by the SFR, fill, export and command-window commands. They are shown and enabled
        // only when a startup project exists and the debugger is in Break; otherwise they are
        // hidden and disabled.
        private void DebugItemBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                    return;
                }
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break)
                {
                    my_command.Visible = true;
                    my_command.Enabled = true;
                }
                else
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
            }
        }

        // Memory command: requires a startup project and a Run or Break state, and is then shown
        // only for HR32Bit or CPP projects. The project type is read from DebuggingProjectNode,
        // not from the startup project.
        private void DebugRomItemBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                    return;
                }
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break || draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Run)
                {
                    if (DebuggingProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || DebuggingProjectNode.GetProjectProperty("ProjectType") == "CPP")
                    {
                        my_command.Visible = true;
                        my_command.Enabled = true;
                    }
                    else
                    {
                        my_command.Visible = false;
                        my_command.Enabled = false;
                    }
                }
                else
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
            }
        }

        // Debug-state window: offered only in Break and only for debugged projects that are
        // neither HR32Bit nor CPP. This is the opposite split from IntSFRBeforeQueryStatus.
        private void DebugStateWindowBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                    return;
                }
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break)
                {
                    if (DebuggingProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || DebuggingProjectNode.GetProjectProperty("ProjectType") == "CPP")
                    {
                        my_command.Visible = false;
                        my_command.Enabled = false;
                    }
                    else
                    {
                        my_command.Visible = true;
                        my_command.Enabled = true;
                    }
                }
                else
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
            }
        }

        // Internal SFR command: offered only in Break, and only when the debugged project is
        // HR32Bit or CPP.
        private void IntSFRBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                    return;
                }
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break)
                {
                    if (DebuggingProjectNode.GetProjectProperty("ProjectType") != "HR32Bit" && DebuggingProjectNode.GetProjectProperty("ProjectType") != "CPP")
                    {
                        my_command.Visible = false;
                        my_command.Enabled = false;
                    }
                    else
                    {
                        my_command.Visible = true;
                        my_command.Enabled = true;
                    }
                }
                else
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
            }
        }

        // Stack window: offered only in Break, for a debugged project of type EVMERIA, and only
        // while WeldeLia.DebugTarget.file_Version equals 1.
        private void StackInfoBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                    return;
                }
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break)
                {
                    if (DebuggingProjectNode.GetProjectProperty("ProjectType") == "EVMERIA" && WeldeLia.DebugTarget.file_Version == 1)
                    {
                        my_command.Visible = true;
                        my_command.Enabled = true;
                    }
                    else
                    {
                        my_command.Visible = false;
                        my_command.Enabled = false;
                    }
                }
                else
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
            }
        }

        // Debug settings command: hidden in Run, and hidden in Break whatever the project type. In
        // Design it is shown only for HR32Bit or CPP startup projects whose DebugTool property is
        // ESLink or HRLink; other project types stay hidden.
        private void DebugSettingBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    my_command.Enabled = false;
                    my_command.Visible = false;
                    return;
                }
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Run)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                    return;
                }
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break)
                {
                    if (DebuggingProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || DebuggingProjectNode.GetProjectProperty("ProjectType") == "CPP")
                    {
                        my_command.Visible = false;
                        my_command.Enabled = false;
                    }
                    else
                    {
                        my_command.Enabled = false;
                        my_command.Visible = false;
                    }
                    return;
                }
                else
                {
                    if (project.GetProjectProperty("ProjectType") == "HR32Bit" || project.GetProjectProperty("ProjectType") == "CPP")
                    {
                        string debug_tool = project.GetProjectProperty("DebugTool");
                        if (debug_tool != null && (debug_tool == "ESLink" || debug_tool == "HRLink"))
                        {
                            my_command.Visible = true;
                            my_command.Enabled = true;
                        }
                        else
                        {
                            my_command.Visible = false;
                            my_command.Enabled = false;
                        }
                    }
                    else
                    {
                        my_command.Enabled = false;
                        my_command.Visible = false;
                    }
                    return;
                }
            }
        }

        // Voltage command: offered only for startup projects that are neither HR32Bit nor CPP, and
        // only in Design state.
        private void SimulateItemBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    my_command.Enabled = false;
                    my_command.Visible = false;
                    return;
                }
                if (project.GetProjectProperty("ProjectType") == "HR32Bit" || project.GetProjectProperty("ProjectType") == "CPP")
                {
                    my_command.Enabled = false;
                    my_command.Visible = false;
                    return;
                }
                DTE dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (draleLia.iDebugEngine.Utils.Instance.DebugState != VsDebugState.Design)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
                else
                {
                    my_command.Visible = true;
                    my_command.Enabled = true;
                }
            }
        }

        // Run clock: shown when DebugState is anything other than Design and
        // debug_config.DeviceType equals one of the four listed values. For any other device type
        // it is hidden, and no startup project is required.
        private void RunClockBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                DTE dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (draleLia.iDebugEngine.Utils.Instance.DebugState != VsDebugState.Design && (debug_config.DeviceType == 0x200 || debug_config.DeviceType == 0x501 || debug_config.DeviceType == 0x603 || debug_config.DeviceType == 0x604))
                {
                    my_command.Visible = true;
                    my_command.Enabled = true;
                }
                else
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
            }
        }

        // The operate-setting command is always hidden and disabled, whatever the state.
        private void OperateSettingBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                my_command.Visible = false;
                my_command.Enabled = false;
            }
        }

        // EEPROM command: visible in Break and Run. It is enabled only when debug_config.HasEEP is
        // true and EEPInfo.candebug equals 1, so it can appear greyed out.
        private void EEPItemBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                DTE dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break || draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Run)
                {
                    my_command.Visible = true;
                    if (debug_config.HasEEP)
                    {
                        if (debug_config.EEPInfo.candebug == 1)
                        {
                            my_command.Enabled = true;
                        }
                        else
                        {
                            my_command.Enabled = false;
                        }
                    }
                    else
                        my_command.Enabled = false;
                }
                else
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
            }
        }

        // The update command is always hidden and disabled; its action handler has an empty body.
        private void UpdateBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                my_command.Enabled = false;
                my_command.Visible = false;
            }
        }

        // Shown and enabled only outside Break and Run, and only when there is a startup project.
        // Unlike the other handlers, the project lookup happens before the sender check.
        private void ConnectBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            EVMERIAProjectNode project = GetStartUpProject();
            if (project == null)
            {
                my_command.Visible = false;
                my_command.Enabled = false;
                return;
            }
            if (null != my_command)
            {
                DTE dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break || draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Run)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
                else
                {
                    my_command.Visible = true;
                    my_command.Enabled = true;
                }
            }
        }

        // Makes the command visible and enabled unconditionally; it is attached to the chip import
        // command.
        private void BeforeQueryStatusAlwaysVisiable(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                my_command.Visible = true;
                my_command.Enabled = true;
            }
        }

        // HR10M tool: hidden during Break and Run and shown otherwise, regardless of whether there
        // is a startup project.
        private void HR10MBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                DTE dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break || draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Run)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
                else
                {
                    my_command.Visible = true;
                    my_command.Enabled = true;
                }
            }
        }
        // Link tool: follows the same rule as HR10MBeforeQueryStatus.
        private void LinkBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                DTE dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break || draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Run)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
                else
                {
                    my_command.Visible = true;
                    my_command.Enabled = true;
                }
            }
        }

        // Changes only Enabled, never Visible. The command is disabled when there is no startup
        // project, during Break or Run, or while is_property_shown is true.
        private void ConfigBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    my_command.Enabled = false;
                    return;
                }
                DTE dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break || draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Run || is_property_shown)
                {
                    my_command.Enabled = false;
                }
                else
                {
                    my_command.Enabled = true;
                }
            }
        }

        // Debug without download: requires a startup project whose type is not EVMERIALib, and is
        // shown only while EnvDTE reports design mode.
        private void DebugBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null || project.GetProjectProperty("ProjectType") == "EVMERIALib")
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                    return;
                }
                DTE dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (dte.Debugger.CurrentMode == dbgDebugMode.dbgDesignMode)
                {
                    my_command.Enabled = true;
                    my_command.Visible = true;
                }
                else
                {
                    my_command.Enabled = false;
                    my_command.Visible = false;
                }
            }
        }

        // Reset: offered only in Break, without checking for a startup project.
        private void ResetBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break)
                {
                    my_command.Visible = true;
                    my_command.Enabled = true;
                }
                else
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
            }
        }

        /// <summary>
        /// 激活某个命令
        /// </summary>
        /// <param name="cmdID">命令ID</param>
        /// <param name="flag">激活标记</param>
        /// <returns>成功返回true，失败返回false</returns>
        public bool EnableCommand(int cmdID, bool flag)
        {
            // Looks up a command in this package's command set by ID and sets its Enabled flag,
            // returning false when no command with that ID was registered. A BeforeQueryStatus
            // handler attached to the command sets Enabled again whenever the shell queries it, so
            // the value set here lasts only until then.
            bool ret = false;
            OleMenuCommandService oleMenuCmdService = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            CommandID menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, cmdID);
            System.ComponentModel.Design.MenuCommand menu_item = oleMenuCmdService.FindCommand(menu_cmd);
            if (menu_item != null)
            {
                menu_item.Enabled = flag;
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// 设置某个命令的可视性
        /// </summary>
        /// <param name="cmdID">命令ID</param>
        /// <param name="flag">可视标记</param>
        /// <returns>成功返回true，失败返回false</returns>
        public bool VisibleCommand(int cmdID, bool flag)
        {
            // Same lookup as EnableCommand, but sets Visible. A BeforeQueryStatus handler on the
            // command can override the value at the next query.
            bool ret = false;
            OleMenuCommandService oleMenuCmdService = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            CommandID menu_cmd = new CommandID(GuidList.guidProjectManagerCmdSet, cmdID);
            System.ComponentModel.Design.MenuCommand menu_item = oleMenuCmdService.FindCommand(menu_cmd);
            if (menu_item != null)
            {
                menu_item.Visible = flag;
                ret = true;
            }
            return ret;
        }
        #endregion

        #region 工具

        /// <summary>
        /// 获取在解决方案中设置的启动项目
        /// </summary>
        /// <returns></returns>
        public EVMERIAProjectNode GetStartUpProject()
        {
            // Reads the solution's StartupProject property and returns the EVMERIA node of the
            // first project whose Name matches it exactly. Returns null when no startup project is
            // set, when nothing matches, and on any exception, including a match that is not an
            // OAProject or whose node is not an EVMERIAProjectNode. Many query handlers call it,
            // so it runs each time the shell refreshes menu state.
            try
            {
                EnvDTE.DTE env_dte = (EnvDTE.DTE)GetService(typeof(DTE));
                // The property holds the startup project's name, and an empty string means none is
                // set.
                string project_name = env_dte.Solution.Properties.Item("StartupProject").Value as string;
                if (project_name == "")
                    return null;
                foreach (EnvDTE.Project project in env_dte.Solution.Projects)
                {
                    if (project.Name == project_name)
                    {
                        OAProject oap = project as OAProject;
                        return (EVMERIAProjectNode)oap.Project;
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Three branches. In Break, it edits the debugged project's interrupt and verify settings
        // and also pushes them to the running debug process. For HR32Bit and CPP projects in other
        // states, it opens the GCC debug setting dialog over a device link. For other projects, it
        // edits the same two settings without touching any debug process. A missing DebugInterrupt
        // counts as true and a missing VerifyAfterDownload as false.
        private void ShowDebugSetting(object sender, EventArgs e)
        {
            EVMERIAProjectNode project = GetStartUpProject();
            if (project == null)
            {
                return;
            }

            if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break)
            {
                // In Break the settings belong to DebuggingProjectNode; the startup project only
                // decides whether the handler proceeds at all.
                project = DebuggingProjectNode;
                String target = project.GetProjectProperty("ChipType");

                if (target == null || target == "$defaultchip$")
                {
                    debug_config.ChipName = chip_config.GetUsefulChips(project.GetProjectProperty("ProjectType", false))[0];
                }
                else
                {
                    debug_config.ChipName = target;
                }

                UserInterface.DebugSetting debug_setting = new UserInterface.DebugSetting();
                string is_interrupt_str = project.GetProjectProperty("DebugInterrupt", false);
                if (is_interrupt_str == null || is_interrupt_str == "true")
                {
                    debug_setting.IsInterrupt = true;
                }
                else
                {
                    debug_setting.IsInterrupt = false;
                }

                string is_verify_str = project.GetProjectProperty("VerifyAfterDownload", false);
                if (is_verify_str == null || is_verify_str == "false")
                {
                    debug_setting.IsVerify = false;
                }
                else
                {
                    debug_setting.IsVerify = true;
                }
                debug_setting.SetCheckBox();

                debug_setting.SetInterrupt();
                if (debug_setting.ShowDialog() == DialogResult.OK)
                {
                    // Both values go into one metadata object that is handed to the running debug
                    // process, so the change applies to the current session as well as being saved
                    // in the project.
                    WeldeLia.Metadata device_metadata = new WeldeLia.Metadata();
                    if (debug_setting.IsInterrupt)
                    {
                        debug_config.DebugInterrupt = true;
                        project.SetProjectProperty("DebugInterrupt", "true");
                    }
                    else
                    {
                        debug_config.DebugInterrupt = false;
                        project.SetProjectProperty("DebugInterrupt", "false");
                    }
                    device_metadata.SetMetadata("DebugInterrupt", (object)debug_config.DebugInterrupt);

                    debug_config.VerifyAfterDownload = debug_setting.IsVerify;
                    if (debug_setting.IsVerify)
                    {
                        project.SetProjectProperty("VerifyAfterDownload", "true");
                    }
                    else
                    {
                        project.SetProjectProperty("VerifyAfterDownload", "false");
                    }
                    device_metadata.SetMetadata("VerifyAfterDownload", (object)debug_config.VerifyAfterDownload);

                    draleLia.iDebugEngine.Utils.Instance.IDebugProcess.SetMetadata(device_metadata);
                }
            }
            else if (project.GetProjectProperty("ProjectType") == "HR32Bit" || project.GetProjectProperty("ProjectType") == "CPP")
            {
                // The device status helper is built on LinkServer.exe, located in the
                // Extensions\Application folder under debug_config.StartUpPath.
                string app_path = Path.Combine(debug_config.StartUpPath, "Extensions\\Application\\LinkServer.exe");
                draleLia.iDebugger32.DeviceStatus device_status = new draleLia.iDebugger32.DeviceStatus(app_path);
                try
                {
                    bool back_main_flag = false;
                    // A non-empty ResetFunc means reset-to-main is on. The checkbox result is
                    // saved back as main, or as an empty string when unchecked.
                    string reset_str = project.GetProjectProperty("ResetFunc");
                    if (reset_str == null || reset_str == "")
                    {
                        back_main_flag = false;
                    }
                    else
                    {
                        back_main_flag = true;
                    }
                    DebugSettingGCC win = new DebugSettingGCC(back_main_flag, device_status);
                    // The dialog opens only when InitData succeeds; otherwise the
                    // connection-failure message is shown instead.
                    if (win.InitData())
                    {
                        win.ShowDialog();
                        back_main_flag = win.ResetToMainCheck.Checked;
                        if (back_main_flag)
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
                        MessageBox.Show(Resources.ConnectFailed);
                    }
                }
                catch
                {

                }
                finally
                {
                    // Closes the device link on every path, including after a failed InitData or
                    // an exception, which the empty catch above discards.
                    device_status.Close();
                }
            }
            else
            {
                string chip_type = project.GetProjectProperty("ChipType");

                if (chip_type == null || chip_type == "$defaultchip$")
                {
                    debug_config.ChipName = chip_config.GetUsefulChips(project.GetProjectProperty("ProjectType", false))[0];
                }
                else
                {
                    debug_config.ChipName = chip_type;
                }

                UserInterface.DebugSetting debug_setting = new UserInterface.DebugSetting();
                string is_interrupt_str2 = project.GetProjectProperty("DebugInterrupt", false);
                if (is_interrupt_str2 == null || is_interrupt_str2 == "true")
                {
                    debug_setting.IsInterrupt = true;
                }
                else
                {
                    debug_setting.IsInterrupt = false;
                }

                string is_verify_str2 = project.GetProjectProperty("VerifyAfterDownload", false);
                if (is_verify_str2 == null || is_verify_str2 == "false")
                {
                    debug_setting.IsVerify = false;
                }
                else
                {
                    debug_setting.IsVerify = true;
                }
                debug_setting.SetCheckBox();

                debug_setting.SetInterrupt();
                if (debug_setting.ShowDialog() == DialogResult.OK)
                {
                    if (debug_setting.IsInterrupt)
                    {
                        debug_config.DebugInterrupt = true;
                        project.SetProjectProperty("DebugInterrupt", "true");
                    }
                    else
                    {
                        debug_config.DebugInterrupt = false;
                        project.SetProjectProperty("DebugInterrupt", "false");
                    }

                    debug_config.VerifyAfterDownload = debug_setting.IsVerify;
                    if (debug_setting.IsVerify)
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

        // Delegates to the startup project and does nothing when there is none.
        private void DebugWithoutDownload(object sender, System.EventArgs e)
        {
            EVMERIAProjectNode project = GetStartUpProject();
            if (project != null)
            {
                project.StartDebugWithoutDownload();
            }
        }

        private void DownloadHex(object sender, EventArgs e)
        {
        }

        // Requests a target reset by setting the shared VirtualStep to Reset and then raising the
        // standard Step Into command through DTE. VirtualStep is set first so that it is already
        // in place when the step starts. RefreshMemory uses the same mechanism.
        private void ResetDebug(object sender, EventArgs e)
        {
            draleLia.iDebugEngine.Utils.Instance.VirtualStep = draleLia.iDebugEngine.VirtualStepType.Reset;
            DTE dte = GetService(typeof(SDTE)) as DTE;
            object customIn = "";
            object customOut = null;
            // The command group is the VSStd97CmdID GUID wrapped in braces. The empty customIn and
            // null customOut are the in and out arguments that Commands.Raise requires.
            dte.Commands.Raise("{" + typeof(VSConstants.VSStd97CmdID).GUID.ToString() + "}", (int)VSConstants.VSStd97CmdID.StepInto, ref customIn, ref customOut);
        }

        // Condition breakpoint command: hidden when there is no startup project and for HR32Bit or
        // CPP projects. Otherwise it is shown in Break and Design and hidden in Run.
        private void ConditionBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                    return;
                }
                if (project.GetProjectProperty("ProjectType") == "HR32Bit" || project.GetProjectProperty("ProjectType") == "CPP")
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                    return;
                }
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Break || draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Design)
                {
                    my_command.Visible = true;
                    my_command.Enabled = true;
                }
                else
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
            }
        }
        #endregion

        // Same Step Into mechanism as ResetDebug, with VirtualStep set to RefreshMemory. It is
        // called after a successful fill and by MemoryCallbackProc when write_memory_flag is
        // non-zero.
        public void RefreshMemory()
        {
            draleLia.iDebugEngine.Utils.Instance.VirtualStep = draleLia.iDebugEngine.VirtualStepType.RefreshMemory;
            DTE dte = GetService(typeof(SDTE)) as DTE;
            object customIn = "";
            object customOut = null;
            dte.Commands.Raise("{" + typeof(VSConstants.VSStd97CmdID).GUID.ToString() + "}", (int)VSConstants.VSStd97CmdID.StepInto, ref customIn, ref customOut);
        }

        // Runs on a new thread started by RefreshWindows. With write_memory_flag at 0, it
        // refreshes whichever of the SFR, debug-state, internal SFR and memory windows are
        // visible; otherwise it raises a RefreshMemory step. IsVisible returns S_OK (0) for a
        // visible frame, hence the comparisons with 0.
        public void MemoryCallbackProc()
        {
            if (write_memory_flag == 0)
            {
                // A window that was never opened is not created here (null): it has nothing to refresh.
                SFRWindow sfr_window = (SFRWindow)FindToolWindow(typeof(SFRWindow), 0, false);
                if (sfr_window != null && ((IVsWindowFrame)sfr_window.Frame).IsVisible() == 0)
                    sfr_window.Refresh();

                DebugStateWindow state_window = (DebugStateWindow)FindToolWindow(typeof(DebugStateWindow), 0, false);
                if (state_window != null && ((IVsWindowFrame)state_window.Frame).IsVisible() == 0)
                    state_window.Refresh();

                IntSFRWindow intsfr_window = (IntSFRWindow)FindToolWindow(typeof(IntSFRWindow), 0, false);
                if (intsfr_window != null && ((IVsWindowFrame)intsfr_window.Frame).IsVisible() == 0)
                    intsfr_window.Refresh();

                // Unlike the three windows above, the memory window is created when missing, so a
                // memory window that was never opened is created by this refresh.
                MemoryWindow window = (MemoryWindow)FindToolWindow(typeof(MemoryWindow), 0, true);

                IVsWindowFrame frame = (IVsWindowFrame)window.Frame;
                if (frame.IsVisible() == 0)
                    window.Refresh();
            }
            else
                RefreshMemory();
            // Reset after either path, so one write request leads to one RefreshMemory.
            write_memory_flag = 0;
        }

        public void RefreshWindows()
        {
            // Each call starts a separate foreground thread, and the caller does not wait for it
            // to finish.
            System.Threading.Thread thread = new System.Threading.Thread(MemoryCallbackProc);
            thread.Start();
        }

        // Returns true for an acceptable name and false for a rejected one, whatever the name
        // suggests; null returns true. Rejected characters are , ; = ' + * $ & ~ " < > # / % ? !
        // and ^, and when shortname is true also -, \ and :. For example, "main" gives true, "a;b"
        // gives false, and "a-b" gives false with shortname but true without it.
        public bool IsInvalidName(string name, bool shortname = true)
        {
            if (name == null)
                return true;
            if (!(!name.Contains(",") && !name.Contains(";") && !name.Contains("=") && !name.Contains("'") && !name.Contains("+") && !name.Contains("*")
                && !name.Contains("$") && !name.Contains("&") && !name.Contains("~") && !name.Contains("\"") && !name.Contains("<") && !name.Contains(">")
                && !name.Contains("#") && !name.Contains("/") && !name.Contains("%") && !name.Contains("?") && !name.Contains("!")) || name.Contains("^"))
            {
                return false;
            }
            if (shortname && (name.Contains("-") || name.Contains("\\") || name.Contains(":")))
                return false;
            return true;
        }

        public void RefreshDebugTools()
        {
            try
            {
                // Runs the hexadecimal display toggle twice, so the setting ends where it started.
                // Any exception, such as the command being unavailable, is swallowed.
                DTE dte = GetService(typeof(DTE)) as DTE;
                dte.ExecuteCommand("Debug.HexadecimalDisplay", "");
                dte.ExecuteCommand("Debug.HexadecimalDisplay", "");
            }
            catch { }
        }

        // Reads and sets the voltage index of a connected HR10M device. The device is opened with
        // the HR10M device ID, its reported type is checked against the same ID, and it is closed
        // on every exit path.
        public void ShowVoltage(object sender, EventArgs e)
        {
            device_status = new DeviceStatus();
            WeldeLia.DeviceInfo info;
            if (device_status.OpenDevice(out info, chip_config.DeviceIDDict["HR10M"]) != WeldeLia.iConstants.S_OK)
            {
                device_status.Close();
                MessageBox.Show(Resources.NoHR10MConnected);
                return;
            }
            if (info.Type != chip_config.DeviceIDDict["HR10M"])
            {
                device_status.Close();
                MessageBox.Show(Resources.NoHR10MConnected);
                return;
            }
            WeldeLia.Metadata metadata = new WeldeLia.Metadata();
            metadata.SetMetadata("DeviceVoltage", (object)0);
            // Index 0 is used when the status read fails.
            int index = 0;
            if (device_status.GetDeviceStatus(ref metadata) == WeldeLia.iConstants.S_OK)
            {
                object value;
                metadata.GetMetadata("DeviceVoltage", out value);
                index = (int)value;
            }

            // Chip-info field 23 lists voltage labels separated by ';'. When it is empty, the
            // dialog offers 5V, 3.3V and 3V instead. The device stores the selected index into
            // this list, not the label.
            string chip_info = chip_config.GetChipInfo(debug_config.ChipName)[23];
            string[] items;
            if (chip_info == null || chip_info == "")
            {
                items = new string[] { "5V", "3.3V", "3V" };
            }
            else
            {
                items = chip_info.Split(';');
            }
            VoltageDialog dialog = new VoltageDialog(items, index);
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                index = dialog.Index;
                metadata.SetMetadata("DeviceVoltage", (object)index);
                device_status.SetDeviceStatus(metadata);
            }
            device_status.Close();
        }

        // Walks three nested registry keys under HKEY_CURRENT_USER\SOFTWARE and returns the
        // InstallPath value as a string. A missing key or value at any level gives an empty
        // string, which the callers treat as not installed.
        private string GetESBurnerPath()
        {
            Microsoft.Win32.RegistryKey os = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE");
            if (os == null)
                return "";
            Microsoft.Win32.RegistryKey ixberex = os.OpenSubKey("IXBEREX");
            if (ixberex == null)
                return "";
            Microsoft.Win32.RegistryKey esburner = ixberex.OpenSubKey("ESBurner");
            if (esburner == null)
                return "";
            object obj = esburner.GetValue("InstallPath");
            if (obj == null)
            {
                return "";
            }
            else
                return obj.ToString();
        }

        // Starts Burner.exe from the registered install folder, with the argument HR10M and that
        // folder as the working directory. Shows a message instead when the path is empty or
        // Burner.exe is absent.
        public void ShowHR10M(object sender, EventArgs e)
        {
            string path = GetESBurnerPath();
            if (path == "" || !File.Exists(Path.Combine(path, "Burner.exe")))
            {
                MessageBox.Show(Resources.NoESBurner);
                return;
            }

            System.Diagnostics.Process my_process = new System.Diagnostics.Process();
            my_process.StartInfo.FileName = Path.Combine(path, "Burner.exe");
            my_process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            my_process.StartInfo.WorkingDirectory = path;
            my_process.StartInfo.Arguments = "HR10M";
            my_process.Start();
        }
        // If a process named HR10M is already running, restores its main window (9 is SW_RESTORE)
        // and brings it to the front. Otherwise it starts HR10M.exe from the application's startup
        // folder with the argument ICD. The process name comparison is case-sensitive.
        public void ShowICD(object sender, EventArgs e)
        {
            System.Diagnostics.Process[] process_list = System.Diagnostics.Process.GetProcesses();
            foreach (System.Diagnostics.Process process in process_list)
            {
                if (process.ProcessName == "HR10M".ToUpper())
                {
                    try
                    {
                        IntPtr my_proc = process.MainWindowHandle;
                        ShowWindowAsync(my_proc, 9);
                        SetForegroundWindow(my_proc);
                    }
                    catch {
                        // Reached only when one of the window calls throws; the method then
                        // returns without starting a new process.
                        MessageBox.Show(Resources.AlreadyRunning);
                    }
                    return;
                }
            }

            string app_path = System.Windows.Forms.Application.StartupPath;
            app_path = Path.Combine(app_path, "HR10M.exe");
            System.Diagnostics.Process my_process = new System.Diagnostics.Process();
            my_process.StartInfo.FileName = app_path;
            my_process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            my_process.StartInfo.Arguments = "ICD";
            my_process.Start();
        }

        // Same launch as ShowHR10M, except that the argument is ESLink2.
        public void ShowLinkv2(object sender, EventArgs e)
        {
            string path = GetESBurnerPath();
            if (path == "" || !File.Exists(Path.Combine(path, "Burner.exe")))
            {
                MessageBox.Show(Resources.NoESBurner);
                return;
            }

            System.Diagnostics.Process my_process = new System.Diagnostics.Process();
            my_process.StartInfo.FileName = Path.Combine(path, "Burner.exe");
            my_process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            my_process.StartInfo.WorkingDirectory = path;
            my_process.StartInfo.Arguments = "ESLink2";
            my_process.Start();
        }

        #region FindCallback

        // Collects the EVMERIA node of every solution project. The first project that is not an
        // OAProject, or whose node is not an EVMERIAProjectNode, throws, and the catch then
        // returns only the nodes gathered before it.
        public List<EVMERIAProjectNode> GetProjectNodes()
        {
            List<EVMERIAProjectNode> ret = new List<EVMERIAProjectNode>();
            try
            {
                EnvDTE.DTE env_dte = (EnvDTE.DTE)GetService(typeof(DTE));
                foreach (Project p in env_dte.Solution.Projects)
                {
                    OAProject oap = p as OAProject;
                    ret.Add((EVMERIAProjectNode)oap.Project);
                }
            }
            catch (Exception) { }
            return ret;
        }

        #endregion

        #region 工具链
        // Applies the tool chain chosen for a project. A null project, or a chain with an empty
        // Path, changes nothing. For chain path C:\tc, the processor file becomes
        // C:\tc\tools\bin\processor.ini, the C tools C:\tc\tools\bin, the assembler
        // C:\tc\toolsasm\bin and GCC C:\tc\bin.
        public void SetToolChain(EVMERIAProjectNode project_node)
        {
            if (project_node == null)
                return;
            toolchains_mgr.InitProjectObjects(project_node);
            ToolChain tool_chain = toolchains_mgr.GetCurrentToolPath(project_node);
            if (tool_chain.Path == "")
            {
                return;
            }
            string chain_path = tool_chain.Path;
            // HRType is static on CompileOption, and Compiler.Configuration.tool_chain_type below
            // is static as well, so the project most recently passed here decides both values for
            // every project.
            CompileOption.HRType = tool_chain.Type;

            debug_config.ProcessFile = Path.Combine(chain_path, "tools\\bin\\processor.ini");
            compiler.SetCPath(Path.Combine(chain_path, "tools\\bin"));
            compiler.SetASMPath(Path.Combine(chain_path, "toolsasm\\bin"));
            compiler.SetGCCPath(Path.Combine(chain_path, "bin"), tool_chain.Name, tool_chain.Version);
            debug_config.GdbFile = compiler.GDBExe;
            // Chains that support HR32Bit or CPP set the tool chain kind from Type: GCC and ES32CC
            // map to their own kinds, and any other type maps to LLVM.
            if (tool_chain.Support.Contains("HR32Bit") || tool_chain.Support.Contains("CPP"))
            {
                if (tool_chain.Type == "GCC")
                    Compiler.Configuration.tool_chain_type = Compiler.Configuration.ToolChainType.TC_GCC;
                else if (tool_chain.Type == "ES32CC")
                    Compiler.Configuration.tool_chain_type = Compiler.Configuration.ToolChainType.TC_ES32CC;
                else
                    Compiler.Configuration.tool_chain_type = Compiler.Configuration.ToolChainType.TC_LLVM;

                // sys_include is replaced with the GCC system includes. The language service
                // search path for this project is the system list followed by the project's user
                // includes.
                project_node.sys_include = new List<string>();
                project_node.sys_include.AddRange(compiler.GCCSysIncludes);
                List<string> dirs = new List<string>();
                if (project_node.sys_include != null)
                {
                    dirs.AddRange(project_node.sys_include);
                }
                if (project_node.user_include != null)
                {
                    dirs.AddRange(project_node.user_include);
                }
                EvnoDex.EVMERIALanguageService.SetSearchDirectories(project_node.Url, dirs);
            }
            else
            {
                // Other chains get a single system include directory, the C include path, and the
                // assembler language service is given the chain's tools\bin folder.
                project_node.sys_include = new List<string>();
                project_node.sys_include.Add(compiler.CIncludePath);
                EvnoDex.EVMERIALanguageService.SetSearchDirectories(project_node.Url, project_node.sys_include);

                string toolbin = Path.Combine(chain_path, "tools\\bin");
                HASMManager.HASMLanguageService.SetToolsBin(toolbin);
            }
        }

        // Reapplies the selection to the startup project after the tool chain dialog closes. With
        // no startup project, SetToolChain returns at once.
        public void ShowToolChains(object sender, EventArgs e)
        {
            toolchains_mgr.ShowToolchainSetting();
            SetToolChain(GetStartUpProject());
        }

        public void ShowOperateSetting(object sender, EventArgs e)
        {
            // debug_config.OperateSetting is updated only when the dialog returns OK.
            OperationSetting win = new OperationSetting();
            if (win.ShowDialog() == DialogResult.OK)
            {
                debug_config.OperateSetting = win.GetStatus();
            }
        }

        // Tool chain command: offered only when there is a startup project and only in Design
        // state.
        private void ToolChainsBeforeQueryStatus(object sender, EventArgs e)
        {
            OleMenuCommand my_command = sender as OleMenuCommand;
            if (null != my_command)
            {
                EVMERIAProjectNode project = GetStartUpProject();
                if (project == null)
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                    return;
                }
                if (draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Design)
                {
                    my_command.Visible = true;
                    my_command.Enabled = true;
                }
                else
                {
                    my_command.Visible = false;
                    my_command.Enabled = false;
                }
            }
        }
        #endregion
        #region 导入
        // Imports a chip package (.esc archive). The archive is unpacked into a TEMP folder named
        // eschip plus a random number below 10000, and it must contain a Readme file whose text
        // the user confirms. Every top-level folder except EVMERIA is merged into the
        // application's startup folder and the chip dictionaries are reloaded. An EVMERIA folder
        // is then merged into each registered EVMERIA tool chain that the user ticks.
        private void ShowImportChipWindow(object sender, EventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            openFileDialog1.Filter = "esc files (*.esc)|*.esc|All files (*.*)|*.*";
            openFileDialog1.Title = Resources.ImportChip;
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.Multiselect = false;
            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (File.Exists(openFileDialog1.FileName))
                {
                    Random rnd = new Random();
                    string temp = Environment.GetEnvironmentVariable("TEMP");
                    DirectoryInfo dir_info = new DirectoryInfo(temp);
                    string temp_folder = Path.Combine(dir_info.FullName, "eschip" + rnd.Next(10000));
                    // Two imports can draw the same random number, so an existing folder with this
                    // name is deleted first to keep leftovers from mixing with the new contents.
                    if (Directory.Exists(temp_folder))
                        Directory.Delete(temp_folder, true);
                    if (!ZipArchive.UnZip2(openFileDialog1.FileName, temp_folder))
                    {
                        MessageBox.Show(string.Format(Resources.InvalidESC));
                        return;
                    }
                    string readme = Path.Combine(temp_folder, "Readme");
                    if (!File.Exists(readme))
                    {
                        MessageBox.Show(string.Format(Resources.InvalidESC));
                        return;
                    }
                    // Code page 936 is the Simplified Chinese GBK code page, so the Readme is
                    // decoded with it rather than as UTF-8.
                    Encoding encoding = System.Text.Encoding.GetEncoding(936);
                    readme = File.ReadAllText(readme, encoding);
                    if (MessageBox.Show(string.Format(Resources.ConfirmImportESC, readme), Resources.ImportESC, MessageBoxButtons.YesNo) != System.Windows.Forms.DialogResult.Yes)
                    {
                        return;
                    }
                    string[] subfolders = Directory.GetDirectories(temp_folder);
                    foreach (string subfolder in subfolders)
                    {
                        DirectoryInfo dir_info2 = new DirectoryInfo(subfolder);
                        string name = dir_info2.Name;
                        // The EVMERIA folder is skipped here and handled in the second loop,
                        // because it goes into tool chain folders instead of the startup folder.
                        if (name.ToUpper() == "EVMERIA")
                            continue;
                        string target_folder = Path.Combine(Application.StartupPath, name);
                        CopyWholeFolder(subfolder, target_folder, true);
                    }
                    // Reloaded after the chip folders are copied and before the tool chains are
                    // updated, so the dictionaries already see the new chip files.
                    ChipConfig.RefreshDictionaries();
                    foreach (string subfolder in subfolders)
                    {
                        DirectoryInfo dir_info2 = new DirectoryInfo(subfolder);
                        string name = dir_info2.Name;
                        if (name.ToUpper() == "EVMERIA")
                        {
                            // Tool chains are registered as subkeys of ToolChains in the same
                            // registry branch. Each subkey's type value selects the candidates,
                            // and its path value is the copy target for the ticked ones.
                            Microsoft.Win32.RegistryKey os = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE");
                            Microsoft.Win32.RegistryKey ixberex = os.OpenSubKey("IXBEREX");
                            Microsoft.Win32.RegistryKey toolchains = ixberex.OpenSubKey("ToolChains");
                            if (toolchains != null)
                            {
                                string[] subkeys = toolchains.GetSubKeyNames();
                                List<string> imports = new List<string>();
                                foreach (string subkey in subkeys)
                                {
                                    Microsoft.Win32.RegistryKey curkey = toolchains.OpenSubKey(subkey);
                                    string cur_type = curkey.GetValue("type").ToString();
                                    if (cur_type.ToUpper() == "EVMERIA")
                                    {
                                        imports.Add(subkey);
                                    }
                                }
                                if (imports.Count > 0)
                                {
                                    UpdateToolchainsWindow win = new UpdateToolchainsWindow();
                                    win.Init(imports);
                                    // Cancelling the selection returns before the success message,
                                    // after the chip folders have already been copied.
                                    if (win.ShowDialog() != DialogResult.OK)
                                        return;
                                    List<string> checked_items = win.GetCheckedItems();
                                    foreach (string check_item in checked_items)
                                    {
                                        Microsoft.Win32.RegistryKey curkey = toolchains.OpenSubKey(check_item);
                                        string curpath = curkey.GetValue("path").ToString();
                                        CopyWholeFolder(subfolder, curpath, true);
                                    }
                                }
                            }
                        }
                    }
                    MessageBox.Show(string.Format(Resources.ImportESCSucceed, readme));
                }
            }
        }

        // Copies a folder tree into dest, creating folders as needed; it returns false only when
        // source does not exist. Files named HIC.H, in any case, are merged instead of copied:
        // each h_reg block whose header name does not yet appear in the target HIC.H (compared
        // case-insensitively) is appended, with a CRLF before and after it. All other files are
        // copied using the given overwrite flag.
        private bool CopyWholeFolder(string source, string dest, bool overwrite)
        {
            if (!Directory.Exists(source))
                return false;
            if (!Directory.Exists(dest))
                Directory.CreateDirectory(dest);
            string[] files = Directory.GetFiles(source);
            foreach (string item in files)
            {
                string filename = Path.GetFileName(item);
                if (filename.ToUpper() == "HIC.H")
                {
                    string content = File.ReadAllText(item);
                    string target_hic = Path.Combine(dest, filename);
                    // The target HIC.H must already exist, because File.ReadAllText throws for a
                    // missing file.
                    string target_hic_content = File.ReadAllText(target_hic);
                    Match m = h_reg.Match(content);
                    while (m.Success)
                    {
                        // Only the header name is checked, so a block is skipped when that name
                        // appears anywhere in the target file, even inside a different block.
                        string file_inc = m.Result("${h_file}").ToUpper();
                        if (!target_hic_content.ToUpper().Contains(file_inc))
                        {
                            File.AppendAllText(target_hic, "\r\n");
                            File.AppendAllText(target_hic, m.Result("${include}"));
                            File.AppendAllText(target_hic, "\r\n");
                        }
                        m = m.NextMatch();
                    }
                }
                else
                {
                    File.Copy(item, Path.Combine(dest, filename), overwrite);
                }
            }
            string[] subdirs = Directory.GetDirectories(source);
            foreach (string subdir in subdirs)
            {
                string parent = Path.GetDirectoryName(subdir);
                // Maps each subfolder to the same name under dest: with source C:\t\A, the
                // subfolder C:\t\A\inc becomes dest\inc. String.Replace substitutes every
                // occurrence of the parent path text within subdir.
                CopyWholeFolder(subdir, subdir.Replace(parent, dest), overwrite);
            }
            return true;
        }
        #endregion
        // Writes msg to the Build pane when type is 0 and to the Debug pane for any other value,
        // then activates that pane. The text is written as given, so the caller must supply any
        // line break.
        public void ShowMessge(string msg, int type = 0)
        {
            IVsOutputWindow outWindow = GetService(typeof(IVsOutputWindow)) as IVsOutputWindow;
            IVsOutputWindowPane pane;
            Guid tempPaneId;
            if (type == 0)
                tempPaneId = VSConstants.BuildOutput;
            else
                tempPaneId = VSConstants.DebugOutput;
            outWindow.GetPane(ref tempPaneId, out pane);
            pane.OutputString(msg);
            pane.Activate();
        }

        // Finds the Debug popup in the main menu bar and deletes the controls whose captions match
        // the two cases in the switch. Other controls are left in place, and a failure on one
        // control does not stop the loop.
        public void HideMenu()
        {
            DTE dte = GetService(typeof(SDTE)) as DTE;
            if (dte != null)
            {
                Microsoft.VisualStudio.CommandBars.CommandBars cmd_bars = dte.CommandBars as Microsoft.VisualStudio.CommandBars.CommandBars;
                Microsoft.VisualStudio.CommandBars.CommandBar mcb = cmd_bars["MenuBar"];

                Microsoft.VisualStudio.CommandBars.CommandBarControls cbc = mcb.Controls;
                foreach (Microsoft.VisualStudio.CommandBars.CommandBarControl cb in cbc)
                {
                    if (cb.Type == Microsoft.VisualStudio.CommandBars.MsoControlType.msoControlPopup)
                    {
                        Microsoft.VisualStudio.CommandBars.CommandBarPopup cp = cb as Microsoft.VisualStudio.CommandBars.CommandBarPopup;
                        if (cp.CommandBar.Name == "Debug")
                        {
                            // Walks the indexes backwards from Count-1 down to 1, so deleting a
                            // control does not shift the ones still to be visited.
                            for (int i = cp.CommandBar.Controls.Count - 1; i > 0; i--)
                            {
                                Microsoft.VisualStudio.CommandBars.CommandBarControl popupcbc = cp.CommandBar.Controls[i];
                                try
                                {
                                    switch (popupcbc.Caption)
                                    {
                                        case "导出数据提示(&X) ...":
                                        case "导入数据提示(&P) ...":
                                            break;
                                        default:
                                            continue;
                                    }
                                    // The control is enabled and then deleted, and both steps look
                                    // it up by its caption.
                                    cp.CommandBar.Controls[popupcbc.Caption].Enabled = true;
                                    cp.CommandBar.Controls[popupcbc.Caption].Delete();


                                }
                                catch (Exception) { }
                            }
                        }
                    }
                }
            }
        }


        // Starts the project conversion tool from the startup folder. Any failure to start it,
        // such as a missing executable, is ignored.
        public void ShowProjectTranslater(object sender, EventArgs e)
        {
            try
            {
                string app_path = System.Windows.Forms.Application.StartupPath;
                app_path = Path.Combine(app_path, "IDE项目文件转换工具.exe");
                System.Diagnostics.Process my_process = new System.Diagnostics.Process();
                my_process.StartInfo.FileName = app_path;
                my_process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                my_process.Start();
            }
            catch { }
        }

        // Same pattern as HelpItemCallback, but starting in the Vedios folder under the startup
        // path with a .wmv filter.
        public void ShowVedios(object sender, EventArgs e)
        {
            string folder = System.Windows.Forms.Application.StartupPath + @"\Vedios";
            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            openFileDialog1.Filter = "wmv files (*.wmv)|*.wmv|All files (*.*)|*.*";
            openFileDialog1.InitialDirectory = folder;
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.Multiselect = false;
            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (openFileDialog1.CheckFileExists)
                {
                    System.Diagnostics.Process myprocess = new System.Diagnostics.Process();
                    myprocess.StartInfo.FileName = openFileDialog1.FileName;
                    myprocess.Start();
                }
            }
        }

        // Returns the projects that must build before the given one, taken from the solution's
        // build dependencies. Required projects whose Object is not an EVMERIAProjectNode are
        // added as null entries. An empty list means either that no dependency entry matched the
        // project or that it has no required projects.
        public List<EVMERIAProjectNode> GetDependentProjects(EVMERIAProjectNode project)
        {
            EnvDTE.DTE env_dte = (EnvDTE.DTE)GetService(typeof(DTE));
            EnvDTE.SolutionBuild solutionbuild = env_dte.Solution.SolutionBuild;

            EnvDTE.BuildDependencies buildeps = solutionbuild.BuildDependencies;
            List<EVMERIAProjectNode> ret_list = new List<EVMERIAProjectNode>();
            foreach (EnvDTE.BuildDependency dep in buildeps)
            {
                // The match is by reference, so the caller must pass the same node instance that
                // the project's Object returns.
                ProjectManager.EVMERIAProjectNode cur_project_node = dep.Project.Object as ProjectManager.EVMERIAProjectNode;
                if (cur_project_node == project)
                {
                    System.Array projects = dep.RequiredProjects as System.Array;
                    if (projects != null)
                    {
                        foreach (EnvDTE.Project required_project in projects)
                        {
                            ret_list.Add(required_project.Object as ProjectManager.EVMERIAProjectNode);
                        }
                    }
                }
            }
            return ret_list;
        }

        public void ShowErrorListPane()
        {
            // Each call creates a new ErrorListProvider for this package and then brings the Error
            // List forward with errors shown.
            Microsoft.VisualStudio.Shell.ErrorListProvider provider = new Microsoft.VisualStudio.Shell.ErrorListProvider(this);
            provider.BringToFront();
            provider.ForceShowErrors();
        }

        /// <summary>
        /// ChipType不对应CODE、DATA，如20K202对应240K，IC-625A对应48K
        /// </summary>
        /// <param name="project"></param>
        public void SetMemoryAssignToDefault(EVMERIAProjectNode project)
        {
            // Resets an HR32Bit or CPP project to one ROM region and one RAM region sized from its
            // chip. StartupRom becomes 1, ROM1 runs from 0x0 for twice chip-info field 0, and RAM1
            // runs from 0x20000000 for field 1. The other four regions get size zero and every
            // region's file list is emptied. Both maps are stored as $$$ followed by their GccGenH
            // encoding.
            project.SetProjectProperty("StartupRom", "1");
            Dictionary<string, Tuple<string, string>> header = new Dictionary<string, Tuple<string, string>>();
            string chip_string = project.GetProjectProperty("ChipType", false);
            string[] chip_infos = chip_config.GetChipInfo(chip_string);
            // Sizes are written as eight-digit upper-case hexadecimal with a 0x prefix. A field 0
            // value of 32768 doubles to 65536, giving 0x00010000; a field 1 value of 8192 gives
            // 0x00002000.
            string rom_range = "0x" + Convert.ToString(Convert.ToInt32(chip_infos[0]) * 2, 16).PadLeft(8, '0').ToUpper();
            string ram_range = "0x" + Convert.ToString(Convert.ToInt32(chip_infos[1]), 16).PadLeft(8, '0').ToUpper();
            header["ROM1"] = new Tuple<string, string>("0x0", rom_range);
            header["RAM1"] = new Tuple<string, string>("0x20000000", ram_range);
            header["ROM2"] = new Tuple<string, string>("0x0", "0x0");
            header["ROM3"] = new Tuple<string, string>("0x0", "0x0");
            header["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
            header["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
            project.SetProjectProperty("GCCRomAddress", "$$$" + Compiler.GccGenH.Encode(header));
            Dictionary<string, List<string>> parts = new Dictionary<string, List<string>>();
            parts["RAM1"] = new List<string>();
            parts["RAM2"] = new List<string>();
            parts["RAM3"] = new List<string>();
            parts["ROM1"] = new List<string>();
            parts["ROM2"] = new List<string>();
            parts["ROM3"] = new List<string>();
            project.SetProjectProperty("RamFiles", "$$$" + Compiler.GccGenH.Encode(parts));
            ReBindMemoryAssign();
        }

        public void ReBindMemoryAssign()
        {
        }

        public void RebindCompileProperties()
        {
            // Does nothing until compile_page has been assigned.
            if (compile_page != null)
            {
                compile_page.RebindProperties();
            }
        }
        // Starts ImportImage.exe from the startup folder with a font-folder argument plus one
        // -pro/-path pair for each solution project that is an OAProject. For projects A and B,
        // the arguments look like -font"C:\app\HZK" -pro"A" -path"C:\A" -pro"B" -path"C:\B". When
        // the executable is missing, a message is shown and nothing starts.
        public void ShowMagicoKit(object sender, EventArgs e)
        {
            string dll_path = Path.Combine(Application.StartupPath, "ImportImage.exe");
            string font_path = Application.StartupPath + "\\HZK";
            if (!File.Exists(dll_path))
            {
                MessageBox.Show("缺少图片文字转换工具");
                return;
            }
            System.Diagnostics.Process my_process = new System.Diagnostics.Process();
            my_process.StartInfo.FileName = dll_path;
            my_process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            my_process.StartInfo.WorkingDirectory = dll_path;
            string arg = string.Format("-font\"{0}\"", font_path);
            DTE dte = (DTE)GetService(typeof(DTE));
            foreach (Project p in dte.Solution.Projects)
            {
                OAProject oap = p as OAProject;
                if (oap == null)
                    continue;
                // Each OAProject's node is cast to EVMERIAProjectNode, so a project with a
                // different node type throws at this point.
                arg += string.Format(" -pro\"{0}\" -path\"{1}\"", oap.Name, ((EVMERIAProjectNode)oap.Project).ProjectFolder);
            }
            my_process.StartInfo.Arguments = arg;
            my_process.Start();

        }
    }
}
