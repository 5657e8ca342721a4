/*
 * Gathers the program's shared constants and two lazily built lookup tables. Numeric codes come in
 * three families: S_ statuses, where only S_OK passes Succeed; E_ errors from 0x8001, which
 * Message turns into text; and D_ device bytes. Cmd members map to protocol words through Command.
 * String constants name remote replies, function labels and parameter keys, and BreakType numbers
 * breakpoint kinds. Both tables are built on first lookup, and an unlisted ID falls back to hex
 * text or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LinkServer
{
    /// <summary>
    /// A good name for this class is "Universal" Constants,Maybe ?
    /// </summary>
    public class iConstants
    {
        /* function return values */
        #region Return Values
        public enum Cmd
        {
            /// <summary>
            /// Each nonzero member is a single distinct bit (bits 0, 4, 8, 12, 16, 20, 24, 25, 28,
            /// 29, 30), so no two members share a bit.
            /// </summary>
            Unknown = 0x0,
            C_Start = 0x1,
            C_Parameter = 0x100,
            QueryDevice = 0x1000,
            Startup = 0x10000,
            Status = 0x100000,
            Close = 0x1000000,
            SetStatus = 0x10000000,
            GetStatus = 0x20000000,
            CommTest = 0x40000000,
            /// <summary>
            /// Quit is 0x2000000, the bit just above Close, rather than a new hex digit like the
            /// members before it.
            /// </summary>
            Quit = 0x2000000,
            /// <summary>
            /// C_End (0x10) lies numerically between C_Start and C_Parameter, not after the last
            /// command.
            /// </summary>
            C_End = 0x10
        };


        /// <summary>
        /// Only S_OK equals 0, so Succeed treats S_FALSE and every S_READ_ or S_WRITE_ status as
        /// failure.
        /// </summary>
        public const int S_OK = 0x0;
        public const int S_FALSE = 0x1;
        public const int S_READ_OUTRANGE = 0x2;
        public const int S_READ_UNVALID = 0x3;
        public const int S_READ_CACHE = 0x4;
        /// <summary>
        /// Numbered 0x7, after the two S_WRITE_ codes (0x5, 0x6) declared below it, so the S_
        /// values 0x0 to 0x7 are all distinct.
        /// </summary>
        public const int S_READ_LARGE_CACHE = 0x7;
        public const int S_WRITE_EMPTYBUFFER = 0x5;
        public const int S_WRITE_UNVALIDBUFFER = 0x6;

        /// <summary>
        /// Only the E_ codes added in InitializeMessage have text. Others, such as E_READCHIPIDCODE
        /// (0x8019), come back from Message as the hex string "8019".
        /// </summary>
        public const int E_INITIALIZEPROTOCOL = 0x8001;
        public const int E_COMMUNICATIONSEND = 0x8002;
        public const int E_COMMUNICATIONSTATE = 0x8003;
        public const int E_REGDEVICE = 0x8004;
        public const int E_HAND = 0x8005;
        public const int E_GETDEVICES = 0x8006;
        public const int E_VOLTAGECONFLICT = 0x8007;
        public const int E_DOWNLOADCONFIGWORD = 0x8008;
        public const int E_DOWNLOADHEX = 0x8009;
        public const int E_STARTSERVER = 0x800A;
        public const int E_READDEVICESTATE = 0x800B;
        public const int E_READFIRMWAREVER = 0x800C;
        public const int E_UPDATEFIRMWARE = 0x800D;
        public const int E_STARTINQUIRY = 0x800E;
        public const int E_NOTSURPPORTED = 0x800F;
        public const int E_HARDBREAKOVERSIZE = 0x8010;
        public const int E_READCHIPINFO = 0x8011;
        public const int E_UPDATETIMING = 0x8012;
        public const int E_DOWNLOADCHIPINFO = 0x8013;
        public const int E_DOWNLOADTIMINGSTART = 0x8014;
        public const int E_BOOTLOADERSTART = 0x8015;
        public const int E_BOOTLOADEREND = 0x8016;
        public const int E_SETDEFAULTPOWER = 0x8017;
        public const int E_SETSPEED = 0x8018;
        public const int E_READCHIPIDCODE = 0x8019;
        public const int E_SETEMPTYDEVICE = 0x801A;
        public const int E_USBCOMMUNICATED = 0x801B;
        /// <summary>
        /// The codes jump from 0x801B to 0x8100 here, so the E_ values form two consecutive runs:
        /// 27 codes, then 7 codes.
        /// </summary>
        public const int E_ENTERDEBUG = 0x8100;
        public const int E_IDCODEUNACCEPT = 0x8101;
        public const int E_CTRLSTATUNACCEPT = 0x8102;
        public const int E_SELECTUNACCEPT = 0x8103;
        public const int E_IDRUNACCEPT = 0x8104;
        public const int E_OPENPORT = 0x8105;
        public const int E_SOCKETRECIEVE = 0x8106;

        /// <summary>
        /// 0x3f1 is 1009 and 0x3ee is 1006, both under the 1024 limit noted beside them.
        /// </summary>
        public const int ReadCacheSize = 0x3f1;//(Max Size:1024)
        public const int WriteSize = 0x3ee;//(Max Size:1024)
        /// <summary>
        /// 16384 bytes. SocketFork allocates one extra byte on top of this for its receive buffer.
        /// </summary>
        public const int SocketBufferSize = 0x4000; //16K
        #endregion

        #region Remote String
        // DON'T use GDB Remote Messages !!!!!
        public const string S_REMOTE_SUCCESS = "OK";
        /// <summary>
        /// The E_REMOTE_ strings share one form: "E ", then a two-digit number from 00 to 08, with
        /// one number per remote operation.
        /// </summary>
        public const string S_REMOTE_STOPPED = "T05";
        public const string E_REMOTE_STEP = "E 00";
        public const string E_REMOTE_RUN = "E 01";
        public const string E_REMOTE_READMEM = "E 02";
        public const string E_REMOTE_WRITEMEM = "E 03";
        public const string E_REMOTE_READREG = "E 04";
        public const string E_REMOTE_WRITEREG = "E 05";
        public const string E_REMOTE_INSERTPOINT = "E 06";
        public const string E_REMOTE_REMOVEPOINT = "E 07";
        public const string E_REMOTE_INTERRUPT = "E 08";
        #endregion

        #region Protocol
        //watchpoint & breakpoint
        public const uint BP_CTRL = 0xE0002000;
        /// <summary>
        /// Comparator addresses are spaced 4 bytes apart starting 8 past BP_CTRL: 0xE0002008,
        /// 0xE000200C, 0xE0002010 and 0xE0002014.
        /// </summary>
        public const uint BP_COMP0 = BP_CTRL + 0x8;
        public const uint BP_COMP1 = BP_CTRL + 0xc;
        public const uint BP_COMP2 = BP_CTRL + 0x10;
        public const uint BP_COMP3 = BP_CTRL + 0x14;

        //thread completed
        public const uint InitializeCompleted	= 0x00000100;
		/// <summary>
		/// One above InitializeCompleted (0x100). Both are uint, unlike the int return codes.
		/// </summary>
		public const uint QueryForQuit			= 0x00000101;

        public const string LineEnd = "\n";
        #endregion

        #region Function Names
        /// <summary>
        /// CommT pairs F_DeviceChange with a hex return code in its error dialog.
        /// </summary>
        public const string F_ReadChipInfo = "读芯片信息";
        public const string F_DownloadChipInfo = "下载芯片信息";
        public const string F_DownloadTiming = "时序下载";
        public const string F_DownloadTimingStart = "时序下载开始";
        public const string F_DownloadTimingFinish = "时序下载结束";
        public const string F_EnterDebug = "进入Debug模式";
        public const string F_Reset = "复位";
        public const string F_ResetClk = "复位序列";
        public const string F_Run = "全速运行";
        public const string F_InquiryStopped = "查询是否停止";
        public const string F_Stop = "停止";
        public const string F_Step = "单步";
        public const string F_ReadRegisters = "读全部寄存器";
        public const string F_WriteRegister = "写寄存器";
        public const string F_Function = "功能码";
        public const string F_ClaspHand = "PC端与设备握手";
        public const string F_ReadDeviceState = "读设备状态";
        public const string F_DownloadConfigWord = "配置字下载";
        public const string F_DebugConfigLoad = "调试配置字下载";
        public const string F_DebugHexLoad = "调试程序下载";
        public const string F_Erase = "擦除";
        public const string F_OptionProgram = "配置字编程";
        public const string F_ReadFirmwareVer = "读固件版本";
        public const string F_BootloaderStart = "Bootloader开始";
        /// <summary>
        /// Same text as the LoadFirmware button label on the CommT form.
        /// </summary>
        public const string F_DownloadFirmware = "发送新固件";
        public const string F_BootloaderFinish = "Bootloader结束";
        public const string F_ReadMemory = "读Memory内容";
        public const string F_WriteMemory = "写Memory内容";
        public const string F_ReadDp = "读DP寄存器";
        public const string F_WriteDp = "写DP寄存器";
        public const string F_ReadAp = "读AP寄存器";
        public const string F_WriteAp = "写AP寄存器";
        public const string F_SetPowerState = "设置Power状态";
        public const string F_SetSpeed = "设置运行速度";
        public const string F_DeviceChange = "设备类切换";
        public const string F_ReadChipID = "读芯片ID";
        #endregion

        #region Parameter Names
        /// <summary>
        /// Several P_ constants below share identical text. If used as keys in one Metadata, a
        /// later SetMetadata with a duplicate string replaces the earlier value.
        /// </summary>
        public const string P_State = "#state";
        public const string P_Continue = "继续";
        public const string P_StepStopped = "停止状态";
        public const string P_StepCoreRegisters = "内核寄存器";
        public const string P_TimingIndex = "时序号";
        public const string P_ChipIndex = "芯片ID";
        public const string P_TimingVer = "时序版本";
        public const string P_TimingCheck = "时序校验";
        public const string P_FirmwareVer = "固件版本";
        public const string P_TimingCheckSum = "时序校验和";
        public const string P_CI_RomStart = "主程序区起始地址";
        public const string P_CI_RomSize = "主程序区容量";
        public const string P_CI_ConfigStart = "配置字信息区起始地址";
        public const string P_CI_ConfigSize = "配置字信息区容量";
        public const string P_CI_EncryptAddress = "加密字地址";
        public const string P_CI_EncryptWord = "加密字值";
        public const string P_CI_ChipIDAddress = "芯片ID地址";
        public const string P_CI_ChipIDWord = "芯片ID(IDW)";
        public const string P_ChipIDW = "芯片IDW";
        public const string P_CurrentSpeed = "当前速度";
        public const string P_DefaultSpeed = "默认速度";
        public const string P_CurrentPower = "当前Power值";
        public const string P_DefaultPower = "默认Power值";
        public const string P_DeviceVoltage = "设备电压值";
        public const string P_BoardVoltage = "系统板电压值";
        public const string P_ConfigStartAddr = "起始地址";
        public const string P_ConfigLength = "配置字长度";
        public const string P_ConfigData = "配置字数据";
        /// <summary>
        /// Same text as P_StepStopped.
        /// </summary>
        public const string P_StoppedState = "停止状态";
        /// <summary>
        /// Same string as P_ConfigStartAddr and P_WriteMemoryStart, and P_ReadData equals
        /// P_WriteData, so these keys cannot be told apart by value.
        /// </summary>
        public const string P_ReadMemoryStart = "起始地址";
        public const string P_ReadMemoryLength = "读取长度";
        public const string P_ReadData = "数据";
        public const string P_WriteMemoryStart = "起始地址";
        public const string P_WriteMemoryLength = "写入长度";
        public const string P_WriteData = "数据";
        public const string P_WriteRegisterAddress = "寄存器地址";
        public const string P_WriteRegisterData = "寄存器数据";
        public const string P_FirmwareFile = "固件文件名";
        public const string P_TimingFile = "时序文件名";
        public const string P_HexFile = "程序文件名";
        public const string P_BinFile = "文件名";
        public const string P_OnlyCache = "只用作Rom缓存";
        public const string P_RomSize = "ROM SIZE";
        public const string P_FillData = "填充数据";
        /// <summary>
        /// These four keys begin with "$", and P_State begins with "#", unlike the other parameter
        /// names.
        /// </summary>
        public const string P_EffectDataSize = "$帧内有效数据长度";
        public const string P_StartAddr = "$下载数据起始地址";
        public const string P_CodeLength = "$程序代码长度";
        public const string P_CodeData = "$程序代码";
        /// <summary>
        /// P_DpOffset equals P_ApOffset, and P_DpContent, P_ApContent and P_Registers share one
        /// string.
        /// </summary>
        public const string P_DpOffset = "寄存器偏移地址";
        public const string P_DpContent = "寄存器内容";
        public const string P_ApOffset = "寄存器偏移地址";
        public const string P_ApContent = "寄存器内容";
        public const string P_Registers = "寄存器内容";
        /// <summary>
        /// P_DefaultPowerState and P_SpeedState are the same string.
        /// </summary>
        public const string P_DefaultPowerState = "状态";
        public const string P_DefaultPowerValue = "Power值";
        public const string P_SpeedState = "状态";
        public const string P_SpeedValue = "速度值";
        #endregion

        #region Breakpoint Type
        // types taken from section 5 of the RSP specification
        public enum BreakType
        {
            /// <summary>
            /// Kinds are numbered 0 to 4 in a fixed order, and Unknown (5) lies past them.
            /// </summary>
            Software = 0,
            Hardware = 1,
            WriteWatchpoint = 2,
            ReadWatchpoint = 3,
            AccessWatchpoint = 4,
            Unknown = 5, // unexpected
        };
        #endregion

        #region Message Resources
        public static readonly byte[] Thumb_BKPT = new byte[] { 0x00, 0xBE};
        #endregion

        #region Function Return Value
        /// <summary>
        /// D_OK is 0xF4, and the errors run from 0xA0 to 0xB9 with gaps: there is no 0xA2, and
        /// nothing lies between 0xB3 and 0xB9. Succeed compares with 0, so Succeed(D_OK) returns
        /// false.
        /// </summary>
        public const int D_OK					= 0xF4;
		public const int D_FrameError			= 0xA0;
		public const int D_DeviceCodeError		= 0xA1;
		public const int D_CMDCheckSumError		= 0xA3;
		public const int D_Busy					= 0xA4;
		public const int D_ChipInfoError		= 0xA5;
		public const int D_TimingCheckSumError	= 0xA6;
		public const int D_HexAddrError			= 0xA7;
		public const int D_HexLengthError		= 0xA8;
		public const int D_UnlockError			= 0xA9;
		public const int D_CheckSpaceError		= 0xAA;
		public const int D_ProgramError			= 0xAB;
		public const int D_OptionProgramError	= 0xAC;
		public const int D_OptionVerifyError	= 0xAD;
		public const int D_EncryptError			= 0xAE;
		public const int D_OptionCheckSumError	= 0xAF;
		public const int D_HexCheckSumError		= 0xB0;
		public const int D_WriteEEPROMError		= 0xB1;
		public const int D_DeviceError			= 0xB2;
		public const int D_ClearError			= 0xB3;
		public const int D_ChipIDError			= 0xB9;
        #endregion

        #region Function
        /// <summary>
        /// Both stay null until the first Message or Command call fills them.
        /// </summary>
        private static Dictionary<int, string> messages = null;
        private static Dictionary<Cmd, string> commands = null;

        /// <summary>
        /// True only for 0. For example, Succeed(S_FALSE) and Succeed(E_HAND) are both false.
        /// </summary>
        public static bool Succeed(int ID)
        {
            return ID == 0;
        }

        /// <summary>
        /// Builds the table if needed, then returns the listed text or, for an unlisted ID,
        /// lowercase hex without a prefix. For example, 0x800C returns its message, while 0x8010
        /// returns "8010".
        /// </summary>
        public static string Message(int ID)
        {
            InitializeMessage();
            if (messages.ContainsKey(ID))
            {
                return messages[ID];
            }

            return Convert.ToString(ID, 16);
        }

        private static void InitializeMessage()
        {
            // Filled once, on first use, with 20 of the 34 E_ codes and no S_ or D_ codes.
            if (messages == null)
            {
                messages = new Dictionary<int, string>();
                messages.Add(E_INITIALIZEPROTOCOL, "初始化协议失败。");
                messages.Add(E_REGDEVICE, "通信模块注册设备失败。");
                messages.Add(E_HAND, "通信模块握手失败。");
                messages.Add(E_COMMUNICATIONSTATE, "通信状态错误。");
                messages.Add(E_COMMUNICATIONSEND, "消息帧发送失败。");
                messages.Add(E_GETDEVICES, "获取设备异常。");
                messages.Add(E_READDEVICESTATE, "读设备状态失败。");
                messages.Add(E_VOLTAGECONFLICT, "电压冲突，请断开目标板电源及调试器USB线，检查电压设置是否正确！");
                messages.Add(E_READFIRMWAREVER, "读固件版本失败。");
                messages.Add(E_UPDATEFIRMWARE, "更新固件失败。");
                messages.Add(E_DOWNLOADCONFIGWORD, "下载配置字失败。");
                messages.Add(E_DOWNLOADHEX, "下载HEX失败。");
                messages.Add(E_STARTSERVER, "启动gdbserver失败。");
                messages.Add(E_ENTERDEBUG, "进入Debug模式失败。");
                messages.Add(E_SETDEFAULTPOWER, "设置默认电压失败。");
                messages.Add(E_USBCOMMUNICATED, "USB Communicated Undone");
                messages.Add(E_SETSPEED, "设置运行速度失败。");
                messages.Add(E_SETEMPTYDEVICE, "无效的设备名称。");
                messages.Add(E_OPENPORT, "打开端口失败。");
                messages.Add(E_SOCKETRECIEVE, "接收套接字失败。");
            }
        }

        /// <summary>
        /// Returns the protocol word for a Cmd, or null for any member absent from the table.
        /// </summary>
        public static string Command(Cmd iCmd)
        {
            InitializeCommand();
            if (commands.ContainsKey(iCmd))
            {
                return commands[iCmd];
            }

            return null;
        }

        private static void InitializeCommand()
        {
            // Eight commands are mapped. Unknown, C_Start, C_Parameter and C_End are left out, and
            // Add would throw on a repeated key, so each Cmd appears at most once.
            if (commands == null)
            {
                commands = new Dictionary<Cmd, string>();
                commands.Add(Cmd.Startup, "startup");
                commands.Add(Cmd.QueryDevice, "query_device");
                commands.Add(Cmd.Status, "status");
                commands.Add(Cmd.Close, "close");
                commands.Add(Cmd.SetStatus, "set_device_status");
                commands.Add(Cmd.GetStatus, "get_device_status");
                commands.Add(Cmd.Quit, "quit");
                commands.Add(Cmd.CommTest, "commtest");
            }
        }
        #endregion
    }
}
