/*
 * Asynchronous event reporting that a breakpoint could not be set on the device.
 * PendingBreakpoint.Bind sends it after SetBreakpoint fails, passing the ErrorBreakpoint it has
 * just recorded with the breakpoint manager, and GetErrorBreakpoint hands that same object back to
 * the debugger.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace draleLia.iDebugEngine
{
    internal sealed class DebugBreakpointErrorEvent : AsynchronousEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointErrorEvent2
    {
        private readonly Engine iEngine;
        private readonly ErrorBreakpoint iErrorBreakpoint;

        public DebugBreakpointErrorEvent(Engine iEngine, ErrorBreakpoint iErrorBreakpoint)
        {
            this.iEngine = iEngine;
            this.iErrorBreakpoint = iErrorBreakpoint;
        }

        public static void Send(Engine iEngine, ErrorBreakpoint iErrorBreakpoint)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugBreakpointErrorEvent2.Send@draleLia.iDebugEngine.DebugBreakpointErrorEvent");
            DebugBreakpointErrorEvent e = new DebugBreakpointErrorEvent(iEngine, iErrorBreakpoint);
            iEngine.Callback.Send(e, iConstants.IID_DebugBreakpointErrorEvent, iEngine, null);
        }

        #region IDebugBreakpointErrorEvent2 成员

        public int GetErrorBreakpoint(out Microsoft.VisualStudio.Debugger.Interop.IDebugErrorBreakpoint2 ppErrorBP)
        {
            ppErrorBP = iErrorBreakpoint;
            return VSConstants.S_OK;
        }

        #endregion
    }

}
