/*
 * Turns a debugger breakpoint request into a device breakpoint and keeps the result. The
 * constructor reads the request's location once. Bind converts it into a BreakpointInfo for a
 * source line or an address and then, according to the flag last given to Enable, either sets it
 * on the engine's DebugProcess and creates a BoundBreakpoint, or builds an ErrorBreakpoint when
 * setting fails. Either object is pushed to the engine's BreakpointManager and announced with a
 * bound or error event, and Delete later pops it again. Enable must reach this object before Bind
 * for an enabled breakpoint to be set.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace draleLia.iDebugEngine
{
    /// <summary>
    /// 创建和删除断点的接口
    /// 关于断点的接口分析是三个
    /// 1、设置断点，IDebugPendingBreakpoint2
    /// 2、绑定断点，IDebugBoundBreakpoint2
    /// 3、出现错误的断点，IDebugErrorBreakpoint2
    /// </summary>
    public class PendingBreakpoint : Microsoft.VisualStudio.Debugger.Interop.IDebugPendingBreakpoint2
    {
        #region field

        /// <summary>
        /// 断点信息
        /// </summary>
        private WeldeLia.BreakpointInfo iBreakpointInfo;

        // Bond Breakpoint
        private BoundBreakpoint iBondBreakpoint;

        // Error
        private ErrorBreakpoint iErrorBreakpoint;

        /// <summary>
        /// The request as received from the debugger, returned unchanged by GetBreakpointRequest.
        /// </summary>
        private readonly IDebugBreakpointRequest2 iBreakpointRequest;

        /// <summary>
        /// Snapshot of the request's location taken in the constructor; Bind reads only this copy.
        /// </summary>
        private readonly BP_REQUEST_INFO iBP_REQUEST_INFO;

        // Engine
        private readonly Engine iEngine;

        // 是否生效标志
        private int iEnable;

        // 是否可以加载
        private bool iVirtualize;

        // 是否已经被删除
        private bool iDeleted;

        #endregion

        #region 构造函数

        public PendingBreakpoint(Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointRequest2 iBreakpointRequest, Engine iEngine)
        {
            this.iBreakpointRequest = iBreakpointRequest;
            this.iEngine = iEngine;
            // Only the location field is requested. If GetRequestInfo fails, the field keeps its
            // default, whose location type matches none of the cases in Bind.
            BP_REQUEST_INFO[] bp_request = new BP_REQUEST_INFO[1];
            if (Utils.Succeed(iBreakpointRequest.GetRequestInfo(enum_BPREQI_FIELDS.BPREQI_BPLOCATION, bp_request)))
                this.iBP_REQUEST_INFO = bp_request[0];
        }

        #endregion 

        #region Internal Method

        /// <summary>
        /// Breakpoint引擎的断点信息
        /// </summary>
        internal WeldeLia.BreakpointInfo BreakpointInfo { get { return iBreakpointInfo; } }

        #endregion

        /// <summary>
        /// 已绑定的断点
        /// </summary>
        public BoundBreakpoint BoundBreakpoint { get { return iBondBreakpoint; } }

        /// <summary>
        /// 出错的断点
        /// </summary>
        public ErrorBreakpoint ErrorBreakpoint { get { return iErrorBreakpoint; } }

        #region IDebugPendingBreakpoint2 成员

        /// <summary>
        /// Breakpoint绑定断点
        /// </summary>
        /// <returns></returns>
        public int Bind()
        {
            // The three location checks are independent ifs on the same type value, so at most one
            // of them assigns iBreakpointInfo. Any exception from marshaling or parsing is logged
            // below and ends in S_FALSE.
            try
            {
                // Line Breakpoint
                if (this.iBP_REQUEST_INFO.bpLocation.bpLocationType == (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE)
                {
                    // For a file-line location the document position sits in unionmember2 and must
                    // be turned from an IUnknown pointer into a managed object before it can be
                    // queried.
                    IDebugDocumentPosition2 docPosition = (IDebugDocumentPosition2)Marshal.GetObjectForIUnknown(this.iBP_REQUEST_INFO.bpLocation.unionmember2);

                    String bp_file_name;
                    if (null != docPosition && Utils.Succeed(docPosition.GetFileName(out bp_file_name)))
                    {
                        TEXT_POSITION[] begPos = new TEXT_POSITION[1];
                        TEXT_POSITION[] endPos = new TEXT_POSITION[1];
                        if (Utils.Succeed(docPosition.GetRange(begPos, endPos)))
                        {
                            iBreakpointInfo = new WeldeLia.BreakpointInfo(WeldeLia.BreakpointInfo.BreakpointType.CodeFileLine, 0, bp_file_name, (int)begPos[0].dwLine + 1, null);
                        }
                    }
                }

                //Code Breakpoint
                if (this.iBP_REQUEST_INFO.bpLocation.bpLocationType == (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_CONTEXT)
                {
                    // For a code-context location the context sits in unionmember1; its address
                    // text is read and parsed the same way as a raw address.
                    IDebugCodeContext2 codeContext = (IDebugCodeContext2)Marshal.GetObjectForIUnknown(this.iBP_REQUEST_INFO.bpLocation.unionmember1);

                    if (null != codeContext)
                    {
                        CONTEXT_INFO[] info = new CONTEXT_INFO[1];
                        codeContext.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS, info);
                        // An empty address string skips creating a BreakpointInfo here.
                        if (info[0].bstrAddress != "")
                        {
                            // Base-16 parsing accepts an optional 0x prefix, so "0x1A" and "1A"
                            // both give 26. Text that is not hexadecimal throws and is caught
                            // below.
                            Int32 addr = Convert.ToInt32(info[0].bstrAddress, 16);
                            iBreakpointInfo = new WeldeLia.BreakpointInfo(WeldeLia.BreakpointInfo.BreakpointType.CodeAddress, addr, "", 0, "");
                        }
                    }
                }

                //Address Breakpoint
                if (this.iBP_REQUEST_INFO.bpLocation.bpLocationType == (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS)
                {
                    // A raw address arrives in unionmember4 as a string pointer. PtrToStringAuto
                    // returns null for a zero pointer, and the check below then creates no
                    // breakpoint info.
                    string addrString = Marshal.PtrToStringAuto(this.iBP_REQUEST_INFO.bpLocation.unionmember4);
                    if (null != addrString)
                    {
                        Int32 addr = Convert.ToInt32(addrString, 16);
                        iBreakpointInfo = new WeldeLia.BreakpointInfo(WeldeLia.BreakpointInfo.BreakpointType.CodeAddress, addr, "", 0, "");
                    }
                }


                // Without a resolved location nothing is set or recorded and no event is sent.
                if (null != iBreakpointInfo)
                {
                    // iEnable is the last value given to Enable, or 0 if Enable was never called.
                    // Values other than 0 and 1 match neither branch and end in S_FALSE.
                    if (this.iEnable == 1)
                    {
                        #region 使能断点

                        // 使能的断点，那么设置之
                        int retVal = iEngine.DebugProcess.SetBreakpoint(iBreakpointInfo);
                        // 设置成功
                        if (Utils.Succeed(retVal))
                        {
                            // 绑定断点
                            BreakpointResolution bpResolution = new BreakpointResolution(this, iEngine);
                            // The new bound breakpoint starts in its unrecorded state, so this
                            // Enable(1) only stores the flag; the device already holds the
                            // breakpoint from the SetBreakpoint call above.
                            iBondBreakpoint = new BoundBreakpoint(bpResolution, this, iEngine);
                            iBondBreakpoint.Enable(iEnable);
                            // 保存断点记录
                            iEngine.BreakpointManager.push_back(iBondBreakpoint);
                            // 发送绑定成功消息
                            DebugBreakpointBoundEvent.Send(iEngine, this);
                            // 返回断点已经装载状态
                            return VSConstants.S_OK;
                        }
                        else
                        {
                            // 已经绑定的错误断点处理，因为设置断点失败
                            string iErrorMessage = "";
                            // The failing return code doubles as a message id, so the error text
                            // attached to the breakpoint is the engine's own description of why
                            // SetBreakpoint failed.
                            iEngine.DebugProcess.GetMessageInfo(retVal, out iErrorMessage);
                            ErrorBreakpointResolution errorResolution = new ErrorBreakpointResolution(this, iErrorMessage, iEngine);
                            iErrorBreakpoint = new ErrorBreakpoint(this, errorResolution);
                            // 添加断点的记录
                            iEngine.BreakpointManager.push_back(iErrorBreakpoint);
                            // 发送断点已经绑定的出错消息
                            DebugBreakpointErrorEvent.Send(iEngine, iErrorBreakpoint);

                            // S_FALSE tells the caller the breakpoint was not bound. The error
                            // object stays reachable through EnumErrorBreakpoints and is removed
                            // by Delete.
                            return VSConstants.S_FALSE;
                        }
                        #endregion
                    }//禁止断点
                    else if (this.iEnable == 0)
                    {
                        // A disabled breakpoint is still bound and recorded, but SetBreakpoint is
                        // skipped. Enabling it later goes through BoundBreakpoint.Enable, which
                        // moves from 0 to 1 and sets it on the device at that point.
                        BreakpointResolution bpResolution = new BreakpointResolution(this, iEngine);
                        iBondBreakpoint = new BoundBreakpoint(bpResolution, this, iEngine);
                        iBondBreakpoint.Enable(iEnable);
                        iEngine.BreakpointManager.push_back(iBondBreakpoint);
                        // 断点已经绑定，这里主要用于引擎关闭使能的断点
                        DebugBreakpointBoundEvent.Send(iEngine, this);

                        return 2;
                    }
                }


            }//try块
            catch (System.Exception exp)
            {
                Utils.Instance.Logger.LogException(exp);
            }
            // Reached when no location was resolved, when the enable flag is neither 0 nor 1, or
            // after a logged exception.
            return VSConstants.S_FALSE;
        }

        /// <summary>
        /// 显示是否能之绑定的错误断点（通常这些错误发生在引擎的内部）
        /// </summary>
        /// <param name="ppErrorEnum"></param>
        /// <returns></returns>
        public int CanBind(out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2 ppErrorEnum)
        {
            // 这里我们不需要显示任何错误
            ppErrorEnum = null;
            // Returning S_OK with a null enumerator reports that binding can be attempted and that
            // no errors are known in advance.
            return VSConstants.S_OK;
        }

        /// <summary>
        /// 删除断点
        /// </summary>
        /// <returns>错误值</returns>
        public int Delete()
        {
            // 通过BreakpointManager的方法来删除已经绑定的断点或者绑定失败的断点，这样达到真正的断点删除的效果
            if (null != this.iBondBreakpoint)
            {
                // Removes it from the device too, when it is set there.
                iBondBreakpoint.Delete();
                // The bound breakpoint is deleted first, which removes it from the device only if
                // it was enabled, and then dropped from the manager. The error record is handled
                // separately because Bind may have left either object.
                iEngine.BreakpointManager.pop_back(iBondBreakpoint);
            }

            if (null != this.iErrorBreakpoint)
                iEngine.BreakpointManager.pop_back(iErrorBreakpoint);

            return VSConstants.S_OK;
        }

        /// <summary>
        /// 设置断点为使能或者禁止状态
        /// </summary>
        /// <param name="fEnable"></param>
        /// <returns></returns>
        public int Enable(int fEnable)
        {
            // Records the flag for the next Bind and passes it on to an already bound breakpoint,
            // which updates the device state.
            this.iEnable = fEnable;
            // When bound, the result of BoundBreakpoint.Enable is returned, so a device failure
            // surfaces as E_INVALIDARG while iEnable here holds the new value.
            if (null != this.iBondBreakpoint)
                return this.iBondBreakpoint.Enable(fEnable);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// 返回绑定的断点数
        /// </summary>
        /// <param name="ppEnum"></param>
        /// <returns></returns>
        public int EnumBoundBreakpoints(out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2 ppEnum)
        {
            // The enumeration has zero entries before a successful bind and one afterwards.
            if (null == iBondBreakpoint)
                ppEnum = new EnumDebugBoundBreakpoint(new BoundBreakpoint[0]);
            else
            {
                BoundBreakpoint[] boundBreakpoints = new BoundBreakpoint[1];
                boundBreakpoints[0] = this.iBondBreakpoint;
                ppEnum = new EnumDebugBoundBreakpoint(boundBreakpoints);
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// 返回错误断点，用于页面显示和通知
        /// </summary>
        /// <param name="bpErrorType"></param>
        /// <param name="ppEnum"></param>
        /// <returns></returns>
        public int EnumErrorBreakpoints(Microsoft.VisualStudio.Debugger.Interop.enum_BP_ERROR_TYPE bpErrorType, out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2 ppEnum)
        {
            // Zero entries unless a failed SetBreakpoint produced an ErrorBreakpoint; bpErrorType
            // does not filter the result.
            if (null == iErrorBreakpoint)
                ppEnum = new EnumDebugErrorBreakpoint(new ErrorBreakpoint[0]);
            else
            {
                ErrorBreakpoint[] errorBreakpoints = new ErrorBreakpoint[1];
                errorBreakpoints[0] = this.iErrorBreakpoint;
                ppEnum = new EnumDebugErrorBreakpoint(errorBreakpoints);
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// 获取断点的请求属性
        /// </summary>
        /// <param name="ppBPRequest"></param>
        /// <returns></returns>
        public int GetBreakpointRequest(out Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointRequest2 ppBPRequest)
        {
            ppBPRequest = this.iBreakpointRequest;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// 获取断点的状态，这个未实现
        /// </summary>
        /// <param name="pState"></param>
        /// <returns></returns>
        public int GetState(Microsoft.VisualStudio.Debugger.Interop.PENDING_BP_STATE_INFO[] pState)
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Breakpoint 的条件，这个未实现
        /// </summary>
        /// <param name="bpCondition"></param>
        /// <returns></returns>
        public int SetCondition(Microsoft.VisualStudio.Debugger.Interop.BP_CONDITION bpCondition)
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// 断点的引用计数，未实现
        /// </summary>
        /// <param name="bpPassCount"></param>
        /// <returns></returns>
        public int SetPassCount(Microsoft.VisualStudio.Debugger.Interop.BP_PASSCOUNT bpPassCount)
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// 是否设置为虚拟断点
        /// </summary>
        /// <param name="fVirtualize"></param>
        /// <returns></returns>
        public int Virtualize(int fVirtualize)
        {
            // Only the exact value 1 counts as true; any other value, including other nonzero
            // values, is stored as false.
            this.iVirtualize = fVirtualize == 1 ? true : false;
            return VSConstants.S_OK;
        }
        #endregion
    }
}
