/*
 * Asynchronous stopping event telling the debugger that a step has finished. Send wraps the engine
 * and raises it through the engine callback with the main thread, and the class has no members
 * beyond its attributes and Send.
 */
namespace draleLia.iDebugEngine
{
    internal sealed class DebugStepCompleteEvent : AsynchronousStoppingEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugStepCompleteEvent2
    {
        private Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 iDebugEngine;
        public DebugStepCompleteEvent(Engine iEngine)
        {
            this.iDebugEngine = iEngine;
        }

        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStepCompleteEvent2.Send@draleLia.iDebugEngine.DebugStepCompleteEvent");
            DebugStepCompleteEvent e = new DebugStepCompleteEvent(iEngine);
            iEngine.Callback.Send(e, iConstants.IID_DebugStepCompleteEvent, iEngine, iEngine.MainThread);
        }
    }

}
