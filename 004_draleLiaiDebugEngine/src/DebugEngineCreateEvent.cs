/*
 * Asynchronous event that gives the engine object itself to the debugger through GetEngine. Send
 * raises it with null for both trailing arguments, unlike the other events here, which pass the
 * engine as the third argument.
 */
using Microsoft.VisualStudio;

namespace draleLia.iDebugEngine
{
    internal sealed class DebugEngineCreateEvent : AsynchronousEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugEngineCreateEvent2
    {
        private readonly Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 iDebugEngine;

        public DebugEngineCreateEvent(Engine iEngine)
        {
            this.iDebugEngine = iEngine;
        }

        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEngineCreateEvent2.Send@draleLia.iDebugEngine.DebugEngineCreateEvent");
            DebugEngineCreateEvent e = new DebugEngineCreateEvent(iEngine);
            iEngine.Callback.Send(e, iConstants.IID_DebugEngineCreateEvent, null, null);
        }

        #region IDebugEngineCreateEvent2 成员

        public int GetEngine(out Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 pEngine)
        {
            pEngine = this.iDebugEngine;
            return VSConstants.S_OK;
        }

        #endregion

    }
}
