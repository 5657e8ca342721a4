/*
 * Exposes a debuggee thread to the Visual Studio debugger through IDebugThread2, backed by a
 * managed Thread that the constructor starts at once. EnumFrameInfo asks the engine's DebugProcess
 * for the current stack, builds FRAMEINFO entries indexed by each frame's Deep value, and records
 * the top frame's address in ip. CanSetNextStatement and the location field of GetThreadProperties
 * read ip afterwards, so until EnumFrameInfo has run they see 0. EnumFrameInfo also stores a
 * Sentinel and the top frame's file name on the shared Utils.Instance. Logical threads, naming,
 * suspend/resume and set-next-statement return E_NOTIMPL.
 */
namespace draleLia.iDebugEngine
{
    using System;
    using Microsoft.VisualStudio.Debugger.Interop;
    using System.Threading;
    using draleLia.iDebugEngine.Common;
    using System.Linq;
    using WeldeLia;

    /// <summary>
    /// 线程
    /// </summary>
    public class EngineThread : IDebugThread2
    {
        /// <summary>
        /// 指令指针
        /// </summary>
        private int ip = 0;

        /// <summary>
        /// 进程线程
        /// </summary>
        private readonly Thread iThread;

        /// <summary>
        /// 调试引擎
        /// </summary>
        private readonly Engine iEngine;

        /// <summary>
        /// 调试引擎
        /// </summary>
        internal Engine Engine { get { return iEngine; } }

        /// <summary>
        /// Thread constructor
        /// </summary>
        public EngineThread(OnCreateThread OnThread, Engine iEngine)
        {
            // The thread runs the supplied delegate and is named after the delegate's method name,
            // which GetThreadProperties later reports as TPF_NAME; its ManagedThreadId is what
            // GetThreadId and TPF_ID report.
            iThread = new Thread(OnThread.Invoke);
            iThread.Name = OnThread.Method.Name;
            iThread.Start();
            this.iEngine = iEngine;
        }

        /// <summary>
        /// 进程是否可以在Pc处设置程序指令
        /// </summary>
        public int CanSetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThread2.CanSetNextStatement@draleLia.iDebugEngine.EngineThread");

            LineInfo LocalLineInfo = null;
            try
            {
                // Asks for line information at ip, the address saved by the last EnumFrameInfo;
                // the frame and code context arguments are not used.
                if (Utils.Succeed(this.Engine.DebugProcess.GetLineInfo(ip, out LocalLineInfo)))
                {
                    // S_OK comes only when the lookup succeeds and yields a non-null LineInfo; a
                    // failed call, a null result or an exception all end in S_FALSE.
                    if (LocalLineInfo != null)
                    {
                        return Constants.S_OK;
                    }
                }
            }
            catch (Exception Ex)
            {
                Utils.Instance.Logger.LogException(Ex);
            }

            return Constants.S_FALSE;
        }

        /// <summary>
        /// 返回栈信息
        /// </summary>
        public int EnumFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, out IEnumDebugFrameInfo2 ppEnum)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThread2.EnumFrameInfo@draleLia.iDebugEngine.EngineThread");

            // ppEnum stays null on every path that does not return S_OK, including an empty stack,
            // a failed GetStackInfo and an exception.
            ppEnum = null;

            try
            {
                FrameInfo[] StackInfos;

                int result = this.Engine.DebugProcess.GetStackInfo(out StackInfos);
                if (Utils.Succeed(result))
                {
                    string TraceMessage = "";
                    foreach (var StackInfo in StackInfos)
                    {
                        TraceMessage += string.Format("StackInfo[{0}]: address = 0x{1}, file = {2}, lineno = {3}\r\n", StackInfo.Deep, Convert.ToString(StackInfo.Address, 16), StackInfo.FileName == null ? "" : StackInfo.FileName, StackInfo.LineNo);
                    }
                    Utils.Instance.Logger.LogDebugMessage(TraceMessage);

                    // The Sentinel gets the frames in their received order when the process
                    // control object is of type draleLia.iDebugger32.DebugProcessControl, and
                    // reversed otherwise; this runs even when the stack is empty.
                    if (Utils.Instance.IDebugProcess.GetType() == typeof(draleLia.iDebugger32.DebugProcessControl))
                    {
                        Utils.Instance.Sentinel = new Sentinel(StackInfos.ToArray());
                    }
                    else
                    {
                        Utils.Instance.Sentinel = new Sentinel(StackInfos.Reverse().ToArray());
                    }

                    // An empty stack skips frame building and falls through to S_FALSE.
                    if (StackInfos.Count() > 0)
                    {

                        // Entries are placed by StackInfo.Deep, not by enumeration order, so every
                        // Deep must lie in 0..Count-1; a larger value throws
                        // IndexOutOfRangeException, which the catch turns into S_FALSE. Fields are
                        // filled only for flags present in dwFieldSpec, and each filled field sets
                        // its bit in m_dwValidFields.
                        FRAMEINFO[] Frames = new FRAMEINFO[StackInfos.Count()];
                        foreach (var StackInfo in StackInfos)
                        {
                            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME) != 0)
                            {
                                Frames[StackInfo.Deep].m_bstrFuncName = StackInfo.Name;
                                Frames[StackInfo.Deep].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FUNCNAME;
                            }

                            // 设置函数类型（可调试、固件等）
                            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_LANGUAGE) != 0)
                            {
                                Frames[StackInfo.Deep].m_bstrLanguage = StackInfo.Language;
                                Frames[StackInfo.Deep].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_LANGUAGE;
                            }

                            // 设置是否可调试状态为真
                            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO) != 0)
                            {
                                // Every frame is reported as having debug info, whatever its
                                // StackInfo holds.
                                Frames[StackInfo.Deep].m_fHasDebugInfo = 1;
                                Frames[StackInfo.Deep].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO;
                            }

                            // 设置函数所在函数地址
                            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_STACKRANGE) != 0)
                            {
                                // Min and max are both the frame's own address, so the reported
                                // range covers a single address.
                                Frames[StackInfo.Deep].m_addrMin = (ulong)StackInfo.Address;
                                Frames[StackInfo.Deep].m_addrMax = (ulong)StackInfo.Address;
                                Frames[StackInfo.Deep].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_STACKRANGE;
                            }

                            // 设置未来栈帧结构的指针
                            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FRAME) != 0)
                            {
                                // Each frame object is built from its StackInfo and the engine,
                                // for later per-frame queries.
                                Frames[StackInfo.Deep].m_pFrame = new DebugStackFrame(StackInfo, iEngine);
                                Frames[StackInfo.Deep].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FRAME;
                            }
                        }

                        // ip becomes the address of the entry at index 0 (Deep 0); m_addrMin is
                        // filled only when FIF_STACKRANGE was requested, otherwise it is still 0
                        // here.
                        ip = (int)Frames[0].m_addrMin;

                        ppEnum = new EnumDebugFrameInfo(Frames);

                        LineInfo LocalLineInfo;
                        // Looks up the same top address again; on success with a non-null LineInfo
                        // its FileName goes to Utils.Instance.PreUrl, while a failed lookup leaves
                        // PreUrl unchanged and still returns S_OK.
                        if (Utils.Succeed(this.Engine.DebugProcess.GetLineInfo((int)Frames[0].m_addrMin, out LocalLineInfo)) && LocalLineInfo != null)
                        {
                            Utils.Instance.PreUrl = LocalLineInfo.FileName;
                        }

                        return Constants.S_OK;
                    }
                }
                else
                {
                    string ErrorMsg = "";
                    // GetMessageInfo turns the failing result code into text for the error log.
                    this.Engine.DebugProcess.GetMessageInfo(result, out ErrorMsg);
                    Utils.Instance.Logger.LogError(ErrorMsg, false);
                }
            }

            catch (System.Exception Ex)
            {
                Utils.Instance.Logger.LogException(Ex);
            }

            return Constants.S_FALSE;
        }

        /// <summary>
        /// 获取线程逻辑句柄(Not implement)
        /// </summary>
        public int GetLogicalThread(IDebugStackFrame2 pStackFrame, out IDebugLogicalThread2 ppLogicalThread)
        {
            // Out parameters are set before returning E_NOTIMPL because C# requires every out
            // value to be assigned.
            ppLogicalThread = null;

            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.GetLogicalThread@draleLia.iDebugEngine.EngineThread");

            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int GetName(out string pbstrName)
        {
            pbstrName = null;

            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.GetName@draleLia.iDebugEngine.EngineThread");

            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// 获取关联的引擎
        /// </summary>
        public int GetProgram(out IDebugProgram2 ppProgram)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThread2.GetProgram@draleLia.iDebugEngine.EngineThread");

            ppProgram = iEngine;
            return Constants.S_OK;
        }

        /// <summary>
        /// 获取线程
        /// </summary>
        public int GetThreadId(out uint pdwThreadId)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThread2.GetThreadId@draleLia.iDebugEngine.EngineThread");

            pdwThreadId = (uint)iThread.ManagedThreadId;
            return Constants.S_OK;
        }

        /// <summary>
        /// 获取调试线程属性结构
        /// </summary>
        public int GetThreadProperties(enum_THREADPROPERTY_FIELDS dwFields, THREADPROPERTIES[] ptp)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThread2.GetThreadProperties@draleLia.iDebugEngine.EngineThread");

            try
            {
                // Only requested fields are filled, and each one sets its bit in dwFields.
                THREADPROPERTIES TP = new THREADPROPERTIES();

                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_ID) > 0)
                {
                    TP.dwThreadId = (uint)iThread.ManagedThreadId;
                    TP.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_ID;
                }
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT) > 0)
                {
                    // The suspend-count bit is set, but dwSuspendCount keeps the default 0 of the
                    // new struct.
                    TP.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT;
                }
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_STATE) > 0)
                {
                    // State is always reported as running and priority as "Normal", whatever the
                    // thread is doing.
                    TP.dwThreadState = (uint)enum_THREADSTATE.THREADSTATE_RUNNING;
                    TP.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_STATE;
                }
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_PRIORITY) > 0)
                {
                    TP.bstrPriority = "Normal";
                    TP.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_PRIORITY;
                }
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_NAME) > 0)
                {
                    TP.bstrName = iThread.Name;
                    TP.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_NAME;
                }
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_LOCATION) > 0)
                {
                    // Location is ip in uppercase hex without prefix, e.g. ip 4096 gives "1000"
                    // and 255 gives "FF"; it is "0" before EnumFrameInfo has run.
                    TP.bstrLocation = string.Format("{0:X}", ip);
                    TP.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_LOCATION;
                }

                // Only the first element of ptp is written; a null or empty array is skipped and
                // S_OK is still returned.
                if (ptp != null && ptp.Length > 0)
                {
                    ptp[0] = TP;
                }

                return Constants.S_OK;
            }
            catch (System.Exception Ex)
            {
                Utils.Instance.Logger.LogException(Ex);
            }

            return Constants.S_FALSE;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int Resume(out uint pdwSuspendCount)
        {
            pdwSuspendCount = 0;

            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.Resume@draleLia.iDebugEngine.EngineThread");

            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int SetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.SetNextStatement");

            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int SetThreadName(string pszName)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.SetThreadName@draleLia.iDebugEngine.EngineThread");

            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int Suspend(out uint pdwSuspendCount)
        {
            pdwSuspendCount = 0;

            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.Suspend@draleLia.iDebugEngine.EngineThread");

            return Constants.E_NOTIMPL;
        }
    }
}
