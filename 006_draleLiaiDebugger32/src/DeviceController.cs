/*
 * Runs a GDB process in MI mode against a debug server and exposes it as a device and debug API:
 * reset, run, break, step, memory, registers, symbols, breakpoints and stack frames. StoreMetadata
 * reads the configuration, StartGDBServer creates the server manager for the selected
 * DebugToolType, and StartGDB launches gdb with redirected pipes and starts a background
 * OnReceived reader. SynSend prefixes each command with a rising token and registers a waiter in
 * SynInfo. It then blocks until the reader matches a result record with that token and signals it.
 * Records that match no waiter are handled asynchronously; a stop record updates DeviceStatus and
 * raises the debug callback. The expected order is DeviceInitialize, then DebugInitialize, then
 * Reset, which connects gdb to the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using WeldeLia;
using draleLia.iDebugger32.MI;
using draleLia.iDebugger32.MICmd;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// Owns the gdb process, its pipes, the reader thread and the server manager. State is shared
    /// between caller threads and the reader thread: syn_info, asyn_output, dev_status and the
    /// virtual-break event form the handoff points between them.
    /// </summary>
    class DeviceController
    {
        /// <summary>
        /// Rendezvous object for one synchronous command. syn_output stays null until the reader
        /// thread stores the parsed reply, and only then is syn_cmd_event set.
        /// </summary>
        class ReceiveInfo
        {
            internal MIOutput syn_output;
            internal AutoResetEvent syn_cmd_event;
            internal ReceiveInfo(MIOutput output, AutoResetEvent evt) { syn_output = output; syn_cmd_event = evt; }
        }
        /// <summary>
        /// Token-keyed table of synchronous commands in flight. Every access locks the dictionary
        /// because SynSend adds and removes entries on the caller thread while OnReceived looks
        /// them up on the reader thread.
        /// </summary>
        class SynInfo
        {
            Dictionary<int, ReceiveInfo> syn_info = new Dictionary<int, ReceiveInfo>();
            internal SynInfo() { syn_info = new Dictionary<int, ReceiveInfo>(); }
            /// <summary>
            /// Returns null both for the token -1 and for a token with no entry, so such result
            /// records fall through to asynchronous handling in OnReceived.
            /// </summary>
            internal ReceiveInfo GetData(int id)
            {
                lock (syn_info)
                {
                    if (id == -1)
                        return null;
                    else if (syn_info.ContainsKey(id))
                        return syn_info[id];
                    else
                        return null;
                }
            }
            /// <summary>
            /// Removing a token that is absent is a no-op. This lets every exit path of SynSend
            /// call it without checking first.
            /// </summary>
            internal void RemoveData(int id)
            {
                lock (syn_info)
                    if (syn_info.ContainsKey(id))
                        syn_info.Remove(id);
            }
            /// <summary>
            /// Overwrites any entry already stored under the same id and returns the stored object,
            /// so the caller keeps a reference to the exact instance the reader will fill.
            /// </summary>
            internal ReceiveInfo SetData(int id, ReceiveInfo rev)
            {
                lock (syn_info)
                    return syn_info[id] = rev;
            }
            /// <summary>
            /// Counts only entries whose reply has not arrived yet. OnReceived uses a non-zero
            /// count to decide that a command is still waiting. Entries already answered but not
            /// yet removed are not counted.
            /// </summary>
            internal int GetSynCount()
            {
                int count = 0;
                lock (syn_info)
                    foreach (KeyValuePair<int, ReceiveInfo> kv in syn_info)
                        if (kv.Value.syn_output == null)
                            count++;
                return count;
            }
        }
        /// <summary>
        /// Run state of the target as seen from gdb's stop events and the commands issued here.
        /// </summary>
        enum ChipStatus
        {
            CS_Null,
            CS_Runing,
            CS_Stopped,
            CS_Terminated
        }
        enum DebugToolType
        {
            HRLink,
            JLink,
            JLinkSDK,
            Emulator,
            DAPLink,
            CKLink,
            OpenOCD,
        }
        /// <summary>
        /// Last stop location and run state of the target. Location and run state use separate
        /// locks so a stop update does not block status queries. lr_reset_value and pid are
        /// accessed without a lock.
        /// </summary>
        class DeviceStatus
        {
            object line_signal = new object();
            object chip_signal = new object();
            long pc;
            string file;
            int line;
            string function;
            ChipStatus chip_status;
            uint pid;
            uint lr_reset_value;
            internal DeviceStatus()
            {
                // A pc of -1 and a line of -1 mean that no stop has been seen yet.
                pc = -1;
                file = "";
                line = -1;
                function = "";
                // Starts as terminated, so IsChipTerminated is true before any connection;
                // PreSetBreakpoint depends on this to queue breakpoints.
                chip_status = ChipStatus.CS_Terminated;
                pid = 0;
                lr_reset_value = 0;
            }
            /// <summary>
            /// A null frame leaves the previous location unchanged. The four fields are written
            /// together under line_signal so GetLineStatus never sees a mixed location.
            /// </summary>
            internal void SetLineStatus(MIFrame frame)
            {
                lock (line_signal)
                    if (frame != null)
                    {
                        pc = frame.GetAddress();
                        file = frame.GetFile();
                        line = frame.GetLine();
                        function = frame.GetFunction();
                    }
            }
            /// <summary>
            /// The long pc is cast to int. Addresses at or above 0x80000000 become negative; for
            /// example 0x80000000 yields -2147483648.
            /// </summary>
            internal LineInfo GetLineStatus()
            {
                LineInfo info;
                lock (line_signal)
                    info = new LineInfo((int)pc, file, line, function);
                return info;
            }
            internal void SetChipStatus(ChipStatus cs)
            {
                lock (chip_signal)
                    chip_status = cs;
            }
            internal bool CheckChipStatus(ChipStatus cs)
            {
                bool statuc;
                lock (chip_signal)
                    statuc = chip_status == cs;
                return statuc;
            }
            internal ChipStatus GetChipStatus()
            {
                ChipStatus status;
                lock (chip_signal)
                    status = chip_status;
                return status;
            }
            /// <summary>
            /// Clears the lowest bit of the value. For example 0x1F5 becomes 0x1F4, and an even
            /// value is kept as is.
            /// </summary>
            internal void SetLrResetValue(uint val)
            {
                lr_reset_value = val;
                if (lr_reset_value % 2 != 0) lr_reset_value--;//低位自动补0
            }
            internal uint GetLrResetValue()
            {
                return lr_reset_value;
            }
            /// <summary>
            /// Captures the number from the first output block that contains pid="…" and ignores
            /// all later ones once pid is non-zero. For example, text containing pid="1234" stores
            /// 1234. Non-numeric text makes Convert.ToUInt32 throw, and OnReceived catches that.
            /// </summary>
            internal void GetPID(string str)
            {
                if (pid == 0 && str.IndexOf("pid=\"") != -1)
                {
                    string temp = str.Substring(str.IndexOf("pid=\""));
                    temp = temp.Substring(temp.IndexOf('"') + 1);
                    temp = temp.Substring(0,temp.IndexOf('"'));
                    pid = Convert.ToUInt32(temp);
                }
            }
        }
        /// <summary>
        /// Measures how long it has been since the last synchronous command finished. While a
        /// command is in flight (locked), no interval is reported.
        /// </summary>
        class IntervalStatus
        {
            /// <summary>
            /// Passing false records the current time as the start of a quiet period. Passing true
            /// only marks the busy state and keeps the old timestamp.
            /// </summary>
            public void SetLastTime(bool locked)
            {
                lock (obj)
                {
                    this.locked = locked;
                    if (!locked)
                    {
                        last_time = DateTime.Now;
                    }
                }
            }
            /// <summary>
            /// Returns the elapsed DateTime ticks (100 ns units) since the last unlock, or -1 while
            /// locked. For example, 0.3 s after a command completes it returns about 3,000,000.
            /// </summary>
            public long GetInterval()
            {
                lock (obj)
                {
                    if (!locked)
                    {
                        return DateTime.Now.Subtract(last_time).Ticks;
                    }
                }
                return -1;
            }
            /// <summary>
            /// Starts locked, so GetInterval returns -1 until the first SetLastTime(false).
            /// </summary>
            bool locked = true;
            object obj = new object();
            DateTime last_time;
        }
        /// <summary>
        /// Serialises writes to gdb's stdin. The reader thread also writes (WriteEnter) while
        /// caller threads send commands.
        /// </summary>
        object wt_signal = new object();
        /// <summary>
        /// Loop condition for OnReceived. Terminate clears it to stop the reader.
        /// </summary>
        bool flag = true;
        /// <summary>
        /// Token counter. StartGDB resets it to 1 and SynSend pre-increments it, so the first token
        /// sent to a new gdb is 2.
        /// </summary>
        int id = +1;//自增发送命令ID
        string c_filename = "";
        string ELF_file = "";
        string gdb_path = "";
        Process gdb_handle = null;
        StreamWriter wt_stream = null;
        StreamReader rd_stream = null;
        Thread read_thread = null;
        OnDebugCallback de_call_back;
        OnMemoryCallback memory_call_back;
        bool mem_call_back_flag = true;
        /// <summary>
        /// Shared between SynSend, WriteMemory and mem_call_back_process to debounce the memory
        /// callback.
        /// </summary>
        IntervalStatus interval_status = new IntervalStatus();
        /// <summary>
        /// Set by WriteMemory to ask mem_call_back_process for a memory-changed notification.
        /// </summary>
        AutoResetEvent mem_call_back_event = new AutoResetEvent(false);
        /// <summary>
        /// Handoff between the two phases of the OnReceived loop: phase 0 stores a parsed block
        /// here, and phase 1 consumes it.
        /// </summary>
        MIOutput asyn_output;
        /// <summary>
        /// Parses one complete MI output block, up to the "(gdb)" prompt, into an MIOutput.
        /// </summary>
        MICmdParser mi_cmd_parser;
        DeviceStatus dev_status;
        SymbolManager sym_manager;
        LineInfoManager line_manager;
        Metadata my_metadata = null;
        string gdb_log_path = "";
        string gdb_log_file = "";
        string gdb_server_log_file = "";
        /// <summary>
        /// Sits between gdb and the server for every tool except HRLink; Reset swaps the server
        /// port for the port this agent provides.
        /// </summary>
        SocketAgent socket_agent = new SocketAgent();
        TimeManage time_manage;
        IServer server_manager = null;
        /// <summary>
        /// Breakpoints queued by PreSetBreakpoint while the target is terminated. Reset applies
        /// them after connecting and then clears the list.
        /// </summary>
        List<BreakpointInfo> breakpoint_pool = new List<BreakpointInfo>();
        /// <summary>
        /// Only its count matters. It holds one entry per queued breakpoint whose address is below
        /// 0x20000000 and is compared with LineInfoManager.MaxHWBPNumber.
        /// </summary>
        List<byte> hw_breakpoint_pool = new List<byte>();
        /// <summary>
        /// Set by the reader thread when a stop arrives during a virtual break; CauseBreak waits on
        /// it.
        /// </summary>
        AutoResetEvent virtual_break_call_back_event = new AutoResetEvent(false);
        string[] device_list = null;
        string dev_name = "";
        SynInfo syn_info;
        DebugToolType debug_tool;
        /// <summary>
        /// While true, stop events do not raise the debug callback; they only release CauseBreak.
        /// </summary>
        bool is_virtual_break = false;
        List<UInt32> spliters = new List<UInt32>();
        /// <summary>
        /// Lock object that lets only one SynSend run at a time.
        /// </summary>
        static object syn_send_signal;
        /// <summary>
        /// A named mutex is shared by every process that opens the same name. In HRLink mode the
        /// virtual break holds it for its whole duration.
        /// </summary>
        Mutex vb_mutex = new Mutex(false, "GDBVirtualBreak");
        /// <summary>
        /// Becomes true at the first stop event that reaches the debug callback.
        /// </summary>
        bool is_initialized = false;
        /// <summary>
        /// CSR names mapped to ints, taken from the CSRList metadata. ReadCSRs refuses to run while
        /// it is null.
        /// </summary>
        Dictionary<String, int> csr_map = null;

        static DeviceController() { }
        /// <summary>
        /// Log file names include the current ticks, so instances created at different moments get
        /// different file names. StoreMetadata later replaces the default log folder with the
        /// folder of GDBServerPath.
        /// </summary>
        internal DeviceController()
        {
            mi_cmd_parser = new MICmdParser();
            syn_send_signal = new object();
            flag = true;
            id = +1;
            c_filename = "";
            dev_status = new DeviceStatus();
            sym_manager = new SymbolManager(this);
            line_manager = new LineInfoManager(this);
            time_manage = new TimeManage();
            breakpoint_pool = new List<BreakpointInfo>();
            hw_breakpoint_pool = new List<byte>();
            device_list = null;
            dev_name = "";
            syn_info = new SynInfo();
            gdb_log_path = "D:\\GDB_LOG\\";
            gdb_log_file = "GDB_" + DateTime.Now.Hour.ToString() + "_" + DateTime.Now.Ticks.ToString() + ".log";
            gdb_server_log_file = "GDB Server_" + DateTime.Now.Ticks.ToString() + ".log";
        }
        /// <summary>
        /// Finaliser that deletes this instance's gdb and server log files. Any failure to delete
        /// is ignored, and it runs on the finaliser thread whenever the object is collected.
        /// </summary>
        ~DeviceController()
        {
            string fulllog_path = System.IO.Path.Combine(gdb_log_path, gdb_log_file);
            if (System.IO.File.Exists(fulllog_path))
            {
                try
                {
                    System.IO.File.Delete(fulllog_path);
                }
                catch
                { }
            }
            string gd_fulllog_path = System.IO.Path.Combine(gdb_log_path, gdb_server_log_file);
            if (System.IO.File.Exists(gd_fulllog_path))
            {
                try
                {
                    System.IO.File.Delete(gd_fulllog_path);
                }
                catch
                { }
            }
        }
        /// <summary>
        /// Reads the configuration into fields in a fixed order. It returns false at the first
        /// missing required key (ElfFile, GDBPath, MemoryCallback, GDBServerPath, MaxPoint); fields
        /// read before that point stay assigned. DebugTool and SourceFolder are optional.
        /// </summary>
        internal bool StoreMetadata(Metadata metadata)
        {
            object value;
            metadata.GetMetadata("ElfFile", out value);
            if (value != null)
            {
                ELF_file = (string)value;
            }
            else
            {
                return false;
            }

            value = null;
            metadata.GetMetadata("GDBPath", out value);
            if (value != null)
            {
                gdb_path = (string)value;
            }
            else
            {
                return false;
            }

            value = null;
            metadata.GetMetadata("MemoryCallback", out value);
            if (value != null)
            {
                memory_call_back = (OnMemoryCallback)value;
            }
            else
            {
                return false;
            }

            value = null;
            metadata.GetMetadata("GDBServerPath", out value);
            if (value != null)
            {
                // The log folder becomes the directory of the server executable, with a trailing
                // backslash. For example "dir\\server.exe" gives "dir\\", and gdb_log_path + file
                // name then forms a full path.
                gdb_log_path = (string)value;
                gdb_log_path = Path.GetDirectoryName(gdb_log_path);
                if (!gdb_log_path.EndsWith("\\"))
                {
                    gdb_log_path += "\\";
                }
            }
            else
            {
                return false;
            }

            value = null;
            metadata.GetMetadata("DebugTool", out value);
            // A missing DebugTool, like any value not listed below, selects HRLink.
            if (value == null)
            {
                debug_tool = DebugToolType.HRLink;
            }
            else if ((string)value == "JLink")
            {
                // JLinkSDK.ini is looked up in the server's folder resolved just above; if the
                // file is present, JLinkSDK is used instead of JLink.
                if (File.Exists(Path.Combine(gdb_log_path, "JLinkSDK.ini")))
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
            {
                debug_tool = DebugToolType.HRLink;
            }

            value = null;
            metadata.GetMetadata("MaxPoint", out value);
            if (value != null)
            {
                // Stored as one less than the configured value, so MaxPoint 4 lets three
                // low-address breakpoints through in PreSetBreakpoint. A boxed value that is not
                // an int makes the cast throw.
                LineInfoManager.MaxHWBPNumber = (int)value - 1;
            }
            else
            {
                return false;
            }

            value = null; 
            metadata.GetMetadata("SourceFolder",out value);
            if(value != null)
            {
                // When absent, MIInfoLine.SourceFolder keeps whatever static value it already had.
                MIInfoLine.SourceFolder = value.ToString();
            }
            return true;
        }
        /// <summary>
        /// Debounce loop for memory notifications. It waits for mem_call_back_event, then polls
        /// until more than 2,000,000 ticks (0.2 s) pass with no synchronous command in flight, and
        /// calls memory_call_back once. A burst of writes therefore yields one callback. Exceptions
        /// are swallowed, and the loop keeps going while mem_call_back_flag is true.
        /// </summary>
        void mem_call_back_process()
        {
            while (mem_call_back_flag)
            {
                try
                {
                    mem_call_back_event.WaitOne(-1, true);
                    while (true)
                    {
                        // -1 means a command is in flight, so the loop sleeps 200 ms. A value from
                        // 0 to 2,000,000 means the quiet period has not elapsed yet, and the loop
                        // re-polls at once.
                        long inter = interval_status.GetInterval();
                        if (inter > 2000000)
                        {
                            Logger.DebugMessage("MemCallBack: ", "");
                            memory_call_back();
                            // Discards any Set made by writes that happened during the wait, so
                            // those writes are covered by this callback instead of triggering
                            // another one.
                            mem_call_back_event.Reset();
                            break;
                        }
                        else if (inter == -1)
                        {
                            System.Threading.Thread.Sleep(200);
                        }
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }
        /// <summary>
        /// Builds c_filename with an external compiler: it compiles to a .o, then links to a .exe
        /// beside the source. The method fails if the old .exe cannot be deleted, and it succeeds
        /// only if a fresh .exe exists afterwards; compiler exit codes are not checked.
        /// </summary>
        int CompileProject()
        {
            System.IO.File.Delete(System.IO.Path.ChangeExtension(c_filename, ".exe"));
            if (System.IO.File.Exists(System.IO.Path.ChangeExtension(c_filename, ".exe")))
                return -1;

            Process p1 = new Process();
            p1.StartInfo.Arguments = "-Wall -g  -c \"" + c_filename + "\" -o \"" + System.IO.Path.ChangeExtension(c_filename, ".o") + "\"";
            p1.StartInfo.FileName = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\mingw32-gcc.exe";
            p1.StartInfo.WorkingDirectory = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\";
            p1.Start();
            p1.WaitForExit();
            p1.Close();

            p1 = new Process();
            p1.StartInfo.Arguments = " -o \"" + System.IO.Path.ChangeExtension(c_filename, ".exe") + "\"  \"" + System.IO.Path.ChangeExtension(c_filename, ".o") + "\"";
            p1.StartInfo.FileName = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\mingw32-g++.exe";
            p1.StartInfo.WorkingDirectory = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\";
            p1.Start();
            p1.WaitForExit();
            p1.Close();

            if (!System.IO.File.Exists(System.IO.Path.ChangeExtension(c_filename, ".exe")))
                return -1;
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Starts or restarts the debug server for one of three phases. DeviceInit creates the
        /// manager that matches debug_tool and runs DeviceInitialize. DebugInit reuses that
        /// manager. Reset builds a new manager and calls Reset on it. Every failure terminates the
        /// manager, records the last error and returns -1.
        /// </summary>
        internal int StartGDBServer(Metadata metadata, ServerManager.StartupType type)
        {
            if (type == ServerManager.StartupType.ST_DeviceInit)
            {
                //在设备初始化的时候根据不同的模式启动不同的Server管理器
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

                //启动GDB Server
                if (!server_manager.DeviceInitialize(metadata))
                {
                    server_manager.Terminate();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败[StartGDBServer]");
                    return -1;
                }
            }
            else if (type == ServerManager.StartupType.ST_DebugInit)
            {
                //启动GDB Server
                if ((server_manager == null) || (!server_manager.DebugInitialize(metadata)))
                {
                    if (server_manager != null)
                        server_manager.Terminate();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败[StartGDBServer]");
                    return -1;
                }
            }
            else if (type == ServerManager.StartupType.ST_Reset)
            {
                //在设备初始化的时候根据不同的模式启动不同的Server管理器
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
                else
                {
                    server_manager = new ServerManager();
                }

                //启动GDB Server
                server_manager.SetDeviceName(dev_name);
                if ((server_manager == null) || (!server_manager.Reset(metadata)))
                {
                    server_manager.Terminate();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器复位失败[StartGDBServer]");
                    return -1;
                }
            }
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Starts a fresh gdb in MI mode, killing any previous gdb first. The ELF file is passed
        /// only when it is set and no_elf is false. Both standard streams are redirected, and a
        /// background reader thread is started on the new stdout.
        /// </summary>
        int StartGDB(OnDebugCallback call_back, bool no_elf)
        {
            if (gdb_handle != null)
            {
                try
                {
                    gdb_handle.Kill();
                    gdb_handle.WaitForExit();
                }
                catch (System.Exception)
                {
                };
                gdb_handle = null;
            }

            gdb_handle = new Process();
            // With no_elf, or when no ELF path is stored, gdb starts without a program file.
            if (ELF_file != "" && !no_elf)
                gdb_handle.StartInfo.Arguments = "-interpreter=mi -l 300 \"" + ELF_file + "\"";
            else
                gdb_handle.StartInfo.Arguments = "-interpreter=mi -l 300 ";
            gdb_handle.StartInfo.FileName = gdb_path;
            gdb_handle.StartInfo.UseShellExecute = false;
            gdb_handle.StartInfo.RedirectStandardInput = true;
            gdb_handle.StartInfo.RedirectStandardOutput = true;
            gdb_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdb_handle.StartInfo.CreateNoWindow = true;
            try
            {
                gdb_handle.Start();
            }
            catch (System.Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "GDB启动失败[StartGDB]");
                return -1;
            }
            // Tokens restart for the new process. SynSend increments before use, so the first
            // token sent is 2.
            id = 1;
            wt_stream = gdb_handle.StandardInput;
            rd_stream = gdb_handle.StandardOutput;
            de_call_back = call_back;

            // Any previous reader leaves its loop on its own, because OnReceived only runs while
            // its captured reader is still rd_stream, and rd_stream was just replaced.
            read_thread = new Thread(OnReceived);
            read_thread.Name = "OnReceived GDBServer";
            read_thread.IsBackground = true;
            read_thread.Start();

            SymbolManager.load_gdb_script = false;
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Needs server_manager to exist, so it must run after a successful DeviceInitialize. The
        /// name is also kept for later reapplication during a reset.
        /// </summary>
        public UInt32 SetDevice(string name)
        {
            server_manager.SetDeviceName(name);
            dev_name = name;
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Alternative start-up that launches gdb without starting a server. It then enables the
        /// gdb and remote logs, turns async mode on, and picks the text decoder from gdb's target
        /// charset.
        /// </summary>
        public int JLinkInitialize(OnDebugCallback call_back, Metadata metadata)
        {
            my_metadata = metadata;
            if (!StoreMetadata(metadata))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败，元数据无效[DeviceInitialize]");
                return -1;
            }
            if (StartGDB(call_back, false) != (int)ErrorType.S_Success)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，启动GDB失败[DebugInitialize]");
                return -1;
            }

            // The logging commands go through SynSend, so gdb must already be running at this
            // point.
            if ((int)ErrorType.S_Success != GenerateLocalLog(gdb_log_path + gdb_log_file))
                return -1;
            if ((int)ErrorType.S_Success != GenerateRemoteLog(gdb_log_path + gdb_server_log_file))
                return -1;

            CmdPara param = new CmdPara();
            Command cmd = null;
            cmd = CmdGen.Create(CmdKind.CK_set_async_on, null);
            if (SynSend(cmd, 10000) != (int)ErrorType.S_Success)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "发送命令失败CK_set_async_on[DebugInitialize]");
                return -1;
            }

            // The charset reply selects the decoder for MICmdParser. CP936 selects GBK, CP20936
            // selects GB2312, and any other reply text selects UTF-8. When the reply carries no
            // info, the decoder stays as it was.
            cmd = CmdGen.Create(CmdKind.CK_other, param.Add((uint)CmdPara.Type.CP_Str, "show target-charset"));
            if (SynSend(cmd) != (int)ErrorType.S_Success)
                return -1;
            if (cmd.my_mi_info != null)
            {
                if (cmd.my_mi_info.toString().Contains("CP936"))
                    MICmdParser.Decoder = Encoding.GetEncoding("GBK").GetDecoder();
                else if (cmd.my_mi_info.toString().Contains("CP20936"))
                    MICmdParser.Decoder = Encoding.GetEncoding("GB2312").GetDecoder();
                else
                    MICmdParser.Decoder = new UTF8Encoding().GetDecoder();
            }
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// First stage of a session. It loads the metadata, creates and starts the server manager,
        /// and caches that manager's device list. Each failure stage returns its own fixed code.
        /// </summary>
        public int DeviceInitialize(Metadata metadata)
        {
            my_metadata = metadata;
            if (!StoreMetadata(metadata))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败，元数据无效[DeviceInitialize]");
                return 24586;
            }

            if (StartGDBServer(metadata, ServerManager.StartupType.ST_DeviceInit) != (int)ErrorType.S_Success)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败，启动GDB Server失败[DeviceInitialize]");
                return 24587;
            }
            device_list = server_manager.GetDeviceList();
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Second stage. It clears queued breakpoints, loads the metadata, picks the core register
        /// table, loads the CSR map, initialises the existing server, starts gdb, enables async
        /// mode and sets the decoder. It does not connect gdb to the target; Reset does that.
        /// </summary>
        public int DebugInitialize(OnDebugCallback call_back, Metadata metadata)
        {
            breakpoint_pool.Clear();
            hw_breakpoint_pool.Clear();

            my_metadata = metadata;
            if (!StoreMetadata(metadata))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，元数据无效[DebugInitialize]");
                return 24588;
            }

            object value;
            metadata.GetMetadata("Processor", out value);
            // The match ignores case through ToUpper. RV32I is tested first, so a string
            // containing both tags selects RV32I, and any other value, or none, selects the
            // Cortex-M0 table.
            if (value != null && value.ToString().ToUpper().Contains("RV32I"))
                CoreRegInfo.InitRV32IReg();
            else if (value != null && value.ToString().ToUpper().Contains("RV32E"))
                CoreRegInfo.InitRV32EReg();
            else
                CoreRegInfo.InitCortexM0Reg();
            metadata.GetMetadata("CSRList", out value);
            if (value != null)
            {
                // The as-cast gives null for a value of any other type, which leaves ReadCSRs
                // returning -1.
                csr_map = value as Dictionary<String, int>;
            }
            if (StartGDBServer(metadata, ServerManager.StartupType.ST_DebugInit) != (int)ErrorType.S_Success)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，启动GDB Server失败[DebugInitialize]");
                return 24589;
            }
            if (StartGDB(call_back, false) != (int)ErrorType.S_Success)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，启动GDB失败[DebugInitialize]");
                return 24590;
            }

            CmdPara param = new CmdPara();
            Command cmd = null;
            cmd = CmdGen.Create(CmdKind.CK_set_async_on, null);
            // Async mode is sent with a 10 s limit; the later stop notifications that OnReceived
            // handles arrive as out-of-band records.
            if (SynSend(cmd, 10000) != (int)ErrorType.S_Success)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "发送命令失败CK_set_async_on[DebugInitialize]");
                return 24592;
            }

            cmd = CmdGen.Create(CmdKind.CK_other, param.Add((uint)CmdPara.Type.CP_Str, "show target-charset"));
            if (SynSend(cmd) != (int)ErrorType.S_Success)
                return -1;
            if (cmd.my_mi_info != null)
            {
                if (cmd.my_mi_info.toString().Contains("CP936"))
                    MICmdParser.Decoder = Encoding.GetEncoding("GBK").GetDecoder();
                else if (cmd.my_mi_info.toString().Contains("CP20936"))
                    MICmdParser.Decoder = Encoding.GetEncoding("GB2312").GetDecoder();
                else
                    MICmdParser.Decoder = new UTF8Encoding().GetDecoder();
            }
            return (int)ErrorType.S_Success;
        }
        public string[] GetDeviceList()
        {
            return device_list;
        }
        public bool IsInitialized()
        {
            return is_initialized;
        }

        /// <summary>
        /// Run state as last recorded: Step and Execute set running after a successful send, and
        /// the reader sets stopped on a stop event.
        /// </summary>
        public bool IsChipRunning()
        {
            return dev_status.CheckChipStatus(ChipStatus.CS_Runing);
        }
        public bool IsChipStopped()
        {
            return dev_status.CheckChipStatus(ChipStatus.CS_Stopped);
        }
        public bool IsChipTerminated()
        {
            return dev_status.CheckChipStatus(ChipStatus.CS_Terminated);
        }
        /// <summary>
        /// Uses the command's own Check as the reply validator. Callers read cmd.my_mi_info or
        /// cmd.my_mi_output after a successful return.
        /// </summary>
        public int SynSend(Command cmd, int time_out = -1)
        {
            return SynSend(cmd.Generate(), new ProcResult(cmd.Check), time_out);
        }
        /// <summary>
        /// Sends one command and waits for its tokenised reply, one call at a time under
        /// syn_send_signal. -1 waits forever; any other timeout is capped at 20000 ms, so 30000
        /// becomes 20000. Every exit path removes the token entry, and success needs both a reply
        /// and a passing check.
        /// </summary>
        public int SynSend(string cmd, ProcResult check, int time_out = -1)
        {
            lock (syn_send_signal)
            {
                if (time_out != -1)
                    time_out = Math.Min(time_out, 20000);

                // The timing key is the text before the first space, so the command text must
                // contain a space; otherwise Substring throws.
                string key = cmd.Substring(0, cmd.IndexOf(' '));
                time_manage.Start(key);

                id++;
                int tid = id;
                AutoResetEvent signal = new AutoResetEvent(false);
                // The waiter is registered before the write, so a reply that arrives immediately
                // still finds its entry.
                ReceiveInfo rev = syn_info.SetData(tid, new ReceiveInfo(null, signal));
                if (WriteCommand(cmd, tid) == 0)
                {
                    // Marks a command as in flight so the memory callback debounce does not fire
                    // mid-command.
                    interval_status.SetLastTime(true);
                    if (signal.WaitOne(time_out, true))
                    {
                        interval_status.SetLastTime(false);
                        time_manage.End(key);
                        // A signal with a null output is reported as a parse failure. The reader
                        // only sets the event after storing output, so this path covers an entry
                        // that was signalled without a stored reply.
                        MIOutput output = rev.syn_output;
                        if (output != null)
                        {
                            if (check != null)
                            {
                                if (!check(output))
                                {
                                    ErrorInfo.SetLastError(ErrorType.S_StatusError, "GDB回复命令状态错误[SynSend]");
                                    syn_info.RemoveData(tid);
                                    return -1;
                                }
                            }
                            syn_info.RemoveData(tid);
                            return (int)ErrorType.S_Success;
                        }
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB回复命令解析失败[SynSend]");
                        syn_info.RemoveData(tid);
                        return -1;
                    }
                    // After a timeout the entry is removed, so a reply that arrives later finds no
                    // waiter and goes to asynchronous handling.
                    interval_status.SetLastTime(false);
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB通讯超时[SynSend]");
                    syn_info.RemoveData(tid);
                    return -1;
                }
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB通讯失败[SynSend]");
                syn_info.RemoveData(tid);
                return -1;
            }
        }
        /// <summary>
        /// Prepends the decimal token, which makes it the MI token prefix. For example, id 5 and
        /// "-exec-next" give "5-exec-next", and gdb's reply "5^done" carries 5 back to GetData.
        /// </summary>
        public int WriteCommand(string cmd, int id)
        {
            cmd = Convert.ToString(id) + cmd;
            return WriteCommand(cmd);
        }
        /// <summary>
        /// Fails early when the server manager reports its process is no longer alive. With no
        /// manager, as in JLinkInitialize, the check is skipped and the line is written anyway.
        /// </summary>
        public int WriteCommand(string cmd)
        {
            if (server_manager != null && !server_manager.IsAlive())
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB Server进程已经异常退出");
                return -1;
            }
            try
            {
                Logger.DebugMessage("DLL Output:", cmd);//记GDB管道的日志
                lock (wt_signal)
                {
                    wt_stream.WriteLine(cmd);
                }
            }
            catch (System.Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB通讯失败[WriteCommand]");
                return -1;
            }
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// WriteLine adds its own line break after "\n", so gdb receives empty input lines.
        /// </summary>
        public int WriteEnter()
        {
            return WriteCommand("\n");
        }
        /// <summary>
        /// Reader thread with two states. State 0 collects lines up to the "(gdb)" prompt, parses
        /// the block, and either hands it to a waiting SynSend (token match) or stores it in
        /// asyn_output and switches to state 1. State 1 handles out-of-band records, then returns
        /// to state 0. The loop ends when flag is cleared or rd_stream points to a newer stream.
        /// </summary>
        public void OnReceived()
        {//接收GDB返回，根据返回进行进一步处理
            StringBuilder output = new StringBuilder();
            StringBuilder output_temp = new StringBuilder();
            string m_name = "";
            byte status = 0;
            StreamReader reader = rd_stream;
            while (flag && reader == rd_stream)
            {
                try
                {
                    if (status == 0)
                    {
                        string lineStr = reader.ReadLine();
                        if (lineStr != null && lineStr != "")
                        {
                            // Every stop line makes the reader send an empty line to gdb, before
                            // any other handling of that line.
                            if (lineStr.StartsWith("*stopped"))
                            {
                                WriteEnter(); //解决b命令后再s命令问题
                                // A stop line without a frame that arrives while a synchronous
                                // command is still unanswered is parked in output_temp. It is
                                // replayed after that command completes, so it is parsed in a
                                // later block and not mixed into the command's reply.
                                if (!lineStr.StartsWith("*stopped,frame=") && syn_info.GetSynCount() > 0)
                                {//非断点出现，并且还未接收到命令完成信息出现，为命令暂时中断信息，需要保存继续后面自动读取
                                    Logger.DebugMessage("Restore stopped -- GDB Output:", lineStr);
                                    output_temp.Append("\r\n").Append(lineStr);
                                    continue;
                                }
                            }
                            Logger.DebugMessage("GDB Output:", lineStr);    //记GDB管道的日志
                            output.Append("\r\n").Append(lineStr);
                            // The prompt marks the end of one MI output block; only then is the
                            // accumulated text parsed.
                            if (lineStr.Trim() == "(gdb)")
                            {
                                MIOutput tempData = null;
                                m_name = output.ToString();
                                dev_status.GetPID(m_name);
                                try
                                {
                                    tempData = mi_cmd_parser.ParseCmd(output.ToString());
                                }
                                catch (Exception ex)
                                {
                                    // Parse errors are shown in a message box from the reader
                                    // thread. tempData stays null, and the block is dropped.
                                    System.Windows.Forms.MessageBox.Show(ex.Message + '\n' + ex.StackTrace);
                                }

                                if (tempData != null)
                                {
                                    MIResultRecord mirr = tempData.GetMIResultRecord();
                                    if (mirr != null)
                                    {
                                        ReceiveInfo rev = syn_info.GetData(mirr.GetToken());
                                        // A token with no waiter, or a waiter that has already
                                        // been answered, is treated like an asynchronous record.
                                        if (rev != null && rev.syn_output==null)
                                        {
                                            rev.syn_output = tempData;
                                            rev.syn_cmd_event.Set();
                                            Logger.StatusMessage("SynGDB:" + m_name);
                                        }
                                        else
                                        {
                                            asyn_output = tempData;
                                            status = 1;
                                        }
                                    }
                                    else
                                    {
                                        asyn_output = tempData;
                                        status = 1;
                                    }
                                }
                                output.Clear();
                                // Parked stop lines are moved back into the buffer only once no
                                // command is waiting, so they join the next block that ends with a
                                // prompt.
                                if (syn_info.GetSynCount() == 0 && output_temp.Length > 0)
                                {
                                    output.Append(output_temp);
                                    output_temp.Clear();
                                }
                            }
                        }
                    }
                    else
                    {
                        // Asynchronous phase. It runs on the next loop iteration without reading a
                        // line, and then resets status to 0.
                        if (asyn_output != null)
                        {
                            bool data_abort = false;
                            Logger.StatusMessage("AsynGDB:" + m_name);
                            foreach (MIOOBRecord moob in asyn_output.GetMIOOBRecords())
                            {
                                if (moob.GetType().Name == "MILogStreamOutput")
                                {
                                    MILogStreamOutput logOut = (MILogStreamOutput)moob;
                                    // A remote failure warning earlier in the same block makes the
                                    // stop callback report { 0, -1 } instead of { 0, 0 }. The flag
                                    // only affects stop records that come after the warning in the
                                    // record list.
                                    if (logOut.GetCString().StartsWith("warning: Remote failure reply: E 00"))
                                    {
                                        ErrorInfo.SetLastError(ErrorType.S_RemoteFail, logOut.toString());
                                        data_abort = true;
                                    }
                                }
                                if (moob.GetType().Name == "MIExecAsyncOutput")
                                {
                                    MIExecAsyncOutput aysnOut = (MIExecAsyncOutput)moob;
                                    if (aysnOut.IsStopped())
                                    {
                                        //收到停止信号，获取当前的代码行信息并刷帧
                                        MIStoppedEvent sp = new MIStoppedEvent((MIExecAsyncOutput)moob);
                                        // A stop refreshes the stored location and state and
                                        // clears the symbol and line caches, so values read after
                                        // the stop come fresh from gdb.
                                        dev_status.SetLineStatus(sp.GetFrame());
                                        dev_status.SetChipStatus(ChipStatus.CS_Stopped);
                                        sym_manager.ClearBuffer();
                                        line_manager.ClearBuffer();

                                        // During a virtual break the UI callback is suppressed,
                                        // and the stop only releases the CauseBreak waiting for
                                        // it.
                                        if (is_virtual_break)
                                        {
                                            virtual_break_call_back_event.Set();
                                        }
                                        else
                                        {
                                            if (de_call_back != null)
                                            {
                                                is_initialized = true;
                                                if (data_abort == true)
                                                    de_call_back((int)iConstants.RunStoppedCall, new int[] { 0, -1 });
                                                else
                                                    de_call_back((int)iConstants.RunStoppedCall, new int[] { 0, 0 });
                                            }
                                        }
                                    }
                                }
                            }
                            // State returns to 0 even when asyn_output was null, but in that case
                            // the loop stays in state 1 until the catch handler or a new block
                            // resets it.
                            status = 0;
                        }
                    }
                }
                catch (System.Exception ex)
                {//异常，重置获取管道工具
                    // Any exception, for example a closed pipe, is logged, and the loop falls back
                    // to reading lines with the pending async block discarded.
                    Logger.Log(ex.Message);
                    status = 0;
                    asyn_output = null;
                }
            }
        }
        /// <summary>
        /// Starts a break the UI does not see. For HRLink it blocks on the named mutex; for other
        /// tools it flags the socket agent and sends "vbreak+" to the server. The event is reset
        /// first so an old stop cannot release CauseBreak early.
        /// </summary>
        public void EnterVirtualBreak()
        {
            is_virtual_break = true;
            virtual_break_call_back_event.Reset();
            if (debug_tool == DebugToolType.HRLink)
                vb_mutex.WaitOne();
            else
            {
                socket_agent.VirtualBreak = true;
                server_manager.SendRemoteCommand("vbreak+");
            }
        }
        /// <summary>
        /// Undoes EnterVirtualBreak. ReleaseMutex must run on the thread that acquired the mutex,
        /// so for HRLink both calls must come from the same thread.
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
        /// <summary>
        /// Builds the call stack for display, then checks whether the stop came from an exception
        /// return. If so, it appends a frame for the fault address read from the stacked registers.
        /// A failed stack command returns an empty array.
        /// </summary>
        public FrameInfo[] GetFrameInfo()
        {
            Command cmd = CmdGen.Create(CmdKind.CK_stack_list_frames, null);
            if (SynSend(cmd, 10000) != (int)ErrorType.S_Success)
            {
                return new FrameInfo[0];
            }
            MIStackListFramesInfo frames = (MIStackListFramesInfo)cmd.my_mi_info;
            List<FrameInfo> result = new List<FrameInfo>();
            MIFrame[] temps = frames.GetMIFrames();
            // Labels count down from the outermost frame. With three frames the list reads " 2 :
            // …", " 1 : …", " 0 : …" in gdb's order.
            int n = temps.Length - 1;
            foreach (MIFrame temp in temps)
            {
                WeldeLia.FrameInfo frame = new WeldeLia.FrameInfo();
                frame.Address = (int)temp.GetAddress();
                frame.Deep = temp.GetLevel();
                frame.FileName = temp.GetFile();
                frame.LineNo = temp.GetLine();
                frame.Name = temp.GetFunction();
                frame.Language = temp.GetFunction() != "" ? "C" : "??";
                if (frame.Name == "")
                    frame.Name = "?? (0x" + Convert.ToString(frame.Address, 16).ToUpper().PadLeft(8, '0') + ")";
                frame.Name = " " + (n--) + " : " + frame.Name;
                result.Add(frame);
            }

            //检查LR指针是否为中断返回，如果是则进入hardfault而非断点，为异常状态
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (SynSend(cmd) == (int)ErrorType.S_Success)
            {
                MIInfoReg m_reg = (MIInfoReg)cmd.my_mi_info;
                uint pc = m_reg.GetLrResetValue();
                // The test requires the top nibble to be F and the low two bits to be 01. For
                // example, 0xFFFFFFF9 & 0xF0000003 = 0xF0000001 matches, while 0x08000123 gives
                // 0x00000003 and does not.
                if ((pc & 0xF0000003) == 0xF0000001)
                {//该触发为挂起异常导致，PC指针为hardfault地址
                    // The word 24 bytes above SP is read and treated as the fault address, as the
                    // comment above says.
                    pc = m_reg.GetSpValue() + 0x18;
                    Dictionary<uint, byte[]> buffer = new Dictionary<uint, byte[]>();
                    if (ReadMemory(pc, 4, ref buffer) == (int)ErrorType.S_Success)
                    {
                        // The reply may be split into chunks keyed by start address. Each byte is
                        // placed by its offset from pc into four slots, and the value is used only
                        // when all four are filled. BitConverter then reads it in the host's byte
                        // order.
                        byte?[] new_buffer = { null, null, null, null };
                        foreach (uint address in buffer.Keys)
                        {
                            int i = 0;
                            foreach (byte vc in buffer[address])
                            {
                                if ((address + i) >= pc && (address + i) <= pc + 3)
                                {
                                    new_buffer[address + i - pc] = vc;
                                }
                                i++;
                            }
                        }
                        List<byte> data = new List<byte>();
                        foreach (byte? v in new_buffer)
                        {
                            if (v != null)
                                data.Add((byte)v);
                        }
                        if (data.Count == 4)
                        {
                            uint vv = BitConverter.ToUInt32(data.ToArray(), 0);//hardfault address

                            // The extra frame always gets the address and depth. File, line and
                            // name are added only when a line lookup for that address succeeds.
                            LineInfo li = GetLineInfo((int)vv);
                            WeldeLia.FrameInfo frame = new WeldeLia.FrameInfo();
                            frame.Address = (int)vv;
                            if (li != null)
                            {
                                frame.FileName = li.FileName;
                                frame.Language = li.FunctionName != "" ? "C" : "??";
                                frame.LineNo = li.LineNo;
                                frame.Name = "HardFault Address";
                            }
                            frame.Deep = result.Count;
                            result.Add(frame);
                        }
                    }
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// Fakes a stop notification after 50 ms without touching the target, so the UI refreshes
        /// as if a step had finished.
        /// </summary>
        void OnVirtualRefreshThread()
        {
            Thread.Sleep(50);
            if (de_call_back != null)
            {
                de_call_back((int)iConstants.RunStoppedCall, new int[] { 0, 0 });
            }
        }
        int VirtualRefresh()
        {
            Thread thread = new Thread(OnVirtualRefreshThread);
            thread.Name = "Virtual refresh memory thread";
            thread.Start();
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Issues one step. DebugProcessControl's virtual step state can divert it: Step performs a
        /// full Reset instead, and STEPi clears the state and sends a fake stop refresh. Otherwise
        /// the matching exec command is sent with no timeout, and on success the chip is marked
        /// running until the reader sees the next stop.
        /// </summary>
        public int Step(WeldeLia.StepType type)
        {
            if (DebugProcessControl.Instance.VirtualStep == VirtualStepType.Step)
            {
                return Reset();
            }
            else if (DebugProcessControl.Instance.VirtualStep == VirtualStepType.STEPi)
            {
                DebugProcessControl.Instance.VirtualStep = VirtualStepType.None;
                VirtualRefresh();
                return (int)ErrorType.S_Success;
            }

            Command cmd = null;
            switch (type)
            {
                case WeldeLia.StepType.StepInto:
                    LineInfo info = dev_status.GetLineStatus();
                    cmd = CmdGen.Create(CmdKind.CK_exec_step, null);
                    break;
                case WeldeLia.StepType.StepOver:
                    cmd = CmdGen.Create(CmdKind.CK_exec_next, null);
                    break;
                case WeldeLia.StepType.StepOut:
                    cmd = CmdGen.Create(CmdKind.CK_exec_finish, null);
                    break;
                case WeldeLia.StepType.IStepInto:
                    cmd = CmdGen.Create(CmdKind.CK_exec_step_instruction, null);
                    break;
                case WeldeLia.StepType.IStepOver:
                    cmd = CmdGen.Create(CmdKind.CK_exec_next_instruction, null);
                    break;
                // Instruction step-out uses the same finish command as source step-out.
                case WeldeLia.StepType.IStepOut:
                    cmd = CmdGen.Create(CmdKind.CK_exec_finish, null);
                    break;
                default:
                    break;
            }

            // An unrecognised step type leaves cmd null and is reported as a send failure.
            if (cmd != null && SynSend(cmd, -1) == (int)ErrorType.S_Success)
            {
                dev_status.SetChipStatus(ChipStatus.CS_Runing);
                return (int)ErrorType.S_Success;
            }
            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败step[Step]");
            return -1;
        }

        /// <summary>
        /// Deletes the old local log file, then points gdb's logging at it and turns logging on,
        /// each with a 10 s limit. An exception, for example from File.Delete, ends the method with
        /// the success code.
        /// </summary>
        public int GenerateLocalLog(string filename)
        {
            try
            {
                Command cmd = null;
                CmdPara param = new CmdPara();
                System.IO.File.Delete(filename);
                param.Clear();
                cmd = CmdGen.Create(CmdKind.CK_other, param.Add((uint)CmdPara.Type.CP_Str, "set logging file " + filename));
                if (SynSend(cmd, 10000) != (int)ErrorType.S_Success)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                    return -1;
                }
                param.Clear();
                cmd = CmdGen.Create(CmdKind.CK_other, param.Add((uint)CmdPara.Type.CP_Str, "set logging on"));
                if (SynSend(cmd, 10000) != (int)ErrorType.S_Success)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                    return -1;
                }
                return (int)ErrorType.S_Success;
            }
            catch (System.Exception)
            {
            }
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Points gdb's remote protocol log at the given file with a 10 s limit; an exception here
        /// also ends with the success code.
        /// </summary>
        public int GenerateRemoteLog(string filename)
        {
            try
            {
                Command cmd = null;
                CmdPara param = new CmdPara();
                param.Clear();
                cmd = CmdGen.Create(CmdKind.CK_other, param.Add((uint)CmdPara.Type.CP_Str, "set remotelogfile " + filename));
                if (SynSend(cmd, 10000) != (int)ErrorType.S_Success)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                    return -1;
                }
                return (int)ErrorType.S_Success;
            }
            catch (System.Exception)
            {
            }
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Connects and restarts the target. For a virtual Step it first drops the connection:
        /// disconnect for the JLink, JLinkSDK, OpenOCD and CKLink tools, or detach plus a server
        /// restart for the others. Then it re-enables logs, relays the port through the socket
        /// agent for tools other than HRLink, runs target remote, sends monitor reset for those
        /// four tools, replays queued breakpoints, and steps one instruction so a stop event
        /// reports the location.
        /// </summary>
        public int Reset()
        {
            try
            {
                Command cmd = null;
                CmdPara param = new CmdPara();

                //如果是虚拟断点单步的话,需要退出防止异常
                if (DebugProcessControl.Instance.VirtualStep == VirtualStepType.Step)
                {//溢出等单步为虚拟断点非真实复位
                    DebugProcessControl.Instance.VirtualStep = VirtualStepType.None;
                    if (debug_tool == DebugToolType.JLink || debug_tool == DebugToolType.JLinkSDK || debug_tool == DebugToolType.OpenOCD || debug_tool == DebugToolType.CKLink)
                    {
                        cmd = CmdGen.Create(CmdKind.CK_other, param.Add((uint)CmdPara.Type.CP_Str, "disconnect"));
                        if (SynSend(cmd) != (int)ErrorType.S_Success)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                            return -1;
                        }
                        sym_manager.Terminate();
                    }
                    else
                    {
                        cmd = CmdGen.Create(CmdKind.CK_detach, null);
                        if (SynSend(cmd) != (int)ErrorType.S_Success)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_detach[Reset]");
                            return -1;
                        }
                        server_manager.Terminate();
                        sym_manager.Terminate();
                        if (StartGDBServer(my_metadata, ServerManager.StartupType.ST_Reset) != (int)ErrorType.S_Success)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_CommFail, "启动GDB Server失败[Reset]");
                            return -1;
                        }
                    }
                }

                //打开Server与GDB的日志通道
                if ((int)ErrorType.S_Success != GenerateLocalLog(gdb_log_path + gdb_log_file))
                    return -1;
                if ((int)ErrorType.S_Success != GenerateRemoteLog(gdb_log_path + gdb_server_log_file))
                    return -1;


                //设置远程端口
                string port = server_manager.GetTcpPort();
                //gdb启动和服务器启动socket交换
                if (debug_tool != DebugToolType.HRLink)
                {
                    param.Clear();
                    // For tools other than HRLink, acknowledgement packets stay on and gdb
                    // connects through the socket agent.
                    cmd = CmdGen.Create(CmdKind.CK_other, param.Add((uint)CmdPara.Type.CP_Str, "set remote noack-packet off"));
                    if (SynSend(cmd) != (int)ErrorType.S_Success)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败set remote noack-packet off[Reset]");
                        return -1;
                    }
                    // The server's port goes in and the agent's port comes out, so target remote
                    // connects to the agent instead of the server.
                    if (socket_agent.ResetSocket(port, out port) != (int)ErrorType.S_Success)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_InitFail, "启动Socket诊听失败");
                        return -1;
                    }
                }
                param.Clear();
                cmd = CmdGen.Create(CmdKind.CK_target_remote, param.Add((uint)CmdPara.Type.CP_IP, port));
                if (SynSend(cmd) != (int)ErrorType.S_Success)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[Reset]");
                    return -1;
                }

                //复位命令
                if (debug_tool == DebugToolType.JLink || debug_tool == DebugToolType.JLinkSDK || debug_tool == DebugToolType.OpenOCD || debug_tool == DebugToolType.CKLink)
                {
                    param.Clear();
                    cmd = CmdGen.Create(CmdKind.CK_monitor, param.Add((uint)CmdPara.Type.CP_Str, "reset"));
                    if (SynSend(cmd) != (int)ErrorType.S_Success)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Reset]");
                        return -1;
                    }
                }

                //检查是否有断点，有的话复位后重新设置断点
                if (breakpoint_pool.Count != 0)
                {
                    foreach (BreakpointInfo bi in breakpoint_pool)
                    {
                        SetBreakpoint(bi);
                    }
                    breakpoint_pool.Clear();
                    hw_breakpoint_pool.Clear();
                }

                if (debug_tool != DebugToolType.HRLink)
                {
                    socket_agent.SetFirstInstFlag();   //gdb命令执行步骤
                }


                //代码reset后自动执行一次单步指令
                cmd = CmdGen.Create(CmdKind.CK_exec_step_instruction, null);
                if (SynSend(cmd) != (int)ErrorType.S_Success)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_step_instruction[Reset]");
                    return -1;
                }
                return (int)ErrorType.S_Success;
            }
            catch (System.Exception e)
            {
                Logger.Log("\n" + e.StackTrace + "\n");
                Logger.DebugMessage("reset exception", e.StackTrace);
                return -1;
            }
        }
        /// <summary>
        /// Resumes the target with no timeout and marks it running. With vbreak_flag it leaves the
        /// virtual break only after continue succeeded.
        /// </summary>
        public int Execute(bool vbreak_flag = false)
        {
            Command cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (SynSend(cmd, -1) == (int)ErrorType.S_Success)
            {
                dev_status.SetChipStatus(ChipStatus.CS_Runing);
                if (vbreak_flag)
                    ExitVirtualBreak();
                return (int)ErrorType.S_Success;
            }
            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[Execute]");
            return -1;
        }
        /// <summary>
        /// Interrupts the target. With vbreak_flag it enters the virtual break first, so the
        /// resulting stop skips the UI callback, and then it waits with no limit for the reader to
        /// report that stop. If the send fails, the virtual break is left again.
        /// </summary>
        public int CauseBreak(bool vbreak_flag = false)
        {
            if (vbreak_flag)
                EnterVirtualBreak();
            Command cmd = CmdGen.Create(CmdKind.CK_exec_interrupt, null);
            if (SynSend(cmd, -1) == (int)ErrorType.S_Success)
            {
                if (vbreak_flag)
                    virtual_break_call_back_event.WaitOne(-1, true);
                return (int)ErrorType.S_Success;
            }
            if (vbreak_flag)
                ExitVirtualBreak();
            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_interrupt[CauseBreak]");
            return -1;
        }
        /// <summary>
        /// Sends the address as hex text, e.g. 0x20000010 as "0x20000010", with a 10 s limit. On
        /// success buffer is refilled with the reply chunks keyed by their start address.
        /// </summary>
        public int ReadMemory(UInt32 address, int size, ref Dictionary<uint, byte[]> buffer)
        {
            CmdPara param = new CmdPara();
            param.Add((uint)CmdPara.Type.CP_Int, "0x" + Convert.ToString(address, 16)).Add((uint)CmdPara.Type.CP_Int, size);
            Command cmd = CmdGen.Create(CmdKind.CK_data_read_memory_bytes, param);
            if (SynSend(cmd, 10000) == (int)ErrorType.S_Success)
            {
                MIMemoryBytes mem = (MIMemoryBytes)(cmd.my_mi_info);
                mem.GetMemorys(ref buffer);
                if (buffer != null)
                    return (int)ErrorType.S_Success;
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_read_memory_bytes[ReadMemory]");
                return -1;
            }
            buffer = new Dictionary<uint, byte[]>();
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Encodes each byte as two uppercase hex digits, so { 0x0A, 0xFF } becomes "0AFF". An
        /// empty array returns success without sending anything.
        /// </summary>
        public int WriteMemory(UInt32 address, byte[] buffer)
        {
            string write_buffer = "";
            foreach (byte data in buffer)
            {
                write_buffer += Convert.ToString(data, 16).PadLeft(2, '0').ToUpper();
            }
            if (write_buffer == "")
                return (int)ErrorType.S_Success;
            CmdPara param = new CmdPara();
            param.Add((uint)CmdPara.Type.CP_Int, "0x" + Convert.ToString(address, 16)).Add((uint)CmdPara.Type.CP_Str, write_buffer);
            if (SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, param)) != (int)ErrorType.S_Success)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[WriteMemory]");
                return -1;
            }
            // The symbol cache is dropped because the written memory may hold variables.
            sym_manager.ClearBuffer();
            if (memory_call_back != null)
            {
                // Restarts the quiet period and wakes the debounce loop, so several writes close
                // together produce one memory callback.
                interval_status.SetLastTime(false);
                mem_call_back_event.Set();
            }
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// A symbol that cannot be resolved returns 12291, with the symbol name stored as the error
        /// detail.
        /// </summary>
        public int GetSymbolInfo(string SymbolName, out SymbolInfo iSymbolInfo)
        {
            iSymbolInfo = sym_manager.GetSymbolInfo(SymbolName, my_metadata);
            if (iSymbolInfo == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, SymbolName);
                return 12291;
            }
            return (int)ErrorType.S_Success;
        }
        public int SetSymbolInfo(string SymbolName, string value, int radix)
        {
            return sym_manager.SetSymbolInfo(SymbolName, value, radix);
        }
        public int GetLocalSymbols(out List<SymbolInfo> symbols)
        {
            symbols = sym_manager.GetLocalSymbols();
            if (symbols == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, "Locals");
                return 12291;
            }
            return (int)ErrorType.S_Success;
        }

        public int GetGlobalSymbols(out List<SymbolInfo> symbols)
        {
            symbols = sym_manager.GetGlobalSymbols();
            if (symbols == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, "Locals");
                return 12291;
            }
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Static symbols are looked up for the source file of the last recorded stop location.
        /// </summary>
        public int GetGlobalStaticSymbols(out List<SymbolInfo> symbols)
        {
            LineInfo info = dev_status.GetLineStatus();
            symbols = sym_manager.GetGlobalStaticSymbols(info.FileName);
            if (symbols == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, "Locals");
                return 12291;
            }
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Releases the server manager, symbol manager and virtual-break mutex and nulls each one,
        /// so a second call does nothing. After this, a virtual break would hit a null mutex.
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
        /// Ends the session. It detaches except for JLink and JLinkSDK, with no timeout, and stops
        /// the socket agent for tools other than HRLink. It clears flag so the reader exits after
        /// its current read, kills gdb with up to 5 s to exit, marks the chip terminated and calls
        /// Close.
        /// </summary>
        public int Terminate()
        {
            if (debug_tool != DebugToolType.JLinkSDK  && debug_tool != DebugToolType.JLink  )
            {
                try
                {
                    SynSend(CmdGen.Create(CmdKind.CK_detach, null), -1);
                }
                catch (System.Exception)
                {
                }
            }
            if (debug_tool != DebugToolType.HRLink)
            {
                socket_agent.Terminate();
            }
            if (read_thread != null)
            {
                flag = false;
                read_thread = null;
            }
            if (gdb_handle != null)
            {
                try
                {
                    gdb_handle.Kill();
                    gdb_handle.WaitForExit(5000);
                }
                catch (Exception)
                {}
                gdb_handle = null;
            }
            // Setting the terminated state lets PreSetBreakpoint queue breakpoints for the next
            // session.
            dev_status.SetChipStatus(ChipStatus.CS_Terminated);
            Close();
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// A null result from the line manager is reported as -1; on success the array reference is
        /// replaced.
        /// </summary>
        public int GetDisassemblyStream(int address, int size, ref DisassemblyInfo[] iDisassemblyInfo)
        {
            iDisassemblyInfo = line_manager.GetDisassemblyStream(address, size);
            if (iDisassemblyInfo != null)
                return (int)ErrorType.S_Success;
            return -1;
        }
        /// <summary>
        /// Each lookup converts the line manager's Line into a LineInfo and returns null when
        /// nothing matches.
        /// </summary>
        public LineInfo GetLineInfo(string file, int line)
        {
            Line temp = line_manager.GetLineInfo(file, line);

            if (temp != null)
                return new LineInfo(temp.StartAddress, temp.FileName, temp.LineNo, temp.FunctionName);
            return null;
        }
        public LineInfo GetLineInfo(int address)
        {
            Line temp = line_manager.GetLineInfo(address);

            if (temp != null)
                return new LineInfo(temp.StartAddress, temp.FileName, temp.LineNo, temp.FunctionName);
            return null;
        }
        public LineInfo GetLineInfo(string function)
        {
            Line temp = line_manager.GetLineInfo(function);

            if (temp != null)
                return new LineInfo(temp.StartAddress, temp.FileName, temp.LineNo, temp.FunctionName);
            return null;
        }
        /// <summary>
        /// Queues file/line breakpoints only while the chip is terminated; Reset applies them.
        /// Addresses below 0x20000000 use up the hardware budget. For example, with MaxPoint 4 the
        /// limit is 3, so a fourth low-address breakpoint returns 12290. Function-name breakpoints,
        /// and any call while not terminated, return -1.
        /// </summary>
        public int PreSetBreakpoint(BreakpointInfo breakpoint_info)
        {
            if (IsChipTerminated())
            {
                switch (breakpoint_info.Type)
                {
                    case BreakpointInfo.BreakpointType.BT_FuncName:
                        return -1;
                    case BreakpointInfo.BreakpointType.BT_FileLine:
                        Line l = line_manager.GetLineInfo(breakpoint_info.FileName, breakpoint_info.LineNo);
                        if (l == null)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_InvalidLineNum, "");
                            return 12288;
                        }
                        if ((uint)l.StartAddress < 0x20000000u && hw_breakpoint_pool.Count >= LineInfoManager.MaxHWBPNumber)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_BreakpointOverflow, "");
                            return 12290;
                        }
                        breakpoint_pool.Add(breakpoint_info);
                        if ((uint)l.StartAddress < 0x20000000u)
                        {
                            hw_breakpoint_pool.Add(1);
                        }
                        return (int)ErrorType.S_Success;
                    default:
                        break;
                }
            }
            return -1;
        }

        /// <summary>
        /// Passes the breakpoint to the line manager, by address for function names and by file and
        /// line otherwise. Data watchpoints are accepted without any action.
        /// </summary>
        public int SetBreakpoint(BreakpointInfo breakpoint_info)
        {
            switch (breakpoint_info.Type)
            {
                case BreakpointInfo.BreakpointType.BT_FuncName:
                    return line_manager.SetBreakpoint(breakpoint_info.Address, "");
                case BreakpointInfo.BreakpointType.BT_FileLine:
                    return line_manager.SetBreakpoint(breakpoint_info.FileName, breakpoint_info.LineNo);
                case BreakpointInfo.BreakpointType.BT_DataWatchpoint:
                    return (int)ErrorType.S_Success;
                default:
                    ErrorInfo.SetLastError(ErrorType.S_SetBreakpointFail, "");
                    return -1;
            }
        }
        /// <summary>
        /// Removal follows the same split as SetBreakpoint; watchpoints and unknown types report
        /// success without doing anything.
        /// </summary>
        public int RemoveBreakpoint(BreakpointInfo breakpoint_info)
        {
            switch (breakpoint_info.Type)
            {
                case BreakpointInfo.BreakpointType.BT_FileLine:
                    return line_manager.RemoveBreakpoint(breakpoint_info.FileName, breakpoint_info.LineNo);
                case BreakpointInfo.BreakpointType.BT_FuncName:
                    return line_manager.RemoveBreakpoint(breakpoint_info.Address);
                case BreakpointInfo.BreakpointType.BT_DataWatchpoint:
                    return (int)ErrorType.S_Success;
                default:
                    return (int)ErrorType.S_Success;
            }
        }
        /// <summary>
        /// Checks that the line exists. It also rejects an address below 0x20000000 once the line
        /// manager already holds more than two breakpoints.
        /// </summary>
        public int IsValidBreakpoint(string Filenmae, int LineNo)
        {
            LineInfo li = GetLineInfo(Filenmae, LineNo);
            if (li == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_InvalidLineNum, "");
                return -1;
            }
            if ((uint)li.StartAddress < 0x20000000u && line_manager.GetBreakpointNum() > 2)
            {
                ErrorInfo.SetLastError(ErrorType.S_BreakpointOverflow, "");
                return -1;
            }
            return (int)ErrorType.S_Success;
        }
        /// <summary>
        /// Reads all core registers in one info-registers command with a 10 s limit. value stays
        /// null on failure.
        /// </summary>
        public int ReadRegisters(out byte[] value)
        {
            value = null;
            Command cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (SynSend(cmd, 10000) != (int)ErrorType.S_Success)
            {
                return -1;
            }
            MIInfoReg reg = (MIInfoReg)cmd.my_mi_info;
            value = reg.GetRegValues();
            return (int)ErrorType.S_Success;
        }

        /// <summary>
        /// Reads the CSRs named in csr_map in a single command. Each name is added with a leading
        /// space, so keys a and b give " a b". The map itself goes along as an extra parameter.
        /// </summary>
        public int ReadCSRs(out byte[] value)
        {
            value = null;

            if (csr_map == null)
            {
                return -1;
            }

            string reg_names = "";
            foreach (string key in csr_map.Keys)
            {
                reg_names += " " + key;
            }

            CmdPara param = new CmdPara();
            param.Add((uint)CmdPara.Type.CP_Str, reg_names);

            param.Add((uint)CmdPara.Type.CP_Other, csr_map);
            Command cmd = CmdGen.Create(CmdKind.CK_info_reg_ex, param);
            if (SynSend(cmd, 10000) != (int)ErrorType.S_Success)
            {
                return -1;
            }

            MIInfoRegEx reg = (MIInfoRegEx)cmd.my_mi_info;
            value = reg.GetValues();

            return (int)ErrorType.S_Success;
        }

        /// <summary>
        /// Writes one core register, with its name looked up by index. The value must be exactly
        /// four bytes and is sent in decimal: the bytes { 0x78, 0x56, 0x34, 0x12 } on a
        /// little-endian host give "$name=305419896".
        /// </summary>
        public int WriteRegister(int address, byte[] value)
        {
            string name = CoreRegInfo.GetRegName(address);
            if (value == null || value.Length != 4 || name == "")
            {
                return -1;
            }
            CmdPara para = new CmdPara();
            uint v = BitConverter.ToUInt32(value, 0);
            para.Add((uint)CmdPara.Type.CP_Str, "$" + name + "=" + v.ToString());
            Command cmd = CmdGen.Create(CmdKind.CK_set_reg, para);
            if (SynSend(cmd, 10000) != (int)ErrorType.S_Success)
            {
                return -1;
            }
            return (int)ErrorType.S_Success;
        }

        /// <summary>
        /// Writes size copies of one byte through WriteMemory. A size of 0 sends nothing and
        /// succeeds, and a negative size throws when the array is created.
        /// </summary>
        public int FillMemory(uint address, int size, byte value)
        {
            byte[] values = new byte[size];
            for (int i = 0; i < values.Length; i++)
                values[i] = value;
            return WriteMemory(address, values);
        }
        /// <summary>
        /// Returns the per-command timings that SynSend records under the first word of each
        /// command.
        /// </summary>
        public string GetTimer()
        {
            return time_manage.GetResult();
        }
        /// <summary>
        /// Sends raw gdb command text and returns the reply's original text. SynSend's result is
        /// ignored, so the text comes straight from cmd.my_mi_output.
        /// </summary>
        public string CommandString(string str)
        {
            CmdPara param = new CmdPara();
            Command cmd = CmdGen.Create(CmdKind.CK_other, param.Add((uint)CmdPara.Type.CP_Str, str));
            SynSend(cmd);
            return cmd.my_mi_output.GetOriTxt();
        }
        public int SetVarFormat(VarFormat format)
        {
            return sym_manager.SetVarFormat(format);
        }
    }
}
