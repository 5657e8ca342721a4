using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using draleLia.iDebugEngine;

namespace iDebugEngine.Tests
{
    // The test's own Visual Studio debugger (SDM): what the engine calls and what calls the engine.

    /// <summary>
    /// The package's service provider and the IDE debugger that Utils.LaunchDebug hands the target
    /// to. Like the SDM it finds the engine through its registration (written by
    /// ProvideDebugEngineAttribute), launches it suspended on the default port and resumes it.
    /// </summary>
    sealed class VsHost : IServiceProvider, IVsDebugger3
    {
        public readonly Registry Registry = new Registry();
        public readonly Events Events = new Events();
        public Engine Engine;
        public IDebugProcess2 Process;
        public int LaunchResult = -1, ResumeResult = -1;

        public VsHost() { new ProvideDebugEngineAttribute().Register(Registry); }

        public object GetService(Type serviceType) { return serviceType == typeof(IVsDebugger) ? this : null; }

        public int LaunchDebugTargets3(uint count, VsDebugTargetInfo3[] targets, VsDebugTargetProcessInfo[] results)
        {
            VsDebugTargetInfo3 t = targets[0];
            var metrics = Registry[@"AD7Metrics\Engine\" + t.guidLaunchDebugEngine.ToString("B").ToUpperInvariant()];
            var cls = Registry[@"CLSID\" + metrics["CLSID"]];
            Engine = (Engine)Activator.CreateInstance(Type.GetType(cls["Class"] + ", " + cls["Assembly"], true));
            var port = new Port(this);
            IDebugProcess2 process;
            LaunchResult = Engine.LaunchSuspended(null, port, t.bstrExe, t.bstrArg, t.bstrCurDir, t.bstrEnv, t.bstrOptions,
                (enum_LAUNCH_FLAGS)t.LaunchFlags, 0, 0, 0, Events, out process);
            if (LaunchResult != VSConstants.S_OK)
                return LaunchResult;
            Process = process;
            ResumeResult = Engine.ResumeProcess(process);
            return ResumeResult;
        }

        public int IsProcessRecycleRequired(VsDebugTargetProcessInfo[] pProcessInfo) { return VSConstants.E_NOTIMPL; }
    }

    /// <summary>The pkgdef the registration attribute writes: key → value name → value.</summary>
    sealed class Registry : RegistrationAttribute.RegistrationContext
    {
        readonly Dictionary<string, Dictionary<string, object>> keys = new Dictionary<string, Dictionary<string, object>>();
        public Dictionary<string, object> this[string key] { get { return keys[key]; } }
        public bool Has(string key) { return keys.ContainsKey(key); }

        public override RegistrationAttribute.Key CreateKey(string name)
        {
            if (!keys.ContainsKey(name)) keys[name] = new Dictionary<string, object>();
            return new RegKey(keys[name]);
        }
        public override void RemoveKey(string name) { keys.Remove(name); }
        public override void RemoveKeyIfEmpty(string name) { }
        public override void RemoveValue(string keyname, string valuename) { }
        public override string EscapePath(string str) { return str; }
        public override string CodeBase { get { return @"$PackageFolder$\IXBEREX.ProjectManager.dll"; } }
        public override string ComponentPath { get { return "$PackageFolder$"; } }
        public override Type ComponentType { get { return null; } }
        public override string InprocServerPath { get { return @"$WinDir$\SYSTEM32\MSCOREE.DLL"; } }
        public override System.IO.TextWriter Log { get { return System.IO.TextWriter.Null; } }
        public override RegistrationMethod RegistrationMethod { get { return RegistrationMethod.CodeBase; } }
        public override string RootFolder { get { return ""; } }

        sealed class RegKey : RegistrationAttribute.Key
        {
            readonly Dictionary<string, object> values;
            public RegKey(Dictionary<string, object> values) { this.values = values; }
            public override void Close() { }
            public override RegistrationAttribute.Key CreateSubkey(string name) { throw new NotSupportedException(); }
            public override void SetValue(string valueName, object value) { values[valueName] = value; }
        }
    }

    /// <summary>The SDM's event callback: keeps every event with the name of its interface.</summary>
    sealed class Events : IDebugEventCallback2
    {
        static readonly Dictionary<Guid, string> Names = typeof(IDebugEvent2).Assembly.GetTypes()
            .Where(t => t.IsInterface && t.Name.EndsWith("Event2")).GroupBy(t => t.GUID).ToDictionary(g => g.Key, g => g.First().Name);

        public readonly List<KeyValuePair<string, IDebugEvent2>> List = new List<KeyValuePair<string, IDebugEvent2>>();
        public readonly List<uint> Attributes = new List<uint>();

        public int Event(IDebugEngine2 pEngine, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugThread2 pThread,
            IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib)
        {
            string name;
            Names.TryGetValue(riidEvent, out name);
            lock (List)
            {
                List.Add(new KeyValuePair<string, IDebugEvent2>(name ?? riidEvent.ToString(), pEvent));
                Attributes.Add(dwAttrib);
                Monitor.PulseAll(List);
            }
            return VSConstants.S_OK;
        }

        public string[] Seen { get { lock (List) return List.Select(e => e.Key).ToArray(); } }
        public int Count { get { lock (List) return List.Count; } }

        /// <summary>Waits for the first event with one of <paramref name="names"/> at or after index <paramref name="from"/>.</summary>
        public T WaitFor<T>(int from, params string[] names) where T : class
        {
            const int timeoutMs = 30000;
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (List)
            {
                while (true)
                {
                    for (int i = from; i < List.Count; i++)
                        if (names.Contains(List[i].Key))
                            return (T)List[i].Value;
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException(string.Join("/", names) + " not sent; events: " + string.Join(", ", List.Skip(from).Select(e => e.Key)));
                    Monitor.Wait(List, left);
                }
            }
        }
    }

    /// <summary>
    /// The default port: it holds the processes the engine starts, and when the engine adds its
    /// program node the SDM attaches the engine to the program, as Visual Studio does.
    /// </summary>
    sealed class Port : IDebugDefaultPort2, IDebugPortNotify2
    {
        readonly VsHost host;
        public Port(VsHost host) { this.host = host; }

        public int GetProcess(AD_PROCESS_ID ProcessId, out IDebugProcess2 ppProcess)
        {
            ppProcess = new HostProcess(ProcessId.dwProcessId, this);
            return VSConstants.S_OK;
        }
        public int GetPortNotify(out IDebugPortNotify2 ppPortNotify) { ppPortNotify = this; return VSConstants.S_OK; }

        public int AddProgramNode(IDebugProgramNode2 pProgramNode)
        {
            AD_PROCESS_ID[] pid = new AD_PROCESS_ID[1];
            pProgramNode.GetHostPid(pid);
            var program = new SdmProgram(new HostProcess(pid[0].dwProcessId, this));
            return host.Engine.Attach(new IDebugProgram2[] { program }, new[] { pProgramNode }, 1, host.Events,
                enum_ATTACH_REASON.ATTACH_REASON_LAUNCH);
        }
        public int RemoveProgramNode(IDebugProgramNode2 pProgramNode) { return VSConstants.S_OK; }

        public int EnumProcesses(out IEnumDebugProcesses2 ppEnum) { ppEnum = null; return VSConstants.E_NOTIMPL; }
        public int GetPortId(out Guid pguidPort) { pguidPort = Guid.Empty; return VSConstants.E_NOTIMPL; }
        public int GetPortName(out string pbstrName) { pbstrName = "Local"; return VSConstants.S_OK; }
        public int GetPortRequest(out IDebugPortRequest2 ppRequest) { ppRequest = null; return VSConstants.E_NOTIMPL; }
        public int GetPortSupplier(out IDebugPortSupplier2 ppSupplier) { ppSupplier = null; return VSConstants.E_NOTIMPL; }
        public int GetServer(out IDebugCoreServer3 ppServer) { ppServer = null; return VSConstants.E_NOTIMPL; }
        public int QueryIsLocal() { return VSConstants.S_OK; }
    }

    sealed class HostProcess : IDebugProcess2
    {
        public readonly uint Pid;
        readonly Port port;
        public HostProcess(uint pid, Port port) { Pid = pid; this.port = port; }

        public int GetPhysicalProcessId(AD_PROCESS_ID[] pProcessId)
        {
            pProcessId[0].ProcessIdType = (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM;
            pProcessId[0].dwProcessId = Pid;
            return VSConstants.S_OK;
        }
        public int GetPort(out IDebugPort2 ppPort) { ppPort = port; return VSConstants.S_OK; }

        public int Attach(IDebugEventCallback2 pCallback, Guid[] rgguidSpecificEngines, uint celtSpecificEngines, int[] rghrEngineAttach) { return VSConstants.E_NOTIMPL; }
        public int CanDetach() { return VSConstants.E_NOTIMPL; }
        public int CauseBreak() { return VSConstants.E_NOTIMPL; }
        public int Detach() { return VSConstants.E_NOTIMPL; }
        public int EnumPrograms(out IEnumDebugPrograms2 ppEnum) { ppEnum = null; return VSConstants.E_NOTIMPL; }
        public int EnumThreads(out IEnumDebugThreads2 ppEnum) { ppEnum = null; return VSConstants.E_NOTIMPL; }
        public int GetAttachedSessionName(out string pbstrSessionName) { pbstrSessionName = null; return VSConstants.E_NOTIMPL; }
        public int GetInfo(enum_PROCESS_INFO_FIELDS Fields, PROCESS_INFO[] pProcessInfo) { return VSConstants.E_NOTIMPL; }
        public int GetName(enum_GETNAME_TYPE gnType, out string pbstrName) { pbstrName = null; return VSConstants.E_NOTIMPL; }
        public int GetProcessId(out Guid pguidProcessId) { pguidProcessId = Guid.Empty; return VSConstants.E_NOTIMPL; }
        public int GetServer(out IDebugCoreServer2 ppServer) { ppServer = null; return VSConstants.E_NOTIMPL; }
        public int Terminate() { return VSConstants.E_NOTIMPL; }
    }

    /// <summary>The SDM's own program object, which Attach receives (the engine's GetProcess is not implemented).</summary>
    sealed class SdmProgram : IDebugProgram2
    {
        public static readonly Guid Id = new Guid("5E1C1E47-0000-4000-8000-000000000001");
        readonly IDebugProcess2 process;
        public SdmProgram(IDebugProcess2 process) { this.process = process; }

        public int GetProcess(out IDebugProcess2 ppProcess) { ppProcess = process; return VSConstants.S_OK; }
        public int GetProgramId(out Guid pguidProgramId) { pguidProgramId = Id; return VSConstants.S_OK; }

        public int Attach(IDebugEventCallback2 pCallback) { return VSConstants.E_NOTIMPL; }
        public int CanDetach() { return VSConstants.E_NOTIMPL; }
        public int CauseBreak() { return VSConstants.E_NOTIMPL; }
        public int Continue(IDebugThread2 pThread) { return VSConstants.E_NOTIMPL; }
        public int Detach() { return VSConstants.E_NOTIMPL; }
        public int EnumCodeContexts(IDebugDocumentPosition2 pDocPos, out IEnumDebugCodeContexts2 ppEnum) { ppEnum = null; return VSConstants.E_NOTIMPL; }
        public int EnumCodePaths(string pszHint, IDebugCodeContext2 pStart, IDebugStackFrame2 pFrame, int fSource, out IEnumCodePaths2 ppEnum, out IDebugCodeContext2 ppSafety) { ppEnum = null; ppSafety = null; return VSConstants.E_NOTIMPL; }
        public int EnumModules(out IEnumDebugModules2 ppEnum) { ppEnum = null; return VSConstants.E_NOTIMPL; }
        public int EnumThreads(out IEnumDebugThreads2 ppEnum) { ppEnum = null; return VSConstants.E_NOTIMPL; }
        public int Execute() { return VSConstants.E_NOTIMPL; }
        public int GetDebugProperty(out IDebugProperty2 ppProperty) { ppProperty = null; return VSConstants.E_NOTIMPL; }
        public int GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, out IDebugDisassemblyStream2 ppDisassemblyStream) { ppDisassemblyStream = null; return VSConstants.E_NOTIMPL; }
        public int GetENCUpdate(out object ppUpdate) { ppUpdate = null; return VSConstants.E_NOTIMPL; }
        public int GetEngineInfo(out string pbstrEngine, out Guid pguidEngine) { pbstrEngine = null; pguidEngine = Guid.Empty; return VSConstants.E_NOTIMPL; }
        public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes) { ppMemoryBytes = null; return VSConstants.E_NOTIMPL; }
        public int GetName(out string pbstrName) { pbstrName = null; return VSConstants.E_NOTIMPL; }
        public int Step(IDebugThread2 pThread, enum_STEPKIND sk, enum_STEPUNIT Step) { return VSConstants.E_NOTIMPL; }
        public int Terminate() { return VSConstants.E_NOTIMPL; }
        public int WriteDump(enum_DUMPTYPE DUMPTYPE, string pszDumpUrl) { return VSConstants.E_NOTIMPL; }
    }

    /// <summary>A source position, as the editor gives one for a breakpoint (line is 1-based here).</summary>
    sealed class DocPosition : IDebugDocumentPosition2
    {
        readonly string file; readonly int line;
        public DocPosition(string file, int line) { this.file = file; this.line = line; }
        public int GetFileName(out string pbstrFileName) { pbstrFileName = file; return VSConstants.S_OK; }
        public int GetRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
        {
            pBegPosition[0].dwLine = (uint)(line - 1);
            if (pEndPosition != null) pEndPosition[0].dwLine = (uint)(line - 1);
            return VSConstants.S_OK;
        }
        public int GetDocument(out IDebugDocument2 ppDoc) { ppDoc = null; return VSConstants.E_NOTIMPL; }
        public int IsPositionInDocument(IDebugDocument2 pDoc) { return VSConstants.E_NOTIMPL; }
    }

    /// <summary>A file:line breakpoint request, as the breakpoint window sends one.</summary>
    sealed class LineRequest : IDebugBreakpointRequest2
    {
        readonly DocPosition position;
        public LineRequest(string file, int line) { position = new DocPosition(file, line); }
        public int GetLocationType(enum_BP_LOCATION_TYPE[] pBPLocationType) { pBPLocationType[0] = enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE; return VSConstants.S_OK; }
        public int GetRequestInfo(enum_BPREQI_FIELDS dwFields, BP_REQUEST_INFO[] pBPRequestInfo)
        {
            pBPRequestInfo[0].dwFields = enum_BPREQI_FIELDS.BPREQI_BPLOCATION;
            pBPRequestInfo[0].bpLocation.bpLocationType = (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE;
            pBPRequestInfo[0].bpLocation.unionmember2 = Marshal.GetIUnknownForObject(position);
            return VSConstants.S_OK;
        }
    }
}
