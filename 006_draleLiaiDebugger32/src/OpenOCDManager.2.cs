/*
 * Runs OpenOCD as the GDB server for a target. DebugInitialize launches openocd.exe with a free
 * GDB port, the selected interface config and a fixed board config. It then connects a
 * DeviceController to that port, downloads the hex image and closes the controller, while the
 * OpenOCD process keeps running until Terminate kills it. The adapter list is read from
 * devices.ini at construction, and SetDeviceName must pick an entry before DebugInitialize for a
 * non-default interface to be used. Reset, DeviceInitialize, ResetInitialize and the status and
 * command methods return success without doing any work.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net.NetworkInformation;
using JLinkServer;

using draleLia.iDebugger32.MICmd;
using System.Reflection;
using WeldeLia;
using System.Linq;

namespace draleLia.iDebugger32
{
    internal class OpenOCDManager : IServer
    {
        private string dev_name="";
        private DeviceController my_gdb = null;
        //path
        private string server_path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"openocd\bin\openocd.exe");

        private string port = "";

        //handle
        private Process server_handle = null;
        private AutoResetEvent syn_cmd_event = new AutoResetEvent(false);

        //load
        private string hex_filename = "";
        private IAPInfo iap_info = new IAPInfo();
        private ChipMemoryInfo mem_info = new ChipMemoryInfo();
        /// <summary>
        /// Only the value 2 changes behaviour here: DebugInitialize then skips the download
        /// command.
        /// </summary>
        private int erase_type = 0; 

        /// <summary>
        /// Used as-is when SetDeviceName is never called; the board config never changes.
        /// </summary>
        private string interface_cfg = "interface/ftdi/olimex-arm-usb-tiny-h.cfg";
        private string board_cfg = "board/sifive-e31arty.cfg";

        /// <summary>
        /// The constructor replaces this map through LoadDeviceList, so these entries are discarded
        /// even when devices.ini is missing.
        /// </summary>
        private Dictionary<string, string> interface_map = new Dictionary<string, string>() {{ "Olimex ARM-USB-Tiny-H", "interface/ftdi/olimex-arm-usb-tiny-h.cfg" }, {"JLink", "interface/jlink.cfg"}};

        private string device_file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"openocd\devices.ini");
        /// <summary>
        /// Both sides must be single non-blank tokens. The pattern is unanchored, so in "Olimex
        /// ARM-USB-Tiny-H = x.cfg" only "ARM-USB-Tiny-H" becomes the key.
        /// </summary>
        private Regex device_regex = new Regex(@"(?<device>\S+)[ ]*=[ ]*(?<cfg>\S+)", RegexOptions.Compiled);

        private Regex hart_regex = new Regex(@"Examined RISC-V core; found (?<count>[0-9]+) harts", RegexOptions.Compiled);
        private Regex no_target_regex = new Regex(@"Target not examined yet", RegexOptions.Compiled);
        private Regex no_target_regex2 = new Regex(@"Unsupported DTM version", RegexOptions.Compiled);
        private Regex no_device_regex = new Regex(@"no device found", RegexOptions.Compiled);

        public OpenOCDManager()
        {
            LoadDeviceList();
        }

        private void LoadDeviceList()
        {
            // A missing file leaves the map empty, so GetDeviceList returns nothing and
            // SetDeviceName throws for any name. A name that appears twice makes Add throw out of
            // the constructor.
            interface_map = new Dictionary<string, string>();
            if (File.Exists(device_file))
            {
                IEnumerable<string> lines = File.ReadLines(device_file);
                foreach (string line in lines)
                {
                    Match m = device_regex.Match(line);
                    if (m.Success)
                    {
                        interface_map.Add(m.Result("${device}").Trim(), m.Result("${cfg}").Trim());                      
                    }
                }              
            }
        }

        /// <summary>
        /// HexFile and RomSize are required; without either it returns false before later keys are
        /// read.
        /// </summary>
        private bool StoreMetadata(Metadata metadata)
        {
            object tmp = null;
            metadata.GetMetadata("HexFile", out tmp);
            if (tmp != null)
            {
                hex_filename = (string)tmp;
            }
            else
                return false;
            tmp = null;

            metadata.GetMetadata("RomSize", out tmp);
            if (tmp != null)
            {
                // The value must be a boxed int; a boxed uint would fail the inner cast with
                // InvalidCastException.
                mem_info.rom_size = (uint)(int)tmp;
            }
            else
                return false;
            tmp = null;

            metadata.GetMetadata("SkipDownloadHex", out tmp);
            // SkipDownloadHex must be present as a boxed int.
            erase_type = (int)tmp;  //0 not erase, 1 auto erase, 2  erase all
            tmp = null;

            return true;
        }

        public void SetDeviceName(string name)
        {
            dev_name = name;
            // The indexer throws KeyNotFoundException for a name not loaded from devices.ini.
            interface_cfg = interface_map[name];
        }

        public string[] GetDeviceList()
        {
            return interface_map.Keys.ToArray();
        }

        public string GetTcpPort()
        {
            return port;
        }

        public void StopReadThread()
        {
        }

        /// <summary>
        /// Both steps are stubs that return true, so Reset succeeds without touching the target.
        /// </summary>
        public bool Reset(Metadata metadata)
        {
            if (!DeviceInitialize(metadata))
                return false;
            
            if (!ResetInitialize(metadata))
                return false;
            
            return true;
        }

        /*GDB Server*/
        public bool DeviceInitialize(Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// Returns 0 once the process has started, or -1 when the executable is missing, no port is
        /// found or the start fails. Only the start failure records an ErrorInfo entry.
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
            // With port "3000" and the JLink entry, this gives -c "gdb_port 3000" -c "adapter_khz
            // 5000" -f "interface/jlink.cfg" -f"board/sifive-e31arty.cfg".
            server_handle.StartInfo.Arguments = string.Format(" -c \"gdb_port {0}\" -c \"adapter_khz 5000\" -f \"{1}\" -f\"{2}\" ", port, interface_cfg, board_cfg);
            server_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(server_path);
            server_handle.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            // OpenOCD runs in a visible console window, and its output is not redirected or read.
            server_handle.StartInfo.CreateNoWindow = false;

            try
            {
                server_handle.Start();
            }
            catch (Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "OpenOCD启动失败[StartOpenOCD]");
                return -1;
            }

            return 0;
        }

        private void stopped_callback(int iMsgID, int[] iParam)
        {
        }

        /// <summary>
        /// The order is: store metadata, start OpenOCD, connect GDB, then optionally download. A
        /// failure after the server starts also terminates that server, so no OpenOCD process is
        /// left behind.
        /// </summary>
        public bool DebugInitialize(Metadata metadata)
        {
            if (!StoreMetadata(metadata))
                return false;

            if (StartServer() != 0)
                return false;

            // A new controller is created on each call and closed before return, so none is held
            // between calls.
            my_gdb = new DeviceController();
            if (my_gdb.JLinkInitialize(new OnDebugCallback(stopped_callback),metadata)!=0)
            {
                Terminate();
                return false;
            }

            CmdKind ck_run = CmdKind.CK_target_remote;
            CmdPara p_off_wdb = new CmdPara();
            // The GDB remote connection goes to the port StartServer just chose for OpenOCD.
            p_off_wdb.Add(CmdPara.K_Port, port);
            Command cmd = CmdGen.Create(ck_run, p_off_wdb);
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[DebugInitialize]");
                my_gdb.Terminate();
                Terminate();
                return false;
            }

            // The same parameter object is reused empty, because the download command takes no
            // parameters.
            p_off_wdb.Clear();
            if (erase_type != 2)
            {
                Command load = CmdGen.Create(CmdKind.CK_target_download, p_off_wdb);
                if (my_gdb.SynSend(load, -1) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_load[DebugInitialize]");
                    my_gdb.Terminate();
                    Terminate();
                    return false;
                }
            }

            // Only the GDB side is closed on success; server_handle keeps OpenOCD alive until
            // Terminate.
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
            return EmulatorType.EMU_OpenOCDDebugger;
        }

        public bool IsAlive()
        {
            return true;
        }

        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }

        /// <summary>
        /// Exceptions from Kill or WaitForExit are ignored, for example when the process has
        /// already exited. The handle is cleared either way, so repeated calls do nothing.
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
            catch (Exception) { }
            server_handle = null;
        }
    }
}
