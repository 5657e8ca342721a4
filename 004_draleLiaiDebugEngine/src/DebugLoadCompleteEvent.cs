/*
 * Asynchronous stopping event telling the debugger that loading has finished. Send wraps the
 * engine and raises it through the engine callback against the main thread, and the event carries
 * no data beyond its attributes.
 */
namespace draleLia.iDebugEngine
{
    internal sealed class DebugLoadCompleteEvent : AsynchronousStoppingEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugLoadCompleteEvent2
    {
        private readonly Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 iDebugEngine;

        public DebugLoadCompleteEvent(Engine iEngine)
        {
            this.iDebugEngine = iEngine;
        }

        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugLoadCompleteEvent2.Send@draleLia.iDebugEngine.DebugLoadCompleteEvent");
            DebugLoadCompleteEvent e = new DebugLoadCompleteEvent(iEngine);
            iEngine.Callback.Send(e, iConstants.IID_DebugLoadCompleteEvent, iEngine, iEngine.MainThread);
        }
    }

}
