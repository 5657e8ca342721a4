/*
 * Programs a chip through a J-Link GDB server process, then keeps that server running for
 * debugging. DebugInitialize reads settings from Metadata, starts the server on a TCP port,
 * connects a DeviceController to it and resets the target. Unless erase_type is 2, it then shows a
 * progress dialog while a background thread steps programming_state through these stages: load the
 * user hex, copy an IAP helper image into target RAM, call the helper's init, erase, page-program
 * and uninit routines, and reset. Each helper call sets registers, resumes the core, blocks on
 * syn_cmd_event until stopped_callback fires, and then reads r0, where zero means success.
 * Terminate kills the server process.
 */
using System;
using System.Collections.Generic;
using WeldeLia;
using System.IO;
using System.Threading;
using draleLia.iDebugger32.MICmd;
using draleLia.iDebugger32.MI;
using JLinkServer;
namespace draleLia.iDebugger32
{
    /// <summary>
    /// Most IServer members here return fixed results. The real work is in DebugInitialize and the
    /// private helpers it drives, which report failure by returning -1 or false, mostly after
    /// recording a message through ErrorInfo.SetLastError.
    /// </summary>
    class JLinkServerManager : IServer
    {
        private string dev_name = "";
        private DeviceController my_gdb = null;
        private string hex_filename = "";
        /// <summary>
        /// Starts unsignalled and is set only by stopped_callback. Each helper call waits on it
        /// after exec-continue. As an AutoResetEvent, a Set that lands before WaitOne stays
        /// latched, so an early halt is not lost, and each WaitOne consumes exactly one signal.
        /// </summary>
        private AutoResetEvent syn_cmd_event = new AutoResetEvent(false);
        /// <summary>
        /// Holds the IAP helper's file name, the RAM addresses and routine offsets loaded from its
        /// map file, and its sector list. Every register value written for a helper call is
        /// computed from these fields.
        /// </summary>
        private IAPInfo iap_info = new IAPInfo();
        private ChipMemoryInfo mem_info = new ChipMemoryInfo();
        /// <summary>
        /// Built by LoadHexFile in stage 0 and read by the erase stage and RunDownload, so those
        /// stages depend on stage 0 having run first.
        /// </summary>
        private HexFile user_hex = null;
        private JLinkServer.IProgressBar progress_frm = null;
        private int programming_state = 0; //0-load hex,1-download iap,2-enter program state,3-erase all,4-download,5-exit program state,6-reset,7-OK
        private string jlink_path = "";
        private string port = "";
        /// <summary>
        /// Non-null only between a successful StartJLinkServer and Terminate.
        /// </summary>
        private System.Diagnostics.Process gdbserver_handle = null;
        /// <summary>
        /// Copied from the "SkipDownloadHex" metadata value. 0 selects a full chip erase, 2 skips
        /// programming entirely in DebugInitialize, and any other value erases only the sectors the
        /// user hex touches.
        /// </summary>
        private int erase_type = 0;
        private OnProgressCallback progress_callback = null;
        /// <summary>
        /// Builds the full path of the GDB server executable from the J-Link install folder stored
        /// in the current user's registry. A trailing backslash is added when missing, so a folder
        /// "D:\JLink" becomes "D:\JLink\JLinkGDBServerCL.exe". When the value is absent, the path
        /// is cleared and false is returned without setting an error.
        /// </summary>
        private bool get_Jlink_path()
        {
            object key_val = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\SEGGER\J-Link", "InstallPath", null);
            if (key_val != null)
            {
                this.jlink_path = (string)key_val;
                if (!this.jlink_path.EndsWith(@"\"))
                    this.jlink_path += @"\";
                this.jlink_path += "JLinkGDBServerCL.exe";
                return true;
            }
            this.jlink_path = "";
            return false;
        }
        /// <summary>
        /// Copies the IAP helper into target RAM in two passes. The first writes the hex frames at
        /// ram_start + 16 onward. The second writes the parts produced by GetGDBCmd, which is given
        /// both ram_start + 16 and ram_start. The helper must be in place before RunInit, which
        /// jumps into it.
        /// </summary>
        private int download_iap()
        {
            if (iap_info.filename == "" || !File.Exists(iap_info.filename))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "IAP program is invalid");
                return -1;
            }
            // Fills iap_info with the addresses and routine offsets used by every later register
            // setup, so it has to succeed before any memory write.
            if(!iap_info.LoadFromMap())
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Load IAP program address failed");
                return -1;
            }
            HexFile iap = new HexFile();
            if (!iap.load_hex(iap_info.filename, 0x10000, 0xFF, 0, 0x10000, 0x400))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Load IAP program failed");
                return -1;
            }
            iap.fill_jlink_buf();
            // Records the helper's sector table in iap_info.sectors, which the sector-by-sector
            // erase in stage 3 reads later.
            iap_info.LoadSectors(iap);
            bool b_continue = true;
            // get_jlink_frame_data clears b_continue on the last frame. A null buffer is skipped
            // without ending the loop, and percent is not used here.
            while (b_continue)
            {
                uint start_add = 0;
                byte percent = 0;
                byte[] buf = iap.get_jlink_frame_data(ref start_add, ref percent, ref b_continue, false);
                if (buf != null)
                {
                    Command cmd = null;
                    CmdPara para = new CmdPara();
                    string s_send = "";
                    // Each byte becomes two lowercase hex digits, so the bytes 0x0A 0xFF produce
                    // "0aff", the data form that data-write-memory-bytes takes.
                    foreach (byte b in buf)
                    {
                        s_send += Convert.ToString(b, 16).PadLeft(2, '0');
                    }
                    // Frame offsets are relative to the image, so they are rebased onto ram_start
                    // + 16. With ram_start 0x20000000 and start_add 0x400, the frame goes to
                    // 0x20000410.
                    para.Add(CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString(iap_info.ram_start + 16 + start_add, 16));
                    para.Add(CmdPara.K_ProcMemoryData, s_send);
                    cmd = draleLia.iDebugger32.MICmd.CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para);
                    if (my_gdb.SynSend(cmd) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                        return -1;
                    }
                }
            }
            // Every part returned here is written at its own absolute address, with no rebasing.
            HexFile.Part[] parts = iap.GetGDBCmd(iap_info.ram_start + 16, iap_info.ram_start);
            foreach (HexFile.Part p in parts)
            {
                Command cmd = null;
                CmdPara para = new CmdPara();
                string s_send = "";
                foreach (byte b in p.buf)
                {
                    s_send += Convert.ToString(b, 16).PadLeft(2, '0');
                }
                para.Add(CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString(p.address, 16));
                para.Add(CmdPara.K_ProcMemoryData, s_send);
                cmd = draleLia.iDebugger32.MICmd.CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para);
                if (my_gdb.SynSend(cmd) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                    return -1;
                }
            }
            return 0;
        }
        /// <summary>
        /// Passed to DeviceController.JLinkInitialize. It ignores its arguments and only wakes the
        /// thread blocked in a helper call.
        /// </summary>
        private void stopped_callback(int iMsgID, int[] iParam)
        {
            syn_cmd_event.Set();
        }
        private void memory_callback()
        {

        }
        /// <summary>
        /// Copies the hex path, ROM size, erase mode, IAP helper path and optional progress
        /// callback out of Metadata. It returns false as soon as a required key is missing, or when
        /// the IAP file or the .map file of the same name does not exist.
        /// </summary>
        private bool StoreMetadata(Metadata metadata)
        {
            object val = null;
            metadata.GetMetadata("HexFile", out val);
            if (val != null)
                hex_filename = (string)val;
            else
                return false;
            val = null;
            metadata.GetMetadata("RomSize", out val);
            if (val != null)
                mem_info.rom_size = (uint)(int)val;
            else
                return false;
            val = null;
            metadata.GetMetadata("SkipDownloadHex", out val);
            this.erase_type = (int)val;
            val = null;
            metadata.GetMetadata("IAP", out val);
            if (val != null)
            {
                this.iap_info.filename = (string)val;
                if (!File.Exists(this.iap_info.filename) || !File.Exists(Path.ChangeExtension(this.iap_info.filename, ".map")))
                    return false;
            }
            else
                return false;
            metadata.GetMetadata("ProgressCallback", out val);
            // The "as" cast leaves progress_callback null for a value of another type, and
            // DownloadHex then falls back to the modal ProgressForm.
            if (val != null)
                progress_callback = val as OnProgressCallback;
            return true;
        }
        /// <summary>
        /// Calls the helper's init routine. The calling sequence is the same in EraseAll,
        /// EraseSector and RunUninit: set r0 as the argument, place sp 0x200 above iap_end_addr,
        /// point pc at the routine, point lr back at ram_start, continue, wait for the halt, then
        /// read r0. Any nonzero r0 returns -1 without setting an error message.
        /// </summary>
        private int RunInit()
        {
            Command cmd = null;
            CmdPara para = new CmdPara();
            // Argument passed to the init routine.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r0 = 0x1"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            para.Clear();
            // Puts the stack above the end of the helper image. With iap_end_addr 0x20000800, sp
            // becomes 0x20000A00.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 0x200, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            para.Clear();
            // Routine offsets are relative to the image loaded at ram_start + 16. With ram_start
            // 0x20000000 and iap_init 0x40, pc becomes 0x20000050.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_init, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            para.Clear();
            // The return address is ram_start with the low bit set, for example 0x20000001. On a
            // Cortex-M core, the set low bit keeps the return in Thumb state.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunInit]");
                return -1;
            }
            // Blocks until stopped_callback reports that the core halted after the routine
            // returned. There is no timeout, so if no stop is reported this thread waits forever.
            syn_cmd_event.WaitOne();

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }
            // info-registers fills my_mi_info, which is read as MIInfoReg to get the routine's
            // return value in r0.
            MIInfoReg reg = ((MIInfoReg)cmd.my_mi_info);
            uint r0_val = reg.GetR0Value();
            if (r0_val != 0)
            {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Runs the helper's full-chip erase routine at offset iap_erase, with r0 set to 1 and the
        /// same register setup and r0 check as RunInit.
        /// </summary>
        private int EraseAll()
        {
            Command cmd = null;
            CmdPara para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r0 = 0x1"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 0x200, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_erase, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunErase]");
                return -1;
            }
            syn_cmd_event.WaitOne();
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunErase]");
                return -1;
            }
            MIInfoReg reg = ((MIInfoReg)cmd.my_mi_info);
            uint r0_val = reg.GetR0Value();
            if (r0_val != 0)
            {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Erases one sector by running the helper routine at iap_erase_sector, with the sector
        /// address in r0 instead of a constant. Success is again an r0 of zero after the halt.
        /// </summary>
        private int EraseSector(uint address)
        {
            Command cmd = null;
            CmdPara para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r0 = 0x" + Convert.ToString(address, 16)));
            if (my_gdb.SynSend(cmd)!= 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 0x200, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            para.Clear();

            uint erase_sector_ram = iap_info.ram_start + 16 + iap_info.iap_erase_sector;
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$pc = 0x" + Convert.ToString(erase_sector_ram, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[EraseSector]");
                return -1;
            }
            syn_cmd_event.WaitOne();
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[EraseSector]");
                return -1;
            }
            MIInfoReg reg = ((MIInfoReg)cmd.my_mi_info);
            uint r0_val = reg.GetR0Value();
            if (r0_val != 0)
            {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Runs the helper's uninit routine at iap_uninit, which leaves programming state before
        /// the reset stage. The setup and r0 check are the same as RunInit.
        /// </summary>
        private int RunUninit()
        {
            Command cmd = null;
            CmdPara para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r0 =0x1"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 0x200, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_uninit, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            syn_cmd_event.WaitOne();
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunUninit]");
                return -1;
            }
            MIInfoReg reg = ((MIInfoReg)cmd.my_mi_info);
            uint r0_val = reg.GetR0Value();
            if (r0_val != 0)
            {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Loads the user hex into user_hex, sized by the ROM size from metadata, and prepares its
        /// frame buffer. It must run before the erase and download stages, which both read
        /// user_hex.
        /// </summary>
        private int LoadHexFile()
        {
            this.user_hex = new HexFile();
            if (!this.user_hex.load_hex(hex_filename, mem_info.rom_size, 0xFF, 0, mem_info.rom_size, 0x400))
            {
                return -1;
            }
            this.user_hex.fill_jlink_buf();
            return 0;
        }
        /// <summary>
        /// Sends the user hex one frame at a time through DownloadFrame. After each frame it
        /// reports that frame's percent to the progress UI, and it stops at the first failure.
        /// </summary>
        private int RunDownload()
        {
            bool b_continue = true;
            while (b_continue)
            {
                uint start_add = 0;
                byte percent = 0;
                byte[] buf = this.user_hex.get_jlink_frame_data(ref start_add, ref percent, ref b_continue, false);
                if (buf != null)
                {      
                    if (DownloadFrame(buf, start_add) != 0)
                    {
                        return -1;
                    }
                    progress_frm.UpdateState("正在下载用户程序", percent);
                }
            }
            return 0;
        }
        /// <summary>
        /// Sends "reset" to the GDB server as a monitor command.
        /// </summary>
        private int RunReset()
        {
            Command cmd = null;
            CmdPara para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_monitor, para.Add(CmdPara.K_TargetCmd, "reset"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Programs one frame. The bytes are written to a RAM buffer at iap_end_addr, just past the
        /// helper image, and then the helper's page-program routine is called with r0 = target
        /// flash address, r1 = byte count and r2 = buffer address. An r0 of zero after the halt
        /// means success.
        /// </summary>
        private int DownloadFrame(byte[] buf, uint start_addr)
        {
            // An empty frame counts as success without touching the target.
            if (buf == null || buf.Length == 0)
            {
                return 0;
            }
            Command cmd = null;
            CmdPara para = new CmdPara();
            string s_send = "";
            foreach (byte b in buf)
            {
                s_send += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
            }
            if (s_send == "")
            {
                return 0;
            }
            para.Clear();
            // The data buffer sits directly after the helper image, so a frame must fit between
            // iap_end_addr and the stack placed above it.
            para.Add(CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString(iap_info.iap_end_addr, 16)).Add(CmdPara.K_ProcMemoryData, s_send);
            cmd = draleLia.iDebugger32.MICmd.CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[WriteMemory]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r0 = 0x" + Convert.ToString(start_addr, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r1 = 0x" + Convert.ToString(buf.Length, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r2 = 0x" + Convert.ToString(iap_info.iap_end_addr, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            para.Clear();
            // The stack is moved above the buffer so it cannot overlap the data. A 0x400-byte
            // frame with iap_end_addr 0x20000800 gives sp = 0x20000E00.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + (uint)buf.Length + 0x200, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_program_page, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            syn_cmd_event.WaitOne();
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }
            MIInfoReg reg = ((MIInfoReg)cmd.my_mi_info);
            uint r0_val = reg.GetR0Value();
            if (r0_val != 0)
            {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Runs on a background thread and walks programming_state from 0 to 7, one stage per loop
        /// pass. Each stage either advances the state or sets an error, reports "error" to the
        /// progress UI and returns, so no later stage runs after a failure.
        /// </summary>
        private void DownloadHexThread()
        {
            progress_frm.UpdateState("初始化", 0);
            while (true)
            {
                switch (this.programming_state)
                {
                    case 0:
                        if (LoadHexFile() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 加载Hex文件失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("加载Hex文件完成", 100);
                        this.programming_state = 1;
                        break;
                    case 1:
                        if (download_iap() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载IAP失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("下载IAP完成", 100);
                        this.programming_state = 2;
                        break;
                    case 2:
                        if (RunInit() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 进入编程状态失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("进入编程状态完成", 100);
                        this.programming_state = 3;
                        break;
                    case 3:
                        // The sector path erases only the sectors that get_jlink_data_sectors
                        // reports for the user hex, using each tuple's first item as the sector
                        // address.
                        if (this.erase_type == 0)
                        {
                            if (EraseAll() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("芯片擦除完成", 100);
                            this.programming_state = 4;
                        }
                        else
                        {
                            List<Tuple<uint, uint>> sect = user_hex.get_jlink_data_sectors(iap_info.sectors);
                            foreach (Tuple<uint, uint> t in sect)
                            {
                                int ret_erase = EraseSector(t.Item1);
                                if (ret_erase != 0)
                                {
                                    ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                                    progress_frm.UpdateState("error", 0);
                                    return;
                                }
                            }
                            progress_frm.UpdateState("芯片擦除完成", 100);
                            this.programming_state = 4;
                        }
                        break;
                    case 4:
                        if (RunDownload() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载程序失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("下载程序完成", 100);
                        this.programming_state = 5;
                        break;
                    case 5:
                        if (RunUninit() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 退出编程状态失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("退出编程状态完成", 100);
                        this.programming_state = 6;
                        break;
                    case 6:
                        if (RunReset() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片复位失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("芯片复位完成", 100);
                        this.programming_state = 7;
                        break;
                    // Final state. It reports "done" at 100 percent and ends the thread.
                    case 7:
                        progress_frm.UpdateState("done", 100);
                        return;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Chooses the progress UI, starts the programming thread and blocks in ShowDialog. A
        /// result of OK is success. A Cancel from ProgressForm is reported as a user cancel, and
        /// any other outcome as an init error.
        /// </summary>
        private bool DownloadHex()
        {
            if (progress_callback == null)
            {
                progress_frm = new ProgressForm("JLink GDB Server 初始化", false);
            }
            else
            {
                progress_frm = new ProgressBar("JLink GDB Server 初始化", false);
                (progress_frm as ProgressBar).SetCallback(progress_callback);
            }
            // Reset to 0 before the thread starts, so a repeat call runs every stage again from
            // loading the hex.
            this.programming_state = 0;
            Thread my_download_thd = new Thread(DownloadHexThread);
            // As a background thread it does not keep the process alive once foreground threads
            // finish.
            my_download_thd.IsBackground = true;
            my_download_thd.Start();
            if (progress_frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return true;
            }
            else if (progress_frm is ProgressForm && (progress_frm as ProgressForm).DialogResult == System.Windows.Forms.DialogResult.Cancel)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "用户取消初始化");
                return false;
            }
            else
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "初始化出错");
                return false;
            }
        }
        /// <summary>
        /// Launches the GDB server hidden, after checking that the executable exists and after
        /// SocketAgent.TestTcpPort supplies the port string. It returns -1 when any of these steps
        /// fails.
        /// </summary>
        private int StartJLinkServer()
        {
            if (!File.Exists(this.jlink_path))
            {
                return -1;
            }
            if (!SocketAgent.TestTcpPort(out this.port))
            {
                return -1;
            }
            this.gdbserver_handle = new System.Diagnostics.Process();
            this.gdbserver_handle.StartInfo.FileName = jlink_path;
            // The server is started for a Cortex-M0 over SWD, listening on the chosen port, which
            // DebugInitialize then passes to target-remote.
            this.gdbserver_handle.StartInfo.Arguments = "-device Cortex-M0 -if swd -speed auto -silent -ir -port " + this.port;
            this.gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(this.jlink_path);
            this.gdbserver_handle.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            this.gdbserver_handle.StartInfo.CreateNoWindow = true;
            try
            {
                this.gdbserver_handle.Start();
            }
            catch (System.Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "JLink Server启动失败[StartJLinkServer]");
                return -1;
            }
            // Gives the new process 100 ms before DebugInitialize connects to the port.
            Thread.Sleep(100);
            return 0;
        }


        #region Interface Function
        /// <summary>
        /// Always reports alive, without checking the server process.
        /// </summary>
        public bool IsAlive()
        {
            return true;
        }
        public void SetDeviceName(string name)
        {
            this.dev_name = name;
        }
        public string[] GetDeviceList()
        {
            return new string[] { "JLink Server" };
        }
        /// <summary>
        /// Holds the port chosen by the last StartJLinkServer and is empty before the first one.
        /// </summary>
        public string GetTcpPort()
        {
            return this.port;
        }
        public void StopReadThread()
        {

        }
        /// <summary>
        /// Kills the server and waits for it to exit. Exceptions are swallowed, for example when
        /// the process has already exited, and the handle is cleared so a second call does nothing.
        /// </summary>
        public void Terminate()
        {
            try
            {
                if (this.gdbserver_handle != null)
                {
                    this.gdbserver_handle.Kill();
                    this.gdbserver_handle.WaitForExit();
                }
            }
            catch (System.Exception)
            {
            }
            this.gdbserver_handle = null;
        }
        /// <summary>
        /// Both steps return true in this class, so Reset always succeeds.
        /// </summary>
        public bool Reset(Metadata metadata)
        {
            if (!DeviceInitialize(metadata))
                return false;
            if (!ResetInitialize(metadata))    // prepare target for debugging
                return false;
            return true;
        }
        public bool DeviceInitialize(Metadata metadata)
        {
            //no need to reset, as jlink program iap will do the reset
            return true;
        }
        /// <summary>
        /// Order matters here: settings are stored first, the server path is looked up only when
        /// not already cached, then the server starts, the controller connects and the target is
        /// reset before programming. The DeviceController is terminated at the end, while the
        /// server process keeps running until Terminate.
        /// </summary>
        public bool DebugInitialize(Metadata metadata)
        {
            if (!StoreMetadata(metadata))
                return false;
            //init jlink server async,start gdb
            if (this.jlink_path == "" && !get_Jlink_path())
                return false;
            // A failure here returns false without recording an error message.
            if (StartJLinkServer() != 0)
                return false;
            my_gdb = new  DeviceController();
            // Registers stopped_callback, which every helper call depends on to wake from
            // syn_cmd_event.
            int ret = my_gdb.JLinkInitialize(stopped_callback,metadata);
            if (ret != 0)
            {
                return false;
            }
            //发送名命令“target remote localhost:port”，连接gdbserver
            Command cmd = null;
            CmdPara para = new CmdPara();
            // Connects GDB to the server on the port chosen by StartJLinkServer.
            cmd = draleLia.iDebugger32.MICmd.CmdGen.Create(CmdKind.CK_target_remote, para.Add(CmdPara.K_Port, this.port));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[Initialize]");
                return false;
            }
            para.Clear();
            // Resets the target through the server before the IAP helper is loaded.
            cmd = draleLia.iDebugger32.MICmd.CmdGen.Create(CmdKind.CK_monitor,para.Add(CmdPara.K_TargetCmd, "reset"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                return false;
            }

            //init download hex
            if (this.erase_type != 2)
            {
                // Blocks until the progress dialog closes. A false result makes the whole
                // initialization fail.
                if (!DownloadHex())
                {
                    return false;
                }
            }

            //stop gdb
            my_gdb.Terminate();

            // Reached both after programming and when erase_type 2 skipped it.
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
            return EmulatorType.EMU_JLink;
        }
        /// <summary>
        /// Returns "OK" without passing the command on.
        /// </summary>
        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }
        #endregion
    }
}
