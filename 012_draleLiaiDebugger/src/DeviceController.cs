/*
 * Controls a chip debugging probe through one Comm channel per supported device type; the channels
 * are built once for the whole process and picked by CurrentDevice.Type. Every command fills a
 * request dictionary keyed by field name, sends it, and treats a device status of 0xf4 as success.
 * All state shared between calls lives in the DeviceResource: metadata, run state, breakpoints,
 * stack frames and cached register reads. It is read and written by the caller's thread, by
 * download worker threads and by stop-report threads. Expected order: SetDebugger, OpenDevice,
 * StoreMetadata, then downloads and run control. Run commands return at once; the stop arrives
 * through ChipRunStopped, and OnChipRunStoppedProcess may run the chip again unseen until the PC
 * reaches a source line before it reports through EngineCallbackWhenStop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommunicationDLL;
using System.IO;
using IcdProc;
using System.Threading;
using System.Windows.Forms;

namespace draleLia.iDebugger
{
    /// <summary>
    /// Instances keep their own DeviceResource, device and debugger references but share the static
    /// Comm channels. So two controllers using the same device type talk through the same Comm
    /// object.
    /// </summary>
    public class DeviceController
    {
        /// <summary>
        /// Every method reads the resource through this field. Replacing it through CurrentResource
        /// while a worker or stop thread is active changes what that thread reads on its next
        /// access.
        /// </summary>
        private DeviceResource current_resource = null;
        private DeviceManager my_device_manager = null;
        /// <summary>
        /// Null until SetDebugger is called. Symbol lookups, breakpoint matching and every
        /// EngineCallbackWhenStop dereference it.
        /// </summary>
        private DebugProcessControl my_debugger_manager = null;
        /// <summary>
        /// One field shared by the method that shows the progress window and the worker thread that
        /// updates it. Each download method assigns it before starting its thread, so the worker
        /// always sees the window of the operation that started it.
        /// </summary>
        private IProgress progress_form = null;
        
        /// <summary>
        /// Set by ShakeHand and OpenDevice and cleared by CloseDevice. StartQueryStop and
        /// StopQueryStop dereference it without a null check.
        /// </summary>
        private ICommDevice comm_device = null;
        /// <summary>
        /// Filled once by the static constructor, keyed by device type. Every command indexes it
        /// with CurrentDevice.Type, so a type missing from the supported list throws
        /// KeyNotFoundException on the first command.
        /// </summary>
        private static Dictionary<int , Comm> comm_objects = null;

        /// <summary>
        /// Comes from the ProgressCallback metadata entry. When it is set, each progress operation
        /// uses a ProgressBar wired to it instead of a ProgressForm.
        /// </summary>
        private OnProgressCallback progress_callback = null;

        /// <summary>
        /// Assigned to ChipRunStopped in OpenDevice and registered with the Comm for the opened
        /// device type. It is the entry point for every stop report from the chip.
        /// </summary>
        public Comm.CallBack ChipRunStopCallback;

        /// <summary>
        /// Holds only the most recently started stop-report thread; earlier ones are not kept.
        /// </summary>
        private Thread stopped_thread;
        /// <summary>
        /// Taken around each OnChipRunStoppedProcess call so that stop reports are handled one at a
        /// time.
        /// </summary>
        private readonly object stop_handler_order = new object();
        /// <summary>
        /// Within this class it is taken only around the engine callbacks in
        /// OnChipRunStoppedProcess. The async stop, reset, assembly-step and ExitSpecialRunning
        /// paths call back without it.
        /// </summary>
        public object CallbackLockObject = new object();
		/// <summary>
		/// Virtual, so a subclass can supply the resource; OnAsyncResetProcess reads the breakpoint
		/// pool through this property while the rest of the class uses the field.
		/// </summary>
		public virtual DeviceResource CurrentResource
        {
            get { return current_resource; }
            set { current_resource = value; }
        }

		/// <summary>
		/// Starts with an empty resource and a fresh device manager; the debugger manager and the
		/// open device are supplied later by SetDebugger and OpenDevice.
		/// </summary>
		public DeviceController()
		{
            current_resource = new DeviceResource();
            my_device_manager = new DeviceManager();
		}

        /// <summary>
        /// Runs once per process before first use. For each type in D_SupportDevices it builds a
        /// Comm that loads "&lt;type&gt;.prot" from the Prot folder beside the assembly; type 5
        /// would load Prot\5.prot. It then registers the six IcdProc handlers under ids 1 to 6 and
        /// calls Initial. A repeated type in the list makes Dictionary.Add throw. An exception here
        /// becomes a TypeInitializationException that leaves the class unusable.
        /// </summary>
        static DeviceController()
        {
            comm_objects = null;
            comm_objects = new Dictionary<int, Comm>();

            string prot_path = Path.Combine(Utils.GetAssemblyPath(), "Prot");
            int device_type;
            Comm comm;
            string prot_name;
            foreach(var device in Debug_Constant.D_SupportDevices)
            {
                device_type = device;
                comm = new Comm();
                prot_name = device_type.ToString() + ".prot";
                comm.RegProtocol(Path.Combine(prot_path, prot_name));
                comm.RegProc(1, IcdProc.IcdProc.proc_download_hex);
                comm.RegProc(2, IcdProc.IcdProc.proc_download_hex_end);
                comm.RegProc(3, IcdProc.IcdProc.proc_lib_funcs);
                comm.RegProc(4, IcdProc.IcdProc.proc_download_eeprom);
                comm.RegProc(5, IcdProc.IcdProc.proc_read_check);
                comm.RegProc(6, IcdProc.IcdProc.proc_read_check_recive);
                comm.Initial();

                comm_objects.Add(device, comm);
            }
        }

        public virtual void Clear()
        {
        }

        /// <summary>
        /// A null ChipName value from GetMetadata makes ToString throw NullReferenceException.
        /// </summary>
        public virtual void StoreChipName(WeldeLia.Metadata metadata)
        {
            object metadata_key_value = null;
            metadata.GetMetadata("ChipName", out metadata_key_value);
            current_resource.ChipName = metadata_key_value.ToString();
        }

        /// <summary>
        /// Copies each metadata entry into the resource with hard casts. A missing entry or a value
        /// boxed as another type throws partway, and the fields assigned before that point keep
        /// their new values. The timing window lookup indexes by CurrentDevice.Type, so
        /// CurrentDevice must already be set, as OpenDevice does.
        /// </summary>
        public virtual void StoreMetadata(WeldeLia.Metadata metadata)
        {
            object metadata_key_value = null;
            Dictionary<int, string> chip_info = null;
            Dictionary<int, Tuple<int, int>> timing_adds = null;
            string[] debug_bit;

            metadata.GetMetadata("RomSize", out metadata_key_value);
            current_resource.RomSize = (int)metadata_key_value;

            metadata.GetMetadata("RamSize", out metadata_key_value);
            // The value is boxed as uint; unboxing it straight to int would throw
            // InvalidCastException, hence the unbox to uint first.
            current_resource.RamSize = (int)(uint)metadata_key_value;

            metadata.GetMetadata("ChipInfo", out metadata_key_value);
            chip_info = metadata_key_value as Dictionary<int, string>;
            // Rebuilt from scratch on each call; each string is turned into bytes by
            // Utils.ConvertToBytes. CompareChipInfo, SetChipInfo and SelectChipType all read the
            // entry for the current device type.
            current_resource.ChipInfo = new Dictionary<int, byte[]>();
            foreach (var info in chip_info)
            {
                current_resource.ChipInfo[info.Key] = Utils.ConvertToBytes(info.Value);
            }

            metadata.GetMetadata("TimingFile", out metadata_key_value);
            current_resource.TimingInfos.TimingFile = metadata_key_value as Dictionary<int, string>;

            metadata.GetMetadata("TimingAddress", out metadata_key_value);
            timing_adds = metadata_key_value as Dictionary<int, Tuple<int, int>>;
            // Only the current device's window is copied: Item1 becomes the start and Item2 the
            // end address. DownloadTimingThreadProcess sends both and derives ROM SIZE from the
            // end. A type with no entry throws KeyNotFoundException.
            current_resource.TimingInfos.StartAddress[current_resource.CurrentDevice.Type] = timing_adds[current_resource.CurrentDevice.Type].Item1;
            current_resource.TimingInfos.EndAddress[current_resource.CurrentDevice.Type] = timing_adds[current_resource.CurrentDevice.Type].Item2;

            metadata.GetMetadata("FirmwareFile", out metadata_key_value);
            current_resource.FirmwareInfos.FirmwareFile = metadata_key_value.ToString();

            metadata.GetMetadata("FirmVersion", out metadata_key_value);
            current_resource.FirmwareInfos.FirmVersionDict = (Dictionary<int, int>)metadata_key_value;

            metadata.GetMetadata("EEPRomAddr", out metadata_key_value);
            current_resource.EEPInfo.EEPAddress = (int)metadata_key_value;

            metadata.GetMetadata("EEPRomType", out metadata_key_value);
            current_resource.EEPInfo.EEPType = (int)metadata_key_value;

            metadata.GetMetadata("EEPRomSize", out metadata_key_value);
            // With EEPType 1 the stored size is doubled: 128 becomes 256.
            // DownloadEEPRomThreadProcess then sends EEPAddress + EEPSize as the end address.
            if(current_resource.EEPInfo.EEPType == 1)
            {
                current_resource.EEPInfo.EEPSize = (int)metadata_key_value * 2;
            }
            else
            {
                current_resource.EEPInfo.EEPSize = (int)metadata_key_value;
            }

            metadata.GetMetadata("HexFile", out metadata_key_value);
            current_resource.HexFile = metadata_key_value.ToString();

            metadata.GetMetadata("ConfigWord", out metadata_key_value);
            // These bytes are what DownloadConfigWord sends and what IsDebugEnable inspects in
            // two-byte words.
            current_resource.ConfigWord = Utils.ConvertToBytes(metadata_key_value.ToString());

            metadata.GetMetadata("ConditionBreakpoint", out metadata_key_value);
            current_resource.ConditionBreakpoint = metadata_key_value.ToString();

            metadata.GetMetadata("DebugInterrupt", out metadata_key_value);
            current_resource.DebugInterrupt = (bool)metadata_key_value;

            metadata.GetMetadata("VerifyAfterDownload", out metadata_key_value);
            current_resource.VerifyAfterDownload = (bool)metadata_key_value;

            metadata.GetMetadata("BreakpointCount", out metadata_key_value);
            current_resource.MaxBreakpointCount = (int)metadata_key_value;

            metadata.GetMetadata("DebugBit", out metadata_key_value);
            // Expected as "word;bit": "2;5" gives (2, 5), which IsDebugEnable reads as bit 5 of
            // word 2. An empty string leaves DebugBit as it was. A non-numeric part makes
            // int.Parse throw, and an entry without a semicolon throws IndexOutOfRangeException.
            if (metadata_key_value.ToString() != "")
            {
                debug_bit = metadata_key_value.ToString().Split(';');
                current_resource.DebugBit = new Tuple<int, int>(int.Parse(debug_bit[0]), int.Parse(debug_bit[1]));
            }
            
            metadata.GetMetadata("SFRRange", out metadata_key_value);
            // A list of (start, length) pairs that GetSFRInfo reads on every refresh; a null list
            // makes it skip the reads.
            current_resource.SFRRanges = (List<Tuple<int, int>>)metadata_key_value;

            metadata.GetMetadata("OperationSetting", out metadata_key_value);
            // Unboxed as byte; SetOperation sends it to the device unchanged.
            current_resource.OperationSetting = (byte)metadata_key_value;

            metadata.GetMetadata("InstBits", out metadata_key_value);
            // Empty leaves InstBits unchanged; otherwise it must parse as an int.
            if (metadata_key_value.ToString() != "")
            {
                current_resource.InstBits = int.Parse(metadata_key_value.ToString());
            }

            metadata.GetMetadata("SkipDownloadHex", out metadata_key_value);
            current_resource.SkipDownloadHex = ((int)metadata_key_value == 2); //2表示升级固件成功后，跳过下载程序步骤！

            // Optional; a null or missing value makes later progress operations fall back to
            // ProgressForm.
            metadata.GetMetadata("ProgressCallback", out metadata_key_value);
            if (metadata_key_value != null)
            {
                progress_callback = metadata_key_value as OnProgressCallback;
            }
            else
            {
                progress_callback = null;
            }
        }

        /// <summary>
        /// A word index of -1 skips the check and reports debugging as enabled. Otherwise the two
        /// bytes of word Item1 are at ConfigWord[2*Item1] and [2*Item1+1]. They are placed reversed
        /// so that BitConverter.ToInt16 on a little-endian host reads ConfigWord[2*Item1] as the
        /// high byte.
        /// </summary>
        public virtual bool IsDebugEnable()
        {
            if (current_resource.DebugBit.Item1 == -1) return true;
            byte[] word = new byte[2];
            word[0] = current_resource.ConfigWord[current_resource.DebugBit.Item1 * 2 + 1];
            word[1] = current_resource.ConfigWord[current_resource.DebugBit.Item1 * 2];
            int int_word = BitConverter.ToInt16(word, 0);
            // Shifts bit Item2 up to bit 15, keeps 16 bits, then moves it down to bit 0. DebugBit
            // (1, 3) with ConfigWord[2]=0x00 and [3]=0x08 gives 0x0008, then 0x8000 after the
            // shift, then 1, so the method returns false. The mask also removes sign extension
            // when ToInt16 gives a negative value.
            int bit = ((int_word << (15 - current_resource.DebugBit.Item2)) & 65535) >> 15;
            if (bit == 0)
            {
                return true;
            }
            else
            { 
                return false;
            }
        }

        /// <summary>
        /// Reports false during special running even though a hidden run or step may be under way,
        /// so callers see only runs they started.
        /// </summary>
        public virtual bool IsChipRunning()
        {
            if (current_resource.CurrentRunState == DeviceResource.RunState.RS_Null || current_resource.SpecialRunning)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Full once Count reaches the limit: with a limit of 4 and 4 breakpoints in the pool, this
        /// returns true. Special running applies the same comparison, inverted, to decide whether a
        /// temporary breakpoint still fits.
        /// </summary>
        public virtual bool IsBreakpointPoolFull()
        {
            if (current_resource.BreakpointPool.Count >= current_resource.MaxBreakpointCount)
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// The hex, EEPROM and read-back worker loops poll this flag between chunks. Each of those
        /// operations clears it before starting its thread.
        /// </summary>
        public virtual void SetUserCancelFlag(bool flag)
        {
            current_resource.UserCancelFlag = flag;
        }

        /// <summary>
        /// Must be called before any path that reaches EngineCallbackWhenStop, a stack refresh or
        /// special running.
        /// </summary>
        public virtual void SetDebugger(DebugProcessControl debugger)
        {
            my_debugger_manager = debugger;
        }

        /// <summary>
        /// Drops every cached register read; GetSFRInfo's stack-pointer lookup then sees only
        /// ranges read after this call.
        /// </summary>
        public virtual void ClearRamBuffer()
        {
            current_resource.RamBuffer.Clear();
        }

        /// <summary>
        /// Takes the PC, previous PC, A and B registers and the stopwatch from a device reply, so
        /// all five keys must be present or a KeyNotFoundException is thrown. CurrnetStackPC is
        /// reset to match the new CurrentPC.
        /// </summary>
        public virtual void RestoreDeviceInfo(Dictionary<string, Comm.ParaVal> paras)
        {
            current_resource.CurrentPC = paras["当前PC"].ToInt();
            current_resource.LastPC = paras["上一PC"].ToInt();
            current_resource.AReg = paras["A寄存器"].ToInt();
            current_resource.BReg = paras["B寄存器"].ToInt();
            current_resource.StopWatch = paras["StopWatch"].ToInt();
            current_resource.CurrnetStackPC = current_resource.CurrentPC;
        }

        /// <summary>
        /// Byte 4 is checked apart from bytes 0 to 3, 5 and 6. A difference in any of those six
        /// returns 1, even if byte 4 also differs. A difference only in byte 4 returns 2, and full
        /// agreement returns 0; bytes past index 6 are ignored. UpdateTiming downloads timing on 1
        /// and only rewrites chip info on 2.
        /// </summary>
        public virtual int CompareChipInfo(byte[] current_info)
        {
            int[] check = new int[] { 0, 1, 2, 3, 5, 6 };
            byte[] info = current_resource.ChipInfo[current_resource.CurrentDevice.Type];
            foreach (var i in check)
            {
                if (info[i] != current_info[i])
                {
                    return 1;
                }
            }
            if (info[4] != current_info[4])
            {
                return 2;
            }

            return 0;
        }

        /// <summary>
        /// Sets AlreadyStopped before forwarding, so a stop report that arrives later for the same
        /// run ends early in OnChipRunStoppedProcess. SendRunCommand and AsmStepIn clear it again
        /// when they start a new run.
        /// </summary>
        public virtual void EngineCallbackWhenStop(int state, int[] para)
        {
            current_resource.AlreadyStopped = true;
            my_debugger_manager.DebugCallback(state, para);
        }

        /// <summary>
        /// Runs on the thread started by VirtualRefresh. It does no device traffic; after 50 ms it
        /// raises the same code and parameters as a successful stop.
        /// </summary>
        public virtual void OnVirtualRefreshThread()
        {
            Thread.Sleep(50);

            int[] para;
            para = new int[] { 0, 0 };
            EngineCallbackWhenStop(536870913, para);
        }

        /// <summary>
        /// Runs on the thread started by AsyncStop. Assembly steps and DebugType 2 report the stop
        /// wherever the PC lands. Other stops may be carried on to a source line through special
        /// running.
        /// </summary>
        public virtual void OnAsyncStopProcess()
        {
            bool need_auto_step_out = true;
            if (current_resource.DebugType == 2 
                || current_resource.CurrentRunState == DeviceResource.RunState.RS_AsmStepOver
                || current_resource.CurrentRunState == DeviceResource.RunState.RS_AsmStepIn)
            {
                need_auto_step_out = false;
            }
            // The state stays RS_Stopping through any hidden run started below, because Run,
            // StepOut and CStepOver leave the state alone while SpecialRunning is set.
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Stopping;

            int[] para;
            // A failed stop is reported with code 536870912 and {-1, ret}, not with the 536870913
            // code that the other outcomes here use.
            int ret = Stop();
            if (ret != 0)
            {
                para = new int[] { -1, ret };
                EngineCallbackWhenStop(536870912, para);
                current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                return;
            }

            // Stack and SFR data are read only after the stop has restored the registers; a
            // refresh failure is reported as {0, 131328}.
            ret = RefreshCurrentInfo();
            if (ret != 0)
            {
                para = new int[] { 0, 131328};
                EngineCallbackWhenStop(536870913, para);
                current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                return;
            }

            // Hidden running starts only when the PC has no source line and MatchBreakpoint, given
            // a code breakpoint at that PC, returns something other than 65792.
            if (need_auto_step_out && !my_debugger_manager.IsPCHasLineNumber(current_resource.CurrentPC))
            {
                WeldeLia.BreakpointInfo self_breakpoint = new WeldeLia.BreakpointInfo();
                self_breakpoint.Address = current_resource.CurrentPC;
                self_breakpoint.Type = WeldeLia.BreakpointInfo.BreakpointType.CodeAddress;
                WeldeLia.BreakpointInfo match_breakpoint;
                if (my_debugger_manager.MatchBreakpoint(self_breakpoint, false, out match_breakpoint) != 65792)
                {
                    // SpecialRunning is set before a case is chosen. Every failing branch calls
                    // ExitSpecialRunning, which clears it and reports the stop. Every branch that
                    // sets the chip running returns without a callback and leaves the rest to
                    // OnChipRunStoppedProcess.
                    current_resource.SpecialRunning = true;

                    // Cases are tried in this order: interrupt entry when DebugInterrupt is on,
                    // then step out, then a free breakpoint slot, then borrowing a pool slot when
                    // the limit is at least 8, and finally a C step-over across the current
                    // section.
                    int special_case = 0;

                    //检查是否是中断入口
                    if (current_resource.DebugInterrupt && IsInterruptEntry())
                    {
                        special_case = 0;
                    }
                    //检查当前堆栈中的最后一个源码级函数是否超过1个step len的区域，如果超过（通常为被调函数，也可为main函数），则调用之
                    else if (current_resource.CanStepOut)
                    {
                        special_case = 1;
                    }
                    //在同源代码行中加入临时断点
                    else if (current_resource.MaxBreakpointCount > current_resource.BreakpointPool.Count)
                    {
                        special_case = 2;
                    }
                    //在同源代码行中取掉已有的断点
                    else if (current_resource.MaxBreakpointCount >= 8)
                    {
                        special_case = 3;
                    }
                    //通过单步越过本区域
                    else
                    {
                        special_case = 4;
                    }

                    if (special_case == 0)
                    {
                        current_resource.TempBreakpoint = null;
                        current_resource.RentBreakpoint = null;
                        // Steps synchronously in assembly until AsmStepToInterrupt stops
                        // repeating. The step and refresh results are not checked, and
                        // ExitSpecialRunning reports the stop in every outcome.
                        AsmStepToInterrupt();
                        RefreshCurrentInfo();
                        ExitSpecialRunning();
                    }
                    else if (special_case == 1)
                    {
                        current_resource.TempBreakpoint = null;
                        current_resource.RentBreakpoint = null;
                        // StepOut returns once the device accepts the command; the stop is handled
                        // later in OnChipRunStoppedProcess with SpecialRunning still set.
                        ret = StepOut();
                        if (ret != 0)
                        {
                            ExitSpecialRunning();
                        }         
                    }
                    else if (special_case == 2)
                    {
                        current_resource.RentBreakpoint = null;

                        int depth;
                        LineNumber line_info;
                        // Gives the depth of the nearest stack frame with a source line; its
                        // address is where the temporary breakpoint goes.
                        ret = my_debugger_manager.GetLastStackHasLineNumber(out depth, out line_info);
                        if (ret != 0)
                        {
                            ExitSpecialRunning();
                            return;
                        }
                        current_resource.TempBreakpoint = new WeldeLia.BreakpointInfo();

                        // GetStackValue stores N stack frames at indexes 0 to N-1 with Deep N-i,
                        // and the current frame last with Deep 0. So Length-1-depth is the frame
                        // whose Deep equals depth. With 3 frames plus the current one (Length 4)
                        // and depth 1, the index is 2 and that frame's Deep is 3-2=1.
                        int index = current_resource.StackInfo.Length - 1 - depth;
                        int add = current_resource.StackInfo[index].Address;

                        current_resource.TempBreakpoint.Address = add;
                        // The temporary breakpoint goes only to the device, not into
                        // BreakpointPool, so pool counts and reset re-arming never see it. The
                        // cleanup after the hidden run deletes it.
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
                        }
                    }
                    else if (special_case == 3)
                    {
                        int depth;
                        LineNumber line_info;
                        ret = my_debugger_manager.GetLastStackHasLineNumber(out depth, out line_info);
                        if (ret != 0)
                        {
                            ExitSpecialRunning();
                            return;
                        }

                        // Reached only when the pool holds at least MaxBreakpointCount (here at
                        // least 8) entries, so index 0 exists. That breakpoint is cleared on the
                        // device but stays in the pool, and RentBreakpoint lets the cleanup set it
                        // again.
                        current_resource.RentBreakpoint = current_resource.BreakpointPool[0];
                        ret = DeleteBreakpoint(current_resource.RentBreakpoint);
                        if (ret != 0)
                        {
                            ExitSpecialRunning();
                            return;
                        }

                        current_resource.TempBreakpoint = new WeldeLia.BreakpointInfo();
                        int index = current_resource.StackInfo.Length - 1 - depth;
                        int add = current_resource.StackInfo[index].Address;
                        current_resource.TempBreakpoint.Address = add;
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
                        }
                    }
                    else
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
                        int pc_begin = section.Address;
                        // The end address is Address + Size/2 - 1: a section at 0x100 with Size 8
                        // gives 0x100 + 4 - 1 = 0x103. CStepOver also saves this range as
                        // StepRange.
                        int pc_end = section.Address + section.Size / 2 - 1;
                        ret = CStepOver(pc_begin, pc_end);
                        if (ret != 0)
                        {
                            ExitSpecialRunning();
                        }
                    }  
                    // At this point every case has either reported through ExitSpecialRunning or
                    // left the chip running with its stop still to come.
                    return;
                }
            }

            // Reached when no hidden run is needed: the PC has a source line, MatchBreakpoint
            // returned 65792, or auto step-out is off. Any temporary breakpoint is removed and any
            // borrowed one is set again, and the results of those device calls are not checked.
            if (current_resource.SpecialRunning)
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

            para = new int[] { 0, 0 };
            // Stopped before the engine hears of it, so what it reads on the callback is served.
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
            EngineCallbackWhenStop(536870913, para);
        }

        /// <summary>
        /// Runs on the thread started by AsyncReset. After the reset it re-arms the device: the
        /// condition breakpoint, then every pool breakpoint, then a refresh. Every outcome is
        /// reported with code 536870912: {-1, ret} for a failed reset, {0, 65794} for breakpoint
        /// failures, {0, 131328} for a failed refresh. Reset itself already sets RS_Null on
        /// success.
        /// </summary>
        public virtual void OnAsyncResetProcess()
        {
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Reset;

            int[] para;
            int ret = Reset();
            if (ret != 0)
            {
                para = new int[] { -1, ret };
                EngineCallbackWhenStop(536870912, para);
                current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                return;
            }

            // An empty string skips the condition breakpoint; otherwise it is converted with
            // Utils.ConvertToBytes, as ConfigWord is.
            if (current_resource.ConditionBreakpoint != "")
            {
                byte[] condition = Utils.ConvertToBytes(current_resource.ConditionBreakpoint);
                ret = SetConditionBreakpoint(condition);
                if (ret != 0)
                {
                    para = new int[] { 0, 65794 };
                    EngineCallbackWhenStop(536870912, para);
                    current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                   return;
                }               
            }

            foreach (var breakpoint in CurrentResource.BreakpointPool)
            {
                ret = SetBreakpoint(breakpoint);
                if (ret != 0)
                {
                    para = new int[] { 0, 65794 };
                    EngineCallbackWhenStop(536870912, para);
                    current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                    return;
                }
            }

            ret = RefreshCurrentInfo();
            if (ret != 0)
            {
                para = new int[] { 0, 131328 };
                EngineCallbackWhenStop(536870912, para);
                current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                return;
            }

            para = new int[] { 0, 0 };
            // Stopped before the engine hears of it, so what it reads on the callback is served.
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
            EngineCallbackWhenStop(536870912, para);
        }

        /// <summary>
        /// Runs on a stop-report thread, one report at a time. The stop-upload request goes to the
        /// device by AsynSend before any other check, so duplicate reports are also acknowledged.
        /// </summary>
        public virtual void OnChipRunStoppedProcess(object data)
        {
            if (current_resource.SetBreakpointWhenRuningFlag)
            {
                current_resource.SetBreakpointWhenRuningFlag = false;
            }

            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("上传芯片运行停止信息"));
            comm_objects[current_resource.CurrentDevice.Type].AsynSend(ref request);

            Dictionary<string, Comm.ParaVal> paras = data as Dictionary<string, Comm.ParaVal>;

            // Set by EngineCallbackWhenStop. A run that was already reported, for example through
            // AsyncStop, ends here without touching state.
            if (current_resource.AlreadyStopped) return;

            int ret = paras["设备状态"].ToInt();
            
            // Any status other than 0xf4 (244) is passed to the engine raw as {-1, status},
            // without the ConvertDeviceErrorToDebuggerError mapping the command methods use.
            if (ret != 0xf4)
            {
                current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
                lock (CallbackLockObject)
                {
                    EngineCallbackWhenStop(536870913, new int[] { -1, ret});
                }
                return;
            }

            // Registers come from the report itself; RefreshCurrentInfo then reads stack and SFRs
            // using the new CurrentPC, and its result is not checked here.
            RestoreDeviceInfo(paras);

            RefreshCurrentInfo();

            // Only C-level steps and hidden runs get the source-line handling. A plain Run,
            // StepOut or AsmStepOver report goes straight to RS_Null and the callback.
            if (current_resource.CurrentRunState == DeviceResource.RunState.RS_CStepIn
                || current_resource.CurrentRunState == DeviceResource.RunState.RS_CStepOver
                || current_resource.SpecialRunning
                )
            {
                // Same decision as in OnAsyncStopProcess: with no source line at the PC and no
                // 65792 match, another hidden run starts, and its own stop report comes back
                // through this method.
                if (!my_debugger_manager.IsPCHasLineNumber(current_resource.CurrentPC))
                {
                    WeldeLia.BreakpointInfo self_breakpoint = new WeldeLia.BreakpointInfo();
                    self_breakpoint.Address = current_resource.CurrentPC;
                    self_breakpoint.Type = WeldeLia.BreakpointInfo.BreakpointType.CodeAddress;
                    WeldeLia.BreakpointInfo match_breakpoint;
                    if (my_debugger_manager.MatchBreakpoint(self_breakpoint, false, out match_breakpoint) != 65792)
                    {
                        current_resource.SpecialRunning = true;

                        int special_case = 0;

                        //检查是否是中断入口
                        if (current_resource.DebugInterrupt && IsInterruptEntry())
                        {
                            special_case = 0;
                        }
                        //检查当前堆栈中的最后一个源码级函数是否超过1个step len的区域，如果超过（通常为被调函数，也可为main函数），则调用之
                        else if (current_resource.CanStepOut)
                        {
                            special_case = 1;
                        }
                        //在同源代码行中加入临时断点
                        else if (current_resource.MaxBreakpointCount > current_resource.BreakpointPool.Count)
                        {
                            special_case = 2;
                        }
                        //在同源代码行中取掉已有的断点
                        else if (current_resource.MaxBreakpointCount >= 8)
                        {
                            special_case = 3;
                        }
                        //通过单步越过本区域
                        else
                        {
                            special_case = 4;
                        }

                        if (special_case == 0)
                        {
                            current_resource.TempBreakpoint = null;
                            current_resource.RentBreakpoint = null;
                            AsmStepToInterrupt();
                            RefreshCurrentInfo();
                            ExitSpecialRunning();
                        }
                        else if (special_case == 1)
                        {
                            current_resource.TempBreakpoint = null;
                            current_resource.RentBreakpoint = null;
                            ret = StepOut();
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                            }         
                        }
                        else if (special_case == 2)
                        {
                            current_resource.RentBreakpoint = null;

                            int depth;
                            LineNumber line_info;
                            ret = my_debugger_manager.GetLastStackHasLineNumber(out depth, out line_info);
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }
                            current_resource.TempBreakpoint = new WeldeLia.BreakpointInfo();

                            int index = current_resource.StackInfo.Length - 1 - depth;
                            int add = current_resource.StackInfo[index].Address;

                            current_resource.TempBreakpoint.Address = add;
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
                            }
                        }
                        else if (special_case == 3)
                        {
                            int depth;
                            LineNumber line_info;
                            ret = my_debugger_manager.GetLastStackHasLineNumber(out depth, out line_info);
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }

                            current_resource.RentBreakpoint = current_resource.BreakpointPool[0];
                            ret = DeleteBreakpoint(current_resource.RentBreakpoint);
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                                return;
                            }

                            current_resource.TempBreakpoint = new WeldeLia.BreakpointInfo();
                            int index = current_resource.StackInfo.Length - 1 - depth;
                            int add = current_resource.StackInfo[index].Address;
                            current_resource.TempBreakpoint.Address = add;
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
                            }
                        }
                        else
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
                            int pc_begin = section.Address;
                            int pc_end = section.Address + section.Size / 2 - 1;
                            ret = CStepOver(pc_begin, pc_end);
                            if (ret != 0)
                            {
                                ExitSpecialRunning();
                            }
                        }  
                        return;
                    }
                    // MatchBreakpoint returned 65792, so the hidden run ends here and its
                    // temporary and borrowed breakpoints are put back.
                    if (current_resource.SpecialRunning)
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
                }
                else
                {
                    // The PC has a source line. Ending a hidden run restores breakpoints first,
                    // because a repeated step below must run with the user's breakpoints in place.
                    if (current_resource.SpecialRunning)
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

                        // If the PC is still inside the saved step range while a C step is in
                        // progress, the same step is sent again and nothing is reported. With
                        // range (0x100, 0x103), a stop at 0x102 repeats the step. SpecialRunning
                        // stays set, so the next report comes back here.
                        if (current_resource.StepRange != null)
                        {
                            if (
                                current_resource.CurrentPC >= current_resource.StepRange.Item1
                                && current_resource.CurrentPC <= current_resource.StepRange.Item2
                                )
                            {
                                if (current_resource.CurrentRunState == DeviceResource.RunState.RS_CStepIn)
                                {
                                    CStepIn(current_resource.StepRange.Item1, current_resource.StepRange.Item2);
                                    return;
                                }
                                else if (current_resource.CurrentRunState == DeviceResource.RunState.RS_CStepOver)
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

            // The run state is cleared before the callback so the engine reads an idle resource.
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
            lock (CallbackLockObject)
            {
                EngineCallbackWhenStop(536870913, new int[] { 0, 0 });
            }
        }

        /// <summary>
        /// Ends a hidden run and reports it as an ordinary stop with {0, 0}. The failing command's
        /// return code that led here is not passed on.
        /// </summary>
        public virtual void ExitSpecialRunning()
        {
            current_resource.SpecialRunning = false;
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
            EngineCallbackWhenStop(536870913, new int[] { 0, 0 });
        }

        /// <summary>
        /// Matches by section name prefix "INT_ENTRY", using the culture-sensitive, case-sensitive
        /// StartsWith(string).
        /// </summary>
        public virtual bool IsInterruptEntry()
        {
            string sect_name;
            my_debugger_manager.GetSectionNameByPC(current_resource.CurrentPC, out sect_name);
            if (sect_name.StartsWith("INT_ENTRY"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs on the thread started by AsmStepIn and receives the step command's own reply. The
        /// registers come from that reply, so no ChipRunStopped report is waited for.
        /// </summary>
        public virtual void OnAsmStepInRunStoppedProcess(object data)
        {
            Dictionary<string, Comm.ParaVal> paras = data as Dictionary<string, Comm.ParaVal>;
            RestoreDeviceInfo(paras);
            RefreshCurrentInfo();
            current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
            EngineCallbackWhenStop(536870913, new int[] { 0, 0 });
        }
        
        /// <summary>
        /// Returns -1 only when an exception escapes. Nonzero codes from GetStackValue or
        /// GetSFRInfo still give 0. GetStackValue builds the current frame from CurrentPC, so
        /// registers must be restored first.
        /// </summary>
        public virtual int RefreshCurrentInfo()
        {
            try
            {
                GetStackValue();
                GetSFRInfo();
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Looks the type up by device name only.
        /// </summary>
        public QUAVONIXDeviceType GetDeviceType(WeldeLia.DeviceInfo device)
        {
            return my_device_manager.GetDeviceType(device.Name);
        }

        /// <summary>
        /// Returns null, not an empty array, when nothing is found. Index is the position in the
        /// list. Type stays -1 until OpenDevice builds a DeviceInfo carrying the real type.
        /// </summary>
        public virtual WeldeLia.DeviceInfo[] ResearchDevices()
        {
            DebugProcessControl.Instance.Logger.LogDebugMessage("ResearchDevices");

            String[] device_names = my_device_manager.GetDevices(1);
            DebugProcessControl.Instance.Logger.LogDebugMessage("device_names:");
            foreach (string str in device_names)
            {
                DebugProcessControl.Instance.Logger.LogDebugMessage(str);
            }
            if (device_names.Length == 0)
            {
                DebugProcessControl.Instance.Logger.LogDebugMessage("没有找到设备");
                return null;
            }

            WeldeLia.DeviceInfo[] devices = new WeldeLia.DeviceInfo[device_names.Length];
            for (int i = 0; i < device_names.Length; ++i)
            {
                WeldeLia.DeviceInfo device = new WeldeLia.DeviceInfo();
                device.Index = i;
                device.Name = device_names[i];
                device.Type = -1;
                devices[i] = device;
            }

            return devices;
        }

        /// <summary>
        /// Registers the named device with the Comm for device_type and sends the handshake,
        /// passing 500 as the first timeout where most commands pass Timeout.Infinite. Returns the
        /// hardware version on success, -1 when sending fails and the converted status otherwise.
        /// It sets neither CurrentDevice nor the stop callback.
        /// </summary>
        public virtual int ShakeHand(WeldeLia.DeviceInfo device, int device_type)
        {
            Dictionary<string, Comm.ParaVal> request;

            String[] device_names = my_device_manager.GetDevices(1);

            comm_device = my_device_manager.GetDevice(device.Name);

            comm_objects[device_type].RegDevice(comm_device);

            request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("PC端与设备握手"));
            request.Add("通信方式", Comm.ParaVal.GetParaVal(comm_device.GetStatus()));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[device_type].SynSend(ref request, ref response, 500, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            // 244 is the same success value that other methods write as 0xf4.
            if (response["设备状态"].ToInt() != 244)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            int hardware_ver = response["硬件版本"].ToInt();
            return hardware_ver;
        }

        /// <summary>
        /// Same handshake as ShakeHand. On success it records the firmware, FPGA and hardware
        /// versions and sets CurrentDevice, which selects the Comm for every later command. It then
        /// registers ChipRunStopped for stop reports. Returns 0 only when all of that has happened.
        /// </summary>
        public virtual int OpenDevice(WeldeLia.DeviceInfo device, int device_type)
        {
            Dictionary<string, Comm.ParaVal> request;

            String[] device_names = my_device_manager.GetDevices(1);

            comm_device = my_device_manager.GetDevice(device.Name);

            comm_objects[device_type].RegDevice(comm_device);

            request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("PC端与设备握手"));
            request.Add("通信方式", Comm.ParaVal.GetParaVal(comm_device.GetStatus()));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[device_type].SynSend(ref request, ref response, 500, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                DebugProcessControl.Instance.Logger.LogDebugMessage("握手失败");
                return -1;
            }

            if (response["设备状态"].ToInt() != 244)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            current_resource.FirmwareInfos.FirmwareVer = response["固件版本"].ToInt();
            current_resource.FirmwareInfos.FPGAVer = response["FPGA版本"].ToInt();
            current_resource.FirmwareInfos.HardwareVer = response["硬件版本"].ToInt();

            WeldeLia.DeviceInfo info = new WeldeLia.DeviceInfo();
            info.Name = device.Name;
            info.Index = device.Index;
            info.Type = device_type;
            current_resource.CurrentDevice = info;

            ChipRunStopCallback = this.ChipRunStopped;
            comm_objects[device_type].RegCallback(ChipRunStopCallback);

            return 0;
        }

        /// <summary>
        /// Repeated calls do nothing further. CurrentDevice is left set, which lets Rehand find and
        /// reopen the same device by name.
        /// </summary>
        public virtual int CloseDevice()
        {
            if (comm_device != null)
            {
                comm_device.Close();
                comm_device = null;
            }

            return 0;
        }

        /// <summary>
        /// Checks only that the firmware file exists and sends nothing; 197120 is the same code
        /// UpdateTiming returns for a missing timing file.
        /// </summary>
        public virtual int UpdateFirmware()
        {
            if (!File.Exists(current_resource.FirmwareInfos.FirmwareFile))
            {
                return 197120;
            }

            return 0;
        }

        /// <summary>
        /// Returns -4 when no timing file is listed for the device type and 197120 when the file is
        /// missing. It then reads the chip info from the device and compares it with the metadata
        /// to decide the work.
        /// </summary>
        public virtual int UpdateTiming()
        {
            if (!current_resource.TimingInfos.TimingFile.ContainsKey(current_resource.CurrentDevice.Type))
            {
                return -4;
            }
            if (!File.Exists(current_resource.TimingInfos.TimingFile[current_resource.CurrentDevice.Type]))
            {
                return 197120;
            }


            int ret = 0;

            byte[] chip_info;
            ret = ReadChipInfo(out chip_info);            
            if (ret != (int)ComErr.X_NO_ERROR)
            {
                return ret;
            }

            int result_compare_chipinfo = CompareChipInfo(chip_info);

            // Result 1 runs the full timing download on a worker thread while the modal progress
            // window blocks this thread.
            if (result_compare_chipinfo == 1)
            {
                if (progress_callback != null)
                {
                    progress_form = new ProgressBar("时序下载", false, this);
                    (progress_form as ProgressBar).SetCallback(progress_callback);
                }
                else
                { 
                    progress_form = new ProgressForm("时序下载", false, this);
                }

                Thread progress_thread = new Thread(DownloadTimingThreadProcess);
                progress_thread.Name = "Download timing thread";
                progress_thread.Start();

                // ShowDialog returns when the worker's final UpdateState closes the window. On OK
                // the chip info is written; otherwise the window's FinalResult is returned.
                if (progress_form.ShowDialog() == DialogResult.OK)
                {
                    ret = SetChipInfo();
                    if (ret != 0)
                    {
                        return ret;
                    }

                    // Device type 1539 gets an extra 2000 ms wait after the chip info write before
                    // UpdateTiming returns.
                    if (current_resource.CurrentDevice.Type == 1539)
                    {
                        Thread.Sleep(2000);
                    }
                }
                else
                {
                    return progress_form.FinalResult;
                }
            }
            else if (result_compare_chipinfo == 2)
            {
                ret = SetChipInfo();
                if (ret != 0)
                {
                    return ret;
                }
            }

            return 0;
        }

        /// <summary>
        /// Closes the device, lists devices and reopens the one named in CurrentDevice. It tries up
        /// to 10 times with 200 ms sleeps between tries: count goes from 1 to 11 on the tenth
        /// failure, which ends the loop with -1. An exception counts as a failed try.
        /// </summary>
        private int Rehand()
        {
            int count = 1;
            while (true)
            {
                try
                {
                    CloseDevice();

                    WeldeLia.DeviceInfo[] devices;
                    devices = ResearchDevices();
                    if (devices != null)
                    {
                        foreach (var device in devices)
                        {
                            if (device.Name == current_resource.CurrentDevice.Name)
                            {
                                if (OpenDevice(current_resource.CurrentDevice, current_resource.CurrentDevice.Type) == 0)
                                {
                                    return 0;
                                }
                            }
                        }
                    }

                    ++count;
                    if (count > 10)
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    ++count;
                    if (count > 10)
                    {
                        break;
                    }
                }
                Thread.Sleep(200);
            }

            return -1;
        }

        /// <summary>
        /// Worker thread for UpdateTiming. It ends every path with one UpdateState call, -1 for a
        /// send failure or a converted device status, which the progress window turns into its
        /// result.
        /// </summary>
        public virtual void DownloadTimingThreadProcess()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            Dictionary<string, Comm.ParaVal> response;
            // Types 1539 and 1540 get a start command, a 1.5 s pause and a reconnect through
            // Rehand before any timing data is sent.
            if (current_resource.CurrentDevice.Type == 1539
                || current_resource.CurrentDevice.Type == 1540)
            {
                request.Add("功能码", Comm.ParaVal.GetParaVal("时序下载开始"));                
                response = new Dictionary<string, Comm.ParaVal>();
                if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
                {
                    progress_form.UpdateState(-1, -1);
                    return;
                }

                Thread.Sleep(1500);

                if (Rehand() != 0)
                {
                    progress_form.UpdateState(-1, -1);
                    return;
                }
            }

            

            request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("时序下载"));
            request.Add("时序文件名", Comm.ParaVal.GetParaVal(current_resource.TimingInfos.TimingFile[current_resource.CurrentDevice.Type]));
            request.Add("区间开始地址", Comm.ParaVal.GetParaVal(current_resource.TimingInfos.StartAddress[current_resource.CurrentDevice.Type]));
            request.Add("区间结束地址", Comm.ParaVal.GetParaVal(current_resource.TimingInfos.EndAddress[current_resource.CurrentDevice.Type]));
            request.Add("填充数据", Comm.ParaVal.GetParaVal(0xff));
            // ROM SIZE is one past the end address: an end of 0x0FFF gives 0x1000.
            request.Add("ROM SIZE", Comm.ParaVal.GetParaVal(current_resource.TimingInfos.EndAddress[current_resource.CurrentDevice.Type] + 1));
            int progress;

            // The same request goes out on each pass. The loop continues only while the request
            // dictionary holds a 继续 entry, whose value becomes the percentage; otherwise it
            // reports 100 and leaves.
            while (true)
            {
                response = new Dictionary<string, Comm.ParaVal>();
                if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
                {
                    progress_form.UpdateState(-1, -1);
                    return;
                }

                if (response["设备状态"].ToInt() != 0xf4)
                {
                    progress_form.UpdateState(Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt()), -1);
                    return;
                }

                if (request.ContainsKey("继续"))
                {
                    progress = request["继续"].ToInt();
                    progress_form.UpdateState(197376, progress);
                }
                else
                {
                    progress_form.UpdateState(197376, 100);
                    break;
                }
            }

            request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("时序下载完毕"));
            request.Add("时序文件名", Comm.ParaVal.GetParaVal(current_resource.TimingInfos.TimingFile[current_resource.CurrentDevice.Type]));
            response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                progress_form.UpdateState(-1, -1);
                return;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                progress_form.UpdateState(Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt()), -1);
                return;
            }

            // Only the low 16 bits are compared: 0x0001ABCD and 0x0000ABCD match. A mismatch
            // reports 197378.
            uint ret1 = response["$HEX文件校验和"].ToUInt();
            uint ret2 = response["时序校验和"].ToUInt();
            if ((ret1 & 0xffff) != (ret2 & 0xffff))
            {
                progress_form.UpdateState(197378, -1);
                return;
            }

            progress_form.UpdateState(197377, -1);
        }
		
		/// <summary>
		/// Same pattern as the other progress operations: clear the cancel flag, start the worker,
		/// block in ShowDialog. Returns 0 on OK or the window's FinalResult.
		/// </summary>
		public virtual int DownloadHex()
		{	
            if (progress_callback != null)
            {
                progress_form = new ProgressBar("用户程序下载", true, this);
                (progress_form as ProgressBar).SetCallback(progress_callback);
            }
            else
            {
                progress_form = new ProgressForm("用户程序下载", true, this);
            }

            current_resource.UserCancelFlag = false;
            Thread progress_thread = new Thread(DownloadHexThreadProcess);
            progress_thread.Name = "Download hex thread";
            progress_thread.Start();

            if (progress_form.ShowDialog() == DialogResult.OK)
            {
                return 0;
            }
            else
            {
                return progress_form.FinalResult;
            }
		}

        /// <summary>
        /// Sends the hex file with ROM SIZE RomSize and fill 0x00, then a finishing command
        /// carrying 方式 1.
        /// </summary>
        public virtual void DownloadHexThreadProcess()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("用户程序下载"));
            request.Add("程序文件名", Comm.ParaVal.GetParaVal(current_resource.HexFile));
            request.Add("ROM SIZE", Comm.ParaVal.GetParaVal(current_resource.RomSize));
            request.Add("填充数据", Comm.ParaVal.GetParaVal(0x00));
            Dictionary<string, Comm.ParaVal> response;
            int progress;

            while (true)
            { 
                response = new Dictionary<string, Comm.ParaVal>();
                if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
                {
                    progress_form.UpdateState(-1, -1);
                    return;
                }

                if (response["设备状态"].ToInt() != 0xf4)
                {
                    progress_form.UpdateState(Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt()), -1);
                    return;
                }

                // Cancellation is seen only between chunks and only on a pass that continues; it
                // reports 196864 with 100.
                if (request.ContainsKey("继续"))
                {
                    if (current_resource.UserCancelFlag == true)
                    {
                        progress_form.UpdateState(196864, 100);
                        return;
                    }
                    progress = request["继续"].ToInt();
                    progress_form.UpdateState(197376, progress);
                }
                else
                {
                    progress_form.UpdateState(197376, 100);
                    break;
                }
            }

            request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("用户程序下载完毕"));
            request.Add("程序文件名", Comm.ParaVal.GetParaVal(current_resource.HexFile));
            request.Add("方式", Comm.ParaVal.GetParaVal(1));
            response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                progress_form.UpdateState(-1, -1);
                return;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                progress_form.UpdateState(Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt()), -1);
                return;
            }

            progress_form.UpdateState(197377, -1);
        }
		
		/// <summary>
		/// Same pattern as DownloadHex, running DownloadEEPRomThreadProcess.
		/// </summary>
		public virtual int DownloadEEPRom()
		{		
            if (progress_callback != null)
            {
                progress_form = new ProgressBar("EEPRom数据下载", true, this);
                (progress_form as ProgressBar).SetCallback(progress_callback);
            }
            else
            {
                progress_form = new ProgressForm("EEPRom数据下载", true, this);
            }

            current_resource.UserCancelFlag = false;
            Thread progress_thread = new Thread(DownloadEEPRomThreadProcess);
            progress_thread.Name = "Download eeprom thread";
            progress_thread.Start();

            if (progress_form.ShowDialog() == DialogResult.OK)
            {
                return 0;
            }
            else
            {
                return progress_form.FinalResult;
            }
		}

        /// <summary>
        /// The EEPROM range runs from EEPAddress to EEPAddress + EEPSize with fill 0xff; an address
        /// of 0x2100 and size 256 give an end of 0x2200. No finishing command follows the loop.
        /// </summary>
        public virtual void DownloadEEPRomThreadProcess()
        {
            try
            {
                Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
                request.Add("功能码", Comm.ParaVal.GetParaVal("下载EEPROM数据"));
                request.Add("程序文件名", Comm.ParaVal.GetParaVal(current_resource.HexFile));
                request.Add("EEPROM起始地址", Comm.ParaVal.GetParaVal(current_resource.EEPInfo.EEPAddress));
                request.Add("EEPROM结束地址", Comm.ParaVal.GetParaVal(current_resource.EEPInfo.EEPAddress + current_resource.EEPInfo.EEPSize));
                request.Add("填充数据", Comm.ParaVal.GetParaVal(0xff));
                int progress;
                uint ret;

                while (true)
                {
                    Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
                    ret = comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite);
                    if (ret != (uint)ComErr.X_NO_ERROR)
                    {
                        // A SynSend result of 8 is reported as completion (197377). Every other
                        // send error reports -1.
                        if (ret == 8)
                        {
                            progress_form.UpdateState(197377, -1);
                            return;
                        }
                        progress_form.UpdateState(-1,-1);
                        return;
                    }

                    if (response["设备状态"].ToInt() != 0xf4)
                    {
                        progress_form.UpdateState(Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt()), -1);
                        return;
                    }

                    if (request.ContainsKey("继续"))
                    {
                        if (current_resource.UserCancelFlag == true)
                        {
                            progress_form.UpdateState(196864, 100);
                            return;
                        }
                        progress = request["继续"].ToInt();
                        progress_form.UpdateState(197376, progress);
                    }
                    else
                    {
                        progress_form.UpdateState(197377, -1);
                        break;
                    }                    
                }
            }
            catch (Exception)
            {
                progress_form.UpdateState(-1, -1);
            }            
        }

        /// <summary>
        /// Same pattern as DownloadHex, running ReadRomThreadProcess.
        /// </summary>
        public virtual int ReadAndCheck()
        {
            if (progress_callback != null)
            {
                progress_form = new ProgressBar("读出校验", true, this);
                (progress_form as ProgressBar).SetCallback(progress_callback);
            }
            else
            {
                progress_form = new ProgressForm("读出校验", true, this);
            }

            current_resource.UserCancelFlag = false;
            Thread progress_thread = new Thread(ReadRomThreadProcess);
            progress_thread.Name = "Read Rom thread";
            progress_thread.Start();

            if (progress_form.ShowDialog() == DialogResult.OK)
            {               
                return 0;
            }
            else
            {
                return progress_form.FinalResult;
            }
        }

        /// <summary>
        /// Reads the chip back against the hex file with ROM SIZE RomSize, fill 0xff and 校验方式 1,
        /// then sends a closing command with the same mode.
        /// </summary>
        public virtual void ReadRomThreadProcess()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("读出"));
            request.Add("程序文件名", Comm.ParaVal.GetParaVal(current_resource.HexFile));
            request.Add("ROM SIZE", Comm.ParaVal.GetParaVal(current_resource.RomSize));
            request.Add("填充数据", Comm.ParaVal.GetParaVal(0xff));
            request.Add("校验方式", Comm.ParaVal.GetParaVal(1));
            Dictionary<string, Comm.ParaVal> response;
            int progress;

            while (true)
            {
                response = new Dictionary<string, Comm.ParaVal>();
                if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
                {
                    progress_form.UpdateState(-1, -1);
                    return;
                }

                if (response["设备状态"].ToInt() != 0xf4)
                {
                    progress_form.UpdateState(Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt()), -1);
                    return;
                }

                // A 读出状态 entry ends the operation at once, with its value as the state code and
                // 100 percent, and skips the closing command.
                if (response.ContainsKey("读出状态"))
                {
                    progress_form.UpdateState(response["读出状态"].ToInt(), 100);
                    return;
                }

                if (response.ContainsKey("继续"))
                {
                    if (current_resource.UserCancelFlag == true)
                    {
                        progress_form.UpdateState(196864, 100);
                        return;
                    }
                    progress = response["继续"].ToInt();
                    // The device's 继续 value is copied into the request so the next send asks for
                    // the following chunk.
                    request["继续"] = response["继续"];
                    progress_form.UpdateState(197376, progress);
                }
                else
                {
                    progress_form.UpdateState(197376, 100);
                    break;
                }
            }

            request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("读程序结束"));
            request.Add("程序文件名", Comm.ParaVal.GetParaVal(current_resource.HexFile));
            request.Add("校验方式", Comm.ParaVal.GetParaVal(1));
            response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                progress_form.UpdateState(-1, -1);
                return;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                progress_form.UpdateState(Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt()), -1);
                return;
            }

            progress_form.UpdateState(197377, -1);
        }

        /// <summary>
        /// chip_info stays null on any failure; callers must check the return value before using
        /// it.
        /// </summary>
        public virtual int ReadChipInfo(out byte[] chip_info)
        {
            chip_info = null;

            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("读芯片信息"));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            chip_info = response["芯片信息"].ToBytes();

            return 0;
        }

        /// <summary>
        /// Like the other single-shot commands below, it returns -1 when SynSend fails, the
        /// converted device status when it is not 0xf4, and 0 otherwise. It sends the current
        /// type's chip info together with its length.
        /// </summary>
        public virtual int SetChipInfo()
        {
            
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("芯片信息下载"));
            request.Add("芯片信息", Comm.ParaVal.GetParaVal(current_resource.ChipInfo[current_resource.CurrentDevice.Type]));
            request.Add("芯片信息长度", Comm.ParaVal.GetParaVal(current_resource.ChipInfo[current_resource.CurrentDevice.Type].Length));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;
        }

        /// <summary>
        /// Sends byte 4 of the chip info, the byte CompareChipInfo checks on its own.
        /// </summary>
        public virtual int SelectChipType()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("芯片型号选择"));
            request.Add("芯片型号", Comm.ParaVal.GetParaVal(current_resource.ChipInfo[current_resource.CurrentDevice.Type][4]));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;
        }

        /// <summary>
        /// Sends the OperationSetting byte taken from metadata.
        /// </summary>
        public virtual int SetOperation()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("操作设置"));
            request.Add("区域设置", Comm.ParaVal.GetParaVal(current_resource.OperationSetting));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;
        }

        /// <summary>
        /// index is sent as is; no range check is made here.
        /// </summary>
        public virtual int SetVoltage(int index)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("仿真电压设置"));
            request.Add("电压", Comm.ParaVal.GetParaVal(index));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;
        }

        /// <summary>
        /// index is -1 on any failure and the device's value on success.
        /// </summary>
        public virtual int GetVoltage(out int index)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("仿真电压读取"));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                index = -1;
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                index = -1;
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            index = response["电压"].ToInt();

            return 0;
        }

        /// <summary>
        /// Sends ConfigWord exactly as StoreMetadata converted it.
        /// </summary>
        public virtual int DownloadConfigWord()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("配置字下载"));
            request.Add("配置字", Comm.ParaVal.GetParaVal(current_resource.ConfigWord));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;

        }

        /// <summary>
        /// Clears breakpoints on the device only. BreakpointPool is untouched, so a later
        /// OnAsyncResetProcess sets them all again.
        /// </summary>
        public virtual int ClearAllBreakpoints()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("清除全部PC断点"));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;
        }

        /// <summary>
        /// Only the address is sent; the breakpoint's Type is not used and BreakpointPool is not
        /// changed.
        /// </summary>
        public virtual int SetBreakpoint(WeldeLia.BreakpointInfo breakpoint)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("设置PC断点"));
            request.Add("断点地址", Comm.ParaVal.GetParaVal(breakpoint.Address));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;
        }

        /// <summary>
        /// Clears by address on the device only; the pool entry, if any, stays.
        /// </summary>
        public virtual int DeleteBreakpoint(WeldeLia.BreakpointInfo breakpoint)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("清除PC断点"));
            request.Add("断点地址", Comm.ParaVal.GetParaVal(breakpoint.Address));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;
        }

        public virtual int SetConditionBreakpoint(byte[] condition)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("设置条件断点"));
            request.Add("条件断点值", Comm.ParaVal.GetParaVal(condition));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;
        }

        /// <summary>
        /// A negative address is treated as nothing to send and returns 0 without device traffic.
        /// </summary>
        public virtual int SetMainAddresss(int main_address)
        {
            if (main_address < 0)
            {
                return 0;
            }

            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("发送main首地址"));
            request.Add("Main函数首地址", Comm.ParaVal.GetParaVal(main_address));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;
        }

        /// <summary>
        /// Each (start, end) pair becomes two 4-byte arrays in host byte order. On a little-endian
        /// host, (0x100, 0x1FF) gives {00 01 00 00} and {FF 01 00 00}. An empty list sends an empty
        /// address list.
        /// </summary>
        public virtual int DownloadLibFunc(List<Tuple<int, int>> lib_funcs)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("发送库函数PC地址段"));
            List<byte[]> lib_funcs_bytes = new List<byte[]>();
            byte[] lib_func_bytes;
            foreach (var lib_func in lib_funcs)
			{
                lib_func_bytes = new byte[4];
                lib_func_bytes = BitConverter.GetBytes(lib_func.Item1);
                lib_funcs_bytes.Add(lib_func_bytes);
                lib_func_bytes = BitConverter.GetBytes(lib_func.Item2);
                lib_funcs_bytes.Add(lib_func_bytes);
			}           
            request.Add("库函数地址列表", Comm.ParaVal.GetParaVal(lib_funcs_bytes));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;
        }

        /// <summary>
        /// The reply holds 4 bytes per frame; any trailing bytes short of a multiple of 4 are
        /// ignored. On failure it returns before touching StackInfo, so the previous stack stays.
        /// </summary>
        public virtual int GetStackValue()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("读已用堆栈内容"));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            byte[] frames_address = response["堆栈值"].ToBytes();
            int stack_depth_count = frames_address.Length / 4;


            List<WeldeLia.FrameInfo> frame_list = new List<WeldeLia.FrameInfo>();
            WeldeLia.LineInfo line_info;
            int ret;
            for (int i = 0; i < stack_depth_count; i++)
            {
                WeldeLia.FrameInfo frame = new WeldeLia.FrameInfo();
                // Each 4-byte group goes through Utils.EndianConvert in place before
                // BitConverter.ToInt32 reads it.
                Utils.EndianConvert(ref frames_address, i * 4, 4);
                frame.Address = BitConverter.ToInt32(frames_address, i * 4);
                // Frame i gets Deep count - i: with 3 frames, Deep runs 3, 2, 1, and the current
                // frame added last gets 0.
                frame.Deep = stack_depth_count - i;
                frame.Language = "EVMERIA";
                ret = my_debugger_manager.GetLineInfo(frame.Address, out line_info);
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
                    my_debugger_manager.GetSectionNameByPC(frame.Address, out frame.Name);
                }
                // Display name is " i : name(@hex)", with the hex address passed through
                // Utils.FixHexString at width 8.
                frame.Name = " " + i + " : " + frame.Name + "(@" + Utils.FixHexString(frame.Address.ToString("x"), 8) + ")";
                frame_list.Add(frame);
            }

            WeldeLia.FrameInfo current_frame = new WeldeLia.FrameInfo();
            current_frame.Address = current_resource.CurrentPC;
            current_frame.Deep = 0;
            current_frame.Language = "EVMERIA";
            ret = my_debugger_manager.GetLineInfo(current_frame.Address, out line_info);
            if (ret == 0)
            {
                current_frame.FileName = line_info.FileName;
                current_frame.LineNo = line_info.LineNo;
                current_frame.Name = line_info.FunctionName;
            }
            else
            {
                current_frame.FileName = "";
                current_frame.LineNo = 0;
                my_debugger_manager.GetSectionNameByPC(current_frame.Address, out current_frame.Name);
            }
            current_frame.Name = " " + stack_depth_count + " : " + current_frame.Name + "(@" + Utils.FixHexString(current_frame.Address.ToString("x"), 8) + ")";
            frame_list.Add(current_frame);

            current_resource.StackInfo = frame_list.ToArray();

            return 0;
        }

        /// <summary>
        /// Each SFR range is read through ReadMemory, which also caches it in RamBuffer. The first
        /// failing read returns -1 before the stack-pointer lookup. The lookup then takes the
        /// two-byte value from the first cached range that holds it, and leaves SPB_Value unchanged
        /// if none does.
        /// </summary>
        public virtual int GetSFRInfo()
        {
            if (current_resource.SFRRanges != null)
            {
                byte[] buffer;
                foreach (var range in current_resource.SFRRanges)
                {
                    if (ReadMemory((uint)range.Item1, range.Item2, out buffer) != 0)
                    {
                        return -1;
                    }
                }
            }

            foreach (var buffer_peek in current_resource.RamBuffer)
            {
                // Range (0x80, 16) and SPB_Address 0x8E: 0x8E >= 0x80 and 0x90 <= 0x90, so bytes
                // 14 and 15 are read in host order. At 0x8F the check fails because 0x91 > 0x90.
                if (current_resource.SPB_Address >= buffer_peek.Key.Item1 && current_resource.SPB_Address + 2 <= (ulong)(buffer_peek.Key.Item1 + buffer_peek.Key.Item2))
                {
                    current_resource.SPB_Value = BitConverter.ToUInt16(buffer_peek.Value, (int)(current_resource.SPB_Address - buffer_peek.Key.Item1));
                    break;
                }
            }

            return 0;
        }

        /// <summary>
        /// Caches the reply under the exact (address, size) key. A repeated read of the same range
        /// replaces the entry, while overlapping ranges with other keys stay side by side.
        /// </summary>
        public virtual int ReadMemory(uint address, int size, out byte[] buffer)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("读寄存器段"));
            request.Add("待读寄存器首地址", Comm.ParaVal.GetParaVal(address));
            request.Add("待读寄存器数量", Comm.ParaVal.GetParaVal(size));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                buffer = null;
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                buffer = null;
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            buffer = response["待读寄存器数据"].ToBytes();
            Tuple<uint, int> range = new Tuple<uint, int>(address, size);
            current_resource.RamBuffer[range] = buffer;

            return 0;
        }

        /// <summary>
        /// Each byte is sent as a triple: address high byte, address low byte, data, with the
        /// address truncated to 16 bits. On a little-endian host, address 0x1234 and data 0xAA give
        /// {0x12, 0x34, 0xAA}.
        /// </summary>
        public virtual int WriteMemory(uint address, byte[] buffer)
        {
            byte[] buffer_all = new byte[buffer.Length * 3];
            byte[] temp_add = new byte[2];
            for (int i = 0; i < buffer.Length; i++)
            {
                temp_add = BitConverter.GetBytes((ushort)(address + i));
                buffer_all[i * 3] = temp_add[1];
                buffer_all[i * 3 + 1] = temp_add[0];
                buffer_all[i * 3 + 2] = buffer[i];
            }

            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("导入寄存器数据"));
            request.Add("导入数据数量", Comm.ParaVal.GetParaVal(buffer.Length));
            request.Add("导入数据列表", Comm.ParaVal.GetParaVal(buffer_all));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            byte[] array = response["导入数据列表"].ToBytes();
            // The reply's data bytes overwrite the caller's buffer in place. The whole array is
            // cached under a length equal to the number of triples returned.
            int buffer_length_real = array.Length / 3;
            for (int i = 0; i < array.Length / 3; i++)
            {
                buffer[i] = array[i * 3 + 2];
            }

            Tuple<uint, int> range = new Tuple<uint, int>(address, buffer_length_real);
            current_resource.RamBuffer[range] = buffer;

            return 0;
        }

        /// <summary>
        /// Writes on the device only; RamBuffer keeps its old bytes for the range until it is read
        /// again.
        /// </summary>
        public virtual int FillMemory(uint address, int size, byte value)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("写寄存器数据"));
            request.Add("待写数据", Comm.ParaVal.GetParaVal(value));
            request.Add("待写数据首地址", Comm.ParaVal.GetParaVal(address));
            request.Add("待写数据数量", Comm.ParaVal.GetParaVal(size));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            return 0;
        }

        /// <summary>
        /// Sends one assembly step and restores the registers. It repeats by calling itself while
        /// the PC has no source line and MatchBreakpoint does not return 65792, so each extra step
        /// adds a nested call. CurrentRunState is not changed.
        /// </summary>
        public virtual int AsmStepToInterrupt()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("汇编单步"));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            RestoreDeviceInfo(response);

            if (!my_debugger_manager.IsPCHasLineNumber(current_resource.CurrentPC))
            {
                WeldeLia.BreakpointInfo self_breakpoint = new WeldeLia.BreakpointInfo();
                self_breakpoint.Address = current_resource.CurrentPC;
                self_breakpoint.Type = WeldeLia.BreakpointInfo.BreakpointType.CodeAddress;
                WeldeLia.BreakpointInfo match_breakpoint;
                if (my_debugger_manager.MatchBreakpoint(self_breakpoint, false, out match_breakpoint) != 65792)
                {
                    return AsmStepToInterrupt();
                }
            }

            return 0;
        }

        /// <summary>
        /// Steps synchronously, then sets RS_AsmStepIn and clears AlreadyStopped. It hands the
        /// reply to a new thread, which reports the stop without waiting for a ChipRunStopped
        /// report.
        /// </summary>
        public virtual int AsmStepIn()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("汇编单步"));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            current_resource.CurrentRunState = DeviceResource.RunState.RS_AsmStepIn;
            current_resource.AlreadyStopped = false;

            Thread stop_thread = new Thread(OnAsmStepInRunStoppedProcess);
            stop_thread.Name = "Asm step in stop"; 
            stop_thread.Start(response);

            return 0;
        }

        /// <summary>
        /// Goes through SendRunCommand with the state always changed; the stop arrives through
        /// ChipRunStopped.
        /// </summary>
        public virtual int AsmStepOver()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("汇编步越"));
            return SendRunCommand(request, DeviceResource.RunState.RS_AsmStepOver, true, null);
        }

        /// <summary>
        /// Always sets RS_CStepIn, even during a hidden run, and saves the range as StepRange for a
        /// possible repeat.
        /// </summary>
        public virtual int CStepIn(int pc_begin, int pc_end)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("C单步"));
            request.Add("PC区间首地址", Comm.ParaVal.GetParaVal(pc_begin));
            request.Add("PC区间末地址", Comm.ParaVal.GetParaVal(pc_end));
            return SendRunCommand(request, DeviceResource.RunState.RS_CStepIn, true, new Tuple<int, int>(pc_begin, pc_end));
        }

        /// <summary>
        /// During a hidden run the run state is left as it is; the range is still saved as
        /// StepRange.
        /// </summary>
        public virtual int CStepOver(int pc_begin, int pc_end)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("C步越"));
            request.Add("PC区间首地址", Comm.ParaVal.GetParaVal(pc_begin));
            request.Add("PC区间末地址", Comm.ParaVal.GetParaVal(pc_end));
            return SendRunCommand(request, DeviceResource.RunState.RS_CStepOver, !current_resource.SpecialRunning,
                new Tuple<int, int>(pc_begin, pc_end));
        }

        /// <summary>
        /// No range is given, so StepRange keeps its earlier value.
        /// </summary>
        public virtual int StepOut()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("步出"));
            return SendRunCommand(request, DeviceResource.RunState.RS_StepOut, !current_resource.SpecialRunning, null);
        }

        /// <summary>
        /// The state changes only when change_state is true and no hidden run is active.
        /// </summary>
        public virtual int Run(bool change_state = true)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("全速运行"));
            return SendRunCommand(request, DeviceResource.RunState.RS_Run, change_state && !current_resource.SpecialRunning, null);
        }

        /// <summary>
        /// Sends a command that sets the chip running: the run state (when change_state), the step
        /// range (when given) and AlreadyStopped are set before it goes out, because the probe can
        /// report the stop before its reply has been read. They are put back when it fails.
        /// </summary>
        private int SendRunCommand(Dictionary<string, Comm.ParaVal> request, DeviceResource.RunState state,
            bool change_state, Tuple<int, int> step_range)
        {
            // Snapshot taken before any change so a failed send can restore all three fields.
            DeviceResource.RunState old_state = current_resource.CurrentRunState;
            Tuple<int, int> old_range = current_resource.StepRange;
            bool old_stopped = current_resource.AlreadyStopped;
            if (change_state)
            {
                current_resource.CurrentRunState = state;
            }
            if (step_range != null)
            {
                current_resource.StepRange = step_range;
            }
            current_resource.AlreadyStopped = false;

            int ret = 0;
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                ret = -1;
            }
            else if (response["设备状态"].ToInt() != 0xf4)
            {
                ret = Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            if (ret != 0)
            {
                current_resource.CurrentRunState = old_state;
                current_resource.StepRange = old_range;
                current_resource.AlreadyStopped = old_stopped;
            }
            return ret;
        }

        /// <summary>
        /// Passes 3000 as the first timeout. Registers are restored only when the reply carries
        /// 当前PC, and the run state is left to the callers.
        /// </summary>
        public virtual int Stop()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("停止"));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, 3000, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            if (response.ContainsKey("当前PC"))
            {
                RestoreDeviceInfo(response);
            }

            return 0;
        }

        /// <summary>
        /// Returns 0 at once; the outcome reaches the engine through EngineCallbackWhenStop from
        /// OnAsyncStopProcess.
        /// </summary>
        public virtual int AsyncStop()
        {
            Thread async_stop_thread = new Thread(OnAsyncStopProcess);
            async_stop_thread.Name = "Async stop thread";
            async_stop_thread.Start();
            return 0;
        }

        /// <summary>
        /// On success the state becomes RS_Null and the registers come from the reply, which must
        /// carry all five register keys.
        /// </summary>
        public virtual int Reset()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request.Add("功能码", Comm.ParaVal.GetParaVal("复位"));
            Dictionary<string, Comm.ParaVal> response = new Dictionary<string, Comm.ParaVal>();
            if (comm_objects[current_resource.CurrentDevice.Type].SynSend(ref request, ref response, Timeout.Infinite, Timeout.Infinite) != (uint)ComErr.X_NO_ERROR)
            {
                return -1;
            }

            if (response["设备状态"].ToInt() != 0xf4)
            {
                return Debug_Constant.ConvertDeviceErrorToDebuggerError(response["设备状态"].ToInt());
            }

            current_resource.CurrentRunState = DeviceResource.RunState.RS_Null;
            RestoreDeviceInfo(response);
            
            return 0;
        }

        /// <summary>
        /// Returns 0 at once; OnAsyncResetProcess reports the result.
        /// </summary>
        public virtual int AsyncReset()
        {
            Thread async_reset_thread = new Thread(OnAsyncResetProcess);
            async_reset_thread.Name = "Async reset thread";
            async_reset_thread.Start();
            return 0;
        }

        /// <summary>
        /// Returns 0 at once; OnVirtualRefreshThread raises the callback after 50 ms.
        /// </summary>
        public virtual int VirtualRefresh()
        {
            Thread virtual_refresh_thread = new Thread(OnVirtualRefreshThread);
            virtual_refresh_thread.Name = "Virtual refresh memory thread";
            virtual_refresh_thread.Start();
            return 0;
        }

        public virtual uint ChipRunStopped(ref Dictionary<string, Comm.ParaVal> user_paras)
        {
            // Each report is handled on its own thread, one after another: a stop reported while
            // the last one is still being handled waits for it rather than being lost. A repeated
            // report of a stop already handled ends at AlreadyStopped.
            stopped_thread = new Thread(data =>
            {
                lock (stop_handler_order)
                {
                    OnChipRunStoppedProcess(data);
                }
            });
            stopped_thread.Name = "Chip run stopped thread";
            // user_paras goes in as thread data because a lambda cannot capture a ref parameter.
            // The method returns 0 to the Comm layer without waiting for the handling.
            stopped_thread.Start(user_paras);
            return 0;
        }

        /// <summary>
        /// Needs an open device; comm_device is dereferenced without a null check, as in
        /// StopQueryStop.
        /// </summary>
        public virtual void StartQueryStop()
        {
            comm_device.SetQueryState(true);
        }

        public virtual void StopQueryStop()
        {
            comm_device.SetQueryState(false);
        }
	}
}
