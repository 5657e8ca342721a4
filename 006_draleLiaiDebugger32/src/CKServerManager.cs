/*
 * Drives a CK debug server console process and a GDB controller to write a user hex image into
 * target flash, using a flash-loader program that runs from target RAM. DebugInitialize stores the
 * metadata, starts the server on a chosen TCP port, connects GDB with target remote and, unless
 * skipped, runs DownloadHex. Running objdump on the loader ELF supplies its device ranges, its
 * start address and the addresses of the variables it shares with the host. A worker thread steps
 * through a state machine behind a progress dialog: load the user hex, write the loader into RAM
 * and set a breakpoint, then for init, erase, each program frame and uninit, write the loader's
 * variables, continue to the breakpoint and read its error word. The stopped callback and
 * RunToBreak share an AutoResetEvent, so each continue waits for one stop; afterward the target is
 * reset, pc is set to the user ELF's entry address, and the GDB controller is closed while the
 * server process keeps running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using WeldeLia;
using JLinkServer;
using draleLia.iDebugger32.MICmd;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// Implements IServer for the CK debug server. Several IServer members are fixed stubs, and the
    /// real work happens in DebugInitialize.
    /// </summary>
    class CKServerManager : IServer
    {
        //外部信息

        string dev_name = "";
        string server_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase.Substring(8)) + "\\CKDebugServer\\DebugServerConsole.exe";

        //由server分配
        string port = "";

        /// <summary>
        /// GDB controller created in DebugInitialize. Every flash step sends its commands through
        /// it, and DebugInitialize terminates it before returning.
        /// </summary>
        DeviceController my_gdb;
        /// <summary>
        /// Starts unsignalled. stopped_callback sets it and RunToBreak waits on it; because it
        /// resets itself after releasing one waiter, each target stop releases exactly one wait.
        /// </summary>
        AutoResetEvent syn_cmd_event = new AutoResetEvent(false);
        /// <summary>
        /// Server process started by StartServer. Terminate kills it and clears it, so calling
        /// Terminate again does nothing.
        /// </summary>
        Process server_handle;
        /// <summary>
        /// Path of the user hex. LoadEntryAddress also reads the ELF with the same base name to
        /// find the program's entry address.
        /// </summary>
        string hex_filename = "";
        /// <summary>
        /// ROM start and size from metadata. They bound the user hex image and are the address and
        /// length given to the erase step.
        /// </summary>
        ChipMemoryInfo mem_info = new ChipMemoryInfo();
        /// <summary>
        /// Either a ProgressForm dialog or a callback-driven ProgressBar, created by DownloadHex.
        /// The worker thread reports each step to it through UpdateState.
        /// </summary>
        IProgressBar progress_frm;

        /// <summary>
        /// Current step of DownloadHexThread, from 0 to 7. DownloadHex resets it to 0 before
        /// starting the thread, and on failure it keeps the value of the step that failed.
        /// </summary>
        int programming_state;
        /// <summary>
        /// Taken from the SkipDownloadHex metadata value. DebugInitialize skips the whole flash
        /// download when it equals 2.
        /// </summary>
        int erase_type;
        /// <summary>
        /// User image loaded by LoadHex and split into frames by FlashProgram. Each frame holds at
        /// most BufferLength bytes.
        /// </summary>
        HexFile user_hex;
        /// <summary>
        /// Optional callback from metadata. When it is present, progress goes to a ProgressBar
        /// instead of a modal ProgressForm.
        /// </summary>
        OnProgressCallback progress_callback;

        /// <summary>
        /// Describes the flash-loader program: its files, its start address, its DevDscr device
        /// ranges and its symbol addresses. StoreMetadata rebuilds it on each call.
        /// </summary>
        CKFlashInfo flash_info;
        /// <summary>
        /// Path of objdump.exe, derived by replacing gdb.exe in the GDBPath metadata value. All
        /// four ELF parsers run this program.
        /// </summary>
        string objdump_path;
        /// <summary>
        /// Entry point of the user ELF, from objdump -f. It stays 0 if no start-address line is
        /// found, and ResetPC loads it into pc after the reset.
        /// </summary>
        uint entry_address;

        /// <summary>
        /// True when a link2.ini file sits next to the assembly. StartServer then adds the
        /// ES-LinkII vendor selection and -noddc to the server arguments.
        /// </summary>
        bool is_link2;

        /// <summary>
        /// Result of inserting the loader breakpoint in DownloadFLM. FlashUninit deletes the first
        /// breakpoint it lists.
        /// </summary>
        MIBreakInsertInfo bkpt;

        /// <summary>
        /// Filled by LoadDeviceInfo, LoadFLMStartAddress and LoadFLMSymbolInfo from the loader ELF,
        /// and read by every flash step.
        /// </summary>
        public class CKFlashInfo
        {
            /// <summary>
            /// One device record from the DevDscr section: a 12-byte entry at offset 0x134 + 12*i
            /// holding start, length and page size as little-endian words.
            /// </summary>
            public class Range
            {
                /// <summary>
                /// First address FlashProgram writes for this device.
                /// </summary>
                public UInt32 Start;
                /// <summary>
                /// Read from the record but not used by the programming loop.
                /// </summary>
                public UInt32 Length;
                /// <summary>
                /// Read from the record; the steps shown here do not use it.
                /// </summary>
                public UInt32 PageSize;
            }

            /// <summary>
            /// pc value for FlashInit. The default is kept if objdump -f reports no start address.
            /// </summary>
            public UInt32 StartAddress = 0x20000000;

            /// <summary>
            /// Intel hex of the loader, written into RAM by DownloadFLM.
            /// </summary>
            public String HexPath;
            /// <summary>
            /// ELF beside HexPath with the same base name. All three objdump passes read it.
            /// </summary>
            public String ELFPath;

            /// <summary>
            /// Little-endian word at offset 0xA4 of the DevDscr bytes.
            /// </summary>
            public int FlashID;  //offset 0xA4.

            /// <summary>
            /// Ranges FlashProgram walks in order. The list is empty when the count word at 0x130
            /// is 0.
            /// </summary>
            public List<Range> Devices;

            //ReadWrite Buffer.
            public UInt32 BKPTAddress;
            /// <summary>
            /// Size of g_rwBuffer taken from the symbol table. It is the frame size of the user hex
            /// and the value written to g_length for every program frame.
            /// </summary>
            public Int32 BufferLength;
            /// <summary>
            /// Target address where each frame's data is written before the loader runs.
            /// </summary>
            public UInt32 BufferAddress;
            /// <summary>
            /// Address of g_dstAddress, which receives the flash address as four little-endian
            /// bytes.
            /// </summary>
            public UInt32 GDSTAddress;
            /// <summary>
            /// Address of g_length, which receives the byte count as four little-endian bytes.
            /// </summary>
            public UInt32 GLENGTHAddress;
            /// <summary>
            /// Address of g_error, read back by GetReturnState after each stop; a nonzero word
            /// fails the step.
            /// </summary>
            public UInt32 GERRORAddress;
            /// <summary>
            /// Address of g_func, which receives a four-byte code before each run so the loader
            /// knows which step follows.
            /// </summary>
            public UInt32 GFuncAddress;
        }

        /** Private Functions
         * ***/

        /** Store the parameters sent from iDebugger.
         * ***/
        bool StoreMetadata(Metadata metadata)
        {
            // Reads the metadata keys in a fixed order and returns false at the first missing
            // required key, leaving any fields already set. GDBPath must come first because
            // LoadEntryAddress and the IAP loaders need objdump_path.
            object value = null;

            //GDB_Path.
            metadata.GetMetadata("GDBPath", out value);
            // For example, a GDBPath ending in csky-elf-gdb.exe gives csky-elf-objdump.exe in the
            // same folder.
            if (value != null)
                objdump_path = ((string)value).Replace(@"gdb.exe", @"objdump.exe");
            else
                return false;

            //HEX File
            metadata.GetMetadata("HexFile", out value);
            if (value != null)
            {
                hex_filename = (String)value;
                // Runs objdump on the matching .elf now, so entry_address is known before any
                // download.
                LoadEntryAddress();
            }
            else
                return false;


            //Mem INFO
            value = null;
            // RomSize and RomStart arrive boxed as int and are unboxed to int before the cast to
            // uint.
            metadata.GetMetadata("RomSize", out value);
            if (value != null)
            {
                mem_info.rom_size = (uint)((int)value);
            }
            else
                return false;

            value = null;
            metadata.GetMetadata("RomStart", out value);
            if (value != null)
            {
                mem_info.rom_start = (uint)((int)value);
            }
            else
                return false;

            value = null;
            metadata.GetMetadata("SkipDownloadHex", out value);
            // A value of 2 makes DebugInitialize skip DownloadHex. The value is cast without a
            // null check.
            erase_type = (int)value;

            value = null;
            // A new CKFlashInfo on each call, so values from an earlier session are not reused.
            flash_info = new CKFlashInfo();
            metadata.GetMetadata("IAP", out value);
            if (value != null)
            {
                flash_info.HexPath = (String)value;
                flash_info.ELFPath = Path.ChangeExtension(flash_info.HexPath, ".elf");

                // The loader needs both files: the .hex is written into RAM and the .elf supplies
                // the layout and symbols.
                if ((!File.Exists(flash_info.HexPath)) || (!File.Exists(flash_info.ELFPath)))
                    return false;

                // Each loader runs its own objdump pass over the ELF: the DevDscr contents, the
                // start address, then the symbol table.
                LoadDeviceInfo();
                LoadFLMStartAddress();
                LoadFLMSymbolInfo();

            }
            else
                return false;

            //To support app_form, progress_call_back.
            metadata.GetMetadata("ProgressCallback", out value);
            if (value != null)
            {
                // An object of another type becomes null through as, so it falls back to the modal
                // ProgressForm.
                progress_callback = value as OnProgressCallback;
            }
            else
                progress_callback = null;

            // Uses the same CodeBase-derived folder as server_path.
            if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase.Substring(8)) + "\\link2.ini"))
                is_link2 = true;
            else
                is_link2 = false;

            // Reached only when every required key was present and both IAP files exist.
            return true;
        }

        /**
         * **/
        int StartServer()
        {
            // Returns -1 if the executable is missing, no port can be obtained or the process
            // fails to start; otherwise returns 0. The port also feeds target remote later.
            if(!File.Exists(server_path))
                return -1;

            // port is filled here. GDB uses the same string in DebugInitialize, and GetTcpPort
            // returns it.
            if (!SocketAgent.TestTcpPort(out port))
                return -1;

            server_handle = new Process();
            server_handle.StartInfo.FileName = server_path;
            if(is_link2)
                server_handle.StartInfo.Arguments = "-select-vendor ES-LinkII -noddc -port " + port;
            else
                server_handle.StartInfo.Arguments = "-port " + port;

            // The server runs from its own folder, so files it opens by relative path come from
            // there.
            server_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(server_path);
            //Not support redirect output.
            server_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Output is not redirected, so the server's state cannot be read back; the hidden,
            // windowless process is only started and later killed.
            server_handle.StartInfo.CreateNoWindow = true;

            try
            {
                server_handle.Start();
            }
            catch (Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "CK Debug Server启动失败[StartCKLinkServer]");
                return -1;
            }

            // No readiness check is made. This fixed 100 ms pause is all that separates starting
            // the server from GDB's target remote.
            Thread.Sleep(100);
            return 0;
        }

        #region "Callbacks"
        //Callback function occurs when GDB device stopped.    
        void stopped_callback(int iMsgID, int[] iParam)
        {
            // Called when GDB reports that the target stopped, such as on hitting the loader
            // breakpoint. Setting the event releases the RunToBreak call that is waiting.
            syn_cmd_event.Set();
        }
        #endregion

        #region "Public Functions"

        //IServer Interface.
        public void SetDeviceName(string name)
        {
            // Stored only; no other member shown here reads it.
            dev_name = name;
        }
        /// <summary>
        /// Always a single fixed entry, whatever hardware is attached.
        /// </summary>
        public string[] GetDeviceList()
        {
            string[] devlist = new string[1];
            devlist[0] = "CK Debug Server";
            return devlist;
        }
        /// <summary>
        /// Returns an empty string until StartServer has picked a port.
        /// </summary>
        public string GetTcpPort()
        {
            return port;
        }
        public void StopReadThread()
        {
        }

        //Terminate Server, port will be destroyed.
        public void Terminate()
        {
            // Kill, then WaitForExit so the process is gone before server_handle is cleared.
            // Exceptions are discarded, so calling this when the process has already exited is
            // harmless.
            try
            {
                if (server_handle != null)
                {
                    server_handle.Kill();
                    server_handle.WaitForExit();
                }
            }
            //进程已退出时会抛出此异常,暂时不用关心.
            catch (Exception)
            {

            }
            server_handle = null;
        }

        /// <summary>
        /// DeviceInitialize and ResetInitialize both return true without doing anything, so this
        /// always succeeds.
        /// </summary>
        public bool Reset(Metadata metadata)
        {
            if (!DeviceInitialize(metadata))
                return false;
            if (!ResetInitialize(metadata))
                return false;
            return true;
        }

        public bool DeviceInitialize(Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// Order matters: metadata, server, GDB controller, target remote, then the optional flash
        /// download. On each failure after the server starts, GDB and the server are shut down
        /// before returning false.
        /// </summary>
        public bool DebugInitialize(Metadata metadata)
        {
            if (!StoreMetadata(metadata))
                return false;

            if (StartServer() != 0)
                return false;

            Logger.Log("StartServer");
            my_gdb = new DeviceController();
            // stopped_callback is passed here so target stops can release RunToBreak.
            if (my_gdb.JLinkInitialize(new OnDebugCallback(stopped_callback), metadata) != 0)
            {
                Terminate();
                return false;
            }

            Logger.Log("启动GDB，准备与JLink Server连接");
            Command cmd = null;
            CmdPara para = new CmdPara();
            // Connects GDB to the server on the port chosen in StartServer.
            cmd = CmdGen.Create(CmdKind.CK_target_remote, para.Add(CmdParaIndex.TcpPort, port));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[DebugInitialize]");
                my_gdb.Terminate();
                Terminate();
                return false;
            }
            Logger.Log("target remote");

            para.Clear();

            // The && short-circuits, so with erase_type 2 DownloadHex never runs and the method
            // goes straight to closing GDB.
            if ((erase_type != 2) && (!DownloadHex()))
            {
                my_gdb.Terminate();
                Terminate();
                return false;
            }

            // The GDB controller is closed even on success, while the server process keeps running
            // so another client can reach it through GetTcpPort.
            my_gdb.Terminate();
            return true;
        }

        public bool ResetInitialize(Metadata metadata)
        {
            return true;
        }

        public bool SetDeviceStatus(Metadata metadata)
        {
            return true;
        }

        public bool GetDeviceStatus(ref Metadata metadata)
        {
            return true;
        }

        public EmulatorType GetDeviceType()
        {
            return EmulatorType.EMU_CKLink;
        }

        /// <summary>
        /// Returns true without checking the server process.
        /// </summary>
        public bool IsAlive()
        {
            return true;
        }

        /// <summary>
        /// Ignores cmd and returns "OK" without sending anything.
        /// </summary>
        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }


        /// <summary>
        /// Runs DownloadHexThread in the background while the progress window blocks this thread in
        /// ShowDialog. Returns true only if the dialog closes with OK, and the worker thread is
        /// aborted on every path.
        /// </summary>
        bool DownloadHex()
        {
            if (progress_callback == null)
            {
                progress_frm = new ProgressForm("CKLink GDB Server 初始化", false);
            }
            else
            {
                progress_frm = new ProgressBar("CKLink GDB Server 初始化", false);
                (progress_frm as ProgressBar).SetCallback(progress_callback);
            }
            programming_state = 0;
            //use the prog form to get the current programming status info.
            //it will wait until the programming finished, or error encountered 
            //or user canceled the process, or encountered some other errors.

            Thread prog_thread = new Thread(DownloadHexThread);
            // The thread reads progress_frm and programming_state, so both must be set before
            // Start.
            prog_thread.Start();
            // ShowDialog returns when the window closes. How it closes comes from the progress
            // classes, not from this method.
            if (System.Windows.Forms.DialogResult.OK == progress_frm.ShowDialog())
            {
                prog_thread.Abort();
                return true;
            }

            //cancel programming
            if ((progress_frm is ProgressForm) && ((progress_frm as ProgressForm).DialogResult == 
                System.Windows.Forms.DialogResult.Cancel))
            {
                prog_thread.Abort();
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "用户取消初始化");
                return false;
            }
            prog_thread.Abort();

            ErrorInfo.SetLastError(ErrorType.S_InitFail, "初始化出错");
            return false;
            
        }

        /// <summary>
        /// Steps 0 to 7 run in order, each advancing programming_state on success. A failed step
        /// records an error, reports "error" and returns, which ends the thread; step 7 reports
        /// "done".
        /// </summary>
        void DownloadHexThread()
        {
            // Runs before the loop, so the window shows a starting state even if step 0 fails at
            // once.
            progress_frm.UpdateState("初始化", 0);
            while (true)
            {
                switch (programming_state)
                {
                    //Initialize state -> load hex file.
                    case 0:  
                    {
                        Logger.Log("加载Hex文件");
                        // LoadHex always returns 0, so this branch is not reached with the code
                        // shown.
                        if (LoadHex() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 加载Hex文件失败"); 
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("加载Hex文件完成", 100);
                        programming_state = 1;
                        break;
                    }
                    case 1:  
                    {
                        Logger.Log("下载FLM");
                        // Writes the loader into RAM and sets the breakpoint every later step
                        // stops at.
                        if (DownloadFLM() != 0)
                        {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载FLM失败"); 
                                progress_frm.UpdateState("error", 0);
                                return;
                        }
                    progress_frm.UpdateState("下载FLM完成", 100);
                    programming_state = 2;
                    break;
                    }
                    case 2:  
                    {
                        // Runs the loader from its start address to the first breakpoint.
                        if (FlashInit() != 0)
                        {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 进入编程状态失败"); 
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("进入编程状态完成", 100);
                            programming_state = 3;
                            break;
                    }
                    case 3:  
                    {
                        // Full erase of the ROM range from metadata.
                        if (FlashErase() != 0)
                        {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败"); 
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("芯片擦除完成", 100);
                            programming_state = 4;
                            break;
                    }
                    //program the Hex file. it will make use of the breakpoints.
                    case 4:  
                    {
                        // Writes the user image one buffer-sized frame per run.
                        if (FlashProgram() != 0)
                        {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载程序失败"); 
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("下载程序完成", 100);
                            programming_state = 5;
                            break;
                    }
                    //end. remove breakpoints and exit programming state.
                    case 5:  
                    {
                        // Tells the loader to finish, then removes the breakpoint.
                        if (FlashUninit() != 0)
                        {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 退出编程状态失败"); 
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("退出编程状态完成", 100);
                            programming_state = 6;
                            break;
                    }
                    case 6:  
                    {
                        // Resets the target and points pc at the user program's entry address.
                        if (RunReset() != 0)
                        {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片复位失败"); 
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("芯片复位完成", 100);
                            programming_state = 7;
                            break;
                    }
                    //end.
                    case 7:
                    {
                        progress_frm.UpdateState("done", 100);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the loader hex with a 0x10000-byte window from 0x20000000 to 0x2000FFFF, fill 255
        /// and 1024-byte frames, writes each frame to RAM, then inserts the breakpoint.
        /// </summary>
        int DownloadFLM()
        {
            UInt32 addr = 0x20000000;
            HexFile hex = new HexFile();
            // A fixed window, unlike the user hex, whose range comes from RomStart and RomSize.
            hex.load_hex(flash_info.HexPath, 0x00010000, 255, 0x20000000, 0x2000FFFF, 1024);
            hex.fill_jlink_buf();

            Command cmd;
            CmdPara para = new CmdPara();

            bool more_data = true;
            while (more_data)
            {
                Byte percent = 0;
                // addr and more_data are passed by ref, so the frame's address and whether frames
                // remain come back from HexFile. The loop ends when more_data becomes false.
                Byte[] data = hex.get_jlink_frame_data(ref addr, ref percent, ref more_data, true);
                progress_frm.UpdateState("下载FLM程序", percent);
                //Load To Ram.
                String data_str = "";
                foreach (Byte b in data)
                {
                    // Each byte becomes two uppercase hex digits, for example 0x0A gives "0A", so
                    // a 1024-byte frame gives a 2048-character string.
                    data_str += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
                }
                // An empty frame returns success at once, before the breakpoint is inserted, so
                // bkpt is left unset.
                if (data_str == "")
                    return 0;
                para.Clear();
                para.Add(CmdParaIndex.Address, "0x" + Convert.ToString(addr, 16)).Add(CmdParaIndex.OctData, data_str);
                if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para)) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[DownloadFLM]");
                    return -1;
                }
            }
            //Load To BKPT.
            {
                // The * prefix makes GDB treat the value as an address rather than a line; for
                // example BKPTAddress 0x20000400 gives "*0x20000400".
                String addr_str = "*0x" + Convert.ToString(flash_info.BKPTAddress, 16);
                para.Clear();
                para.Add(CmdParaIndex.Location, addr_str);
                cmd = CmdGen.Create(CmdKind.CK_break_insert, para);
                // Waits up to 10000, longer than the default wait used by the other SynSend calls.
                if (my_gdb.SynSend(cmd, 10000) != 0)
                {
                    return -1;
                }
                // Kept so FlashUninit can find the breakpoint number to delete.
                bkpt = (MIBreakInsertInfo)cmd.my_mi_info;
                return 0;
            }
        }

        /// <summary>
        /// Frames the user image over rom_start to rom_start + rom_size - 1 with fill 255. For
        /// example start 0 and size 0x40000 give the range 0 to 0x3FFFF, split into
        /// BufferLength-byte frames. Always returns 0.
        /// </summary>
        int LoadHex()
        {
            user_hex = new HexFile();
            // The frame length equals the g_rwBuffer size, so every frame fits the loader's
            // buffer.
            user_hex.load_hex(hex_filename, mem_info.rom_size, 255, mem_info.rom_start, mem_info.rom_start + mem_info.rom_size - 1, (uint)flash_info.BufferLength);
            user_hex.fill_jlink_buf();
            return 0;
        }

        int FlashInit()
        {
            // {0} formats the uint in decimal, for example 0x20000000 logs and sets "$pc =
            // 536870912".
            Logger.Log(String.Format("pc = {0}", flash_info.StartAddress));
            //Set pc.
            Command cmd;
            CmdPara para = new CmdPara();
            // Moves pc to the loader's start address so the next continue runs the loader instead
            // of whatever was running.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdParaIndex.Expression, String.Format("$pc = {0}", flash_info.StartAddress)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[FlashInit]");
                return -1;
            }

            //此时处于断点状态，等待运行至下一个断点.
            if (RunToBreak() != 0)
                return -1;

            return 0;
        }

        /// <summary>
        /// erase_sector is a local fixed at 0, so only the full-erase path runs. It writes g_func,
        /// g_dstAddress = rom_start and g_length = rom_size, then runs to the breakpoint.
        /// </summary>
        int FlashErase()
        {
            CmdPara para = new CmdPara();
            int erase_sector = 0;
            if (erase_sector == 2) 
            {
                // erase_type_program_only, not support yet.
                return 0;
            }
            
            if (erase_sector == 0)
            {
                Logger.Log("全擦");
                //set func.
                String test1 = "03000000";
                para.Add(CmdParaIndex.Address, "0x" + Convert.ToString(flash_info.GFuncAddress, 16)).Add(CmdParaIndex.OctData, test1);
                if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para)) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashErase]");
                    return -1;
                }
                    

                //set dstAddress.
                Byte[] src_array = BitConverter.GetBytes(mem_info.rom_start);
                test1 = "";
                foreach (Byte item in src_array)
                {
                    test1 += Convert.ToString(item, 16).PadLeft(2, '0').ToUpper();
                }
                para.Clear();
                para.Add(CmdParaIndex.Address, "0x" + Convert.ToString(flash_info.GDSTAddress, 16)).Add(CmdParaIndex.OctData, test1);
                if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para)) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_dstAddress]");
                    return -1;
                }

                //Write length
                test1 = "";
                // For example rom_size 0x40000 becomes "00000400".
                byte[] len_array = BitConverter.GetBytes((Int32)mem_info.rom_size);
                foreach (Byte item in len_array)
                {
                    test1 += Convert.ToString(item, 16).PadLeft(2, '0').ToUpper();
                }
                Logger.Log("FlashErase_g_length：" + test1);
                para.Clear();
                para.Add(CmdParaIndex.Address, "0x" + Convert.ToString(flash_info.GLENGTHAddress, 16)).Add(CmdParaIndex.OctData, test1);
                if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para)) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_length]");
                    return -1;
                }
            }
            //start program, wait to stop.
            if (RunToBreak() != 0)
                return -1;

            return 0;
        }

        /// <summary>
        /// For each DevDscr range, writes g_func, g_dstAddress, g_rwBuffer and g_length for every
        /// frame, then runs the loader to the breakpoint. Returns -1 at the first failed write or
        /// nonzero g_error.
        /// </summary>
        int FlashProgram()
        {
            CmdPara para = new CmdPara();
            Logger.Log("FlashProgram");
            {
                // Frames come from the single user_hex for every range, starting at that range's
                // Start.
                foreach (CKFlashInfo.Range device in flash_info.Devices)
                {
                    bool more_data = true;
                    UInt32 addr = device.Start;

                    Byte[] data;
                    Byte percent = 0;
                    while (more_data)
                    {

                        // addr is updated through ref before it is written to g_dstAddress below,
                        // so the destination is the address of this frame.
                        data = user_hex.get_jlink_frame_data(ref addr, ref percent, ref more_data, false);
                        progress_frm.UpdateState("下载用户程序", percent);

                        //set func.
                        Logger.Log("FlashProgram_g_func");
                        // The same code is written before every frame, because the loader may
                        // change g_func while it runs.
                        String test1 = "01000000";
                        para.Clear();
                        para.Add(CmdParaIndex.Address, "0x" + Convert.ToString(flash_info.GFuncAddress, 16)).Add(CmdParaIndex.OctData, test1);
                        if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para)) != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_func]");
                            return -1;
                        }

                        //set dstAddress.
                        Logger.Log("FlashProgram_g_dstAddress：" + addr);
                        Byte[] src_array = BitConverter.GetBytes(addr);
                        test1 = "";
                        foreach (Byte item in src_array)
                        {
                            test1 += Convert.ToString(item, 16).PadLeft(2, '0').ToUpper();
                        }
                        para.Clear();
                        para.Add(CmdParaIndex.Address, "0x" + Convert.ToString(flash_info.GDSTAddress, 16)).Add(CmdParaIndex.OctData, test1);
                        if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para)) != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_dstAddress]");
                            return -1;
                        }

                        //set rwBuffer.
                        String rwBufferStr = "";
                        foreach (Byte b in data)
                        {
                            rwBufferStr += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
                        }
                        Logger.Log("FlashProgram_g_rwBuffer：" + rwBufferStr);
                        para.Clear();
                        para.Add(CmdParaIndex.Address, "0x" + Convert.ToString(flash_info.BufferAddress, 16)).Add(CmdParaIndex.OctData, rwBufferStr);
                        if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para)) != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_rwBuffer]");
                            return -1;
                        }

                        //Write length
                        rwBufferStr = "";
                        // The full buffer length is sent for every frame, not the length of data,
                        // so a short frame relies on HexFile's fill.
                        byte[] src_array1 = BitConverter.GetBytes(flash_info.BufferLength);

                        foreach (Byte b in src_array1)
                        {
                            rwBufferStr += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
                        }
                        Logger.Log("FlashProgram_g_length：" + rwBufferStr);
                        para.Clear();
                        para.Add(CmdParaIndex.Address, "0x" + Convert.ToString(flash_info.GLENGTHAddress, 16)).Add(CmdParaIndex.OctData, rwBufferStr);
                        if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para)) != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_length]"); 
                            return -1;
                        }

                        //start program,  wait to stop.
                        if (RunToBreak() != 0)
                            return -1;
                    }
                }

            }
            return 0;
        }

        /// <summary>
        /// Writes the exit code to g_func, runs the loader to the breakpoint, then deletes the
        /// first breakpoint recorded in bkpt.
        /// </summary>
        int FlashUninit()
        {
            Logger.Log("FlashUninit：");
            Command cmd;
            CmdPara para = new CmdPara();
            String test1 = "05000000";
            para.Add(CmdParaIndex.Address, "0x" + Convert.ToString(flash_info.GFuncAddress, 16)).Add(CmdParaIndex.OctData, test1);
            if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para)) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_func]");
                return -1;
            }

            //start program,  wait to stop.
            if (RunToBreak() != 0)
                return -1;

            //delete breakpoint.
            MIBreakpoint[] bkpt_array = bkpt.GetMIBreakpoints();
            // Only the first breakpoint is deleted; with none listed the step still succeeds.
            if (bkpt_array.Length >= 1)
            {
                int num = bkpt_array[0].GetNumber();
                para.Clear();
                para.Add(CmdParaIndex.Number2, num);
                cmd = CmdGen.Create(CmdKind.CK_break_delete, para);
                if (my_gdb.SynSend(cmd, 10000) != 0)
                {
                    return -1;
                }
            }

            return 0;
        }


        /// <summary>
        /// Sends "monitor reset" to the server, then sets pc to entry_address. A failure inside
        /// ResetPC does not change the result.
        /// </summary>
        int RunReset()
        {
            Command cmd = null;
            CmdPara para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_monitor, para.Add(CmdParaIndex.Command, "reset"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[RunReset]");
                return -1;
            }
            ResetPC(my_gdb);
            return 0;
        }


        /// <summary>
        /// Continues the target, blocks until stopped_callback fires, then reads g_error. Returns 0
        /// only if the read succeeds and the word is 0.
        /// </summary>
        int RunToBreak()
        {
            Logger.Log("CK_exec_continue");
            CmdPara para = new CmdPara();
            Command cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunToBreak]");
                return -1;
            }
            // -1 waits with no timeout, so if the target never stops, the worker thread stays here
            // until DownloadHex aborts it.
            syn_cmd_event.WaitOne(-1, true);

            //Check if there any errors.
            int flash_result;
            if (!GetReturnState(out flash_result))
                return -1;

            if (flash_result != 0)
                return -1;

            return 0;
        }

        /// <summary>
        /// Reads four bytes at GERRORAddress into result as a little-endian int. Returns false if
        /// the command fails or the reply lacks exactly four bytes at that exact address.
        /// </summary>
        bool GetReturnState(out int result)
        {
            Logger.Log("GetReturnState");
            // result is preset to 1, a failing value, before any path can return false.
            result = 1;
            Command cmd;
            CmdPara para = new CmdPara();
            para.Add(CmdParaIndex.Address, "0x" + Convert.ToString(flash_info.GERRORAddress, 16)).Add(CmdParaIndex.Length_byte, (int)sizeof(UInt32));
            cmd = CmdGen.Create(CmdKind.CK_data_read_memory_bytes, para);
            if (my_gdb.SynSend(cmd) != 0)
            {
                return false;
            }

            Dictionary<uint, byte[]> mem_dict = new Dictionary<uint, byte[]>();
            MIMemoryBytes dict = (MIMemoryBytes)cmd.my_mi_info;
            dict.GetMemorys(ref mem_dict);
            // The address key must match GERRORAddress exactly; a reply keyed at another address
            // is treated as a failure.
            if ((mem_dict == null) || (!mem_dict.ContainsKey(flash_info.GERRORAddress)) || (mem_dict[flash_info.GERRORAddress].Length != 4))
            {
                return false;
            }
            result = BitConverter.ToInt32(mem_dict[flash_info.GERRORAddress], 0);

            Logger.Log("result:" + result);
            return true;
        }

        /// <summary>
        /// Parses the hex dump from objdump -s of the DevDscr section into a 0x1000-byte image,
        /// then reads FlashID at 0xA4, a range count at 0x130 and 12-byte range records from 0x134.
        /// </summary>
        void LoadDeviceInfo()
        {
            byte[] devHeader = new byte[0x1000];
            Process process_handle = new Process();
            ProcessStartInfo process_info = new ProcessStartInfo();
            process_info.FileName = objdump_path;
            Logger.Log("objdump_path:" + objdump_path);
            process_info.Arguments = "-s --section=DevDscr \"" + flash_info.ELFPath + "\"";
            process_info.CreateNoWindow = true;
            process_info.RedirectStandardOutput = true;
            process_info.UseShellExecute = false;
            process_info.WindowStyle = ProcessWindowStyle.Hidden;
            process_handle.StartInfo = process_info;
            process_handle.Start();
            bool more_data = false;
            while (true)
            {
                // Reads until end of stream. Only lines after the "Contents of section DevDscr"
                // header are treated as data.
                string testline = process_handle.StandardOutput.ReadLine();
                if (testline == null)
                    break;
                if (more_data && testline != "")
                {
                    string[] res = testline.Split(new String[] { " " }, System.StringSplitOptions.RemoveEmptyEntries);
                    Int32 base_address = Convert.ToInt32(res[0], 16);
                    // The first token is the offset and the last is the ASCII column, so at most
                    // four hex word groups are used, tokens 1 to 4.
                    for (int i = 1; i < Math.Min(5, res.Length - 1); ++i)
                    {
                        for (int j = 0; j < (res[i].Length / 2); ++j)
                        {
                            byte val = (byte)Convert.ToUInt16(res[i].Substring(j * 2, 2), 16);
                            // Each group covers four bytes from the line's offset. For example a
                            // line at offset 0xA0 with group i = 2 and byte j = 1 stores the byte
                            // at 0xA0 + 4 + 1 = 0xA5.
                            devHeader[base_address + (i - 1) * 4 + j] = val;
                        }
                    }
                }
                else if (testline.Contains("DevDscr"))
                {
                    more_data = true;
                }
            }

            flash_info.FlashID = BitConverter.ToInt32(devHeader, 0xA4);
            Int32 number = BitConverter.ToInt32(devHeader, 0x130);
            flash_info.Devices = new List<CKFlashInfo.Range>();
            for (int i = 0; i < number; ++i)
            {
                // For example entry i = 2 starts at 0x134 + 24 = 0x14C, with the length at 0x150
                // and the page size at 0x154.
                int offset = 0x134 + 12 * i;
                CKFlashInfo.Range range = new CKFlashInfo.Range();
                range.Start = BitConverter.ToUInt32(devHeader, offset);
                range.Length = BitConverter.ToUInt32(devHeader, offset + 4);
                range.PageSize = BitConverter.ToUInt32(devHeader, offset + 8);
                flash_info.Devices.Add(range);
            }
        }

        /// <summary>
        /// Runs objdump -f and takes the last token of the "start address" line as hex.
        /// Convert.ToUInt32 with base 16 accepts the 0x prefix. If no such line appears, the
        /// default 0x20000000 is kept.
        /// </summary>
        void LoadFLMStartAddress()
        {
            Process process_handle = new Process();
            ProcessStartInfo process_info = new ProcessStartInfo();
            process_info.FileName = objdump_path;
            Logger.Log("objdump_path:" + objdump_path);
            process_info.Arguments = "-f \"" + flash_info.ELFPath + "\"";
            process_info.CreateNoWindow = true;
            process_info.RedirectStandardOutput = true;
            process_info.UseShellExecute = false;
            process_info.WindowStyle = ProcessWindowStyle.Hidden;
            process_handle.StartInfo = process_info;
            process_handle.Start();
            while (true)
            {
                string testline = process_handle.StandardOutput.ReadLine();
                if (testline == null)
                    return;
                if (testline.ToUpper().Contains("START ADDRESS"))
                {
                    string[] res = testline.Trim().Split(' ');
                    flash_info.StartAddress = Convert.ToUInt32(res[res.Length - 1], 16);
                }
            }
        }

        /// <summary>
        /// Runs objdump -t and, after the SYMBOL TABLE header, matches the last token of each line
        /// against six loader symbol names. The first token gives the address; for g_rwBuffer the
        /// token before the name gives the size.
        /// </summary>
        void LoadFLMSymbolInfo()
        {
            Process process_handle = new Process();
            ProcessStartInfo process_info = new ProcessStartInfo();
            process_info.FileName = objdump_path;
            process_info.Arguments = "-t \"" + flash_info.ELFPath + "\"";
            process_info.CreateNoWindow = true;
            process_info.RedirectStandardOutput = true;
            process_info.UseShellExecute = false;
            process_info.WindowStyle = ProcessWindowStyle.Hidden;
            process_handle.StartInfo = process_info;
            process_handle.Start();
            bool more_data = false;
            while (true)
            {
                string testline = process_handle.StandardOutput.ReadLine();
                if (testline == null)
                    return;
                if (more_data && testline != "")
                {
                    // Splitting on both spaces and tabs matters because objdump puts a tab between
                    // the section and size columns.
                    string[] res = testline.Split(new String[] { " ", "\t" }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (res[res.Length - 1] == "__bkpt_label")
                    {
                        flash_info.BKPTAddress = Convert.ToUInt32(res[0], 16);
                    }
                    if (res[res.Length - 1] == "g_rwBuffer")
                    {
                        // For example "20000100 g O .bss 00000400 g_rwBuffer" gives address
                        // 0x20000100 and length 0x400 = 1024.
                        flash_info.BufferLength = Convert.ToInt32(res[res.Length - 2], 16);
                        flash_info.BufferAddress = Convert.ToUInt32(res[0], 16);
                    }
                    if (res[res.Length - 1] == "g_dstAddress")
                    {
                        flash_info.GDSTAddress = Convert.ToUInt32(res[0], 16);
                    }
                    if (res[res.Length - 1] == "g_length")
                    {
                        flash_info.GLENGTHAddress = Convert.ToUInt32(res[0], 16);
                    }
                    if (res[res.Length - 1] == "g_error")
                    {
                        flash_info.GERRORAddress = Convert.ToUInt32(res[0], 16);
                    }
                    if (res[res.Length - 1] == "g_func")
                    {
                        flash_info.GFuncAddress = Convert.ToUInt32(res[0], 16);
                    }
                }
                else if (testline.Contains("SYMBOL TABLE"))
                {
                    more_data = true;
                }
            }
        }

        /// <summary>
        /// Same start-address parsing as LoadFLMStartAddress, but applied to the user program's ELF
        /// beside hex_filename; the result goes to entry_address.
        /// </summary>
        void LoadEntryAddress()
        {
            Process process_handle = new Process();
            ProcessStartInfo process_info = new ProcessStartInfo();
            process_info.FileName = objdump_path;
            process_info.Arguments = "-f \"" + Path.ChangeExtension(hex_filename, ".elf") + "\"";
            process_info.CreateNoWindow = true;
            process_info.RedirectStandardOutput = true;
            process_info.UseShellExecute = false;
            process_info.WindowStyle = ProcessWindowStyle.Hidden;
            process_handle.StartInfo = process_info;
            process_handle.Start();
            while (true)
            {
                string testline = process_handle.StandardOutput.ReadLine();
                if (testline == null)
                    return;
                if (testline.ToUpper().Contains("START ADDRESS"))
                {
                    string[] res = testline.Trim().Split(' ');
                    entry_address = Convert.ToUInt32(res[res.Length - 1], 16);  
                }
            }
        }

        /// <summary>
        /// Sets pc to entry_address, written in decimal through {0}, and returns -1 if GDB rejects
        /// the command. It uses the controller it is given rather than my_gdb.
        /// </summary>
        public int ResetPC(DeviceController gdb)
        {
            Logger.Log(String.Format("pc = {0}", entry_address));
            //Set pc.
            Command cmd;
            CmdPara para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdParaIndex.Expression, String.Format("$pc = {0}", entry_address)));
            if (gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[ResetPC]");
                return -1;
            }

            return 0;
        }
        #endregion
    }
}
