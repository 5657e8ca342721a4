/*
 * Four event base classes that each report one fixed attribute flag through GetAttributes:
 * asynchronous, synchronous, asynchronous stopping or synchronous stopping. Each event type in
 * Events.cs derives from one of them, and that choice alone sets how the debugger treats it.
 * GetAttributes always succeeds.
 */
using Microsoft.VisualStudio.Debugger.Interop;

namespace draleLia.iDebugEngine
{
    public class AsynchronousEvent : IDebugEvent2
    {
        public const uint Attributes = (uint)(enum_EVENTATTRIBUTES.EVENT_ASYNCHRONOUS);

        #region IDebugEvent2 Members

        public int GetAttributes(out uint pdwAttrib)
        {
            pdwAttrib = AsynchronousEvent.Attributes;
            return iConstants.S_OK;
        }

        #endregion
    }

    public class SynchronousEvent : IDebugEvent2
    {
        public const uint Attributes = (uint)(enum_EVENTATTRIBUTES.EVENT_SYNCHRONOUS);

        #region IDebugEvent2 Members

        public int GetAttributes(out uint pdwAttrib)
        {
            pdwAttrib = SynchronousEvent.Attributes;
            return iConstants.S_OK;
        }

        #endregion
    }

    public class AsynchronousStoppingEvent : IDebugEvent2
    {
        /// <summary>
        /// DebugLoadCompleteEvent, DebugBreakEvent and DebugStepCompleteEvent derive from this
        /// class. Changing this flag changes how the debugger handles all three of them.
        /// </summary>
        public const uint Attributes = (uint)(enum_EVENTATTRIBUTES.EVENT_ASYNC_STOP);

        #region IDebugEvent2 Members

        public int GetAttributes(out uint pdwAttrib) 
        {
            pdwAttrib = AsynchronousStoppingEvent.Attributes;
            return iConstants.S_OK;
        }

        #endregion
    }

    public class SynchronousStoppingEvent : IDebugEvent2
    {
        public const uint Attributes = (uint)(enum_EVENTATTRIBUTES.EVENT_SYNC_STOP);

        #region IDebugEvent2 Members

        public int GetAttributes(out uint pdwAttrib)
        {
            pdwAttrib = SynchronousStoppingEvent.Attributes;
            return iConstants.S_OK;
        }

        #endregion
    }
}
