/*
 * Drives a debug probe for a console front end and holds the status replies that front end reads.
 * Command replies go to standard output as blocks framed by "($receive)" plus the command name,
 * then "($receive end)". Background startup instead overwrites a three-line status_lines buffer
 * under a lock. Startup runs on its own thread. Initialize does the handshake, checks voltage,
 * firmware and timing, and reloads them when they differ. StartDebug can erase the chip and write
 * the config word and hex, then brings the chip into debug. StartServer then starts the
 * SocketFork. Each stage returns 0 on success, and any failure stops the chain. Device values are
 * read from Metadata after the DeviceController call that precedes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;


namespace LinkServer
{
    public class Proxy
    {
        #region 成员字段和属性

        /// <summary>
        /// Command-line arguments with "-c" taken out, later handed to SocketFork.Start.
        /// </summary>
        private readonly string[] Args;
        private DeviceController iDeviceController;
        private Metadata metadata;
        private Queue<string[]> status_cache;

        public string[] StatusLines { get { return status_lines; } }
        private string status_line = "";
        /// <summary>
        /// Post-incremented on each progress report, so successive reports carry ids 0, 1, 2 and so
        /// on.
        /// </summary>
        private int status_id = 0;
        private SocketFork iSocketFork;

        /// <summary>
        /// Set by the constructor when "-c" appears among the arguments.
        /// </summary>
        public bool ReadConsole = false;
        public bool HasDetach = false;
        /// <summary>
        /// Fixed three-entry buffer holding the opening frame line, the body and the closing line;
        /// every cache-writing Spit method replaces all three while holding a lock on this array.
        /// </summary>
        private string[] status_lines = new string[3];

        #endregion

        #region 构造函数

        /// <summary>
        /// List.Remove drops only the first "-c", so a repeated flag stays in Args. A failed
        /// protocol setup is logged but does not stop construction.
        /// </summary>
        public Proxy(string[] args)
        {
            if (args.Contains("-c"))
            {
                ReadConsole = true;
                var l = args.ToList();
                if(l.Remove("-c"))
                    args = l.ToArray();
            }
            Args = args;
            iDeviceController = new DeviceController(this);
            metadata = new Metadata();
            status_cache = new Queue<string[]>();

            int ret = iDeviceController.InitializeProtocol();
            if (!iConstants.Succeed(ret))
            {
                //error
                Log.Ins.LogError(32769, ret);
            }
        }

        public Metadata iMetadata { get { return metadata; } }

        public Queue<string[]> StatusCache { get { return status_cache; } }

        public string StatusLine { get { return status_line; } set { status_line = value; } }

        public DeviceController DeviceController { get { return iDeviceController; } }

        /// <summary>
        /// Replaces the whole cached block, so only the most recent status survives until the next
        /// write.
        /// </summary>
        public void SpitStatusProcess(string task, int process)
        {
            lock (status_lines)
            {
                this.status_lines[0] = string.Format("($receive){0}", iConstants.Command(iConstants.Cmd.Status));
                this.status_lines[1] = string.Format("name =  \"{0}\", process = \"{1}\", id = \"{2}\"", task, process, status_id++);
                this.status_lines[2] = "($receive end)";
            }
        }

        /// <summary>
        /// Caches a frame for the given command with the caller's text as the body, replacing any
        /// previous block.
        /// </summary>
        public void SpitStatus(iConstants.Cmd id, string status)
        {
            lock (status_lines)
            {
                this.status_lines[0] = string.Format("($receive){0}", (iConstants.Command(id)));
                this.status_lines[1] = status;
                this.status_lines[2] = "($receive end)";
            }
        }

        /// <summary>
        /// Prints immediately on the console, unlike the methods that fill the status cache.
        /// </summary>
        public void Spit(iConstants.Cmd id,string message)
        {
            Console.WriteLine(string.Format("($receive){0}", (iConstants.Command(id))));
            Console.WriteLine(message);    
            Console.WriteLine("($receive end)");
        }

        /// <summary>
        /// The code is shown in hex after "0X"; the default -1 prints as ffffffff. The formatted
        /// line is also written to the log file.
        /// </summary>
        public void SpitErrorCache(iConstants.Cmd cid, int msgid, int err = -1)
        {
            lock (status_lines)
            {
                this.status_lines[0] = string.Format("($receive){0}", (iConstants.Command(cid)));
                this.status_lines[1] = string.Format("error = \"{0}[0X{1}]\"", iConstants.Message(msgid), Convert.ToString(err, 16));
                this.status_lines[2] = "($receive end)";
            }
            Log.Ins.LogError(this.status_lines[1]);
        }

        /// <summary>
        /// Writes directly to the console rather than the cache; the code appears in hex without
        /// the 0X prefix, and only the message text is logged.
        /// </summary>
        public void SpitError(iConstants.Cmd cid, int msgid, int err = 0)
        {
            Console.WriteLine(string.Format("($receive){0}", (iConstants.Command(cid))));
            Console.WriteLine(string.Format("error = \"{0}[{1}]\"", iConstants.Message(msgid), Convert.ToString(err, 16)));
            Console.WriteLine("($receive end)");
            Log.Ins.LogError(string.Format("error = \"{0}\"", iConstants.Message(msgid)));
         }

        /// <summary>
        /// Prints a body only for QueryDevice, one device line per entry in "DeviceNames", and for
        /// Startup, "done"; any other command gets an empty frame.
        /// </summary>
        public void Spit(iConstants.Cmd cid)
        {
            Console.WriteLine(string.Format("($receive){0}", (iConstants.Command(cid))));
            switch (cid)
            {
                case iConstants.Cmd.QueryDevice:
                    if (metadata != null)
                    {

                        var devNames = metadata.GetMetadata("DeviceNames") as string[];
                        if (devNames != null)
                        {
                            foreach (var dev in devNames)
                            {
                                Console.WriteLine(string.Format("device = \"{0}\"", dev));
                            }
                        }
                    }
                    break;
                case iConstants.Cmd.Startup:
                    Console.WriteLine("done");
                    break;
            }
            Console.WriteLine("($receive end)");
        }

        /// <summary>
        /// A failed search prints error 32774; an exception is only logged, so the console then
        /// receives no reply block.
        /// </summary>
        public void QueryDevice()
        {
            try
            {
                if (iConstants.Succeed(iDeviceController.Research()))
                {
                    Spit(iConstants.Cmd.QueryDevice);
                }else
                {
                    SpitError(iConstants.Cmd.QueryDevice, 32774, 0);
                }
                  
            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);
            }
        }

        /// <summary>
        /// Replies "done" at once, before any device work, so the result of the threaded Startup
        /// reaches the front end only through the status cache.
        /// </summary>
        public void ValidateStartup()
        {
            Spit(iConstants.Cmd.Startup);
            ThreadStart threadStart = new ThreadStart(Startup);
            Thread thread = new Thread(threadStart);
            thread.Start();
        }

        /// <summary>
        /// StartServer is reached only after both Initialize and StartDebug return success; an
        /// earlier failure has already left its error in the cache.
        /// </summary>
        public void Startup()
        {
            int err;
            err = Initialize();
            if (!iConstants.Succeed(err))
            {
                //serious error
                return;
            }

            err = StartDebug();
            if (!iConstants.Succeed(err))
            {
                return;
            }

            StartServer();
        }

        /// <summary>
        /// Needs a selected DeviceName and a successful handshake, and both failures use message
        /// 32794. Power and speed are applied only if their metadata entries exist, and the first
        /// failure ends the method with its own message.
        /// </summary>
        public void SetStatus()
        {
            if (metadata.GetMetadata("DeviceName") == null)
            {
                SpitError(iConstants.Cmd.SetStatus, 32794, 0);
                return ;
            }
             int err = iDeviceController.Hand();
             if (!iConstants.Succeed(err))
             {
                 SpitError(iConstants.Cmd.SetStatus, 32794, err);
                 return;
             }

                if (metadata.GetMetadata("DefaultPower") != null)
                {
                    err = iDeviceController.SetPowerState();
                    if (!iConstants.Succeed(err))
                    {
                        SpitError(iConstants.Cmd.SetStatus, 32791, err);
                        return;
                    }
                }
                if (metadata.GetMetadata("CurrentSpeed") != null)
                {
                    err = iDeviceController.SetSpeed();
                    if (!iConstants.Succeed(err))
                    {
                        SpitError(iConstants.Cmd.SetStatus, 32792, err);
                        return;
                    }
                }
             Spit(iConstants.Cmd.SetStatus, "done");
             return;
        }

        public void GetStatus()
        {
            if (metadata.GetMetadata("DeviceName") == null)
            {
                SpitError(iConstants.Cmd.GetStatus, 32794, 0);
                return;
            }
              int err = iDeviceController.Hand();
              if (!iConstants.Succeed(err))
              {
                  SpitError(iConstants.Cmd.GetStatus, 32773, err);
                  return;
              }

              // The frame is opened before the reads, so failed reads still produce a complete
              // block, just without the matching values.
              Console.WriteLine(string.Format("($receive){0}", (iConstants.Command(iConstants.Cmd.GetStatus))));

                  err = iDeviceController.ReadDeviceState();
                  if (iConstants.Succeed(err))
                  {
                      var DefaultL = (int)metadata.GetMetadata("默认Power值");
                      var CurrentSpeed = (int)metadata.GetMetadata("当前速度");
                      var SystemVoltage = (int)metadata.GetMetadata("系统板电压值");
                      Console.WriteLine(string.Format("DefaultPower = \"{0}\"", DefaultL));
                      Console.WriteLine(string.Format("CurrentSpeed = \"{0}\"", CurrentSpeed));
                      Console.WriteLine(string.Format("SystemVoltage = \"{0}\"", SystemVoltage));
                  }
                  // DeviceIDCode is printed as 0 when the chip ID read fails.
                  UInt32 DeviceId = 0;
                  err = iDeviceController.ReadChipID();
                  if (iConstants.Succeed(err))
                  {
                       DeviceId = (uint)metadata.GetMetadata("芯片IDW");
                       Console.WriteLine(string.Format("DeviceIDCode = \"{0}\"", DeviceId));
                  }
                  else
                  {
                      Console.WriteLine(string.Format("DeviceIDCode = \"{0}\"", DeviceId));
                  }
             
                Console.WriteLine("($receive end)");
        }

        /// <summary>
        /// Chip-info read failures are reported but not fatal. The read is repeated after
        /// CheckFirmware, so later steps see values read after any firmware reload. An exception is
        /// logged and gives 1.
        /// </summary>
        public int Initialize()
        {
            int ret;

            try
            {
                ret = iDeviceController.Hand();
                if (!iConstants.Succeed(ret))
                {
                    SpitErrorCache(iConstants.Cmd.Status, 32773, ret);
                    return ret;
                }

                ret = iDeviceController.ReadChipInfo();
                if (!iConstants.Succeed(ret))
                {
                    SpitErrorCache(iConstants.Cmd.Status, 32785, ret);
                }

                ret = CheckVoltage();
                if (!iConstants.Succeed(ret))
                {
                    return ret;
                }

                ret = CheckFirmware();
                if (!iConstants.Succeed(ret))
                {
                    return ret;
                }
                ret = iDeviceController.ReadChipInfo();
                if (!iConstants.Succeed(ret))
                {
                    SpitErrorCache(iConstants.Cmd.Status, 32785, ret);
                }
                ret = CheckTiming();
                if (!iConstants.Succeed(ret))
                {
                    return ret;
                }

                return 0;
            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);

            }
            return 1;
        }

        public int StartDebug()
        {
            int ret;

            try
            {
                // The setting is parsed as hex text, and only the value 2 skips the config and hex
                // download. A missing entry makes ToString throw, which the catch turns into a
                // return of 1.
                if (Convert.ToInt32(metadata.GetMetadata("SkipDownloadHex").ToString(), 16) != 2)
                {
                    ret = LoadConfig();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32776, ret);
                        return ret;
                    }

                    ret = LoadHex();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32777, ret);
                        return ret;
                    }
                }

                // EnterDebug failures are cached as message 33024 together with the device code.
                ret = EnterDebug();
                if (!iConstants.Succeed(ret))
                {
                    SpitErrorCache(iConstants.Cmd.Status, 33024, ret);
                    return ret;
                }

                return 0;

            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);

            }
            return 1;

        }

        /// <summary>
        /// The ReadChipInfo result is discarded; 1 is returned whether the call succeeded or threw.
        /// </summary>
        public int ReadDeviceInfo()
        {
            try
            {
                int ret = iDeviceController.ReadChipInfo();

            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);
            }

            return 1;
        }

        /// <summary>
        /// The converted bytes are reversed before BitConverter reads them, so the string's first
        /// byte becomes the most significant one: bytes 12 34 56 78 give 0x12345678 on a
        /// little-endian host.
        /// </summary>
        private uint GetChipIndex()
        {
            byte[] data = iDeviceController.StringConvert2Byte(metadata.GetMetadata("ChipIDWord") as string);
            return BitConverter.ToUInt32(data.Reverse().ToArray(), 0);
        }

        /// <summary>
        /// Loads the timing file into a 0x10000-byte image padded with 0xFF and returns the low 16
        /// bits of its checksum; a load failure or an exception returns 1.
        /// </summary>
        private UInt32 CheckTimingSum()
        {
            try
            {
                string timing_file_name = metadata.GetMetadata("TimingFile") as string;
                UInt32 ram_size = 0x10000;
                byte fill_data = 0xff;//填充数据

                TimingFile hex_file = new TimingFile();
                if (hex_file.load_hex(timing_file_name, ram_size, fill_data, (uint)0, ram_size, 0))
                {
                    UInt32 sum = hex_file.get_check_sum();
                    return (UInt32)(sum & 0xFFFF);
                }
            }
            catch (Exception e)
            { Log.Ins.LogException(e); }
            return 1;
        }

        private int CheckTiming()
        {
            int ret;

            try
            {
                // Timing is left untouched unless both a ChipIDWord and a non-empty TimingFile are
                // configured.
                if (metadata.GetMetadata("ChipIDWord") == null || string.IsNullOrEmpty(metadata.GetMetadata("TimingFile") as string))
                {
                    return 0;
                }

                // A reload happens when the stored chip ID differs from ChipIDWord, or when the
                // low 16 bits of the stored timing checksum differ from the file's. For example, a
                // stored 0x0001ABCD matches a file sum of 0xABCD.
                if (((uint)metadata.GetMetadata("芯片ID(IDW)") != GetChipIndex()) || ((uint)metadata.GetMetadata("时序校验") & 0xFFFF) != CheckTimingSum())
                {
                    // The reload runs in this order: start, USB check, timing data, chip info,
                    // end, USB check, chip-info read. Each failure caches an error and returns a
                    // message number rather than the device code.
                    ret = iDeviceController.LoadTimingStart();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32788, ret);
                        return 32788;
                    }

                    // Pauses one second before confirming that the USB link is back after the
                    // load-start command.
                    Thread.Sleep(1000);

                    ret = iDeviceController.UsbConnected();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32795, ret);
                        return 32795;
                    }

                    ret = iDeviceController.LoadTiming();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32786, ret);
                        return 32786;
                    }

                    ret = iDeviceController.LoadChipInfo();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32787, ret);
                        return 32787;
                    }

                    ret = iDeviceController.LoadTimingEnd();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32786, ret);
                        return 32786;
                    }

                    // Pauses again before the second USB check, which follows the load-end
                    // command.
                    Thread.Sleep(1000);

                    ret = iDeviceController.UsbConnected();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32795, ret);
                        return 32795;
                    }

                    ret = iDeviceController.ReadChipInfo();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32785, ret);
                        return 32787;
                    }
                }

                return 0;

            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);

            }
            return 1;
        }


        /// <summary>
        /// Compares the configured FirmwareVer text, converted to an integer, with the version read
        /// from the device. On a mismatch it reloads the firmware: start, wait, USB check, load,
        /// end, wait, USB check. Load and end failures return the device code, while USB failures
        /// return 32795.
        /// </summary>
        private int CheckFirmware()
        {
            int ret;

            try
            {
                if (metadata.GetMetadata("FirmwareVer") == null || metadata.GetMetadata("FirmwareFile") == null)
                {
                    return 0;
                }

                ret = iDeviceController.ReadFirmwareVer();
                if (!iConstants.Succeed(ret))
                {
                    SpitErrorCache(iConstants.Cmd.Status, 32780, ret);
                    return 32780;
                }

                if (iDeviceController.StringConvert2Int(iMetadata.GetMetadata("FirmwareVer") as string) != (int)iMetadata.GetMetadata("固件版本"))
                {
                    ret = iDeviceController.LoadFirmwareStart();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32789, ret);
                        return ret;
                    }

                    Thread.Sleep(1000);

                    ret = iDeviceController.UsbConnected();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32795, ret);
                        return 32795;
                    }

                    ret = iDeviceController.LoadFirmware();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32781, ret);
                        return ret;
                    }

                    ret = iDeviceController.LoadFirmwareEnd();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32790, ret);
                        return ret;
                    }

                    Thread.Sleep(1000);

                    ret = iDeviceController.UsbConnected();
                    if (!iConstants.Succeed(ret))
                    {
                        SpitErrorCache(iConstants.Cmd.Status, 32795, ret);
                        return 32795;
                    }
                }

                return 0;
            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);

            }
            return 1;
        }

        /// <summary>
        /// Voltages above 5500 fail with message 32775, so 5500 passes and 5501 fails. The value is
        /// read from metadata after ReadDeviceState, and a failed read gives 32779.
        /// </summary>
        private int CheckVoltage()
        {
            int ret;


            ret = iDeviceController.ReadDeviceState();
            if (!iConstants.Succeed(ret))
            {
                SpitErrorCache(iConstants.Cmd.Status, 32779, ret);
                return 32779;
            }
            int voltage_sys = (int)metadata.GetMetadata("系统板电压值");

            if (voltage_sys > 5500)
            {
                SpitErrorCache(iConstants.Cmd.Status, 32775, ret);
                return 32775;
            }


            return 0;
        }


        /// <summary>
        /// Runs only when a ConfigWord is configured. The erase must succeed before the config word
        /// is written, and device codes are returned unchanged for StartDebug to report.
        /// </summary>
        private int LoadConfig()
        {
            int ret;

            try
            {
                if (metadata.GetMetadata("ConfigWord") == null)
                {
                    return 0;
                }

                ret = iDeviceController.Erase();
                if (!iConstants.Succeed(ret))
                {

                    return ret;
                }

                ret = iDeviceController.LoadConfigWord();
                if (!iConstants.Succeed(ret))
                {
                    return ret;
                }
                return 0;

            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);

            }
            return 1;
        }

        private int LoadHex()
        {
            return iDeviceController.LoadHex();
        }

        private int EnterDebugIntergration()
        {
            return iDeviceController.EnterDebug();
        }

        /// <summary>
        /// Any failed device call returns its code at once. DP0 and AP3 must equal fixed values,
        /// and DP1 must have every bit of 0xF0000001 set. DP1 and AP3 are written and read back up
        /// to 100 times. The DP0 and AP3 checks give up with 0x8101 and the DP1 check with 0x8102.
        /// </summary>
        private int EnterDebug()
        {
            int ret = 0;

            ret = iDeviceController.ResetClk();
            if (!iConstants.Succeed(ret))
            {
                return ret;
            }


            ret = iDeviceController.ReadDp(0);
            if (!iConstants.Succeed(ret))
            {
                return ret;
            }
            int i = 100;
            bool done = false;

            while (i-- > 0)
            {
                if ((uint)metadata.GetMetadata("DP0") == 0x0BB11477)
                {
                    done = true;
                    break;
                }
            }

            if (done == false)
            {
                return 0x8101;
            }

            
            i=100; done=false;
            while (i-- > 0)
            {
                ret = iDeviceController.WriteDp(1, 0x50000001);
                if (!iConstants.Succeed(ret))
                {
                    return ret;
                }
                ret = iDeviceController.ReadDp(1);
                if (!iConstants.Succeed(ret))
                {
                    return ret;
                }

                // Every bit of the mask must be set: 0xF0000041 passes, 0x30000001 does not.
                if (((uint)metadata.GetMetadata("DP1") & 0xF0000001) == 0xF0000001)
                {
                    done = true;
                    break;
                }
            }

            if (done == false)
            {
                return 0x8102;
            }

            i=100; done=false;
            while (i-- > 0)
            {
                ret = iDeviceController.WriteDp(2, 0xf0);
                if (!iConstants.Succeed(ret))
                {
                    return ret;
                }
                ret = iDeviceController.ReadAp(3);
                if (!iConstants.Succeed(ret))
                {
                    return ret;
                }
                if ((uint)metadata.GetMetadata("AP3") == 0x04770021)
                {
                    done = true;
                    break;
                }
            }

            if (done == false)
            {
                return 0x8101;
            }

            // BitConverter uses host byte order, little-endian on common hosts, giving bytes 01 00
            // 5F A0; both words go to the same address in this order, before the reset.
            byte[] data = BitConverter.GetBytes(0xA05F0001);
            ret = iDeviceController.WriteMemory(0xE000EDF0, data, data.Length);
            if (!iConstants.Succeed(ret))
            {
                return ret;
            }

            data = BitConverter.GetBytes(0xA05F0003);
            ret = iDeviceController.WriteMemory(0xE000EDF0, data, data.Length);
            if (!iConstants.Succeed(ret))
            {
                return ret;
            }

            ret = iDeviceController.Reset();
            if (!iConstants.Succeed(ret))
            {
                return ret;
            }
            // After the reset, register 14 is written with a four-byte zero, and that call's
            // result is returned.
            ret = iDeviceController.WriteRegister(14, BitConverter.GetBytes(0));
            if (!iConstants.Succeed(ret))
            {
                return ret;
            }

            return ret;

        }

        /// <summary>
        /// Null until StartServer has run.
        /// </summary>
        public SocketFork SocketFork
        {
            get { return iSocketFork; }
        }

        /// <summary>
        /// The SocketFork is started before StartInquiry; an inquiry failure returns its code but
        /// does not stop the SocketFork.
        /// </summary>
        public int StartServer()
        {
            int ret;

            try
            {
                iSocketFork = new SocketFork(this);
                iSocketFork.Start(Args);

                ret = iDeviceController.StartInquiry();
                if (!iConstants.Succeed(ret))
                {
                    SpitErrorCache(iConstants.Cmd.Status, 32782, ret);
                    return ret;
                }
                return 0;

            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);

            }
            return 1;
        }

        #endregion
    }
}
