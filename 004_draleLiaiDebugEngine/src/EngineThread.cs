/*
 * Presents a managed worker thread to the IDE as an IDebugThread2. EnumFrameInfo asks
 * Engine.DebugProcess for the stack and builds a FRAMEINFO array indexed by each frame's Deep. It
 * stores the top frame's address in ip and updates the shared Utils.Instance.Sentinel and PreUrl.
 * CanSetNextStatement and the thread location read ip, so they reflect the last EnumFrameInfo
 * call, and ip is 0 before any such call. Several members only log and return E_NOTIMPL.
 */
using System;
using System.Linq;
using System.Threading;
using WeldeLia;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using draleLia.iDebugger32;

namespace draleLia.iDebugEngine
{
    /// <summary>
    /// The name of the method this delegate wraps becomes the worker thread's name.
    /// </summary>
    public delegate void OnCreateThread();

    public class EngineThread : IDebugThread2
    {
        /// <summary>
        /// Address of the top stack frame from the most recent EnumFrameInfo.
        /// </summary>
        int ip = 0;
        readonly Engine iEngine;
        readonly Thread iThread;

        internal Engine Engine
        {
            get
            {
                return iEngine;
            }
        }

        public EngineThread(OnCreateThread OnThread, Engine iEngine)
        {
            // The thread starts before iEngine is assigned, and the delegate runs on the new
            // thread.
            iThread = new Thread(new ThreadStart(OnThread));
            iThread.Name = OnThread.Method.Name;
            iThread.Start();

            this.iEngine = iEngine;
        }

        #region IDebugThread2 Members

        public int CanSetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThread2.CanSetNextStatement@draleLia.iDebugEngine.EngineThread");

            LineInfo iLineInfo = null;
            try
            {
                // Returns S_OK only when line information exists for ip. A failed lookup, a null
                // result or an exception all give S_FALSE.
                if (Utils.Succeed(Engine.DebugProcess.GetLineInfo(ip, out iLineInfo)) && iLineInfo != null)
                {
                    return VSConstants.S_OK;
                }
            }
            catch (Exception ex)
            {
                Utils.Instance.Logger.LogException(ex);
            }
            return VSConstants.S_FALSE;
        }

        public int EnumFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, out IEnumDebugFrameInfo2 ppEnum)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThread2.EnumFrameInfo@draleLia.iDebugEngine.EngineThread");
            ppEnum = null;
            try
            {
                FrameInfo[] iFrameInfos;
                int ret = Engine.DebugProcess.GetStackInfo(out iFrameInfos);
                if (Utils.Succeed(ret))
                {
                    string message = "";
                    foreach (FrameInfo info in iFrameInfos)
                    {
                        // Addresses are printed in lowercase hex, for example 4096 becomes 0x1000,
                        // and a null file name prints as empty.
                        message += string.Format("StackInfo[{0}]: address = 0x{1}, file = {2}, lineno = {3}\r\n", info.Deep, Convert.ToString(info.Address, 16), info.FileName == null ? "" : info.FileName, info.LineNo);
                    }
                    Utils.Instance.Logger.LogDebugMessage(message);

                    // This is an exact type comparison. Frames from a DebugProcessControl keep
                    // their order, while any other implementation, including a subclass, has its
                    // frames reversed before building the Sentinel.
                    if(Utils.Instance.IDebugProcess.GetType() == typeof(DebugProcessControl))
                    {
                        Utils.Instance.Sentinel = new Sentinel(iFrameInfos.ToArray());
                    }
                    else
                    {
                        Utils.Instance.Sentinel = new Sentinel(Enumerable.Reverse(iFrameInfos).ToArray());
                    }

                    // An empty stack falls through to S_FALSE with ppEnum left null.
                    if (iFrameInfos.Count() > 0)
                    {
                        // Each frame's Deep is used as the array index, so Deep values must be
                        // distinct and lie in 0..Count-1. An out-of-range Deep throws and ends in
                        // S_FALSE, and a missing Deep leaves a default entry.
                        FRAMEINFO[] FrameInfo = new FRAMEINFO[iFrameInfos.Count()];
                        foreach (var info in iFrameInfos)
                        {
                            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME) != 0)
                            {
                                FrameInfo[info.Deep].m_bstrFuncName = info.Name;
                                FrameInfo[info.Deep].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FUNCNAME;
                            }
                            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_LANGUAGE) != 0)
                            {
                                FrameInfo[info.Deep].m_bstrLanguage = info.Language;
                                FrameInfo[info.Deep].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_LANGUAGE;
                            }
                            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO) != 0)
                            {
                                FrameInfo[info.Deep].m_fHasDebugInfo = 1;
                                FrameInfo[info.Deep].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO;
                            }
                            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_STACKRANGE) != 0)
                            {
                                // The range covers a single address, since both ends are the
                                // frame's address.
                                FrameInfo[info.Deep].m_addrMin = (ulong)info.Address;
                                FrameInfo[info.Deep].m_addrMax = (ulong)info.Address;
                                FrameInfo[info.Deep].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_STACKRANGE;
                            }
                            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FRAME) != 0)
                            {
                                FrameInfo[info.Deep].m_pFrame = new DebugStackFrame(info, iEngine);
                                FrameInfo[info.Deep].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FRAME;
                            }
                        }
                        // m_addrMin is filled only when FIF_STACKRANGE was requested, so without
                        // that flag ip becomes 0.
                        this.ip = (int)FrameInfo[0].m_addrMin;
                        ppEnum = new EnumDebugFrameInfo(FrameInfo);
                        LineInfo iLineInfo;
                        if (Utils.Succeed(iEngine.DebugProcess.GetLineInfo((int)FrameInfo[0].m_addrMin, out iLineInfo)))
                        {
                            // PreUrl changes only when the line lookup succeeds.
                            Utils.Instance.PreUrl = iLineInfo.FileName;
                        }
                        return VSConstants.S_OK;
                    }
                }
                else
                {
                    string ProcessMessageText = "";
                    // The failure code is turned into text and logged, and the method then returns
                    // S_FALSE.
                    iEngine.DebugProcess.GetMessageInfo(ret, out ProcessMessageText);
                    Utils.Instance.Logger.LogError(ProcessMessageText, false);
                }
            }
            catch (Exception ex)
            {
                Utils.Instance.Logger.LogException(ex);
            }
            return VSConstants.S_FALSE;
        }

        public int GetLogicalThread(IDebugStackFrame2 pStackFrame, out IDebugLogicalThread2 ppLogicalThread)
        {
            ppLogicalThread = null;
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.GetLogicalThread@draleLia.iDebugEngine.EngineThread");
            return VSConstants.E_NOTIMPL;
        }

        public int GetName(out string pbstrName)
        {
            pbstrName = null;
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.GetName@draleLia.iDebugEngine.EngineThread");
            return VSConstants.E_NOTIMPL;
        }

        public int GetProgram(out IDebugProgram2 ppProgram)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThread2.GetProgram@draleLia.iDebugEngine.EngineThread");
            ppProgram = iEngine;
            return VSConstants.S_OK;
        }

        public int GetThreadId(out uint pdwThreadId)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThread2.GetThreadId@draleLia.iDebugEngine.EngineThread");
            // Reports the managed thread ID of the worker thread.
            pdwThreadId = (uint)iThread.ManagedThreadId;
            return VSConstants.S_OK;
        }

        public int GetThreadProperties(enum_THREADPROPERTY_FIELDS dwFields, THREADPROPERTIES[] ptp)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugThread2.GetThreadProperties@draleLia.iDebugEngine.EngineThread");
            try
            {
                THREADPROPERTIES threadProperties = new THREADPROPERTIES();
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_ID) != 0)
                {
                    threadProperties.dwThreadId = (uint)iThread.ManagedThreadId;
                    threadProperties.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_ID;
                }
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT) != 0)
                {
                    // The field is flagged as valid, but the count is left at its default of 0.
                    threadProperties.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT;
                }
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_STATE) != 0)
                {
                    // Reports the thread as running in every case.
                    threadProperties.dwThreadState = (uint)enum_THREADSTATE.THREADSTATE_RUNNING;
                    threadProperties.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_STATE;
                }
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_PRIORITY) != 0)
                {
                    threadProperties.bstrPriority = "Normal";
                    threadProperties.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_PRIORITY;
                }
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_NAME) != 0)
                {
                    threadProperties.bstrName = iThread.Name;
                    threadProperties.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_NAME;
                }
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_LOCATION) != 0)
                {
                    // Formats ip as uppercase hex with no prefix, for example 4096 becomes "1000".
                    threadProperties.bstrLocation = String.Format("{0:X}", ip);
                    threadProperties.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_LOCATION;
                }
                // Only the first element is filled. A null or empty array still returns S_OK.
                if (ptp != null && ptp.Length > 0)
                {
                    ptp[0] = threadProperties;
                }
                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                Utils.Instance.Logger.LogException(ex);
            }
            return VSConstants.S_FALSE;
        }

        public int Resume(out uint pdwSuspendCount)
        {
            pdwSuspendCount = 0;
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.Resume@draleLia.iDebugEngine.EngineThread");
            return VSConstants.E_NOTIMPL;
        }

        public int SetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.SetNextStatement");
            return VSConstants.E_NOTIMPL;
        }

        public int SetThreadName(string pszName)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.SetThreadName@draleLia.iDebugEngine.EngineThread");
            return VSConstants.E_NOTIMPL;
        }

        public int Suspend(out uint pdwSuspendCount)
        {
            pdwSuspendCount = 0;
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugThread2.Suspend@draleLia.iDebugEngine.EngineThread");
            return VSConstants.E_NOTIMPL;
        }
        #endregion
    }
}
