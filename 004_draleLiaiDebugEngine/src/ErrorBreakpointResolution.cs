/*
 * Describes a breakpoint that could not be set in the process: where it was requested, which
 * program it belongs to, and the message the process gave for the failure. The location is built
 * the same way as for a bound breakpoint, from the pending breakpoint's BreakpointInfo. The error
 * type is always reported as a warning of general severity.
 */
namespace draleLia.iDebugEngine {
    using System;
    using Microsoft.VisualStudio.Debugger.Interop;
    using System.Runtime.InteropServices;

    public class ErrorBreakpointResolution : IDebugErrorBreakpointResolution2 {

        private readonly PendingBreakpoint iPendingBreakpoint;
        /// <summary>
        /// Holds the text that the process's GetMessageInfo returned for the failing result; it is
        /// passed back as the message field.
        /// </summary>
        private readonly string iWarning;
        private readonly Engine iEngine;

        public ErrorBreakpointResolution(PendingBreakpoint iPendingBreakpoint, string iWarning, Engine iEngine) {
            this.iPendingBreakpoint = iPendingBreakpoint;
            this.iWarning = iWarning;
            this.iEngine = iEngine;
        }

        /// <summary>
        /// A null array gives E_FAIL instead of a write into it.
        /// </summary>
        public int GetBreakpointType(enum_BP_TYPE[] pBPType) {
            if (pBPType != null) {
                pBPType[0] = iPendingBreakpoint.BreakpointInfo.VsType();
                return Constants.S_OK;
            }

            return Constants.E_FAIL;
        }

        /// <summary>
        /// Fills only the fields requested in dwFields and flags each one in the output dwFields. A
        /// line breakpoint becomes a DocumentPosition and a code breakpoint a CodeContext at its
        /// address; both are passed as COM interface pointers. Any other type, or an exception
        /// (which is logged), returns a failure code.
        /// </summary>
        public int GetResolutionInfo(enum_BPERESI_FIELDS dwFields, BP_ERROR_RESOLUTION_INFO[] pErrorResolutionInfo) {
            try {
                if ((dwFields & enum_BPERESI_FIELDS.BPERESI_BPRESLOCATION) != 0) {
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

                    pErrorResolutionInfo[0].bpResLocation = iBP_RESOLUTION_LOCATION;
                    pErrorResolutionInfo[0].dwFields |= enum_BPERESI_FIELDS.BPERESI_BPRESLOCATION;
                }

                if ((dwFields & enum_BPERESI_FIELDS.BPERESI_PROGRAM) != 0) {
                    pErrorResolutionInfo[0].pProgram = iEngine;
                    pErrorResolutionInfo[0].dwFields |= enum_BPERESI_FIELDS.BPERESI_PROGRAM;
                }

                if ((dwFields & enum_BPERESI_FIELDS.BPERESI_MESSAGE) != 0) {
                    pErrorResolutionInfo[0].dwFields |= enum_BPERESI_FIELDS.BPERESI_MESSAGE;
                    // Passes back the warning text stored at construction, which is the process's
                    // description of why setting the breakpoint failed.
                    pErrorResolutionInfo[0].bstrMessage = iWarning;
                }

                if ((dwFields & enum_BPERESI_FIELDS.BPERESI_TYPE) != 0) {
                    pErrorResolutionInfo[0].dwFields |= enum_BPERESI_FIELDS.BPERESI_TYPE;
                    // Combines the warning kind with general severity, so the failure is reported
                    // as a warning.
                    pErrorResolutionInfo[0].dwType = enum_BP_ERROR_TYPE.BPET_TYPE_WARNING | enum_BP_ERROR_TYPE.BPET_SEV_GENERAL;
                }

                return Constants.S_OK;
            } catch (Exception exception) {
                Utils.Instance.Logger.LogException(exception);
            }

            return unchecked((int)0x80070057);
        }
    }
}
