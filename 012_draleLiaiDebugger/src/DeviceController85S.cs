/*
 * Drives a simulated chip through the native DeviceDLL ESVM calls: it loads a hex image, sets and
 * removes breakpoints, runs, steps, stops and resets, and reads the stack and memory back into the
 * shared DeviceResource. Run-type calls return as soon as the native call is accepted. The native
 * layer later reports each stop to OnChipRunStoppedProcess, which SetChipInfo registers; that
 * handler refreshes stack and SFR data and forwards the result to DebugProcessControl through
 * EngineCallbackWhenStop. When a stop lands on an address with no source line and no user
 * breakpoint, the async stop path and the stop handler both pick one of five recovery methods, set
 * SpecialRunning and resume. The next stop then removes the temporary breakpoint and restores the
 * borrowed one. SetDebugger must be called before any path that touches my_debugger_manager, and
 * stop, reset and virtual refresh each run on a new thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;

using WeldeLia;
using CommunicationDLL;
using JLinkServer;

namespace draleLia.iDebugger
{
    /// <summary>
    /// Simulator-backed controller: every hardware-style operation maps to one ESVM call, with the
    /// native sbyte result turned into 0 for success or -1 for failure.
    /// </summary>
    public class DeviceController85S : DeviceController
    {
        #region 变量
        /// <summary>
        /// One Comm per supported device id, keyed by that id; it is filled once by the static
        /// constructor and shared by all instances.
        /// </summary>
        private static Dictionary<int, Comm> comm_objects = null;
        /// <summary>
        /// PC, LastPC and AReg hold the values last handed over by the native stop callback (PC is
        /// also zeroed by Reset); RestoreDeviceInfo copies them into current_resource.
        /// </summary>
        private UInt32 PC;
        private UInt32 LastPC;
        private UInt32 AReg;
        private Thread stopped_thread;
        private DeviceResource current_resource = null;
        private DeviceManager my_device_manager = null;
        private DebugProcessControl my_debugger_manager = null;
        private IProgress progress_form = null;
        private ICommDevice comm_device = null;
        private OnProgressCallback progress_callback = null;
        /// <summary>
        /// Kept in a field so the delegate given to native code stays reachable for as long as the
        /// controller lives; GC.KeepAlive in SetChipInfo only covers the delegate up to that call.
        /// </summary>
        private DeviceDLL.CallBackDelegate callback = null;

        private delegate void CallBackDelegate();
        #endregion 变量

        /// <summary>
        /// Every method reads current_resource, so assigning a new resource takes effect from the
        /// next call onward.
        /// </summary>
        public override DeviceResource CurrentResource
        {
            get
            {
                return current_resource;
            }
            set
            {
                current_resource = value;
            }
        }

        #region 构造函数
        /// <summary>
        /// Runs once before first use of the type; a duplicate id in D_SupportDevices makes
        /// Dictionary.Add throw, which surfaces as a TypeInitializationException.
        /// </summary>
        static DeviceController85S()
        {
            comm_objects = new Dictionary<int, Comm>();
            
            // Protocol files are looked up in a "Prot" folder beside the assembly, one per device
            // id, e.g. id 5 gives Prot\5.prot.
            string file_path = Path.Combine(Utils.GetAssemblyPath(), "Prot");

            foreach (var device_id in Debug_Constant.D_SupportDevices)
            {
                Comm comm = new Comm();
                string file_name = device_id.ToString() + ".prot";
                comm.RegProtocol(Path.Combine(file_path,file_name));
                // Procedure ids 1 to 6 are registered in the same order for every device, so all
                // Comm objects share one id-to-procedure mapping.
                comm.RegProc(1, IcdProc.IcdProc.proc_download_hex);
                comm.RegProc(2, IcdProc.IcdProc.proc_download_hex_end);
                comm.RegProc(3, IcdProc.IcdProc.proc_lib_funcs);
                comm.RegProc(4, IcdProc.IcdProc.proc_download_eeprom);
                comm.RegProc(5, IcdProc.IcdProc.proc_read_check);
                comm.RegProc(6, IcdProc.IcdProc.proc_read_check_recive);
                // Initial is called only after the protocol and all six procedures are registered.
                comm.Initial();
                comm_objects.Add(device_id, comm);
            }
        }

        public DeviceController85S()
        {
            current_resource = new DeviceResource();
            my_device_manager = new DeviceManager();
        }
        #endregion 构造函数

        #region 接口
        /// <summary>
        /// Nothing is held here that needs clearing, so this is a no-op.
        /// </summary>
        public override void Clear()
        {
        }

        /// <summary>
        /// The metadata argument is ignored; the chip name is always "simulate".
        /// </summary>
        public override void StoreChipName(Metadata metadata)
        {
            current_resource.ChipName = "simulate";
        }

        /// <summary>
        /// Nothing is opened for the simulator; success is always returned.
        /// </summary>
        public override int OpenDevice(DeviceInfo device , int device_type)
        {
            return 0;
        }

        /// <summary>
        /// Each value is unboxed to the exact type it was stored as, so a value stored under
        /// another type throws InvalidCastException and a null value throws on ToString.
        /// </summary>
        public override void StoreMetadata(WeldeLia.Metadata metadata)
        {
            object obj;
            metadata.GetMetadata("RomSize", out obj);
            current_resource.RomSize = (Int32)obj;
            metadata.GetMetadata("RamSize", out obj);
            // RamSize is stored boxed as UInt32, so it must be unboxed as UInt32 before narrowing;
            // a direct (Int32) unbox would throw.
            current_resource.RamSize = (Int32)(UInt32)obj;
            metadata.GetMetadata("HexFile", out obj);
            current_resource.HexFile = obj.ToString();
            metadata.GetMetadata("ConditionBreakpoint", out obj);
            current_resource.ConditionBreakpoint = obj.ToString();
            metadata.GetMetadata("DebugInterrupt", out obj);
            current_resource.DebugInterrupt = (bool)obj;
            metadata.GetMetadata("VerifyAfterDownload", out obj);
            current_resource.VerifyAfterDownload = (bool)obj;
            metadata.GetMetadata("BreakpointCount", out obj);
            current_resource.MaxBreakpointCount = (int)obj;
            metadata.GetMetadata("DebugBit", out obj);
            // An empty string leaves the previous DebugBit in place; otherwise "3;5" becomes
            // Tuple(3, 5), and text without a ';' fails on arr[1].
            if (obj.ToString() != "")
            {
                string[] arr = obj.ToString().Split(';');
                current_resource.DebugBit = new Tuple<int, int>
                            (Int32.Parse(arr[0]), Int32.Parse(arr[1]));
            }
            metadata.GetMetadata("SFRRange", out obj);
            current_resource.SFRRanges = (List<Tuple<int, int>>)obj;
            metadata.GetMetadata("OperationSetting", out obj);
            current_resource.OperationSetting = (byte)obj;
            metadata.GetMetadata("InstBits", out obj);
            // An empty string keeps the previous InstBits, and non-numeric text throws
            // FormatException.
            if (obj.ToString() != "")
            {
                current_resource.InstBits = Int32.Parse(obj.ToString());
            }
            metadata.GetMetadata("SkipDownloadHex", out obj);
            // Only the stored value 2 means skip; 0, 1 or any other value gives false.
            current_resource.SkipDownloadHex = (Int32)obj == 2 ? true : false;
        }

        public override bool IsChipRunning()
        {
            // Any state other than RS_Null counts as running, except during SpecialRunning, when
            // recovery runs are reported as not running.
            if (current_resource.CurrentRunState == DeviceResource.RunState.RS_Null
				|| current_resource.SpecialRunning == true)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public override bool IsBreakpointPoolFull()
        {
            // Full once the count reaches the limit, e.g. 8 breakpoints with MaxBreakpointCount 8
            // returns true.
            if (current_resource.BreakpointPool.Count >= current_resource.MaxBreakpointCount)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override void SetDebugger(DebugProcessControl debugger)
        {
            my_debugger_manager = debugger;
        }

        public override void ClearRamBuffer()
        {
            current_resource.RamBuffer.Clear();
        }

        /// <summary>
        /// 将设备InfoRecord里面的参数还原到当前资源里
        /// </summary>
        private void RestoreDeviceInfo()
        {
            // CurrnetStackPC is set to the same value as CurrentPC, so the selected stack position
            // starts at the current instruction.
            current_resource.CurrentPC = (Int32)PC;
            current_resource.LastPC = (Int32)LastPC;
            current_resource.AReg = (Int32)AReg;
            current_resource.CurrnetStackPC = current_resource.CurrentPC;
        }
        #endregion 接口

        #region 其他接口实现
 

        public override void EngineCallbackWhenStop(int state, int[] para)
        {
            // AlreadyStopped is set before forwarding, so it is already true while DebugCallback
            // runs.
            current_resource.AlreadyStopped = true;
            my_debugger_manager.DebugCallback(state, para);
        }

        public override void OnVirtualRefreshThread()
        {
            // After a 50 ms delay a RunStoppedCall with {0,0} is raised, so the debugger refreshes
            // its views as after a stop without any chip operation.
            Thread.Sleep(50);
            int[] para = new int[2];
            EngineCallbackWhenStop(Debug_Constant.RunStoppedCall, para);
        }

        /// <summary>
        /// 异步停止芯片线程
        /// </summary>
        public override void OnAsyncStopProcess()
        {
            // Recovery is skipped when DebugType is 2 or an assembly step was in progress, so such
            // a stop stays on the exact instruction.
            bool need_recover = true; //需要恢复原状
            //StepOver，StepIn时stop的时不需要恢复原状
            if (current_resource.DebugType == 2 ||
                current_resource.CurrentRunState == DeviceResource.RunState.RS_AsmStepOver
                || current_resource.CurrentRunState == DeviceResource.RunState.RS_AsmStepIn)
            {
                need_recover = false;
            }
            // RS_Stopping is not RS_Null, so IsChipRunning keeps returning true until the final
            // state is written.
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Stopping;
            int[] para;
            int ret = Stop();
            if (ret != 0)
            {
                // Stop only returns 0 or -1, so a failure is reported as ResetCompleteCall with
                // {-1, -1}.
                para = new int[2] { -1, ret };
                EngineCallbackWhenStop(Debug_Constant.ResetCompleteCall, para);
                current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
            }
            else
            {
                // Stack and SFR data must be fresh before the line-number check, because that
                // check uses current_resource.CurrentPC and StackInfo.
                ret = RefreshCurrentInfo();    //刷新出当前停止处的信息
                if (ret != 0)
                {
                    para = new int[2] { 0, Debug_Constant.S_GetStackError };
                    EngineCallbackWhenStop(Debug_Constant.RunStoppedCall, para);
                    current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                }
                else
                {
                    // Recovery starts only when the stop address maps to no source line and no
                    // user breakpoint matches that address.
                    if (need_recover == true && my_debugger_manager.IsPCHasLineNumber(current_resource.CurrentPC) == false)  //如果无法将当前断下处定位到行号
                    {
                        BreakpointInfo temp_info, real_info;
                        temp_info = new BreakpointInfo();
                        temp_info.Address = current_resource.CurrentPC;
                        temp_info.Type = BreakpointInfo.BreakpointType.CodeAddress;
                        if (my_debugger_manager.MatchBreakpoint(temp_info, false, out real_info)
                            != Debug_Constant.S_BreakpointMatched)
                        {
                            // SpecialRunning is set before any resume call, so Run, StepOut and
                            // CStepOver keep the current run state and the stop handler knows
                            // recovery is in progress.
                            current_resource.SpecialRunning = true;

                            // Methods are tried in order: 0 for an interrupt entry with
                            // DebugInterrupt on, 1 when step-out is possible, 2 when a breakpoint
                            // slot is free, 3 when the limit is at least 8, else 4; e.g. limit 4,
                            // pool 4 and no step-out give method 4.
                            int method = 0;

                            if (current_resource.DebugInterrupt == true && IsInterruptEntry() == true)
                            {
                                method = 0; //不稳定操作
                            }
                            else if (current_resource.CanStepOut == true) //断点有至少一条调用堆栈
                            {
                                method = 1;
                            }
                            else if (current_resource.MaxBreakpointCount > current_resource.BreakpointPool.Count)
                            {
                                method = 2;
                            }
                            else if (current_resource.MaxBreakpointCount >= 8) //需要从堆栈里回退
                            {
                                method = 3;
                            }
                            else //无法解决
                            {
                                method = 4;
                            }

                            if (method == 0)
                            {
                                // Method 0 single-steps synchronously until a source line or
                                // breakpoint is reached, then refreshes and ends recovery at once,
                                // reporting the stop itself.
                                current_resource.TempBreakpoint = null;
                                current_resource.RentBreakpoint = null;
                                AsmStepToInterrupt();
                                RefreshCurrentInfo();
                                ExitSpecialRunning();
                                return;
                            }

                            if (method == 1) //通过stepout解决无行号问题
                            {
                                current_resource.TempBreakpoint = null;
                                current_resource.RentBreakpoint = null;
                                // On success this returns without reporting; the native stop after
                                // the step-out finishes recovery in OnChipRunStoppedProcess.
                                ret = StepOut();

                                //推出特殊运行状态
                                if (ret != 0)
                                {
                                    ExitSpecialRunning();
                                    return;
                                }
                            }
                            else if (method == 2) //通过步过到非interrupt的用户函数入口点解决
                            {
                                current_resource.RentBreakpoint = null;
                                int match_depth;                        //匹配到的最小深度
                                LineNumber line_info;                   //对应的行号信息

                                // match_depth is the depth of the nearest frame that maps to a
                                // source line; line_info is not used here.
                                ret = my_debugger_manager.GetLastStackHasLineNumber(out match_depth, out line_info);
                                if (ret != 0)
                                {
                                    ExitSpecialRunning();
                                    return;
                                }

                                current_resource.TempBreakpoint = new BreakpointInfo();

                                // StackInfo is built outermost first with the current PC last, so
                                // Length-1-depth picks the frame whose Deep equals match_depth,
                                // e.g. 3 frames and depth 1 give index 1.
                                int rever_index = current_resource.StackInfo.Length - 1 - match_depth;
                                int break_pc = current_resource.StackInfo[rever_index].Address;
                                current_resource.TempBreakpoint.Address = break_pc;
                                // A free slot exists here, so a temporary breakpoint is set at
                                // that frame's address and Run resumes until it is hit.
                                ret = SetBreakpoint(current_resource.TempBreakpoint);
                                if (ret != 0)
                                {
                                    ExitSpecialRunning();
                                    return;
                                }
                                ret = Run();
                                if (ret != 0)
                                {
                                    ExitSpecialRunning();
                                    return;
                                }
                            }
                            else if (method == 3) //通过从堆栈返回指定层数函数到非interrupt的用户函数入口点解决
                            {
                                int match_depth;                        //匹配到的最小深度
                                LineNumber line_info;                   //对应的行号信息

                                ret = my_debugger_manager.GetLastStackHasLineNumber(out match_depth, out line_info);
                                if (ret != 0)
                                {
                                    ExitSpecialRunning();
                                    return;
                                }

                                //移除断点腾出空位
                                current_resource.RentBreakpoint = current_resource.BreakpointPool[0];
                                // With every slot used, the first pool breakpoint is removed from
                                // the chip (it stays in the pool) and recorded as RentBreakpoint
                                // so cleanup can set it again.
                                ret = DeleteBreakpoint(current_resource.RentBreakpoint);
                                if (ret != 0)
                                {
                                    ExitSpecialRunning();
                                    return;
                                }

                                current_resource.TempBreakpoint = new BreakpointInfo();

                                int rever_index = current_resource.StackInfo.Length - 1 - match_depth;
                                int break_pc = current_resource.StackInfo[rever_index].Address;
                                current_resource.TempBreakpoint.Address = break_pc;
                                // The temporary breakpoint takes the freed slot at the address of
                                // the frame found above.
                                ret = SetBreakpoint(current_resource.TempBreakpoint);
                                if (ret != 0)
                                {
                                    ExitSpecialRunning();
                                    return;
                                }
                                ret = Run();
                                if (ret != 0)
                                {
                                    ExitSpecialRunning();
                                    return;
                                }
                            }
                            else //用模拟step over的方法解决
                            {
                                // Method 4 needs no breakpoint; it steps over the section holding
                                // the PC instead.
                                current_resource.TempBreakpoint = null;
                                current_resource.RentBreakpoint = null;
                                Section section;
                                ret = my_debugger_manager.GetSectionByPC(current_resource.CurrentPC, out section);
                                if (ret != 0)
                                {
                                    ExitSpecialRunning();
                                    return;
                                }
                                // The range ends at Address + Size/2 - 1, e.g. Address 0x100 and
                                // Size 64 give 0x100 to 0x11F.
                                int step_from = section.Address;
                                int step_to = section.Address + section.Size / 2 - 1;
                                ret = CStepOver(step_from, step_to);
                                if (ret != 0)
                                {
                                    ExitSpecialRunning();
                                    return;
                                }
                            }
                            // Returns without raising RunStoppedCall. The later native stop callback
                            // completes the recovery in OnChipRunStoppedProcess.
                            return;
                        }
                    }
                    // This is reached when no recovery was needed; any breakpoints left from an
                    // earlier recovery are undone before reporting.
                    if (current_resource.SpecialRunning == true)
                    {
                        if (current_resource.TempBreakpoint != null)
                        {
                            DeleteBreakpoint(current_resource.TempBreakpoint);
                            current_resource.TempBreakpoint = null;
                        }
                        if (current_resource.RentBreakpoint != null)
                        {
                            SetBreakpoint(current_resource.RentBreakpoint);
                            current_resource.RentBreakpoint = null;
                        }
                          current_resource.SpecialRunning = false;
                    }

                    // A normal stop is reported as RunStoppedCall with {0,0}, and only then is the
                    // state set back to RS_Null.
                    para = new int[2] { 0, 0 };
                    EngineCallbackWhenStop(Debug_Constant.RunStoppedCall, para);
                    current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                }
            }
        }
        /// <summary>
        /// 异步复位芯片线程
        /// </summary>
        public override void OnAsyncResetProcess()
        {
            // RS_Reset is not RS_Null, so IsChipRunning reports true while the reset runs.
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Reset;
            int[] para;
            int ret = Reset();
            if (ret != 0)
            {
                para = new int[2] { -1, (int)ret };
                EngineCallbackWhenStop(Debug_Constant.ResetCompleteCall, para);
                current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
            }
            else
            {
                // An empty ConditionBreakpoint string skips this step; otherwise its bytes come
                // from Utils.ConvertToBytes and go to the chip.
                if (current_resource.ConditionBreakpoint != "")
                {
                    byte[] bytes = Utils.ConvertToBytes(current_resource.ConditionBreakpoint);
                    ret = SetConditionBreakpoint(bytes);
                    if (ret != 0)
                    {
                        para = new int[2] { 0, Debug_Constant.S_SetBreakpointError };
                        EngineCallbackWhenStop(Debug_Constant.ResetCompleteCall, para);
                        current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                        return;
                    }
                }

                //设置断点
                foreach (var breakpoint in CurrentResource.BreakpointPool)
                {
                    // Each pool breakpoint is sent to the chip again in pool order; the first
                    // failure stops the loop and reports S_SetBreakpointError.
                    ret = SetBreakpoint(breakpoint);
                    if (ret != 0)
                    {
                        para = new int[2] { 0, Debug_Constant.S_SetBreakpointError };
                        EngineCallbackWhenStop(Debug_Constant.ResetCompleteCall, para);
                        current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                        return;
                    }
                }

                // Stack and SFR data are read at the reset position so the debugger can show them
                // when the reset completes.
                ret = RefreshCurrentInfo();
                if (ret != 0)
                {
                    para = new int[2] { 0, Debug_Constant.S_GetStackError };
                    EngineCallbackWhenStop(Debug_Constant.ResetCompleteCall, para);
                    current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                }
                else
                {
                    para = new int[2] { 0, 0 };
                    // Reset completion is reported as ResetCompleteCall with code 0, not as RunStoppedCall.
                    EngineCallbackWhenStop(Debug_Constant.ResetCompleteCall, para);
                    current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                }
            }
        }

        /// <summary>
        /// 当芯片停止后GUI得到通知后额外产生的功能
        /// </summary>
        private void OnChipRunStoppedProcess(UInt32 getPC, UInt32 getLastPC, UInt32 getAreg)
        {
            // A breakpoint set while running is settled by the time the chip stops, so the flag is
            // cleared on every stop.
            if (current_resource.SetBreakpointWhenRuningFlag == true)
            {
                current_resource.SetBreakpointWhenRuningFlag = false;
            }
            // The native values are stored and copied into the resource before RefreshCurrentInfo,
            // because GetStackValue builds its last frame from current_resource.CurrentPC.
            this.PC = getPC;
            this.LastPC = getLastPC;
            this.AReg = getAreg;
            RestoreDeviceInfo();
            RefreshCurrentInfo();
            int ret;

            // Recovery is considered only after C-level steps or while a recovery is in progress;
            // plain runs and assembly steps stop wherever they land.
            if (current_resource.CurrentRunState == DeviceResource.RunState.RS_CStepIn
                || current_resource.CurrentRunState == DeviceResource.RunState.RS_CStepOver
                || current_resource.SpecialRunning == true)
            {
                if (my_debugger_manager.IsPCHasLineNumber(current_resource.CurrentPC) == false)  //如果无法将当前断下处定位到行号
                {
                    BreakpointInfo temp_info, real_info;
                    temp_info = new BreakpointInfo();
                    temp_info.Address = current_resource.CurrentPC;
                    temp_info.Type = BreakpointInfo.BreakpointType.CodeAddress;
                    if (my_debugger_manager.MatchBreakpoint(temp_info, false, out real_info)
                        != Debug_Constant.S_BreakpointMatched)
                    {
                        // The same five-method choice as in OnAsyncStopProcess is made here, and
                        // for the same reasons.
                        current_resource.SpecialRunning = true;

                        int method = 0;

                        if (current_resource.DebugInterrupt == true && IsInterruptEntry() == true)
                        {
                            method = 0; //不稳定操作
                        }
                        else if (current_resource.CanStepOut == true) //断点有至少一条调用堆栈
                        {
                            method = 1;
                        }
                        else if (current_resource.MaxBreakpointCount > current_resource.BreakpointPool.Count)
                        {
                            method = 2;
                        }
                        else if (current_resource.MaxBreakpointCount >= 8) //需要从堆栈里回退
                        {
                            method = 3;
                        }
                        else //无法解决
                        {
                            method = 4;
                        }

                        if (method == 0)
                        {
                            current_resource.TempBreakpoint = null;
                            current_resource.RentBreakpoint = null;
                            AsmStepToInterrupt();
                            RefreshCurrentInfo();
                            ExitSpecialRunning();
                            return;
                        }

                        if (method == 1) //通过stepout解决无行号问题
                        {
                            current_resource.TempBreakpoint = null;
                            current_resource.RentBreakpoint = null;
                            ret = StepOut();

                            //推出特殊运行状态
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }
                        }
                        else if (method == 2) //通过步过到非interrupt的用户函数入口点解决
                        {
                            current_resource.RentBreakpoint = null;
                            int match_depth;                        //匹配到的最小深度
                            LineNumber line_info;                   //对应的行号信息

                            ret = my_debugger_manager.GetLastStackHasLineNumber(out match_depth, out line_info);
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }

                           // A temporary breakpoint at the frame's address, followed by Run, makes
                           // the next stop land on code with a source line.
                           current_resource.TempBreakpoint = new BreakpointInfo();

                            int rever_index = current_resource.StackInfo.Length - 1 - match_depth;
                            int break_pc = current_resource.StackInfo[rever_index].Address;
                            current_resource.TempBreakpoint.Address = break_pc;
                            ret = SetBreakpoint(current_resource.TempBreakpoint);
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }
                            ret = Run();
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }
                        }
                        else if (method == 3) //通过从堆栈返回指定层数函数到非interrupt的用户函数入口点解决
                        {
                            int match_depth;                        //匹配到的最小深度
                            LineNumber line_info;                   //对应的行号信息

                            ret = my_debugger_manager.GetLastStackHasLineNumber(out match_depth, out line_info);
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }

                            //移除断点腾出空位
                            current_resource.RentBreakpoint = current_resource.BreakpointPool[0];
                            ret = DeleteBreakpoint(current_resource.RentBreakpoint);
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }

                            current_resource.TempBreakpoint = new BreakpointInfo();

                            int rever_index = current_resource.StackInfo.Length - 1 - match_depth;
                            int break_pc = current_resource.StackInfo[rever_index].Address;
                            current_resource.TempBreakpoint.Address = break_pc;
                            ret = SetBreakpoint(current_resource.TempBreakpoint);
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }
                            ret = Run();
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }
                        }
                        else //用模拟step over的方法解决
                        {
                            current_resource.TempBreakpoint = null;
                            current_resource.RentBreakpoint = null;
                            Section section;
                            ret = my_debugger_manager.GetSectionByPC(current_resource.CurrentPC, out section);
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }
                            int step_from = section.Address;
                            // Same half-size range as the async path, e.g. Address 0x200 and Size
                            // 32 give 0x200 to 0x20F.
                            int step_to = section.Address + section.Size / 2 - 1;
                            ret = CStepOver(step_from, step_to);
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }
                        }
                        // No stop is reported here; the native stop that follows the resume comes
                        // back into this method.
                        return;
                    }
                }
                // Reached at a source line, or at a user breakpoint without one.
                {
                    // Temporary and borrowed breakpoints are undone as soon as recovery reaches a
                    // source line or a user breakpoint.
                    if (current_resource.SpecialRunning == true)
                    {
                        if (current_resource.TempBreakpoint != null)
                        {
                            DeleteBreakpoint(current_resource.TempBreakpoint);
                            current_resource.TempBreakpoint = null;
                        }
                        if (current_resource.RentBreakpoint != null)
                        {
                            SetBreakpoint(current_resource.RentBreakpoint);
                            current_resource.RentBreakpoint = null;
                        }

                        //目前有pc不在源码范围内，但是断点是用户源码里的断点的极端情况，无法找到完美解决方案，
                        //特判该种情况特殊恢复运行。
                        if (current_resource.StepRange != null)
                        {
                            // While the PC is still inside the recorded step range, the same C
                            // step is restarted and nothing is reported; e.g. range (0x200, 0x21F)
                            // and PC 0x210 re-step. SpecialRunning stays true, so the next stop
                            // repeats this check.
                            if (current_resource.CurrentPC >= current_resource.StepRange.Item1 &&
                                current_resource.CurrentPC <= current_resource.StepRange.Item2)
                            {
                                if (current_resource.CurrentRunState ==
                                    DeviceResource.RunState.RS_CStepIn)
                                {
                                    CStepIn(current_resource.StepRange.Item1, current_resource.StepRange.Item2);
                                    return;
                                }
                                if (current_resource.CurrentRunState ==
                                    DeviceResource.RunState.RS_CStepOver)
                                {
                                    CStepOver(current_resource.StepRange.Item1, current_resource.StepRange.Item2);
                                    return;
                                }
                            }
                        }
                        current_resource.SpecialRunning = false;
                    }
                }
            }
            // RS_Null is set before reporting, so the debugger's callback sees a stopped chip.
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
            // Holding CallbackLockObject makes the SPB read, the stack snapshot and the report one
            // step with respect to other code locking the same object.
            lock (this.CallbackLockObject)
            {
                // The SPB dump is written to the log only when SPB.ini exists under
                // Extensions\Application in the startup folder.
                string filePath = System.Windows.Forms.Application.StartupPath + "\\Extensions\\Application\\SPB.ini";
                if (File.Exists(filePath))
                {
                    GetSPBMessage();
                }
                GetStackInfo();
                EngineCallbackWhenStop(Debug_Constant.RunStoppedCall, new int[]{0,0});
            }
        }
        
        public override void ExitSpecialRunning()
        {
            // Used by every recovery exit: it clears the flag and state and reports a normal stop
            // with {0,0}.
            current_resource.SpecialRunning = false;
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
            EngineCallbackWhenStop(Debug_Constant.RunStoppedCall, new int[]{0,0});
        }

        /// <summary>
        /// 判断当前PC是否正位于一个中断入口处
        /// </summary>
        /// <returns></returns>
        public override bool IsInterruptEntry()
        {
            string section_name;
            my_debugger_manager.GetSectionNameByPC(current_resource.CurrentPC, out section_name);
            // Only section names starting with "INT_ENTRY" count as interrupt entries.
            if (section_name.StartsWith("INT_ENTRY") == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 从芯片刷新当前运行相关的信息
        /// </summary>
        /// <returns></returns>
        public override int RefreshCurrentInfo()
        {
            // Only an exception counts as failure here; it is logged and -1 is returned, while
            // nonzero results from the two calls still give 0.
            try
            {
                GetStackValue();
                GetSFRInfo();

                return 0;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return -1;
            }
        }
        #endregion 其他接口实现

        #region 硬件操作接口
        public override DeviceInfo[] ResearchDevices()
        {
            // Only USB devices are listed; an empty list returns null rather than an empty array.
            string[] device_names = 
                my_device_manager.GetDevices((int)DeviceType.DT_USB);
            if (device_names.Length == 0)
            {
                return null;
            }
            DeviceInfo[] devices = new DeviceInfo[device_names.Length];
            for (int i = 0; i < device_names.Length; ++i)
            {
                DeviceInfo temp_info = new DeviceInfo();
                temp_info.Index = i;
                temp_info.Name = device_names[i];
                // Index is the position in the returned list, and Type is -1 for every entry.
                temp_info.Type = -1;
                devices[i] = temp_info;
            }
            return devices;
        }

        public override int CloseDevice()
        {
            // The native close result is not read; 0 is always returned.
            DeviceDLL.ESVMCloseDevice();
            return 0;
        }

        public override int DownloadHex()
        {
            try
            {
                byte[] original_content = null;
                // Any failure while reading or parsing the hex text, or in the native copy, is
                // caught and returned as -1.
                using (StreamReader stream_reader = File.OpenText(current_resource.HexFile))
                {
                    String str_content = stream_reader.ReadToEnd();
                    // The image is exactly RomSize bytes, and the same count is copied to
                    // unmanaged memory and passed to ESVMLoadHex.
                    original_content = new byte[current_resource.RomSize];
                    Utils.LoadHex(str_content, ref original_content);
                }

                IntPtr buffer = Marshal.AllocHGlobal(current_resource.RomSize);
                Marshal.Copy(original_content, 0, buffer, current_resource.RomSize);
                sbyte ret = DeviceDLL.ESVMLoadHex(buffer, (uint)current_resource.RomSize);

                if (Convert.ToInt32(ret) == 0)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public override int SetChipInfo()
        {
            // OnChipRunStoppedProcess becomes the native stop callback; without this registration
            // no stop is ever reported after Run or a step.
            callback = new DeviceDLL.CallBackDelegate(
                OnChipRunStoppedProcess);
            sbyte ret = DeviceDLL.ESVMSetCallBack(callback);
            System.GC.KeepAlive(callback);

            // The first argument is always 0, followed by the ROM and RAM sizes taken from the
            // metadata.
            ret = DeviceDLL.ESVMSetChipInfo((uint)0, 
                (uint)current_resource.RomSize, (uint)current_resource.RamSize );
            if (ret != 0)
            {
                return -1;
            }
            return 0;
        }

        public override int ClearAllBreakpoints()
        {
            sbyte ret = DeviceDLL.ESVMClearAllBreakpoints();
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        public override int SetBreakpoint(BreakpointInfo breakpoint)
        {
            // Only the address goes to the chip; the breakpoint type is not passed, and the cast
            // to uint keeps the bit pattern of a negative address.
            sbyte ret = DeviceDLL.ESVMSetBreakpoint((uint)breakpoint.Address);
            if(ret != 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }
        
        public override int DeleteBreakpoint(BreakpointInfo breakpoint)
        {
            sbyte ret = DeviceDLL.ESVMDeleteBreakpoint((uint)breakpoint.Address);
            if(ret != 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        public override int SetMainAddresss(int main_address)
        {
            // A negative address means there is no main entry, and it is treated as success
            // without calling the chip.
            if (main_address < 0)
            {
                return 0;
            }
            sbyte ret = DeviceDLL.ESVMSetMainAddresss((uint)main_address);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        public override int GetStackValue()
        {
            // CTFP is the number of saved return addresses, each 2 bytes in the buffer returned by
            // ESVMGetStackValue.
            int CTFP = DeviceDLL.ESVMGetStackLabel();
            List<FrameInfo> temp_stack = new List<FrameInfo>();
            LineInfo line_info;
            if (CTFP == 0)
            {
                // With no saved addresses a single frame for the current PC is built and labelled
                // 1, and the buffer is not read.
                CTFP++;
                FrameInfo frame = new FrameInfo();
                frame.Address = current_resource.CurrentPC;
                frame.Deep = 0;
                frame.Language = "EVMERIA";
                int ret = my_debugger_manager.GetLineInfo(frame.Address, out line_info);
                if (ret == 0)
                {
                    frame.FileName = line_info.FileName;
                    frame.LineNo = line_info.LineNo;
                    frame.Name = line_info.FunctionName;
                }
                else
                {
                    frame.FileName = "";
                    frame.LineNo = 0;
                    // Without line info the file is empty, the line is 0 and the frame name is the
                    // section name for the address.
                    my_debugger_manager.GetSectionNameByPC(frame.Address, out frame.Name);
                }
                frame.Name = " " + CTFP + " : " + frame.Name + "(@" + Utils.FixHexString(frame.Address.ToString("x"), 8) + ")";
                
                temp_stack.Add(frame);
                current_resource.StackInfo = temp_stack.ToArray();
                return 0;
            }
            // Byte count to copy: CTFP 3 gives 6 bytes.
            int size = CTFP * 2;
            IntPtr stack_buffer = DeviceDLL.ESVMGetStackValue();
            if (stack_buffer == IntPtr.Zero)
            {
                return -1;
            }
            byte[] read_buffer = new byte[size];
            Marshal.Copy(stack_buffer, read_buffer, 0, size);
            byte[] convert_buffer = read_buffer;

            int count = CTFP;
            for (int i = 0; i < count; ++i)
            {
                FrameInfo frame = new FrameInfo();
                // Entries are 16-bit values in the machine's byte order; on a little-endian
                // machine the bytes 34 12 give address 0x1234.
                frame.Address = BitConverter.ToUInt16(convert_buffer, i * 2);
                // Deep counts down from CTFP to 1 and the label number counts up from 0, so CTFP 2
                // gives Deep 2 labelled 0, then Deep 1 labelled 1.
                frame.Deep = count - i;
                frame.Language = "EVMERIA";
                int ret = my_debugger_manager.GetLineInfo(frame.Address, out line_info);
                if(ret == 0)
                {
                    frame.FileName = line_info.FileName;
                    frame.LineNo = line_info.LineNo;
                    frame.Name = line_info.FunctionName;
                }
                else
                {
                    frame.FileName = "";
                    frame.LineNo = 0;
                    my_debugger_manager.GetSectionNameByPC(frame.Address, out frame.Name);
                }
                frame.Name = " " + i + " : " + frame.Name + "(@" + Utils.FixHexString(frame.Address.ToString("x"), 8) + ")";
                temp_stack.Add(frame);
            }

            //推入软件断点入口地址
            FrameInfo temp_frame = new FrameInfo();
            // The current PC is appended last with Deep 0 and label CTFP, so StackInfo holds
            // CTFP+1 frames, outermost first.
            temp_frame.Address = current_resource.CurrentPC;
            temp_frame.Deep = 0;
            temp_frame.Language = "EVMERIA";
            int temp_ret = my_debugger_manager.GetLineInfo(temp_frame.Address, out line_info);
            if (temp_ret == 0)
            {
                temp_frame.FileName = line_info.FileName;
                temp_frame.LineNo = line_info.LineNo;
                temp_frame.Name = line_info.FunctionName;
            }
            else
            {
                temp_frame.FileName = "";
                temp_frame.LineNo = 0;
                my_debugger_manager.GetSectionNameByPC(temp_frame.Address, out temp_frame.Name);
            }
            temp_frame.Name = " " + count + " : " + temp_frame.Name + "(@" + Utils.FixHexString(temp_frame.Address.ToString("x"), 8) + ")";
            temp_stack.Add(temp_frame);

            current_resource.StackInfo = temp_stack.ToArray();
            return 0;
        }

        public override int GetSFRInfo()
        {
            // Each SFR range is read through ReadMemory, which also stores the bytes in RamBuffer
            // under (address, size).
            if (current_resource.SFRRanges != null)
            {
                foreach (var range in current_resource.SFRRanges)
                {
                    byte[] buffer;
                    if (ReadMemory((UInt32)range.Item1, range.Item2, out buffer) != 0)
                    {
                        return -1;
                    }
                }
            }
            foreach (var range in current_resource.RamBuffer)
            {
                // The first cached block holding both SPB bytes is used, e.g. block (0x80, 16) and
                // SPB_Address 0x8E give offset 14, since 0x8E + 2 is at most 0x90.
                if (current_resource.SPB_Address >= range.Key.Item1 
                    && current_resource.SPB_Address + 2 <= range.Key.Item1 + range.Key.Item2)
                {
                    current_resource.SPB_Value = BitConverter.ToUInt16(range.Value,
                        (int)(current_resource.SPB_Address - range.Key.Item1));
                    break;
                }
            }
            return 0;
        }

        public override int ReadMemory(UInt32 address, int size, out byte[] buffer)
        {
            // Exactly size bytes are copied from the native pointer; a negative size throws when
            // the managed array is created.
            IntPtr ptr = DeviceDLL.ESVMReadMemory(address, (uint)size);
            byte[] read_buffer = new byte[size];
            Marshal.Copy(ptr, read_buffer, 0, size);
            buffer = read_buffer;

            Tuple<uint, int> key = new Tuple<uint, int>(address, size);
            // The read is cached under (address, size), so a later read with the same key replaces
            // the older bytes.
            current_resource.RamBuffer[key] = buffer;
            return 0;
        }

        /// <summary>
        /// Each byte is written at address + i, truncated to 16 bits; the written values are then
        /// cached under (address, length) like a read.
        /// </summary>
        public override int WriteMemory(UInt32 address, byte[] buffer)
        {
            byte[] paraRam = new byte[buffer.Length * 3];
            byte[] address_buffer = new byte[2];
            for (int i = 0; i < buffer.Length; ++i)
            {
                // Each triple is address high byte, address low byte, value; on a little-endian
                // machine address 0x1234 with value 0xAB gives 12 34 AB.
                address_buffer = BitConverter.GetBytes((ushort)(address + i));
                paraRam[i * 3] = address_buffer[1];
                paraRam[i * 3 + 1] = address_buffer[0];
                paraRam[i * 3 + 2] = buffer[i];
            }

            IntPtr writeBuffer = Marshal.AllocCoTaskMem(buffer.Length);
            Marshal.Copy(buffer, 0, writeBuffer, buffer.Length);
            // The raw bytes go to the chip with a 16-bit start address and length, e.g. address
            // 0x12345 becomes 0x2345.
            sbyte ret = DeviceDLL.ESVMWriteMemory((ushort)address, writeBuffer, (ushort)buffer.Length);
            if (ret != 0)
            {
                return -1;
            }

            byte[] write_buffer = paraRam;
            int length = write_buffer.Length / 3;

            for (int i = 0; i < write_buffer.Length / 3; ++i)
            {
                // The value byte of each triple is copied back into buffer, so the cached array
                // holds the bytes that were written.
                buffer[i] = write_buffer[i * 3 + 2];
            }

            Tuple<uint, int> key = new Tuple<uint, int>(address, length);
            current_resource.RamBuffer[key] = buffer;
            return 0;
        }

		public override int AsmStepToInterrupt()
		{
			// Steps one instruction, then loads the stored PC fields into the resource before
			// checking for a source line.
			sbyte ret = DeviceDLL.ESVMAsmStepIn();
			if (ret != 0)
			{
				return -1;
			}
			RestoreDeviceInfo();
			//如果断点位于无行号的地方
			if (!my_debugger_manager.IsPCHasLineNumber(current_resource.CurrentPC)) 
			{
				BreakpointInfo temp_info, real_info;
				temp_info = new BreakpointInfo();
				temp_info.Address = current_resource.CurrentPC;
				temp_info.Type = BreakpointInfo.BreakpointType.CodeAddress;
				if (my_debugger_manager.MatchBreakpoint(temp_info, false, out real_info)
					!=  Debug_Constant.S_BreakpointMatched)
				{
					// Each recursive call is one more instruction; stepping ends at a source line
					// or a matching breakpoint, and a native failure returns -1 from the innermost
					// call.
					return AsmStepToInterrupt();
				}
			}
			return 0;
		}

        public override int AsmStepIn()
        {
            sbyte ret = DeviceDLL.ESVMAsmStepIn();
            if (ret != 0)
            {
                return -1;
            }
            // State and AlreadyStopped change only after the native call succeeds, so a failed
            // step leaves both untouched.
            current_resource.CurrentRunState = DeviceResource.RunState.RS_AsmStepIn;
            current_resource.AlreadyStopped = false;
            return 0;
        }
        
        public override int AsmStepOver()
        {
            sbyte ret = DeviceDLL.ESVMAsmStepOver();
            if (ret != 0)
            {
                return -1;
            }
            current_resource.CurrentRunState = DeviceResource.RunState.RS_AsmStepOver;
            current_resource.AlreadyStopped = false;
            return 0;
        }

        public override int CStepIn(int pc_begin, int pc_end)
        {
            // Both bounds are cut to 16 bits, and the range is kept in StepRange so the stop
            // handler can restart the same step.
            sbyte ret = DeviceDLL.ESVMCStepIn((ushort)pc_begin, (ushort)pc_end);
            if (ret != 0)
            {
                return -1;
            }
            current_resource.CurrentRunState = DeviceResource.RunState.RS_CStepIn;
            current_resource.StepRange = new Tuple<int,int>(pc_begin, pc_end);
            current_resource.AlreadyStopped = false;
            return 0;
        }
        
        public override int CStepOver(int pc_begin, int pc_end)
        {
            sbyte ret = DeviceDLL.ESVMCStepOver((ushort)pc_begin,(ushort)pc_end);
            if (ret != 0)
            {
                return -1;
            }
            // During recovery the run state is left alone, so the stop handler still sees the
            // state of the user's original command.
            if (current_resource.SpecialRunning == false)
            {
                current_resource.CurrentRunState = DeviceResource.RunState.RS_CStepOver;
            }
            // StepRange is recorded even during recovery, so the stop handler compares later PCs
            // against this range.
            current_resource.StepRange = new Tuple<int, int>(pc_begin, pc_end);
            current_resource.AlreadyStopped = false;
            return 0;
        }

        public override int StepOut()
        {
            sbyte ret = DeviceDLL.ESVMCStepOut();
            if (ret != 0)
            {
                return -1;
            }
            // As in CStepOver, a step-out made by recovery keeps the original run state.
            if (current_resource.SpecialRunning == false)
            {
                current_resource.CurrentRunState = DeviceResource.RunState.RS_StepOut;
            }
            current_resource.AlreadyStopped = false;
            return 0;
        }
        
        public override int Run(bool change_state = true)
        {
            sbyte ret = DeviceDLL.ESVMRun();
            if (ret != 0)
            {
                return -1;
            }
            // With change_state false, or during recovery, the previous state is kept;
            // AlreadyStopped is cleared in every successful case.
            if (change_state == true)
            {
                if (current_resource.SpecialRunning == false)
                {
                    current_resource.CurrentRunState = DeviceResource.RunState.RS_Run;
                }
            }
            current_resource.AlreadyStopped = false;
            return 0;
        }
        
        public override int Stop()
        {
            // No state is changed here; OnAsyncStopProcess sets RS_Stopping before calling this
            // and RS_Null afterwards.
            sbyte ret = DeviceDLL.ESVMStop();
            if (ret != 0)
            {
                return -1;
            }
            return 0;
        }
        
        public override int AsyncStop()
        {

            // Returns 0 at once; the outcome reaches the debugger only through
            // EngineCallbackWhenStop from the new thread.
            Thread process_thread = new Thread(new ThreadStart(OnAsyncStopProcess));
            process_thread.Name = "Async stop thread";
            process_thread.Start();
            return 0;
        }
        
        public override int Reset()
        {
            sbyte ret = DeviceDLL.ESVMReset();
            if (ret != 0)
            {
                return -1;
            }
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
            // Only PC is zeroed; LastPC and AReg keep their last values when copied into the
            // resource.
            PC = 0;
            RestoreDeviceInfo();
            return 0;
        }

        public override int AsyncReset()
        {
            // Returns 0 at once; OnAsyncResetProcess reports the result as ResetCompleteCall.
            Thread process_thread = new Thread(new ThreadStart(OnAsyncResetProcess));
            process_thread.Name = "Async reset thread";
            process_thread.Start();
            return 0;
        }

        public override int VirtualRefresh()
        {
            // Returns 0 at once; the thread only waits and reports a stop.
            Thread process_thread = new Thread(new ThreadStart(OnVirtualRefreshThread));
            process_thread.Name = "Virtual refresh memory thread";
            process_thread.Start();
            return 0;
        }
        #endregion 硬件操作接口

        
        #region 未实现接口
        /// <summary>
        /// Stops are pushed by the native callback, so there is nothing to poll and both methods
        /// are empty.
        /// </summary>
        public override void StartQueryStop()
        {
        }
        public override void StopQueryStop()
        {
        }

        public void GetSPBMessage()
        {
            byte[] buffer;
            // SPB_Value is read through the debugger's device object rather than through
            // current_resource directly.
            int sp_value = my_debugger_manager.my_device_object.CurrentResource.SPB_Value;
            SymbolInfo info;
            int error = my_debugger_manager.GetSymbolInfo("SP3",out info);
            if (error == 0)
            {
                int sp3_value = Convert.ToInt32(info.Value);
                // PadLeft(2) gives at least two hex digits, e.g. 5 prints as 0x05, while 0x1A3
                // keeps all three digits.
                string output_content = "\r\nSPB: " + "0x" + Convert.ToString(sp_value, 16).PadLeft(2, '0').ToUpper();
                output_content += "\r\nSPB3: " + "0x" + Convert.ToString(sp3_value, 16).PadLeft(2, '0').ToUpper();
                output_content += "\r\nOutput:\r\n";
                // Byte count from SP3 up to SPB, excluding SPB, e.g. SP3 0x40 and SPB 0x43 read
                // 0x40 to 0x42; zero or negative prints nothing.
                int length = sp_value - sp3_value;
                if (length > 0)
                {
                    error = ReadMemory((UInt32)sp3_value, length, out buffer);
                    // Bytes are printed last first with index 0 for the highest address, e.g. 0:
                    // value at 0x42, 1: value at 0x41, 2: value at 0x40.
                    for (int i = buffer.Length - 1; i >= 0; i--)
                    {
                        output_content += (buffer.Length - 1 - i) + ": " + "0x" + Convert.ToString(buffer[i], 16).PadLeft(2, '0').ToUpper() + "\r\n";
                    }
                    DebugProcessControl.Instance.Logger.LogError(output_content, false);
                }
            }
        }

        public  void GetStackInfo()
        {
            try
            {
                // Runs inside the lock in OnChipRunStoppedProcess; any exception appears in a
                // message box on that callback thread.
                DebugTarget.StackBuffer = GetSPBBuffer();
                List<SymbolInfo> symbolInfo = new List<SymbolInfo>();
                my_debugger_manager.GetLocalSymbols(out symbolInfo);
                DebugTarget.localSymbols = symbolInfo;
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

        public List<string> GetSPBBuffer()
        {
            List<string> spbInfo = new List<string>();
            byte[] buffer = null;
            int sp_value = my_debugger_manager.my_device_object.CurrentResource.SPB_Value;
            SymbolInfo info;
            int error = my_debugger_manager.GetSymbolInfo("SP3", out info);
            if (error == 0)
            {
                int sp3_value = Convert.ToInt32(info.Value);
                DebugTarget.SPB = "0x" + Convert.ToString(sp_value, 16).PadLeft(2, '0').ToUpper();
                DebugTarget.SPB3 = "0x" + Convert.ToString(sp3_value, 16).PadLeft(2, '0').ToUpper();
                // Unlike GetSPBMessage the byte at SPB is included, e.g. SP3 0x40 and SPB 0x43
                // read 4 bytes.
                int length = sp_value - sp3_value + 1;
                if (length > 0)
                {
                    // This read also stores the block in RamBuffer under (SP3, length).
                    error = ReadMemory((UInt32)sp3_value, length, out buffer);
                    for (int i = buffer.Length - 1; i >= 0; i--)
                    {
                        // Entries run from the highest address down, each formatted as at least
                        // two upper-case hex digits.
                        spbInfo.Add("0x" + Convert.ToString(buffer[i], 16).PadLeft(2, '0').ToUpper());
                    }
                }
            }
            // Empty when the SP3 symbol is not found or SPB is below SP3.
            return spbInfo;
        }
        #endregion
    }
}
