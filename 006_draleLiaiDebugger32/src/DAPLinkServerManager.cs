/*
 * Runs a DAPLink debug session for Cortex-M targets. DebugInitialize reads settings from the
 * Metadata and can first flash the user hex by running the external flash tool on a worker thread
 * while a progress dialog blocks. It then starts DAPServer.exe as a GDB server on a free TCP port,
 * connects a DeviceController to reset the target, and disconnects, leaving the server running for
 * GetTcpPort callers. DownloadHexThread instead programs over GDB: it loads an IAP routine into
 * target RAM, calls its entry points through r0, sp, pc and lr, waits on syn_cmd_event for the
 * halt, and reads r0 as the result. Terminate kills the server and undoes each timer-resolution
 * request.
 */
using System;
using WeldeLia;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using draleLia.iDebugger32.MICmd;
using draleLia.iDebugger32.MI;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Linq;
using JLinkServer;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// Implements IServer. Apart from DebugInitialize, Reset, GetDeviceList, GetTcpPort,
    /// SetDeviceName and Terminate, the members only return success or a constant.
    /// </summary>
    public class DAPLinkServerManager : IServer
    {
        private string dev_name = "";
        /// <summary>
        /// Path of the user hex, taken from the "HexFile" metadata entry. It is passed to the flash
        /// tool, or to LoadHexFile on the GDB programming path.
        /// </summary>
        private string hex_filename = "";
        /// <summary>
        /// Set by stopped_callback when the debugger reports a halt, and waited on after every
        /// exec-continue so that registers are read only after the IAP routine has returned.
        /// Because it resets itself, each Set releases one wait; a Set made with no waiter stays
        /// pending until the next WaitOne.
        /// </summary>
        private AutoResetEvent syn_cmd_event = new AutoResetEvent(false);
        /// <summary>
        /// Holds the IAP file name, the addresses and routine offsets that LoadFromMap loads, and
        /// the sector table from LoadSectors. Every register value sent to the target is built from
        /// these.
        /// </summary>
        private IAPInfo iap_info = new IAPInfo();
        private ChipMemoryInfo mem_info = new ChipMemoryInfo();
        private string daplink_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase.Substring(8)) + "\\DAPServer";
        private string flash_tool_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase.Substring(8)) + "\\FlashTool\\flash_tool.exe";
        /// <summary>
        /// Counts timeBeginPeriod(1) calls that have not yet been matched. Terminate calls
        /// timeEndPeriod(1) that many times and brings it back to zero.
        /// </summary>
        private int time_count = 0;
        /// <summary>
        /// The TCP port chosen by SocketAgent.TestTcpPort in StartGDBServer. It is passed to
        /// DAPServer and to gdb's target remote, and GetTcpPort returns it.
        /// </summary>
        private string port = "";
        /// <summary>
        /// Running totals for the phases of DownloadFrame (hex encoding, memory write, register
        /// setup, target run, result read), summed over all frames programmed by this instance.
        /// </summary>
        private TimeSpan span_buf = new TimeSpan(0L);
        private TimeSpan span_memory = new TimeSpan(0L);
        private TimeSpan span_reg = new TimeSpan(0L);
        private TimeSpan span_run = new TimeSpan(0L);
        private TimeSpan span_result = new TimeSpan(0L);
        /// <summary>
        /// Matches the flash tool's text progress bar. For example, "[=====     ]  50%" captures
        /// percent = 50; the brackets may contain only '=' and spaces.
        /// </summary>
        private Regex percent_regex = new Regex("\\[[= ]*\\] *(?<percent>[0-9]+)%");
        private DeviceController my_gdb;
        private JLinkServer.IProgressBar progress_frm;
        /// <summary>
        /// Current step of the DownloadHexThread state machine, from 0 to 7. DownloadHex sets it
        /// back to 0 before each flashing run.
        /// </summary>
        private int programming_state;
        /// <summary>
        /// The DAPServer process last started by StartGDBServer or GetDeviceList. Terminate kills
        /// whichever of the two it holds.
        /// </summary>
        private Process gdbserver_handle;
        /// <summary>
        /// Comes from the SkipDownloadHex metadata entry. 0 selects a full-chip erase, any other
        /// value a sector erase, and 2 also makes DebugInitialize skip flashing altogether.
        /// </summary>
        private int erase_type;
        /// <summary>
        /// The user hex loaded by LoadHexFile. The sector-erase step and RunDownload read it later,
        /// so LoadHexFile must run first.
        /// </summary>
        private HexFile user_hex;
        /// <summary>
        /// Optional external progress sink from the ProgressCallback metadata entry. When it is
        /// set, DownloadHex shows a ProgressBar that forwards to it instead of a ProgressForm.
        /// </summary>
        private OnProgressCallback progress_callback;

        public DAPLinkServerManager()
        {
            // Turns the folder path left by the field initializer into the full path of the
            // executable inside it.
            daplink_path = Path.Combine(daplink_path, "DAPServer.exe");
        }

        /// <summary>
        /// The Winmm functions raise and release the system timer resolution, given in
        /// milliseconds. Every begin must be paired with an end; Terminate does this using
        /// time_count.
        /// </summary>
        [DllImport("Winmm")]
        private static extern int timeBeginPeriod(uint uPeriod);
        [DllImport("Winmm")]
        private static extern int timeEndPeriod(uint uPeriod);

        /// <summary>
        /// 下载iap程序
        /// </summary>
        /// <returns></returns>
        private int download_iap()
        {
            // Loads the IAP routine into target RAM through the live my_gdb session: the code
            // frames go to ram_start + 16 and the GetGDBCmd parts follow. Returns 0 on success, or
            // -1 with the last error set at the first failure.
            if (iap_info.filename == "" || !File.Exists(iap_info.filename))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "IAP program is invalid");
                return -1;
            }
            // The routine entry offsets (iap_init, iap_erase, iap_erase_sector, iap_program_page,
            // iap_uninit) and iap_end_addr are filled here. StoreMetadata has already required a
            // .map file beside the IAP file.
            if (!iap_info.LoadFromMap())
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Load IAP program address failed");
                return -1;
            }
            HexFile hex = new HexFile();
            // The IAP image is bounded by a fixed 0x10000, whereas the user hex is bounded by the
            // chip's rom_size.
            if (!hex.load_hex(iap_info.filename, 0x10000, 255, 0, 0x10000, 1024))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Load IAP program failed");
                return -1;
            }
            hex.fill_jlink_buf();

            // Builds the sector table from the IAP image into iap_info.sectors; the sector-erase
            // step of DownloadHexThread uses it later.
            iap_info.LoadSectors(hex);

            //分帧下载iap程序
            bool has_more_frame = true;
            // get_jlink_frame_data fills each frame's offset and clears has_more_frame after the
            // last one. A null frame is skipped, but the loop keeps going while more frames
            // remain.
            while (has_more_frame)
            {
                // offset and progress are reset on every pass and then filled by the ref call.
                uint offset = 0;
                byte progress = 0;

                byte[] buf = hex.get_jlink_frame_data(ref offset, ref progress, ref has_more_frame, false);
                if (buf != null)
                {
                    Command cmd = null;
                    CmdPara cmd_para = new CmdPara();
                    string buf_str = "";
                    // Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff",
                    // the string placed in the Content field.
                    foreach (byte b in buf)
                    {
                        buf_str += Convert.ToString(b, 16).PadLeft(2, '0');
                    }
                    // Code is placed 16 bytes above ram_start. For example, ram_start 0x20000000
                    // and offset 0x400 give address 0x20000410. ram_start itself is the return
                    // address later loaded into lr.
                    cmd_para.Add(Command.Sessions.Address, "0x" + Convert.ToString(iap_info.ram_start + 16 + offset, 16));
                    cmd_para.Add(Command.Sessions.Content, buf_str);
                    cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, cmd_para);
                    if (my_gdb.SynSend(cmd, -1) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                        return -1;
                    }
                }
            }

            //下载参数块
            HexFile.Part[] parts = hex.GetGDBCmd(iap_info.ram_start + 16, iap_info.ram_start);
            // The parts built by GetGDBCmd from the code base ram_start + 16 and from ram_start
            // are written at their own addresses, only after all code frames are in RAM. A failed
            // write stops the load.
            foreach (HexFile.Part part in parts)
            {
                Command cmd = null;
                CmdPara cmd_para = new CmdPara();
                string content = "";
                foreach (byte b in part.buf)
                {
                    content += Convert.ToString(b, 16).PadLeft(2, '0');
                }
                cmd_para.Add(Command.Sessions.Address, "0x" + Convert.ToString(part.address, 16));
                cmd_para.Add(Command.Sessions.Content, content);
                cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, cmd_para);
                if (my_gdb.SynSend(cmd, -1) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// 停止时回调
        /// </summary>
        /// <param name="iMsgID"></param>
        /// <param name="iParam"></param>
        private void stopped_callback(int iMsgID, int[] iParam)
        {
            // DebugInitialize registers this as the stop handler through JLinkInitialize. Its only
            // job is to wake the thread blocked after exec-continue; the message id and parameters
            // are ignored.
            syn_cmd_event.Set();
        }

        private void memory_callback()
        {
        }

        /// <summary>
        /// 保存初始化信息
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        private bool StoreMetadata(Metadata metadata)
        {
            // HexFile, RomSize, RamSize and IAP must all be present, and IAP also needs its file
            // and a same-named .map file on disk, or false is returned. ProgressCallback is
            // optional.
            object ret_obj = null;
            metadata.GetMetadata("HexFile", out ret_obj);
            if (ret_obj != null)
                hex_filename = (string)ret_obj;
            else
                return false;

            ret_obj = null;
            metadata.GetMetadata("RomSize", out ret_obj);
            // RomSize is unboxed as int and then converted, so it must be stored as a boxed int.
            // RamSize below is unboxed straight to uint, so it must be stored as a boxed uint.
            if (ret_obj != null)
                mem_info.rom_size = (uint)(int)ret_obj;
            else
                return false;
            metadata.GetMetadata("RamSize", out ret_obj);
            if (ret_obj != null)
                mem_info.ram_size = (uint)ret_obj;
            else
                return false;

            ret_obj = null;
            metadata.GetMetadata("SkipDownloadHex", out ret_obj);
            // This entry is unboxed directly as int, so it must be present and stored as a boxed
            // int.
            this.erase_type = (int)ret_obj;

            ret_obj = null;
            metadata.GetMetadata("IAP", out ret_obj);
            if (ret_obj != null)
            {
                iap_info.filename = (string)ret_obj;
                // ChangeExtension swaps only the extension, so for "iap.hex" it checks "iap.map"
                // in the same folder.
                if (!File.Exists(iap_info.filename) || !File.Exists(Path.ChangeExtension(iap_info.filename, ".map")))
                    return false;
            }
            else
                return false;

            metadata.GetMetadata("ProgressCallback", out ret_obj);
            if (ret_obj != null)
            {
                // The as cast yields null for an object of any other type, which is then handled
                // the same as no callback.
                progress_callback = ret_obj as OnProgressCallback;
            }
            else
            {
                progress_callback = null;
            }
            return true;
        }

        /// <summary>
        /// 运行进入编程状态的命令
        /// </summary>
        /// <returns></returns>
        private int RunInit()
        {
            // Calls the IAP init routine. r0 = 1 is the argument; sp is 512 bytes past
            // iap_end_addr (0x20001000 gives 0x20001200); pc is ram_start + 16 + iap_init. lr =
            // ram_start + 1 keeps the Thumb bit that Cortex-M requires and returns to ram_start.
            // Then it continues, waits for the halt, and checks r0, where 0 means success.
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$r0 = 0x1"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg,
                cmd_para.Add(Command.Sessions.value, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_init, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg,
                cmd_para.Add(Command.Sessions.value, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunInit]");
                return -1;
            }
            // Waits with no timeout and returns only after stopped_callback sets the event, once
            // the routine has run and the target has stopped.
            syn_cmd_event.WaitOne(-1, true);
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }
            // Reads the parsed result of info-reg. A non-zero r0 returns -1 without setting a last
            // error; the caller sets one.
            MIInfoReg reg_val = (MIInfoReg)cmd.my_mi_info;
            uint r0_val = reg_val.GetR0Value();
            if (r0_val != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 运行全片擦除命令
        /// </summary>
        /// <returns></returns>
        private int EraseAll()
        {
            // Uses the same call sequence as RunInit, with r0 = 1 and pc at the iap_erase entry.
            // DownloadHexThread uses it when erase_type is 0.
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$r0 = 0x1"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg,
                cmd_para.Add(Command.Sessions.value, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_erase, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg,
                cmd_para.Add(Command.Sessions.value, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunErase]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunErase]");
                return -1;
            }
            MIInfoReg reg_val = (MIInfoReg)cmd.my_mi_info;
            uint r0_val = reg_val.GetR0Value();
            if (r0_val != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 擦除扇区
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private int EraseSector(uint address)
        {
            // Uses the same call sequence, but r0 carries the sector address. For example,
            // 0x08004000 is sent as "$r0 = 0x8004000", because Convert.ToString drops leading
            // zeros. It is called once per sector.
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$r0 = 0x" + Convert.ToString(address, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            cmd_para.Clear();

            // The routine offset is added to the load address of the IAP code, just as for every
            // other entry point.
            uint pc = iap_info.ram_start + 16 + iap_info.iap_erase_sector;
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$pc = 0x" + Convert.ToString((long)pc, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[EraseSector]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[EraseSector]");
                return -1;
            }
            MIInfoReg reg_val = (MIInfoReg)cmd.my_mi_info;
            uint r0_val = reg_val.GetR0Value();
            if (r0_val != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 运行退出编程状态命令
        /// </summary>
        /// <returns></returns>
        private int RunUninit()
        {
            // Uses the same call sequence, with r0 = 1 and pc at the iap_uninit entry.
            // DownloadHexThread runs it after every frame has been programmed.
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$r0 =0x1"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg,
                cmd_para.Add(Command.Sessions.value, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_uninit, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg,
                cmd_para.Add(Command.Sessions.value, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunUninit]");
                return -1;
            }
            MIInfoReg reg_val = (MIInfoReg)cmd.my_mi_info;
            uint r0_val = reg_val.GetR0Value();
            if (r0_val != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 加载Hex文件
        /// </summary>
        /// <returns></returns>
        private int LoadHexFile()
        {
            // Loads hex_filename, bounded by rom_size, into a new user_hex and prepares its frame
            // buffer. On failure it returns -1 without setting a last error; DownloadHexThread
            // sets one.
            user_hex = new HexFile();
            if (!user_hex.load_hex(hex_filename, mem_info.rom_size, 255, 0, mem_info.rom_size, 1024))
            {
                return -1;
            }
            user_hex.fill_jlink_buf();
            return 0;
        }

        /// <summary>
        /// 分帧下载Hex程序
        /// </summary>
        /// <returns></returns>
        private int RunDownload()
        {
            // Programs every frame of user_hex through DownloadFrame, using each frame's offset as
            // the flash target address, and shows the percentage reported by get_jlink_frame_data.
            // It stops at the first frame that fails.
            bool has_more_frame = true;
            while (has_more_frame)
            {
                uint offset = 0;
                byte progress = 0;

                byte[] buf = user_hex.get_jlink_frame_data(ref offset, ref progress, ref has_more_frame, true);
                if (buf != null)
                {
                    if (DownloadFrame(buf, offset) != 0)
                    {
                        return -1;
                    }

                    progress_frm.UpdateState("正在下载用户程序", progress);
                }
            }
            return 0;
        }

        /// <summary>
        /// 运行芯片复位命令
        /// </summary>
        /// <returns></returns>
        private int RunReset()
        {
            // Sends "monitor reset" to the GDB server; only the result of the send is checked.
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_monitor, cmd_para.Add(Command.Sessions.monitor, "reset"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 发送一帧数据下载
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="start_addr"></param>
        /// <returns></returns>
        private int DownloadFrame(byte[] buf, uint start_addr)
        {
            // Programs one frame. It copies buf into the RAM buffer at iap_end_addr, then calls
            // iap_program_page with r0 = flash address, r1 = byte count and r2 = buffer address.
            // Null or empty input returns 0 and sends nothing.
            if (buf == null || buf.Length == 0)
            {
                return 0;
            }

            DateTime t01 = DateTime.Now;
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            string buf_str = "";
            foreach (byte b in buf)
            {
                // Uses uppercase here, so 0x0a becomes "0A"; download_iap sends lowercase.
                buf_str += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
            }
            if (buf_str == "")
                return 0;

            DateTime t1 = DateTime.Now;
            span_buf += (t1 - t01);
            cmd_para.Clear();
            cmd_para.Add(Command.Sessions.Address, "0x" + Convert.ToString(iap_info.iap_end_addr, 16))
                .Add(Command.Sessions.Content, buf_str);
            cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, cmd_para);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[WriteMemory]");
                return -1;
            }

            DateTime t2 = DateTime.Now;
            span_memory += (t2 - t1);
            //设置lr，返回断点处
            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            //设置r0，目标flash地址
            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$r0 = 0x" + Convert.ToString(start_addr, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            //设置r1，大小
            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$r1 = 0x" + Convert.ToString(buf.Length, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            //设置r2，缓冲区起始地址
            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$r2 = 0x" + Convert.ToString(iap_info.iap_end_addr, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            //设置sp,堆栈钻头
            cmd_para.Clear();
            // Places the stack 512 bytes past the end of the data buffer so it cannot overwrite
            // the frame. For example, iap_end_addr 0x20001000 and 1024 bytes give 0x20001000 +
            // 0x400 + 0x200 = 0x20001600.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value,
                "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + buf.Length + 512, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            //设置pc，程序起始点
            cmd_para.Clear();
            // Entry point of the page-program routine inside the IAP code loaded at ram_start +
            // 16.
            uint pc = iap_info.ram_start + 16 + iap_info.iap_program_page;
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(Command.Sessions.value, "$pc = 0x" + Convert.ToString((long)pc, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            cmd_para.Clear();

            DateTime t3 = DateTime.Now;
            span_reg += (t3 - t2);
            //继续执行
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            // Blocks until the routine returns through lr and the target halts.
            syn_cmd_event.WaitOne(-1, true);
            cmd_para.Clear();

            DateTime t4 = DateTime.Now;
            span_run += (t4 - t3);
            //获取目标板错误码
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }
            DateTime t5 = DateTime.Now;
            span_result += (t5 - t4);
            MIInfoReg reg_val = (MIInfoReg)cmd.my_mi_info;
            uint r0_val = reg_val.GetR0Value();
            // A non-zero r0 from the routine fails this frame, which makes RunDownload return -1.
            if (r0_val != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 进度条查询工作线程
        /// </summary>
        private void DownloadHexThread()
        {
            // Steps programming_state through 0 to 7 in order: load hex, load IAP, init, erase,
            // program, uninit, reset, done. On success a step moves to the next state. Any failure
            // sets a last error, reports "error" at 0 and ends the thread, so no step runs twice.
            progress_frm.UpdateState("初始化", 0);
            while (true)
            {
                switch (programming_state)
                {
                    case 0://初始化
                        {
                            if (LoadHexFile() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 加载Hex文件失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("加载Hex文件完成", 100);
                            programming_state = 1;
                            break;
                        }
                    case 1://下载IAP程序
                        {
                            if (download_iap() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载IAP失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("下载IAP完成", 100);
                            programming_state = 2;
                            break;
                        }
                    case 2://进入编程状态
                        {
                            if (RunInit() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 进入编程状态失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("进入编程状态完成", 100);
                            programming_state = 3;
                            break;
                        }
                    case 3://全片擦除
                        {
                            // With erase_type 0 the whole chip is erased. Otherwise only the
                            // sectors that get_jlink_data_sectors finds in the user hex are
                            // erased, using the IAP sector table, each by its start address Item1.
                            // This needs user_hex from state 0 and the sectors loaded in state 1.
                            if (erase_type == 0)
                            {
                                if (EraseAll() != 0)
                                {
                                    ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                                    progress_frm.UpdateState("error", 0);
                                    return;
                                }
                                progress_frm.UpdateState("芯片擦除完成", 100);
                                programming_state = 4;
                            }
                            else
                            {
                                var erase_sectors = user_hex.get_jlink_data_sectors(iap_info.sectors);
                                foreach (var sector in erase_sectors)
                                {
                                    if(EraseSector(sector.Item1) != 0)
                                    {
                                        ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                                        progress_frm.UpdateState("error", 0);
                                        return;
                                    }
                                }
                                progress_frm.UpdateState("芯片擦除完成", 100);
                                programming_state = 4;
                            }
                            break;
                        }
                    case 4://下载程序
                        {
                            if (RunDownload() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载程序失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("下载程序完成", 100);
                            programming_state = 5;
                            break;
                        }
                    case 5://退出编程状态
                        {
                            if (RunUninit() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 退出编程状态失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("退出编程状态完成", 100);
                            programming_state = 6;
                            break;
                        }
                    case 6://复位
                        {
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
                    // The final state reports done at 100 and leaves the loop.
                    case 7:
                        {
                            progress_frm.UpdateState("done", 100);
                            return;
                        }
                }
            }
        }

        /// <summary>
        /// 进度条查询工作线程
        /// </summary>
        private void QueryProcess()
        {
            // Runs flash_tool.exe on the user hex and turns its stdout into progress updates. The
            // arguments look like "file.hex" --target cortex_m -ce -fl 65536 -rl 8192 -al
            // "iap.hex", with -se instead of -ce when erase_type is not 0.
            Process flash_process = new Process();
            flash_process.StartInfo.FileName = flash_tool_path;
            flash_process.StartInfo.Arguments = " \"" + hex_filename + "\" ";
            flash_process.StartInfo.Arguments += " --target cortex_m ";
            if (erase_type == 0)
                flash_process.StartInfo.Arguments += " -ce ";
            else
                flash_process.StartInfo.Arguments += " -se ";
            flash_process.StartInfo.Arguments += string.Format(" -fl {0} ", mem_info.rom_size);
            flash_process.StartInfo.Arguments += string.Format(" -rl {0} ", mem_info.ram_size);
            flash_process.StartInfo.Arguments += string.Format(" -al \"{0}\" ", iap_info.filename);

            flash_process.StartInfo.WorkingDirectory = Path.GetDirectoryName(flash_tool_path);
            // UseShellExecute must be false for the standard streams to be redirected.
            flash_process.StartInfo.UseShellExecute = false;
            flash_process.StartInfo.RedirectStandardInput = true;
            flash_process.StartInfo.RedirectStandardOutput = true;
            flash_process.StartInfo.RedirectStandardError = true;
            flash_process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            flash_process.StartInfo.CreateNoWindow = true;

            try
            {
                flash_process.Start();
                // Reads stderr asynchronously so its pipe keeps draining while stdout is read
                // synchronously. Otherwise a full stderr buffer could stall the child.
                flash_process.BeginErrorReadLine();
                StreamReader stdout_reader = flash_process.StandardOutput;
                string line = stdout_reader.ReadLine();
                // A process that writes nothing to stdout is reported as an error.
                if (line == null)
                {
                    progress_frm.UpdateState("error", 0);
                }
                while (line != null)
                {
                    // The done and error markers are matched as substrings anywhere in a line.
                    // Reading continues to the end of the output after either.
                    if(line.Contains("Program Done"))
                    {
                        progress_frm.UpdateState("done", 100);
                    }
                    else if(line.Contains("Program Error"))
                    {
                        progress_frm.UpdateState("error", 0);
                    }

                    Match m = percent_regex.Match(line);
                    if(m.Success)
                    {
                        // The captured digits become the percentage, so "[==  ] 25%" shows 25.
                        progress_frm.UpdateState("正在下载用户程序", int.Parse(m.Result("${percent}")));
                    }
                    line = stdout_reader.ReadLine();
                }
            }
            catch
            {
                // Any exception while starting the tool or reading its output is shown as an
                // error.
                progress_frm.UpdateState("error", 0);
            }
        }

        /// <summary>
        /// 下载用户程序
        /// </summary>
        /// <returns></returns>
        private bool DownloadHex()
        {
            // Without an external callback a ProgressForm dialog is used; otherwise a ProgressBar
            // forwards each state to progress_callback.
            if (progress_callback == null)
            {
                progress_frm = new ProgressForm("ESLink2下载程序", false);
            }
            else
            {
                progress_frm = new ProgressBar("ESLink2下载程序", false);
                (progress_frm as ProgressBar).SetCallback(progress_callback);
            }
            // Returns false without setting a last error when the flash tool is absent.
            if (!File.Exists(flash_tool_path))
            {
                return false;
            }
            programming_state = 0;

            // Flashing runs on a worker thread while ShowDialog blocks this thread. The dialog's
            // result decides what is returned.
            Thread worker_thread = new Thread(new ThreadStart(QueryProcess));
            worker_thread.Start();
            DialogResult ret = progress_frm.ShowDialog();
            // OK counts as success, Cancel on a ProgressForm as a user cancel, and any other
            // result as an initialization error. The worker thread is aborted in every branch.
            if (ret == DialogResult.OK)
            {
                worker_thread.Abort();
                return true;
            }
            else if (progress_frm as ProgressForm != null && (progress_frm as ProgressForm).DialogResult == DialogResult.Cancel)
            {
                worker_thread.Abort();
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "用户取消初始化");
                return false;
            }
            worker_thread.Abort();
            ErrorInfo.SetLastError(ErrorType.S_InitFail, "初始化出错");
            return false;
        }

        /// <summary>
        /// 开启GDBServer进程
        /// </summary>
        /// <returns></returns>
        private int StartGDBServer()
        {
            // Starts DAPServer.exe as the GDB server. A missing executable or no free port returns
            // -1; on success port holds the server's port.
            if (!File.Exists(daplink_path))
                return -1;

            if (!SocketAgent.TestTcpPort(out port))
                return -1;

            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = daplink_path;
            // --port makes the server listen on the port that gdb connects to with target remote
            // in DebugInitialize.
            gdbserver_handle.StartInfo.Arguments = "--target cortex_m --step-int --reset-break --port " + port;
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(daplink_path);
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.CreateNoWindow = true;
            try
            {
                gdbserver_handle.Start();
            }
            catch (Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "pyOCD启动失败[StartGDBServer]");
                return -1;
            }
            // Gives the server 100 ms to fail. If no process named DAPServer exists or this one
            // has exited, the server is reported as closed, with a hint to check the target board
            // connection.
            Thread.Sleep(100);
            if (Process.GetProcessesByName("DAPServer").Length == 0 || gdbserver_handle.HasExited)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "DapServer关闭，请检查目标板连接[StartGDBServer]");
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// 获取设备状态
        /// </summary>
        /// <returns></returns>
        public bool IsAlive()
        {
            // Always reports alive; no process or connection is checked.
            return true;
        }

        /// <summary>
        /// 设置要操作的目标芯片名
        /// </summary>
        /// <param name="name"></param>
        public void SetDeviceName(string name)
        {
            dev_name = name;
        }

        /// <summary>
        /// 获取可用设备列表
        /// </summary>
        /// <returns></returns>
        public string[] GetDeviceList()
        {
            // Runs DAPServer -l and collects boards from its output. Returns an empty array if the
            // executable is missing, fails to start, or prints the no-boards message.
            if (!File.Exists(daplink_path))
                return new string[0];

            // Stored in gdbserver_handle, so a later Terminate also kills this listing process.
            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = daplink_path;
            gdbserver_handle.StartInfo.Arguments = "-l ";
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(daplink_path);
            gdbserver_handle.StartInfo.UseShellExecute = false;
            gdbserver_handle.StartInfo.RedirectStandardInput = true;
            gdbserver_handle.StartInfo.RedirectStandardOutput = true;
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.CreateNoWindow = true;
            try
            {
                gdbserver_handle.Start();
            }
            catch (Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "pyOCD启动失败[GetDeviceList]");
                return new string[0];
            }

            StreamReader stdout_reader = gdbserver_handle.StandardOutput;
            List<string> ret_list = new List<string>();
            while (!stdout_reader.EndOfStream)
            {
                string line = stdout_reader.ReadLine();
                if (line != null)
                {
                    if (line == "No available boards are connected")
                    {
                        return new string[0];
                    }
                    // A line that splits on "=>" into more than two parts counts as a board. Its
                    // first part, trimmed, gets the prefix "DAPLink", so "0 => xx => yy" gives
                    // "DAPLink0"; other lines are skipped.
                    string[] items = line.Split(new string[] { "=>" }, StringSplitOptions.RemoveEmptyEntries);
                    if (items.Length > 2)
                    {
                        ret_list.Add("DAPLink" + items[0].Trim());
                    }
                }
            }
            return ret_list.ToArray();

        }

        /// <summary>
        /// 获取进程端口号
        /// </summary>
        /// <returns></returns>
        public string GetTcpPort()
        {
            // Empty until StartGDBServer has picked a port.
            return port;
        }

        public void StopReadThread()
        {
            
        }

        /// <summary>
        /// 终止进程
        /// </summary>
        public void Terminate()
        {
            // Releases every timer-resolution request that successful DebugInitialize calls made,
            // before the server is stopped.
            while (time_count > 0)
            {
                timeEndPeriod(1);
                time_count--;
            }
            try
            {
                // Kill or WaitForExit throw if the process has already ended. Such errors are
                // ignored, and the handle is cleared anyway.
                if (gdbserver_handle != null)
                {
                    gdbserver_handle.Kill();
                    gdbserver_handle.WaitForExit();
                }
            }
            catch (Exception)
            {

            }
            gdbserver_handle = null;
        }

        /// <summary>
        /// 复位PC
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public bool Reset(Metadata metadata)
        {
            // Reinitializes without flashing. The SkipDownloadHex entry is set to 2 for the call
            // so that DebugInitialize skips DownloadHex, and the caller's value is written back
            // after a successful call.
            object obj;
            metadata.GetMetadata("SkipDownloadHex", out obj);
            metadata.SetMetadata("SkipDownloadHex", 2);
            if (!DebugInitialize(metadata))
                return false;
            metadata.SetMetadata("SkipDownloadHex", obj);
            return true;
        }

        public bool DeviceInitialize(Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// 初始化MIServer
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public bool DebugInitialize(Metadata metadata)
        {
            // Order matters: the settings are stored before flashing, flashing ends when the
            // dialog closes, and only then is DAPServer started so that gdb has a server to
            // connect to.
            if (!StoreMetadata(metadata))
                return false;

            // erase_type 2 skips flashing; any other value flashes the user hex through the
            // external tool first.
            if(erase_type != 2)
            {
                if (!DownloadHex())
                    return false;
            }

            if (StartGDBServer() != 0)
                return false;


            my_gdb = new DeviceController();
            // Registers stopped_callback as the stop handler that releases syn_cmd_event.
            if (my_gdb.JLinkInitialize(new OnDebugCallback(stopped_callback), metadata) != 0)
            {
                return false;
            }

            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            // Connects gdb to the local DAPServer on the chosen port.
            cmd = CmdGen.Create(CmdKind.CK_target_remote, cmd_para.Add(Command.Sessions.service, port));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[Initialize]");
                return false;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_monitor, cmd_para.Add(Command.Sessions.monitor, "reset"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                return false;
            }

            cmd_para.Clear();
            // After the reset, gdb disconnects and the controller is terminated. DAPServer keeps
            // running on port for GetTcpPort users until Terminate.
            cmd = CmdGen.Create(CmdKind.CK_other, cmd_para.Add(Command.Sessions.other, "disconnect"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[disconnect]");
                return false;
            }
            my_gdb.Terminate();
            // Raises the timer resolution to 1 ms. time_count records the request so that
            // Terminate can call timeEndPeriod the same number of times.
            timeBeginPeriod(1);
            time_count++;
            return true;
        }

        public bool ResetInitialize(Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// 设置仿真器工作模式
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public bool SetDeviceStatus(Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// 获取仿真器工作模式
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public bool GetDeviceStatus(ref Metadata metadata)
        {
            return true;
        }

        public EmulatorType GetDeviceType()
        {
            return EmulatorType.EMU_DAPLink;
        }

        public string SendRemoteCommand(string cmd)
        {
            // Returns "OK" for any command without sending it anywhere.
            return "OK";
        }
    }
}
