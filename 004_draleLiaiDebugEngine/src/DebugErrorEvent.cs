/*
 * Synchronous stopping event that shows an engine error to the user. Send captures a message and
 * an error code, and GetErrorMessage returns them when the debugger asks.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace draleLia.iDebugEngine
{
    internal sealed class DebugErrorEvent : SynchronousStoppingEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugErrorEvent2
    {
        private readonly Engine iEngine;
        private readonly string iErrorMsg;
        private readonly int iErrorCode;
        public DebugErrorEvent(Engine iEngine, string iErrorMsg, int iErrorCode)
        {
            this.iEngine = iEngine;
            this.iErrorMsg = iErrorMsg;
            this.iErrorCode = iErrorCode;
        }

        #region IDebugErrorEvent2 成员

        public int GetErrorMessage(Microsoft.VisualStudio.Debugger.Interop.enum_MESSAGETYPE[] pMessageType, out string pbstrErrorFormat, out int phrErrorReason, out uint pdwType, out string pbstrHelpFileName, out uint pdwHelpId)
        {
            // Requests a message box. The message is passed unchanged as the format string and the
            // code becomes the error reason, while the type and help fields are left empty or zero
            // because no help file is attached.
            pMessageType[0] = enum_MESSAGETYPE.MT_MESSAGEBOX;
            pbstrErrorFormat = iErrorMsg;
            phrErrorReason = iErrorCode;
            pdwType = 0;
            pbstrHelpFileName = "";
            pdwHelpId = 0;
            return VSConstants.S_OK;
        }

        #endregion

        public static void Send(Engine iEngine, string iErrorMsg, int iErrorCode)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugErrorEvent2.Send@draleLia.iDebugEngine.DebugErrorEvent");
            DebugErrorEvent e = new DebugErrorEvent(iEngine, iErrorMsg, iErrorCode);
            iEngine.Callback.Send(e, iConstants.IID_DebugErrorEvent, iEngine, iEngine.MainThread);
        }
    }
}
