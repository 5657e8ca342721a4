using Microsoft.VisualStudio.Debugger.Interop;

namespace draleLia.iDebugEngine
{
    #region Debug Engine Created Events

    /// <summary>
    /// The first event sent during Attach. It hands the engine instance to the IDE.
    /// </summary>
    internal sealed class DebugEngineCreateEvent : AsynchronousEvent, IDebugEngineCreateEvent2
    {
        readonly IDebugEngine2 iDebugEngine;

        /// <summary>
        /// Constructor of the debug engine creation notification service.
        /// </summary>
        public DebugEngineCreateEvent(Engine iEngine)
        {
            iDebugEngine = iEngine;
        }

        /// <summary>
        /// Send debug engine creation event.
        /// </summary>
        /// <param name="iEngine">The debug engine</param>
        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEngineCreateEvent2.Send@draleLia.iDebugEngine.DebugEngineCreateEvent");
            DebugEngineCreateEvent e = new DebugEngineCreateEvent(iEngine);

            // The GUID must be the IID of the event interface this class implements. Program and
            // thread are null because neither exists for the IDE yet.
            iEngine.Callback.Send(e, "FE5B734C-759D-4E59-AB04-F103343BDD06", null, null);
        }

        /// <summary>
        /// Returns the debug engine instance.
        /// </summary>
        /// <param name="pEngine">Returns an IDebugEngine2 object that represents the DE.</param>
        public int GetEngine(out IDebugEngine2 pEngine)
        {
            pEngine = iDebugEngine;
            return iConstants.S_OK;
        }
    }

    /// <summary>
    /// Sent right after engine creation. It names this engine as the program, since Engine
    /// implements IDebugProgram2.
    /// </summary>
    internal sealed class DebugProgramCreateEvent : AsynchronousEvent, IDebugProgramCreateEvent2
    {
        /// <summary>
        /// Send debug program creation event.
        /// </summary>
        /// <param name="iEngine">The debug engine</param>
        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgramCreateEvent2.Send@draleLia.iDebugEngine.DebugProgramCreateEvent");
            DebugProgramCreateEvent e = new DebugProgramCreateEvent();

            // The GUID is the IID of IDebugProgramCreateEvent2.
            iEngine.Callback.Send(e, "96CD11EE-ECD4-4E89-957E-B5D496FC4139", iEngine, null);
        }
    }

    internal sealed class DebugThreadCreateEvent : AsynchronousEvent, IDebugThreadCreateEvent2
    {
        readonly IDebugEngine2 iDebugEngine;

        /// <summary>
        /// Constructor of the thread creation notification service.
        /// </summary>
        /// <param name="iEngine">The debug engine instance</param>
        public DebugThreadCreateEvent(Engine iEngine)
        {
            iDebugEngine = iEngine;
        }

        /// <summary>
        /// Send the thread creation notification.
        /// </summary>
        /// <param name="iEngine">The debug engine instance</param>
        /// <param name="iEngineThread">The thread to be notified</param>
        public static void Send(Engine iEngine, EngineThread iEngineThread)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThreadCreateEvent2.Send@draleLia.iDebugEngine.DebugThreadCreateEvent");
            DebugThreadCreateEvent e = new DebugThreadCreateEvent(iEngine);

            // The GUID is the IID of IDebugThreadCreateEvent2, and the event carries the new
            // thread.
            iEngine.Callback.Send(e, "2090CCFC-70C5-491D-A5E8-BAD2DD9EE3EA", iEngine, iEngineThread);
        }
    }

    /// <summary>
    /// A stopping event, so the program enters break mode once loading is reported.
    /// </summary>
    internal sealed class DebugLoadCompleteEvent : AsynchronousStoppingEvent, IDebugLoadCompleteEvent2
    {
        readonly IDebugEngine2 iDebugEngine;

        /// <summary>
        /// Constructor of the load completion event.
        /// </summary>
        /// <param name="iEngine">The debug engine instance.</param>
        public DebugLoadCompleteEvent(Engine iEngine)
        {
            iDebugEngine = iEngine;
        }

        /// <summary>
        /// Send the debug load completion event.
        /// </summary>
        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugLoadCompleteEvent2.Send@draleLia.iDebugEngine.DebugLoadCompleteEvent");
            DebugLoadCompleteEvent e = new DebugLoadCompleteEvent(iEngine);

            // Needs MainThread to be set; Attach creates it before sending this.
            iEngine.Callback.Send(e, "B1844850-1349-45D4-9F12-495212F5EB0B", iEngine, iEngine.MainThread);
        }
    }

    /// <summary>
    /// A synchronous stopping event. It is the last one sent from Attach, so the program is held at
    /// its entry point.
    /// </summary>
    internal sealed class DebugEntryPointEvent : SynchronousStoppingEvent, IDebugEntryPointEvent2
    {
        readonly IDebugEngine2 iDebugEngine;

        /// <summary>
        /// Constructor of the program entry point event.
        /// </summary>
        public DebugEntryPointEvent(Engine iEngine)
        {
            iDebugEngine = iEngine;
        }

        /// <summary>
        /// Send the program entry point event.
        /// </summary>
        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugEntryPointEvent2.Send@draleLia.iDebugEngine.DebugEntryPointEvent");
            DebugEntryPointEvent e = new DebugEntryPointEvent(iEngine);

            // Needs MainThread to be set. The GUID is the IID of IDebugEntryPointEvent2.
            iEngine.Callback.Send(e, "E8414A3E-1642-48EC-829E-5F4040E16DA9", iEngine, iEngine.MainThread);
        }
    }

    /// <summary>
    /// Reports a completed break to the IDE on the main thread.
    /// </summary>
    internal sealed class DebugBreakEvent : AsynchronousStoppingEvent, IDebugBreakEvent2
    {
        IDebugEngine2 iDebugEngine;
        /// <summary>
        /// DebugBreakEvent. Inherits Asynchronous Stopping Event.
        /// </summary>
        public DebugBreakEvent(Engine iEngine)
        {
            iDebugEngine = iEngine;
        }

        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugBreakEvent2.Send@draleLia.iDebugEngine.DebugBreakEvent");
            DebugBreakEvent e = new DebugBreakEvent(iEngine);

            // The GUID is the IID of IDebugBreakEvent2. The thread passed is always MainThread.
            iEngine.Callback.Send(e, "C7405D1D-E24B-44E0-B707-D8A5A4E1641B", iEngine, iEngine.MainThread);
        }
    }

    /// <summary>
    /// Reports the end of a step, after which the IDE refreshes the stopped state.
    /// </summary>
    internal sealed class DebugStepCompleteEvent : AsynchronousStoppingEvent, IDebugStepCompleteEvent2
    {
        IDebugEngine2 iDebugEngine;
        /// <summary>
        /// DebugStepCompleteEvent. Inherits Asynchronous Stopping Event.
        /// </summary>
        public DebugStepCompleteEvent(Engine iEngine)
        {
            iDebugEngine = iEngine;
        }

        public static void Send(Engine iEngine)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStepCompleteEvent2.Send@draleLia.iDebugEngine.DebugStepCompleteEvent");
            DebugStepCompleteEvent e = new DebugStepCompleteEvent(iEngine);

            // The GUID is the IID of IDebugStepCompleteEvent2. The thread passed is always
            // MainThread.
            iEngine.Callback.Send(e, "0F7F24C1-74D9-4EA6-A3EA-7EDB2D81441D", iEngine, iEngine.MainThread);
        }
    }

    /// <summary>
    /// Tells the IDE that a pending breakpoint now has a bound breakpoint.
    /// </summary>
    internal sealed class DebugBreakpointBoundEvent : AsynchronousEvent, IDebugBreakpointBoundEvent2
    {
        readonly Engine iEngine;
        readonly PendingBreakpoint iPendingBreakpoint;

        /// <summary>
        /// Constructor of the breakpoint bound event.
        /// </summary>
        /// <param name="iEngine">The debug engine.</param>
        public DebugBreakpointBoundEvent(Engine iEngine, PendingBreakpoint iPendingBreakpoint)
        {
            this.iEngine = iEngine;
            this.iPendingBreakpoint = iPendingBreakpoint;
        }

        /// <summary>
        /// Send the breakpoint bound event.
        /// </summary>
        /// <param name="iEngine">The debug engine.</param>
        public static void Send(Engine iEngine, PendingBreakpoint iPendingBreakpoint)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugBreakpointBoundEvent2.Send@draleLia.iDebugEngine.DebugBreakpointBoundEvent");
            DebugBreakpointBoundEvent e = new DebugBreakpointBoundEvent(iEngine, iPendingBreakpoint);

            // Sent without a thread, because binding is not tied to any thread.
            iEngine.Callback.Send(e, "1DDDB704-CF99-4B8A-B746-DABB01DD13A0", iEngine, null);
        }

        public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
        {
            // Each pending breakpoint reports exactly one bound breakpoint, the one it currently
            // holds.
            ppEnum = new EnumDebugBoundBreakpoint(new BoundBreakpoint[] { iPendingBreakpoint.BoundBreakpoint });
            return iConstants.S_OK;
        }

        public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBP)
        {
            ppPendingBP = iPendingBreakpoint;
            return iConstants.S_OK;
        }
    }
    #endregion
}
