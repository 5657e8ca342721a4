/*
 * Notify async record kind, built by MICmdParser for lines starting with '='.
 */
namespace draleLia.iDebugger32.MI
{
    public class MINotifyAsyncOutput : MIAsyncRecord
    {
        public MINotifyAsyncOutput()
        {
        }
    }
}
