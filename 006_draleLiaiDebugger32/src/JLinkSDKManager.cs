/*
 * Implements IServer on top of a JLinkController. Most status and lifecycle members are stubs that
 * return true; the real work happens in DebugInitialize. That method copies settings from the
 * metadata and takes the probe serial number from the device name given to SetDeviceName. It then
 * opens a debug session, optionally writing configuration values first through an earlier session.
 * After that it finds a free TCP port, downloads the hex file unless the erase mode is 2, and
 * starts the controller's listener on that port.
 */
using System;
using System.IO;
using JLinkServer;
using WeldeLia;

namespace draleLia.iDebugger32
{
    internal class JLinkSDKManager : IServer
    {
        private JLinkController Controller = new JLinkController();
        public JLinkController _Controller { get { return Controller; } }

        /// <summary>
        /// Returns false as soon as HexFile, IAP, RomSize or Processor is missing, or when the IAP
        /// file or its .map companion does not exist. The progress callback is optional: when
        /// present, it is wrapped in a ProgressBar and handed to the controller.
        /// </summary>
        private bool StoreMetadata(Metadata metadata)
        {
            object val = null;
            metadata.GetMetadata("HexFile", out val);
            if(val != null)
                hex_filename = (string)val;
            else
                return false;
            val = null;
            metadata.GetMetadata("SkipDownloadHex", out val);
            erase_type = (int)val;
            val = null;
            metadata.GetMetadata("IAP", out val);
            if(val != null)
            {
                iap_info.filename = (string)val;
                if(!File.Exists(iap_info.filename) || !File.Exists(Path.ChangeExtension(iap_info.filename, ".map")))
                    return false;
            }
            else
                return false;

            metadata.GetMetadata("RomSize", out val);
            if(val != null)
                rom_size = (uint)((int)val);
            else
                return false;

            metadata.GetMetadata("Processor", out val);
            if(val != null)
                processor = val.ToString();
            else
                return false;

            metadata.GetMetadata("ProgressCallback", out val);
            if(val != null)
            {
                IProgressBar progbar = new ProgressBar("JLink SDK Server 初始化", false);
                (progbar as ProgressBar).SetCallback(val as OnProgressCallback);
                Controller.SetProgressBar(progbar);
            }

            return true;
        }

        public void SetDeviceName(string name)
        {
            // Choosing a device marks the session as not opened; DebugInitialize opens it again.
            is_opened = false;
            dev_name = name;
        }

        /// <summary>
        /// When the controller gives no list, callers get an array holding one empty name instead
        /// of null.
        /// </summary>
        public string[] GetDeviceList()
        {
            string[] devices;
            Controller.QueryEmulators(out devices);
            if(devices != null)
                return devices;
            else
                return new string[] { "" };
        }

        public string GetTcpPort()
        {
            return port;
        }

        public void StopReadThread()
        {
            //no read thread
        }

        public void Terminate()
        {
            Controller.Close();
        }

        /// <summary>
        /// Reset the device
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public bool Reset(Metadata metadata)
        {
            // Both called methods are stubs returning true, so Reset returns true without calling
            // the controller.
            if(!DeviceInitialize(metadata)) return false;
            if(!ResetInitialize(metadata)) return false;
            return true;
        }

        public bool DeviceInitialize(Metadata metadata)
        {
            return true;
        }

        public bool DebugInitialize(Metadata metadata)
        {
            var errorCode = 0;
            if(!StoreMetadata(metadata))
                return false;

            object val;

            // The serial number is the decimal text after the first colon, so a name ending in
            // ":123456" gives 123456. A name with no colon is parsed as a whole.
            uint SN = Convert.ToUInt32(dev_name.Substring(dev_name.IndexOf(":") + 1), 10);
            Constants.InitParas paras = new Constants.InitParas();
            paras.HostIF = 1;//default SWD
            paras.TargetIF = 1;//default SWD
            paras.SerialNo = SN;
            paras.Device = processor;
            paras.Speed = 0;
            paras.Field = Constants.INIT_FIELD.IDF_SERIALNO |
                Constants.INIT_FIELD.IDF_HOSTIF |
                Constants.INIT_FIELD.IDF_TARGETIF |
                Constants.INIT_FIELD.IDF_SPEED |
                Constants.INIT_FIELD.IDF_DEVICE;
            metadata.GetMetadata("JLinkDownloadConfig", out val);

            // When configuration download is requested, a session is opened with false as its
            // second argument and the ConfigWord, ISPTiming and LostPower values are written. The
            // emulator list is queried again before the session below is opened.
            if((bool)val)
            {
                is_opened = Constants.Succeed(Controller.InitDebugSession(paras, false));
                metadata.GetMetadata("ConfigWord", out val);
                string configword = val.ToString();
                metadata.GetMetadata("ISPTiming", out val);
                string isptiming = val.ToString();
                metadata.GetMetadata("LostPower", out val);
                int lostpower = (int)val;
                errorCode = Controller.DownloadConfig(isptiming, configword, lostpower);
                if(errorCode != 0)
                {
                    return false;
                }
                GetDeviceList();
            }

            is_opened = Constants.Succeed(Controller.InitDebugSession(paras, true));
            if(!is_opened)
                return false;
            if(!SocketAgent.TestTcpPort(out port)) //none of the TCP ports are available
                return false;
            // Erase mode 2 skips the download and leaves errorCode at 0, since any nonzero
            // configuration result has already returned.
            if(erase_type != 2)
            {
                //Download HexFile
                errorCode = Controller.DownloadFlash(hex_filename, iap_info.filename, rom_size, (uint)erase_type);
            }
            // The listener starts only after the session, the port search and any download have
            // all succeeded; it uses the port found by TestTcpPort.
            if(Constants.Succeed(errorCode))
            {
                Controller.StartListener(Convert.ToInt32(port));
                return true;
            }
            else if(errorCode == -2147483610) //user cancel the operation when executing code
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

        #region Fields
        /// <summary>
        /// Records whether the most recent InitDebugSession call succeeded.
        /// </summary>
        private bool is_opened = false;
        private string dev_name = "";
        private string hex_filename = "";
        private IAPInfo iap_info = new IAPInfo();
        private string port = "";
        /// <summary>
        /// Copied from SkipDownloadHex; the value 2 skips the download, and any other value is
        /// passed to DownloadFlash.
        /// </summary>
        private int erase_type;

        /// <summary>
        /// Defaults that StoreMetadata replaces.
        /// </summary>
        private uint rom_size = 0x10000;
        private string processor = "Cortex-M0";
        #endregion
    }
}
