/*
 * Bridges the target debugger and the Visual Studio debug event sink. Native callbacks enter
 * through the OnDebugCallback delegate built in the constructor, and OnCallback routes
 * reset-complete and run-stopped messages to their handlers. Those handlers answer by posting
 * break, step-complete or program-destroy events through the engine, while Send forwards any
 * IDebugEvent2 to the IDebugEventCallback2 given at construction. The step_type, is_break and
 * reach_break_point fields are shared between the launch breakpoint setup in SetFunctionBreakPoint
 * and the run-stopped path, which clears them. OnMainThread blocks its caller and flushes log
 * output until HasTerminated is set to false elsewhere.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Runtime.InteropServices;
using draleLia.iDebugger;
using WeldeLia;
using System.Threading;


namespace draleLia.iDebugEngine
{
    public class EngineCallback
    {

        public enum ErrorMessage
        {
            none = 0,
            no_block = 1,
            heap_error = 2,
            heap_pop = 3,
            nmi_handle = 4, 
            hardfault_handle = 5,            
            reset_handle = 6,
            remove_break_point_fault = 7     
        }

        /// <summary>
        /// step_in is fixed at 1, so implicit numbering gives step_over 2, step_out 3 and
        /// launch_remove_break_point 4.
        /// </summary>
        public enum Step_Type
        { 
            none = 0,
            step_in = 1, step_over,
            step_out,
            launch_remove_break_point,
        }
                    

        #region

        /// <summary>
        /// Holds the delegate that wraps OnCallback, so DebugCallback returns the same instance on
        /// every get.
        /// </summary>
        private readonly OnDebugCallback iDebugCallback;
        private readonly IDebugEventCallback2 iCallback;
        private readonly Engine iEngine;
                                          
        #endregion

        #region
        // Processor handler names
        private const string nmi = "NMI_IRQHandler";
        private const string hard_fault = "HardFault_IRQHandler";
        private const string reset = "Reset_IRQHandler";
#endregion
        // 错误信息
        public ErrorMessage EMessage = ErrorMessage.none;
        /// <summary>
        /// 是否调试结束
        /// </summary>
        private bool has_terminated = false;
        /// <summary>
        /// 当前的断点
        /// </summary>
        private BreakpointInfo bp;
        /// <summary>
        /// 函数信息
        /// </summary>
        private FrameInfo[] frame_info_arrary = null;
        public OnDebugCallback DebugCallback
        {
            get{ return iDebugCallback; }
        }
        public Step_Type step_type = Step_Type.none;
        private bool is_break = false;

        private bool reach_break_point = false;

        /// <summary>
        /// 断点管理
        /// </summary>
        private List<BreakpointInfo> break_point_manager = new List<BreakpointInfo>();

        #region Constructor and APIs
        public EngineCallback(Engine iEngine, IDebugEventCallback2 iCallback)
        {
            this.iEngine = iEngine;
            this.iCallback = iCallback;                         
            // OnCallback is bound here, so every message the native side posts through
            // DebugCallback reaches the switch in OnCallback.
            this.iDebugCallback = new OnDebugCallback(OnCallback);
        }
        public void Send(IDebugEvent2 eventObject, string iidEvent, IDebugProgram2 program, IDebugThread2 thread)
        {
            uint iAttributes;
            // The IID string becomes the event's class GUID; a malformed string makes the Guid
            // constructor throw before anything is sent.
            Guid iClassId = new Guid(iidEvent);

            // The || short-circuits, so Event is never called when GetAttributes fails; either
            // failure is only logged, the event is dropped, and the caller is not told.
            if (!Utils.Succeed(eventObject.GetAttributes(out iAttributes)) ||
                !Utils.Succeed(iCallback.Event(iEngine, null, program, thread, eventObject, ref iClassId, iAttributes)))
            { Utils.Instance.Logger.LogError(iConstants.Message(iConstants.E_ENGINECREATEFAILED)); }
        }
        public void CreateThread(OnCreateThread iDelegate, out EngineThread iEngineThread)
        {
            // The new EngineThread is announced to the debugger with a thread-create event right
            // after it is constructed.
            iEngineThread = new EngineThread(iDelegate, iEngine);
            DebugThreadCreateEvent.Send(iEngine, iEngineThread);
        }
        #endregion
        public bool HasTerminated
        {
            get { return has_terminated; }
            set { has_terminated = value; }
        }
        public void OnMainThread()
        {
            // Setting the flag to true first means the loop runs until another thread sets
            // HasTerminated to false; each pass flushes the log and sleeps 500 ms, so shutdown is
            // noticed within about half a second.
            HasTerminated = true;
            while (HasTerminated)
            {
                Utils.Instance.Logger.Output();
                Thread.Sleep(500);
            }            
        }
        #region draleLia.iDebugEngine.EngineCallback Callback Handlers
        /// <summary>
        ///     Called when the device reset completes.
        /// </summary>
        private void OnResetComplete(int[] iParam)
        {
            Utils.Instance.Logger.LogDebugTrace("EngineCallback.OnResetComplete@draleLia.iDebugEngine.EngineCallback");
            try
            {
                if (iParam != null)
                {
                    // iParam[0] is the reset or launch result and iParam[1] an error code; an
                    // array shorter than two elements throws and lands in the catch below, which
                    // only logs.
                    int en = iParam[0];
                    int errorCode = iParam[1];
                    // The error text is logged apart from the result check, so an error can be
                    // logged while a break is still posted.
                    if (!Utils.Succeed(errorCode))
                    {
                        string szMessage = "";
                        iEngine.DebugProcess.GetMessageInfo(errorCode, out szMessage);                        
                        Utils.Instance.Logger.LogError(szMessage);
                    }
                    
                    if (Utils.Succeed(en))
                    {
                        // A successful reset is reported as a break, so the IDE shows the target
                        // halted.
                        DebugBreakEvent.Send(iEngine);
                    }
                    else  // target reset or launch failed, post error
                    {
                        // Terminate failures are swallowed so that the kill and the
                        // program-destroy event still happen.
                        try
                        {
                            iEngine.DebugProcess.Terminate();
                        }
                        catch
                        { }
                        // Force-kill the target process.
                        iEngine.TargetProcess.Kill();
                        // Post the program-destroy event.
                        DebugProgramDestroyEvent.Send(iEngine, errorCode);
                    }
                }
                else
                    Utils.Instance.Logger.LogMessage(iConstants.Message(iConstants.E_NULLCALLBACKPARAM));
            }
            catch (Exception err)
            {
                Utils.Instance.Logger.LogException(err);
            }
        }
        public void OnRunStoppedComplete(int[] iParam)
        {
            Utils.Instance.Logger.LogDebugTrace("EngineCallback.OnRunStoppedComplete@draleLia.iDebugEngine.EngineCallback");
            try
            {
                if (iParam != null)
                {
                    int run_result = iParam[0];                    
                    int errorCode = iParam[1];
                    // As in OnResetComplete, a failing error code is turned into message text by
                    // the debug process and logged.
                    if (!Utils.Succeed(errorCode))
                    {
                        string szMessage = "";
                        
                        iEngine.DebugProcess.GetMessageInfo(errorCode, out szMessage);                        
                        Utils.Instance.Logger.LogError(szMessage);
                    }

                }
            }
            catch (Exception ex)
            {
                Utils.Instance.Logger.LogException(ex);
            }
            finally
            {                
                // Running in finally, the step-complete event is posted even when iParam is null
                // or the lookup throws, so a pending step always gets an answer.
                DebugStepCompleteEvent.Send(iEngine);
            }
        }
        /// <summary>
        ///     Dispatches debugger callback messages.
        /// </summary>
        public void OnCallback(int iMessageID, int[] iParam)
        {
            // Message IDs come from iConstants; any other ID is ignored.
            switch (iMessageID)
            {
                case iConstants.ResetCompleteCall:
                    OnResetComplete(iParam);
                    break;
                case iConstants.RunStoppedCall:
                    // Stepping and break flags are cleared before the handler runs, so any stop
                    // ends whatever step or launch-breakpoint mode was active.
                    is_break = false;
                    step_type = Step_Type.none;                    
                    reach_break_point = false;                    
                    OnRunStoppedComplete(iParam);
                    break;
                default:
                    break;
            }
        }
        #endregion
       
        /// <summary>
        /// 设置函数入口断点
        /// </summary>
        /// <param name="functionname"></param>
        /// <returns></returns>
        public int SetFunctionBreakPoint(string functionname)
        {
            // Only these two entry names take the launch path: the breakpoint is kept in bp alone,
            // is not added to break_point_manager, and step_type becomes
            // launch_remove_break_point.
            if (functionname == "main" || functionname == "__user_config")
            {
                LineInfo info;
                if (iEngine.DebugProcess.GetLineInfo(functionname, out info) == iConstants.S_OK)
                {
                    bp = new BreakpointInfo(BreakpointInfo.BreakpointType.BPT_FUNCTION,
                                                    info.StartAddress, info.FileName, info.LineNo, "");
                    if (iEngine.DebugProcess.SetBreakpoint(bp) == iConstants.S_OK)
                    {
                        step_type = Step_Type.launch_remove_break_point;
                        return iConstants.S_OK;
                    }
                }

                // For __user_config, a failed lookup or set falls back to __user_code.
                if (functionname == "__user_config")
                {
                    functionname = "__user_code";
                    if (iEngine.DebugProcess.GetLineInfo(functionname, out info) == iConstants.S_OK)
                    {
                        step_type = Step_Type.launch_remove_break_point;

                        bp = new BreakpointInfo(BreakpointInfo.BreakpointType.BPT_FUNCTION,
                                                        info.StartAddress, info.FileName, info.LineNo, "");
                        if (iEngine.DebugProcess.SetBreakpoint(bp) == iConstants.S_OK)
                        {
                            return iConstants.S_OK;
                        }
                    }
                }
                // Reached when every attempt failed; step_type is still set for launch removal,
                // and S_FALSE is returned.
                step_type = Step_Type.launch_remove_break_point;
            }
            else
            {
                LineInfo info;
                // Any other name gets an ordinary function breakpoint, tracked in
                // break_point_manager once SetBreakpoint reports S_OK.
                if (iEngine.DebugProcess.GetLineInfo(functionname, out info) == iConstants.S_OK)
                {
                    bp = new BreakpointInfo(BreakpointInfo.BreakpointType.BPT_FUNCTION,
                                                    info.StartAddress, info.FileName, info.LineNo, "");
                    if (iEngine.DebugProcess.SetBreakpoint(bp) == iConstants.S_OK)
                    {
                        break_point_manager.Add(bp);
                        return iConstants.S_OK;
                    }
                }
            }

            // Results are compared with S_OK exactly, so any other code from GetLineInfo or
            // SetBreakpoint counts as failure.
            return iConstants.S_FALSE;
        }
    }
}
