/*
 * Asynchronous event carrying a line of text for the debugger's output, built either from a
 * literal message or from a numeric message id that is resolved lazily. Each constructor fills one
 * of the two fields. GetString prefers the literal text; otherwise it asks the engine's
 * DebugProcess for the id's message at the moment the debugger reads the string.
 */
using Microsoft.VisualStudio;

namespace draleLia.iDebugEngine
{
    internal sealed class DebugOutputStringEvent : AsynchronousEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugOutputStringEvent2
    {
        private Engine iEngine;
        private int iMsgID;
        private string iMessage;

        public DebugOutputStringEvent(Engine iEngine, int iMsgID)
        {
            this.iEngine = iEngine;
            this.iMsgID = iMsgID;
        }
        
        public DebugOutputStringEvent(Engine iEngine, string iMessage)
        {
            this.iEngine = iEngine;
            this.iMessage = iMessage;
        }

        public static void Send(Engine iEngine, int iMsgID)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugOutputStringEvent2.Send@draleLia.iDebugEngine.DebugOutputStringEvent");
            DebugOutputStringEvent e = new DebugOutputStringEvent(iEngine, iMsgID);
            iEngine.Callback.Send(e, iConstants.IID_DebugOutputStringEvent, iEngine, iEngine.MainThread);
        }

        public static void Send(Engine iEngine, string iMessage)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugOutputStringEvent2.Send@draleLia.iDebugEngine.DebugOutputStringEvent");
            DebugOutputStringEvent e = new DebugOutputStringEvent(iEngine, iMessage);
            iEngine.Callback.Send(e, iConstants.IID_DebugOutputStringEvent, iEngine, iEngine.MainThread);
        }

        #region IDebugOutputStringEvent2 成员

        /// <summary>
        /// 获取输出文字
        /// </summary>
        /// <param name="pbstrString"></param>
        /// <returns></returns>
        public int GetString(out string pbstrString)
        {
            // A null message selects the lookup path, whether it came from the id constructor or
            // from a null string. With the string constructor, that path looks up id 0.
            if (iMessage != null)
            {
                pbstrString = iMessage;
                return VSConstants.S_OK;
            }
            string retMessage;
            iEngine.DebugProcess.GetMessageInfo(iMsgID, out retMessage);
            // Example: id 16399 with looked-up text T yields "error[16399] T" followed by CR LF,
            // so successive messages land on separate lines.
            pbstrString = string.Format("error[{0}] {1}\r\n", iMsgID, retMessage);
            return VSConstants.S_OK;
        }

        #endregion
    }
}
