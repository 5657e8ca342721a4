/*
 * Asynchronous event announcing the program to the debugger. It carries no data, so Send just
 * creates one and raises it with the engine and no thread.
 */
namespace draleLia.iDebugEngine
{
    internal sealed class DebugProgramCreateEvent : AsynchronousEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugProgramCreateEvent2
    {
        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgramCreateEvent2.Send@draleLia.iDebugEngine.DebugProgramCreateEvent");
            DebugProgramCreateEvent e = new  DebugProgramCreateEvent();
            iEngine.Callback.Send(e, iConstants.IID_DebugProgramCreateEvent, iEngine, null);
        }
    }

}
