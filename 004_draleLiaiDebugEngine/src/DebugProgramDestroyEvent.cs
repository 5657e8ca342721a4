/*
 * Asynchronous event reporting that the debugged program has ended, carrying its exit code. Send
 * raises it on the main thread and GetExitCode returns the stored code.
 */
using Microsoft.VisualStudio;

namespace draleLia.iDebugEngine
{
    internal sealed class DebugProgramDestroyEvent : AsynchronousEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugProgramDestroyEvent2
    {
        private Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 iDebugEngine;
        private int iExitCode;
        public DebugProgramDestroyEvent(Engine iEngine, int iExitCode)
        {
            this.iDebugEngine = iEngine;
            this.iExitCode = iExitCode;
        }

        public static void Send(Engine iEngine, int iExitCode)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgramDestroyEvent2.Send@draleLia.iDebugEngine.DebugProgramDestroyEvent");
            DebugProgramDestroyEvent e = new DebugProgramDestroyEvent(iEngine, iExitCode);
            iEngine.Callback.Send(e, iConstants.IID_DebugProgramDestroyEvent, iEngine, iEngine.MainThread);
        }

        #region IDebugProgramDestroyEvent2 成员

        public int GetExitCode(out uint pdwExit)
        {
            // In the default unchecked context the signed code is reinterpreted as unsigned, so -1
            // comes back as 4294967295 and non-negative codes are unchanged.
            pdwExit = (uint)iExitCode;
            return VSConstants.S_OK;
        }

        #endregion
    }
}
