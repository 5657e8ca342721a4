using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using draleLia.iDebugEngine;
using WeldeLia;

namespace iDebugEngine.Tests
{
    /// <summary>
    /// One debug session, started the way 011's DebugLaunch starts it (Utils.LaunchDebug with the
    /// project's metadata) and ended the way the debugger ends it.
    /// </summary>
    sealed class Session : IDisposable
    {
        public readonly VsHost Host = new VsHost();
        public readonly int LaunchResult;
        bool stopped;

        public Engine Engine { get { return Host.Engine; } }
        public Events Events { get { return Host.Events; } }

        public static string TestDir { get { return Path.GetDirectoryName(new Uri(typeof(Session).Assembly.CodeBase).LocalPath); } }

        public Session(Metadata metadata)
        {
            metadata.SetMetadata("TargetFile", Path.Combine(TestDir, "iDebugTarget.exe"));
            metadata.SetMetadata("grfLaunch", 0u);
            LaunchResult = Utils.Instance.LaunchDebug(Host, metadata);
        }

        public IDebugThread2 Thread
        {
            get
            {
                IEnumDebugThreads2 threads;
                Engine.EnumThreads(out threads);
                IDebugThread2[] one = new IDebugThread2[1];
                uint fetched = 0;
                threads.Next(1, one, ref fetched);
                return one[0];
            }
        }

        /// <summary>
        /// Reset the device as the debugger does after the entry point, and wait until it stops:
        /// a back end reports the reset as ResetCompleteCall (a break event) or as RunStoppedCall
        /// (a step-complete event).
        /// </summary>
        public void Reset()
        {
            int from = Events.Count;
            Check(Engine.Continue(Thread));
            Events.WaitFor<IDebugEvent2>(from, "IDebugBreakEvent2", "IDebugStepCompleteEvent2");
        }

        /// <summary>Runs an engine call that lets the device go, and waits until it stops again.</summary>
        public void RunToStop(Func<int> go)
        {
            int from = Events.Count;
            Check(go());
            Events.WaitFor<IDebugStepCompleteEvent2>(from, "IDebugStepCompleteEvent2");
        }

        public IDebugPendingBreakpoint2 Breakpoint(string file, int line, out int bindResult)
        {
            IDebugPendingBreakpoint2 pending;
            Check(Engine.CreatePendingBreakpoint(new VSHost.LineRequest(file, line), out pending));
            Check(pending.Enable(1));
            bindResult = pending.Bind();
            return pending;
        }

        public FRAMEINFO[] Frames()
        {
            IEnumDebugFrameInfo2 frames;
            Check(Thread.EnumFrameInfo(enum_FRAMEINFO_FLAGS.FIF_FUNCNAME | enum_FRAMEINFO_FLAGS.FIF_STACKRANGE | enum_FRAMEINFO_FLAGS.FIF_FRAME, 16, out frames));
            uint count;
            frames.GetCount(out count);
            FRAMEINFO[] all = new FRAMEINFO[count];
            uint fetched = 0;
            frames.Next(count, all, ref fetched);
            return all;
        }

        /// <summary>The source line (1-based) the device stopped at, through the top frame's document context.</summary>
        public int StoppedLine()
        {
            FRAMEINFO top = Frames()[0];
            IDebugCodeContext2 code;
            Check(top.m_pFrame.GetCodeContext(out code));
            IDebugDocumentContext2 doc;
            Check(top.m_pFrame.GetDocumentContext(out doc));
            TEXT_POSITION[] begin = new TEXT_POSITION[1], end = new TEXT_POSITION[1];
            Check(doc.GetStatementRange(begin, end));
            return (int)begin[0].dwLine + 1;
        }

        /// <summary>Stop debugging as Visual Studio does: Terminate, DestroyProgram, TerminateProcess.</summary>
        public void Stop()
        {
            stopped = true;
            Check(Engine.Terminate());
            Check(Engine.DestroyProgram(Engine));
            Check(Engine.TerminateProcess(Host.Process));
        }

        public void Dispose()
        {
            if (stopped || Engine == null)
            {
                if (Engine == null && Utils.Instance.IDebugProcess != null)
                    ((IDeviceProcess)Utils.Instance.IDebugProcess).Close();
                return;
            }
            try { Stop(); }
            catch (Exception) { }
            finally
            {
                // The engine thread runs until TerminateProcess; make sure it ends and the target goes.
                try { Engine.TerminateProcess(Host.Process); } catch (Exception) { }
            }
        }

        public static void Check(int hr)
        {
            if (hr != VSConstants.S_OK)
                throw new Xunit.Sdk.XunitException("HRESULT 0x" + hr.ToString("X8"));
        }
    }
}
