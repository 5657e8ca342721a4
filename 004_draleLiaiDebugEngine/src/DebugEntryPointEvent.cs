/*
 * Synchronous stopping event marking arrival at the debuggee's entry point. Send logs it and
 * raises it through the engine callback with the main thread.
 */
namespace draleLia.iDebugEngine
{
    internal sealed class DebugEntryPointEvent : SynchronousStoppingEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugEntryPointEvent2
    {
        private readonly Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 iDebugEngine;

        public DebugEntryPointEvent(Engine iEngine)
        {
            this.iDebugEngine = iEngine;
        }

        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEntryPointEvent2.Send@draleLia.iDebugEngine.DebugEntryPointEvent");
            DebugEntryPointEvent e = new DebugEntryPointEvent(iEngine);
            iEngine.Callback.Send(e, iConstants.IID_DebugEntryPointEvent, iEngine, iEngine.MainThread);
        }
    }

}
