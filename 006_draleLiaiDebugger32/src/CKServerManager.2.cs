/*
 * Drives a CK debug server process and a GDB session to load a flash-programming routine into
 * target RAM, then writes the user's hex image into flash through that routine. DebugInitialize
 * reads paths and memory sizes from the metadata, starts the server on a free TCP port and
 * connects GDB to it. Unless SkipDownloadHex is 2, it then runs DownloadHex, which shows a modal
 * progress dialog while a worker thread steps through hex load, routine download, init, erase,
 * program, uninit and reset. Each flash step writes parameters into the routine's globals, whose
 * addresses come from objdump output on the routine's ELF, resumes the target, waits for the stop
 * callback and reads g_error to judge success. The GDB session is ended when DebugInitialize
 * returns; the server process runs until Terminate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using System.IO;
using draleLia.iDebugger32;
using JLinkServer;
using draleLia.iDebugger32.MI;
using System.Diagnostics;
using System.Windows.Forms;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// Implements IServer for the CK debug server; most IServer members are fixed answers, and the
    /// real work is in DebugInitialize and the private flash steps it starts.
    /// </summary>
    class CKServerManager : IServer
    {

        /// <summary>
        /// Stored by SetDeviceName; nothing else in this class reads it.
        /// </summary>
        private string dev_name = "";

        /// <summary>
        /// GDB controller created in DebugInitialize; every flash step sends its commands through
        /// it, so those steps are only valid between JLinkInitialize and the my_gdb.Terminate call
        /// at the end of DebugInitialize.
        /// </summary>
        private DeviceController my_gdb = null;
        /// <summary>
        /// The server executable is looked up in a CKDebugServer folder beside this assembly;
        /// StartServer fails with -1 if it is absent.
        /// </summary>
        private string server_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CKDebugServer\\DebugServerConsole.exe";
        /// <summary>
        /// ELF handed to the server as its -flash-algorithm argument, but only when link2.ini is
        /// present (is_link2).
        /// </summary>
        private string elf_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CKDebugServer\\es32vf2264.elf";

        /// <summary>
        /// Free TCP port picked by SocketAgent.TestTcpPort in StartServer; it is passed both to the
        /// server's -port argument and to GDB's target remote command, so both sides meet on the
        /// same port.
        /// </summary>
        private string port = "";

        /// <summary>
        /// Server process started by StartServer and killed by Terminate; null when no server is
        /// running.
        /// </summary>
        private Process server_handle = null;
        /// <summary>
        /// Signalled by stopped_callback and waited on by RunToBreak. As an AutoResetEvent, it
        /// releases one wait per Set and resets itself, so each resume pairs with exactly one stop
        /// notification.
        /// </summary>
        private AutoResetEvent syn_cmd_event = new AutoResetEvent(false);

        /// <summary>
        /// User image to program; LoadEntryAddress also reads the ELF with the same name and an
        /// .elf extension.
        /// </summary>
        private string hex_filename = "";
        private ChipMemoryInfo mem_info = new ChipMemoryInfo();
        private IProgressBar progress_frm = null;
        /// <summary>
        /// Current step of the DownloadHexThread state machine, from 0 to 7; DownloadHex resets it
        /// to 0 before each run.
        /// </summary>
        private int programming_state = 0;
        /// <summary>
        /// Taken from the SkipDownloadHex metadata; the value 2 makes DebugInitialize skip
        /// DownloadHex entirely.
        /// </summary>
        private int erase_type = 0;
        private OnProgressCallback progress_callback = null;
        /// <summary>
        /// Entry point of the user ELF, filled by LoadEntryAddress and used by ResetPC.
        /// </summary>
        private uint entry_address = 0;
        /// <summary>
        /// True when link2.ini sits beside the assembly; it selects the extended server argument
        /// set in StartServer.
        /// </summary>
        private bool is_link2 = false;


        /// <summary>
        /// Copies settings out of the metadata and parses the related ELF files, returning false
        /// when a required key is missing or the routine's hex/ELF pair is not on disk. GDBPath
        /// must come first, because objdump_path is derived from it and every objdump-based loader
        /// called later needs it.
        /// </summary>
        private bool StoreMetadata(WeldeLia.Metadata metadata)
        {
            object val = null;
            metadata.GetMetadata("GDBPath", out val);
            if (val != null)
            {
                // objdump is assumed to live beside gdb with the same name pattern; for example
                // "...\gdb.exe" becomes "...\objdump.exe".
                objdump_path = ((string)val).Replace("gdb.exe", "objdump.exe");
            }
            else
            {
                return false;
            }
            metadata.GetMetadata("HexFile", out val);
            if (val != null)
            {
                hex_filename = (string)val;
                // Runs objdump -f on the user ELF right away, so the .elf file must already exist
                // beside the hex file.
                LoadEntryAddress();
            }
            else
            {
                return false;
            }

            val = null;
            metadata.GetMetadata("RomSize", out val);
            if (val != null)
            {
                // Unboxed as int before widening, so RomSize must be stored as a boxed int; any
                // other boxed type throws an InvalidCastException here.
                mem_info.rom_size = (UInt32)((int)val);
            }
            else
            {
                return false;
            }

            val = null;
            metadata.GetMetadata("RomStart", out val);
            if (val != null)
            {
                // Convert.ToUInt32 accepts several numeric and string types, unlike the direct
                // unboxing used for RomSize.
                mem_info.rom_start = Convert.ToUInt32(val);
            }
            else
            {
                return false;
            }

            val = null;
            metadata.GetMetadata("SkipDownloadHex", out val);
            // There is no null check, so this key must be present and hold a boxed int; a missing
            // key throws rather than returning false.
            erase_type = (int)val;

            val = null;
            flash_info = new CKFlashInfo();
            metadata.GetMetadata("IAP", out val);
            if (val != null)
            {
                flash_info.HexPath = (string)val;
                // The routine's ELF must sit beside its hex file with the same base name; the
                // objdump loaders below read it.
                flash_info.ELFPath = Path.ChangeExtension(flash_info.HexPath, ".elf");
                if (!File.Exists(flash_info.HexPath) || !File.Exists(flash_info.ELFPath))
                    return false;
                // These three loaders fill flash_info with the device ranges, the routine's start
                // address and its global symbol addresses; all later flash steps depend on these
                // values.
                LoadDeviceInfo();
                LoadFLMStartAddress();
                LoadFLMSymbolInfo();
            }
            else
                return false;

            val = null;
            metadata.GetMetadata("ProgressCallback", out val);
            if (val != null)
            {
                // Stays null when the object is not an OnProgressCallback; DownloadHex then shows
                // the ProgressForm window instead of the callback-driven ProgressBar.
                progress_callback = val as OnProgressCallback;
            }
            else
            {
                progress_callback = null;
            }

            if (File.Exists(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\link2.ini"))
                is_link2 = true;
            else
                is_link2 = false;
            return true;
        }

        /// <summary>
        /// Launches the debug server hidden, with its working directory set to its own folder.
        /// Returns 0 on success and -1 when the executable is missing, no TCP port is available, or
        /// Process.Start throws.
        /// </summary>
        private int StartServer()
        {
            if (!File.Exists(server_path))
            {
                return -1;
            }

            if (!SocketAgent.TestTcpPort(out port))
            {
                return -1;
            }

            server_handle = new Process();

            server_handle.StartInfo.FileName = server_path;
            // In link2 mode, the server gets USB id options, -noddc and the flash-algorithm ELF in
            // addition to the port; otherwise it only gets the port.
            if (is_link2)
                server_handle.StartInfo.Arguments = "-vid 0x30cc -pid 0x9528 -noddc -port " + port + " -flash-algorithm " + elf_path;
            else
                server_handle.StartInfo.Arguments = "-port " + port;
            server_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(server_path);
            server_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            server_handle.StartInfo.CreateNoWindow = true;

            try
            {
                server_handle.Start();
            }
            catch (Exception ex)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "CK Debug Server启动失败[StartCKLinkServer]");
                return -1;
            }
            // Gives the process a short head start before callers talk to it; DebugInitialize adds
            // a further one-second wait after this.
            Thread.Sleep(100);
            return 0;
        }

        /// <summary>
        /// Registered with JLinkInitialize as the debug callback; it ignores its arguments and
        /// wakes whichever RunToBreak is blocked on syn_cmd_event.
        /// </summary>
        private void stopped_callback(int iMsgID, int[] iParam)
        {
            this.syn_cmd_event.Set();
        }

        #region IServer 成员

        public void SetDeviceName(string name)
        {
            this.dev_name = name;
        }

        public string[] GetDeviceList()
        {
            return new string[] { "CK Debug Server" };
        }

        public string GetTcpPort()
        {
            return port;
        }

        public void StopReadThread()
        {
        }

        /// <summary>
        /// Kills the server and waits for it to exit. Any exception from Kill or WaitForExit is
        /// ignored, so server_handle is cleared in every case and a second call does nothing.
        /// </summary>
        public void Terminate()
        {
            try
            {
                if (server_handle != null)
                {
                    server_handle.Kill();
                    server_handle.WaitForExit();
                }
            }
            catch (Exception ex)
            {
            }
            server_handle = null;
        }

        /// <summary>
        /// Returns true only if both initialize steps succeed; both currently return true
        /// unconditionally.
        /// </summary>
        public bool Reset(WeldeLia.Metadata metadata)
        {
            if (!DeviceInitialize(metadata))
            {
                return false;
            }

            if (!ResetInitialize(metadata))
            {
                return false;
            }

            return true;
        }

        public bool DeviceInitialize(WeldeLia.Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// Performs the whole bring-up and download sequence. Each failure after the server starts
        /// calls Terminate, and failures after GDB connects also terminate GDB, so no process is
        /// left running on a false return. On success, GDB is terminated but the server keeps
        /// running.
        /// </summary>
        public bool DebugInitialize(WeldeLia.Metadata metadata)
        {
            if (!StoreMetadata(metadata))
                return false;

            if (StartServer() != 0)
            {
                return false;
            }

            Logger.Log("StartServer");

            // Extra wait so the server is listening before GDB tries to connect to the port.
            System.Threading.Thread.Sleep(1000);

            this.my_gdb = new DeviceController();

            // JLink Server调试初始化
            if (this.my_gdb.JLinkInitialize(new WeldeLia.OnDebugCallback(this.stopped_callback), metadata) != 0)
            {
                Terminate();
                return false;
            }

            Logger.Log("启动GDB，准备与JLink Server连接");

            MICmd.Command cmd = null;
            MICmd.CmdPara para = new MICmd.CmdPara();
            // Connects GDB to the server on the same port passed to the server's -port argument.
            cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_target_remote, para.Add(MICmd.CmdPara.K_Port, port));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[DebugInitialize]");
                my_gdb.Terminate();
                Terminate();
                return false;
            }

            Logger.Log("target remote");
            para.Clear();

            // The value 2 skips the whole download and flash sequence, leaving the target contents
            // as they are.
            if (erase_type != 2)
            {
                if (!DownloadHex())
                {
                    my_gdb.Terminate();
                    Terminate();
                    return false;
                }
            }

            my_gdb.Terminate();
            return true;
        }

        public bool ResetInitialize(WeldeLia.Metadata metadata)
        {
            return true;
        }

        public bool SetDeviceStatus(WeldeLia.Metadata metadata)
        {
            return true;
        }

        public bool GetDeviceStatus(ref WeldeLia.Metadata metadata)
        {
            return true;
        }

        public EmulatorType GetDeviceType()
        {
            return EmulatorType.EMU_CKLink;
        }

        public bool IsAlive()
        {
            return true;
        }

        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }

        #endregion

        /// <summary>
        /// Runs DownloadHexThread on a worker thread while a modal progress dialog blocks this
        /// thread, then maps the dialog result to success or failure. Only DialogResult.OK counts
        /// as success, and the worker thread is aborted on every path once the dialog closes.
        /// </summary>
        private bool DownloadHex()
        {
            if (progress_callback == null)
            {
                // Without a callback a ProgressForm window is used; with a callback a ProgressBar
                // forwards updates to that callback.
                progress_frm = new ProgressForm("CKLink GDB Server 初始化", false);
            }
            else
            {
                progress_frm = new ProgressBar("CKLink GDB Server 初始化", false);
                (progress_frm as ProgressBar).SetCallback(progress_callback);
            }

            programming_state = 0;
            Thread t = new Thread(new ThreadStart(this.DownloadHexThread));
            t.Start();

            if (progress_frm.ShowDialog() == DialogResult.OK)
            {
                t.Abort();
                return true;
            }
            else
            {
                // 用户主动取消
                if ((progress_frm is ProgressForm) && ((progress_frm as ProgressForm).DialogResult == DialogResult.Cancel))
                {
                    t.Abort();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "用户取消初始化");
                    return false;
                }
                else // 初始化出错
                {
                    t.Abort();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "初始化出错");
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs the programming steps in a fixed order: hex load, routine download, init (which
        /// runs to the breakpoint set in step 1), erase, program, uninit and reset. Each success
        /// advances programming_state; the first failure records an error, reports "error" with 0
        /// percent and returns. The loop ends by reporting "done" at state 7.
        /// </summary>
        private void DownloadHexThread()
        {
            progress_frm.UpdateState("初始化", 0);

            while (true)
            {
                switch (programming_state)
                {
                    case 0:
                        {
                            Logger.Log("加载Hex文件");
                            if (LoadHex() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 加载Hex文件失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("加载Hex文件完成", 100);
                            programming_state++;
                        }
                        break;
                    case 1:
                        {
                            Logger.Log("下载FLM");
                            if (DownloadFLM() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载FLM失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("下载FLM完成", 100);
                            programming_state++;
                        }
                        break;
                    case 2:
                        {
                            if (FlashInit() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 进入编程状态失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("进入编程状态完成", 100);
                            programming_state++;
                        }
                        break;
                    case 3:
                        {
                            if (FlashErase() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("芯片擦除完成", 100);
                            programming_state++;
                        }
                        break;
                    case 4:
                        {
                            if (FlashProgram() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载程序失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("下载程序完成", 100);
                            programming_state++;
                        }
                        break;
                    case 5:
                        {
                            if (FlashUninit() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 退出编程状态失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("退出编程状态完成", 100);
                            programming_state++;
                        }
                        break;
                    case 6:
                        {
                            if (RunReset() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片复位失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("芯片复位完成", 100);
                            programming_state++;
                        }
                        break;
                    case 7:
                        {
                            progress_frm.UpdateState("done", 100);
                        }
                        return;
                    default:
                        return;
                }
            }

        }

        #region 回调函数加载器

        /// <summary>
        /// Writes the flash routine's hex image into target RAM, then sets a breakpoint at the
        /// routine's __bkpt_label. The routine is loaded into a 64 KB window from 0x20000000 to
        /// 0x2000FFFF, padded with 0xFF, in frames of 1024 bytes.
        /// </summary>
        private int DownloadFLM()
        {
            
            UInt32 addr = 0x20000000;
            HexFile hex_source = new HexFile();
            hex_source.load_hex(flash_info.HexPath, 0x10000, 0xFF, addr, addr + 0xFFFF, 1024);
            hex_source.fill_jlink_buf();

            MICmd.CmdPara para = new MICmd.CmdPara();
            // get_jlink_frame_data clears bNeedFill once the last frame has been handed out; an
            // empty frame also ends the loop early, and in that case the breakpoint is not set.
            for (bool bNeedFill = true; bNeedFill; )
            {
                byte percentage = 0;
                byte[] data = hex_source.get_jlink_frame_data(ref addr, ref percentage, ref bNeedFill, true);
                this.progress_frm.UpdateState("下载FLM程序", percentage);
                string data_str = "";
                foreach (byte b in data)
                {
                    // Each byte becomes two upper-case hex digits, so bytes 0x0A and 0xFF become
                    // "0AFF".
                    data_str += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
                }
                if (data_str == "")
                    return 0;
                para.Clear();
                para.Add(MICmd.CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString((long)addr, 16)).Add(MICmd.CmdPara.K_ProcMemoryData, data_str);
                if (my_gdb.SynSend(MICmd.CmdGen.Create(MICmd.CmdKind.CK_data_write_memory_bytes, para)) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[DownloadFLM]");
                    return -1;
                }
            }
            //设置断点地址
            string bkpt_addr = "*0x" + Convert.ToString((long)flash_info.BKPTAddress, 16);
            para.Clear();
            para.Add(MICmd.CmdPara.K_BreakInsertLoc, bkpt_addr);
            MICmd.Command cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_break_insert, para);
            if (my_gdb.SynSend(cmd, 10 * 1000) != 0)
            {
                return -1;
            }
            else
            {
                // The breakpoint info is kept so FlashUninit can delete this breakpoint by number
                // once programming is over.
                this.bkpt = cmd.my_mi_info as MIBreakInsertInfo;
                return 0;
            }
        }

        /// <summary>
        /// Loads the user hex over the ROM range, padding gaps with 0xFF; the frame size equals the
        /// size of the routine's g_rwBuffer, so each frame fits that buffer. For example, rom_start
        /// 0x08000000 with rom_size 0x10000 gives the range 0x08000000 to 0x0800FFFF. It always
        /// returns 0.
        /// </summary>
        private int LoadHex()
        {
            
            user_hex = new HexFile();
            user_hex.load_hex(hex_filename, mem_info.rom_size, 0xFF, mem_info.rom_start, mem_info.rom_start + mem_info.rom_size - 1, (uint)this.flash_info.BufferLength);
            user_hex.fill_jlink_buf();

            return 0;
        }

        /// <summary>
        /// Points the PC at the routine's start address and runs it until the breakpoint, then
        /// checks g_error. string.Format writes the address in decimal, for example 536870912 for
        /// 0x20000000.
        /// </summary>
        private int FlashInit()
        {
            Logger.Log(string.Format("pc = {0}", flash_info.StartAddress));
            MICmd.Command cmd;
            MICmd.CmdPara para = new MICmd.CmdPara();
            cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_set_reg, para.Add(MICmd.CmdPara.K_RegValue, string.Format("$pc = {0}", flash_info.StartAddress)));
            
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[FlashInit]");
                return -1;
            }

                if (RunToBreak() != 0)
                {
                    return -1;
                }
            return 0;
        }

        /// <summary>
        /// Sets up one erase call of the flash routine: the operation word in g_func, rom_start in
        /// g_dstAddress and rom_size in g_length, then runs to the breakpoint. The erase_type
        /// declared here is a local set to 0, so the branch that writes these words always runs and
        /// the field set from SkipDownloadHex is not consulted.
        /// </summary>
        private int FlashErase()
        {
            MICmd.CmdPara para = new MICmd.CmdPara();
            MICmd.Command cmd;
            int erase_type = 0;
            if (erase_type == 2) // skip erase
                return 0;

            UInt32 er_addr = mem_info.rom_start;
            UInt32 er_size = mem_info.rom_size;
            if (erase_type == 0)
            {
                Logger.Log("全擦");
                // Hex bytes written unchanged into the g_func word, in the same byte order that
                // BitConverter produces below.
                string data_str = "03000000";
                para.Clear();
                para.Add(MICmd.CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString((long)flash_info.GFuncAddress, 16)).Add(MICmd.CmdPara.K_ProcMemoryData, data_str);
                if (my_gdb.SynSend(MICmd.CmdGen.Create(MICmd.CmdKind.CK_data_write_memory_bytes, para)) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashErase]");
                    return -1;
                }
                
                // BitConverter gives the host byte order; on a little-endian host, 0x08000000
                // becomes "00000008".
                byte[] er_dst = BitConverter.GetBytes(er_addr);
                data_str = "";
                foreach (byte b in er_dst)
                {
                    data_str += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
                }
                para.Clear();
                para.Add(MICmd.CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString((long)flash_info.GDSTAddress, 16)).Add(MICmd.CmdPara.K_ProcMemoryData, data_str);
                if (my_gdb.SynSend(MICmd.CmdGen.Create(MICmd.CmdKind.CK_data_write_memory_bytes, para)) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_dstAddress]");
                    return -1;
                }
                data_str = "";
                byte[] er_src = BitConverter.GetBytes(er_size);
                foreach (byte b in er_src)
                {
                    data_str += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
                }
                Logger.Log("FlashErase_g_length：" + data_str);
                para.Clear();
                para.Add(MICmd.CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString((long)flash_info.GLENGTHAddress, 16)).Add(MICmd.CmdPara.K_ProcMemoryData, data_str);

                if (my_gdb.SynSend(MICmd.CmdGen.Create(MICmd.CmdKind.CK_data_write_memory_bytes, para)) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_length]");
                    return -1;
                }
            }
            else
            {
                
            }

            if (RunToBreak() != 0)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Programs the image frame by frame for every range read from the DevDscr section. For
        /// each frame, it writes the operation word to g_func, the target address to g_dstAddress,
        /// the frame bytes to g_rwBuffer and the buffer size to g_length, then runs to the
        /// breakpoint and checks g_error. The percentage restarts at 0 for each range.
        /// </summary>
        private int FlashProgram()
        {
            MICmd.CmdPara para = new MICmd.CmdPara();
            MICmd.Command cmd;
            Logger.Log("FlashProgram");
            foreach (CKFlashInfo.Range range in flash_info.Devices)
            {
                bool bNeedFill = true;
                UInt32 addr = range.Start;
                byte percentage = 0;
                for (; bNeedFill; )
                {
                    // The address that this call leaves in addr is the one written to g_dstAddress
                    // below.
                    byte[] data = user_hex.get_jlink_frame_data(ref addr, ref percentage, ref bNeedFill, false);
                    this.progress_frm.UpdateState("下载用户程序", percentage);
                    Logger.Log("FlashProgram_g_func");
                    string data_str = "01000000";
                    para.Clear();
                    para.Add(MICmd.CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString((long)flash_info.GFuncAddress, 16)).Add(MICmd.CmdPara.K_ProcMemoryData, data_str);
                    if (my_gdb.SynSend(MICmd.CmdGen.Create(MICmd.CmdKind.CK_data_write_memory_bytes, para)) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_func]");
                        return -1;
                    }
                    Logger.Log("FlashProgram_g_dstAddress：" + addr);

                    byte[] g_addr = BitConverter.GetBytes(addr);
                    data_str = "";
                    foreach (byte b in g_addr)
                    {
                        data_str += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
                    }
                    para.Clear();
                    para.Add(MICmd.CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString((long)flash_info.GDSTAddress, 16)).Add(MICmd.CmdPara.K_ProcMemoryData, data_str);
                    if (my_gdb.SynSend(MICmd.CmdGen.Create(MICmd.CmdKind.CK_data_write_memory_bytes, para)) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_dstAddress]");
                        return -1;
                    }

                    data_str = "";
                    foreach (byte b in data)
                    {
                        data_str += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
                    }
                    Logger.Log("FlashProgram_g_rwBuffer：" + data_str);
                    para.Clear();
                    para.Add(MICmd.CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString((long)flash_info.BufferAddress, 16)).Add(MICmd.CmdPara.K_ProcMemoryData, data_str);
                    if (my_gdb.SynSend(MICmd.CmdGen.Create(MICmd.CmdKind.CK_data_write_memory_bytes, para)) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_rwBuffer]");
                        return -1;
                    }

                    data_str = "";
                    // g_length always receives the full BufferLength, not the actual byte count of
                    // this frame.
                    g_addr = BitConverter.GetBytes(flash_info.BufferLength);
                    foreach (byte b in g_addr)
                    {
                        data_str += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
                    }
                    Logger.Log("FlashProgram_g_length：" + data_str);
                    para.Clear();
                    para.Add(MICmd.CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString((long)flash_info.GLENGTHAddress, 16)).Add(MICmd.CmdPara.K_ProcMemoryData, data_str);

                    if (my_gdb.SynSend(MICmd.CmdGen.Create(MICmd.CmdKind.CK_data_write_memory_bytes, para))!= 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_length]");
                        return -1;
                    }

                    if (RunToBreak() != 0)
                    {
                        return -1;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Runs the routine once more with a different g_func word, then deletes the breakpoint set
        /// by DownloadFLM, so DownloadFLM must have run first for bkpt to be non-null. Only the
        /// first breakpoint in the insert info is deleted, and only if one exists.
        /// </summary>
        private int FlashUninit()
        {
            // wraper_uninit
            Logger.Log("FlashUninit：");
            MICmd.Command cmd;
            MICmd.CmdPara para = new MICmd.CmdPara();
            string data_str = "05000000";
            para.Clear();
            para.Add(MICmd.CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString((long)flash_info.GFuncAddress, 16)).Add(MICmd.CmdPara.K_ProcMemoryData, data_str);
            if (my_gdb.SynSend(MICmd.CmdGen.Create(MICmd.CmdKind.CK_data_write_memory_bytes, para)) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[FlashProgram_g_func]");
                return -1;
            }

            if (RunToBreak() != 0)
            {
                return -1;
            }

            MIBreakpoint[] bkpts = this.bkpt.GetMIBreakpoints();
            int bkptNumber = 0;
            if (bkpts.Length >= 1)
            {
                bkptNumber = bkpts[0].GetNumber();
                para.Clear();
                para.Add(MICmd.CmdPara.K_BreakNumber, bkptNumber);
                cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_break_delete, para);
                if (my_gdb.SynSend(cmd, 10 * 1000) != 0)
                {
                    return -1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Sends a single reset command through GDB; it returns -1 only if sending fails.
        /// </summary>
        private int RunReset()
        {
            MICmd.Command info = null;
            MICmd.CmdPara para = new MICmd.CmdPara();

            info = MICmd.CmdGen.Create(MICmd.CmdKind.CK_reset);
            if (my_gdb.SynSend(info) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_reset[RunReset]");
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Resumes the target and blocks until the stop callback fires, then treats the run as
        /// successful only if g_error reads back as 0. WaitOne has no timeout, so if no stop
        /// notification ever arrives, this call, and the worker thread, waits forever.
        /// </summary>
        private int RunToBreak()
        {
            Logger.Log("CK_exec_continue");
            MICmd.Command info;
            MICmd.CmdPara para = new MICmd.CmdPara();

            info = MICmd.CmdGen.Create(MICmd.CmdKind.CK_exec_continue);
            if (my_gdb.SynSend(info) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunToBreak]");
                return -1;
            }

            syn_cmd_event.WaitOne();
            int result = 0;
            if (!GetReturnState(out result))
            {
                return -1;
            }
            if (result != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Reads the 4-byte g_error word from target memory. result starts at 1 so that every early
        /// exit leaves a non-zero value. The reply must contain exactly the key GERRORAddress with
        /// 4 bytes, otherwise it returns false. The bytes are decoded in host order, so on a
        /// little-endian host "00000000" gives 0.
        /// </summary>
        private bool GetReturnState(out int result)
        {
            Logger.Log("GetReturnState");
            result = 1;
            MICmd.Command cmd;
            MICmd.CmdPara para = new MICmd.CmdPara();
            para.Add(MICmd.CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString((long)flash_info.GERRORAddress, 16)).Add(MICmd.CmdPara.k_ProcMemorySize, 4);
            cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_data_read_memory_bytes, para);
            if (my_gdb.SynSend(cmd) != 0)
            {
                return false;
            }
            Dictionary<UInt32, byte[]> memorys = new Dictionary<uint, byte[]>();
            MIMemoryBytes mi_bytes = cmd.my_mi_info as MIMemoryBytes;
            mi_bytes.GetMemorys(ref memorys);
            if (memorys == null || !memorys.ContainsKey(flash_info.GERRORAddress) || memorys[flash_info.GERRORAddress].Length != 4)
            {
                return false;
            }
            result = BitConverter.ToInt32(memorys[flash_info.GERRORAddress], 0);
            Logger.Log("result:" + result);
            return true;
        }

        #endregion

        #region RamLibraryInfo加载器

        /// <summary>
        /// Addresses and sizes of the flash routine and its globals, gathered by the objdump
        /// loaders from the routine's ELF and used by every flash step.
        /// </summary>
        public class CKFlashInfo
        {
            public class Range
            {
                public UInt32 Start;
                public UInt32 Length;
                public UInt32 PageSize;
            }
            public string HexPath;
            public string ELFPath;
            /// <summary>
            /// Default used until LoadFLMStartAddress finds a start address line in the objdump -f
            /// output.
            /// </summary>
            public UInt32 StartAddress = 0x20000000;
            public int FlashID;
            /// <summary>
            /// Flash ranges taken from the DevDscr section; FlashProgram walks them in this order.
            /// </summary>
            public List<Range> Devices;
            public UInt32 BKPTAddress;
            /// <summary>
            /// Size field of the g_rwBuffer symbol; it is both the hex frame size and the value
            /// written to g_length for each frame.
            /// </summary>
            public int BufferLength;
            public UInt32 BufferAddress;
            public UInt32 GDSTAddress;
            public UInt32 GLENGTHAddress;
            public UInt32 GERRORAddress;
            public UInt32 GFuncAddress;
        }


        private CKFlashInfo flash_info;
        private HexFile user_hex;
        private string objdump_path;
        private MIBreakInsertInfo bkpt = null;

        /// <summary>
        /// Parses objdump -s output for the DevDscr section into a 4096-byte image, then reads
        /// fields at fixed offsets: FlashID at 164, a range count at 304, and that many 12-byte
        /// ranges from 308 onward (Start, Length, PageSize). For example, range 1 starts at offset
        /// 320. An offset past 4096 throws.
        /// </summary>
        private void LoadDeviceInfo()
        {
            const int array_length = 4096;
            byte[] devdecr = new byte[array_length];
            Process p = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = objdump_path;
            Logger.Log("objdump_path:" + objdump_path);
            info.Arguments = "-s --section=DevDscr \"" + flash_info.ELFPath + "\"";
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo = info;
            p.Start();
            string strLine;
            bool begin = false;
            while (true)
            {
                strLine = p.StandardOutput.ReadLine();
                if (strLine == null)
                    break;
                // Lines are only parsed after the "Contents of section DevDscr" header line has
                // been seen; blank lines are skipped.
                if (begin && strLine != "")
                {
                    string[] tmp = strLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    int start = Convert.ToInt32(tmp[0], 16);
                    // Token 0 is the line's offset; up to four hex word columns follow, and the
                    // last token (the text column) is excluded by the Length-1 bound.
                    for (int i = 1; i < Math.Min(5, tmp.Length - 1); ++i)
                    {
                        for (int j = 0; j < tmp[i].Length / 2; ++j)
                        {
                            byte value = (byte)Convert.ToUInt16(tmp[i].Substring(j * 2, 2), 16);
                            // For example, on the line at offset 0x10, word column 2 and byte 1
                            // land at 16 + 4 + 1 = 21.
                            devdecr[start + (i-1) * 4 + j] = value;
                        }
                    }
                }
                else if (strLine.Contains("DevDscr"))
                    begin = true;
            }
            this.flash_info.FlashID = BitConverter.ToInt32(devdecr, 164);
            int cnt = BitConverter.ToInt32(devdecr, 304);
            this.flash_info.Devices = new List<CKFlashInfo.Range>();
            for(int i = 0; i < cnt; ++i)
            {
                int offset = 308 + 12 * i;

                CKFlashInfo.Range r = new CKFlashInfo.Range();
                r.Start = BitConverter.ToUInt32(devdecr, offset);
                r.Length = BitConverter.ToUInt32(devdecr, offset + 4);
                r.PageSize = BitConverter.ToUInt32(devdecr, offset + 8);
                this.flash_info.Devices.Add(r);
            }
        }

        /// <summary>
        /// Reads the last token of objdump's "start address 0x..." line; base-16 Convert accepts
        /// the 0x prefix. If no such line is found, the default of 0x20000000 stays.
        /// </summary>
        private void LoadFLMStartAddress()
        {
            Process p = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = objdump_path;
            Logger.Log("objdump_path:" + objdump_path);
            info.Arguments = "-f \"" + flash_info.ELFPath + "\"";
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo = info;
            p.Start();
            while (true)
            {
                string strLine = p.StandardOutput.ReadLine();
                if (strLine == null)
                    break;
                if (strLine.ToUpper().Contains("START ADDRESS"))
                {
                    string[] tmp = strLine.Trim().Split(' ');
                    this.flash_info.StartAddress = Convert.ToUInt32(tmp[tmp.Length-1], 16);
                }
            }
        }

        /// <summary>
        /// Scans objdump -t output after the SYMBOL TABLE header and records the addresses of the
        /// routine's known globals by exact name match on the last token. Token 0 is the symbol
        /// value; for g_rwBuffer, the token before the name is its size. Symbols that are not found
        /// keep the address 0.
        /// </summary>
        private void LoadFLMSymbolInfo()
        {
            Process p = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = objdump_path;
            info.Arguments = "-t \"" + flash_info.ELFPath + "\"";
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo = info;
            p.Start();
            bool begin = false;
            while (true)
            {
                string strLine = p.StandardOutput.ReadLine();
                if (strLine == null)
                    break;
                if (begin && strLine != "")
                {
                    string[] tmp = strLine.Split(new string[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries);
                    if (tmp[tmp.Length - 1] == "__bkpt_label")
                        this.flash_info.BKPTAddress = Convert.ToUInt32(tmp[0], 16);
                    if (tmp[tmp.Length - 1] == "g_rwBuffer")
                    {
                        this.flash_info.BufferLength = Convert.ToInt32(tmp[tmp.Length - 2], 16);
                        this.flash_info.BufferAddress = Convert.ToUInt32(tmp[0], 16);
                    }
                    if (tmp[tmp.Length - 1] == "g_dstAddress")
                        this.flash_info.GDSTAddress = Convert.ToUInt32(tmp[0], 16);
                    if (tmp[tmp.Length - 1] == "g_length")
                        this.flash_info.GLENGTHAddress = Convert.ToUInt32(tmp[0], 16);
                    if (tmp[tmp.Length - 1] == "g_error")
                        this.flash_info.GERRORAddress = Convert.ToUInt32(tmp[0], 16);
                    if (tmp[tmp.Length - 1] == "g_func")
                        this.flash_info.GFuncAddress = Convert.ToUInt32(tmp[0], 16);
                }
                else if (strLine.Contains("SYMBOL TABLE"))
                    begin = true;
            }
        }

        #endregion

        /// <summary>
        /// Reads the entry address of the user ELF beside hex_filename, using the same
        /// start-address parsing as LoadFLMStartAddress; entry_address stays 0 if none is found.
        /// </summary>
        private void LoadEntryAddress()
        {
            Process p = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = objdump_path;
            info.Arguments = "-f \"" + Path.ChangeExtension(hex_filename, ".elf") + "\"";
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo = info;
            p.Start();
            while (true)
            {
                string strLine = p.StandardOutput.ReadLine();
                if (strLine == null)
                    break;
                if (strLine.ToUpper().Contains("START ADDRESS"))
                {
                    string[] tmp = strLine.Trim().Split(' ');
                    entry_address = Convert.ToUInt32(tmp[tmp.Length - 1], 16);
                }
            }
        }

        /// <summary>
        /// Sets the PC of the given GDB session to the user image's entry point, which
        /// StoreMetadata must have loaded. The address is written in decimal, as in FlashInit.
        /// </summary>
        public int ResetPC(DeviceController gdb)
        {
            Logger.Log(string.Format("pc = {0}", entry_address));
            MICmd.Command cmd;
            MICmd.CmdPara para = new MICmd.CmdPara();
            cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_set_reg, para.Add(MICmd.CmdPara.K_RegValue, string.Format("$pc = {0}", entry_address)));
            if (gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[ResetPC]");
                return -1;
            }
            return 0;
        }
    }
}
