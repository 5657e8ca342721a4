/*
 * Drives a DAPLink probe through two external programs: a flash tool that lists boards and
 * programs a hex file, and DAPServer, which runs one-shot halt and status commands and hosts a GDB
 * server. DebugInitialize is the main path. StoreMetadata copies the hex file, memory sizes, erase
 * mode, loader file and progress callback out of the metadata. Unless the erase mode is 2, the
 * flash tool then programs the chip behind a modal progress dialog, after which the GDB server is
 * started and a DeviceController connects, issues reset halt and disconnects. A second path,
 * DownloadHexThread, copies a RAM loader in over GDB and calls its init, erase, program-page and
 * uninit entry points through registers, waiting on syn_cmd_event after each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Threading;
using System.Diagnostics;
using WeldeLia;
using JLinkServer;
using System.Windows.Forms;
using draleLia.iDebugger32.MICmd;

using System.Text.RegularExpressions;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// IServer implementation for DAPLink probes. Apart from initialization, device listing and
    /// teardown, the interface members here return fixed values.
    /// </summary>
    public class DAPLinkServerManager : IServer
    {
        /*
         * Vender interface
         */
        // 1. Construction
        string daplink_path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "DAPServer");
        /// <summary>
        /// The flash tool path is built with a Windows backslash separator. DownloadHex checks that
        /// this file exists, but GetDeviceList checks daplink_path instead before launching it.
        /// </summary>
        string flash_tool_path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), @"FlashTool\flash_tool.exe");
        public DAPLinkServerManager()
        {
            // Turns the folder path into the executable path. Every File.Exists check on
            // daplink_path depends on this.
            daplink_path = Path.Combine(daplink_path, "DAPServer.exe");
        }

        public void SetDeviceName(string name)
        {
            dev_name = name;
        }
      
        // 1.2 GetDeviceList
        public string[] GetDeviceList()
        {
            // The guard tests the DAPServer executable rather than the flash tool launched below.
            // Without DAPServer, no boards are reported.
            if (!File.Exists(daplink_path))
                return new string[0];

            // The listing process is stored in gdbserver_handle, replacing any process it
            // referenced. A later Terminate therefore kills this process and not an earlier one.
            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = flash_tool_path;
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
            catch (Exception ex)
            {
                // A failed start, such as a missing flash tool, records an init error and yields
                // an empty list.
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "pyOCD启动失败[GetDeviceList]");
                return new string[0];
            }
            List<string> slist = new List<string>();
            try
            {
                StreamReader msgs = gdbserver_handle.StandardOutput;

                // Reads until the tool closes stdout. The call therefore blocks until the listing
                // finishes or the stream ends.
                while (!msgs.EndOfStream)
                {
                    string inputLine = msgs.ReadLine();

                    if (inputLine != null)
                    {
                        // This exact line means no probe is attached. Any boards parsed before it
                        // are discarded.
                        if (inputLine == "No available boards are connected")
                        {
                            //已离线
                            return new string[0];
                        }
                        // Example: "0 => abc => def" splits into three fields and adds "DAPLink0".
                        // Lines with fewer than three "=>"-separated fields are ignored.
                        string[] fields = inputLine.Split(new string[] { "=>" }, StringSplitOptions.RemoveEmptyEntries);
                        if (fields.Length > 2)
                        {
                            slist.Add("DAPLink" + fields[0].Trim());
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Read errors are swallowed, and the boards collected before the error are still
                // returned.
                string test = ex.Message;
            }
            
            return slist.ToArray();
        }

        /*
         * 
         * C1：EraseAll
         * C2：EraseSector1
         * C3：RunInit
         * C4：RunDownload
         * C5：RunReset
         * C6：RunUninit
         * Step(1: 下载文件，2: 下载IAP，3: C3，4: C1 or C2，5：C4，6：C5，7:C6
         */ 
        int time_count = 0;
        private string dev_name = "";
        /// <summary>
        /// The GDB connection is created in DebugInitialize. Every register and memory helper below
        /// sends through it and fails with a null reference if DebugInitialize has not created it.
        /// </summary>
        DeviceController my_gdb = null;
        /// <summary>
        /// Set by StoreMetadata from the "HexFile" key. It is read by LoadHexFile and passed on the
        /// flash tool command line by QueryProcess.
        /// </summary>
        string hex_filename = "";
        /// <summary>
        /// Auto-reset event: each Set releases exactly one WaitOne. A stop signalled before the
        /// wait stays pending until the next WaitOne consumes it.
        /// </summary>
        AutoResetEvent syn_cmd_event = new AutoResetEvent(false);
        /// <summary>
        /// Holds the loader file name from StoreMetadata, plus the entry offsets, RAM addresses and
        /// sector table that download_iap loads from the map and hex files.
        /// </summary>
        IAPInfo iap_info = new IAPInfo();
        /// <summary>
        /// ROM and RAM sizes from metadata. They bound the user hex load and are passed to the
        /// flash tool as -fl and -rl.
        /// </summary>
        private ChipMemoryInfo mem_info = new ChipMemoryInfo();
        /// <summary>
        /// Created by DownloadHex. DownloadHexThread, RunDownload and QueryProcess all report
        /// through it, so DownloadHex must create it before any of them runs.
        /// </summary>
        private JLinkServer.IProgressBar progress_frm = null;
        /// <summary>
        /// Current step of the DownloadHexThread state machine, from 0 to 7. DownloadHex resets it
        /// to 0.
        /// </summary>
        private int programming_state = 0;

        #region IProcess接口实现
        /// <summary>
        /// Returns the port chosen by StartGDBServer, or an empty string before the server has
        /// started.
        /// </summary>
        public string GetTcpPort()
        {
            return port;
        }
        public void StopReadThread()
        {
        }
        #endregion

        /// <summary>
        /// Filled by SocketAgent.TestTcpPort in StartGDBServer. The same value goes to DAPServer's
        /// --port argument and to the GDB "target remote" command.
        /// </summary>
        string port = "";
        /// <summary>
        /// Each launch in this class overwrites this handle. Terminate therefore kills only the
        /// most recently started process.
        /// </summary>
        public Process gdbserver_handle = null;
        /// <summary>
        /// Copied from "SkipDownloadHex". A value of 0 selects a full chip erase, any other value
        /// selects sector erase, and 2 also makes DebugInitialize skip flash programming.
        /// </summary>
        int erase_type = 0;
        /// <summary>
        /// Winmm import that raises the system timer resolution. Each call must be matched by
        /// timeEndPeriod with the same period, which time_count tracks.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Winmm", EntryPoint = "timeBeginPeriod")]
        private static extern int timeBeginPeriod(uint uPeriod);

        [System.Runtime.InteropServices.DllImport("Winmm", EntryPoint = "timeEndPeriod")]
        private static extern int timeEndPeriod(uint uPeriod);

        /// <summary>
        /// Optional callback from metadata. When present, DownloadHex reports through a ProgressBar
        /// bound to it instead of a ProgressForm dialog.
        /// </summary>
        OnProgressCallback progress_callback = null;

        /// <summary>
        /// Running totals that DownloadFrame adds to for each frame: hex conversion, memory write,
        /// register setup, loader run and result read.
        /// </summary>
        TimeSpan span_buf = new TimeSpan(0);
        TimeSpan span_memory = new TimeSpan(0);
        TimeSpan span_reg = new TimeSpan(0);
        TimeSpan span_run = new TimeSpan(0);
        TimeSpan span_result = new TimeSpan(0);


        public void Terminate()
        {
            while (time_count > 0)
            {
                // Releases each 1 ms timer-resolution request DebugInitialize made, so repeated
                // initializations are all undone.
                timeEndPeriod(1);
                time_count--;
            }
            try
            {
                if (gdbserver_handle != null)
                {
                    // Kill followed by WaitForExit. Exceptions, for example when the process has
                    // already exited, are ignored, and the handle is cleared either way.
                    gdbserver_handle.Kill();
                    gdbserver_handle.WaitForExit();
                }
            }
            catch (Exception ex)
            {
            }            
            gdbserver_handle = null;
        }
        #region Peer interface
        /*
         * 加入类型进行判断  下载程序时不进行状态改变2013/9/30
         */
        public bool Reset(WeldeLia.Metadata metadata)
        {
            // Saves the caller's erase mode so it can be put back after the reinitialization.
            object val = null;
            metadata.GetMetadata("SkipDownloadHex", out val);

            // Mode 2 makes DebugInitialize skip the flash tool, Halt and status, so a reset only
            // restarts the GDB server and performs reset halt.
            metadata.SetMetadata("SkipDownloadHex", 2);
            if (!DebugInitialize(metadata))
            {
                return false;
            }
            // The saved value is restored only on success. If DebugInitialize fails, the metadata
            // keeps 2.
            metadata.SetMetadata("SkipDownloadHex", val);
            return true;
        }
        public bool DeviceInitialize(WeldeLia.Metadata metadata)
        {
            // No device-level setup happens here; all work is in DebugInitialize.
            return true;
        }

        private void stopped_callback(int iMsgID, int[] iParam)
        {
            // DeviceController invokes this when the target stops. It releases the WaitOne that
            // follows each exec_continue in the loader helpers.
            syn_cmd_event.Set();
        }

        private void memory_callback()
        {
        }

        public bool DebugInitialize(WeldeLia.Metadata metadata)
        {
            // Metadata must supply every required key, or initialization stops before any process
            // is launched.
            if (!StoreMetadata(metadata))
            {
                return false;
            }

            // Any mode other than 2 programs the chip first with the flash tool, while no GDB
            // server is running yet.
            if (erase_type != 2)
            {
                if (!DownloadHex())
                    return false;

                // The results of Halt and status are ignored. Each runs a one-shot DAPServer
                // command and reassigns gdbserver_handle before StartGDBServer replaces it again.
                this.Halt();
                this.status();
            }

            if (StartGDBServer() != 0)
            {
                return false;
            }
            // A new controller is created on every call. Its callback ties target-stop events to
            // syn_cmd_event.
            my_gdb = new DeviceController();
            if (my_gdb.JLinkInitialize(new OnDebugCallback(stopped_callback), metadata) != 0)
                return false;

            Command cmd = null;
            CmdPara para = new CmdPara();
           
            // Fixed 2-second pause between launching DAPServer and connecting to its port.
            Thread.Sleep(2000);
            cmd = CmdGen.Create(CmdKind.CK_target_remote, para.Add(CmdPara.K_Port, port));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[Initialize]");
                return false;
            }

            para.Clear();
            // The monitor command is forwarded to DAPServer, which resets the core and leaves it
            // halted.
            cmd = CmdGen.Create(CmdKind.CK_monitor, para.Add(CmdPara.K_TargetCmd, "reset halt"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                return false;
            }

            para.Clear();
            // The GDB session is closed and its controller terminated before returning. DAPServer
            // was started with --persist, so it keeps running for the next connection.
            cmd = CmdGen.Create(CmdKind.CK_other, para.Add(CmdPara.K_CmdLn, "disconnect"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[disconnect]");
                return false;
            }

            //kill port
            my_gdb.Terminate();

            // Each successful initialization raises the timer resolution once. time_count lets
            // Terminate undo all of them.
            timeBeginPeriod(1);
            time_count++;
            
            return true;
        }

        public bool ResetInitialize(WeldeLia.Metadata metadata)
        {
            return true;
        }

        
        /// <summary>
        /// Reads the required keys in order and returns false at the first missing one, leaving the
        /// fields that were already read updated.
        /// </summary>
        bool StoreMetadata(WeldeLia.Metadata metadata)
        {
            object val = null;
            metadata.GetMetadata("HexFile", out val);
            if (val != null)
                hex_filename = (string)val;
            else return false;

            val = null;
            metadata.GetMetadata("RomSize", out val);
            if (val != null)
                mem_info.rom_size = (uint)(int)val;
            else return false;

            metadata.GetMetadata("RamSize", out val);
            if (val != null)
                mem_info.ram_size = Convert.ToUInt32(val);
            else return false;


            val = null;
            metadata.GetMetadata("SkipDownloadHex", out val);
            // SkipDownloadHex must be present as a boxed int. It is unboxed without a null check.
            this.erase_type = (int)val;

            // 11.06 loader文件。
            val = null;
            metadata.GetMetadata("IAP", out val);
            if (val != null)
            {
                iap_info.filename = (string)val;
                // The loader needs both its hex file and a map file with the same base name, for
                // example "loader.hex" and "loader.map". LoadFromMap later reads entry addresses
                // from the map.
                if( !File.Exists(iap_info.filename) || !File.Exists(Path.ChangeExtension(iap_info.filename, ".map")) )
                    return false;
            }
            else
                return false;

            // 11.06 初始下载回调指针。
            metadata.GetMetadata("ProgressCallback", out val);
            if (val != null)
            {
                // The as-cast yields null for a value of another type, which leads DownloadHex to
                // fall back to the ProgressForm dialog.
                progress_callback = val as OnProgressCallback;
            }
            else
                progress_callback = null;
            return true;
        }

        /// <summary>
        /// Calls the loader's init entry: set r0, sp, pc and lr, continue, wait for the stop, then
        /// read r0. Returns 0 only when r0 is 0 afterwards; any send failure or non-zero result
        /// gives -1.
        /// </summary>
        private int RunInit()
        {
            Command cmd = null;
            CmdPara para = new CmdPara();

            // Argument passed to the loader's init routine in r0.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r0 = 0x1"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            para.Clear();
            // The stack sits 512 bytes above the loader's end. Example: iap_end_addr 0x20000800
            // gives sp 0x20000a00.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            para.Clear();
            // download_iap copies the loader image to ram_start+0x10, so map offsets are rebased
            // there. Example: ram_start 0x20000000 and iap_init 0x40 give pc 0x20000050.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 0x10 + iap_info.iap_init, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            para.Clear();
            // The return address is ram_start, where download_iap writes the regions from
            // GetGDBCmd. Bit 0 is set because Cortex-M branch targets are Thumb addresses, so
            // 0x20000000 becomes 0x20000001.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunInit]");
                return -1;
            }
            // Blocks until stopped_callback fires. WaitOne has no timeout, so a loader that never
            // stops blocks this thread indefinitely.
            syn_cmd_event.WaitOne();

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }
            // The register snapshot comes from the info-reg reply, and the loader's status is its
            // r0.
            MI.MIInfoReg reg = (MI.MIInfoReg)cmd.my_mi_info;
            uint r0 = reg.GetR0Value();
            if (r0 != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Same call sequence as RunInit, with r0 set to 1 and pc set to the loader's erase entry.
        /// </summary>
        private int EraseAll()
        {
            Command cmd = null;
            CmdPara para = new CmdPara();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r0 = 0x1"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 0x10 + iap_info.iap_erase, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunErase]");
                return -1;
            }
            syn_cmd_event.WaitOne();

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunErase]");
                return -1;
            }
            MI.MIInfoReg reg = (MI.MIInfoReg)cmd.my_mi_info;
            uint r0 = reg.GetR0Value();
            if (r0 != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Same call sequence, except r0 carries the flash address of the sector to erase and pc
        /// targets the sector-erase entry.
        /// </summary>
        private int EraseSector(uint address)
        {
            Command cmd = null;
            CmdPara para = new CmdPara();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r0 = 0x" + Convert.ToString(address, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }

            para.Clear();
            // Example: ram_start 0x20000000 and iap_erase_sector 0x120 give 0x20000130.
            uint erase_address = iap_info.ram_start + 0x10 + iap_info.iap_erase_sector;
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$pc = 0x" + Convert.ToString(erase_address, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[EraseSector]");
                return -1;
            }
            syn_cmd_event.WaitOne();

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[EraseSector]");
                return -1;
            }
            MI.MIInfoReg reg = (MI.MIInfoReg)cmd.my_mi_info;
            uint r0 = reg.GetR0Value();
            if (r0 != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Same call sequence as RunInit, with pc at the loader's uninit entry. A non-zero r0
        /// afterwards is treated as failure.
        /// </summary>
        private int RunUninit()
        {
            Command cmd = null;
            CmdPara para = new CmdPara();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r0 =0x1"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 0x10 + iap_info.iap_uninit, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            syn_cmd_event.WaitOne();

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunUninit]");
                return -1;
            }
            MI.MIInfoReg reg = (MI.MIInfoReg)cmd.my_mi_info;
            uint r0 = reg.GetR0Value();
            if (r0 != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// User image loaded by LoadHexFile. RunDownload and the sector list in DownloadHexThread
        /// both read from it.
        /// </summary>
        HexFile user_hex = null;

        private int LoadHexFile()
        {
            user_hex = new HexFile();
            // Loads the user hex bounded by the configured ROM size, with unused bytes filled with
            // 0xFF.
            if (!user_hex.load_hex(hex_filename, mem_info.rom_size, 0xFF, 0, mem_info.rom_size, 1024))
                return -1;
            // Prepares the frame buffer that get_jlink_frame_data walks in RunDownload.
            user_hex.fill_jlink_buf();
            return 0;
        }

        /// <summary>
        /// Pulls frames until the hex object clears bNext. A single frame failure aborts with -1,
        /// leaving earlier frames already programmed.
        /// </summary>
        private int RunDownload()
        {
            bool bNext = true;
            int total = 0;
            while (bNext)
            {
                uint pkts_start_addr = 0;
                byte progress = 0;
                byte[] pkts = user_hex.get_jlink_frame_data(ref pkts_start_addr, ref progress, ref bNext,true);
                // A null frame is skipped but does not end the loop; only bNext does.
                if (pkts != null)
                {
                    if (DownloadFrame(pkts, pkts_start_addr) != 0)
                        return -1;                    
                    progress_frm.UpdateState("正在下载用户程序", progress);
                }
            }
            return 0;
        }

        /// <summary>
        /// Resets without halting, so the target starts running the newly programmed image.
        /// </summary>
        private int RunReset()
        {
            Command cmd = null;
            CmdPara para = new CmdPara();

            cmd = CmdGen.Create(CmdKind.CK_monitor, para.Add(CmdPara.K_TargetCmd, "reset"));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                return -1;
            }

            return 0;
        }

        private int DownloadFrame(byte[] buf, uint start_addr)
        {
            // Empty or null frames count as success and send nothing.
            if (buf == null || buf.Length == 0) return 0;

            DateTime start = DateTime.Now;
            Command cmd = null;
            CmdPara para = new CmdPara();
            string str_para = "";
            // Each byte becomes two uppercase hex digits. Example: {0x0A, 0xFF} becomes "0AFF".
            foreach (byte ch in buf)
                str_para += Convert.ToString(ch, 16).PadLeft(2, '0').ToUpper();

            if (str_para == "") return 0;
            DateTime end1 = DateTime.Now;

            span_buf += (end1 - start);

            para.Clear();
            // The frame is staged in RAM at iap_end_addr, just past the loader. The program-page
            // routine then copies it from there to flash.
            para.Add(CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString(iap_info.iap_end_addr, 16)).Add(CmdPara.K_ProcMemoryData, str_para);
            cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[WriteMemory]");
                return -1;
            }
            DateTime end2 = DateTime.Now;
            span_memory += (end2 - end1); 
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            // r0 carries the flash destination address of this frame.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r0 = 0x" + Convert.ToString(start_addr, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            // r1 carries the frame length in bytes.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r1 = 0x" + Convert.ToString(buf.Length, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            // r2 carries the RAM address of the staged data, matching the write above.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$r2 = 0x" + Convert.ToString(iap_info.iap_end_addr, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            // The stack is placed 512 bytes above the staged data so it cannot overlap the frame.
            // Example: 0x20000800 + 0x400 + 0x200 gives 0x20000e00.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + buf.Length + 512, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            // pc is set to the loader's program-page entry, rebased to ram_start+0x10 like the
            // other entries.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(CmdPara.K_RegValue, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 0x10 + iap_info.iap_program_page, 16)));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            DateTime end3 = DateTime.Now;
            span_reg += (end3 - end2);
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            // Waits for the loader to return to ram_start and stop. Time spent in the loader
            // accumulates in span_run.
            syn_cmd_event.WaitOne();

            para.Clear();
            DateTime end4 = DateTime.Now;
            span_run += (end4 - end3);
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }

            DateTime end5 = DateTime.Now;
            span_result += (end5 - end4);
            MI.MIInfoReg reg = (MI.MIInfoReg)cmd.my_mi_info;
            uint r0 = reg.GetR0Value();
            if (r0 != 0)
            {
                return -1;
            }
            return 0;
        }


        // 线程函数：监控下载进度及下载结果
        private void DownloadHexThread()
        {
            // Runs the programming steps in order: load hex, copy the loader, init, erase,
            // download, uninit, reset. It must run after DownloadHex has created progress_frm and
            // after my_gdb is connected.
            progress_frm.UpdateState("初始化", 0);       
            while (true)
            {
                // Each case advances programming_state only on success. A failure records an
                // error, reports "error" and ends the thread, leaving programming_state at the
                // failed step.
                switch (programming_state)
                {
                    // 0: 加载Hex文件。
                    case 0:
                        if (LoadHexFile() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 加载Hex文件失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        else
                        {
                            progress_frm.UpdateState("加载Hex文件完成", 100);
                            programming_state = 1;
                        }
                        break;

                    // 1： 下载IAP。
                    case 1:
                        // The loader must be in RAM and its map offsets loaded before any of the
                        // register-driven calls below.
                        if (download_iap() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载IAP失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        else
                        {
                            progress_frm.UpdateState("下载IAP完成", 100);
                            programming_state = 2;
                        }
                        break;

                    // 2: 程序编程状态
                    case 2:
                        if (RunInit() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 进入编程状态失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        else
                        {
                            progress_frm.UpdateState("进入编程状态完成", 100);
                            programming_state = 3;
                        }
                        break;

                    // 3： 擦写程序
                    case 3:
                        // Mode 0 erases the whole chip. Any other mode erases only the sectors the
                        // user image touches.
                        if (erase_type == 0)
                        {
                            if (EraseAll() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            else
                            {
                                progress_frm.UpdateState("芯片擦除完成", 100);
                                programming_state = 4;
                            }
                        }
                        else
                        {
                            // Sectors are derived from the user image and the loader's sector
                            // table. Only the start address (Item1) of each sector is passed to
                            // EraseSector.
                            List<Tuple<uint, uint>> sectors = user_hex.get_jlink_data_sectors(iap_info.sectors);
                            foreach (Tuple<uint, uint> addr_lengths in sectors)
                            {
                                int ret = EraseSector(addr_lengths.Item1);
                                if (ret != 0)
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

                    // 4： 下载程序
                    case 4:
                        if (RunDownload() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载程序失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        else
                        {
                            progress_frm.UpdateState("下载程序完成", 100);
                            programming_state = 5;
                        }
                        break;
                    // 5： 退出编程状态
                    case 5:
                        if (RunUninit() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 退出编程状态失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        else
                        {
                            progress_frm.UpdateState("退出编程状态完成", 100);
                            programming_state = 6;
                        }
                        break;
                    // 6: 复位芯片
                    case 6:
                        if (RunReset() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片复位失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        else
                        {
                            progress_frm.UpdateState("芯片复位完成", 100);
                            programming_state = 7;
                        }
                        break;

                    // 7: 结束进程
                    case 7:
                        // The only successful exit from the loop.
                        progress_frm.UpdateState("done", 100);
                        return;
                }
            }
        }

        #region 调 用 刷 机 工 具

        /// <summary>
        /// Matches a bar-style progress line such as "[=====     ] 42%" and captures 42 as
        /// "percent".
        /// </summary>
        Regex percent_regex = new Regex(@"\[[= ]*\] *(?<percent>[0-9]+)%");
        // 调用刷机工具。
        void QueryProcess()
        {
            Process query_process = new Process();
            query_process.StartInfo.FileName = flash_tool_path;
            // The hex path is quoted so that paths containing spaces stay a single argument.
            query_process.StartInfo.Arguments = " \"" + hex_filename + "\" ";
            query_process.StartInfo.Arguments += " --target cortex_m ";
            // -ce is chosen only for mode 0; every other mode gets -se.
            if (erase_type == 0)
                query_process.StartInfo.Arguments += " -ce ";
            else
                query_process.StartInfo.Arguments += " -se ";
            // Both sizes are written in decimal, as stored in mem_info.
            query_process.StartInfo.Arguments += String.Format(" -fl {0} ", mem_info.rom_size);
            query_process.StartInfo.Arguments += String.Format(" -rl {0} ", mem_info.ram_size);
            query_process.StartInfo.Arguments += String.Format(" -al \"{0}\" ", iap_info.filename);
            query_process.StartInfo.WorkingDirectory = Path.GetDirectoryName(flash_tool_path);
            query_process.StartInfo.UseShellExecute = false;
            query_process.StartInfo.RedirectStandardInput = true;
            query_process.StartInfo.RedirectStandardOutput = true;
            query_process.StartInfo.RedirectStandardError = true;
            query_process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            query_process.StartInfo.CreateNoWindow = true;
            try
            {
                query_process.Start();
                // Starts asynchronous reading of the redirected stderr while stdout is read line
                // by line below.
                query_process.BeginErrorReadLine();
                System.IO.StreamReader msgs = query_process.StandardOutput;
                string inputLine = msgs.ReadLine();

                // A tool that produces no output at all is reported as an error.
                if (inputLine == null)
                {
                    progress_frm.UpdateState("error", 0);
                }
            
            while (inputLine != null)
                {
                    // Completion and failure are detected only by these substrings in the tool's
                    // output. Lines matching neither are checked only for a progress percentage.
                    if (inputLine.Contains("Program Done"))
                    {
                        progress_frm.UpdateState("done", 100);
                    }
                    else if (inputLine.Contains("Program Error"))
                    {
                       progress_frm.UpdateState("error", 0);
                    }
                    Match match = percent_regex.Match(inputLine);
                    if (match.Success)
                    {
                        // The captured digits are parsed as the progress value. Example: "[===  ]
                        // 7%" reports 7.
                        progress_frm.UpdateState("正在下载用户程序", int.Parse(match.Result("${percent}")));
                    }
                    inputLine = msgs.ReadLine();
                }
            }
            catch
            {
                // Any exception while starting or reading the tool is reported as an error through
                // the same progress object.
                progress_frm.UpdateState("error", 0);
            }
        }

        #endregion
        // 编程：IAP文件及用户HEX文件。
        private bool DownloadHex()
        {
            // ProgressForm is used without a callback; otherwise a ProgressBar wired to the
            // callback takes its place.
            if (progress_callback == null)
                progress_frm = new ProgressForm("ESLink2下载程序", false);
            else
            {
                progress_frm = new ProgressBar("ESLink2下载程序", false);
                ((ProgressBar)progress_frm).SetCallback(progress_callback);
            }

            // Checked after the progress object is created. A missing tool returns false without
            // recording an error.
            if (!File.Exists(flash_tool_path))
                return false;

            // Resets the step counter even though this path uses the flash tool rather than the
            // state machine.
            programming_state = 0;
            Thread QueryProcessThreadObj = new Thread(QueryProcess);
            QueryProcessThreadObj.Start();
            // ShowDialog blocks until the form closes. The outcome depends on the dialog result
            // produced after QueryProcess reports "done" or "error".
            if (progress_frm.ShowDialog() == DialogResult.OK)
            {
                // The reader thread is aborted in every branch, so it never outlives the dialog.
                QueryProcessThreadObj.Abort();
                return true;
            }
            else if( progress_frm is ProgressForm && ((ProgressForm)progress_frm).DialogResult == DialogResult.Cancel)
            {
                QueryProcessThreadObj.Abort();
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "用户取消初始化");
                return false;
            }
            else
            {
                QueryProcessThreadObj.Abort();
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "初始化出错");
                return false;
            }           
        }




        #endregion
        /*
         * C2 C3 C4 C6
         *1. 写IAP程序到RAM
         */
        private int download_iap()
        {
            // Rejects an empty or missing loader path before parsing anything.
            if (iap_info.filename == "" || !File.Exists(iap_info.filename) )
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "IAP program is invalid");
                return -1;
            }

            // Loads the entry offsets and RAM addresses used by every register-driven call.
            if (!iap_info.LoadFromMap())
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Load IAP program address failed");
                return -1;
            }

            HexFile iap_hex = new HexFile();
            // The loader hex is read with a fixed 64 KiB size.
            if (!iap_hex.load_hex(iap_info.filename, 65536, 0xFF, 0, 65536, 1024))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Load IAP program failed");
                return -1;
            }
            // The frame buffer is prepared first because LoadSectors and get_jlink_frame_data both
            // read from the loaded image.
            iap_hex.fill_jlink_buf();
            iap_info.LoadSectors(iap_hex);
            bool bNext = true;
            while (bNext)
            {
                uint pkts_start_addr = 0;
                byte progress = 0;
                byte[] pkts = iap_hex.get_jlink_frame_data(ref pkts_start_addr,ref  progress, ref bNext, false);
                if (pkts != null)
                {
                    Command cmd = null;
                    CmdPara para = new CmdPara();
                    string str_para = "";
                    foreach (byte ch in pkts)
                        str_para += Convert.ToString(ch, 16).PadLeft(2, '0');

                    // Each loader frame is written to ram_start+0x10 plus its image offset, using
                    // lowercase hex here. Example: offset 0x100 with ram_start 0x20000000 goes to
                    // 0x20000110.
                    para.Add(CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString(iap_info.ram_start + 0x10 + pkts_start_addr, 16)).Add(CmdPara.K_ProcMemoryData, str_para);
                    cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para);
                    if (my_gdb.SynSend(cmd, -1) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                        return -1;
                    }
                }
            }

            // After the image, the regions returned by GetGDBCmd for ram_start+0x10 and ram_start
            // are written at their own addresses. These include the area at ram_start that the
            // loader calls return to.
            HexFile.Part[] regions = iap_hex.GetGDBCmd(iap_info.ram_start + 0x10, iap_info.ram_start);

            foreach (HexFile.Part region in regions)
            {
                Command cmd = null;
                CmdPara para = new CmdPara();
                string str_para = "";
                foreach (byte ch in region.buf)
                    str_para += Convert.ToString(ch, 16).PadLeft(2, '0');

                para.Add(CmdPara.K_ProcMemoryStart, "0x" + Convert.ToString(region.address, 16)).Add(CmdPara.K_ProcMemoryData, str_para);
                cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para);
                if (my_gdb.SynSend(cmd, -1) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                    return -1;
                }
            }
            return 0; 
        }

        // 1. StartGDBServer
        private int StartGDBServer()
        {
            // Fails silently with -1 when DAPServer is absent; no error is recorded.
            if (!File.Exists(daplink_path))
                return -1;

            // Picks a free TCP port and stores it in the port field for both this launch and the
            // GDB connection.
            if (!SocketAgent.TestTcpPort(out port))
                return -1;

            // 启动GDBServer进程
            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = daplink_path;
            // --persist keeps the server alive across GDB disconnects, which DebugInitialize
            // relies on after its disconnect command.
            gdbserver_handle.StartInfo.Arguments = "gdbserver --persist --target cortex_m --step-int --reset-break --port " + port;
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(daplink_path);
            gdbserver_handle.StartInfo.UseShellExecute = false;
            gdbserver_handle.StartInfo.RedirectStandardInput = true;
            gdbserver_handle.StartInfo.RedirectStandardOutput = true;
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.CreateNoWindow = true;
            try
            {
                gdbserver_handle.Start();
                // Registers the PID with DeviceController's shared list, as Halt and status also
                // do.
                DeviceController.pids.Add(gdbserver_handle.Id);
            }
            catch(Exception ex)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "pyOCD启动失败[StartGDBServer]");
                return -1;
            }
            
            // A short delay before checking lets an immediate startup failure show up as an exited
            // process.
            Thread.Sleep(100);

            // Fails if no process named DAPServer is running or if this instance has already
            // exited.
            if (Process.GetProcessesByName("DAPServer").Length == 0 || gdbserver_handle.HasExited)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "DapServer关闭，请检查目标板连接[StartGDBServer]");
                return -1;
            }
            Logger.DebugMessage("pyocd进程1:", gdbserver_handle.Id.ToString());

            return 0;
        }

        // 10. Test Alive
        public bool IsAlive()
        {
            // Always reports alive without contacting the probe.
            return true;
        }

        /// <summary>
        /// Runs a one-shot DAPServer status command and logs its first output line. It returns 0
        /// whether or not any output appears; only a missing executable or a start failure gives
        /// -1.
        /// </summary>
        private int status()
        {
            if (!File.Exists(daplink_path))
                return -1;

            // 启动GDBServer进程
            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = daplink_path;
            gdbserver_handle.StartInfo.Arguments = "cmd --command status --target cortex_m  ";
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(daplink_path);
            gdbserver_handle.StartInfo.UseShellExecute = false;
            gdbserver_handle.StartInfo.RedirectStandardInput = true;
            gdbserver_handle.StartInfo.RedirectStandardOutput = true;
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.CreateNoWindow = true;
            try
            {
                gdbserver_handle.Start();
                DeviceController.pids.Add(gdbserver_handle.Id);
            }
            catch (Exception ex)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "pyOCD启动失败[StartGDBServer]");
                return -1;
            }
            List<string> slist = new List<string>();
            StreamReader msgs = gdbserver_handle.StandardOutput;
            // Returns after the first line, without waiting for the process to finish.
            while (!msgs.EndOfStream)
            {
                string inputLine = msgs.ReadLine();
                if (inputLine != null)
                {
                    Logger.DebugMessage("设备状态:", inputLine);
                    Logger.DebugMessage("pyocd进程5:", gdbserver_handle.Id.ToString());
                    return 0;
                }
            }

            return 0;
        }

        /// <summary>
        /// Runs a one-shot DAPServer halt command. It returns 0 whether or not "Successfully halted
        /// device" appears, so callers cannot detect a failed halt.
        /// </summary>
        private int Halt()
        {
            if (!File.Exists(daplink_path))
                return -1;

            // 启动GDBServer进程
            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = daplink_path;
            gdbserver_handle.StartInfo.Arguments = "cmd --command halt --target cortex_m";
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(daplink_path);
            gdbserver_handle.StartInfo.UseShellExecute = false;
            gdbserver_handle.StartInfo.RedirectStandardInput = true;
            gdbserver_handle.StartInfo.RedirectStandardOutput = true;
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.CreateNoWindow = true;
            try
            {
                gdbserver_handle.Start();
                DeviceController.pids.Add(gdbserver_handle.Id); 
            }
            catch (Exception ex)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "pyOCD启动失败[StartGDBServer]");
                return -1;
            }
            List<string> slist = new List<string>();
            StreamReader msgs = gdbserver_handle.StandardOutput;
            while (!msgs.EndOfStream)
            {
                string inputLine = msgs.ReadLine();
                if (inputLine != null)
                {
                    if (inputLine.IndexOf("Successfully halted device") >= 0)
                    {
                        return 0;
                    }
                }
            }

            return 0;
        }

        public bool SetDeviceStatus(WeldeLia.Metadata metadata)
        {
            // Accepts any status change without acting on it.
            return true;
        }



        public bool GetDeviceStatus(ref WeldeLia.Metadata metadata)
        {
            // Leaves the metadata unchanged and reports success.
            return true;
        }


        public EmulatorType GetDeviceType()
        {
            // Identifies this server as the DAPLink emulator type to callers holding an IServer.
            return EmulatorType.EMU_DAPLink;
        }
        
        public string SendRemoteCommand(string cmd)
        {
            // Remote commands are not forwarded; every command gets "OK".
            return "OK";
        }
         /// <summary>
         /// Two-stage check: first against active TCP listeners, then by actually binding the port
         /// on every local address.
         /// </summary>
         public static bool IsPortAvailable(int port)
        {
            bool bAvailable = true;
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            // Any listener already on the port makes it unavailable, and the bind test is skipped.
            IPEndPoint[] endPoints = properties.GetActiveTcpListeners();
            foreach (IPEndPoint endPoint in endPoints)
            {
                if (endPoint.Port == port)
                {
                    bAvailable = false;
                    break;
                }
            }
            if (bAvailable)
            {
                System.Net.Sockets.Socket sock = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                try
                {
                    // A successful bind proves the port is free; the socket is closed at once so
                    // the port stays free. A SocketException marks the port unavailable.
                    sock.Bind(new IPEndPoint(IPAddress.Any, port));
                    sock.Close();
                    bAvailable = true;
                }
                catch (System.Net.Sockets.SocketException)
                {	// port not available
                    bAvailable = false;
                }
            }
            return bAvailable;
        }
    }
}
