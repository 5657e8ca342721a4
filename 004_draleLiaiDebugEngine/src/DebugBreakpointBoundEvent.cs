/*
 * Asynchronous event telling the debugger that a pending breakpoint has been bound.
 * PendingBreakpoint.Bind raises it through Send after creating the BoundBreakpoint, for enabled
 * and disabled breakpoints alike. The event keeps the pending breakpoint and reads its bound
 * breakpoint only when it is enumerated.
 */
using Microsoft.VisualStudio;

namespace draleLia.iDebugEngine
{
    internal sealed class DebugBreakpointBoundEvent : AsynchronousEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointBoundEvent2
    {
        private readonly Engine iEngine;
        private readonly PendingBreakpoint iPendingBreakpoint;

        public DebugBreakpointBoundEvent(Engine iEngine, PendingBreakpoint iPendingBreakpoint)
        {
            this.iEngine = iEngine;
            this.iPendingBreakpoint = iPendingBreakpoint;
        }

        public static void Send(Engine iEngine, PendingBreakpoint iPendingBreakpoint)
        { 
            Utils.Instance.Logger.LogDebugTrace("IDebugBreakpointBoundEvent2.Send@draleLia.iDebugEngine.DebugBreakpointBoundEvent");
            DebugBreakpointBoundEvent e = new  DebugBreakpointBoundEvent(iEngine, iPendingBreakpoint);
            iEngine.Callback.Send(e, iConstants.IID_DebugBreakpointBoundEvent, iEngine, null);
        }
        #region IDebugBreakpointBoundEvent2 成员

        public int EnumBoundBreakpoints(out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2 ppEnum)
        {
            // Always yields a one-element enumeration holding the pending breakpoint's current
            // BoundBreakpoint, which Bind assigns before calling Send.
            BoundBreakpoint[] boundBreakpoints = new BoundBreakpoint[1];
            boundBreakpoints[0] = iPendingBreakpoint.BoundBreakpoint;
            ppEnum = new  EnumDebugBoundBreakpoint(boundBreakpoints);
            return VSConstants.S_OK;
        }

        public int GetPendingBreakpoint(out Microsoft.VisualStudio.Debugger.Interop.IDebugPendingBreakpoint2 ppPendingBP)
        {
            ppPendingBP = iPendingBreakpoint;
            return VSConstants.S_OK;
        }

        #endregion
    }

}
