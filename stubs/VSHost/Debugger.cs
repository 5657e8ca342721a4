// Stand-in for the Visual Studio debugger (the session debug manager, SDM) as the IDE's packages
// and its AD7 engine (004) meet it: IVsDebugger/IVsDebugger3 for the packages (event callbacks,
// debugger mode, LaunchDebugTargets3), and for the engine the default port, the launch
// (LaunchSuspended, ResumeProcess, Attach when the engine adds its program node), the event
// callback, file:line breakpoint requests, run, break and stepping. The engine is created from its
// registration (AD7Metrics\Engine\{id} → CLSID → class), which the packages' registration
// attributes write into the host's pkgdef (Registry).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VSHost
{
    sealed class Sdm : IDebugEventCallback2
    {
        static readonly Dictionary<Guid, string> Names = typeof(IDebugEvent2).Assembly.GetTypes()
            .Where(t => t.IsInterface && t.Name.EndsWith("Event2")).GroupBy(t => t.GUID).ToDictionary(g => g.Key, g => g.First().Name);

        readonly Shell shell;
        readonly Com com = new Com(typeof(IVsDebugger), typeof(IVsDebugger3));
        readonly List<IDebugEventCallback2> callbacks = new List<IDebugEventCallback2>();
        readonly Dictionary<uint, IVsDebuggerEvents> modeListeners = new Dictionary<uint, IVsDebuggerEvents>();
        public readonly List<string> Events = new List<string>();
        public readonly List<KeyValuePair<string, int>> Breakpoints = new List<KeyValuePair<string, int>>();
        readonly Dictionary<KeyValuePair<string, int>, IDebugPendingBreakpoint2> pending = new Dictionary<KeyValuePair<string, int>, IDebugPendingBreakpoint2>();
        public IDebugEngine2 Engine;
        public IDebugProcess2 Process;
        public IDebugThread2 Thread;
        public DBGMODE Mode = DBGMODE.DBGMODE_Design;
        public readonly object Dte;

        public Sdm(Shell shell)
        {
            this.shell = shell;
            com.On["AdviseDebugEventCallback"] = a => { lock (callbacks) callbacks.Add((IDebugEventCallback2)a[0]); return VSConstants.S_OK; };
            com.On["UnadviseDebugEventCallback"] = a => { lock (callbacks) callbacks.Remove((IDebugEventCallback2)a[0]); return VSConstants.S_OK; };
            com.On["AdviseDebuggerEvents"] = a => { uint c = (uint)modeListeners.Count + 1; modeListeners[c] = (IVsDebuggerEvents)a[0]; a[1] = c; return VSConstants.S_OK; };
            com.On["UnadviseDebuggerEvents"] = a => { modeListeners.Remove((uint)a[0]); return VSConstants.S_OK; };
            com.On["GetMode"] = a => { ((DBGMODE[])a[0])[0] = Mode; return VSConstants.S_OK; };
            com.On["LaunchDebugTargets3"] = a => LaunchDebugTargets3((uint)a[0], (VsDebugTargetInfo3[])a[1], (VsDebugTargetProcessInfo[])a[2]);
            var dbg = new Com(typeof(EnvDTE.Debugger));
            dbg.On["get_CurrentMode"] = a => Mode == DBGMODE.DBGMODE_Break ? EnvDTE.dbgDebugMode.dbgBreakMode
                : Mode == DBGMODE.DBGMODE_Run ? EnvDTE.dbgDebugMode.dbgRunMode : EnvDTE.dbgDebugMode.dbgDesignMode;
            dbg.On["get_Breakpoints"] = a => DteBreakpoints();
            dbg.On["get_CurrentThread"] = a => DteThread();
            dbg.On["GetExpression"] = a => Expression((string)a[0]);
            Dte = dbg.Proxy;
        }

        object DteBreakpoints()
        {
            var list = new Com(typeof(EnvDTE.Breakpoints));
            list.On["GetEnumerator"] = a => Breakpoints.Select(b =>
            {
                var bp = new Com(typeof(EnvDTE.Breakpoint));
                bp.On["get_File"] = c => b.Key;
                bp.On["get_FileLine"] = c => b.Value;
                // Every breakpoint reports Enabled as true; a breakpoint answers only File,
                // FileLine and Enabled, and the list only its enumerator and Count.
                bp.On["get_Enabled"] = c => true;
                return bp.As<EnvDTE.Breakpoint>();
            }).ToList().GetEnumerator();
            list.On["get_Count"] = a => Breakpoints.Count;
            return list.Proxy;
        }

        /// <summary>
        /// DTE Debugger.CurrentThread: the program's thread (none out of a session), whose StackFrames
        /// are the engine's frames, innermost first, with the function and module names it gives.
        /// </summary>
        object DteThread()
        {
            if (Thread == null) return null;
            var thread = new Com(typeof(EnvDTE.Thread));
            thread.On["get_StackFrames"] = a =>
            {
                var list = new List<EnvDTE.StackFrame>();
                IEnumDebugFrameInfo2 frames;
                FRAMEINFO[] one = new FRAMEINFO[1];
                uint fetched = 0;
                if (Thread.EnumFrameInfo(enum_FRAMEINFO_FLAGS.FIF_FUNCNAME | enum_FRAMEINFO_FLAGS.FIF_MODULE, 10, out frames) == VSConstants.S_OK)
                    while (frames.Next(1, one, ref fetched) == VSConstants.S_OK && fetched == 1)
                    {
                        FRAMEINFO info = one[0];
                        var frame = new Com(typeof(EnvDTE.StackFrame));
                        // Only the function name and module are asked for and answered; other
                        // StackFrame members have no handler.
                        frame.On["get_FunctionName"] = b => (info.m_dwValidFields & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME) != 0 ? info.m_bstrFuncName : "";
                        frame.On["get_Module"] = b => (info.m_dwValidFields & enum_FRAMEINFO_FLAGS.FIF_MODULE) != 0 ? info.m_bstrModule : "";
                        list.Add(frame.As<EnvDTE.StackFrame>());
                    }
                var stack = new Com(typeof(EnvDTE.StackFrames));
                stack.On["GetEnumerator"] = b => list.GetEnumerator();
                return stack.Proxy;
            };
            return thread.Proxy;
        }

        public object Proxy { get { return com.Proxy; } }

        void SetMode(DBGMODE mode)
        {
            if (Mode == mode) return;
            Mode = mode;
            Shell.Say("[debugger] " + (mode == DBGMODE.DBGMODE_Design ? "design" : mode == DBGMODE.DBGMODE_Break ? "break" : "run") + " mode");
            // A listener's failure comes back to the SDM as a failed HRESULT across COM, and the SDM goes on.
            foreach (IVsDebuggerEvents l in modeListeners.Values.ToList())
            {
                try { l.OnModeChange(mode); }
                catch (Exception e) { Shell.Say("[debugger] mode listener failed: " + e.GetType().Name + ": " + e.Message); }
            }
        }

        /// <summary>
        /// IVsDebugger3.LaunchDebugTargets3: creates the engine named by the target from its
        /// registration, launches the target suspended on the default port and resumes it; the
        /// engine's program node on the port makes the SDM attach (Port.AddProgramNode).
        /// </summary>
        int LaunchDebugTargets3(uint count, VsDebugTargetInfo3[] targets, VsDebugTargetProcessInfo[] results)
        {
            // Only the first target is launched and only results[0] is filled; the count argument
            // is not used.
            VsDebugTargetInfo3 t = targets[0];
            string engineKey = @"AD7Metrics\Engine\" + t.guidLaunchDebugEngine.ToString("B").ToUpperInvariant();
            if (!shell.Registry.Has(engineKey))
            {
                Shell.Say("[debugger] no engine registered as " + t.guidLaunchDebugEngine.ToString("B"));
                return VSConstants.E_FAIL;
            }
            var cls = shell.Registry[@"CLSID\" + shell.Registry[engineKey]["CLSID"]];
            // The engine is created in-process by reflection from the Class and Assembly values
            // under its CLSID key, not through COM activation.
            Engine = (IDebugEngine2)Activator.CreateInstance(Type.GetType(cls["Class"] + ", " + cls["Assembly"], true));
            var launch = (IDebugEngineLaunch2)Engine;
            IDebugProcess2 process;
            // No debug server is passed (null) and the three stdio handles are 0, where the
            // debugger passes its own server; the SDM itself is the event callback.
            int hr = launch.LaunchSuspended(null, new Port(this), t.bstrExe, t.bstrArg, t.bstrCurDir, t.bstrEnv, t.bstrOptions,
                (enum_LAUNCH_FLAGS)t.LaunchFlags, 0, 0, 0, this, out process);
            if (hr != VSConstants.S_OK)
            {
                Shell.Say("[debugger] launch failed: 0x" + hr.ToString("X8"));
                Engine = null;
                return hr;
            }
            Process = process;
            SetMode(DBGMODE.DBGMODE_Run);
            hr = launch.ResumeProcess(process);
            if (results != null && results.Length > 0)
            {
                AD_PROCESS_ID[] pid = new AD_PROCESS_ID[1];
                process.GetPhysicalProcessId(pid);
                results[0].dwProcessId = pid[0].dwProcessId;
            }
            return hr;
        }

        internal int AttachProgram(IDebugProgramNode2 node)
        {
            AD_PROCESS_ID[] pid = new AD_PROCESS_ID[1];
            node.GetHostPid(pid);
            // The process built here has no port, so GetPort on it yields null; each attach makes
            // a new program object.
            var program = new SdmProgram(new HostProcess(pid[0].dwProcessId, null));
            return Engine.Attach(new IDebugProgram2[] { program }, new[] { node }, 1, this, enum_ATTACH_REASON.ATTACH_REASON_LAUNCH);
        }

        /// <summary>The SDM's event callback: records each event, keeps the mode, binds the editor's
        /// breakpoints once the program has loaded, and passes the events to the packages' callbacks.</summary>
        public int Event(IDebugEngine2 pEngine, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugThread2 pThread,
            IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib)
        {
            string name;
            Names.TryGetValue(riidEvent, out name);
            name = name ?? riidEvent.ToString("B");
            if (pThread != null) Thread = pThread;
            Shell.Say("[event] " + name.Replace("IDebug", "").Replace("Event2", ""));
            List<IDebugEventCallback2> forward;
            lock (callbacks) forward = callbacks.ToList();
            foreach (IDebugEventCallback2 cb in forward)
            {
                try { cb.Event(pEngine, pProcess, pProgram, pThread, pEvent, ref riidEvent, dwAttrib); }
                catch (Exception e) { Shell.Say("[debugger] event handler failed: " + e.Message); }
            }
            if (name == "IDebugEntryPointEvent2" || name == "IDebugBreakEvent2" || name == "IDebugBreakpointEvent2" || name == "IDebugStepCompleteEvent2" || name == "IDebugExceptionEvent2")
                SetMode(DBGMODE.DBGMODE_Break);
            if (name == "IDebugProgramDestroyEvent2")
                SetMode(DBGMODE.DBGMODE_Design);
            if ((dwAttrib & (uint)enum_EVENTATTRIBUTES.EVENT_SYNCHRONOUS) != 0 && Engine != null)
                Engine.ContinueFromSynchronousEvent(pEvent);
            lock (Events)
            {
                Events.Add(name);
                Monitor.PulseAll(Events);
            }
            // After the entry point the debugger lets the program go: the device resets and stops.
            if (name == "IDebugEntryPointEvent2" && Thread != null)
                ThreadPool.QueueUserWorkItem(_ => Run(() => ((IDebugProgram2)Engine).Continue(Thread)));
            return VSConstants.S_OK;
        }

        public int EventCount { get { lock (Events) return Events.Count; } }

        /// <summary>Waits (bounded) for one of the named events at or after index <paramref name="from"/>.</summary>
        public string WaitFor(int from, int timeoutMs, params string[] names)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (Events)
            {
                while (true)
                {
                    for (int i = from; i < Events.Count; i++)
                        if (names.Any(n => Events[i] == "IDebug" + n + "Event2")) return Events[i];
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return null;
                    Monitor.Wait(Events, left);
                }
            }
        }

        int Run(Func<int> call)
        {
            // The mode becomes Run before the call and stays Run if the call fails; Break mode
            // comes back only through a stopping event in Event.
            SetMode(DBGMODE.DBGMODE_Run);
            int hr = call();
            if (hr != VSConstants.S_OK) Shell.Say("[debugger] call failed: 0x" + hr.ToString("X8"));
            return hr;
        }

        /// <summary>A file:line breakpoint from the editor: bound now when a program runs, else once it has loaded.</summary>
        public void AddBreakpoint(string file, int line)
        {
            Breakpoints.Add(new KeyValuePair<string, int>(file, line));
            if (Engine != null) Bind(file, line);
        }

        /// <summary>Binds the breakpoints set before the session, once the device has stopped after its reset.</summary>
        public void BindAll()
        {
            foreach (var b in Breakpoints.ToList()) Bind(b.Key, b.Value);
        }

        void Bind(string file, int line)
        {
            IDebugPendingBreakpoint2 bp;
            if (Engine.CreatePendingBreakpoint(new LineRequest(file, line), out bp) != VSConstants.S_OK) return;
            bp.Enable(1);
            int hr = bp.Bind();
            pending[new KeyValuePair<string, int>(file, line)] = bp;
            Shell.Say("[breakpoint] " + Path.GetFileName(file) + ":" + line + (hr == VSConstants.S_OK ? " bound" : " not bound" + BindError(bp)));
        }

        /// <summary>The engine's message for a breakpoint it could not bind, as the breakpoints window shows it.</summary>
        static string BindError(IDebugPendingBreakpoint2 bp)
        {
            IEnumDebugErrorBreakpoints2 errors;
            var one = new IDebugErrorBreakpoint2[1];
            uint fetched = 0;
            IDebugErrorBreakpointResolution2 resolution;
            var info = new BP_ERROR_RESOLUTION_INFO[1];
            if (bp.EnumErrorBreakpoints(enum_BP_ERROR_TYPE.BPET_ALL, out errors) != VSConstants.S_OK || errors.Next(1, one, ref fetched) != VSConstants.S_OK
                || fetched == 0 || one[0].GetBreakpointResolution(out resolution) != VSConstants.S_OK
                || resolution.GetResolutionInfo(enum_BPERESI_FIELDS.BPERESI_MESSAGE, info) != VSConstants.S_OK)
                return "";
            return ": " + info[0].bstrMessage;
        }

        /// <summary>Deletes a breakpoint as the editor's margin does: out of the list, and its pending breakpoint in the engine.</summary>
        public bool RemoveBreakpoint(string file, int line)
        {
            var key = new KeyValuePair<string, int>(file, line);
            IDebugPendingBreakpoint2 bp;
            if (pending.TryGetValue(key, out bp))
            {
                bp.Delete();
                pending.Remove(key);
            }
            return Breakpoints.Remove(key);
        }

        public int Continue() { return Run(() => ((IDebugProgram2)Engine).Execute()); }
        /// <summary>
        /// Break leaves the mode alone; the engine's break event sets Break mode through Event.
        /// </summary>
        public int Break() { return ((IDebugProgram2)Engine).CauseBreak(); }
        public int Step(enum_STEPKIND kind) { return Run(() => ((IDebugProgram2)Engine).Step(Thread, kind, enum_STEPUNIT.STEP_LINE)); }

        /// <summary>The standard debug commands the packages raise through DTE.Commands.</summary>
        public void Raise(Guid group, int id)
        {
            // Only StepInto, StepOver, StepOut and Start of the VSStd97 group do anything, and
            // only while an engine exists; every other command is ignored.
            if (Engine == null || group != typeof(VSConstants.VSStd97CmdID).GUID) return;
            switch ((VSConstants.VSStd97CmdID)id)
            {
                case VSConstants.VSStd97CmdID.StepInto: Step(enum_STEPKIND.STEP_INTO); break;
                case VSConstants.VSStd97CmdID.StepOver: Step(enum_STEPKIND.STEP_OVER); break;
                case VSConstants.VSStd97CmdID.StepOut: Step(enum_STEPKIND.STEP_OUT); break;
                case VSConstants.VSStd97CmdID.Start: Continue(); break;
            }
        }

        /// <summary>The top frame of the stopped thread: function and source line.</summary>
        public string Where()
        {
            IEnumDebugFrameInfo2 frames;
            if (Thread == null || Thread.EnumFrameInfo(enum_FRAMEINFO_FLAGS.FIF_FUNCNAME | enum_FRAMEINFO_FLAGS.FIF_FRAME, 16, out frames) != VSConstants.S_OK)
                return null;
            FRAMEINFO[] one = new FRAMEINFO[1];
            uint fetched = 0;
            frames.Next(1, one, ref fetched);
            if (fetched == 0) return null;
            string where = one[0].m_bstrFuncName;
            IDebugDocumentContext2 doc;
            if (one[0].m_pFrame != null && one[0].m_pFrame.GetDocumentContext(out doc) == VSConstants.S_OK && doc != null)
            {
                string file;
                doc.GetName(enum_GETNAME_TYPE.GN_FILENAME, out file);
                TEXT_POSITION[] begin = new TEXT_POSITION[1], end = new TEXT_POSITION[1];
                doc.GetStatementRange(begin, end);
                where += " at " + Path.GetFileName(file) + ":" + (begin[0].dwLine + 1);
            }
            return where;
        }

        /// <summary>
        /// DTE Debugger.GetExpression: the text evaluated, as the watch window does, by the expression
        /// context of the stopped thread's top frame (its value, type and whether it is valid).
        /// </summary>
        object Expression(string text)
        {
            string value = "", type = "";
            bool valid = false;
            IEnumDebugFrameInfo2 frames;
            FRAMEINFO[] one = new FRAMEINFO[1];
            uint fetched = 0;
            IDebugExpressionContext2 context;
            IDebugExpression2 expression;
            IDebugProperty2 property;
            uint at;
            // When any step here fails, IsValidValue stays false and Value is whatever ParseText
            // left as its error text, or empty.
            if (Thread != null && Thread.EnumFrameInfo(enum_FRAMEINFO_FLAGS.FIF_FRAME, 10, out frames) == VSConstants.S_OK
                && frames.Next(1, one, ref fetched) == VSConstants.S_OK && fetched == 1
                && one[0].m_pFrame.GetExpressionContext(out context) == VSConstants.S_OK
                && context.ParseText(text, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out expression, out value, out at) == VSConstants.S_OK
                && expression.EvaluateSync(0, 1000, null, out property) == VSConstants.S_OK)
            {
                var info = new DEBUG_PROPERTY_INFO[1];
                property.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE
                    | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB, 10, 1000, null, 0, info);
                value = info[0].bstrValue;
                type = info[0].bstrType;
                valid = (info[0].dwAttrib & enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR) == 0;
            }
            var e = new Com(typeof(EnvDTE.Expression));
            e.On["get_Name"] = a => text;
            e.On["get_Value"] = a => value ?? "";
            e.On["get_Type"] = a => type ?? "";
            e.On["get_IsValidValue"] = a => valid;
            return e.Proxy;
        }

        /// <summary>Stop debugging as Visual Studio does: Terminate, DestroyProgram, TerminateProcess.</summary>
        public void Stop()
        {
            if (Engine == null) return;
            int from = EventCount;
            ((IDebugProgram2)Engine).Terminate();
            WaitFor(from, 10000, "ProgramDestroy");
            // DestroyProgram and TerminateProcess run even when no ProgramDestroy event arrived
            // within the 10 seconds.
            Engine.DestroyProgram((IDebugProgram2)Engine);
            ((IDebugEngineLaunch2)Engine).TerminateProcess(Process);
            Engine = null;
            Thread = null;
            pending.Clear();
            SetMode(DBGMODE.DBGMODE_Design);
        }

        // ---- the port the SDM gives the engine (its process and program objects are in DebugObjects.cs) ----

        sealed class Port : IDebugDefaultPort2, IDebugPortNotify2
        {
            readonly Sdm sdm;
            public Port(Sdm sdm) { this.sdm = sdm; }
            /// <summary>
            /// Any process id is accepted: each call builds a new HostProcess for it without
            /// checking that such a process exists.
            /// </summary>
            public int GetProcess(AD_PROCESS_ID ProcessId, out IDebugProcess2 ppProcess) { ppProcess = new HostProcess(ProcessId.dwProcessId, this); return VSConstants.S_OK; }
            public int GetPortNotify(out IDebugPortNotify2 ppPortNotify) { ppPortNotify = this; return VSConstants.S_OK; }
            public int AddProgramNode(IDebugProgramNode2 pProgramNode) { return sdm.AttachProgram(pProgramNode); }
            /// <summary>
            /// Removing a program node does nothing and returns S_OK.
            /// </summary>
            public int RemoveProgramNode(IDebugProgramNode2 pProgramNode) { return VSConstants.S_OK; }
            public int GetPortName(out string pbstrName) { pbstrName = "Local"; return VSConstants.S_OK; }
            /// <summary>
            /// The port always reports itself local and named Local; its id, request, supplier,
            /// server and process list return E_NOTIMPL.
            /// </summary>
            public int QueryIsLocal() { return VSConstants.S_OK; }
            public int EnumProcesses(out IEnumDebugProcesses2 ppEnum) { ppEnum = null; return VSConstants.E_NOTIMPL; }
            public int GetPortId(out Guid pguidPort) { pguidPort = Guid.Empty; return VSConstants.E_NOTIMPL; }
            public int GetPortRequest(out IDebugPortRequest2 ppRequest) { ppRequest = null; return VSConstants.E_NOTIMPL; }
            public int GetPortSupplier(out IDebugPortSupplier2 ppSupplier) { ppSupplier = null; return VSConstants.E_NOTIMPL; }
            public int GetServer(out IDebugCoreServer3 ppServer) { ppServer = null; return VSConstants.E_NOTIMPL; }
        }
    }
}
