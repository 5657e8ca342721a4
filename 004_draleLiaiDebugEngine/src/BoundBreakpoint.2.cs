/*
 * Represents one breakpoint that has been bound in the debugged process. It keeps an enabled flag
 * and a deleted flag, and it sends set and remove requests for the pending breakpoint's
 * BreakpointInfo to the engine's DebugProcess. The pending breakpoint creates it in Bind and calls
 * Enable on it straight away. The flag starts at -1, so that first call only records the state,
 * and the process is not asked to set the breakpoint a second time. Later Enable calls switch the
 * breakpoint on or off in the process, and GetState reports the two flags.
 */
namespace draleLia.iDebugEngine {
    using System;
    using Microsoft.VisualStudio.Debugger.Interop;

    public class BoundBreakpoint : IDebugBoundBreakpoint2 {
        private readonly PendingBreakpoint iPendingBreakpoint;
        private readonly BreakpointResolution iBreakpointResolution;
        private readonly Engine iEngine;
        /// <summary>
        /// Holds -1 until the first Enable, then the last accepted flag; only 1 means the
        /// breakpoint is currently set in the process.
        /// </summary>
        private int iEnabled;
        private bool iDeleted;

        public BoundBreakpoint(BreakpointResolution iBreakpointResolution, PendingBreakpoint iPendingBreakpoint, Engine iEngine) {
            this.iBreakpointResolution = iBreakpointResolution;
            this.iPendingBreakpoint = iPendingBreakpoint;
            this.iEngine = iEngine;
            iEnabled = -1;
            iDeleted = false;
        }
        
        /// <summary>
        /// Two bound breakpoints count as equal when the BreakpointInfo values of their pending
        /// breakpoints compare equal.
        /// </summary>
        public override bool Equals(object obj) {
            var iBoundBreakpoint = (BoundBreakpoint)obj;
            return iBoundBreakpoint.iPendingBreakpoint.BreakpointInfo.Equals(iPendingBreakpoint.BreakpointInfo);
        }

        /// <summary>
        /// Only the first call has any effect. The process is asked to remove the breakpoint only
        /// when the flag is 1, and the enabled flag itself is left as it was.
        /// </summary>
        public int Delete() {
            if (!iDeleted) {
                iDeleted = true;
                if (iEnabled == 1) {
                    iEngine.DebugProcess.RemoveBreakpoint(iPendingBreakpoint.BreakpointInfo);
                }
            }

            return Constants.S_OK;
        }

        /// <summary>
        /// Only the 0-to-1 and 1-to-0 changes reach the process; from -1 the flag is just stored.
        /// For example, Enable(1) after Enable(0) calls SetBreakpoint, while Enable(1) on a new
        /// instance does not. If the process call fails, the method returns a failure code and the
        /// flag keeps its old value.
        /// </summary>
        public int Enable(int fEnable) {
            if (iEnabled == 0 && fEnable == 1) {
                int iResultDebugger = iEngine.DebugProcess.SetBreakpoint(iPendingBreakpoint.BreakpointInfo);
                if (!Utils.Succeed(iResultDebugger)) {
                    return unchecked((int)0x80070057);
                }
            }
            if (iEnabled == 1 && fEnable == 0) {
                int iResultDebugger = iEngine.DebugProcess.RemoveBreakpoint(iPendingBreakpoint.BreakpointInfo);
                if (!Utils.Succeed(iResultDebugger)) {
                    return unchecked((int)0x80070057);
                }
            }
            iEnabled = fEnable;
            return Constants.S_OK;
        }

        public int GetBreakpointResolution(out IDebugBreakpointResolution2 ppBPResolution) {
            ppBPResolution = iBreakpointResolution;
            return Constants.S_OK;
        }

        public int GetHitCount(out uint pdwHitCount) {
            pdwHitCount = 0;
            return unchecked((int)0x80004001);
        }

        public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint) {
            ppPendingBreakpoint = iPendingBreakpoint;
            return Constants.S_OK;
        }

        /// <summary>
        /// The deleted flag takes priority over the enabled flag, and a breakpoint whose flag is
        /// still -1 reports BPS_NONE.
        /// </summary>
        public int GetState(enum_BP_STATE[] pState) {
            pState[0] = enum_BP_STATE.BPS_NONE;
            if (iDeleted) {
                pState[0] = enum_BP_STATE.BPS_DELETED;
            } else if (iEnabled == 1) {
                pState[0] = enum_BP_STATE.BPS_ENABLED;
            } else if (iEnabled == 0) {
                pState[0] = enum_BP_STATE.BPS_DISABLED;
            }
            return Constants.S_OK;
        }

        public int SetCondition(BP_CONDITION bpCondition) {
            return unchecked((int)0x80004001);
        }

        public int SetHitCount(uint dwHitCount) {
            return unchecked((int)0x80004001);
        }

        public int SetPassCount(BP_PASSCOUNT bpPassCount) {
            return unchecked((int)0x80004001);
        }
    }
}
