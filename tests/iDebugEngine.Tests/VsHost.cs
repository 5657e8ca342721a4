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
using VSHost;

namespace iDebugEngine.Tests
{
    // The test's own Visual Studio debugger (SDM): what the engine calls and what calls the engine.

    /// <summary>
    /// The package's service provider and the IDE debugger that Utils.LaunchDebug hands the target
    /// to. Like the SDM it finds the engine through its registration (written by
    /// ProvideDebugEngineAttribute, which it carries as the package that ships the engine does),
    /// launches it suspended on the default port and resumes it. The pkgdef and the process, program
    /// and breakpoint request objects are the Visual Studio stand-in's (stubs/VSHost/DebugObjects.cs).
    /// </summary>
    [ProvideDebugEngine]
    sealed class VsHost : IServiceProvider, IVsDebugger3
    {
        public readonly Registry Registry = new Registry();
        public readonly Events Events = new Events();
        public Engine Engine;
        public IDebugProcess2 Process;
        public int LaunchResult = -1, ResumeResult = -1;

        public VsHost() { Registry.RegisterPackage(typeof(VsHost)); }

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
}
