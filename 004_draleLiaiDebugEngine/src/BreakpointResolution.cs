/*
 * Describes where a bound breakpoint resolved, and rebuilds this from the pending breakpoint's
 * BreakpointInfo on every request. A line breakpoint is reported as a DocumentPosition made from
 * its file name and line number. A code breakpoint is reported as a CodeContext at its address
 * within the engine, and the program is reported as the engine itself.
 */
namespace draleLia.iDebugEngine {

    using System;
    using Microsoft.VisualStudio.Debugger.Interop;
    using System.Runtime.InteropServices;

    public class BreakpointResolution : IDebugBreakpointResolution2 {
        private readonly PendingBreakpoint iPendingBreakpoint;
        private readonly Engine iEngine;

        public BreakpointResolution(PendingBreakpoint iPendingBreakpoint, Engine iEngine) {
            this.iPendingBreakpoint = iPendingBreakpoint;
            this.iEngine = iEngine;
        }

        public int GetBreakpointType(enum_BP_TYPE[] pBPType) {
            pBPType[0] = iPendingBreakpoint.BreakpointInfo.VsType();
            return Constants.S_OK;
        }

        /// <summary>
        /// Only the fields set in dwFields are filled, and each one is also added to the output
        /// dwFields so the caller knows it is valid. Each location object is handed over as a COM
        /// interface pointer from Marshal.GetComInterfaceForObject, placed in the union member that
        /// matches its kind. Any other breakpoint type returns a failure code before anything is
        /// written. An exception is logged and also ends in a failure code.
        /// </summary>
        public int GetResolutionInfo(enum_BPRESI_FIELDS dwFields, BP_RESOLUTION_INFO[] pBPResolutionInfo) {
            try {
                if ((dwFields & enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION) != 0) {
                    BP_RESOLUTION_LOCATION iBP_RESOLUTION_LOCATION = new BP_RESOLUTION_LOCATION();
                    iBP_RESOLUTION_LOCATION.bpType = (uint)iPendingBreakpoint.BreakpointInfo.VsType();
                    switch (iPendingBreakpoint.BreakpointInfo.Type) {
                        case WeldeLia.BreakpointInfo.BreakpointType.Line:
                            WeldeLia.BreakpointInfo iLineResult = iPendingBreakpoint.BreakpointInfo;
                            WeldeLia.LineInfo iLineInfo = new WeldeLia.LineInfo(-1, iLineResult.FileName, iLineResult.LineNo, "");
                            DocumentPosition iDocumentPosition = new DocumentPosition(iLineInfo);
                            iBP_RESOLUTION_LOCATION.unionmember2 = Marshal.GetComInterfaceForObject(iDocumentPosition, typeof(IDebugDocumentPosition2));
                            break;

                        case WeldeLia.BreakpointInfo.BreakpointType.Code:
                            CodeContext iCodeContext = new CodeContext(iPendingBreakpoint.BreakpointInfo.Address, iEngine);
                            iBP_RESOLUTION_LOCATION.unionmember1 = Marshal.GetComInterfaceForObject(iCodeContext, typeof(IDebugCodeContext2));
                            break;

                        default:
                            return unchecked((int)0x80070057);
                    }

                    pBPResolutionInfo[0].bpResLocation = iBP_RESOLUTION_LOCATION;
                    pBPResolutionInfo[0].dwFields |= enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION;
                }

                if ((dwFields & enum_BPRESI_FIELDS.BPRESI_PROGRAM) != 0) {
                    // The engine object itself is returned as the program that owns the
                    // breakpoint.
                    pBPResolutionInfo[0].pProgram = iEngine;
                    pBPResolutionInfo[0].dwFields |= enum_BPRESI_FIELDS.BPRESI_PROGRAM;
                }

                return Constants.S_OK;
            } catch (Exception exception) {
                Utils.Instance.Logger.LogException(exception);
            }

            return unchecked((int)0x80070057);
        }
    }
}
