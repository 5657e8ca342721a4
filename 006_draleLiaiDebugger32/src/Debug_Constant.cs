/*
 * Holds the debugger's shared constants as one static class: codes for the debug tools, status and
 * error codes from debugger operations, and error bytes reported by a device. It also holds
 * property key strings, function and parameter labels, symbol type codes and two settings. The
 * class keeps no state beyond these values. Several distinct names share one value, so code that
 * tests a value cannot tell those names apart.
 */
using System;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// Every int and string member is a const, which the C# compiler copies into each assembly that
    /// uses it, so a changed value only reaches callers once they are rebuilt. The three arrays are
    /// static readonly, which fixes the array reference but still lets any caller overwrite their
    /// elements.
    /// </summary>
    public class Debug_Constant
    {
        #region 支持的调试工具
        /// <summary>
        /// Tool identifiers are plain ints rather than an enum, so any int can be passed where a
        /// tool is expected, and only a comparison against these values tells tools apart.
        /// </summary>
        public const int D_ICE = 0X103;
        public const int D_ICD = 0X200;
        public const int D_HR10M = 0X501;
        public const int D_JLINK = 0X1501;
        #endregion

        #region State

        #region Miscellaneous

        /// <summary>
        /// Holds three of the four tool codes, in the order ICD, HR10M, ICE; D_JLINK is not among
        /// them, so a search of this array for it finds nothing.
        /// </summary>
        public static readonly int[] D_SupportDevices = { D_ICD, D_HR10M, D_ICE };

        //前端的语言选择
        public const string D_LanguageName = "EVMERIA";
        /// <summary>
        /// Only the two values 0 and 1 are defined for this pair.
        /// </summary>
        public const int S_CType = 0;
        public const int S_ASMType = 1;

        public const int S_TokenParseEnd = 1;

        //ICDDLL
        public const int S_OK = 0x00;
        public const int S_Fail = -1;
        public const int S_NotImplement = -2;
        public const int S_InvalidFileName = -13;
        public const int S_RunStateError = -19;
        public const int S_UserCancelled = 2;
        /// <summary>
        /// S_NoEEPRom has the same value -1 as S_Fail, so a returned -1 matches both names, and the
        /// two cannot both be case labels in one C# switch.
        /// </summary>
        public const int S_NoEEPRom = -1;
       
        //--debug_state
        public const int S_BreakpointMatched = 0x1000E;
        public const int S_BreakpointUnmatched = 0x1010E;
        public const int S_SetBreakpointError = 0X1020E;
        public const int S_ResetError = -30;
        public const int S_StopError = -31;
        /// <summary>
        /// S_GetStackError reuses -30 from S_ResetError, so from the value alone a caller cannot
        /// tell which of the two failed, and one switch cannot list both.
        /// </summary>
        public const int S_GetStackError = -30;

        public const int S_DebugEnabled = 3;
        public const int S_Download_Notify = 0x1002;
        public const int S_Download_Finish = 0x1003;
        public const int S_FileNotExist = 0x2000;
        public const int S_FileFormatError = 0x2001;
        public const int S_FileParseError = 0x2002;
        /// <summary>
        /// S_LibFuncFileError repeats 0x2001 from S_FileFormatError, so the two names are one
        /// value.
        /// </summary>
        public const int S_LibFuncFileError = 0x2001;
        /// <summary>
        /// This status, 0x20007, is separate from the device byte D_TimingCheckSumError (0xA6)
        /// further down; the two belong to different numbering schemes.
        /// </summary>
        public const int S_TimingCheckSumError = 0x20007;
        /// <summary>
        /// 0x80070057 is above int.MaxValue, so the literal is a uint and needs the unchecked cast.
        /// The stored value is the negative -2147024809, the bit pattern of the Windows HRESULT
        /// E_INVALIDARG.
        /// </summary>
        public const int S_InvalidArg = unchecked((int)0x80070057);
        /// <summary>
        /// Line, debug-bit, breakpoint-count and symbol failures take the consecutive values 0x3000
        /// to 0x3003.
        /// </summary>
        public const int S_InvalidLineNum = 0x3000;
        public const int S_DebugBitCheckFailed = 0x3001;
        public const int S_BreakpointOverflow = 0x3002;
        public const int S_SymbolFail = 0X3003;
        #endregion

        #region Special Key Debug Core's Customize Code
        /// <summary>
        /// Erase modes are the consecutive values 0 to 2, not status codes; 0 equals S_OK, so an
        /// erase mode and a status must not meet in one comparison.
        /// </summary>
        public const int S_EraseAll = 0;
        public const int S_EraseSector = 1;
        public const int S_NoErase = 2;
        #endregion

        /// <summary>
        /// The 0x600A to 0x600E values and 0x6010 form one block, with 0x600F unassigned. The
        /// S_Debug_ names are distinct values from S_Metadatainvalid and S_StartGDBServerFail, even
        /// though their names are close.
        /// </summary>
        public const int S_Metadatainvalid = 0x600A;
        public const int S_StartGDBServerFail = 0x600B;

        //Customize code
        public const int S_Debug_S_Metadatainvalid = 0x600C;
        public const int S_Debug_StartGDBServerFail = 0X600D;
        public const int S_Debug_StartGDBFail = 0X600E;

        public const int S_Debug_CK_set_async_on = 0x6010;
        #endregion


        #region Device Error

        /// <summary>
        /// Device error codes fit in one byte. Success is 0xF4, the failures run from 0xA0 to 0xB3
        /// with 0xA2 unused, and D_ChipIDError jumps to 0xB9.
        /// </summary>
        public const int D_OK = 0xF4;
        public const int D_FrameError = 0xA0;
        public const int D_DeviceCodeError = 0xA1;
        public const int D_CMDCheckSumError = 0xA3;
        public const int D_Busy = 0xA4;
        public const int D_ChipInfoError = 0xA5;
        public const int D_TimingCheckSumError = 0xA6;
        public const int D_HexAddrError = 0xA7;
        public const int D_HexLengthError = 0xA8;
        public const int D_UnlockError = 0xA9;
        public const int D_CheckSpaceError = 0xAA;
        public const int D_ProgramError = 0xAB;
        public const int D_OptionProgramError = 0xAC;
        public const int D_OptionVerifyError = 0xAD;
        public const int D_EncryptError = 0xAE;
        public const int D_OptionCheckSumError = 0xAF;
        public const int D_HexCheckSumError = 0xB0;
        public const int D_WriteEEPROMError = 0xB1;
        public const int D_DeviceError = 0xB2;
        public const int D_ClearError = 0xB3;
        public const int D_ChipIDError = 0xB9;

        /// <summary>
        /// 设备错误到调试器错误的转换
        /// </summary>
        /// <param name="device_error"></param>
        /// <returns>-1代表不支持</returns>
        public static int ConvertDeviceErrorToDebuggerError(int device_error)
        {
            return -1;
        }

        #endregion

        #region Member
        //设置属性时使用的关键字值
        public const string M_JLinkDownloadConfig = "JLinkDownloadConfig";
        /// <summary>
        /// Each key is a string whose text, not the constant's name, is the value a caller
        /// receives.
        /// </summary>
        public const string M_LostPower = "LostPower";
        public const string M_ISPTiming = "ISPTiming";
        public const string M_ChipInfo = "ChipInfo";
        /// <summary>
        /// M_ChipRomSize holds the same text as M_RomSize further down, so either name yields the
        /// identical key.
        /// </summary>
        public const string M_ChipRomSize = "RomSize";
        public const string M_ChipRamSize = "RamSize";
        public const string M_TimingFile = "TimingFile";
        public const string M_TimingStartAddr = "TimingStartAddress";
        public const string M_TimingEndAddr = "TimingEndAddress";
        public const string M_FirmwareFile = "FirmwareFile";
        public const string M_FirmVersion = "FirmVersion";
        public const string M_ConfigWord = "ConfigWord";
        public const string M_ConditionBreakpoint = "ConditionBreakpoint";
        public const string M_EEPAddr = "EEPRomAddr";
        public const string M_EEPSize = "EEPRomSize";
        public const string M_EEPType = "EEPRomType";
        public const string M_BreakpointCount = "BreakpointCount";
        public const string M_IDBFile = "IDBFile";
        public const string M_HexFile = "HexFile";
        public const string M_ElfFile = "ElfFile";	//增加Elf配置项
        public const string M_GDBPath = "GDBPath";
        public const string M_Processor = "Processor";
        public const string M_ProcessFile = "ProcessFile";
        public const string M_PtrLength = "PtrLength";
        public const string M_DebugBit = "DebugBit";
        public const string M_SepcialDebugEnable = "SepcialDebugEnable";
        public const string M_MemoryCallback = "MemoryCallback";
        public const string M_DebugTool = "DebugTool";
        public const string M_IAP = "IAP";
        public const string M_RomSize = "RomSize";
        public const string M_SkipDownloadHex = "SkipDownloadHex";
        public const string M_TargetFile = "TargetFile";
        public const string M_ProgressBar = "ProgressBar";
        public const string M_CSRList = "CSRList";
        public const string M_ProgressCallback = "ProgressCallback";
        /// <summary>
        /// The key text is MaxPoint, which differs from both the constant's name and the text
        /// BreakpointCount of M_BreakpointCount.
        /// </summary>
        public const string M_BreakpointNumber = "MaxPoint";
        public const string M_RomStart = "RomStart";
        #endregion
        #region Function
        /// <summary>
        /// These labels are Chinese text values; editing or translating a string changes the value
        /// every user of that constant gets.
        /// </summary>
        public const string F_Function = "功能码";
        //***Communication***
        public const string F_ClaspHand = "PC端与设备握手";
        public const string F_ReadChipInfo = "读芯片信息";
        public const string F_DownloadChipInfo = "芯片信息下载";
        //***Timing***
        public const string F_DownloadTiming = "时序下载";
        public const string F_DownloadTimingFinish = "时序下载完毕";
        public const string F_SelectChipType = "芯片型号选择";
        //***HEX***
        public const string F_DownloadConfigWord = "配置字下载";
        public const string F_DownloadHex = "用户程序下载";
        public const string F_DownloadHexFinish = "用户程序下载完毕";
        public const string F_DownloadLibFuncs = "发送库函数PC地址段";
        public const string F_DownloadMainFunc = "发送main首地址";
        public const string F_DownloadEEPROM = "下载EEPROM数据";
        //***Execute***
        public const string F_Reset = "复位";
        public const string F_Run = "全速运行";
        public const string F_ASMStepIn = "汇编单步";
        public const string F_ASMStepOver = "汇编步越";
        public const string F_Stop = "停止";
        public const string F_CStepIn = "C单步";
        public const string F_CStepOver = "C步越";
        public const string F_StepOut = "步出";
        //***PC Breakpoint***
        public const string F_SetPCBreakpoint = "设置PC断点";
        public const string F_DeletePCBreakpoint = "清除PC断点";
        public const string F_ClearPCBreakpoints = "清除全部PC断点";
        public const string F_SetConditionBreakpoint = "设置条件断点";
        public const string F_ClearConditionBreakpoint = "清除条件断点";
        public const string F_ClearAllConditionBreakpoint = "清除全部条件断点";
        //***Read Device***
        public const string F_ReadAllRam = "读全部RAM及SFR数据";
        public const string F_ReadSpecificRam = "读寄存器段";
        public const string F_ReadExtendedRam = "读扩展寄存器";
        public const string F_ReadTraceBuffer = "读TRACE BUFFER";
        public const string F_ReadPC = "读PC值";
        public const string F_ReadUsedStack = "读已用堆栈内容";
        public const string F_ReadAllStack = "读全部堆栈内容";
        public const string F_ReadDataStack = "读数据堆栈";
        public const string F_ReadEEPROM = "读EEPROM数据";
        public const string F_NeedResend = "要求重发数据";
        //***Write Device***
        public const string F_WriteRam = "写寄存器数据";
        public const string F_WritePC = "修改PC值";
        public const string F_WriteTris = "写TRIS寄存器";
        public const string F_WriteOption = "写OPTION寄存器";
        public const string F_WriteEEPROM = "写EEPROM寄存器";
        public const string F_WriteDataStack = "写数据堆栈";
        public const string F_WriteExtendedRam = "写扩展寄存器";
        public const string F_ImportRam = "导入寄存器数据";
        //***ISP***
        public const string F_Erase = "擦除";
        public const string F_CheckSpace = "查空";
        public const string F_ReadRom = "读出校验";
        public const string F_ReadRomEnd = "读程序结束";
        public const string F_OptionProgram = "配置字编程";
        public const string F_Encrypt = "加密";
        public const string F_ReadConfigWord = "读配置字";
        public const string F_EraseArea1 = "擦除1区";
        public const string F_EraseArea2 = "擦除2区";
        public const string F_ChipRunStopped = "上传芯片运行停止信息";
        public const string F_ReadSpecifyCheckSum = "读指定区间ROM的校验和";
        public const string F_EnterBootload = "进入bootload模式";

        #endregion
        #region Parameter

        //Miscellaneous
        public const string P_State = "设备状态";
        public const string P_Continue = "继续";
        public const string P_CommType = "通信方式";
        public const string P_FirmwareVer = "固件版本";
        public const string P_HardwareVer = "硬件版本";
        public const string P_FpgaVer = "FPGA版本";
        public const string P_ChipInfo = "芯片信息";
        public const string P_ChipInfoLength = "芯片信息长度";
        public const string P_TimingFile = "时序文件名";
        public const string P_TimingStartAddress = "区间开始地址";
        public const string P_TimingEndAddress = "区间结束地址";
        public const string P_TimingCheckSum = "时序校验和";
        /// <summary>
        /// Only this label begins with a dollar sign, and it is a different string from
        /// P_HexCheckSum.
        /// </summary>
        public const string P_HexFileCheckSum = "$HEX文件校验和";
        public const string P_ChipType = "芯片型号";
        public const string P_ConfigWord = "配置字";
        public const string P_HexFile = "程序文件名";
        public const string P_RomSize = "ROM SIZE";
        public const string P_FixData = "填充数据";
        public const string P_DownloadType = "方式";
        public const string P_LibFuncs = "库函数地址列表";
        public const string P_MainAddress = "Main函数首地址";
        public const string P_EEPROMInfo = "EEPROM数据";
        //***Execute***
        public const string P_AReg = "A寄存器";
        public const string P_BReg = "B寄存器";
        public const string P_CurrentPC = "当前PC";
        public const string P_LastPC = "上一PC";
        public const string P_StopWatch = "StopWatch";
        //***Breakpoint***
        public const string P_PCStartAddress = "PC区间首地址";
        public const string P_PCEndAddress = "PC区间末地址";
        public const string P_BreakpointAddress = "断点地址";
        public const string P_ConditionBreakpoint = "条件断点值";
        //***Read Device***
        public const string P_ReadRamSwitch = "读RAM";
        public const string P_ReadSFRSwitch = "读SFR";
        public const string P_ReadAllRamType = "读取种类";
        public const string P_ReadAllRamState = "是否读取完毕";
        public const string P_ReadRamData = "待读寄存器数据";
        public const string P_ReadRamRange = "待读寄存器数量";
        public const string P_ReadRamAddress = "待读寄存器首地址";
        public const string P_Stack = "堆栈值";
        public const string P_ReadDataRange = "待读数据数量";
        public const string P_ReadDataAddress = "待读数据首地址";
        public const string P_ReadData = "待读数据";
        //***Write Device***
        public const string P_WriteData = "待写数据";
        public const string P_WriteDataAddress = "待写数据首地址";
        public const string P_WritePC = "PC值";
        public const string P_TrisTarget = "TRIS选择";
        public const string P_WriteValue = "待写值";
        public const string P_ReadValue = "读出值";
        public const string P_ImportDataRange = "导入数据数量";
        public const string P_ImportData = "导入数据列表";
        //***ISP***
        public const string P_CheckSpaceErrorAddr = "查空失败地址";
        public const string P_ChipData = "芯片数据";
        public const string P_ReadRomRange = "代码长度";
        public const string P_ReadRomAddress = "代码起始地址";
        public const string P_ReadRomData = "代码数据";
        public const string P_VerityType = "校验方式";
        public const string P_HexCheckSum = "程序代码校验和";
        public const string P_StartAddress = "起始地址";
        public const string P_EndAddress = "结束地址";
        public const string P_CheckSum = "校验和";

        #endregion
        #region File

        /// <summary>
        /// T_DownloadTiming and T_DownloadHex have exactly the text of F_DownloadTiming and
        /// F_DownloadHex, so string equality treats each pair as one value; T_UpdateFirmware has no
        /// F_ counterpart.
        /// </summary>
        public const string T_DownloadTiming = "时序下载";
        public const string T_UpdateFirmware = "更新固件";
        public const string T_DownloadHex = "用户程序下载";
        #endregion

        #region Type
        /// <summary>
        /// Symbol type codes run consecutively from 0x00 to 0x10, seventeen values, so any code
        /// above 0x10 matches none of them.
        /// </summary>
        public const int ST_Null = 0x00;    //无
        public const int ST_Void = 0x01;    //无
        public const int ST_Char = 0x02;    //无符号8位数
        public const int ST_Pointer = 0x03;     //指针类型
        public const int ST_Int = 0x04;     //无符号16位数
        public const int ST_Long = 0x05;    //16位数
        public const int ST_Float = 0x06;   //浮点数
        public const int ST_Double = 0x07;  //双精度数
        public const int ST_Struct = 0x08;  //结构体
        public const int ST_Union = 0x09;   //联合体
        public const int ST_Enum = 0x0a;    //枚举
        public const int ST_Bit = 0x0b; //无
        public const int ST_UChar = 0x0c;   //无符号字符型
        public const int ST_Pointer2 = 0x0d;    //指针类型2
        public const int ST_UInt = 0x0e;    //无符号整型
        public const int ST_ULong = 0x0f;   //无符号长整型
        /// <summary>
        /// ST_Array is the highest code. The base-type set that follows holds nine codes and leaves
        /// out Null, Void, both pointer kinds, Struct, Union, Enum and Array; the struct set holds
        /// only Struct and Union.
        /// </summary>
        public const int ST_Array = 0x10;   //数组类型

        /// <summary>
        /// These basic type can be process by the core directly;
        /// for long type, we need to splice them by our self.
        /// </summary>
        public static readonly int[] ST_BaseType = { ST_Char, ST_Int, ST_Long, ST_Float, ST_Double, ST_Bit, ST_UChar, ST_UInt, ST_ULong };

        /// <summary>
        /// Struct type class.
        /// </summary>
        public static readonly int[] ST_StructType = { ST_Struct, ST_Union };

        #endregion

        #region Constant
        /// <summary>
        /// A verbatim string, so each backslash is literal; it ends with a separator, so a file
        /// name can be appended directly.
        /// </summary>
        public const string K_GccPath = @"E:\Program Files\CodeBlocks\MinGW\bin\";
        public const int K_TimeOutVal = 10000;
        #endregion
    }
}
