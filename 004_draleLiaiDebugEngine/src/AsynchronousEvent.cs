/*
 * Four base classes implement IDebugEvent2.GetAttributes by reporting a fixed set of flags, so
 * each concrete event in this namespace chooses whether the debugger treats it as synchronous or
 * asynchronous, and as stopping or not, just by which class it derives from. None of them holds
 * state, and each GetAttributes writes its class constant and returns S_OK.
 */
using Microsoft.VisualStudio;

namespace draleLia.iDebugEngine
{
    public class AsynchronousEvent : Microsoft.VisualStudio.Debugger.Interop.IDebugEvent2
    {
        public const uint Attributes = (uint)(Microsoft.VisualStudio.Debugger.Interop.enum_EVENTATTRIBUTES.EVENT_ASYNCHRONOUS);
        public int GetAttributes(out uint pdwAttrib)
        {
            pdwAttrib = AsynchronousEvent.Attributes;
            return VSConstants.S_OK;
        }
    }

    public class SynchronousEvent : Microsoft.VisualStudio.Debugger.Interop.IDebugEvent2
    {
        public const uint Attributes = (uint)(Microsoft.VisualStudio.Debugger.Interop.enum_EVENTATTRIBUTES.EVENT_SYNCHRONOUS);
        public int GetAttributes(out uint pdwAttrib)
        {
            pdwAttrib = SynchronousEvent.Attributes;
            return VSConstants.S_OK;
        }
    }

    public class AsynchronousStoppingEvent : Microsoft.VisualStudio.Debugger.Interop.IDebugEvent2
    {
        /// <summary>
        /// The stopping variants OR EVENT_STOPPING into the timing flag, so one value carries both
        /// bits; break, step-complete and load-complete events derive from this one.
        /// </summary>
        public const uint Attributes = (uint)(Microsoft.VisualStudio.Debugger.Interop.enum_EVENTATTRIBUTES.EVENT_ASYNCHRONOUS | Microsoft.VisualStudio.Debugger.Interop.enum_EVENTATTRIBUTES.EVENT_STOPPING);
        public int GetAttributes(out uint pdwAttrib)
        {
            pdwAttrib = AsynchronousStoppingEvent.Attributes;
            return VSConstants.S_OK;
        }

    }

    public class SynchronousStoppingEvent : Microsoft.VisualStudio.Debugger.Interop.IDebugEvent2
    {
        public const uint Attributes = (uint)(Microsoft.VisualStudio.Debugger.Interop.enum_EVENTATTRIBUTES.EVENT_SYNCHRONOUS | Microsoft.VisualStudio.Debugger.Interop.enum_EVENTATTRIBUTES.EVENT_STOPPING);
        public int GetAttributes(out uint pdwAttrib)
        {
            pdwAttrib = SynchronousStoppingEvent.Attributes;
            return VSConstants.S_OK;
        }
    }


}
