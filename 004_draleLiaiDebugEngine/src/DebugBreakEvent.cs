/*
 * Asynchronous stopping event announcing that the debuggee has broken in. Send logs it, wraps the
 * engine and raises it through the engine's callback against the main thread.
 */
namespace draleLia.iDebugEngine
{
    internal sealed class DebugBreakEvent : AsynchronousStoppingEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugBreakEvent2
    {
        private Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 iDebugEngine;
        public DebugBreakEvent(Engine iEngine)
        {
            this.iDebugEngine = iEngine;
        }

        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugBreakEvent2.Send@draleLia.iDebugEngine.DebugBreakEvent");
            DebugBreakEvent e = new DebugBreakEvent(iEngine);
            iEngine.Callback.Send(e, iConstants.IID_DebugBreakEvent, iEngine, iEngine.MainThread);
        }
    }
}
