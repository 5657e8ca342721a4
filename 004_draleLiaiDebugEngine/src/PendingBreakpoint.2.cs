/*
 * Turns a breakpoint request from the debugger UI into a BreakpointInfo, and then into either a
 * bound breakpoint or an error breakpoint. The constructor reads only the location part of the
 * request. Bind converts a file and line, a code context or a hex address into a BreakpointInfo.
 * When the pending breakpoint is enabled, Bind asks the engine's DebugProcess to set it. It then
 * registers the result with the engine's BreakpointManager and sends a bound or error event.
 * Enable has to be called before Bind for the breakpoint to be set in the process, and Delete only
 * removes the registered objects from the manager.
 */
namespace draleLia.iDebugEngine {
    using System;
    using System.Runtime.InteropServices;

    using Microsoft.VisualStudio.Debugger.Interop;

    using WeldeLia;

    public class PendingBreakpoint : IDebugPendingBreakpoint2 {
        /// <summary>
        /// Stays null until Bind recognises the request location; the bound breakpoint and the
        /// resolution objects read it through the BreakpointInfo property.
        /// </summary>
        private BreakpointInfo iBreakpointInfo;
        /// <summary>
        /// Set by Bind when the process accepts the breakpoint or when the breakpoint is bound
        /// disabled; otherwise null.
        /// </summary>
        private BoundBreakpoint iBondBreakpoint;
        /// <summary>
        /// Set by Bind only when the process rejects the breakpoint.
        /// </summary>
        private ErrorBreakpoint iErrorBreakpoint;  
        private readonly IDebugBreakpointRequest2 iBreakpointRequest;
        private readonly BP_REQUEST_INFO iBP_REQUEST_INFO;
        private readonly Engine iEngine;
        /// <summary>
        /// Holds the flag recorded by Enable. It starts at 0, so a Bind with no Enable before it
        /// binds the breakpoint disabled.
        /// </summary>
        private int iEnable;
        private bool iVirtualize;
        private bool iDeleted;

        /// <summary>
        /// Only the location field is requested; if GetRequestInfo fails, the stored request info
        /// stays at its struct default.
        /// </summary>
        public PendingBreakpoint(IDebugBreakpointRequest2 iBreakpointRequest, Engine iEngine) {
            this.iBreakpointRequest = iBreakpointRequest;
            this.iEngine = iEngine;
            BP_REQUEST_INFO[] iBP_REQUEST_INFO = new BP_REQUEST_INFO[1];
            if (Utils.Succeed(iBreakpointRequest.GetRequestInfo(enum_BPREQI_FIELDS.BPREQI_BPLOCATION, iBP_REQUEST_INFO))) {
                this.iBP_REQUEST_INFO = iBP_REQUEST_INFO[0];
            }
        }

        internal BreakpointInfo BreakpointInfo {
            get { return iBreakpointInfo; }
        }

        public BoundBreakpoint BoundBreakpoint {
            get { return iBondBreakpoint; }
        }

        public ErrorBreakpoint ErrorBreakpoint {
            get { return iErrorBreakpoint; }
        }

        public int Bind() {
            try {
                // The request's location type decides which union member holds the location. Each
                // branch unwraps that member through Marshal and builds the BreakpointInfo, which
                // stays null if any step fails.
                if (iBP_REQUEST_INFO.bpLocation.bpLocationType == (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE) {
                    // Convert file line to line info.
                    IDebugDocumentPosition2 iDebugDocumentPosition2 = (IDebugDocumentPosition2)Marshal.GetObjectForIUnknown(iBP_REQUEST_INFO.bpLocation.unionmember2);
                    if (iDebugDocumentPosition2 != null) {
                        string strFileName;
                        if (Utils.Succeed(iDebugDocumentPosition2.GetFileName(out strFileName))) {
                            TEXT_POSITION[] beginPosition = new TEXT_POSITION[1];
                            TEXT_POSITION[] endPosition = new TEXT_POSITION[1];
                            if (Utils.Succeed(iDebugDocumentPosition2.GetRange(beginPosition, endPosition))) {
                                // Visual Studio uses 0-based lines.
                                iBreakpointInfo = new BreakpointInfo(BreakpointInfo.BreakpointType.Line, 0, strFileName, (int)beginPosition[0].dwLine + 1, null);
                            }
                        }
                    }
                }

                // Convert code context to location.
                if (iBP_REQUEST_INFO.bpLocation.bpLocationType == (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_CONTEXT) {
                    IDebugCodeContext2 iDebugCodeContext2 = (IDebugCodeContext2)Marshal.GetObjectForIUnknown(iBP_REQUEST_INFO.bpLocation.unionmember1);
                    if (iDebugCodeContext2 != null) {
                        CONTEXT_INFO[] contextInfo = new CONTEXT_INFO[1];
                        iDebugCodeContext2.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS, contextInfo);
                        // An empty address string leaves the breakpoint unresolved. Otherwise the
                        // hex text is parsed, so "1A" gives address 26; text that Convert.ToInt32
                        // cannot parse throws and is caught below.
                        if (contextInfo[0].bstrAddress != "") {
                            // Visual Studio uses 16-based strings in hex.
                            int iAddress = Convert.ToInt32(contextInfo[0].bstrAddress, 16);
                            iBreakpointInfo = new BreakpointInfo(BreakpointInfo.BreakpointType.Code, iAddress, "", 0, "");
                        }
                    }
                }

                // Convert address to location.
                if (iBP_REQUEST_INFO.bpLocation.bpLocationType == (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS) {
                    // The address arrives as a native string in unionmember4; a null pointer gives
                    // a null string, and then nothing is built.
                    string strAddressOffset = Marshal.PtrToStringAuto(iBP_REQUEST_INFO.bpLocation.unionmember4);
                    if (strAddressOffset != null) {
                        // Visual Studio uses 16-based strings in hex.
                        int iAddress = Convert.ToInt32(strAddressOffset, 16);
                        iBreakpointInfo = new BreakpointInfo(BreakpointInfo.BreakpointType.Code, iAddress, "", 0, "");
                    }
                }

                // If no branch built a BreakpointInfo, Bind falls through to S_FALSE without
                // creating anything.
                if (iBreakpointInfo != null) {
                    // When enabled, the process is asked first, and the bound breakpoint is
                    // created only on success. Its Enable(1) call then only records the state,
                    // because a new bound breakpoint starts at -1, so SetBreakpoint runs once.
                    if (iEnable == 1) {
                        int iResultDebugger = iEngine.DebugProcess.SetBreakpoint(iBreakpointInfo);
                        if (Utils.Succeed(iResultDebugger)) {
                            // Create resulting breakpoint.
                            BreakpointResolution iBreakpointResolution = new BreakpointResolution(this, iEngine);
                            iBondBreakpoint = new BoundBreakpoint(iBreakpointResolution, this, iEngine);
                            iBondBreakpoint.Enable(iEnable);
                            iEngine.BreakpointManager.push_back(iBondBreakpoint);
                            DebugBreakpointBoundEvent.Send(iEngine, this);
                            return Constants.S_OK;
                        } else {
                            // Error resolution.
                            string s = "";
                            // The process turns the failing result into text, which becomes the
                            // error resolution's message. The error breakpoint is registered and
                            // announced, and S_FALSE tells the caller that binding did not
                            // succeed.
                            iEngine.DebugProcess.GetMessageInfo(iResultDebugger, out s);
                            ErrorBreakpointResolution iErrorBreakpointResolution = new ErrorBreakpointResolution(this, s, iEngine);
                            iErrorBreakpoint = new ErrorBreakpoint(this, iErrorBreakpointResolution);
                            iEngine.BreakpointManager.push_back(iErrorBreakpoint);
                            DebugBreakpointErrorEvent.Send(iEngine, iErrorBreakpoint);
                            return Constants.S_FALSE;
                        }
                    } else if (iEnable == 0) {
                        // Create resulting breakpoint.
                        BreakpointResolution iBreakpointResolution = new BreakpointResolution(this, iEngine);
                        iBondBreakpoint = new BoundBreakpoint(iBreakpointResolution, this, iEngine);
                        iBondBreakpoint.Enable(iEnable);
                        iEngine.BreakpointManager.push_back(iBondBreakpoint);
                        DebugBreakpointBoundEvent.Send(iEngine, this);
                        return 2;
                    }
                }
            } catch (Exception exception) {
                // Any exception, such as a failed hex parse, is logged, and Bind then returns
                // S_FALSE.
                Utils.Instance.Logger.LogException(exception);
            }

            return Constants.S_FALSE;
        }

        /// <summary>
        /// Always reports that the request can be bound and supplies no error list.
        /// </summary>
        public int CanBind(out IEnumDebugErrorBreakpoints2 ppErrorEnum) {
            ppErrorEnum = null;
            return Constants.S_OK;
        }

        /// <summary>
        /// Only removes the registered bound and error breakpoints from the engine's
        /// BreakpointManager.
        /// </summary>
        public int Delete() {
            // Dispose bound breakpoint.
            if (iBondBreakpoint != null) {
                iEngine.BreakpointManager.pop_back(iBondBreakpoint);
            }

            // Dispose the error breakpoint.
            if (iErrorBreakpoint != null) {
                iEngine.BreakpointManager.pop_back(iErrorBreakpoint);
            }

            return Constants.S_OK;
        }

        public int Enable(int fEnable) {
            // This records the flag for the next Bind and passes it on to a breakpoint that is
            // already bound.
            iEnable = fEnable;
            if (iBondBreakpoint != null) {
                iBondBreakpoint.Enable(fEnable);
            }
            return Constants.S_OK;
        }

        /// <summary>
        /// The enumerator holds the single bound breakpoint, or is empty when none was bound.
        /// </summary>
        public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum) {
            if (iBondBreakpoint == null) {
                ppEnum = new EnumDebugBoundBreakpoint(new BoundBreakpoint[0]);
            } else {
                ppEnum = new EnumDebugBoundBreakpoint(new BoundBreakpoint[] { iBondBreakpoint });
            }
            return Constants.S_OK;
        }

        /// <summary>
        /// The result holds the error breakpoint whatever bpErrorType asks for, or is empty when
        /// none was created.
        /// </summary>
        public int EnumErrorBreakpoints(enum_BP_ERROR_TYPE bpErrorType, out IEnumDebugErrorBreakpoints2 ppEnum) {
            if (iErrorBreakpoint == null) {
                ppEnum = new EnumDebugErrorBreakpoint(new ErrorBreakpoint[0]);
            } else {
                ppEnum = new EnumDebugErrorBreakpoint(new ErrorBreakpoint[] { iErrorBreakpoint });
            }
            return Constants.S_OK;
        }

        public int GetBreakpointRequest(out IDebugBreakpointRequest2 ppBPRequest) {
            ppBPRequest = iBreakpointRequest;
            return Constants.S_OK;
        }

        /// <summary>
        /// State, conditions and pass counts are all refused with a failure code.
        /// </summary>
        public int GetState(PENDING_BP_STATE_INFO[] pState) {
            return unchecked((int)0x80004001);
        }

        public int SetCondition(BP_CONDITION bpCondition) {
            return unchecked((int)0x80004001);
        }

        public int SetPassCount(BP_PASSCOUNT bpPassCount) {
            return unchecked((int)0x80004001);
        }

        /// <summary>
        /// Only records whether the value equals 1; any other value, such as 2, is stored as false.
        /// </summary>
        public int Virtualize(int fVirtualize) {
            iVirtualize = (fVirtualize == 1);
            return Constants.S_OK;
        }
    }
}
