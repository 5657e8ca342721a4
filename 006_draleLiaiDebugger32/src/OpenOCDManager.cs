/*
 * Drives an OpenOCD server for gdb debugging. The constructor loads probe names and their
 * interface config files from devices.ini, and SetDeviceName picks one of them. DebugInitialize
 * reads metadata, starts openocd.exe on a free TCP port, connects a DeviceController with target
 * remote, and downloads unless told to skip. It then ends the controller session, while the server
 * process keeps running until Terminate kills it. Several other IServer members here return fixed
 * values without touching the device.
 */
using WeldeLia;
using draleLia.iDebugger32.MICmd;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace draleLia.iDebugger32
{
    class OpenOCDManager : IServer
    {
        private string dev_name = "";
        private string server_path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase.Substring(8)), "openocd\\bin\\openocd.exe");
        private string port = "";
        AutoResetEvent syn_cmd_event = new AutoResetEvent(false);
        private string hex_filename = "";
        private IAPInfo iap_info = new IAPInfo();
        private ChipMemoryInfo mem_info = new ChipMemoryInfo();
        private DeviceController my_gdb = null;
        private System.Diagnostics.Process server_handle = null;
        /// <summary>
        /// StartServer uses this unless SetDeviceName has replaced it; the board config stays
        /// fixed.
        /// </summary>
        private string interface_cfg = "interface/ftdi/olimex-arm-usb-tiny-h.cfg";
        private string board_cfg = "board/sifive-e31arty.cfg";
        /// <summary>
        /// The constructor replaces this map with what it reads from devices.ini, so these entries
        /// are gone once construction finishes.
        /// </summary>
        private Dictionary<string, string> interface_map = new Dictionary<string, string>
        {
            {"Olimex ARM-USB-Tiny-H","interface/ftdi/olimex-arm-usb-tiny-h.cfg" },
            {"JLink","interface/jlink.cfg" }
        };
        private string device_file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase.Substring(8)), "openocd\\devices.ini");
        /// <summary>
        /// Matches lines like "JLink = interface/jlink.cfg". Both groups are runs of non-space
        /// characters, so for a name that contains spaces only the last word before '=' becomes the
        /// device.
        /// </summary>
        private Regex device_regex = new Regex("(?<device>\\S+)[ ]*=[ ]*(?<cfg>\\S+)", RegexOptions.Compiled);
        private Regex hart_regex = new Regex("Examined RISC-V core; found (?<count>[0-9]+) harts", RegexOptions.Compiled);
        private Regex no_target_regex = new Regex("Target not examined yet", RegexOptions.Compiled);
        private Regex no_target_regex2 = new Regex("Unsupported DTM version", RegexOptions.Compiled);
        private Regex no_device_regex = new Regex("no device found", RegexOptions.Compiled);
        /// <summary>
        /// Copied from SkipDownloadHex; the value 2 makes DebugInitialize skip the download step.
        /// </summary>
        private int erase_type = 0;

        public OpenOCDManager()
        {
            LoadDeviceList();
        }
        //加载设备列表
        private void LoadDeviceList()
        {
            interface_map = new Dictionary<string, string>();
            // A missing file leaves the device list empty, and a repeated device name makes
            // Dictionary.Add throw.
            if (File.Exists(device_file))
            {
                var lines = File.ReadLines(device_file);
                foreach (var line in lines)
                {
                    var match = device_regex.Match(line);
                    if (match.Success)
                    {
                        interface_map.Add(match.Result("${device}").Trim(), match.Result("${cfg}").Trim());
                    }
                }
            }
        }

        private bool StoreMetadata(WeldeLia.Metadata metadata)
        {
            object val = null;
            // HexFile and RomSize are required, and the method returns false if either is absent;
            // RomSize must be a boxed int, which is converted to UInt32.
            metadata.GetMetadata("HexFile", out val);
            if (val != null)
                hex_filename = (String)(val);
            else return false;

            val = null;
            metadata.GetMetadata("RomSize", out val);
            if (val != null)
            {
                mem_info.rom_size = (UInt32)((int)val);
            }
            else return false;

            val = null;
            metadata.GetMetadata("SkipDownloadHex", out val);
            // SkipDownloadHex must be present as a boxed int, because unboxing a null value throws
            // NullReferenceException.
            erase_type = (int)val;

            val = null;
            return true;
        }

        public void SetDeviceName(string name)
        {
            dev_name = name;
            // Throws KeyNotFoundException for a name that is not in the loaded list; the chosen
            // config takes effect at the next server start.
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

        public bool Reset(WeldeLia.Metadata metadata)
        {
            // Both steps return true unconditionally here, so Reset always succeeds.
            if (!DeviceInitialize(metadata))
                return false;
            if (!ResetInitialize(metadata))
                return false;
            return true;
        }

        public bool DeviceInitialize(WeldeLia.Metadata metadata)
        {
            return true;
        }
        private int StartServer()
        {
            // Returns -1 when openocd.exe is absent or no free TCP port is found; the port that is
            // found is kept for GetTcpPort and for target remote.
            if (!File.Exists(server_path))
            {
                return -1;
            }
            if (!SocketAgent.TestTcpPort(out port))
                return -1;
            server_handle = new System.Diagnostics.Process();
            server_handle.StartInfo.FileName = server_path;
            // For port 3333 this sets gdb_port 3333 and adapter_khz 5000, then loads the interface
            // config and then the board config, in that order.
            server_handle.StartInfo.Arguments = String.Format(" -c \"gdb_port {0}\" -c \"adapter_khz 5000\" -f \"{1}\" -f\"{2}\" ", port, interface_cfg, board_cfg);
            server_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(server_path);
            server_handle.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            server_handle.StartInfo.CreateNoWindow = false;
            try
            {
                server_handle.Start();
            }
            catch (System.Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "OpenOCD启动失败[StartOpenOCD]");
                return -1;
            }
            return 0;

        }
        private void stopped_callback(int iMsgID, int[] iParam)
        {

        }
        public bool DebugInitialize(WeldeLia.Metadata metadata)
        {
            // The order matters: the metadata supplies erase_type, and the server supplies the
            // port that target remote connects to.
            if (!StoreMetadata(metadata))
            {
                return false;
            }
            /* 启动Server */
            if (StartServer() != 0)
            {
                return false;
            }
            my_gdb = new DeviceController();
            // If controller setup returns nonzero, this stops the already started server and
            // returns false.
            if (my_gdb.JLinkInitialize(stopped_callback, metadata) != 0)
            {
                Terminate();
                return false;
            }

            CmdPara cmd_para = new CmdPara();
            Command cmd = null;
            // Key 16 carries the TCP port that the server listens on for gdb.
            cmd = CmdGen.Create(CmdKind.CK_target_remote, cmd_para.Add(16, port));
            if (my_gdb.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[DebugInitialize]");
                my_gdb.Terminate();
                Terminate();
                return false;
            }
            // Cleared so that the download command is built with no parameters.
            cmd_para.Clear();
            if (erase_type != 2)
            {
                cmd = CmdGen.Create(CmdKind.CK_target_download, cmd_para);
                if (my_gdb.SynSend(cmd, -1) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_load[DebugInitialize]");
                    my_gdb.Terminate();
                    Terminate();
                    return false;
                }
            }
            // The controller session ends after setup, while the OpenOCD process keeps running
            // until Terminate.
            my_gdb.Terminate(); /* 退出 */  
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

        public WeldeLia.EmulatorType GetDeviceType()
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

        public void Terminate()
        {
            // Exceptions from Kill or WaitForExit are swallowed, for example when the process has
            // already exited, so the handle is always cleared afterwards and repeated calls do
            // nothing.
            try
            {
                if (server_handle != null)
                {
                    server_handle.Kill();
                    server_handle.WaitForExit();
                }
            }
            catch (Exception)
            {

            }
            server_handle = null;
        }
        

    }
}
