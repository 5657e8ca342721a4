/*
 * Represents a breakpoint after PendingBreakpoint.Bind has resolved its location, tracking whether
 * it is currently set on the device and whether it has been deleted. Enable and Delete turn state
 * changes into SetBreakpoint and RemoveBreakpoint calls on the engine's DebugProcess, keyed by the
 * pending breakpoint's BreakpointInfo, and GetState reports the same flags back. Equality is
 * delegated to that BreakpointInfo so the breakpoint manager can match entries.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace draleLia.iDebugEngine
{
    /// <summary>
    /// 已绑定的断点
    /// </summary>
    public class BoundBreakpoint : Microsoft.VisualStudio.Debugger.Interop.IDebugBoundBreakpoint2
    {
        #region field
        /// <summary>
        /// Bind Breakpoint
        /// </summary>
        private readonly PendingBreakpoint iPendingBreakpoint;

        /// <summary>
        /// Breakpoint
        /// </summary>
        private readonly BreakpointResolution iBreakpointResolution;

        /// <summary>
        /// Engine
        /// </summary>
        private readonly Engine iEngine;

        /// <summary>
        /// 已生效
        /// </summary>
        private int iEnabled;

        /// <summary>
        /// 已删除
        /// </summary>
        private bool iDeleted;
        #endregion

        #region 构造函数

        public BoundBreakpoint(BreakpointResolution iBreakpointResolution, PendingBreakpoint iPendingBreakpoint, Engine iEngine)
        {
            this.iBreakpointResolution = iBreakpointResolution;
            this.iPendingBreakpoint = iPendingBreakpoint;
            this.iEngine = iEngine;
            // -1 means no state recorded yet. PendingBreakpoint.Bind calls Enable right after it
            // has already set the breakpoint, and from -1 neither branch in Enable matches, so the
            // flag is only stored and the device is not asked twice.
            iEnabled = -1;
            iDeleted = false;
        }

        #endregion

        /// <summary>
        /// 断点的比较，这样做的原因是BreakpointManager需要比较走完整流程绑定断点成功的断点和设置断点错误的断点
        /// 通常两者的差别在于前者的信息了包含的比较多
        /// </summary>
        /// <param name="obj">比较参考的对象</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Two instances are equal when BreakpointInfo.Equals reports their pending
            // breakpoints' infos equal, whatever their resolution or enabled state.
            BoundBreakpoint param = (BoundBreakpoint)obj;
            return param.iPendingBreakpoint.BreakpointInfo.Equals(this.iPendingBreakpoint.BreakpointInfo);
        }

        #region IDebugBoundBreakpoint2 成员

        public int Delete()
        {
            // Only the first Delete does anything. A breakpoint that is disabled or was never
            // enabled is just marked deleted, since nothing is on the device.
            if (!this.iDeleted)
            {
                this.iDeleted = true;

                // 如果断点已经被装载，可以通知引擎删除这个断点
                if (iEnabled == 1)
                {
                    iEngine.DebugProcess.RemoveBreakpoint(iPendingBreakpoint.BreakpointInfo);
                }
            }
            return VSConstants.S_OK;
        }

        public int Enable(int fEnable)
        {
            // 如果断点是禁用状态，但是还没有被设置，那么这要是状态是有效，那么这样就需要设置断点了。
            if (iEnabled == 0 && fEnable == 1)
            {
                int retVal = iEngine.DebugProcess.SetBreakpoint(iPendingBreakpoint.BreakpointInfo);
                if (!Utils.Succeed(retVal))
                {
                    // On failure iEnabled is left unchanged, so the recorded state still matches
                    // the device.
                    return VSConstants.E_INVALIDARG;
                }

            }

            // 如果断点已经被引擎设置，但是禁用状态，那么这样就需要删除断点
            if (iEnabled == 1 && fEnable == 0)
            {
                int retVal = iEngine.DebugProcess.RemoveBreakpoint(iPendingBreakpoint.BreakpointInfo);
                if (!Utils.Succeed(retVal))
                {
                    return VSConstants.E_INVALIDARG;
                }
            }

            this.iEnabled = fEnable;

            return VSConstants.S_OK;
        }

        public int GetBreakpointResolution(out Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointResolution2 ppBPResolution)
        {
            ppBPResolution = this.iBreakpointResolution;
            return VSConstants.S_OK;
        }

        public int GetHitCount(out uint pdwHitCount)
        {
            pdwHitCount = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int GetPendingBreakpoint(out Microsoft.VisualStudio.Debugger.Interop.IDebugPendingBreakpoint2 ppPendingBreakpoint)
        {
            ppPendingBreakpoint = this.iPendingBreakpoint;
            return VSConstants.S_OK;
        }

        public int GetState(Microsoft.VisualStudio.Debugger.Interop.enum_BP_STATE[] pState)
        {
            // -1 (never enabled) reports BPS_NONE, and deletion takes precedence over the enabled
            // flag.
            pState[0] = enum_BP_STATE.BPS_NONE;
            if (iDeleted)
                pState[0] = enum_BP_STATE.BPS_DELETED;
            else if (iEnabled == 1)
                pState[0] = enum_BP_STATE.BPS_ENABLED;
            else if (iEnabled == 0)
                pState[0] = enum_BP_STATE.BPS_DISABLED;
            return VSConstants.S_OK;
        }

        public int SetCondition(Microsoft.VisualStudio.Debugger.Interop.BP_CONDITION bpCondition)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int SetHitCount(uint dwHitCount)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int SetPassCount(Microsoft.VisualStudio.Debugger.Interop.BP_PASSCOUNT bpPassCount)
        {
            return VSConstants.E_NOTIMPL;
        }

        #endregion
    }
}
