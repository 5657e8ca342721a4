/*
 * Pairs a pending breakpoint that failed to bind with the resolution that explains the failure,
 * and hands each back unchanged; Bind creates it when the process rejects the breakpoint.
 */
namespace draleLia.iDebugEngine {
    using Microsoft.VisualStudio.Debugger.Interop;

    public class ErrorBreakpoint : IDebugErrorBreakpoint2 {

        private readonly PendingBreakpoint iPendingBreakpoint;
        private readonly ErrorBreakpointResolution iErrorBreakpointResolution;

        public ErrorBreakpoint(PendingBreakpoint iPendingBreakpoint, ErrorBreakpointResolution iErrorBreakpointResolution) {
            this.iPendingBreakpoint = iPendingBreakpoint;
            this.iErrorBreakpointResolution = iErrorBreakpointResolution;
        }

        public int GetBreakpointResolution(out IDebugErrorBreakpointResolution2 ppErrorResolution) {
            ppErrorResolution = iErrorBreakpointResolution;
            return Constants.S_OK;
        }

        public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint) {
            ppPendingBreakpoint = iPendingBreakpoint;
            return Constants.S_OK;
        }
    }
}
