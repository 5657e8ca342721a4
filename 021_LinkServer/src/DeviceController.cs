using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CommunicationDLL;

namespace LinkServer
{
    /// <summary>
    /// The ES-Link probe as Proxy, ServerMachine and CommT use it: every member sends the frames
    /// of one .prot function (named by iConstants.F_*) through CommunicationDLL.Comm and returns
    /// 0 (S_OK) or an error code. Values read from the probe are stored in the proxy's metadata
    /// under the parameter names (DP0, AP3, 芯片ID(IDW), 系统板电压值 ...), the values the IDE
    /// sent are read from it by their own names (DeviceName, HexFile, ChipIDWord ...).
    /// </summary>
    public class DeviceController
    {
        /// <summary>The ES-Link ARM probe's device type (0x701); its protocol is Prot\1793.prot.</summary>
        public const int DeviceType = 0x701;
        /// <summary>The reply state: a frame part (#state) or the first reply parameter.</summary>
        private const string P_DeviceState = "设备状态";
        private const int Timeout = 3000;
        private const int LongTimeout = 60000;
        /// <summary>Code bytes in one download frame ($程序代码); with the header a frame stays under 1024 bytes.</summary>
        private const uint FrameDataSize = 0x200;
        /// <summary>The core registers 读全部寄存器 returns, in DCRSR order: r0..r15, xPSR, MSP, PSP, -, CONTROL|FAULTMASK|BASEPRI|PRIMASK; missing ones read 0.</summary>
        private const int DeviceRegisterCount = 21;
        /// <summary>Below this address code sits in the code region, where the FPB comparators match.</summary>
        private const uint CodeRegionEnd = 0x20000000;

        private readonly Proxy iProxy;
        private Comm comm;
        private DeviceManager device_manager;
        private ICommDevice comm_device;
        private string device_name;
        private Thread inquiry_thread;
        private volatile bool running;
        private uint timing_check_sum;

        private readonly object cache_lock = new object();
        private uint cache_address;
        private byte[] cache_data;

        /// <summary>The FPB comparator each breakpoint address uses, and the code saved under each BKPT.</summary>
        private readonly long[] comparators = new long[] { -1, -1, -1, -1 };
        private readonly Dictionary<long, byte[]> soft_points = new Dictionary<long, byte[]>();

        /// <summary>The CONTROL register as last read: bit 1 (SPSEL) set means the thread uses PSP.</summary>
        public uint CONTROL;

        /// <summary>GDB's register number to the probe's (DCRSR REGSEL): 0..15 r0..pc, 16 xPSR, 17 MSP, 18 PSP.</summary>
        public int[] R = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18 };

        public DeviceController(Proxy iProxy)
        {
            this.iProxy = iProxy;
        }

        private Metadata Data { get { return iProxy.iMetadata; } }

        #region Protocol and device

        public int InitializeProtocol()
        {
            try
            {
                string prot = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Prot"), DeviceType + ".prot");
                comm = new Comm();
                comm.RegProtocol(prot);
                comm.RegProc(1, LinkProc.proc_download_hex);
                comm.RegProc(2, LinkProc.proc_download_hex_end);
                comm.Initial();
                device_manager = new DeviceManager();
                return iConstants.S_OK;
            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);
                comm = null;
                return iConstants.E_INITIALIZEPROTOCOL;
            }
        }

        /// <summary>Lists the probes attached (USB, serial and the TCP ones) as metadata DeviceNames.</summary>
        public int Research()
        {
            try
            {
                Data.SetMetadata("DeviceNames", device_manager.GetDevices(1));
                return iConstants.S_OK;
            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);
                return iConstants.E_GETDEVICES;
            }
        }

        /// <summary>Binds the device named by metadata DeviceName and shakes hands with it.</summary>
        public int Hand()
        {
            string name = Data.GetMetadata("DeviceName") as string;
            if (string.IsNullOrEmpty(name))
            {
                return iConstants.E_SETEMPTYDEVICE;
            }
            if (comm == null)
            {
                return iConstants.E_INITIALIZEPROTOCOL;
            }
            try
            {
                if (!name.Contains(":"))
                {
                    device_manager.GetDevices(1);
                }
                ICommDevice device = device_manager.GetDevice(name);
                if (device == null)
                {
                    return iConstants.E_SETEMPTYDEVICE;
                }
                if (device != comm_device || name != device_name)
                {
                    comm.RegDevice(device);
                    comm_device = device;
                    device_name = name;
                }
            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);
                return iConstants.E_REGDEVICE;
            }
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request["通信方式"] = Comm.ParaVal.GetParaVal(comm_device.GetStatus());
            Dictionary<string, Comm.ParaVal> response;
            return Send(iConstants.F_ClaspHand, request, out response);
        }

        /// <summary>After a bootloader or timing load the probe starts anew: waits until it answers a handshake again.</summary>
        public int UsbConnected()
        {
            for (int i = 0; i < 10; i++)
            {
                if (iConstants.Succeed(Hand()))
                {
                    return iConstants.S_OK;
                }
                Thread.Sleep(500);
            }
            return iConstants.E_USBCOMMUNICATED;
        }

        public int DeviceChange()
        {
            return Send(iConstants.F_DeviceChange);
        }

        /// <summary>
        /// Sends one function and decodes the reply. A failed transfer gives E_COMMUNICATIONSEND,
        /// a reply whose state is not D_OK gives that state (0xA0..0xB9).
        /// </summary>
        private int Send(string function, Dictionary<string, Comm.ParaVal> request, out Dictionary<string, Comm.ParaVal> response, int time_out = Timeout)
        {
            response = null;
            if (comm == null)
            {
                return iConstants.E_INITIALIZEPROTOCOL;
            }
            if (comm_device == null)
            {
                return iConstants.E_COMMUNICATIONSTATE;
            }
            request[iConstants.F_Function] = Comm.ParaVal.GetParaVal(function);
            Dictionary<string, Comm.ParaVal> reply = new Dictionary<string, Comm.ParaVal>();
            uint ret = comm.SynSend(ref request, ref reply, time_out, time_out);
            if (ret != Comm.ErrInfo.K_OK)
            {
                Log.Ins.LogError(string.Format("{0}: {1}", function, ret));
                return iConstants.E_COMMUNICATIONSEND;
            }
            response = reply;
            string state_key = reply.ContainsKey(iConstants.P_State) ? iConstants.P_State : P_DeviceState;
            if (!reply.ContainsKey(state_key))
            {
                return iConstants.E_COMMUNICATIONSTATE;
            }
            int state = reply[state_key].ToInt();
            return state == iConstants.D_OK ? iConstants.S_OK : state;
        }

        private int Send(string function)
        {
            Dictionary<string, Comm.ParaVal> response;
            return Send(function, new Dictionary<string, Comm.ParaVal>(), out response);
        }

        /// <summary>Sends one download function frame by frame (LinkProc.proc_download_hex cuts the file) and reports the progress.</summary>
        private int Download(string function, string task, Dictionary<string, Comm.ParaVal> request, uint rom_size)
        {
            request[iConstants.P_RomSize] = Comm.ParaVal.GetParaVal(rom_size);
            request[iConstants.P_FillData] = Comm.ParaVal.GetParaVal((uint)0xFF);
            request[iConstants.P_EffectDataSize] = Comm.ParaVal.GetParaVal(FrameDataSize);
            request.Remove(iConstants.P_Continue);
            iProxy.SpitStatusProcess(task, 0);
            do
            {
                Dictionary<string, Comm.ParaVal> response;
                int ret = Send(function, request, out response, LongTimeout);
                if (!iConstants.Succeed(ret))
                {
                    return ret;
                }
                if (request.ContainsKey(iConstants.P_Continue))
                {
                    iProxy.SpitStatusProcess(task, request[iConstants.P_Continue].ToInt());
                }
            } while (request.ContainsKey(iConstants.P_Continue));
            iProxy.SpitStatusProcess(task, 100);
            return iConstants.S_OK;
        }

        #endregion

        #region Device state

        public int SetPowerState()
        {
            int value = StringConvert2Int(Data.GetMetadata("DefaultPower") as string);
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[iConstants.P_DefaultPowerState] = Comm.ParaVal.GetParaVal((uint)1);
            request[iConstants.P_DefaultPowerValue] = Comm.ParaVal.GetParaVal((uint)value);
            Dictionary<string, Comm.ParaVal> response;
            return Send(iConstants.F_SetPowerState, request, out response);
        }

        public int SetSpeed()
        {
            int value = StringConvert2Int(Data.GetMetadata("CurrentSpeed") as string);
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[iConstants.P_SpeedState] = Comm.ParaVal.GetParaVal((uint)1);
            request[iConstants.P_SpeedValue] = Comm.ParaVal.GetParaVal((uint)value);
            Dictionary<string, Comm.ParaVal> response;
            return Send(iConstants.F_SetSpeed, request, out response);
        }

        /// <summary>Reads speed, power and voltages (mV) into metadata, as int.</summary>
        public int ReadDeviceState()
        {
            Dictionary<string, Comm.ParaVal> response;
            int ret = Send(iConstants.F_ReadDeviceState, new Dictionary<string, Comm.ParaVal>(), out response);
            if (iConstants.Succeed(ret))
            {
                StoreInt(response, iConstants.P_CurrentSpeed, iConstants.P_DefaultSpeed, iConstants.P_CurrentPower,
                    iConstants.P_DefaultPower, iConstants.P_DeviceVoltage, iConstants.P_BoardVoltage);
            }
            return ret;
        }

        public int ReadChipID()
        {
            Dictionary<string, Comm.ParaVal> response;
            int ret = Send(iConstants.F_ReadChipID, new Dictionary<string, Comm.ParaVal>(), out response);
            if (iConstants.Succeed(ret))
            {
                StoreUInt(response, iConstants.P_ChipIDW);
            }
            return ret;
        }

        /// <summary>Reads the chip information kept in the probe (timing index and checksum, areas, chip ID) into metadata, as uint.</summary>
        public int ReadChipInfo()
        {
            Dictionary<string, Comm.ParaVal> response;
            int ret = Send(iConstants.F_ReadChipInfo, new Dictionary<string, Comm.ParaVal>(), out response);
            if (iConstants.Succeed(ret))
            {
                StoreUInt(response, iConstants.P_TimingIndex, iConstants.P_ChipIndex, iConstants.P_TimingVer, iConstants.P_TimingCheck,
                    iConstants.P_CI_RomStart, iConstants.P_CI_RomSize, iConstants.P_CI_ConfigStart, iConstants.P_CI_ConfigSize,
                    iConstants.P_CI_EncryptAddress, iConstants.P_CI_EncryptWord, iConstants.P_CI_ChipIDAddress, iConstants.P_CI_ChipIDWord);
            }
            return ret;
        }

        public int ReadFirmwareVer()
        {
            Dictionary<string, Comm.ParaVal> response;
            int ret = Send(iConstants.F_ReadFirmwareVer, new Dictionary<string, Comm.ParaVal>(), out response);
            if (iConstants.Succeed(ret))
            {
                StoreInt(response, iConstants.P_FirmwareVer);
            }
            return ret;
        }

        private void StoreInt(Dictionary<string, Comm.ParaVal> response, params string[] names)
        {
            foreach (string name in names)
            {
                if (response.ContainsKey(name))
                {
                    Data.SetMetadata(name, response[name].ToInt());
                }
            }
        }

        private void StoreUInt(Dictionary<string, Comm.ParaVal> response, params string[] names)
        {
            foreach (string name in names)
            {
                if (response.ContainsKey(name))
                {
                    Data.SetMetadata(name, response[name].ToUInt());
                }
            }
        }

        /// <summary>A number the IDE sent ("0x1f" as its metadata lines write them); missing gives 0.</summary>
        private uint MetaUInt(string key)
        {
            string value = Data.GetMetadata(key) as string;
            return string.IsNullOrEmpty(value) ? 0 : (uint)StringConvert2Int(value);
        }

        #endregion

        #region Timing, chip information, firmware

        public int LoadTimingStart()
        {
            return Send(iConstants.F_DownloadTimingStart);
        }

        public int LoadTiming()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[iConstants.P_TimingFile] = Comm.ParaVal.GetParaVal(Data.GetMetadata("TimingFile") as string);
            // The timing image is 64 KiB filled with 0xFF, as Proxy.CheckTimingSum sums it.
            int ret = Download(iConstants.F_DownloadTiming, iConstants.F_DownloadTiming, request, 0x10000);
            if (iConstants.Succeed(ret) && request.ContainsKey("TimingCheckSum"))
            {
                timing_check_sum = request["TimingCheckSum"].ToUInt();
            }
            return ret;
        }

        /// <summary>Sends the chip information of the project (metadata TimingIndex, ChipIDWord, RomStart ...) with the checksum of the timing just loaded.</summary>
        public int LoadChipInfo()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[iConstants.P_TimingIndex] = Comm.ParaVal.GetParaVal(MetaUInt("TimingIndex"));
            request[iConstants.P_ChipIndex] = Comm.ParaVal.GetParaVal(MetaUInt("ChipIDWord"));
            request[iConstants.P_TimingVer] = Comm.ParaVal.GetParaVal(MetaUInt("TimingVer"));
            request[iConstants.P_TimingCheck] = Comm.ParaVal.GetParaVal(timing_check_sum & 0xFFFF);
            request[iConstants.P_CI_RomStart] = Comm.ParaVal.GetParaVal(MetaUInt("RomStart"));
            request[iConstants.P_CI_RomSize] = Comm.ParaVal.GetParaVal(MetaUInt("RomSize"));
            request[iConstants.P_CI_ConfigStart] = Comm.ParaVal.GetParaVal(MetaUInt("ConfigStart"));
            request[iConstants.P_CI_ConfigSize] = Comm.ParaVal.GetParaVal(MetaUInt("ConfigSize"));
            request[iConstants.P_CI_EncryptAddress] = Comm.ParaVal.GetParaVal(MetaUInt("EncryptAddress"));
            request[iConstants.P_CI_EncryptWord] = Comm.ParaVal.GetParaVal(MetaUInt("EncryptWord"));
            request[iConstants.P_CI_ChipIDAddress] = Comm.ParaVal.GetParaVal(MetaUInt("ChipIDAddress"));
            request[iConstants.P_CI_ChipIDWord] = Comm.ParaVal.GetParaVal(MetaUInt("ChipIDWord"));
            Dictionary<string, Comm.ParaVal> response;
            return Send(iConstants.F_DownloadChipInfo, request, out response);
        }

        public int LoadTimingEnd()
        {
            return Send(iConstants.F_DownloadTimingFinish);
        }

        public int LoadFirmwareStart()
        {
            return Send(iConstants.F_BootloaderStart);
        }

        public int LoadFirmware()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[iConstants.P_FirmwareFile] = Comm.ParaVal.GetParaVal(Data.GetMetadata("FirmwareFile") as string);
            return Download(iConstants.F_DownloadFirmware, iConstants.F_DownloadFirmware, request, 0x10000);
        }

        /// <summary>Ends the bootloader; the probe then reports the version the IDE sent (metadata FirmwareVer).</summary>
        public int LoadFirmwareEnd()
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[iConstants.P_FirmwareVer] = Comm.ParaVal.GetParaVal(MetaUInt("FirmwareVer"));
            Dictionary<string, Comm.ParaVal> response;
            return Send(iConstants.F_BootloaderFinish, request, out response);
        }

        #endregion

        #region Program

        public int Erase()
        {
            Dictionary<string, Comm.ParaVal> response;
            return Send(iConstants.F_Erase, new Dictionary<string, Comm.ParaVal>(), out response, LongTimeout);
        }

        /// <summary>Writes metadata ConfigWord (hex, in memory order) at ConfigStartAddr.</summary>
        public int LoadConfigWord()
        {
            byte[] data = StringConvert2Byte(Data.GetMetadata("ConfigWord") as string);
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[iConstants.P_ConfigStartAddr] = Comm.ParaVal.GetParaVal(MetaUInt("ConfigStartAddr"));
            request[iConstants.P_ConfigLength] = Comm.ParaVal.GetParaVal((uint)data.Length);
            request[iConstants.P_ConfigData] = Comm.ParaVal.GetParaVal(data);
            Dictionary<string, Comm.ParaVal> response;
            return Send(iConstants.F_DownloadConfigWord, request, out response, LongTimeout);
        }

        /// <summary>Downloads metadata HexFile into the chip.</summary>
        public int LoadHex()
        {
            string hex = Data.GetMetadata("HexFile") as string;
            if (string.IsNullOrEmpty(hex))
            {
                return iConstants.E_DOWNLOADHEX;
            }
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[iConstants.P_BinFile] = Comm.ParaVal.GetParaVal(hex);
            uint rom_size = MetaUInt("RomSize");
            return Download(iConstants.F_DebugHexLoad, iConstants.F_DebugHexLoad, request, rom_size == 0 ? 0x10000 : rom_size);
        }

        #endregion

        #region Debug access

        public int EnterDebug()
        {
            return Send(iConstants.F_EnterDebug);
        }

        public int ResetClk()
        {
            return Send(iConstants.F_ResetClk);
        }

        /// <summary>Reads DP register addr (0 IDCODE, 1 CTRL/STAT, 2 SELECT ...) into metadata "DP&lt;addr&gt;".</summary>
        public int ReadDp(int addr)
        {
            return ReadPort(iConstants.F_ReadDp, iConstants.P_DpOffset, iConstants.P_DpContent, "DP", addr);
        }

        public int WriteDp(int addr, uint value)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[iConstants.P_DpOffset] = Comm.ParaVal.GetParaVal((uint)addr);
            request[iConstants.P_DpContent] = Comm.ParaVal.GetParaVal(value);
            Dictionary<string, Comm.ParaVal> response;
            return Send(iConstants.F_WriteDp, request, out response);
        }

        /// <summary>Reads AP register addr of the bank DP SELECT chose into metadata "AP&lt;addr&gt;".</summary>
        public int ReadAp(int addr)
        {
            return ReadPort(iConstants.F_ReadAp, iConstants.P_ApOffset, iConstants.P_ApContent, "AP", addr);
        }

        private int ReadPort(string function, string offset, string content, string prefix, int addr)
        {
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[offset] = Comm.ParaVal.GetParaVal((uint)addr);
            Dictionary<string, Comm.ParaVal> response;
            int ret = Send(function, request, out response);
            if (iConstants.Succeed(ret))
            {
                Data.SetMetadata(prefix + addr, response[content].ToUInt());
            }
            return ret;
        }

        /// <summary>
        /// Reads len bytes at address; a longer len is cut to ReadCacheSize (GDB asks again for
        /// the rest). A read inside the block read last is served from it.
        /// </summary>
        public int ReadMemory(uint address, ref int len, out byte[] buffer)
        {
            buffer = null;
            if (len > iConstants.ReadCacheSize)
            {
                len = iConstants.ReadCacheSize;
            }
            lock (cache_lock)
            {
                if (cache_data != null && address >= cache_address && (ulong)address + (ulong)len <= (ulong)cache_address + (ulong)cache_data.Length)
                {
                    buffer = new byte[len];
                    Buffer.BlockCopy(cache_data, (int)(address - cache_address), buffer, 0, len);
                    return iConstants.S_OK;
                }
            }
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[iConstants.P_ReadMemoryStart] = Comm.ParaVal.GetParaVal(address);
            request[iConstants.P_ReadMemoryLength] = Comm.ParaVal.GetParaVal((uint)len);
            Dictionary<string, Comm.ParaVal> response;
            int ret = Send(iConstants.F_ReadMemory, request, out response);
            if (!iConstants.Succeed(ret))
            {
                return ret;
            }
            byte[] data = response.ContainsKey(iConstants.P_ReadData) ? response[iConstants.P_ReadData].ToBytes() : null;
            if (data == null || data.Length < len)
            {
                return iConstants.S_READ_UNVALID;
            }
            buffer = new byte[len];
            Buffer.BlockCopy(data, 0, buffer, 0, len);
            if (address < 0x40000000)
            {
                lock (cache_lock)
                {
                    cache_address = address;
                    cache_data = buffer;
                }
            }
            return iConstants.S_OK;
        }

        /// <summary>Writes the first len bytes of data at address, in frames of WriteSize bytes.</summary>
        public int WriteMemory(uint address, byte[] data, int len)
        {
            ClearMemoryCache();
            if (len > 0 && (data == null || data.Length < len))
            {
                return iConstants.S_WRITE_UNVALIDBUFFER;
            }
            for (int done = 0; done < len; done += iConstants.WriteSize)
            {
                int count = Math.Min(iConstants.WriteSize, len - done);
                byte[] chunk = new byte[count];
                Buffer.BlockCopy(data, done, chunk, 0, count);
                Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
                request[iConstants.P_WriteMemoryStart] = Comm.ParaVal.GetParaVal(address + (uint)done);
                request[iConstants.P_WriteMemoryLength] = Comm.ParaVal.GetParaVal((uint)count);
                request[iConstants.P_WriteData] = Comm.ParaVal.GetParaVal(chunk);
                Dictionary<string, Comm.ParaVal> response;
                int ret = Send(iConstants.F_WriteMemory, request, out response);
                if (!iConstants.Succeed(ret))
                {
                    return ret;
                }
            }
            return iConstants.S_OK;
        }

        public void ClearMemoryCache()
        {
            lock (cache_lock)
            {
                cache_data = null;
            }
        }

        /// <summary>
        /// Reads the core registers as GDB's 'g' reply lays them out (MachineProperty's target
        /// description): r0..r15, xpsr, msp, psp, primask, basepri, faultmask, control, 4 bytes
        /// each, little-endian. absence counts the registers the probe did not return.
        /// </summary>
        public int ReadRegisters(out byte[] buffer, out int absence)
        {
            buffer = null;
            absence = 0;
            Dictionary<string, Comm.ParaVal> response;
            int ret = Send(iConstants.F_ReadRegisters, new Dictionary<string, Comm.ParaVal>(), out response);
            if (!iConstants.Succeed(ret))
            {
                return ret;
            }
            byte[] regs = response.ContainsKey(iConstants.P_Registers) ? response[iConstants.P_Registers].ToBytes() : null;
            if (regs == null)
            {
                return iConstants.E_COMMUNICATIONSTATE;
            }
            uint[] dcrsr = new uint[DeviceRegisterCount];
            for (int i = 0; i < DeviceRegisterCount; i++)
            {
                if (regs.Length >= i * 4 + 4)
                {
                    dcrsr[i] = BitConverter.ToUInt32(regs, i * 4);
                }
                else
                {
                    absence++;
                }
            }
            uint special = dcrsr[20];
            CONTROL = (special >> 24) & 0xFF;
            if (regs.Length < 19 * 4)
            {
                // A probe without the banked stack pointers: the one in use (SPSEL) is r13.
                dcrsr[(CONTROL & 0x02) == 0x02 ? 18 : 17] = dcrsr[13];
            }
            List<uint> gdb = new List<uint>(dcrsr.Take(19));
            gdb.Add(special & 0xFF);            // primask
            gdb.Add((special >> 8) & 0xFF);     // basepri
            gdb.Add((special >> 16) & 0xFF);    // faultmask
            gdb.Add(CONTROL);                   // control
            buffer = gdb.SelectMany(BitConverter.GetBytes).ToArray();
            return iConstants.S_OK;
        }

        /// <summary>Writes core register reg (probe numbering, see R) with the 4 little-endian bytes of data.</summary>
        public int WriteRegister(int reg, byte[] data)
        {
            ClearMemoryCache();
            byte[] value = new byte[4];
            Buffer.BlockCopy(data, 0, value, 0, Math.Min(4, data.Length));
            Dictionary<string, Comm.ParaVal> request = new Dictionary<string, Comm.ParaVal>();
            request[iConstants.P_WriteRegisterAddress] = Comm.ParaVal.GetParaVal((uint)reg);
            request[iConstants.P_WriteRegisterData] = Comm.ParaVal.GetParaVal(BitConverter.ToUInt32(value, 0));
            Dictionary<string, Comm.ParaVal> response;
            return Send(iConstants.F_WriteRegister, request, out response);
        }

        #endregion

        #region Run control

        public int Reset()
        {
            ClearMemoryCache();
            return Send(iConstants.F_Reset);
        }

        /// <summary>Lets the core run; the inquiry thread reports the stop to GDB.</summary>
        public int Run()
        {
            ClearMemoryCache();
            // Set only once the core runs: an inquiry before that would see it stopped.
            int ret = Send(iConstants.F_Run);
            running = iConstants.Succeed(ret);
            return ret;
        }

        /// <summary>Halts the core; the inquiry thread sees it stopped and reports it to GDB.</summary>
        public int Stop()
        {
            return Send(iConstants.F_Stop);
        }

        /// <summary>Executes one instruction and reports the stop to GDB with the reply to this packet.</summary>
        public int Step()
        {
            ClearMemoryCache();
            int ret = Send(iConstants.F_Step);
            if (iConstants.Succeed(ret))
            {
                iProxy.SocketFork.ServerMachine.HandleSend(iConstants.S_REMOTE_STOPPED);
            }
            return ret;
        }

        /// <summary>Starts the thread that, while the core runs, asks the probe whether it stopped.</summary>
        public int StartInquiry()
        {
            if (comm_device == null)
            {
                return iConstants.E_STARTINQUIRY;
            }
            if (inquiry_thread == null)
            {
                inquiry_thread = new Thread(Inquiry);
                inquiry_thread.IsBackground = true;
                inquiry_thread.Start();
            }
            return iConstants.S_OK;
        }

        private void Inquiry()
        {
            while (!iProxy.HasDetach)
            {
                try
                {
                    if (running)
                    {
                        Dictionary<string, Comm.ParaVal> response;
                        int ret = Send(iConstants.F_InquiryStopped, new Dictionary<string, Comm.ParaVal>(), out response);
                        if (iConstants.Succeed(ret) && response.ContainsKey(iConstants.P_StoppedState) && response[iConstants.P_StoppedState].ToInt() != 0)
                        {
                            running = false;
                            ClearMemoryCache();
                            SendStopReply();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Ins.LogException(e);
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>The stop reply goes out at once: the socket thread waits in Receive while the core runs.</summary>
        private void SendStopReply()
        {
            string send = iConstants.S_REMOTE_STOPPED;
            int sum = Encoding.ASCII.GetBytes(send).Sum(b => b) & 0xFF;
            iProxy.SocketFork.Send(string.Format("${0}#{1}", send, sum.ToString("x2")));
        }

        #endregion

        #region Breakpoints

        /// <summary>
        /// Software and hardware breakpoints in the code region take an FPB comparator (four,
        /// E_HARDBREAKOVERSIZE past that); a software breakpoint elsewhere puts a BKPT into
        /// memory. Watchpoints are not supported.
        /// </summary>
        public int InsertBreakpoint(uint type, long address, int length)
        {
            if (type != (uint)iConstants.BreakType.Software && type != (uint)iConstants.BreakType.Hardware)
            {
                return iConstants.E_NOTSURPPORTED;
            }
            if (address < CodeRegionEnd)
            {
                int index = Array.IndexOf(comparators, address);
                if (index >= 0)
                {
                    return iConstants.S_OK;
                }
                index = Array.IndexOf(comparators, -1L);
                if (index < 0)
                {
                    return iConstants.E_HARDBREAKOVERSIZE;
                }
                int ret = WriteWord(iConstants.BP_CTRL, 0x3);
                if (!iConstants.Succeed(ret))
                {
                    return ret;
                }
                // REPLACE 01 matches the lower halfword of the word, 10 the upper one.
                uint replace = (address & 2) != 0 ? 0x80000000u : 0x40000000u;
                ret = WriteWord(iConstants.BP_COMP0 + (uint)index * 4, replace | ((uint)address & 0x1FFFFFFC) | 1);
                if (iConstants.Succeed(ret))
                {
                    comparators[index] = address;
                }
                return ret;
            }
            if (type == (uint)iConstants.BreakType.Hardware)
            {
                return iConstants.E_NOTSURPPORTED;
            }
            if (soft_points.ContainsKey(address))
            {
                return iConstants.S_OK;
            }
            int len = iConstants.Thumb_BKPT.Length;
            byte[] saved;
            int err = ReadMemory((uint)address, ref len, out saved);
            if (!iConstants.Succeed(err))
            {
                return err;
            }
            err = WriteMemory((uint)address, iConstants.Thumb_BKPT, iConstants.Thumb_BKPT.Length);
            if (iConstants.Succeed(err))
            {
                soft_points[address] = saved;
            }
            return err;
        }

        public int RemoveBreakpoint(uint type, long address, int length)
        {
            int index = Array.IndexOf(comparators, address);
            if (index >= 0)
            {
                int ret = WriteWord(iConstants.BP_COMP0 + (uint)index * 4, 0);
                if (iConstants.Succeed(ret))
                {
                    comparators[index] = -1;
                }
                return ret;
            }
            byte[] saved;
            if (soft_points.TryGetValue(address, out saved))
            {
                int ret = WriteMemory((uint)address, saved, saved.Length);
                if (iConstants.Succeed(ret))
                {
                    soft_points.Remove(address);
                }
                return ret;
            }
            return iConstants.S_OK;
        }

        private int WriteWord(uint address, uint value)
        {
            byte[] data = BitConverter.GetBytes(value);
            return WriteMemory(address, data, data.Length);
        }

        #endregion

        #region Conversions

        /// <summary>
        /// Hex text to bytes in text order ("78563412" gives 78 56 34 12, as GDB writes a
        /// register); a number with a 0x prefix, as the IDE's metadata lines carry them, gives its
        /// 4 bytes most significant first ("0x1234" gives 00 00 12 34).
        /// </summary>
        public byte[] StringConvert2Byte(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new byte[0];
            }
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return BitConverter.GetBytes(Convert.ToUInt32(text, 16)).Reverse().ToArray();
            }
            if (text.Length % 2 != 0)
            {
                text = "0" + text;
            }
            byte[] data = new byte[text.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            }
            return data;
        }

        /// <summary>Hex text, with or without 0x, as the IDE writes its numbers ("0x1388" gives 5000); null gives 0.</summary>
        public int StringConvert2Int(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            return Convert.ToInt32(text.Trim(), 16);
        }

        #endregion
    }
}
