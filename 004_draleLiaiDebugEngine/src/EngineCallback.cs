/*
 * Connects the engine to the IDE's IDebugEventCallback2. Send forwards event objects to the IDE.
 * OnCallback, exposed as the DebugCallback delegate, turns numeric messages into break,
 * program-destroy or step-complete events. OnMainThread keeps the logger output flushing every 500
 * ms until HasTerminated is set back to false. CreateThread starts an EngineThread and announces
 * it with a thread-create event.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Threading;
using WeldeLia;
using Microsoft.VisualStudio.Shell.Interop;

namespace draleLia.iDebugEngine
{
    public class EngineCallback
    {
        /// <summary>
        /// Holds OnCallback, bound in the constructor.
        /// </summary>
        readonly OnDebugCallback iDebugCallback;
        readonly IDebugEventCallback2 iCallback;
        readonly Engine iEngine;

        /// <summary>
        /// Despite its name, true means OnMainThread's output loop keeps running, and setting it
        /// false stops that loop.
        /// </summary>
        bool has_terminated = false;

        public OnDebugCallback DebugCallback
        {
            get
            {
                return iDebugCallback;
            }
        }

        public EngineCallback(Engine iEngine, IDebugEventCallback2 iCallback)
        {
            this.iEngine = iEngine;
            this.iCallback = iCallback;
            this.iDebugCallback = OnCallback;
        }

        public void Send(IDebugEvent2 eventObject, string iidEvent, IDebugProgram2 program, IDebugThread2 thread)
        {
            uint attrib;
            Guid eventGuid = new Guid(iidEvent);
            // Because && short-circuits, a failed GetAttributes means the event is never passed to
            // the IDE. Either failure logs the same error. The engine is passed as the engine
            // argument and the process argument is null.
            if(!(Utils.Succeed(eventObject.GetAttributes(out attrib))
                && Utils.Succeed(iCallback.Event(
                    iEngine,
                    null,
                    program,
                    thread,
                    eventObject,
                    ref eventGuid,
                    attrib))))
            {
                Utils.Instance.Logger.LogError(iConstants.Message(0x4005), false);
            }
        }

        public void CreateThread(OnCreateThread iDelegate, out EngineThread iEngineThread)
        {
            // The EngineThread constructor starts its thread at once, so the delegate may already
            // be running before the create event is sent.
            iEngineThread = new EngineThread(iDelegate, iEngine);
            DebugThreadCreateEvent.Send(iEngine, iEngineThread);
        }

        public bool HasTerminated
        {
            get { return has_terminated; }
            set { has_terminated = value; }
        }

        /// <summary>
        /// Blocks the calling thread and returns only after another thread sets HasTerminated to
        /// false, which takes up to about 500 ms to be noticed.
        /// </summary>
        public void OnMainThread()
        {
            HasTerminated = true;
            while (HasTerminated)
            {
                Utils.Instance.Logger.Output();
                Thread.Sleep(500);
            }
        }

        void OnResetComplete(int[] iParam)
        {
            Utils.Instance.Logger.LogDebugTrace("EngineCallback.OnResetComplete@draleLia.iDebugEngine.EngineCallback");
            try
            {
                if (iParam != null)
                {
                    // Index 0 is a debug state and index 1 a return code. An array shorter than
                    // two elements throws, and the outer catch logs it.
                    int iDebugState = iParam[0];
                    int iRetCode = iParam[1];
                    if (!Utils.Succeed(iRetCode))
                    {
                        string ProcessMessageText = "";
                        iEngine.DebugProcess.GetMessageInfo(iRetCode, out ProcessMessageText);
                        Utils.Instance.Logger.LogError(ProcessMessageText, false);
                    }
                    if (Utils.Succeed(iDebugState))
                    {
                        DebugBreakEvent.Send(iEngine);
                    }
                    else
                    {
                        // Errors from Terminate are swallowed so that the kill and the destroy
                        // event still happen.
                        try
                        {
                            iEngine.DebugProcess.Terminate();
                        }
                        catch
                        {
                        }
                        // Kill is outside the inner try, so if it throws, the destroy event is
                        // skipped and the exception is only logged.
                        iEngine.TargetProcess.Kill();
                        DebugProgramDestroyEvent.Send(iEngine, iRetCode);
                    }
                }
                else
                {
                    Utils.Instance.Logger.LogMessage(iConstants.Message(0x400D));
                }
            }
            catch (Exception ex)
            {
                Utils.Instance.Logger.LogException(ex);
            }
        }

        public void OnRunStoppedComplete(int[] iParam)
        {
            Utils.Instance.Logger.LogDebugTrace("EngineCallback.OnRunStoppedComplete@draleLia.iDebugEngine.EngineCallback");
            try
            {
                if (iParam != null)
                {
                    int iCurrentDebugState = iParam[0];
                    int iRetCode = iParam[1];
                    if (!Utils.Succeed(iRetCode))
                    {
                        string ProcessMessageText = "";
                        iEngine.DebugProcess.GetMessageInfo(iRetCode, out ProcessMessageText);
                        Utils.Instance.Logger.LogError(ProcessMessageText, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Instance.Logger.LogException(ex);
            }
            finally
            {
                // The finally block sends the step-complete event on every path, even when iParam
                // is null or reading it throws.
                DebugStepCompleteEvent.Send(iEngine);
            }
        }

        public void OnCallback(int iMessageID, int[] iParam)
        {
            switch (iMessageID)
            {
                // Unknown message IDs are ignored.
                case 0x20000000:
                    OnResetComplete(iParam);
                    break;
                case 0x20000001:
                    OnRunStoppedComplete(iParam);
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Break and Run take the implicit values 1 and 2.
    /// </summary>
    public enum VsDebugState
    {
        Design = 0,
        Break,
        Run,
    }

    /// <summary>
    /// Values are single bits, so they can be combined as flags.
    /// </summary>
    public enum VirtualStepType
    {
        None = 0,
        Reset = 0x00000001,
        RefreshMemory = 0x00000002,
    }
}
