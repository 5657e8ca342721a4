// Stand-in for the objects the Visual Studio debugger (SDM) hands an AD7 engine besides its port:
// the process and program objects of a launch, a file:line breakpoint request (also the document
// position the editor gives), a code-context request (Run To Cursor), and the pkgdef that the
// packages' registration attributes write, from which the SDM creates the engine. Kept in their
// own file so that tests/iDebugEngine.Tests, which drives the engine as the SDM does, compiles the
// same objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;

namespace VSHost
{
    /// <summary>
    /// Only GetPhysicalProcessId and GetPort do anything here; every other member returns
    /// E_NOTIMPL, while the process object Visual Studio's debugger hands an engine answers them.
    /// </summary>
    sealed class HostProcess : IDebugProcess2
    {
        readonly uint pid; readonly IDebugPort2 port;
        public HostProcess(uint pid, IDebugPort2 port) { this.pid = pid; this.port = port; }
        public int GetPhysicalProcessId(AD_PROCESS_ID[] pProcessId)
        {
            pProcessId[0].ProcessIdType = (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM;
            pProcessId[0].dwProcessId = pid;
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

    /// <summary>The SDM's own program object, which the engine's Attach receives.</summary>
    sealed class SdmProgram : IDebugProgram2
    {
        /// <summary>
        /// Static, so every SdmProgram in one run reports the same program id, where the debugger
        /// gives each program its own.
        /// </summary>
        static readonly Guid Id = Guid.NewGuid();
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

    /// <summary>A file:line breakpoint request, as the editor's breakpoint margin sends one.</summary>
    sealed class LineRequest : IDebugBreakpointRequest2, IDebugDocumentPosition2
    {
        readonly string file; readonly int line;
        public LineRequest(string file, int line) { this.file = file; this.line = line; }
        public int GetLocationType(enum_BP_LOCATION_TYPE[] pBPLocationType) { pBPLocationType[0] = enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE; return VSConstants.S_OK; }
        /// <summary>
        /// dwFields is ignored: only BPREQI_BPLOCATION is ever filled, whatever fields are asked
        /// for, while a request from Visual Studio can fill the other requested fields as well.
        /// </summary>
        public int GetRequestInfo(enum_BPREQI_FIELDS dwFields, BP_REQUEST_INFO[] pBPRequestInfo)
        {
            pBPRequestInfo[0].dwFields = enum_BPREQI_FIELDS.BPREQI_BPLOCATION;
            pBPRequestInfo[0].bpLocation.bpLocationType = (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE;
            pBPRequestInfo[0].bpLocation.unionmember2 = Marshal.GetIUnknownForObject(this);
            return VSConstants.S_OK;
        }
        public int GetFileName(out string pbstrFileName) { pbstrFileName = file; return VSConstants.S_OK; }
        public int GetRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
        {
            pBegPosition[0].dwLine = (uint)(line - 1);
            if (pEndPosition != null) pEndPosition[0].dwLine = (uint)(line - 1);
            return VSConstants.S_OK;
        }
        /// <summary>
        /// No document object: GetDocument and IsPositionInDocument return E_NOTIMPL, so the
        /// request carries only a file name and a line.
        /// </summary>
        public int GetDocument(out IDebugDocument2 ppDoc) { ppDoc = null; return VSConstants.E_NOTIMPL; }
        public int IsPositionInDocument(IDebugDocument2 pDoc) { return VSConstants.E_NOTIMPL; }
    }

    /// <summary>A breakpoint request at a code context, as the debugger makes one for Run To Cursor.</summary>
    sealed class CodeRequest : IDebugBreakpointRequest2
    {
        readonly IDebugCodeContext2 code;
        public CodeRequest(IDebugCodeContext2 code) { this.code = code; }
        public int GetLocationType(enum_BP_LOCATION_TYPE[] pBPLocationType) { pBPLocationType[0] = enum_BP_LOCATION_TYPE.BPLT_CODE_CONTEXT; return VSConstants.S_OK; }
        public int GetRequestInfo(enum_BPREQI_FIELDS dwFields, BP_REQUEST_INFO[] pBPRequestInfo)
        {
            pBPRequestInfo[0].dwFields = enum_BPREQI_FIELDS.BPREQI_BPLOCATION;
            pBPRequestInfo[0].bpLocation.bpLocationType = (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_CONTEXT;
            pBPRequestInfo[0].bpLocation.unionmember1 = Marshal.GetIUnknownForObject(code);
            return VSConstants.S_OK;
        }
    }

    /// <summary>The host's pkgdef: what the packages' registration attributes write (key → value name → value).</summary>
    sealed class Registry : RegistrationAttribute.RegistrationContext
    {
        readonly Dictionary<string, Dictionary<string, object>> keys = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        Type component;
        public Dictionary<string, object> this[string key] { get { return keys[key]; } }
        public bool Has(string key) { return keys.ContainsKey(key); }

        /// <summary>Writes the keys under a path (e.g. Languages\) into a registry hive, as the pkgdef is merged into the config hive.</summary>
        public void WriteTo(Microsoft.Win32.RegistryKey hive, string under)
        {
            foreach (KeyValuePair<string, Dictionary<string, object>> k in keys)
                if (k.Key.StartsWith(under, StringComparison.OrdinalIgnoreCase))
                    using (Microsoft.Win32.RegistryKey key = hive.CreateSubKey(k.Key))
                        foreach (KeyValuePair<string, object> v in k.Value)
                            key.SetValue(v.Key, v.Value is int || v.Value is string ? v.Value : v.Value.ToString());
        }

        /// <summary>Runs the registration attributes of a package type, as the pkgdef is made from them.</summary>
        public void RegisterPackage(Type package)
        {
            component = package;
            foreach (RegistrationAttribute a in package.GetCustomAttributes(typeof(RegistrationAttribute), true))
            {
                // An attribute that throws is skipped silently; any keys it wrote before throwing
                // stay in the registry.
                try { a.Register(this); }
                catch (Exception) { /* an entry Mono cannot write (resources, COM) */ }
            }
        }

        public override RegistrationAttribute.Key CreateKey(string name)
        {
            if (!keys.ContainsKey(name)) keys[name] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            return new RegKey(this, name);
        }
        public override void RemoveKey(string name) { keys.Remove(name); }
        /// <summary>
        /// RemoveKeyIfEmpty and RemoveValue remove nothing, so entries stay in place.
        /// </summary>
        public override void RemoveKeyIfEmpty(string name) { }
        public override void RemoveValue(string keyname, string valuename) { }
        public override string EscapePath(string str) { return str; }
        public override string CodeBase { get { return component.Assembly.Location; } }
        public override string ComponentPath { get { return Path.GetDirectoryName(component.Assembly.Location); } }
        public override Type ComponentType { get { return component; } }
        public override string InprocServerPath { get { return "mscoree.dll"; } }
        public override TextWriter Log { get { return TextWriter.Null; } }
        public override RegistrationMethod RegistrationMethod { get { return RegistrationMethod.CodeBase; } }
        public override string RootFolder { get { return ""; } }

        sealed class RegKey : RegistrationAttribute.Key
        {
            readonly Registry registry; readonly string name;
            public RegKey(Registry registry, string name) { this.registry = registry; this.name = name; }
            /// <summary>
            /// Close does nothing: values go straight into the owning Registry's dictionary when
            /// set.
            /// </summary>
            public override void Close() { }
            public override RegistrationAttribute.Key CreateSubkey(string sub) { return registry.CreateKey(name + "\\" + sub); }
            public override void SetValue(string valueName, object value) { registry.keys[name][valueName ?? ""] = value; }
        }
    }
}
