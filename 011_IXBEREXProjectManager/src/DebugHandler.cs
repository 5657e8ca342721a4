/*
 * Keeps the debugger's tool windows in step with the debug session, and triggers a delayed refresh
 * once a debugged program has finished loading. OnModeChange receives each Run, Break or Design
 * mode change and shows, hides, fills or resets each window according to the project type. HR32Bit
 * and CPP projects always form one group against every other type. Event and RefreshState share
 * only refresh_flag: Event sets it when a load-complete event arrives, and RefreshState polls it,
 * calls the package refresh, then clears it. RefreshState never returns, so calling it blocks the
 * calling thread for good.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.CodeDom.Compiler;
using System.Threading;
using System.Windows.Forms;
using draleLia.iDebugEngine;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Runtime.InteropServices;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Debug状态处理
    /// </summary>
    [ComVisible(true)]
    [CLSCompliant(false)]
    public class DebugHandler : IVsDebuggerEvents, IDebugEventCallback2
    {
        private IServiceProvider provider;
        /// <summary>
        /// Supplies everything the handlers use: tool windows, the debugging project node,
        /// chip_config, debug_config, message output and RefreshDebugTools.
        /// </summary>
        private ProjectManagerPackage package = null;
        //event flag
        private bool refresh_flag = false;

        /// <summary>
        /// Only stores the two references and subscribes to nothing itself, so events arrive only
        /// if this instance is registered with the debugger elsewhere.
        /// </summary>
        public DebugHandler(ProjectManagerPackage project_package, IServiceProvider site)
        {
            provider = site;
            package = project_package;
        }

        /// <summary>
        /// If the state Changes to Run,刷新可见的调试窗口
        /// If the state Changes to Break,调试窗口不可编辑,开始刷新内存窗口
        /// If the state Changes to Design,复位调试窗口,停止刷新内存窗口
        /// </summary>
        /// <param name="dbgmodeNew"></param>
        /// <returns></returns>
        public int OnModeChange(DBGMODE dbgmodeNew)
        {
            // Any exception in any branch is caught below and written to the package output as an
            // error, for example a null node, a missing chip key or a failed frame cast. The rest
            // of the window updates for that mode change are then skipped.
            try
            {
                // Read once per mode change; every project-type test below calls
                // GetProjectProperty on this node again.
                EVMERIAProjectNode node = package.DebuggingProjectNode;

                //debug run state
                if (dbgmodeNew == DBGMODE.DBGMODE_Run)//运行
                {
                    // The shared debug state is recorded before any window is touched, so it is
                    // already set even if a later window step throws.
                    draleLia.iDebugEngine.Utils.Instance.DebugState = VsDebugState.Run;
                    //FindToolWindow参数初始化是否创建，默认为false，即获得空指针

                    SFRWindow sfr_window = this.package.FindToolWindow(typeof(SFRWindow), 0, true) as SFRWindow;
                    // FindToolWindow is called with create set to true, and its result is used
                    // straight away without a null test.
                    IVsWindowFrame sfr_frame = sfr_window.Frame as IVsWindowFrame;
                    //SFR Window
                    if (sfr_frame.IsVisible() == VSConstants.S_OK)//是否可见
                    {
                        //allow edit
                        sfr_window.SetEditable(true);
                        // ChipFileDict is indexed by the configured chip name. A missing key
                        // throws, which ends Run handling here and leaves the clock, state,
                        // EEPROM, memory, interrupt and stack windows untouched.
                        sfr_window.SetFilePath(this.package.chip_config.ChipFileDict[this.package.debug_config.ChipName]);

                        // Chooses the layout by project type. For example, ProjectType "CPP" gives
                        // length 8 and the IntSFR caption, while "EVMERIA" gives length 2 and the
                        // SFRTitle caption.
                        if (node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeHR32Bit ||
                            node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeCPP)
                        {
                            sfr_window.SetLength(8);
                            sfr_window.SetCaption(Resources.IntSFR);
                        }
                        else
                        {
                            sfr_window.SetCaption(Resources.SFRTitle);
                            sfr_window.SetLength(2);
                        }

                        // The device type comes from a newly constructed DebugConfig, not from
                        // package.debug_config, so it is whatever that constructor yields.
                        Configuration.DebugConfig debug_config = new global::Configuration.DebugConfig();
                        sfr_window.SetDevice(debug_config.DeviceType);
                        //refresh sfr
                        sfr_window.Refresh();

                    }

                    //get clock
                    RunClockWindow clock_window = this.package.FindToolWindow(typeof(RunClockWindow), 0, true) as RunClockWindow;
                    IVsWindowFrame clock_frame = clock_window.Frame as IVsWindowFrame;
                    //clock value
                    if (node.GetProjectProperty(ConstantDefinecs.ProjectType) != ConstantDefinecs.ProjectTypeHR32Bit &&
                        node.GetProjectProperty(ConstantDefinecs.ProjectType) != ConstantDefinecs.ProjectTypeCPP)
                    {
                        // The cycle count is read only for projects outside the HR32Bit/CPP group
                        // and only while the clock window is visible; a hidden window costs no
                        // register read.
                        if (clock_frame.IsVisible() == VSConstants.S_OK)
                        {
                            byte[] clock;

                            // The first four bytes of the returned buffer are decoded as an
                            // unsigned count in machine byte order. For example, bytes 10 27 00 00
                            // on a little-endian host give 10000, which is passed on as the text
                            // "10000". A buffer shorter than four bytes makes BitConverter throw,
                            // and the outer catch handles it.
                            draleLia.iDebugEngine.Utils.Instance.ReadRegisters(7, out clock);

                            clock_window.SetCycle(System.BitConverter.ToUInt32(clock, 0).ToString());

                            // Calculate runs after SetCycle, so it works from the cycle value just
                            // stored.
                            clock_window.Calculate();
                        }
                    }
                    else
                    {
                        // For HR32Bit and CPP projects the clock window is hidden if it is open; a
                        // closed one stays closed.
                        if (clock_frame.IsVisible() == VSConstants.S_OK)
                        {
                            clock_frame.Hide();
                        }
                    }

                    //if isolateduty project,stack data
                    DebugStateWindow debugstate_window = this.package.FindToolWindow(typeof(DebugStateWindow), 0, true) as DebugStateWindow;
                    IVsWindowFrame debugstate_frame = (IVsWindowFrame)debugstate_window.Frame;
                    if (node.GetProjectProperty(ConstantDefinecs.ProjectType) != ConstantDefinecs.ProjectTypeHR32Bit &&
                        node.GetProjectProperty(ConstantDefinecs.ProjectType) != ConstantDefinecs.ProjectTypeCPP)
                    {
                        // A visible window gets a full Refresh, and a hidden one gets only
                        // RefreshPSW. The stack checks below read control.pset after one of these
                        // two calls.
                        if (debugstate_frame.IsVisible() == VSConstants.S_OK)
                        {
                            debugstate_window.Refresh();
                        }
                        else
                        {
                            debugstate_window.RefreshPSW();
                        }
                        //check
                        if (debugstate_window.control.pset.Overflow)
                        {
                            // Overflow and underflow are tested separately, so both modal boxes
                            // can appear one after the other on a single Run transition. Each box
                            // blocks this handler until it is dismissed.
                            MessageBox.Show(Resources.StackOF, Resources.AppName);
                        }
                        if (debugstate_window.control.pset.Underflow)
                        {
                            MessageBox.Show(Resources.StackUF, Resources.AppName);
                        }

                    }
                    else
                    {
                        if (debugstate_frame.IsVisible() == VSConstants.S_OK)
                        {
                            debugstate_frame.Hide();
                        }
                    }

                    //if eep,data
                    EEPROMWindow eeprom_window = this.package.FindToolWindow(typeof(EEPROMWindow), 0, true) as EEPROMWindow;
                    IVsWindowFrame eeprom_frame = (IVsWindowFrame)eeprom_window.Frame;

                    //if hr32,eep none
                    if (node.GetProjectProperty(ConstantDefinecs.ProjectType) != ConstantDefinecs.ProjectTypeHR32Bit &&
                        node.GetProjectProperty(ConstantDefinecs.ProjectType) != ConstantDefinecs.ProjectTypeCPP)
                    {
                        // The EEPROM window is filled only when the chip has EEPROM and the window
                        // is visible; SetSymbol runs before SetData. Without EEPROM an open window
                        // is hidden.
                        if (this.package.debug_config.HasEEP)
                        {
                            if (eeprom_frame.IsVisible() == VSConstants.S_OK)
                            {
                                //set ctrl symbol
                                eeprom_window.SetSymbol();
                                //set ctrl value
                                eeprom_window.SetData();
                            }
                        }
                        else
                        {
                            if (eeprom_frame.IsVisible() == VSConstants.S_OK)//如果窗口是可见的
                            {
                                eeprom_frame.Hide();//关闭窗口
                            }
                        }
                    }
                    else
                    {
                        if (eeprom_frame.IsVisible() == VSConstants.S_OK)
                        {
                            eeprom_frame.Hide();
                        }
                    }

                    //if hr32,show memory window
                    MemoryWindow memory_window = this.package.FindToolWindow(typeof(MemoryWindow), 0, true) as MemoryWindow;
                    IVsWindowFrame memory_frame = (IVsWindowFrame)memory_window.Frame;
                    // A hidden memory window is left alone. A visible one is either reloaded for
                    // HR32Bit/CPP projects or hidden for all other types.
                    if (memory_frame.IsVisible() == VSConstants.S_OK)//如果窗口是可见的
                    {
                        if (node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeHR32Bit ||
                            node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeCPP)
                        {
                            memory_window.SetHexData();
                            memory_window.SetHexFile("");
                            // Run stops the periodic refresh that Break starts, then reads the
                            // current page once, so the page shows one snapshot instead of
                            // updating while the target runs.
                            if (memory_window.timer_refresh.Enabled)
                            {
                                memory_window.StopRefresh();
                            }
                            memory_window.RefreshCurrentPageData();
                        }
                        else
                        {
                            memory_frame.Hide();
                        }
                    }

                    //if hr32,show int sfr window
                    IntSFRWindow int_window = this.package.FindToolWindow(typeof(IntSFRWindow), 0, true) as IntSFRWindow;
                    IVsWindowFrame int_frame = (IVsWindowFrame)int_window.Frame;
                    // The interrupt SFR window is set up in this order: editable, marked dirty,
                    // project node, peripheral list for the current chip, and Refresh last, so
                    // Refresh sees the peripherals just set.
                    if (node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeHR32Bit ||
                        node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeCPP)
                    {
                        if (int_frame.IsVisible() == VSConstants.S_OK)
                        {
                            int_window.SetEdit(true);
                            int_window.SetDirty();
                            int_window.SetProjectNode(node);
                            int_window.SetPeripherals(this.package.chip_config.GetPeripherals(this.package.debug_config.ChipName));
                            int_window.Refresh();
                        }
                    }
                    else
                    {
                        if (int_frame.IsVisible() == VSConstants.S_OK)
                        {
                            int_frame.Hide();
                        }
                    }

                    //if EVMERIA,show call stack,显示函数调用栈
                    StackInfoWindow stackinfo_window = this.package.FindToolWindow(typeof(StackInfoWindow), 0, true) as StackInfoWindow;
                    IVsWindowFrame stack_frame = (IVsWindowFrame)stackinfo_window.Frame;
                    // The call stack window is used only for EVMERIA projects when file_Version
                    // equals 1. In every other case it is hidden.
                    if (node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeEVMERIA && WeldeLia.DebugTarget.file_Version == 1)
                    {
                        // A visible window is refreshed, but a closed call stack window is not
                        // opened here.
                        if (stack_frame.IsVisible() == VSConstants.S_OK)
                        {
                            stackinfo_window.Refresh();
                        }
                    }
                    else
                    {
                        if (stack_frame.IsVisible() == VSConstants.S_OK)
                        {
                            stack_frame.Hide();

                        }
                    }

                }
                else if (dbgmodeNew == DBGMODE.DBGMODE_Break)//以断点方式运行
                {
                    // Break mode keeps the windows shown but makes them read-only, hides those
                    // that do not apply to the project type, and starts the memory refresh timer.
                    draleLia.iDebugEngine.Utils.Instance.DebugState = VsDebugState.Break;
                    //show except interrupt sfr
                    SFRWindow sfr_window = this.package.FindToolWindow(typeof(SFRWindow), 0, true) as SFRWindow;
                    IVsWindowFrame sfr_frame = (IVsWindowFrame)sfr_window.Frame;
                    if (sfr_window != null)
                    {
                        if (node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeHR32Bit ||
                            node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeCPP)
                        {
                            sfr_window.SetCaption(Resources.IntSFR);
                        }
                        else
                        {
                            sfr_window.SetCaption(Resources.SFRTitle);
                        }
                        // Editing is turned off in Break for every project type and turned back on
                        // in Run.
                        sfr_window.SetEditable(false);
                    }

                    IntSFRWindow int_sfr_window = this.package.FindToolWindow(typeof(IntSFRWindow), 0, true) as IntSFRWindow;
                    IVsWindowFrame int_sfr_frame = (IVsWindowFrame)int_sfr_window.Frame;
                    if (int_sfr_window != null)
                    {
                        // The interrupt SFR window is hidden for projects outside HR32Bit/CPP;
                        // editing is then disabled for all types.
                        if (node.GetProjectProperty(ConstantDefinecs.ProjectType) != ConstantDefinecs.ProjectTypeHR32Bit &&
                            node.GetProjectProperty(ConstantDefinecs.ProjectType) != ConstantDefinecs.ProjectTypeCPP)
                        {
                            if (int_sfr_frame.IsVisible() == VSConstants.S_OK)
                            {
                                int_sfr_frame.Hide();
                            }
                        }
                        int_sfr_window.SetEdit(false);
                    }

                    //show eeprom window
                    EEPROMWindow eep_window = this.package.FindToolWindow(typeof(EEPROMWindow), 0, true) as EEPROMWindow;
                    IVsWindowFrame eep_frame = (IVsWindowFrame)eep_window.Frame;
                    if (eep_window != null)
                    {
                        // The EEPROM window is hidden for HR32Bit/CPP projects, and for other
                        // types when the chip has no EEPROM. Otherwise it stays as it was, with no
                        // data reload in Break.
                        if (node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeHR32Bit ||
                            node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeCPP)
                        {
                            if (eep_frame.IsVisible() == VSConstants.S_OK)
                            {
                                eep_frame.Hide();
                            }
                        }
                        else
                        {
                            if (this.package.debug_config.HasEEP == false)
                            {
                                if (eep_frame.IsVisible() == VSConstants.S_OK)
                                {
                                    eep_frame.Hide();
                                }
                            }
                        }

                    }

                    //show memory window
                    MemoryWindow mem_window = this.package.FindToolWindow(typeof(MemoryWindow), 0, true) as MemoryWindow;
                    IVsWindowFrame mem_frame = (IVsWindowFrame)mem_window.Frame;
                    if (mem_frame.IsVisible() == VSConstants.S_OK)
                    {
                        if (node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeHR32Bit ||
                            node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeCPP)
                        {
                            mem_window.SetHexData();
                            mem_window.SetHexFile("");
                            // Starts periodic refresh of the memory view while the target is
                            // stopped. Run and Design both stop the timer again.
                            mem_window.StartRefresh();
                        }
                        else
                        {
                            if (mem_frame.IsVisible() == VSConstants.S_OK)
                            {
                                mem_frame.Hide();
                            }
                        }
                    }
                    //show runclock window
                    RunClockWindow mem_runclockwindow = this.package.FindToolWindow(typeof(RunClockWindow), 0, true) as RunClockWindow;
                    IVsWindowFrame mem_frame_clock = (IVsWindowFrame)mem_runclockwindow.Frame;
                    if (mem_runclockwindow != null)
                    {
                        // The run clock window is hidden only for HR32Bit/CPP projects; for other
                        // types it is left as it was.
                        if (node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeHR32Bit ||
                            node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeCPP)
                        {
                            if (mem_frame_clock.IsVisible() == VSConstants.S_OK)
                            {
                                mem_frame_clock.Hide();
                            }
                        }
                    }

                    //show debugstate window
                    DebugStateWindow debugstate_window = this.package.FindToolWindow(typeof(DebugStateWindow), 0, true) as DebugStateWindow;
                    IVsWindowFrame debugstate_frame = (IVsWindowFrame)debugstate_window.Frame;
                    if (debugstate_window != null)
                    {
                        // The debug state window is hidden for HR32Bit/CPP projects and left as it
                        // was for other types.
                        if (node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeHR32Bit ||
                            node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeCPP)
                        {
                            if (debugstate_frame.IsVisible() == VSConstants.S_OK)
                            {
                                debugstate_frame.Hide();
                            }
                        }

                    }
                }
                else if (dbgmodeNew == DBGMODE.DBGMODE_Design)
                {
                    // Design mode resets the interrupt SFR and run clock windows to their defaults
                    // and stops the memory refresh timer, so nothing keeps reading the target
                    // after the session ends.
                    draleLia.iDebugEngine.Utils.Instance.DebugState = VsDebugState.Design;

                    //reset int sfr default value
                    if (node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeHR32Bit ||
                        node.GetProjectProperty(ConstantDefinecs.ProjectType) == ConstantDefinecs.ProjectTypeCPP)
                    {
                        // The interrupt SFR window is reset only for HR32Bit/CPP projects and only
                        // while it is visible.
                        IntSFRWindow int_sfr_window = this.package.FindToolWindow(typeof(IntSFRWindow), 0, true) as IntSFRWindow;
                        IVsWindowFrame int_sfr_frame = (IVsWindowFrame)int_sfr_window.Frame;

                        if (int_sfr_frame.IsVisible() == VSConstants.S_OK)
                        {
                            int_sfr_window.Reset();
                        }
                    }

                    //reset runclock window
                    RunClockWindow mem_runclockwindow = this.package.FindToolWindow(typeof(RunClockWindow), 0, true) as RunClockWindow;
                    IVsWindowFrame mem_frame_runclock = (IVsWindowFrame)mem_runclockwindow.Frame;
                    if (mem_runclockwindow != null)
                    {
                        // The run clock is reset for every project type, provided its window is
                        // visible.
                        if (mem_frame_runclock.IsVisible() == VSConstants.S_OK)
                        {
                            mem_runclockwindow.Reset();
                        }
                    }

                    //stop refresh memory
                    MemoryWindow memory_window = this.package.FindToolWindow(typeof(MemoryWindow), 0, true) as MemoryWindow;
                    IVsWindowFrame memory_frame = (IVsWindowFrame)memory_window.Frame;
                    if (memory_frame.IsVisible() == VSConstants.S_OK)
                    {
                        // The timer is stopped only if it is running, so a memory window that was
                        // never put into Break mode is unaffected.
                        if (memory_window.timer_refresh.Enabled)
                        {

                            memory_window.StopRefresh();
                        }
                    }
                }

            }
            catch (Exception ecp)
            {
                package.ShowMessge(ecp.Message, OutputColor.Error);
            }
            // The handler returns S_OK even after a caught exception, so the debugger sees no
            // failure from this handler.
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only load-complete events are acted on, and for them only a flag is set. Every other
        /// event type is ignored, and the slow refresh work stays off the debugger's callback
        /// thread.
        /// </summary>
        public int Event(IDebugEngine2 pEngine, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugThread2 pThread, IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib)
        {
            try
            {
                IDebugLoadCompleteEvent2 event_object = pEvent as IDebugLoadCompleteEvent2;
                if (event_object != null)
                {
                    // Several load-complete events arriving between two polls set the same flag,
                    // so they lead to a single refresh.
                    refresh_flag = true;
                }
            }
            catch
            {

            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Polls refresh_flag in an endless loop. Once the flag is seen it waits a further 300 ms,
        /// then refreshes. For example, an event that arrives just after a 1700 ms sleep begins is
        /// acted on about 1700 + 300 = 2000 ms later.
        /// </summary>
        public void RefreshState()
        {
            while (true)
            {
                Thread.Sleep(1700);
                if (refresh_flag)
                {
                    try
                    {
                        // The extra wait lets the load finish settling before the debug tools are
                        // refreshed.
                        Thread.Sleep(300);
                        this.package.RefreshDebugTools();
                        // The flag is cleared only after RefreshDebugTools returns. If it throws,
                        // the flag stays set, and the refresh is tried again on the next pass,
                        // about two seconds later.
                        refresh_flag = false;
                    }
                    catch (Exception)
                    {

                    }
                }
                
            }
        }
    }
}
