/*
 * Drives a GDB process in machine-interface mode to debug an embedded target through a debug-probe
 * server chosen from metadata. Commands go out through SynSend, which tags each with a fresh
 * token, writes it to GDB's standard input and blocks until the OnReceived reader thread parses a
 * reply block ending in the "(gdb)" prompt and signals the matching pending entry. Blocks nobody
 * waits for, and stop records, go down an asynchronous path that updates the shared DeviceStatus,
 * clears symbol and line caches and raises the debug callback. DebugInitialize needs the server
 * manager that DeviceInitialize creates, and the target connection itself is made by Reset;
 * Terminate tears everything down. A separate thread delays the memory callback until command
 * traffic has been idle for 200 ms.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using draleLia.iDebugger32.MI;
using draleLia.iDebugger32.MICmd;
using draleLia.iDebugger32.ME;

using WeldeLia;


namespace draleLia.iDebugger32
{
    /// <summary>
    /// Instance state is used by caller threads, the GDB reader thread, the memory-callback thread
    /// and short-lived refresh threads; the locks shown guard the pending-command table, line and
    /// chip status, the interval timer and writes to GDB.
    /// </summary>
    internal class DeviceController
    {
        #region 数据成员

        
        #region 设备状态变量

        public Step_Type step_type = Step_Type.none;

        private bool is_break = false;
        private bool reach_break_point = false;
        private List<BreakpointInfo> break_point_manager = new List<BreakpointInfo>(); //调制信息管理器

        public enum Step_Type
        {
            none,
            step_in,
            step_over,
            step_out,
            launch_remove_break_point
        }

        #endregion
        #region GDB辅助变量

        //GDB进程
        Process gdb_handle = null;

        /// <summary>
        /// GDB's redirected standard input; every write goes through WriteCommand under wt_signal
        /// so that lines from the caller thread and the reader thread do not interleave.
        /// </summary>
        StreamWriter wt_stream = null;
        /// <summary>
        /// GDB's redirected standard output, read only by OnReceived, which copies the reference
        /// when it starts.
        /// </summary>
        StreamReader rd_stream = null;

        /// <summary>
        /// Identity of the current reader: OnReceived keeps looping only while this field still
        /// points at its own thread, so replacing or clearing it ends the old loop on its next
        /// pass.
        /// </summary>
        Thread read_thread = null;
        object wt_signal = new object();
        /// <summary>
        /// Set by StartGDB and raised by the reader with RunStoppedCall whenever a stop is not
        /// claimed by a virtual break.
        /// </summary>
        OnDebugCallback de_call_back = null;
        /// <summary>
        /// Required by StoreMetadata; invoked from the memory-callback thread some time after
        /// successful writes.
        /// </summary>
        OnMemoryCallback memory_call_back = null;

        /// <summary>
        /// Shared with the reader loop; Terminate sets it false to end reading. It is separate from
        /// the byte flag local to OnReceived.
        /// </summary>
        bool flag = true;
        /// <summary>
        /// Token counter for MI commands; StartGDB resets it to 1 and SynSend pre-increments it, so
        /// the first token after a restart is 2.
        /// </summary>
        int id = 1;

        //用于储存异步回复
        MIOutput asyn_output = null;

        /// <summary>
        /// Turns one accumulated reply block into an MIOutput; used only from the reader thread.
        /// </summary>
        MICmdParser mi_cmd_parser = null;

        
        #endregion
        #region 图形界面主程序相关变量

        /// <summary>
        /// Source file built by CompileProject; the constructor leaves it empty.
        /// </summary>
        string c_filename = "";
        /// <summary>
        /// An empty value makes StartGDB launch GDB without a program file.
        /// </summary>
        string ELF_file = "";
        /// <summary>
        /// Executable started by StartGDB; filled by StoreMetadata from the GDBPath key.
        /// </summary>
        string gdb_path = "";

        SymbolManager sym_manager = null;
        LineInfoManager line_manager = null;
        DeviceStatus dev_status=null;
        Metadata my_metadata = null;
        TimeManage time_manage = null;

        /// <summary>
        /// Created for DeviceInit and Reset by StartGDBServer according to debug_tool; DebugInit
        /// reuses the existing one, and Close sets it to null.
        /// </summary>
        IServer server_manager;

        #endregion
        #region 同步命令变量

        //用于存储
        class ReceiveInfo
        {
            /// <summary>
            /// Null until the reader stores the parsed reply for this token; the reader also skips
            /// entries that are already filled, so one token completes at most once.
            /// </summary>
            internal MIOutput syn_output = null;
            /// <summary>
            /// Set by the reader once syn_output holds the reply; SynSend waits on it with its
            /// timeout.
            /// </summary>
            internal AutoResetEvent syn_cmd_event = null;
            internal ReceiveInfo(MIOutput output, AutoResetEvent evt)
            {
                this.syn_output = output;
                this.syn_cmd_event = evt;
            }
        }

        /// <summary>
        /// Table of commands awaiting replies, keyed by MI token; every method locks the dictionary
        /// because SynSend and the reader thread use it concurrently.
        /// </summary>
        class SynInfo
        {
            private Dictionary<int, ReceiveInfo> syn_info = null;
            internal SynInfo()
            {
                syn_info = new Dictionary<int, ReceiveInfo>();
            }

            /// <summary>
            /// Returns null for -1 or an unknown token, which makes the reader treat the result
            /// record as asynchronous output, including a late reply whose SynSend already timed
            /// out and removed its entry.
            /// </summary>
            internal ReceiveInfo GetData(int id)
            {
                lock (syn_info)
                {
                    if (id == -1)
                        return null;
                    if (syn_info.ContainsKey(id))
                        return syn_info[id];
                    return null;
                }
            }

            internal void RemoveData(int id)
            {
                lock (syn_info)
                {
                    if (syn_info.ContainsKey(id))
                    {
                        syn_info.Remove(id);
                    }
                }
            }

            /// <summary>
            /// Overwrites any entry with the same token and returns the stored object so the caller
            /// keeps a reference to wait on.
            /// </summary>
            internal ReceiveInfo SetData(int id, ReceiveInfo rev)
            {
                lock (syn_info)
                {
                    syn_info[id] = rev;
                    return rev;
                }
            }

            /// <summary>
            /// Counts the commands still waiting for a reply. It reads the dictionary under
            /// its lock.
            /// </summary>
            internal int GetSynCount()
            {
                lock (syn_info)
                {
                    int count = 0;
                    foreach (KeyValuePair<int, ReceiveInfo> item in syn_info)
                    {
                        if (item.Value.syn_output == null)
                            count++;
                    }
                    return count;
                }
            }
        }
        public static List<int> pids = new List<int>();
        /// <summary>
        /// Static lock object that serializes SynSend, so only one command per lock object is
        /// waiting for a reply at a time; each constructor assigns a new object to it.
        /// </summary>
        static object syn_send_signal = null;
        SynInfo syn_info = null;


        #endregion
        #region 内存读取回调变量

        //内存回调
        private bool mem_call_back_flag = true;

        /// <summary>
        /// Chosen by StoreMetadata from the DebugTool key; decides the server manager type, whether
        /// detach or disconnect is used on reset and teardown, and whether GDB traffic goes through
        /// the socket agent.
        /// </summary>
        private DebugToolType debug_tool = DebugToolType.HRLink;
        /// <summary>
        /// Idle timer shared by SynSend, WriteMemory and the memory-callback thread.
        /// </summary>
        IntervalStatus interval_status = new IntervalStatus();

        /// <summary>
        /// Woken by WriteMemory and by Terminate; the callback thread waits on it between bursts of
        /// writes.
        /// </summary>
        AutoResetEvent mem_call_back_event = new AutoResetEvent(false);
        Thread mem_call_back_thread = null;

        #endregion
        #region GDB Log相关变量

        /// <summary>
        /// Directory for both log files; StoreMetadata replaces this default with the directory of
        /// the GDB server path, always ending in a backslash.
        /// </summary>
        string gdb_log_path = "";
        string gdb_log_file = "";
        string gdb_server_log_file = "";

        #endregion
        #region 虚拟断点相关变量

        /// <summary>
        /// Accelerator支持,用于Socket客户端通讯数据源
        /// </summary>
        SocketAgent socket_agent = new SocketAgent();

        /// <summary>
        /// While true, a stop only wakes CauseBreak's wait instead of calling the debug callback.
        /// </summary>
        bool is_virtual_break = false;
        /// <summary>
        /// Becomes true at the first stop reported through the debug callback; nothing in this
        /// class sets it back to false.
        /// </summary>
        bool is_initialized = false;
        /// <summary>
        /// Signalled by the reader on a stop during a virtual break; CauseBreak waits on it.
        /// </summary>
        AutoResetEvent virtual_break_call_back_event = new AutoResetEvent(false);

        List<uint> spliters = new List<uint>();

        /// <summary>
        /// Probe kinds; HRLink is the fallback for a missing or unrecognised DebugTool value.
        /// </summary>
        enum DebugToolType
        {
            HRLink,
            JLink,

            JLinkSDK,
            Emulator,
            DAPLink,
            CKLink,
            OpenOCD
        }

        /// <summary>
        /// A named mutex, so every process on the machine that opens the same name shares it;
        /// HRLink virtual breaks hold it between EnterVirtualBreak and ExitVirtualBreak.
        /// </summary>
        Mutex vb_mutex = new Mutex(false, "GDBVirtualBreak");
        #endregion
        #region CSR

        /// <summary>
        /// CSR names mapped to integers, taken from the CSRList metadata; ReadCSRs fails while it
        /// is null.
        /// </summary>
        Dictionary<string, int> csr_map = null;
        /// <summary>
        /// Breakpoint set by MagicoKitStop to run on into user code, removed the next time a stop
        /// lands outside the recognised startup frames.
        /// </summary>
        BreakpointInfo bp = null;

        #endregion
        #region 保存断点信息，方便调试中修改寄存器

        /// <summary>
        /// File-and-line breakpoints accepted by PreSetBreakpoint while the chip is terminated;
        /// Reset sets them on the target and then empties all three pools.
        /// </summary>
        List<BreakpointInfo> breakpoint_pool = null;

        /// <summary>
        /// One marker byte per pooled breakpoint below 0x20000000; only the count matters, for the
        /// hardware limit.
        /// </summary>
        List<byte> hw_breakpoint_pool = null;

        /// <summary>
        /// One marker byte per pooled breakpoint at or above 0x20000000.
        /// </summary>
        List<byte> st_breakpoint_pool = null;

        #endregion

        #region 设备
        /// <summary>
        /// Integer run states stored in DeviceStatus; in this class only Running, Stopped and
        /// Terminated are ever assigned.
        /// </summary>
        class ChipStatus
        {
            public const int CS_Null = 0;
            public const int CS_Runing = 1;
            public const int CS_Stopped = 2;
            public const int CS_Terminated = 3;
            
        }


        //设备管理程序
        string[] device_list = null;
        /// <summary>
        /// Kept so Reset can hand the device name to the freshly created server manager.
        /// </summary>
        string dev_name = "";

        #endregion
        #region 行状态

        /// <summary>
        /// Last stop location and run state, written by the reader thread and read by callers; the
        /// location fields and the chip state have separate locks.
        /// </summary>
        class DeviceStatus
        {
            long pc;
            string file;
            int line;
            string function;
            //GDB连接状态
            int chip_status;
            uint pid;
            uint lr_reset_value;
            object line_signal = new object();
            object chip_signal = new object();
            
            

            /// <summary>
            /// Starts as terminated with pc and line at -1, so nothing looks like a valid location
            /// before the first stop.
            /// </summary>
            internal DeviceStatus()
            {
                this.pc = -1;
                this.file = "";
                this.line = -1;
                this.function = "";
                //初始化为结束状态
                this.chip_status = ChipStatus.CS_Terminated;
                this.pid = 0;
                this.lr_reset_value = 0;
            }

            /// <summary>
            /// A null frame leaves the previous location in place; all four fields change together
            /// under one lock so readers never see a mix of two stops.
            /// </summary>
            internal void SetLineStatus(MIFrame frame)
            {
                lock (line_signal)
                {
                    if (frame != null)
                    {
                        this.pc = frame.GetAddress();
                        this.file = frame.GetFile();
                        this.line = frame.GetLine();
                        this.function = frame.GetFunction();
                    }
                }
            }
            /// <summary>
            /// Returns a fresh LineInfo snapshot; pc is cast to int, so an address of 0x80000000 or
            /// above comes out negative.
            /// </summary>
            internal LineInfo GetLineStatus()
            {
                lock (line_signal)
                {
                    return new LineInfo((int)pc, file, line, function);
                }
            }

            internal void SetChipStatus(int cs)
            {
                lock (chip_signal)
                {
                    chip_status = cs;
                }
            }

            internal bool CheckChipStatus(int cs)
            {
                lock (chip_signal)
                {
                    return chip_status == cs;
                }
            }

            internal int GetChipStatus()
            {
                lock (chip_signal)
                {
                    return chip_status;
                }
            }

            /// <summary>
            /// Clears bit 0 when it is set, e.g. 0x08000125 becomes 0x08000124; this field and pid
            /// are not guarded by either lock.
            /// </summary>
            internal void SetLrResetValue(uint val)
            {
                this.lr_reset_value = val;
                if (this.lr_reset_value % 2 != 0)
                    this.lr_reset_value = this.lr_reset_value - 1;
            }

            internal uint GetLrResetValue()
            {
                return lr_reset_value;
            }

            /// <summary>
            /// Takes the first pid="..." value in a reply block and keeps it: once pid is nonzero
            /// later blocks are ignored. For a block containing pid="4321" the three Substring
            /// calls cut at the key, skip past the opening quote and stop at the closing one,
            /// giving 4321. Convert.ToUInt32 throws on a non-numeric value.
            /// </summary>
            internal void GetPID(String str)
            {
                if (this.pid == 0)
                {
                    if (str.IndexOf("pid=\"") != -1)
                    {
                        String tem = str.Substring(str.IndexOf("pid=\""));
                        tem = tem.Substring(tem.IndexOf('"') + 1);
                        tem = tem.Substring(0, tem.IndexOf('"'));
                        this.pid = Convert.ToUInt32(tem);
                    }
                }
            }
        }


        #endregion
        #region 邻测速率和阻塞测试
        /// <summary>
        /// Tracks how long command traffic has been idle. Locked means a synchronous command is
        /// waiting; it starts locked, so GetInterval returns -1 until the first unlock.
        /// </summary>
        class IntervalStatus
        {
            bool locked = true;
            DateTime last_time;
            Object obj = new Object();

            /// <summary>
            /// Unlocking stamps the current time; locking keeps the old stamp.
            /// </summary>
            internal void SetLastTime(bool locked)
            {
                lock (obj)
                {
                    this.locked = locked;
                    if (!locked)
                        last_time = DateTime.Now;
                }
            }

            /// <summary>
            /// Elapsed time since the last unlock in DateTime ticks, or -1 while locked.
            /// </summary>
            internal long GetInterval()
            {
                lock (obj)
                {
                    if (!locked)
                    {
                        DateTime time = DateTime.Now;
                        TimeSpan span = time.Subtract(last_time);
                        return span.Ticks;
                    }
                    return -1;
                }
            }
        }
        #endregion
        #endregion

        #region 成员方法

        /** \brief 设备控制器构造器.
         *  \param none
         *  \return none
         */
        internal DeviceController()
        {
            mi_cmd_parser = new MICmdParser();
            // Replaces the static lock shared by all controllers; SynSend locks whichever object
            // is current.
            syn_send_signal = new Object();
            this.flag = true;
            this.id = 1;
            this.c_filename = "";
            this.dev_status = new DeviceStatus();
            this.sym_manager = new SymbolManager(this);
            this.line_manager = new LineInfoManager(this);
            this.time_manage = new TimeManage();
            this.breakpoint_pool = new List<BreakpointInfo>();
            this.hw_breakpoint_pool = new List<byte>();
            this.st_breakpoint_pool = new List<byte>();

            this.device_list = null;
            this.dev_name = "";
            syn_info = new SynInfo();

            // Default log directory until StoreMetadata supplies one; the names embed the hour and
            // current tick count so each controller writes its own pair of logs.
            this.gdb_log_path = "D:\\GDB_LOG\\";
            this.gdb_log_file = "GDB_" + System.DateTime.Now.Hour.ToString() +
                "_" + System.DateTime.Now.Ticks.ToString() + ".log";
            this.gdb_server_log_file = "GDB Server_" + System.DateTime.Now.Ticks.ToString() + ".log";

        }

        /** \brief 设备控制器析构器.
         *  \param none
         *  \return none
         */
        ~DeviceController()
        {
            // Runs on the finalizer thread and removes both log files; a delete that fails, for
            // example on a file still held open, is swallowed.
            String local = Path.Combine(this.gdb_log_path, this.gdb_log_file);
            if (File.Exists(local))
            {
                try
                {
                    File.Delete(local);
                }
                catch
                {
                    
                }
            }

            String remote = Path.Combine(this.gdb_log_path, this.gdb_server_log_file);
            if (File.Exists(remote))
            {
                try
                {
                    File.Delete(remote);
                }
                catch
                {
                    
                }
            }
        }

        /** \brief 提取设备元数据.
         *  \param metadata 设备元数据
         *  \return true-成功 false-失败
         */
        internal bool StoreMetadata(Metadata metadata)
        {
            // Keys are read in order, and the first missing required one (ElfFile, GDBPath,
            // MemoryCallback, GDBServerPath, MaxPoint) returns false, leaving the fields set from
            // earlier keys in place. DebugTool and SourceFolder are optional.
            object value;
            metadata.GetMetadata("ElfFile", out value);
            if (value != null)
            {
                this.ELF_file = (string)value;
            }
            else
            {
                return false;
            }
            value = null;
            metadata.GetMetadata("GDBPath", out value);
            if (value != null)
            {
                this.gdb_path = (string)value;
            }
            else
            {
                return false;
            }
            value = null;
            metadata.GetMetadata("MemoryCallback", out value);
            if (value != null)
                memory_call_back = (OnMemoryCallback)value;
            else
                return false;

            value = null;
            metadata.GetMetadata("GDBServerPath", out value);
            if (value != null)
            {
                // GDBServerPath names a file; only its directory is kept, with a trailing
                // backslash so log names and JLinkSDK.ini can be appended directly.
                this.gdb_log_path = (string)value;
                gdb_log_path = Path.GetDirectoryName(gdb_log_path);
                if (!gdb_log_path.EndsWith("\\"))
                    gdb_log_path = gdb_log_path + "\\";
            }
            else
                return false;

            value = null;
            metadata.GetMetadata("DebugTool", out value);
            if (value == null)
                debug_tool = DebugToolType.HRLink;
            else if ((string)value == "JLink")
            {
                // A JLinkSDK.ini file beside the server selects the SDK variant of JLink; without
                // it plain JLink is used.
                if (File.Exists(gdb_log_path + "JLinkSDK.ini"))
                    debug_tool = DebugToolType.JLinkSDK;
                else
                    debug_tool = DebugToolType.JLink;
            }
            else if ((string)value == "Emulator")
            {
                debug_tool = DebugToolType.Emulator;
            }
            else if ((string)value == "DAPLink")
            {
                debug_tool = DebugToolType.DAPLink;
            }
            else if ((string)value == "CKLink")
            {
                debug_tool = DebugToolType.CKLink;
            }
            else if ((string)value == "OpenOCD")
            {
                debug_tool = DebugToolType.OpenOCD;
            }
            else
                debug_tool = DebugToolType.HRLink;

            value = null;
            metadata.GetMetadata("MaxPoint", out value);
            if (value != null)
            {
                // MaxPoint 4 gives MaxHWBPNumber 3, and PreSetBreakpoint refuses a further
                // hardware breakpoint once that many are pooled. The value must be a boxed int, or
                // the unboxing cast throws.
                LineInfoManager.MaxHWBPNumber = (int)value -1;
            }
            else
                return false;

            value = null;
            metadata.GetMetadata("SourceFolder", out value);
            if (value != null)
            {
                // Static, so the folder applies to all line-info parsing, not only this
                // controller.
                MIInfoLine.SourceFolder = value.ToString();
            }

            return true;
        }

        /// <summary>
        /// Background waiter for the memory callback. After a write signals it, the callback fires
        /// only once more than 2,000,000 ticks (200 ms) have passed since the last command reply.
        /// DebugInitialize starts it on a thread; Terminate ends it.
        /// </summary>
        private void mem_call_back_process()
        {
            while (this.mem_call_back_flag)
            {
                try
                {
                    // Blocks until WriteMemory or Terminate signals; Terminate clears
                    // mem_call_back_flag before signalling, so both loops exit.
                    this.mem_call_back_event.WaitOne(Timeout.Infinite, true);
                    while (this.mem_call_back_flag)
                    {
                        // Polls every 200 ms while a command is in flight and every 20 ms
                        // otherwise. A write at t=0 followed by a read finishing at t=150 ms fires
                        // the callback around t=350 ms, because SynSend restamps the time when its
                        // reply arrives.
                        long interval = this.interval_status.GetInterval();
                        if (interval > 2000000) // 200ms
                        {
                            Logger.DebugMessage("MemCallBack: ", "");
                            this.memory_call_back();
                            // Drops any signal raised while the callback ran, so writes made
                            // during it do not start another round.
                            this.mem_call_back_event.Reset();
                            break;
                        }
                        else if (interval == -1)
                            Thread.Sleep(200);
                        else
                            Thread.Sleep(20);
                    }
                }
                catch(Exception e)
                {
                    
                }
            }
        }

        /// <summary>
        /// Builds an executable from c_filename with a compiler at a fixed install path: compile to
        /// an object file with warnings and debug info, then link. Success is judged only by the
        /// executable existing afterwards; deleting it first keeps a stale build from counting, and
        /// -1 is returned if it could not be removed.
        /// </summary>
        private int CompileProject()
        {
            File.Delete(Path.ChangeExtension(c_filename, ".exe"));
            if (File.Exists(Path.ChangeExtension(c_filename, ".exe")))
                return -1;
            //生成.o文件
            Process cmdH = new Process();
            cmdH.StartInfo.Arguments = "-Wall -g  -c \"" + this.c_filename + "\" -o \"" + Path.ChangeExtension(this.c_filename, ".o") + "\"";
            cmdH.StartInfo.FileName = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\mingw32-gcc.exe";
            cmdH.StartInfo.WorkingDirectory = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\";
            cmdH.Start();
            cmdH.WaitForExit();

            cmdH.Close();//生成.exe文件
            cmdH = new Process();
            cmdH.StartInfo.Arguments = " -o \"" + Path.ChangeExtension(this.c_filename, ".exe") +
                "\"  \"" + Path.ChangeExtension(this.c_filename, ".o") + "\"";
            cmdH.StartInfo.FileName = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\mingw32-g++.exe";
            cmdH.StartInfo.WorkingDirectory = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\";
            cmdH.Start();
            cmdH.WaitForExit();
            cmdH.Close();
            if (!File.Exists(Path.ChangeExtension(this.c_filename, ".exe")))
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// DeviceInit and Reset create a new server manager matching debug_tool; DebugInit reuses
        /// the one from DeviceInit and fails when there is none. On failure the manager is
        /// terminated and the error recorded. Any other startup type returns 0 without acting.
        /// </summary>
        internal int StartGDBServer(Metadata metadata, ServerManager.StartupType type)
        {
            if (type == ServerManager.StartupType.ST_DeviceInit)
            {
                if (debug_tool == DebugToolType.JLink)
                {
                    server_manager = new JLinkServerManager();
                }
                else if (debug_tool == DebugToolType.JLinkSDK)
                {
                    server_manager = new JLinkSDKManager();
                }
                else if (debug_tool == DebugToolType.Emulator)
                {
                    server_manager = new EmulatorManager();
                }
                else if (debug_tool == DebugToolType.DAPLink)
                {
                    server_manager = new DAPLinkServerManager();
                }
                else if (debug_tool == DebugToolType.CKLink)
                {
                    server_manager = new CKServerManager();
                }
                else if (debug_tool == DebugToolType.OpenOCD)
                {
                    server_manager = new OpenOCDManager();
                }
                else
                {
                    server_manager = new ServerManager();
                }
                if (!server_manager.DeviceInitialize(metadata))
                {
                    server_manager.Terminate();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败[StartGDBServer]");
                    return -1;
                }
            }
            else if (type == ServerManager.StartupType.ST_DebugInit)
            {
                if (server_manager == null || !server_manager.DebugInitialize(metadata))
                {
                    if (server_manager != null)
                        server_manager.Terminate();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败[StartGDBServer]");
                    return -1;
                }
            }
            else if (type == ServerManager.StartupType.ST_Reset)
            {
                if (debug_tool == DebugToolType.JLink)
                {
                    server_manager = new JLinkServerManager();
                }
                else if (debug_tool == DebugToolType.JLinkSDK)
                {
                    server_manager = new JLinkSDKManager();
                }
                else if (debug_tool == DebugToolType.Emulator)
                {
                    server_manager = new EmulatorManager();
                }
                else if (debug_tool == DebugToolType.DAPLink)
                {
                    server_manager = new DAPLinkServerManager();
                }
                else if (debug_tool == DebugToolType.OpenOCD)
                {
                    server_manager = new OpenOCDManager();
                }
                else if (debug_tool == DebugToolType.CKLink)
                {
                    server_manager = new CKServerManager();
                }
                else
                    server_manager = new ServerManager();
                
                // The name from SetDevice must be handed to the new manager before Reset, since it
                // has not seen it yet.
                server_manager.SetDeviceName(dev_name);
                if (server_manager==null || !server_manager.Reset(metadata))
                {
                    server_manager.Terminate();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器复位失败[StartGDBServer]");
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Any previous GDB is killed and awaited first, ignoring errors. GDB runs with
        /// -interpreter=mi and -l 300, the remote timeout in seconds, and loads ELF_file unless
        /// no_elf is set or no file is known.
        /// </summary>
        private int StartGDB(OnDebugCallback call_back, Boolean no_elf = false)
        {
            //如果已经启动  强制关闭
            if (this.gdb_handle != null)
            {
                try
                {
                    this.gdb_handle.Kill();
                    this.gdb_handle.WaitForExit();
                }
                catch (Exception e)
                {
                    
                }
                gdb_handle = null;
            }
            this.gdb_handle = new Process();

            if (this.ELF_file != "" && !no_elf)
                this.gdb_handle.StartInfo.Arguments = "-interpreter=mi -l 300 " + "\"" + this.ELF_file + "\"";
            else
            {
                this.gdb_handle.StartInfo.Arguments = "-interpreter=mi -l 300 ";
            }

            this.gdb_handle.StartInfo.FileName = this.gdb_path;
            this.gdb_handle.StartInfo.UseShellExecute = false;
            this.gdb_handle.StartInfo.RedirectStandardInput = true;
            this.gdb_handle.StartInfo.RedirectStandardOutput = true;
            this.gdb_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            this.gdb_handle.StartInfo.CreateNoWindow = true;
            try
            {
                gdb_handle.Start();
            }
            catch (Exception e)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "GDB启动失败[StartGDB]");
                return -1;
            }
            // Tokens restart with the new process, and the streams are taken only after Start has
            // succeeded.
            this.id = 1;
            this.wt_stream = gdb_handle.StandardInput;
            this.rd_stream = gdb_handle.StandardOutput;

            this.de_call_back = call_back;

            // Background, so it does not keep the application alive; assigning read_thread makes
            // any older reader loop stop at its next check.
            this.read_thread = new Thread(new ThreadStart(this.OnReceived));
            this.read_thread.Name = "OnReceived GDBServer";
            this.read_thread.IsBackground = true;
            this.read_thread.Start();

            SymbolManager.load_gdb_script = false;
            return 0;
        }

        /** \brief 设置目标调试设备.
         *  \param name 目标调试设备名称
         *  \return none
         */
        public uint SetDevice(String name)
        {
            // Needs server_manager to exist, so it must follow DeviceInitialize; the name is also
            // kept for Reset.
            this.server_manager.SetDeviceName(name);
            dev_name = name;
            return 0;
        }

        /** \brief GDB Server 初始化（启动J-Link GDB Server）
         *  \param OnDebugCallback 回调函数
         *         Metadata 设备元数据
         *  \return 成功-0 其他-失败  \n
         *  GetLastError \n
         *  Suggestions 调试器启动时发送命令错误 请检查各个软件版本是否匹配,软件包是否完整
         */
        public int JLinkInitialize(OnDebugCallback call_back, Metadata metadata)
        {
            // Starts GDB alone, without a GDB server, then sets up logging, async mode and the
            // charset decoder. Unlike DebugInitialize it neither starts the memory-callback thread
            // nor chooses a register table.
            this.my_metadata = metadata;
            //获取原数据  重新启动
            if (!StoreMetadata(metadata))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败，元数据无效[DeviceInitialize]");
                return -1;
            }

            //启动GDB
            if (this.StartGDB(call_back) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，启动GDB失败[DebugInitialize]");
                return -1;
            }
            

            // The logging commands are the first MI traffic, so a GDB that does not answer fails
            // here.
            if (this.GenerateLocalLog(this.gdb_log_path + this.gdb_log_file) != 0)
                return -1;

            if (this.GenerateRemoteLog(this.gdb_log_path + this.gdb_server_log_file) != 0)
                return -1;


            CmdPara cmd_pra = new CmdPara();
            Command cmd = null;

            // Async mode is awaited for up to 10 s; SynSend caps any finite timeout at 20 s.
            cmd = CmdGen.Create(CmdKind.CK_set_async_on);
            if (this.SynSend(cmd, 10 * 1000) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "发送命令失败CK_set_async_on[DebugInitialize]");
                return -1;
            }
            cmd = CmdGen.Create(CmdKind.CK_other, cmd_pra.Add(ParaKind.P_command, "show target-charset"));
            if (this.SynSend(cmd) != 0)
                return -1;
            else
            {
                if (cmd.my_mi_info!=null)
                {
                    // The reply text picks the decoder for GDB output: CP936 gives GBK, CP20936
                    // gives GB2312, anything else UTF-8. The tests do not overlap, since CP20936
                    // does not contain CP936, and with no parsed info the previous decoder stays.
                    if (cmd.my_mi_info.toString().Contains("CP936"))
                        MICmdParser.Decoder = Encoding.GetEncoding("GBK").GetDecoder();
                    else if (cmd.my_mi_info.toString().Contains("CP20936"))
                        MICmdParser.Decoder = Encoding.GetEncoding("GB2312").GetDecoder();
                    else
                        MICmdParser.Decoder = Encoding.GetEncoding("UTF-8").GetDecoder();
                }
                
                
                
            }

            return 0;
        }
        

        /** \brief 调试器初始化（启动J-Link GDB Server）
         *  \param OnDebugCallback 回调函数
         *         Metadata 设备元数据
         *  \return 成功-0 其他-失败  \n
         *  GetLastError \n
         *  Suggestions 调试器启动时发送命令错误 请检查各个软件版本是否匹配,软件包是否完整
         */
        public int DeviceInitialize(Metadata metadata)
        {
            // Each failing step records its error and returns its own nonzero code. The device
            // list is fetched from the new server manager and kept for GetDeviceList.
            this.my_metadata = metadata;
            //获取原数据  重新启动
            if (!StoreMetadata(metadata))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败，元数据无效[DeviceInitialize]");
                return 24586;
            }

            if (this.StartGDBServer(metadata, ServerManager.StartupType.ST_DeviceInit) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败，启动GDB Server失败[DeviceInitialize]");
                return 24587;
            }

            this.device_list = server_manager.GetDeviceList();

            return 0;
        }

        /** \brief 调试器初始化（启动J-Link GDB Server）
         *  \param OnDebugCallback 回调函数
         *         Metadata 设备元数据
         *  \return 成功-0 其他-失败  \n
         *  GetLastError \n
         *  Suggestions 调试器启动时发送命令错误 请检查各个软件版本是否匹配,软件包是否完整
         */
        public int DebugInitialize(OnDebugCallback call_back, Metadata metadata)
        {
            // Pools are cleared first, so breakpoints preset before this call are dropped.
            breakpoint_pool.Clear();
            hw_breakpoint_pool.Clear();
            st_breakpoint_pool.Clear();
            this.my_metadata = metadata;
            //获取原数据  重新启动
            if (!StoreMetadata(metadata))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，元数据无效[DebugInitialize]");
                return 24588;
            }

            object value;

            // Processor text is matched case-insensitively; RV32I is tested before RV32E, and
            // anything else, including no value, selects the Cortex-M0 register table.
            metadata.GetMetadata("Processor", out value);
            if (value != null && value.ToString().ToUpper().Contains("RV32I"))
            {
                CoreRegInfo.InitRV32IReg();
            }
            else if (value != null && value.ToString().ToUpper().Contains("RV32E"))
            {
                CoreRegInfo.InitRV32EReg();
            }
            else 
            {
                CoreRegInfo.InitCortexM0Reg();
            }

            metadata.GetMetadata("CSRList", out value);
            // A missing CSRList keeps any earlier map; a value of another type sets it to null
            // through the as cast.
            if (value != null)
            {
                csr_map = value as Dictionary<string, int>;
            }

            // The server must be running before GDB starts, and this step needs the manager
            // DeviceInitialize created.
            if (this.StartGDBServer(metadata, ServerManager.StartupType.ST_DebugInit) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，启动GDB Server失败[DebugInitialize]");
                return 24589;
            }

            //启动GDB
            if (this.StartGDB(call_back) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，启动GDB失败[DebugInitialize]");
                return 24590;
            }

            // The memory-callback thread is started once; Terminate clears the field, so a later
            // DebugInitialize starts a new one.
            if (mem_call_back_thread == null)
            {
                mem_call_back_flag = true;
                mem_call_back_thread = new Thread(mem_call_back_process);
                mem_call_back_thread.Name = "Memory callback";
                mem_call_back_thread.IsBackground = true;
                mem_call_back_thread.Start();
            }

            CmdPara cmd_pra = new CmdPara();
            Command cmd = null;

            cmd = CmdGen.Create(CmdKind.CK_set_async_on);
            if (this.SynSend(cmd, 10 * 1000) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "发送命令失败CK_set_async_on[DebugInitialize]");
                return 24592;
            }
            cmd = CmdGen.Create(CmdKind.CK_other, cmd_pra.Add(ParaKind.P_command, "show target-charset"));
            if (this.SynSend(cmd) != 0)
                return -1;
            else
            {
                if (cmd.my_mi_info != null)
                {
                    // Same decoder choice as in JLinkInitialize: CP936 to GBK, CP20936 to GB2312,
                    // otherwise UTF-8.
                    if (cmd.my_mi_info.toString().Contains("CP936"))
                        MICmdParser.Decoder = Encoding.GetEncoding("GBK").GetDecoder();
                    else if (cmd.my_mi_info.toString().Contains("CP20936"))
                        MICmdParser.Decoder = Encoding.GetEncoding("GB2312").GetDecoder();
                    else
                        MICmdParser.Decoder = Encoding.GetEncoding("UTF-8").GetDecoder();
                }
            }

            return 0;
        }

        public string[] GetDeviceList()
        {
            return this.device_list;
        }

        public bool IsInitialized()
        {
            return is_initialized;
        }

        public bool IsChipRunning()
        {
            return this.dev_status.CheckChipStatus(ChipStatus.CS_Runing);
        }

        public bool IsChipStopped()
        {
            return this.dev_status.CheckChipStatus(ChipStatus.CS_Stopped);
        }

        public bool IsChipTerminated()
        {
            return this.dev_status.CheckChipStatus(ChipStatus.CS_Terminated);
        }

        /** \brief [同步命令] 同步命令发送 时间单位ms.
         *  \param cmd 目标命令
         *  \return 成功-0 其他-失败  \n
         *  GetLastError \n
         *  Suggestions 调试器启动时发送命令错误 请检查各个软件版本是否匹配,软件包是否完整
         */
        public int SynSend(Command cmd, int time_out = -1)
        {
            // Uses the command's own Check as the reply validator; after success the methods below
            // read the parsed reply from cmd.my_mi_info.
            return SynSend(cmd.Generate(), new ProcResult(cmd.Check), time_out);
        }

        public int SynSend(string cmd, ProcResult check, int time_out = -1)
        {
            // -1 waits without limit; any other value is capped at 20,000 ms, so 30000 becomes
            // 20000 while 10000 is kept.
            if (time_out != -1)
                time_out = Math.Min(time_out, 2 * 10000);

            lock (DeviceController.syn_send_signal)
            {
                // The text before the first space names the command for the timing statistics in
                // time_manage.
                String cmd_name = cmd.Substring(0, cmd.IndexOf(' '));
                time_manage.Start(cmd_name);

                // The entry is registered before the write, so the reader can never see a reply
                // for a token it does not know yet.
                int id = (this.id += 1);
                AutoResetEvent TimeOut_Event = new AutoResetEvent(false);

                ReceiveInfo rev = this.syn_info.SetData(id, new ReceiveInfo(null, TimeOut_Event));

                if (this.WriteCommand(cmd, id) == 0)
                {
                    // Locking the idle timer while waiting keeps the memory callback from firing
                    // in the middle of a command.
                    interval_status.SetLastTime(true);

                    // Timeout.Infinite (-1) waits without limit; the second argument exits the
                    // synchronization context before waiting.
                    if (TimeOut_Event.WaitOne(time_out, true))
                    {
                        interval_status.SetLastTime(false);
                        this.time_manage.End(cmd_name);

                        // A reply that fails the check returns -1 with a status error; a signalled
                        // event with no stored output is reported as a parse failure.
                        if (rev.syn_output != null)
                        {
                            Logger.DebugMessage("syn_output:", rev.syn_output.toString());
                            if (check != null && !check(rev.syn_output))
                            {
                                Logger.DebugMessage("check:", check.ToString());
                                ErrorInfo.SetLastError(ErrorType.S_StatusError, "GDB回复命令状态错误[SynSend]");
                                syn_info.RemoveData(id);
                                return -1;
                            }
                        }
                        else
                        {
                            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB回复命令解析失败[SynSend]");
                            syn_info.RemoveData(id);
                            return -1;
                        }
                        // Every exit path removes the token, so GetSynCount only sees commands
                        // that are still waiting.
                        syn_info.RemoveData(id);
                        return 0;
                    }
                    else
                    {
                        // A reply that arrives after this point finds no entry and the reader
                        // handles it as asynchronous output.
                        interval_status.SetLastTime(false);
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB通讯超时[SynSend]");
                        syn_info.RemoveData(id);
                        return -1;
                    }
                }
                else
                {
                    //　gdb通讯失败
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB通讯失败[SynSend]");
                    syn_info.RemoveData(id);
                    return -1;
                }
            }
        }

        /** \brief 向GDBServer2端发送命令
         *  \param cmd 命令
         *  \return 成功-0 其他-失败  \n
         *  GetLastError \n
         *  Suggestions 调试器启动时发送命令错误 请检查各个软件版本是否匹配,软件包是否完整
         */
        public int WriteCommand(String cmd, int id)
        {
            // The token goes directly in front of the command text, e.g. id 7 and "-exec-next"
            // give "7-exec-next"; GDB repeats the token on the result record, which is how the
            // reader finds the waiter.
            cmd = Convert.ToString(id) + cmd;
            return this.WriteCommand(cmd);
        }

        public int WriteCommand(String cmd)
        {
            // A dead server fails the write before GDB is touched; without a server manager the
            // check is skipped.
            if (server_manager != null && !server_manager.IsAlive())
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB Server进程已经异常退出");
                return -1;
            }
            try
            {
                Logger.DebugMessage("DLL Output:", cmd);
                // The lock keeps writes from callers and the reader's WriteEnter from
                // interleaving.
                lock (wt_signal)
                {
                    wt_stream.WriteLine(cmd);
                }
            }
            catch (Exception e)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB通讯失败[WriteCommand]");
                return -1;
            }

            return 0;
        }

        public int WriteEnter()
        {
            // WriteLine appends its own line break, so GDB receives empty input lines.
            return WriteCommand("\n");
        }

        /** \brief 接受GDBServer返回的信息
         *  \param none
         *  \return none
         */
        public void OnReceived()
        {
            // Reader loop run on its own thread. Lines are gathered until a "(gdb)" prompt closes
            // a block, then the block is parsed once. The local flag is 0 while lines are being
            // gathered and 1 while a parsed asynchronous block waits to be dispatched. The loop
            // runs until the field flag is set false or another reader thread replaces this one.
            StringBuilder sb = new StringBuilder();
            // Holds stop lines deferred while synchronous commands are pending.
            StringBuilder sb_break = new StringBuilder();
            String str = "";

            byte flag = 0;
            // The stream is captured once, so a restarted GDB gets a new loop reading its own
            // stream.
            StreamReader reader = rd_stream;

            while (this.flag && this.read_thread == Thread.CurrentThread)
            {
                try
                {
                    if (flag == 0)
                    {
                        String input = reader.ReadLine();
                        if (input != null && input != "")
                        {
                            // Each *stopped line triggers an empty input line to GDB. A stop
                            // record without an immediate frame that arrives while commands still
                            // wait for replies is held back, so it is not parsed together with a
                            // synchronous reply.
                            if (input.StartsWith("*stopped"))
                            {
                                WriteEnter();
                                if (!input.StartsWith("*stopped,frame=") && syn_info.GetSynCount() > 0)
                                {
                                    Logger.DebugMessage("Restore stopped -- GDB Output:", input);
                                    sb_break.Append("\r\n").Append(input);
                                    continue;
                                }
                            }
                            Logger.DebugMessage("GDB Output:", input);
                            sb = sb.Append("\r\n").Append(input);
                            //判断行尾
                            if (input.Trim() == "(gdb)")
                            {
                                MIOutput output = null;
                                str = sb.ToString();
                                // The whole block, asynchronous records included, is scanned for
                                // the process id.
                                dev_status.GetPID(str);

                                try
                                {
                                    // A parse exception is shown in a message box, and the block
                                    // is then dropped as unparsed.
                                    output = mi_cmd_parser.ParseCmd(sb.ToString());
                                }
                                catch (Exception e)
                                {
                                    MessageBox.Show(e.Message + "\n" + e.StackTrace);
                                }
                                if (output != null)
                                {

                                    MIResultRecord res = output.GetMIResultRecord();
                                    if (res != null)
                                    {
                                        // A result record whose token has a pending, unfilled
                                        // entry completes that SynSend; otherwise the block is
                                        // dispatched as asynchronous on the next loop pass.
                                        ReceiveInfo rev = syn_info.GetData(res.GetToken());
                                        if (rev != null && rev.syn_output == null)
                                        {
                                            rev.syn_output = output;
                                            rev.syn_cmd_event.Set();
                                            Logger.StatusMessage("SynGDB:" + str);
                                        }
                                        else
                                        {
                                            this.asyn_output = output;
                                            flag = 1;
                                        }
                                    }
                                    else
                                    {
                                        this.asyn_output = output;
                                        flag = 1;
                                    }
                                }
                                // Held stop lines are released once no command is waiting: they go
                                // back into sb and are parsed with the next block that ends in a
                                // prompt.
                                sb.Clear();
                                if (syn_info.GetSynCount() == 0 && sb_break.Length > 0)
                                {
                                    sb.Append(sb_break);
                                    sb_break.Clear();
                                }
                            }
                        }
                    }
                    else//异步消息
                    {
                        if (this.asyn_output != null)
                        {
                            // Set only by a remote-failure log record that comes before the stop
                            // record in the same block; it changes the callback argument from {0,
                            // 0} to {0, -1}.
                            bool Unexpected_Jump_flag = false;
                            Logger.StatusMessage("AsynGDB:" + str);
                            var records = asyn_output.GetMIOOBRecords();
                            foreach (MIOOBRecord item in records)
                            {
                                if (item.GetType().Name == "MILogStreamOutput")
                                {
                                    MILogStreamOutput log = (MILogStreamOutput)item;
                                    if (log.GetCString().StartsWith("warning: Remote failure reply: E 00"))
                                    {
                                        ErrorInfo.SetLastError(ErrorType.S_RemoteFail, log.toString());

                                        Unexpected_Jump_flag = true;
                                    }

                                }
                                else if (item.GetType().Name == "MIExecAsyncOutput")
                                {
                                    MIExecAsyncOutput exec = (MIExecAsyncOutput)item;
                                    if (exec.IsStopped())
                                    {
                                        // Location and state are stored and the symbol and line
                                        // caches cleared before anyone is notified, so a callback
                                        // that reads them sees the new stop.
                                        this.dev_status.SetLineStatus(
                                            new MIStoppedEvent((MIExecAsyncOutput)item).GetFrame());
                                        this.dev_status.SetChipStatus(ChipStatus.CS_Stopped);
                                        sym_manager.ClearBuffer();
                                        line_manager.ClearBuffer();
                                        // During a virtual break the stop only wakes CauseBreak,
                                        // and the debug callback is skipped.
                                        if (is_virtual_break)
                                        {
                                            virtual_break_call_back_event.Set();
                                        }
                                        else if (this.de_call_back != null)
                                        {
                                            is_initialized = true;
                                            if (Unexpected_Jump_flag)
                                                this.de_call_back(iConstants.RunStoppedCall, new int[] { 0, -1 });
                                            else
                                                this.de_call_back(iConstants.RunStoppedCall, new int[] { 0, 0 });
                                        }
                                    }
                                }
                            }
                            flag = 0;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including one from a callback, is logged and drops the
                    // pending asynchronous block; gathering resumes with the text already
                    // collected.
                    Logger.Log(e.Message);
                    flag = 0;
                    asyn_output = null;
                }
            }
        }

        /// <summary>
        /// Raises a plain stop callback unless MagicoKitStop has already resumed the target toward
        /// user code.
        /// </summary>
        private void MagicoKitStopThread()
        {
            if(MagicoKitStop())
                return;
            this.de_call_back(iConstants.RunStoppedCall, new int[] { 0, 0 });
        }

        /// <summary>
        /// When the innermost frame is in startup.S, sets a file-and-line breakpoint at
        /// __user_config, or at __user_code if the first is unknown, and continues so the target
        /// runs on to it; true means execution was resumed. A frame under one fixed path fragment
        /// only tries __user_code. Any other frame removes the breakpoint from an earlier redirect
        /// and returns false, as do an empty stack and an unknown symbol.
        /// </summary>
        private bool MagicoKitStop()
        {
            FrameInfo[] infos = this.GetFrameInfo();
            if (infos.Length == 0)
                return false;
            else if (infos[0].FileName.EndsWith("startup.S"))
            {
                LineInfo stop = this.GetLineInfo("__user_config");
                if (stop == null)
                {
                    stop = this.GetLineInfo("__user_code");
                    if (stop == null)
                        return false;
                }
                bp = new BreakpointInfo(BreakpointInfo.BreakpointType.CodeFileLine, stop.StartAddress,
                    stop.FileName, stop.LineNo, "");

                // S_FALSE from SetBreakpoint abandons the redirect without continuing.
                if (this.SetBreakpoint(bp) == iConstants.S_FALSE)
                    return false;
                this.Execute(false);
                return true;
            }
            else if (infos[0].FileName.Contains("ES32F369x_V4\\MagicoKitGo"))
            {
                LineInfo stop = this.GetLineInfo("__user_code");
                if (stop == null)
                    return false;
                bp = new BreakpointInfo(BreakpointInfo.BreakpointType.CodeFileLine, stop.StartAddress,
                    stop.FileName, stop.LineNo, "");

                if (this.SetBreakpoint(bp) == iConstants.S_FALSE)
                    return false;
                this.Execute(false);
                return true;
            }
            else
            {
                if (bp != null)
                {
                    this.RemoveBreakpoint(bp);
                    bp = null;
                }
            }
            return false;
        }

        /// <summary>
        /// Must run before the interrupt is sent, so the reader routes the resulting stop to
        /// virtual_break_call_back_event; the reset drops any old signal. HRLink blocks here until
        /// it owns the named mutex, while other tools flag the socket agent and send vbreak+ to the
        /// server.
        /// </summary>
        public void EnterVirtualBreak()
        {
            is_virtual_break = true;
            this.virtual_break_call_back_event.Reset();

            if (debug_tool == DebugToolType.HRLink)
            {
                vb_mutex.WaitOne();
            }
            else
            {
                socket_agent.VirtualBreak = true;
                server_manager.SendRemoteCommand("vbreak+");
            }
        }

        /// <summary>
        /// Mirror of EnterVirtualBreak; for HRLink it must run on the thread that acquired the
        /// mutex, since ReleaseMutex throws on any other thread.
        /// </summary>
        public void ExitVirtualBreak()
        {
            is_virtual_break = false;
            if (debug_tool == DebugToolType.HRLink)
            {
                vb_mutex.ReleaseMutex();
            }
            else
            {
                socket_agent.VirtualBreak = false;
                server_manager.SendRemoteCommand("vbreak-");
            }
        }

        /** \brief 获取当前的堆栈信息.
         *  \param none
         *  \return 堆栈信息
         */
        public FrameInfo[] GetFrameInfo()
        {
            // A failed stack listing yields an empty array, which MagicoKitStop treats as having
            // no frame.
            Command cmd = CmdGen.Create(CmdKind.CK_stack_list_frames);
            if (SynSend(cmd, 10 * 1000) != 0)
            {
                return new FrameInfo[0];
            }

            MIStackListFramesInfo info = (MIStackListFramesInfo)cmd.my_mi_info;

            List<FrameInfo> infos = new List<FrameInfo>();

            MIFrame[] sources = info.GetMIFrames();
            // Labels count down from the frame count minus three, so four frames are prefixed " 1
            // : ", " 0 : ", " -1 : " and " -2 : " in order.
            int deep = sources.Length -1;
            deep = deep - 2;

            foreach (MIFrame item in sources)
            {
                FrameInfo tmp = new FrameInfo();
                tmp.Address = (int)item.GetAddress();
                tmp.Deep = item.GetLevel();
                tmp.FileName = item.GetFile();
                tmp.LineNo = item.GetLine();
                tmp.Name = item.GetFunction();
                tmp.Language = item.GetFunction() != "" ? "C" : "??";
                if (tmp.Name == "")
                {
                    // A frame with no function is named by its address in eight upper-case hex
                    // digits, e.g. address 0x1A2B gives "?? (0x00001A2B)".
                    tmp.Name = "?? (0x" + Convert.ToString(tmp.Address, 16).ToUpper().PadLeft(8, '0') + ")";
                }
                tmp.Name = " "+ (deep--) + " : " + tmp.Name;
                infos.Add(tmp);
            }

            // A register read follows; if it fails, only the frames already collected are
            // returned.
            cmd = CmdGen.Create(CmdKind.CK_info_reg);
            if (SynSend(cmd) == 0)
            {
                MIInfoReg reg_info = (MIInfoReg)cmd.my_mi_info;
                uint lr_reg = reg_info.GetLrResetValue();

                // When the top four bits of the value from GetLrResetValue are all set and its low
                // two bits are 01, one extra entry is built from the 32-bit word stored at SP +
                // 24.
                if ((lr_reg & 0xF0000003) == 0xF0000001)
                {
                    lr_reg = reg_info.GetSpValue() + 24;
                    Dictionary<uint, byte[]> result = new Dictionary<uint, byte[]>();
                    // Read results come as chunks keyed by their start address; each byte whose
                    // address falls within the four bytes at SP + 24 is placed at its offset. With
                    // SP 0x20001000, bytes at 0x20001018 to 0x2000101B fill slots 0 to 3.
                    if (ReadMemory(lr_reg, 4, ref result) == 0)
                    {
                        byte?[] values = new byte?[4];
                        foreach (uint addr_key in result.Keys)
                        {
                            int p = 0;
                            foreach (byte value in result[addr_key])
                            {
                                if ((uint)((int)addr_key + p) >= lr_reg && (uint)((int)addr_key + p) <= lr_reg + 3)
                                    values[(uint)((int)addr_key + p) - lr_reg] = value;
                                p++;
                            }
                        }

                        List<byte> buffer = new List<byte>();

                        foreach (byte? value in values)
                        {
                            if (value.HasValue)
                            {
                                buffer.Add((byte)value);
                            }
                        }

                        // The entry is added only when all four bytes arrived; BitConverter
                        // assembles them in the machine's byte order.
                        if (buffer.Count == 4)
                        {
                            uint reset_value = BitConverter.ToUInt32(buffer.ToArray(), 0);
                            LineInfo info_tmp = this.GetLineInfo((int)reset_value);

                            FrameInfo tmp = new FrameInfo();
                            tmp.Address = (int)reset_value;
                            if (info_tmp != null)
                            {
                                tmp.FileName = info_tmp.FileName;
                                tmp.Language = info_tmp.FunctionName != "" ? "C" : "??";
                                tmp.LineNo = info_tmp.LineNo;
                            }
                            tmp.Name = "HardFault Address";
                            // The extra frame takes the next depth after the real frames; file and
                            // line are filled only when the line lookup knows the address.
                            tmp.Deep = infos.Count;
                            infos.Add(tmp);
                        }
                    }
                }
            }

            return infos.ToArray();
        }

        /// <summary>
        /// Reports a stop 50 ms later without the target stopping or starting, so the UI refreshes
        /// its memory views.
        /// </summary>
        private void OnVirtualRefreshThread()
        {
            Thread.Sleep(50);
            if(de_call_back != null)
                this.de_call_back(iConstants.RunStoppedCall, new int[] { 0, 0 });
        }

        /// <summary>
        /// Returns at once; the callback comes later from the new thread, not from the caller's.
        /// </summary>
        private int VirtualRefresh()
        {
            Thread call_back_thread = new Thread(OnVirtualRefreshThread);
            call_back_thread.Name = "Virtual refresh memory thread";
            call_back_thread.Start();
            return 0;
        }

        /** \brief 单步.
         *  \param none
         *  \return none
         */
        public int Step(StepType type)
        {
            // A pending virtual Reset turns the step into a full Reset; a pending RefreshMemory is
            // consumed and only refreshes the view.
            if (DebugProcessControl.Instance.VirtualStep == VirtualStepType.Reset)
            {
                return Reset();
            }
            else if (DebugProcessControl.Instance.VirtualStep == VirtualStepType.RefreshMemory)
            {
                DebugProcessControl.Instance.VirtualStep = VirtualStepType.None;
                VirtualRefresh();
                return 0;
            }
            Command cmd = null;
            switch (type)
            {
                case StepType.StatementStepIn:
                    LineInfo li = this.dev_status.GetLineStatus();
                    cmd = CmdGen.Create(CmdKind.CK_exec_step);
                    break;
                case StepType.StatementStepOver:
                    cmd = CmdGen.Create(CmdKind.CK_exec_next);
                    break;
                // Statement and instruction step-out both map to the finish command.
                case StepType.StatementStepOut:
                    cmd = CmdGen.Create(CmdKind.CK_exec_finish);
                    break;
                case StepType.InstructionStepIn:
                    cmd = CmdGen.Create(CmdKind.CK_exec_step_instruction);
                    break;
                case StepType.InstructionStepOver:
                    cmd = CmdGen.Create(CmdKind.CK_exec_next_instruction);
                    break;
                case StepType.InstructionStepOut:
                    cmd = CmdGen.Create(CmdKind.CK_exec_finish);
                    break;
                default:
                    break;
            }
            if (cmd != null)
            {
                if (SynSend(cmd) == 0)
                {
                    // Running is recorded once the command is accepted; the reader sets Stopped
                    // when the stop record arrives.
                    this.dev_status.SetChipStatus(ChipStatus.CS_Runing);
                    return 0;
                }
            }
            // An unknown step type also ends up here, with the same error.
            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败step[Step]");
            return -1;
        }

        /// <summary>
        /// Deletes any old file, sets it as GDB's log file and then turns logging on; the file has
        /// to be set before logging starts to take effect. Exceptions are swallowed and reported as
        /// success.
        /// </summary>
        public int GenerateLocalLog(String filename)
        {
            try
            {
                Command cmd = null;
                CmdPara cmd_pra = new CmdPara();
                File.Delete(filename);
                cmd_pra.Clear();
                cmd = CmdGen.Create(CmdKind.CK_other, cmd_pra.Add(ParaKind.P_command, "set logging file " + filename));
                if (SynSend(cmd, 10 * 1000) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                    return -1;
                }
                cmd_pra.Clear();
                cmd = CmdGen.Create(CmdKind.CK_other, cmd_pra.Add(ParaKind.P_command, "set logging on"));
                if (SynSend(cmd, 10 * 1000) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                    return -1;
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Asks GDB to record remote-protocol traffic in the given file; as with the local log,
        /// exceptions count as success.
        /// </summary>
        public int GenerateRemoteLog(String filename)
        {
            try
            {
                Command cmd = null;
                CmdPara cmd_pra = new CmdPara();
                cmd_pra.Clear();
                cmd = CmdGen.Create(CmdKind.CK_other, cmd_pra.Add(ParaKind.P_command, "set remotelogfile " + filename));
                if (SynSend(cmd, 10 * 1000) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                    return -1;
                }
            }
            catch
            {
            }
            return 0;
        }


        /** \brief 复位.
         *  \param none
         *  \return none
         */
        public int Reset()
        {
            try
            {
                Command cmd = null;
                CmdPara cmd_pra = new CmdPara();

                // A pending virtual Reset first drops the current connection. JLink, JLinkSDK,
                // OpenOCD and CKLink keep their server and only disconnect GDB, waiting without a
                // time limit; other tools detach, stop the server and start a fresh one with
                // ST_Reset.
                if (DebugProcessControl.Instance.VirtualStep == VirtualStepType.Reset)
                {
                    DebugProcessControl.Instance.VirtualStep = VirtualStepType.None;

                    if (debug_tool == DebugToolType.JLink || debug_tool == DebugToolType.JLinkSDK
                        || debug_tool == DebugToolType.OpenOCD || debug_tool == DebugToolType.CKLink)
                    {
                        if (SynSend(CmdGen.Create(CmdKind.CK_other, cmd_pra.Add(ParaKind.P_command, "disconnect")), -1) != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                            return -1;
                        }
                        this.sym_manager.Terminate();
                    }
                    else
                    {
                        if (SynSend(CmdGen.Create(CmdKind.CK_detach)) != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_detach[Reset]");
                            return -1;
                        }
                        server_manager.Terminate();
                        sym_manager.Terminate();

                        if (StartGDBServer(my_metadata, ServerManager.StartupType.ST_Reset) != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_CommFail, "启动GDB Server失败[Reset]");
                            return -1;
                        }
                    }
                }
                // The local log is deleted and restarted on each reset.
                if (this.GenerateLocalLog(this.gdb_log_path + this.gdb_log_file) != 0)
                    return -1;
                if (this.GenerateRemoteLog(this.gdb_log_path + this.gdb_server_log_file) != 0)
                    return -1;

                // For tools other than HRLink, no-ack mode is disabled first and the socket agent
                // may replace the server's port with the one GDB then connects to.
                String port = server_manager.GetTcpPort();

                if (debug_tool != DebugToolType.HRLink)
                {
                    cmd_pra.Clear();
                    cmd = CmdGen.Create(CmdKind.CK_other, cmd_pra.Add(ParaKind.P_command, "set remote noack-packet off"));
                    if (SynSend(cmd) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败set remote noack-packet off[Reset]");
                        return -1;
                    }
                    if (socket_agent.ResetSocket(port, out port) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_InitFail, "启动Socket诊听失败");
                        return -1;
                    }
                }

                cmd_pra.Clear();
                // Connects GDB to the port chosen above; a failure aborts the reset before any
                // reset command is sent.
                cmd = CmdGen.Create(CmdKind.CK_target_remote, cmd_pra.Add(ParaKind.P_parameter, port));
                if (SynSend(cmd) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[Reset]");
                    return -1;
                }

                //重新强制复位
                if (debug_tool == DebugToolType.JLink || debug_tool == DebugToolType.JLinkSDK
                        || debug_tool == DebugToolType.OpenOCD || debug_tool == DebugToolType.CKLink)
                {
                    cmd_pra.Clear();
                    // CKLink uses a plain reset command; the other three send reset as a monitor
                    // command to their server.
                    if (debug_tool == DebugToolType.CKLink)
                    {
                        cmd = CmdGen.Create(CmdKind.CK_reset);
                    }
                    else
                    {
                        cmd = CmdGen.Create(CmdKind.CK_monitor, cmd_pra.Add(CmdPara.K_TargetCmd, "reset"));
                    }
                    if (SynSend(cmd) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Reset]");
                        return -1;
                    }
                    // GDB still holds the registers it read before the reset: the step below starts at the reset PC.
                    SynSend(CmdGen.Create(CmdKind.CK_other, new CmdPara().Add(CmdPara.K_CmdLn, "flushregs")));
                }

                // Breakpoints preset while terminated are now set on the target, and all pools are
                // emptied so their counts restart at zero.
                if (this.breakpoint_pool.Count != 0)
                {
                    foreach (BreakpointInfo item in this.breakpoint_pool)
                    {
                        this.SetBreakpoint(item);
                    }
                    this.breakpoint_pool.Clear();
                    this.hw_breakpoint_pool.Clear();
                    this.st_breakpoint_pool.Clear();
                }

                if (debug_tool != DebugToolType.HRLink)
                {
                    socket_agent.SetFirstInstFlag();
                }

                // One instruction step leaves the target stopped, so the reader reports a stop and
                // the UI gets a first location.
                cmd = CmdGen.Create(CmdKind.CK_exec_step_instruction);
                if (SynSend(cmd) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_step_instruction[Reset]");
                    return -1;
                }



            }
            catch (Exception e)
            {
                // Any exception aborts the reset with -1 and is logged with its stack trace; no
                // error code is recorded.
                Logger.Log("\n"+e.StackTrace+"\n");
                Logger.DebugMessage("reset exception", e.StackTrace);
                return -1;
            }


            return 0;
        }

        /// <summary>
        /// With vbreak_flag, the virtual break ends only after the continue is accepted, so a stop
        /// arriving before then still goes to the virtual-break event.
        /// </summary>
        public int Execute(bool vbreak_flag = false)
        {
            Command cmd = CmdGen.Create(CmdKind.CK_exec_continue);
            if (this.SynSend(cmd) == 0)
            {
                this.dev_status.SetChipStatus(ChipStatus.CS_Runing);
                if (vbreak_flag)
                    ExitVirtualBreak();
                return 0;
            }
            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[Execute]");
            return -1;
        }

        /// <summary>
        /// With vbreak_flag, virtual-break mode is entered before the interrupt and the call then
        /// blocks without limit until the reader reports the stop; if no stop arrives it never
        /// returns.
        /// </summary>
        public int CauseBreak(bool vbreak_flag = false)
        {
            if (vbreak_flag) EnterVirtualBreak();

            Command cmd = CmdGen.Create(CmdKind.CK_exec_interrupt);
            if (this.SynSend(cmd) == 0)
            {
                if (vbreak_flag)
                {
                    // virtual break
                    virtual_break_call_back_event.WaitOne(Timeout.Infinite, true);
                }
                
                return 0;
            }
            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_interrupt[CauseBreak]");
            return -1;
        }

        /// <summary>
        /// The address is sent in lower-case hex, e.g. 0x20001018. A successful reply fills buffer
        /// with chunks keyed by start address; a failed command returns 0 with an empty dictionary,
        /// so callers must check that the bytes they need are present, as GetFrameInfo does.
        /// </summary>
        public int ReadMemory(uint address, int size, ref Dictionary<uint, byte[]> buffer)
        {
            CmdPara cmd_pra = new CmdPara();

            cmd_pra.Add(ParaKind.P_address, "0x" + Convert.ToString(address, 16));
            cmd_pra.Add(ParaKind.P_size, size);
            Command cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_data_read_memory_bytes, cmd_pra);
            if (this.SynSend(cmd, 10 * 1000) == 0)
            {
                MIMemoryBytes info = (MIMemoryBytes)cmd.my_mi_info;
                info.GetMemorys(ref buffer);
                if (buffer != null)
                    return 0;
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_read_memory_bytes[ReadMemory]");
                return -1;
            }
            else
            {
                buffer = new Dictionary<uint, byte[]>();
                return 0;
            }
            
        }

        public int WriteMemory(uint address, byte[] buffer)
        {

            String buf = "";
            // Each byte becomes two upper-case hex digits, so {0x0A, 0xFF} gives "0AFF"; an empty
            // buffer returns 0 without sending a command.
            foreach (byte item in buffer)
            {
                buf += Convert.ToString(item, 16).PadLeft(2, '0').ToUpper();
            }
            if (buf == "")
                return 0;

            CmdPara cmd_pra = new CmdPara();
            cmd_pra.Add(ParaKind.P_address, "0x" + Convert.ToString(address, 16));
            cmd_pra.Add(ParaKind.P_mode, buf);
            if (this.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, cmd_pra)) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[WriteMemory]");
                return -1;
            }
            // Cached symbol values are cleared after the write; the memory callback is then armed
            // by stamping the idle time and waking its thread, which fires after 200 ms without
            // command traffic.
            this.sym_manager.ClearBuffer();
            if (memory_call_back != null)
            {
                this.interval_status.SetLastTime(false);
                mem_call_back_event.Set();
            }
            return 0;
        }

        /** \brief 获取特定符号信息.
         *  \param SymbolName 符号名称
         *         iSymbolInfo 获取到的符号信息
         *                SymbolStruct[] st_s         结构体/共用体信息链表
         *                SymbolType[]  sym_t         符号类型
         *                SymbolVar[]  sym_v          变量数值信息链表
         *                  
         *  \return 成功-0 其他-失败  \n
         *  GetLastError \n
         *  Suggestions 符号表解析错误，请重新点击菜单栏->工程设置  
         */
        public int GetSymbolInfo(String SymbolName, out SymbolInfo iSymbolInfo)
        {
            // Failure returns the S_SymbolFail code itself, not -1, and records the symbol name as
            // the error text.
            iSymbolInfo = this.sym_manager.GetSymbolInfo(SymbolName, my_metadata);
            if (iSymbolInfo == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, SymbolName);
                return (int)ErrorType.S_SymbolFail;
            }
            return 0;
        }

        public int SetSymbolInfo(string SymbolName, string value, int radix)
        {
            return sym_manager.SetSymbolInfo(SymbolName, value, radix);
        }

        /** \brief 获取局部变量信息.
         *  \param SymbolName 符号名称
         *         iSymbolInfo 获取到的符号信息
         *                SymbolStruct[] st_s         结构体/共用体信息链表
         *                SymbolType[]  sym_t         符号类型
         *                SymbolVar[]  sym_v          变量数值信息链表
         *                  
         *  \return 成功-0 其他-失败  \n
         *  GetLastError \n
         *  Suggestions 符号表解析错误，请重新点击菜单栏->工程设置  
         */
        public int GetLocalSymbols(out List<SymbolInfo> symbols)
        {
            symbols = this.sym_manager.GetLocalSymbols();
            if (symbols == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, "Locals");
                return (int)ErrorType.S_SymbolFail;
            }
            return 0;
        }

        /** \brief 获取全局变量信息.
         *  \param SymbolName 符号名称
         *         iSymbolInfo 获取到的符号信息
         *                SymbolStruct[] st_s         结构体/共用体信息链表
         *                SymbolType[]  sym_t         符号类型
         *                SymbolVar[]  sym_v          变量数值信息链表
         *                  
         *  \return 成功-0 其他-失败  \n
         *  GetLastError \n
         *  Suggestions 符号表解析错误，请重新点击菜单栏->工程设置  
         */
        public int GetGlobalSymbols(out List<SymbolInfo> symbols)
        {
            symbols = this.sym_manager.GetGlobalSymbols();
            if (symbols == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, "Locals");
                return (int)ErrorType.S_SymbolFail;
            }
            return 0;
        }

        public int GetGlobalStaticSymbols(out List<SymbolInfo> symbols)
        {

            // Static symbols are taken for the file of the last recorded stop; before the first
            // stop that name is empty.
            LineInfo sll = this.dev_status.GetLineStatus();
            symbols = this.sym_manager.GetGlobalStaticSymbols(sll.FileName);
            if (symbols == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, "Locals");
                return (int)ErrorType.S_SymbolFail;
            }
            return 0;
        }

        /// <summary>
        /// Releases the server manager, symbol manager and mutex and sets each to null, so a second
        /// call does nothing. Terminate ends with this call.
        /// </summary>
        public void Close()
        {
            if (server_manager != null)
            {
                server_manager.StopReadThread();
                server_manager.Terminate();
                server_manager = null;
            }
            if (sym_manager != null)
            {
                sym_manager.Terminate();
                sym_manager = null;
            }
            if (vb_mutex != null)
            {
                vb_mutex.Close();
                vb_mutex = null;
            }
        }

        /// <summary>
        /// Shutdown order: detach (except on JLink, JLinkSDK and CKLink), stop socket forking,
        /// close the socket agent, end the reader loop, kill GDB, and release the server, symbols
        /// and mutex.
        /// </summary>
        public int Terminate()
        {
            // Detach failures are ignored, so shutdown continues. The detach goes first, while
            // the relay still forwards both ways, and its reply is awaited for 5 s at most: with
            // the relay closed first, the target's reply could be lost and GDB, and this wait,
            // hung for good.
            if (debug_tool != DebugToolType.JLinkSDK && debug_tool != DebugToolType.JLink && debug_tool != DebugToolType.CKLink)
            {
                try
                {
                    if (this.SynSend(CmdGen.Create(CmdKind.CK_detach), 5000) != 0)
                    {
                    }
                }
                catch (Exception e)
                {
                }
            }

            // The one-second pause separates stopping the forking from closing the agent, which
            // only tools other than HRLink use.
            socket_agent.CloseForkFlag();
            Thread.Sleep(1000);

            if (debug_tool != DebugToolType.HRLink)
            {
                socket_agent.Terminate();
            }

            // The reader thread is not joined: clearing flag and read_thread ends its loop once
            // its blocking read returns, which killing GDB below brings about by closing its
            // output.
            if (this.read_thread != null)
            {
                this.flag = false;
                this.read_thread = null;
            }

            if (gdb_handle != null)
            {
                //越界将在Kill中产生异常  屏蔽
                try
                {
                    gdb_handle.Kill();
                    gdb_handle.WaitForExit(5000);
                    
                }
                catch (Exception e)
                {
                }
                gdb_handle = null;
            }

            // The chip counts as terminated again, which allows PreSetBreakpoint; the memory
            // thread is stopped by clearing its flag and then waking it.
            this.dev_status.SetChipStatus(ChipStatus.CS_Terminated);
            mem_call_back_flag = false;
            mem_call_back_event.Set();
            mem_call_back_thread = null;
            Close();

            return 0;
        }

        /** \brief 获取反汇编数据流.
         *  \param address 起始地址
         *         size 数据流长度
         *                SymbolStruct[] st_s         结构体/共用体信息链表
         *                SymbolType[]  sym_t         符号类型
         *                SymbolVar[]  sym_v          变量数值信息链表
         *                  
         *  \return 成功-0 其他-失败  \n
         *  GetLastError \n
         *  Suggestions 符号表解析错误，请重新点击菜单栏->工程设置  
         */
        public int GetDisassemblyStream(int address, int size, ref DisassemblyInfo[] iDisassemblyInfo)
        {
            // Delegates to the line manager; a null result is reported as -1.
            iDisassemblyInfo = this.line_manager.GetDisassemblyStream(address, size);
            if (iDisassemblyInfo != null)
                return 0;
            return -1;
        }

        /** \brief 通过文件名和行数获取行信息.
         *  \param file 文件名
         *         line 行数
         *  \return 行信息
         */
        public LineInfo GetLineInfo(String file, int line)
        {
            // All three overloads copy the line manager's Line into a new LineInfo and return null
            // when nothing matches.
            draleLia.iDebugger32.Line temp = this.line_manager.GetLineInfo(file, line);
            if (temp != null)
                return new LineInfo(temp.StartAddress, temp.FileName, temp.LineNo, temp.FunctionName);
            return null;
        }

        /** \brief 通过地址获取行信息.
         *  \param address 地址
         *  \return 行信息
         */
        public LineInfo GetLineInfo(int address)
        {
            draleLia.iDebugger32.Line temp = this.line_manager.GetLineInfo(address);
            if (temp != null)
                return new LineInfo(temp.StartAddress, temp.FileName, temp.LineNo, temp.FunctionName);
            return null;
        }

        /** \brief 通过函数名称获取行信息.
         *  \param function 函数名称
         *  \return 行信息
         */
        public LineInfo GetLineInfo(String function)
        {
            draleLia.iDebugger32.Line temp = this.line_manager.GetLineInfo(function);
            if (temp != null)
                return new LineInfo(temp.StartAddress, temp.FileName, temp.LineNo, temp.FunctionName);
            return null;
        }

        /// <summary>
        /// Accepts only file-and-line breakpoints, and only while the chip is terminated; anything
        /// else returns -1 without recording an error. An accepted breakpoint is stored for Reset
        /// to set later.
        /// </summary>
        public int PreSetBreakpoint(BreakpointInfo breakpoint_info)
        {
            if (this.IsChipTerminated())
            {
                switch (breakpoint_info.Type)
                {
                    case BreakpointInfo.BreakpointType.CodeAddress:
                        {
                            return -1;
                        }
                    case BreakpointInfo.BreakpointType.CodeFileLine:
                        {
                            //获取对应地址
                            Line line = this.line_manager.GetLineInfo(breakpoint_info.FileName, breakpoint_info.LineNo);
                            if (line == null)//失败
                            {
                                ErrorInfo.SetLastError(ErrorType.S_InvalidLineNum, "");
                                return (int)ErrorType.S_InvalidLineNum;
                            }

                            //硬件断点数量限制
                            if ((uint)line.StartAddress < 0x20000000 && !(this.hw_breakpoint_pool.Count < LineInfoManager.MaxHWBPNumber))
                            {
                                ErrorInfo.SetLastError(ErrorType.S_BreakpointOverflow, "");
                                return (int)ErrorType.S_BreakpointOverflow;
                            }

                            this.breakpoint_pool.Add(breakpoint_info);
                            
                            if ((uint)line.StartAddress < 0x20000000)//硬件断点
                            {
                                this.hw_breakpoint_pool.Add(0x1);
                            }
                            else //软件断点
                            {
                                this.st_breakpoint_pool.Add(0x1);
                            }
                            return 0;
                        }
                }
            }
            return -1;
        }

        /// <summary>
        /// Condition breakpoints are accepted without any effect; unknown types fail with
        /// S_SetBreakpointFail.
        /// </summary>
        public int SetBreakpoint(BreakpointInfo breakpoint_info)
        {
            Logger.Log("breakpoint_info.Type:" + breakpoint_info.Type);
            switch (breakpoint_info.Type)
            {
                case BreakpointInfo.BreakpointType.CodeAddress:
                    {
                        return this.line_manager.SetBreakpoint(breakpoint_info.Address, "");
                    }
                case BreakpointInfo.BreakpointType.CodeFileLine:
                    {
                        return this.line_manager.SetBreakpoint(breakpoint_info.FileName, breakpoint_info.LineNo);
                    }
                case BreakpointInfo.BreakpointType.Condition:
                    {
                        return 0;
                    }
                default:
                    {
                        ErrorInfo.SetLastError(ErrorType.S_SetBreakpointFail, "");
                        return -1;
                    }
            }
        }

        /// <summary>
        /// Condition and unknown types report success without acting.
        /// </summary>
        public int RemoveBreakpoint(BreakpointInfo breakpoint_info)
        {
            switch (breakpoint_info.Type)
            {
                case BreakpointInfo.BreakpointType.CodeFileLine:
                    {
                        return this.line_manager.RemoveBreakpoint(breakpoint_info.FileName, breakpoint_info.LineNo);
                    }
                case BreakpointInfo.BreakpointType.CodeAddress:
                    {
                        return this.line_manager.RemoveBreakpoint(breakpoint_info.Address);
                    }
                case BreakpointInfo.BreakpointType.Condition:
                    {
                        return 0;
                    }
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Applies a fixed limit instead of MaxHWBPNumber: a line below 0x20000000 is refused once
        /// the line manager already holds three or more breakpoints.
        /// </summary>
        public int IsValidBreakpoint(String Filenmae, int LineNo)
        {
            LineInfo info = this.GetLineInfo(Filenmae, LineNo);
            if (info == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_InvalidLineNum, "");
                return -1;
            }

            //硬件断点数量限制
            if ((uint)info.StartAddress < 0x20000000 && line_manager.GetBreakpointNum() > 2)
            {
                ErrorInfo.SetLastError(ErrorType.S_BreakpointOverflow, "");
                return -1;
            }


            return 0;
        }

        /// <summary>
        /// value stays null on failure; on success it holds the bytes produced from the parsed
        /// register reply.
        /// </summary>
        public int ReadRegisters(out byte[] value)
        {
            value = null;
            Command cmd = CmdGen.Create(CmdKind.CK_info_reg);
            if (this.SynSend(cmd, 10 * 1000) != 0)
            {
                return -1;
            }
            MIInfoReg inforeg = (MIInfoReg)cmd.my_mi_info;
            value = inforeg.GetRegValues();
            return 0;
        }

        /// <summary>
        /// Names are joined with a leading space each, so keys a and b give " a b", in dictionary
        /// order; the map itself goes along with the command for decoding the reply.
        /// </summary>
        public int ReadCSRs(out byte[] value)
        {
            value = null;
            if (csr_map == null)
                return -1;
            string regs = "";
            foreach(String s in csr_map.Keys)
            {
                regs = regs + " " + s;
            }
            CmdPara cmd_pra = new CmdPara();
            cmd_pra.Add(ParaKind.P_csr_list,regs);
            cmd_pra.Add(ParaKind.P_csr_map,csr_map);
            Command cmd = CmdGen.Create(CmdKind.CK_info_reg_ex, cmd_pra);
            if (this.SynSend(cmd, 10 * 1000) != 0)
            {
                return -1;
            }
            
            MIInfoRegEx csr_info = (MIInfoRegEx)cmd.my_mi_info;
            value = csr_info.GetValues();

            return 0;
        }

        /// <summary>
        /// The index must map to a known register name and value must be exactly four bytes, read
        /// in machine byte order; the command text is $name=decimal, so bytes 10 00 00 00 give
        /// $name=16.
        /// </summary>
        public int WriteRegister(int address, byte[] value)
        {
            string reg_name = CoreRegInfo.GetRegName(address);
            if (!(value != null && value.Length == 4) || reg_name == "")
            {
                return -1;
            }

            CmdPara cmd_pra = new CmdPara();
            uint wdata = BitConverter.ToUInt32(value, 0);
            cmd_pra.Add(CmdPara.K_RegValue, "$" + reg_name + "=" + wdata.ToString());
            Command cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_set_reg, cmd_pra);
            if (this.SynSend(cmd, 10 * 1000) != 0)
                return -1;
            return 0;
        }

        /// <summary>
        /// Writes size copies of value in one WriteMemory call; size 0 sends nothing and returns 0.
        /// </summary>
        public int FillMemory(uint address, int size, byte value)
        {
            byte[] buffer = new byte[size];
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = value;
            }
            return WriteMemory(address, buffer);
        }

        public String GetTimer()
        {
            return this.time_manage.GetResult();
        }
        /// <summary>
        /// Sends any GDB command text and returns the raw reply text whatever SynSend returned.
        /// </summary>
        public String CommandString(String str)
        {
            CmdPara cmd_pra = new CmdPara();
            Command cmd = CmdGen.Create(CmdKind.CK_other, cmd_pra.Add(ParaKind.P_command, str));
            SynSend(cmd);
            return cmd.my_mi_output.GetOriTxt();
        }
        #endregion

        public int SetVarFormat(VarFormat format)
        {
            return this.sym_manager.SetVarFormat(format);
        }
    }
}
