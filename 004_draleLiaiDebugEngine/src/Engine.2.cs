/*
 * One object serves as the debug engine for launch, engine and program requests, and each
 * interface method logs a trace line. LaunchSuspended builds the callback and breakpoint manager,
 * initializes the shared debug process from Utils.Instance and starts the target executable.
 * ResumeProcess then registers a program node with the port, and Attach stores the program id,
 * creates the main thread and sends the startup events through the callback. Execute, Step,
 * Continue, CauseBreak and Terminate pass the request to the debug process, and each successful
 * Execute or Step drops the memory buffer cache. Many optional members only return E_NOTIMPL.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.VisualStudio.Debugger.Interop;
using WeldeLia;

namespace draleLia.iDebugEngine
{
    /// <summary>
    /// The COM class GUID is the same value that GetEngineId and GetEngineInfo return as the engine
    /// id, so all three must change together.
    /// </summary>
    [ComVisible(true), Guid("7745DC5B-3E73-4B8B-B0CA-245D03DDCE59")]
    public class Engine : IDebugEngineLaunch2, IDebugEngine2, IDebugProgram2
    {
        /// <summary>
        /// This HRESULT is the general failure code for a failed Initialize in LaunchSuspended and
        /// for failures in ResumeProcess, EnumCodeContexts and Execute.
        /// </summary>
        private const int E_INVALIDARG = unchecked((int)0x80070057);

        /// <summary>
        /// Only Attach sets this, from the attached program, so it stays Guid.Empty until then.
        /// ResumeProcess tests it against Empty, and GetProgramId returns it.
        /// </summary>
        private Guid iProgramID;
        /// <summary>
        /// LaunchSuspended starts this process and TerminateProcess kills it. It stays null if no
        /// launch got past Initialize.
        /// </summary>
        private Process iTargetProcess;
        /// <summary>
        /// Attach fills this through the callback. EnumThreads and the load-complete, entry-point,
        /// break and step-complete events read it, so it is null for any of them that run before
        /// Attach.
        /// </summary>
        private EngineThread iMainThread;
        /// <summary>
        /// LaunchSuspended creates this around the debugger's callback. Every event Send in
        /// Events.cs goes through it, so no event can be sent before a launch.
        /// </summary>
        private EngineCallback iEngineCallback;
        /// <summary>
        /// LaunchSuspended copies this from Utils.Instance. DestroyProgram clears the shared slot
        /// but not this field, so later calls through DebugProcess still reach the old object.
        /// </summary>
        private IDebugProcess iDebugProcess;
        /// <summary>
        /// A fresh breakpoint manager is made on each launch and bound to this engine.
        /// </summary>
        private BreakpointManager iBreakpointManager;
        public Process TargetProcess
        {
            get
            {
                return this.iTargetProcess;
            }
        }
        internal EngineThread MainThread
        {
            get
            {
                return this.iMainThread;
            }
        }
        internal EngineCallback Callback
        {
            get
            {
                return this.iEngineCallback;
            }
        }
        internal IDebugProcess DebugProcess
        {
            get
            {
                return this.iDebugProcess;
            }
        }
        internal BreakpointManager BreakpointManager
        {
            get
            {
                return this.iBreakpointManager;
            }
        }

        #region IDebugEngineLaunch2 Members

        /// <summary>
        /// Determines if a process can be terminated.
        /// </summary>
        public int CanTerminateProcess(IDebugProcess2 pProcess)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEngineLaunch2.CanTerminateProcess@draleLia.iDebugEngine.Engine");

            // Every process is reported as terminable, and pProcess is not inspected.
            return iConstants.S_OK;
        }

        /// <summary>
        /// The LaunchSuspended method launches a process by means of the debug engine. Visual Studio calls this method when 
        /// it wants to launch a process in debug mode, but instead of making it run after it has loaded the program, you want 
        /// the process to be halted so that you can control it.
        /// </summary>
        public int LaunchSuspended(string pszServer, IDebugPort2 pPort, string pszExe, string pszArgs, string pszDir, string bstrEnv, string pszOptions, enum_LAUNCH_FLAGS dwLaunchFlags, uint hStdInput, uint hStdOutput, uint hStdError, IDebugEventCallback2 pCallback, out IDebugProcess2 ppProcess)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEngineLaunch2.LaunchSuspended@draleLia.iDebugEngine.Engine");
            ppProcess = null;

            // The callback and breakpoint manager are recreated on every launch. Attach and all
            // event senders use iEngineCallback, so this method must run before Attach.
            iEngineCallback = new EngineCallback(this, pCallback);
            iBreakpointManager = new BreakpointManager(this);

            // If Utils supplies no debug process, nothing is started, ppProcess stays null and the
            // method returns S_FALSE.
            iDebugProcess = Utils.Instance.IDebugProcess;
            if (null != iDebugProcess)
            {
                // Initialize gets the metadata and a delegate that sends debuggee notifications to
                // EngineCallback.OnCallback. On a failed HRESULT, the message text for hr is
                // logged and E_INVALIDARG is returned before any process starts.
                int hr = iDebugProcess.Initialize(Utils.Instance.Metadata, new OnDebugCallback(iEngineCallback.OnCallback));
                if (!Utils.Succeed(hr))
                {
                    string sMessage;
                    DebugProcess.GetMessageInfo(hr, out sMessage);
                    Utils.Instance.Logger.LogError2(sMessage);
                    return E_INVALIDARG;
                }

                // The shared instance is read again after Initialize, so the field holds whatever
                // Utils has at this point.
                iDebugProcess = Utils.Instance.IDebugProcess;

                // Only pszExe and pszDir from the request are used; pszArgs, bstrEnv, the launch
                // flags and the std handles are not passed on. The sole argument names this
                // process, e.g. "-pid:4120" when the current process id is 4120.
                iTargetProcess = new Process();
                iTargetProcess.StartInfo.FileName = pszExe;
                iTargetProcess.StartInfo.Arguments = String.Format(@"-pid:{0}", Process.GetCurrentProcess().Id);
                iTargetProcess.StartInfo.WorkingDirectory = pszDir;
                iTargetProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                iTargetProcess.Start();

                // The OS process id is wrapped as a system-type AD_PROCESS_ID so the port can
                // return the IDebugProcess2 that the caller gets in ppProcess.
                AD_PROCESS_ID pid = new AD_PROCESS_ID();
                pid.ProcessIdType = (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM;
                pid.dwProcessId = (UInt32)iTargetProcess.Id;

                // If the port cannot map the id, the started process keeps running, an error
                // message is logged and S_FALSE is returned.
                if (Utils.Succeed(pPort.GetProcess(pid, out ppProcess)))
                    return iConstants.S_OK;
                else
                    Utils.Instance.Logger.LogError2(iConstants.Message(16387));
            }

            return iConstants.S_FALSE;
        }

        /// <summary>
        /// Resumes a process launched by IDebugEngineLaunch2.LaunchSuspended.
        /// </summary>
        public int ResumeProcess(IDebugProcess2 pProcess)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEngineLaunch2.ResumeProcess@draleLia.iDebugEngine.Engine");

            // The process id, port, default-port cast and port notifier are resolved in turn, and
            // a new ProgramNode for that id is added through the notifier. The cast throws
            // InvalidCastException if the port is not an IDebugDefaultPort2.
            int dwProcessId;
            if (Utils.Succeed(Utils.GetProcessID(pProcess, out dwProcessId)))
            {
                IDebugPort2 port;
                if (Utils.Succeed(pProcess.GetPort(out port)))
                {
                    IDebugDefaultPort2 def = (IDebugDefaultPort2)port;
                    IDebugPortNotify2 portnotify;
                    if (Utils.Succeed(def.GetPortNotify(out portnotify)))
                    {
                        IDebugProgramNode2 pn = new ProgramNode(dwProcessId);
                        if (Utils.Succeed(portnotify.AddProgramNode(pn)))
                        {
                            // S_OK is returned only if a non-empty program id has already been
                            // stored by Attach when AddProgramNode returns. Otherwise the result
                            // is E_INVALIDARG, as for every failed step above.
                            if (iProgramID != System.Guid.Empty)
                                return iConstants.S_OK;
                        }
                    }
                }
            }
            return E_INVALIDARG;
        }

        /// <summary>
        /// Terminates a process that was created by the Visual Studio debugger. This is usually 
        /// the implicit result of closing a debug session, although a debugger can also use this method to explicitly terminate a process it created. 
        /// </summary>
        public int TerminateProcess(IDebugProcess2 pProcess)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEngineLaunch2.TerminateProcess@draleLia.iDebugEngine.Engine");

            // HasTerminated is set to false before the kill. Kill is called without checks, so
            // this needs the process started by LaunchSuspended.
            iEngineCallback.HasTerminated = false;
            iTargetProcess.Kill();

            return iConstants.S_OK;
        }

        #endregion

        #region IDebugEngine2 Members

        /// <summary>
        /// Attaches the debug engine to a program. Visual Studio calls this when attaching to one or more programs.
        /// </summary>
        public int Attach(IDebugProgram2[] rgpPrograms, IDebugProgramNode2[] rgpProgramNodes, uint celtPrograms, IDebugEventCallback2 pCallback, enum_ATTACH_REASON dwReason)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEngine2.Attach@draleLia.iDebugEngine.Engine");

            try
            {
                // Only a single program is handled. Any other count, a failed lookup or an
                // exception (which is logged) ends in S_FALSE.
                if (celtPrograms == 1)
                {
                    IDebugProcess2 process;
                    if (Utils.Succeed(rgpPrograms[0].GetProcess(out process)))
                    {
                        int processId;
                        if (Utils.Succeed(Utils.GetProcessID(process, out processId)))
                        {
                            // Get the program id.
                            System.Guid guid;
                            if (Utils.Succeed(rgpPrograms[0].GetProgramId(out guid)))
                            {
                                // The id is stored before any event goes out, so GetProgramId and
                                // a pending ResumeProcess check already see it.
                                iProgramID = guid;

                                // Order matters here. The engine and program create events go
                                // first, then the main thread is created, because the
                                // load-complete and entry-point events pass iEngine.MainThread and
                                // would carry null if sent earlier.
                                DebugEngineCreateEvent.Send(this);
                                DebugProgramCreateEvent.Send(this);

                                iEngineCallback.CreateThread(new OnCreateThread(iEngineCallback.OnMainThread), out iMainThread);

                                // By their base classes, load-complete is an asynchronous stopping
                                // event and entry-point a synchronous stopping event.
                                DebugLoadCompleteEvent.Send(this);
                                DebugEntryPointEvent.Send(this);

                                return iConstants.S_OK;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Utils.Instance.Logger.LogException(exc);
            }

            return iConstants.S_FALSE;
        }

        /// <summary>
        /// The CauseBreak method stops (breaks into the debugger) on a running program.
        /// </summary>
        public int CauseBreak()
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEngine2.CauseBreak@draleLia.iDebugEngine.Engine");
            // VISUALBLOCKLOCK serializes this with Execute. A failed CauseBreak returns S_FALSE
            // without logging an error.
            lock (Utils.Instance.VISUALBLOCKLOCK)
            {
                if (Utils.Succeed(DebugProcess.CauseBreak()))
                {
                    Utils.Instance.Logger.LogDebugTrace("CauseBreak Finish");
                    return iConstants.S_OK;
                }
            }
            return iConstants.S_FALSE;
        }

        public int ContinueFromSynchronousEvent(IDebugEvent2 pEvent)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.ContinueFromSynchronousEvent@draleLia.iDebugEngine.Engine");
            return iConstants.E_NOTIMPL;
        }

        public int CreatePendingBreakpoint(IDebugBreakpointRequest2 pBPRequest, out IDebugPendingBreakpoint2 ppPendingBP)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEngine2.CreatePendingBreakpoint@draleLia.iDebugEngine.Engine");
            // Each request gets a new PendingBreakpoint tied to this engine, and the request is
            // not checked here.
            ppPendingBP = new PendingBreakpoint(pBPRequest, this);
            return iConstants.S_OK;
        }

        public int DestroyProgram(IDebugProgram2 pProgram)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEngine2.DestroyProgram@draleLia.iDebugEngine.Engine");
            
            // The shared process is closed through its IDeviceProcess interface, and
            // Utils.Instance.IDebugProcess is cleared whether or not Close succeeded. S_OK comes
            // back in every case, and a second call finds null and does nothing.
            if (null != Utils.Instance.IDebugProcess)
            {
                IDeviceProcess ip = (IDeviceProcess)Utils.Instance.IDebugProcess;
                int hr = ip.Close();
                Utils.Instance.IDebugProcess = null;

                if (Utils.Succeed(hr))
                    Utils.Instance.Logger.LogMessage(iConstants.Message(3));
                else
                {
                    string lpText = "";
                    // DebugProcess reads the field copy, so the message lookup still works after
                    // the shared slot has been cleared.
                    DebugProcess.GetMessageInfo(hr, out lpText);
                    Utils.Instance.Logger.LogError(lpText, false);
                }
            }
            return iConstants.S_OK;
        }

        public int EnumPrograms(out IEnumDebugPrograms2 ppEnum)
        {
            ppEnum = null;
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.EnumPrograms@draleLia.iDebugEngine.Engine");
            return iConstants.E_NOTIMPL;
        }

        public int GetEngineId(out Guid pguidEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEngine2.GetEngineId@draleLia.iDebugEngine.Engine");
            // This must match the class's Guid attribute and the GUID in GetEngineInfo.
            pguidEngine = new System.Guid("{7745DC5B-3E73-4B8B-B0CA-245D03DDCE59}");
            return iConstants.S_OK;
        }

        public int RemoveAllSetExceptions(ref Guid guidType)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.RemoveAllSetExceptions@draleLia.iDebugEngine.Engine");
            return iConstants.E_NOTIMPL;
        }

        public int RemoveSetException(EXCEPTION_INFO[] pException)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.RemoveSetException@draleLia.iDebugEngine.Engine");
            return iConstants.E_NOTIMPL;
        }

        public int SetException(EXCEPTION_INFO[] pException)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.SetException@draleLia.iDebugEngine.Engine");
            return iConstants.E_NOTIMPL;
        }

        public int SetLocale(ushort wLangID)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.SetLocale@draleLia.iDebugEngine.Engine");
            return iConstants.E_NOTIMPL;
        }

        public int SetMetric(string pszMetric, object varValue)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.SetMetric@draleLia.iDebugEngine.Engine");
            return iConstants.E_NOTIMPL;
        }

        public int SetRegistryRoot(string pszRegistryRoot)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.SetRegistryRoot@draleLia.iDebugEngine.Engine");
            return iConstants.E_NOTIMPL;
        }

        #endregion

        #region IDebugProgram2 Members

        public int Attach(IDebugEventCallback2 pCallback)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.Attach@draleLia.iDebugEngine.Engine");
            return iConstants.E_NOTIMPL;
        }

        //Description:
        //Determines whether any aspect of the program can be detached.
        //Return Value:
        //If successful, returns S_OK; otherwise, returns an error code. Return S_FALSE if any aspect of the program cannot be detached.
        public int CanDetach()
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.CanDetach@draleLia.iDebugEngine.Engine");
            return iConstants.S_OK;
        }

        /// <summary>
        /// Ends the asynchronous break.
        /// </summary>
        public int Continue(IDebugThread2 pThread)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.Continue@draleLia.iDebugEngine.Engine");
            // Continue only calls Reset on the debug process. Unlike Execute, it takes no lock and
            // leaves mBufferCache as it is.
            iDebugProcess.Reset();
            return iConstants.S_OK;
        }

        public int Detach()
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.Detach@draleLia.iDebugEngine.Engine");
            return iConstants.S_OK;
        }

        public int EnumCodeContexts(IDebugDocumentPosition2 pDocPos, out IEnumDebugCodeContexts2 ppEnum)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.EnumCodeContexts@draleLia.iDebugEngine.Engine");
            ppEnum = null;

            try
            {
                string sFilePath;
                pDocPos.GetFileName(out sFilePath);

                TEXT_POSITION[] bp = new TEXT_POSITION[1];
                TEXT_POSITION[] ep = new TEXT_POSITION[1];
                pDocPos.GetRange(bp, ep);

                LineInfo li;
                int hr = DebugProcess.GetLineInfo(sFilePath, (int)bp[0].dwLine + 1, out li);
                if (Utils.Succeed(hr))
                {
                    // Only the line's StartAddress is used. A null LineInfo, a failed HRESULT or
                    // any exception (which is logged) ends in E_INVALIDARG with ppEnum null.
                    if (null != li)
                    {
                        CodeContext[] cc = new CodeContext[] { new CodeContext(li.StartAddress, this) };
                        ppEnum = new EnumDebugCodeContext(cc);
                        return iConstants.S_OK;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }

            return E_INVALIDARG;
        }

        //Description:
        //Enumerates the paths the debugger might take from the current code context.
        //Parameters:
        //pszHint[in] Optional string indicating the destination. This string is language-specific.
        //pStart[in] Code context from which the enumeration starts.
        //pFrame[in] Stack frame of the current thread in which the code context is evaluated.
        //fSource[in] Value that indicates whether source information is available.
        //ppEnum[out] Returns an IEnumCodePaths2 object that contains the code paths.
        //ppSafety[out] Returns a safe, unambiguous code context at the start of all returned paths.
        //Return Value:
        //If successful, returns S_OK; otherwise, returns an error code.
        public int EnumCodePaths(string pszHint, IDebugCodeContext2 pStart, IDebugStackFrame2 pFrame, int fSource, out IEnumCodePaths2 ppEnum, out IDebugCodeContext2 ppSafety)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.EnumCodePaths@draleLia.iDebugEngine.Engine");
            ppEnum = null;
            ppSafety = null;
            return iConstants.E_NOTIMPL;
        }

        public int EnumModules(out IEnumDebugModules2 ppEnum)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.EnumModules@draleLia.iDebugEngine.Engine");
            ppEnum = null;
            return iConstants.E_NOTIMPL;
        }

        public int EnumThreads(out IEnumDebugThreads2 ppEnum)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.EnumThreads@draleLia.iDebugEngine.Engine");
            // The enumeration always holds exactly one entry, the main thread, which is null
            // before Attach.
            EngineThread[] threads = new EngineThread[] { MainThread };
            ppEnum = new EnumDebugThreads(threads);
            return iConstants.S_OK;
        }

        /// <summary>
        /// Cached target memory. A successful Execute or Step sets it to null, because the target
        /// may change memory while it runs.
        /// </summary>
        public BufferCache mBufferCache = null;
        /// <summary>
        /// This holds a 32-bit address, a size, and byte arrays keyed by 32-bit values. Within this
        /// class the instance is only ever reset to null.
        /// </summary>
        public class BufferCache
        {
            public UInt32 addr;
            public int size;

            public Dictionary<UInt32, byte[]> buffer;
        }

        public int Execute()
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.Execute@draleLia.iDebugEngine.Engine");

            // Execute runs under VISUALBLOCKLOCK like CauseBreak. On failure, the message for hr
            // is logged, the cache is kept and E_INVALIDARG is returned.
            lock (Utils.Instance.VISUALBLOCKLOCK)
            {
                int hr = DebugProcess.Execute();
                if (Utils.Succeed(hr))
                {
                    mBufferCache = null;
                    Utils.Instance.Logger.LogDebugTrace("Execute Finish");
                    return iConstants.S_OK;
                }
                else
                {
                    string lpText = "";
                    DebugProcess.GetMessageInfo(hr, out lpText);
                    Utils.Instance.Logger.LogError(lpText, false);
                }
            }

            return E_INVALIDARG;
        }

        public int GetDebugProperty(out IDebugProperty2 ppProperty)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.GetDebugProperty@draleLia.iDebugEngine.Engine");
            ppProperty = null;
            return iConstants.E_NOTIMPL;
        }

        public int GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, out IDebugDisassemblyStream2 ppDisassemblyStream)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.GetDisassemblyStream@draleLia.iDebugEngine.Engine");
            // A new DisassemblyStream is created per call, bound to the requested scope and code
            // context.
            ppDisassemblyStream = new DisassemblyStream(dwScope, pCodeContext, this);
            return iConstants.S_OK;
        }

        public int GetENCUpdate(out object ppUpdate)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.GetENCUpdate@draleLia.iDebugEngine.Engine");
            ppUpdate = null;
            return iConstants.E_NOTIMPL;
        }

        public int GetEngineInfo(out string pbstrEngine, out Guid pguidEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.GetEngineInfo@draleLia.iDebugEngine.Engine");
            // The name is fixed, and the GUID must match GetEngineId and the class's Guid
            // attribute.
            pbstrEngine = "draleLia Debug Engine";
            pguidEngine = new System.Guid("{7745DC5B-3E73-4B8B-B0CA-245D03DDCE59}");
            return iConstants.S_OK;
        }

        public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.GetMemoryBytes@draleLia.iDebugEngine.Engine");
            ppMemoryBytes = new DebugMemoryBytes(this);
            return iConstants.S_OK;
        }

        public int GetName(out string pbstrName)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.GetName@draleLia.iDebugEngine.Engine");
            pbstrName = "draleLia Program";
            return iConstants.S_OK;
        }

        public int GetProcess(out IDebugProcess2 ppProcess)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.GetProcess@draleLia.iDebugEngine.Engine");
            ppProcess = null;
            return iConstants.E_NOTIMPL;
        }

        public int GetProgramId(out Guid pguidProgramId)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.GetProgramId@draleLia.iDebugEngine.Engine");
            // This is Guid.Empty until Attach has succeeded.
            pguidProgramId = iProgramID;
            return iConstants.S_OK;
        }

        public int Step(IDebugThread2 pThread, enum_STEPKIND sk, enum_STEPUNIT Step)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.Step@draleLia.iDebugEngine.Engine");

            try
            {
                // Maps step kind and unit to a StepType. Line or statement units give STEPINTO,
                // STEPOUT or STEPOVER, and instruction units give STEPFORWARD, STEPRETURN or
                // STEPTOCURSOR. Any other combination stays STEPNONE and is still passed on; for
                // example STEP_OVER with STEP_INSTRUCTION sends STEPTOCURSOR.
                StepType iStep = StepType.STEPNONE;
                if (sk == enum_STEPKIND.STEP_INTO)
                {
                    if (Step == enum_STEPUNIT.STEP_LINE || Step == enum_STEPUNIT.STEP_STATEMENT)
                        iStep = StepType.STEPINTO;
                    else if (Step == enum_STEPUNIT.STEP_INSTRUCTION)
                        iStep = StepType.STEPFORWARD;
                }
                if (sk == enum_STEPKIND.STEP_OUT)
                {
                    if (Step == enum_STEPUNIT.STEP_LINE || Step == enum_STEPUNIT.STEP_STATEMENT)
                        iStep = StepType.STEPOUT;
                    else if (Step == enum_STEPUNIT.STEP_INSTRUCTION)
                        iStep = StepType.STEPRETURN;
                }
                if (sk == enum_STEPKIND.STEP_OVER)
                {
                    if (Step == enum_STEPUNIT.STEP_LINE || Step == enum_STEPUNIT.STEP_STATEMENT)
                        iStep = StepType.STEPOVER;
                    else if (Step == enum_STEPUNIT.STEP_INSTRUCTION)
                        iStep = StepType.STEPTOCURSOR;
                }
                // Unlike Execute and CauseBreak, Step runs without taking VISUALBLOCKLOCK.
                int hr = DebugProcess.Step(iStep);
                if (Utils.Succeed(hr))
                {
                    mBufferCache = null;
                    Utils.Instance.Logger.LogDebugMessage(String.Format("Step On {0}", iStep));
                    return iConstants.S_OK;
                }

                else
                {
                    // On failure, the message for hr is logged and an error event carrying a text
                    // chosen by step kind is sent to the debugger. The method still returns S_OK,
                    // as it also does after a logged exception.
                    string lpText = "";
                    DebugProcess.GetMessageInfo(hr, out lpText);
                    Utils.Instance.Logger.LogError(lpText, false);

                    if (sk == enum_STEPKIND.STEP_INTO)
                        DebugErrorEvent.Send(this, iConstants.Message(16399), hr);
                    else if (sk == enum_STEPKIND.STEP_OUT)
                        DebugErrorEvent.Send(this, iConstants.Message(16401), hr);
                    else if (sk == enum_STEPKIND.STEP_OVER)
                        DebugErrorEvent.Send(this, iConstants.Message(16400), hr);
                }
            }
            catch (Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }

            return iConstants.S_OK;
        }

        public int Terminate()
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.Terminate@draleLia.iDebugEngine.Engine");
            // The result of Terminate is not checked, and S_OK is always returned.
            DebugProcess.Terminate();
            return iConstants.S_OK;
        }

        public int WriteDump(enum_DUMPTYPE DUMPTYPE, string pszDumpUrl)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.WriteDump@draleLia.iDebugEngine.Engine");
            return iConstants.E_NOTIMPL;
        }

        #endregion
    }
}
