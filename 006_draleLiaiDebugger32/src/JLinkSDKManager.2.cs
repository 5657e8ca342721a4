/*
 * Runs a J-Link debug server behind the IServer interface by handing the work to a
 * JLinkController. DebugInitialize is the main path: StoreMetadata copies settings out of
 * Metadata, then it parses a serial number from the selected device name, opens a debug session
 * and optionally downloads a config word first. After that it picks a TCP port, flashes the hex
 * image and starts a listener on that port. Several IServer members only return fixed values. The
 * file also holds a default chip memory layout and a lock-guarded progress title and percent pair.
 */
using System;
using System.Collections.Generic;
using System.IO;

using JLinkServer;
using WeldeLia;
using WeldeLia.Rpc;


namespace draleLia.iDebugger32
{
    class JLinkSDKManager : IServer
    {
        private JLinkController Controller = new JLinkController();
        private string dev_name = "";
        private string hex_filename = "";
        private IAPInfo iap_info = new IAPInfo();
        private string port = "";
        private uint rom_size = 0x10000;

        private bool is_opened = false;

        private string processor = "Cortex-M0";
        private int erase_type = 0;

        public JLinkController _Controller
        {
            get { return Controller; }
        }

        /// <summary>
        /// Reads the keys in order and returns false at the first missing required key (HexFile,
        /// IAP, RomSize, Processor), so fields read earlier stay overwritten. ProgressCallback is
        /// optional.
        /// </summary>
        private bool StoreMetadata(Metadata metadata)
        {
            object md = null;
            metadata.GetMetadata("HexFile", out md);
            if (md != null)
                hex_filename = (string)md;
            else
                return false;

            md = null;
            metadata.GetMetadata("SkipDownloadHex", out md);
            // An erase_type of 2 makes DebugInitialize skip the flash download. Any other value is
            // passed to DownloadFlash as the erase mode.
            erase_type = (int)md;

            md = null;
            metadata.GetMetadata("IAP", out md);
            if (md != null)
            {
                iap_info.filename = (string)md;
                // Both the IAP file and a file with the same name but a .map extension must exist,
                // for example iap.hex needs iap.map beside it.
                if (!(File.Exists(iap_info.filename) && File.Exists(Path.ChangeExtension(iap_info.filename, ".map"))))
                    return false;
            }
            else
                return false;

            metadata.GetMetadata("RomSize", out md);
            if (md != null)
                rom_size = (uint)((int)md);
            else
                return false;

            metadata.GetMetadata("Processor", out md);
            if (md != null)
                processor = md.ToString();
            else
                return false;

            metadata.GetMetadata("ProgressCallback", out md);
            if (md != null)
            {
                IProgressBar bar = new ProgressBar("JLink SDK Server 初始化", false);
                (bar as ProgressBar).SetCallback(md as OnProgressCallback);
                Controller.SetProgressBar(bar);
            }

            return true;
        }

        /// <summary>
        /// Changing the device clears is_opened, so the new device needs its own DebugInitialize.
        /// </summary>
        public void SetDeviceName(string name)
        {
            this.is_opened = false;
            dev_name = name;
        }

        public string[] GetDeviceList()
        {
            string[] list = null;
            int rt;
            rt = Controller.QueryEmulators(out list);
            // The return code from QueryEmulators is ignored. With no list, one empty string is
            // returned so callers always get a non-empty array.
            if (list != null)
                return list;
            else
                return new string[] { "" };
        }

        public string GetTcpPort()
        {
            return port;
        }

        public void StopReadThread()
        { }

        public void Terminate()
        {
            Controller.Close();
        }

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

        public bool DebugInitialize(Metadata metadata)
        {
            int rt = 0;
            if (!StoreMetadata(metadata))
                return false;

            // The serial number is the decimal text after the first colon, for example "X:123456"
            // gives 123456. With no colon, IndexOf returns -1 and the whole name is parsed.
            uint serial_no = Convert.ToUInt32(dev_name.Substring(dev_name.IndexOf(":") + 1), 10);

            Constants.InitParas ip = new Constants.InitParas
            {
                HostIF = 1,
                TargetIF = 1,
                SerialNo = serial_no,
                Device = processor,
                Speed = 0,
                Field = Constants.INIT_FIELD.DEVNAME | Constants.INIT_FIELD.EMUTYPE | Constants.INIT_FIELD.I_SERIAL | Constants.INIT_FIELD.IFTYPE | Constants.INIT_FIELD.SPEED,
            };

            //是否是下载配置模式
            object isdownloc = null;
            // This flag decides whether a config-word download runs before the normal session is
            // opened.
            metadata.GetMetadata("JLinkDownloadConfig", out isdownloc);

            //只有下载配置模式会走这个if分支
            if ((bool)isdownloc)
            {
                // In config mode a session is first opened with the false flag for DownloadConfig.
                // After that succeeds, emulators are queried again and the code falls through to
                // reopen the session.
                this.is_opened = Constants.Succeed(Controller.InitDebugSession(ip, false));

                object config_word = null;
                metadata.GetMetadata("ConfigWord", out config_word);
                string config_str = config_word.ToString();

                object isp_timing = null;
                metadata.GetMetadata("ISPTiming", out isp_timing);
                string isp_str = isp_timing.ToString();

                object lost_power = null;
                metadata.GetMetadata("LostPower", out lost_power);
                int isKeepPower = (int)lost_power;

                rt = Controller.DownloadConfig(isp_str, config_str, isKeepPower);
                if (rt != 0)
                    return false;

                GetDeviceList();
            }
            // The session is opened with the true flag in both modes, and is_opened reflects only
            // this call.
            this.is_opened = Constants.Succeed(Controller.InitDebugSession(ip, true));

            if (!is_opened)
                return false;

            // TestTcpPort fills port as a string, which is later converted to an int for
            // StartListener.
            if (!SocketAgent.TestTcpPort(out port))
                return false;

            // When erase_type is 2, rt keeps its earlier value of 0, so the success check below is
            // made on 0.
            if (erase_type != 2)
                rt = Controller.DownloadFlash(hex_filename, iap_info.filename, rom_size, (uint)erase_type);

            if (Constants.Succeed(rt))
            {
                Controller.StartListener(Convert.ToInt32(port));

                return true;
            }
            // Only this return code sets the user-cancelled error message. Other failures return
            // false without setting an error here.
            if (rt == -2147483610)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "用户取消初始化");

                return false;
            }

            return false;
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

        public bool IsAlive()
        {
            return true;
        }

        public string SendRemoteCommand(string cmd)
        {
            return Controller.SendRemoteCommand(cmd);
        }
    }

    /// <summary>
    /// The default layout is 64 KiB of ROM at 0 and 4 KiB of RAM at 0x20000000. Sections are keyed
    /// by their start address.
    /// </summary>
    internal class ChipMemoryInfo
    {
        internal class SectionInfo
        {
            public uint start_addr;
            public uint size;
            public uint page_size;
        }

        internal UInt32 rom_start = 0x0;
        internal UInt32 rom_size = 64 * 1024;
        internal UInt32 ram_start = 0x20000000;
        internal UInt32 ram_size = 4 * 1024;

        internal Dictionary<UInt32, SectionInfo> sec_infos = new Dictionary<uint, SectionInfo>();

        internal ChipMemoryInfo()
        {
            SectionInfo sec = new SectionInfo();
            sec.start_addr = 0x0;
            sec.page_size = 256;
            sec.size = 64 * 1024;
            // Dictionary.Add throws on a duplicate key, so every section needs a distinct start
            // address. This one holds 64*1024/256 = 256 pages.
            sec_infos.Add(sec.start_addr, sec);
        }
    }

    /// <summary>
    /// The shared lock makes title and percent change and read together, so a reader never pairs
    /// the title from one update with the percent from another.
    /// </summary>
    internal class ProgressStatus
    {
        private string title = "";
        private int percent = 0;

        private object obj = new object();

        internal void SetStatus(string cur_title, int cur_percent)
        {
            lock (obj)
            {
                this.title = cur_title;
                this.percent = cur_percent;
            }
        }

        internal void GetStatus(ref string cur_title, ref int cur_percent)
        {
            lock (obj)
            {
                cur_title = title;
                cur_percent = percent;
            }
        }
    }
}
