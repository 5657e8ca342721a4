/*
 * Asynchronous event announcing a new thread. Unlike most events here, Send takes the thread from
 * its caller and passes it to the engine callback instead of the engine's main thread; the event
 * object itself carries only the engine.
 */
namespace draleLia.iDebugEngine
{
    internal sealed class DebugThreadCreateEvent : AsynchronousEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugThreadCreateEvent2
    {
        private readonly Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 iDebugEngine;

        public DebugThreadCreateEvent(Engine iEngine)
        {
            this.iDebugEngine = iEngine;
        }

        public static void Send(Engine iEngine, EngineThread iEngineThread)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThreadCreateEvent2.Send@draleLia.iDebugEngine.DebugThreadCreateEvent");
            DebugThreadCreateEvent e = new DebugThreadCreateEvent(iEngine);
            iEngine.Callback.Send(e, iConstants.IID_DebugThreadCreateEvent, iEngine, iEngineThread);
        }
    }

}
