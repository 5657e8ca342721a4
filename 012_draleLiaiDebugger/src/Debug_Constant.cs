/*
 * Holds the debugger's shared vocabulary as compile-time constants and static tables. These cover
 * probe model codes, integer status codes with their message texts, symbol type codes, the
 * target's C value ranges, and the string keys used in option and protocol dictionaries. Status
 * codes are grouped by their upper 16 bits. Two tables link them: S_DeviceErrorMap turns a raw
 * device error byte into an SD_ status, and E_ErrorMessageMap turns a status into display text.
 * The one method reads S_DeviceErrorMap and falls back to S_Fail, so its result can always be
 * looked up in E_ErrorMessageMap.
 */
namespace draleLia.iDebugger
{
    /// <summary>
    /// Every member is const or static, so the class is used only through its name and an instance
    /// would carry no state; the two dictionaries and three arrays are built once, when the type is
    /// first initialized.
    /// </summary>
    public class Debug_Constant
    {
        //Device
        public const int D_ICE = 0x00000103;
        public const int D_ICD = 0x00000200;
        public const int D_HR10M = 0x00000501;
        public const int D_ESLink2 = 0x00000603;
        public const int D_ESLink2Pro = 0x00000604;

        /// <summary>
        /// Lists the same five probe codes in decimal: 1539 = 0x603 (D_ESLink2), 1281 = 0x501
        /// (D_HR10M), 512 = 0x200 (D_ICD), 259 = 0x103 (D_ICE) and 1540 = 0x604 (D_ESLink2Pro). The
        /// literals are not tied to the constants, so a changed device code must be changed here
        /// too, or a membership test on this array stops finding it. Being static readonly fixes
        /// only the array reference; its elements can still be overwritten.
        /// </summary>
        public static readonly int[] D_SupportDevices = new int[] { 1539, 1281, 512, 259,1540 };        
        
        public const string D_LanguageName = "EVMERIA";

        /// <summary>
        /// Integer register selectors numbered 1 to 7, with 0 unused; the same numbers also appear
        /// as S_CType, S_TokenParseEnd and ST_ codes, so which set a value belongs to follows from
        /// where it is passed, not from the value itself.
        /// </summary>
        public const int D_AReg = 1;
        public const int D_BReg = 2;
        public const int D_CurrentPC = 3;
        public const int D_LastPC = 4;
        public const int D_Option = 5;
        public const int D_Tris = 6;
        public const int D_StopWatch = 7;   // 定时器

        public const int D_FrameDataSize = 1024;

        #region RETURN VALUE
        /// <summary>
        /// D_OK is 244 while S_OK is 0, so the two success values cannot be swapped in a
        /// comparison.
        /// </summary>
        public const int D_OK = 244;

        /// <summary>
        /// Symbol kind codes 1, 2, 3 and 5; 4 is not assigned among them.
        /// </summary>
        public const int S_CType = 1;
        public const int S_ASMType = 2;
        public const int S_OldCType = 3;
        public const int S_CConstPtrType = 5;

        public const int S_TokenParseEnd = 1;
        public const string S_AsmGlobalSymbol = "#GLOBAL#";

        //Status
        public const int S_OK = 0x00000000;
        /// <summary>
        /// Generic failures are the small negatives -1 to -4. Specific statuses are positive and
        /// grouped by their upper 16 bits: 0x0001 breakpoints and run control, 0x0002 values, stack
        /// and symbols, 0x0003 download and read-back verify, 0x0004 debug file, 0x0005 device
        /// (SD_). For example, S_NoMatchedPC 0x00010104 is in group 0x0001 with low half 0x0104.
        /// </summary>
        public const int S_Fail = -1;
        public const int S_NotImplement = -2;
        public const int S_NoValidDevice = -3;
        public const int S_NotSupportedDevice = -4;
        public const int S_BreakpointMatched = 0x00010100;			// 断点已存在
        public const int S_BreakpointUnmatched = 0x00010101;		// 断点不存在
        public const int S_SetBreakpointError = 0x00010102;			// 设置断点失败
        public const int S_BreakpointPoolFull = 0x00010103;			// 断点池已满
        public const int S_NoMatchedPC = 0x00010104;				// 该行无实际地址

        public const int S_ResetError = 0x00010200;					// 复位失败
        public const int S_StopError = 0x00010201;					// 停止失败
        public const int S_RunStateError = 0x00010202;				// 当前状态不允许进行该操作
        public const int S_DebugDisabled = 0x00010300;				// Debug位未使能，不能进入调试模式

        public const int S_GetStackError = 0x00020100;				// 获取堆栈信息错误
        public const int S_InvalidValue = 0x00020200;				// 无效值
        public const int S_MotifyNotSupport = 0x00020201;			// 该变量无法修改
        public const int S_InvalidSymbol = 0x00020300;                // 无效符号

        /// <summary>
        /// S_Download_Notify and S_Download_Finish, in this group, are the only group 0x0003 codes
        /// below S_BeforeProgress with no entry in E_ErrorMessageMap.
        /// </summary>
        public const int S_UserCancelled = 0x00030100;				// 用户取消操作
        public const int S_InvalidFileName = 0x00030200;            // 无效固件路径
        public const int S_Download_Notify = 0x00030300;            // 用户程序开始下载
        public const int S_Download_Finish = 0x00030301;            // 用户程序结束下载
        public const int S_TimingCheckSumError = 0x00030302;        // 时序校验和错误
        /// <summary>
        /// 0x0003ffff is the top of group 0x0003; the download and read-back codes 0x00030100 to
        /// 0x00030404 all stay below it.
        /// </summary>
        public const int S_BeforeProgress = 0x0003ffff;				// 流程进度，进入progress之前不得超过该值

        public const int S_ReadRomTargetError = 0x00030400;         // 读出校验对象异常
        public const int S_ReadRomDataError = 0x00030401;           // 读出校验数据异常
        public const int S_ReadRomAddressError = 0x00030402;        // 读出校验地址不匹配
        public const int S_ReadRomAddressOutRange = 0x00030403;     // 读出校验地址列表超出范围
        public const int S_ReadRomError = 0x00030404;               // 读出校验未通过

        public const int S_FileNotExist = 0x00040100;               // 调试文件不存在
        public const int S_FileFormatError = 0x00040101;            // 调试文件格式错误
        public const int S_FileParseError = 0x00040102;             // 调试文件解析失败

        /// <summary>
        /// 0x80070057 exceeds int.MaxValue, so the literal is a uint; unchecked lets the constant
        /// cast wrap it to the negative int -2147024809 instead of failing compilation. The value
        /// is the well-known COM HRESULT E_INVALIDARG, and it has no entry in E_ErrorMessageMap.
        /// </summary>
        public const int S_InvalidArg = unchecked((int)0x80070057);	// 参数错误

        //SDS
        public const int SD_CommandError = 0x00050000;
        public const int SD_FunctionError = 0x00050001;
        public const int SD_Busy = 0x00050002;
        public const int SD_ChipInfoError = 0x00050003;
        public const int SD_TimingError = 0x00050004;
        public const int SD_HexError = 0x00050005;
        public const int SD_UnlockError = 0x00050006;
        public const int SD_CheckSpaceError = 0x00050007;
        public const int SD_OptionProgramError = 0x00050008;
        public const int SD_OptionVerifyError = 0x00050009;
        public const int SD_EncryptError = 0x0005000A;
        public const int SD_OptionError = 0x0005000B;
        public const int SD_DownloadEEPRomError = 0x0005000C;
        public const int SD_DeviceError = 0x0005000D;
        public const int SD_EraseError = 0x0005000E;
        public const int SD_ChipIDError = 0x0005000F;
        public const int SD_ProgramError = 0x00050010;
                
        //Push
        public const int ResetCompleteCall = 0x20000000;
        public const int RunStoppedCall = 0x20000001;
        #endregion
        #region ERROR MESSAGE
        // 调用返回的错误信息
        public const string ES_UnCalculable = "无法计算表达式";
        public const string ES_Error = "错误";
        public const string ES_NotImplement = "方法未实现";
        public const string ES_NoValidDevice = "无法找到有效设备";
        public const string ES_NotSupportedDevice = "所选芯片不支持该调试设备";
        public const string ES_BreakpointMatched = "断点已存在";
        public const string ES_BreakpointUnmatched = "断点不存在";
        public const string ES_SetBreakpointError = "设置断点失败";
        public const string ES_BreakpointPoolFull = "断点数量已满";
        public const string ES_NoMatchedPC = "该行无实际地址";
        public const string ES_ResetError = "复位失败";
        public const string ES_StopError = "停止失败";
        public const string ES_RunStateError = "当前状态不允许该操作";

        public const string ES_DebugDisabled = "Debug位未使能，不能进入调试模式";

        public const string ES_GetStackError = "获取堆栈信息错误";
        public const string ES_InvalidValue = "无效值";
        public const string ES_MotifyNotSupport = "该变量无法修改";

        public const string ES_UserCancelled = "用户取消操作";
        public const string ES_InvalidFileName = "无效固件/时序文件";
        public const string ES_TimingCheckSumError = "时序校验和错误";

        public const string ES_FileNotExist = "调试文件不存在";
        public const string ES_FileFormatError = "调试文件格式错误";
        public const string ES_FileParseError = "调试文件解析失败";

        public const string ES_ReadRomTargetError = "读出校验对象异常";
        public const string ES_ReadRomDataError = "读出校验数据异常";
        public const string ES_ReadRomAddressError = "读出地址不匹配";
        public const string ES_ReadRomAddressOutRange = "读出地址超出范围";
        public const string ES_ReadRomError = "读出数据与文件不匹配";
        public const string ES_InvalidSymbol = "无效符号";



        // 调用返回的设备错误信息
        public const string ES_UnlockError = "解锁失败，请检查芯片";
        /// <summary>
        /// Reached from device byte 0xB2 through SD_DeviceError.
        /// </summary>
        public const string ES_DeviceError = "设备运行故障，请检查调试端口设置、时钟设置、复位设置等是否正确。";
        public const string ES_Busy = "设备忙";
        public const string ES_ChipIDError = "芯片ID错误";
        public const string ES_ChipInfoError = "芯片信息错误";
        public const string ES_CommandError = "命令发送失败";
        public const string ES_FunctionError = "功能码错误";
        /// <summary>
        /// Same text as ES_TimingCheckSumError, so S_TimingCheckSumError and SD_TimingError show
        /// identical messages although they are different codes.
        /// </summary>
        public const string ES_TimingError = "时序校验和错误";
        public const string ES_HexError = "Hex错误";
        public const string ES_CheckSpaceError = "查空失败";
        public const string ES_ProgramError = "编程失败";
        public const string ES_OptionProgramError = "配置字编程失败";
        public const string ES_EncryptError = "加密失败";
        public const string ES_DownloadEEPRomError = "EEPROM下载失败";
        public const string ES_EraseError = "擦除失败";
        public const string ES_OptionVerifyError = "配置字校验失败";
        public const string ES_OptionError = "配置字校验和错误";

        public const string ES_UpdateChipinfo = "时序相同，更新芯片信息";
        /// <summary>
        /// Symbol type codes 0 to 15 cover the assembler label, scalars, pointers and aggregates;
        /// ST_Array stands apart at 48.
        /// </summary>
        public const int ST_AsmLabel = 0;
        public const int ST_Void = 1;
        public const int ST_Char = 2;
        public const int ST_Pointer = 3;
        public const int ST_Int = 4;
        public const int ST_Long = 5;
        public const int ST_Float = 6;
        public const int ST_Double = 7;
        public const int ST_Struct = 8;
        public const int ST_Union = 9;
        public const int ST_Enum = 10;
        public const int ST_SBit = 11;
        public const int ST_UChar = 12;
        public const int ST_Pointer2 = 13;
        public const int ST_UInt = 14;
        public const int ST_ULong = 15;
        /// <summary>
        /// 48 is 0x30, outside the 0 to 15 run of the other ST_ codes, and is in neither
        /// ST_BaseType nor ST_StructType.
        /// </summary>
        public const int ST_Array = 48;

        // The debug (IDB) file, as DebugInfo reads it.
        public const int DEBUG_ID = 0x12344321;         // magic number at offset 0
        public const int OLD_VERSION = 1;               // file version with 4-byte floats and SPB-relative locals
        public const int MEMMODEL16BIT = 1;             // PtrLength of the 16-bit memory model: 1-byte pointers
        public const int BUCKET_TYPE_MODULE = -1;       // Bucket.ID of the program-wide scope (global symbols)
        public const int BUCKET_TYPE_FILE = -2;         // Bucket.ID of a file scope (static globals)
        /// <summary>
        /// Disassembly.RETIA when the instruction template names no RETIA: constants then cannot
        /// be checked against the RETIA opcode that stores them in ROM.
        /// </summary>
        public const int ARCH_INCORRECT_RETIA = -1;

        // Value ranges of the target's C types (char 8, int 16, long 32 bits).
        public const int CHAR_MIN = -128;
        public const int CHAR_MAX = 127;
        public const int UCHAR_MAX = 255;
        /// <summary>
        /// Both follow from a 16-bit int: -2^15 = -32768 and 2^16 - 1 = 65535.
        /// </summary>
        public const int INT_MIN = -32768;
        public const int UINT_MAX = 65535;
        /// <summary>
        /// The 32-bit long limits reuse the .NET int and uint bounds, -2147483648 and 4294967295;
        /// ULONG_MAX is typed uint because that value does not fit in int.
        /// </summary>
        public const int LONG_MIN = int.MinValue;
        public const uint ULONG_MAX = uint.MaxValue;
        #endregion
        #region Method ReturnKey
        //存放IChip基类方法返回值中用到的key
        //底层Dll设置类型的key
        public const string M_InstBits = "InstBits";
        public const string M_ChipInfo = "ChipInfo";
        public const string M_ChipRomSize = "RomSize";
        public const string M_ChipRamSize = "RamSize";
        public const string M_TimingFile = "TimingFile";
        public const string M_TimingAddress = "TimingAddress";
        public const string M_TimingStartAddr = "TimingStartAddress";
        public const string M_TimingEndAddr = "TimingEndAddress";
        public const string M_FirmwareFile = "FirmwareFile";                //固件文件路径
        public const string M_FirmVersion = "FirmVersion";
        public const string M_ConfigWord = "ConfigWord";                    //配置字
        public const string M_ConditionBreakpoint = "ConditionBreakpoint";  //条件断点
        public const string M_DebugInterrupt = "DebugInterrupt";            //DEBUG调试切换用户中断开关
        public const string M_VerifyAfterDownload = "VerifyAfterDownload";
        public const string M_EEPAddr = "EEPRomAddr";   //eeprom起始地址
        public const string M_EEPSize = "EEPRomSize";   //eeprom长度
        public const string M_EEPType = "EEPRomType";   //eeprom是1还是2区
        public const string M_BreakpointCount = "BreakpointCount";          //断点容量
        public const string M_IDBFile = "IDBFile";                          //IDB文件路径
        public const string M_HexFile = "HexFile";                          //Hex文件路径
        public const string M_Processor = "Processor";                      //是否为OCD
        public const string M_ProcessFile = "ProcessFile";                  //ProcessFile路径
        public const string M_PtrLength = "PtrLength";                      //指针长度，适用OCD模式
        public const string M_DebugBit = "DebugBit";
        public const string M_SFRRange = "SFRRange";
        public const string M_OperationSetting = "OperationSetting";
        public const string M_SkipDownloadHex = "SkipDownloadHex";
        public const string M_MemoryCallback = "MemoryCallback";
        public const string M_DeviceVoltage = "DeviceVoltage";
        public const string M_ProgressCallback = "ProgressCallback";

        //运行库实参中head部分的key，底层dll中无需设置
        public const string M_ChipName = "ChipName";
        #endregion

        #region Function KEY
        // 下载阶段用到的Dictionary-Key
        public const string F_Function = "功能码";

        /// <summary>
        /// Function keys are matched by text, and two of them have the same text as T_ constants.
        /// F_DownloadTiming equals T_DownloadTiming, and F_DownloadHex equals T_DownloadHex, so a
        /// string-keyed dictionary or an equality test cannot tell either pair apart.
        /// </summary>
        public const string F_ClaspHand = "PC端与设备握手";
        public const string F_ReadChipInfo = "读芯片信息";

        //新加功能码
        public const string F_DownloadChipInfo = "芯片信息下载";
        public const string F_SetVoltage = "仿真电压设置";
        public const string F_GetVoltage = "仿真电压读取";
        public const string F_OperationSetting = "操作设置";
        public const string F_DownloadTimingStart = "时序下载开始";
        public const string F_DownloadTiming = "时序下载";
        public const string F_DownloadTimingFinish = "时序下载完毕";
        public const string F_SelectChipType = "芯片型号选择";

        public const string F_DownloadConfigWord = "配置字下载";
        public const string F_DownloadHex = "用户程序下载";
        public const string F_DownloadHexFinish = "用户程序下载完毕";

        public const string F_DownloadLibFuncs = "发送库函数PC地址段";
        public const string F_DownloadMainFunc = "发送main首地址";
        public const string F_DownloadEEPROM = "下载EEPROM数据";

        public const string F_Reset = "复位";
        public const string F_Run = "全速运行";
        public const string F_ASMStepIn = "汇编单步";
        public const string F_ASMStepOver = "汇编步越";
        public const string F_Stop = "停止";
        public const string F_CStepIn = "C单步";
        public const string F_CStepOver = "C步越";
        public const string F_StepOut = "步出";
        public const string F_SetPCBreakpoint = "设置PC断点";
        public const string F_DeletePCBreakpoint = "清除PC断点";
        public const string F_ClearPCBreakpoints = "清除全部PC断点";
        public const string F_SetConditionBreakpoint = "设置条件断点";
        public const string F_ClearConditionBreakpoint = "清除条件断点";
        public const string F_ClearAllConditionBreakpoint = "清除全部条件断点";

        /// <summary>
        /// The read group pairs with the P_Read* data keys further down; for instance, a
        /// ram-segment read carries P_ReadRamAddress and P_ReadRamRange.
        /// </summary>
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

        public const string F_WriteRam = "写寄存器数据";
        public const string F_WritePC = "修改PC值";
        public const string F_WriteTris = "写TRIS寄存器";
        public const string F_WriteOption = "写OPTION寄存器";
        public const string F_WriteEEPROM = "写EEPROM寄存器";
        public const string F_WriteDataStack = "写数据堆栈";
        public const string F_WriteExtendedRam = "写扩展寄存器";
        public const string F_ImportRam = "导入寄存器数据";

        //数据交互流程消息
        public const string F_Erase = "擦除";
        /// <summary>
        /// Process messages share text with no other constant here, unlike the two F_/T_ pairs.
        /// </summary>
        public const string F_CheckSpace = "查空";
        public const string F_ReadRom = "读出";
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
        #region Data KEY
        // 下载阶段用到的Dictionary-Key
        public const string P_State = "设备状态";                        //所有功能码都要用到，确认数据是否不为空，且将写入写出次序与读入一致
        public const string P_Continue = "继续";
        //握手数据设备状态同上
        public const string P_CommType = "通信方式";
        public const string P_FirmwareVer = "固件版本";                   //读芯片信息，设置支持寄存器集所需参数
        public const string P_HardwareVer = "硬件版本";
        public const string P_FpgaVer = "FPGA版本";
        public const string P_ChipInfo = "芯片信息";
        public const string P_ChipInfoLength = "芯片信息长度";
        public const string P_Voltage = "电压";
        public const string P_OperationArea = "区域设置";
        public const string P_TimingFile = "时序文件名";
        public const string P_TimingStartAddress = "区间开始地址";
        public const string P_TimingEndAddress = "区间结束地址";
        public const string P_TimingCheckSum = "时序校验和";
        /// <summary>
        /// The leading $ is part of the key text, so every lookup must include it.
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
        public const string P_EEPROMStart = "EEPROM起始地址";
        public const string P_EEPROMEnd = "EEPROM结束地址";

        /// <summary>
        /// These keys correspond by name to the integer selectors D_AReg, D_BReg, D_CurrentPC,
        /// D_LastPC and D_StopWatch, but are strings used as dictionary keys, not numbers.
        /// </summary>
        public const string P_AReg = "A寄存器";
        public const string P_BReg = "B寄存器";
        public const string P_CurrentPC = "当前PC";
        public const string P_LastPC = "上一PC";
        public const string P_StopWatch = "StopWatch";
        public const string P_PCStartAddress = "PC区间首地址";
        public const string P_PCEndAddress = "PC区间末地址";
        public const string P_BreakpointAddress = "断点地址";
        public const string P_ConditionBreakpoint = "条件断点值";
        public const string P_ReadRamSwitch = "读RAM";                           //读全部数据时选读RAM或SFR
        public const string P_ReadSFRSwitch = "读SFR";
        public const string P_ReadAllRamType = "读取种类";                      //读全部数据时判断返回的数据是RAM或SFR
        /// <summary>
        /// P_ReadAllRamType and P_ReadAllRamState are separate keys, so a whole-memory read can
        /// report what it returned and whether more remains.
        /// </summary>
        public const string P_ReadAllRamState = "是否读取完毕";                 //读全部数据时判断是否需要再读
        public const string P_ReadRamData = "待读寄存器数据";                 //寄存器段
        public const string P_ReadRamRange = "待读寄存器数量";
        public const string P_ReadRamAddress = "待读寄存器首地址";
        public const string P_Stack = "堆栈值";                                  //读全部堆栈时使用，可变长度  
        public const string P_ReadDataRange = "待读数据数量";                   //数据读取
        public const string P_ReadDataAddress = "待读数据首地址";
        public const string P_ReadData = "待读数据";
        public const string P_WriteData = "待写数据";                           //数据写入
        public const string P_WriteDataRange = "待写数据数量";
        public const string P_WriteDataAddress = "待写数据首地址";
        public const string P_WritePC = "PC值";
        public const string P_TrisTarget = "TRIS选择";
        public const string P_WriteValue = "待写值";
        public const string P_ReadValue = "读出值";
        public const string P_ImportDataRange = "导入数据数量";
        public const string P_ImportData = "导入数据列表";
        //查空
        public const string P_CheckSpaceErrorAddr = "查空失败地址";
        //读出
        public const string P_ChipData = "芯片数据";
        public const string P_ReadRomRange = "代码长度";
        public const string P_ReadRomAddress = "代码起始地址";
        public const string P_ReadRomData = "代码数据";
        public const string P_VerityType = "校验方式";
        public const string P_HexCheckSum = "程序代码校验和";
        public const string P_StartAddress = "起始地址";
        public const string P_EndAddress = "结束地址";
        public const string P_CheckSum = "校验和";
        public const string P_ReadRomState = "读出状态";
        #endregion
        #region 常量
        //流程类型
        public const string T_DownloadTiming = "时序下载";
        public const string T_UpdateFirmware = "更新固件";
        /// <summary>
        /// Same text as F_DownloadHex, so the flow type and the function key are equal strings.
        /// </summary>
        public const string T_DownloadHex = "用户程序下载";
        public const string T_DownloadEEPRom = "EEPRom数据下载";
        public const string T_ReadAndCheck = "读出校验";
        #endregion
        /// <summary>
        /// Keys are raw device error bytes from 0xA0 to 0xB9, and several share a result: 0xA0 and
        /// 0xA3 give SD_CommandError, while 0xA7, 0xA8 and 0xB0 all give SD_HexError. 0xA1 and 0xB4
        /// through 0xB8 have no entry, so ConvertDeviceErrorToDebuggerError returns S_Fail for
        /// them. A repeated key here would make the initializer's Add throw when the type is first
        /// initialized.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<int, int> S_DeviceErrorMap = new System.Collections.Generic.Dictionary<int, int>()
        {
            {0xA0,SD_CommandError},
            {0xA2,SD_FunctionError},
            {0xA3,SD_CommandError},
            {0xA4,SD_Busy},
            {0xA5,SD_ChipInfoError},//芯片信息有问题
            {0xA6,SD_TimingError},//时序有问题！
            {0xA7,SD_HexError},//程序区错误
            {0xA8,SD_HexError},//EEPROM
            {0xA9,SD_UnlockError},//解锁失败，请检查芯片是否为ICEPM
            {0xAA,SD_CheckSpaceError},//查空失败
            {0xAB,SD_ProgramError},//编程失败
            {0xAC,SD_OptionProgramError},//配置字编程失败
            {0xAD,SD_OptionVerifyError},//配置字校验失败！
            {0xAE,SD_EncryptError},//加密失败，请检查芯片是否为ICEPM
            {0xAF,SD_OptionError},//配置字校验失败
            {0xB0,SD_HexError},//读出校验失败！
            {0xB1,SD_DownloadEEPRomError},//eeprom下载失败！
            {0xB2,SD_DeviceError},//设备运行故障
		    {0xB3,SD_EraseError},
            {0xB9,SD_ChipIDError}
        };
        /// <summary>
        /// Has an entry for S_Fail, every SD_ code and every S_ failure code. It has none for S_OK,
        /// D_OK, S_Download_Notify, S_Download_Finish, S_BeforeProgress, S_InvalidArg or the push
        /// codes; reading one of those through the indexer throws KeyNotFoundException, so an
        /// arbitrary code needs ContainsKey or TryGetValue. For example, device byte 0xA6 converts
        /// to SD_TimingError 0x00050004, whose entry here is ES_TimingError.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<int, string> E_ErrorMessageMap = new System.Collections.Generic.Dictionary<int, string>()
        {
            {S_Fail,ES_Error},
            {S_NotImplement,ES_NotImplement},
            {S_NoValidDevice,ES_NoValidDevice},
            {S_NotSupportedDevice,ES_NotSupportedDevice},
            {S_BreakpointMatched,ES_BreakpointMatched},
            {S_BreakpointUnmatched,ES_BreakpointUnmatched},
            {S_SetBreakpointError,ES_SetBreakpointError},
            {S_BreakpointPoolFull,ES_BreakpointPoolFull},
            {S_NoMatchedPC,ES_NoMatchedPC},
            {S_ResetError,ES_ResetError},
            {S_StopError,ES_StopError},
            {S_RunStateError,ES_RunStateError},
            {S_DebugDisabled,ES_DebugDisabled},
            {S_GetStackError,ES_GetStackError},
            {S_InvalidValue,ES_InvalidValue},
            {S_MotifyNotSupport,ES_MotifyNotSupport},
            {S_UserCancelled,ES_UserCancelled},
            {S_InvalidFileName,ES_InvalidFileName},
            {S_TimingCheckSumError,ES_TimingCheckSumError},
            {S_FileNotExist,ES_FileNotExist},
            {S_FileFormatError,ES_FileFormatError},
            {S_FileParseError,ES_FileParseError},
            {S_ReadRomTargetError,ES_ReadRomTargetError},//读出校验对象异常
            {S_ReadRomDataError,ES_ReadRomDataError},
            {S_ReadRomAddressError,ES_ReadRomAddressError},
            {S_ReadRomAddressOutRange,ES_ReadRomAddressOutRange},
            {S_ReadRomError,ES_ReadRomError},
            {S_InvalidSymbol,ES_InvalidSymbol},
            {SD_UnlockError,ES_UnlockError},
            {SD_DeviceError,ES_DeviceError},
            {SD_Busy,ES_Busy},
            {SD_ChipIDError,ES_ChipIDError},//芯片ID错误
            {SD_ChipInfoError,ES_ChipInfoError},
            {SD_CommandError,ES_CommandError},
            {SD_FunctionError,ES_FunctionError},
            {SD_TimingError,ES_TimingError},
            {SD_HexError,ES_HexError},
            {SD_CheckSpaceError,ES_CheckSpaceError},//查空失败
            {SD_ProgramError,ES_ProgramError},//编程失败
            {SD_OptionProgramError,ES_OptionProgramError},
            {SD_EncryptError,ES_EncryptError},
            {SD_DownloadEEPRomError,ES_DownloadEEPRomError},
            {SD_EraseError,ES_EraseError},
            {SD_OptionVerifyError,ES_OptionVerifyError},
            {SD_OptionError,ES_OptionError},

        };
        //构建有符号类型
        public static readonly int[] ST_BaseType = new int[] { ST_Char, ST_Int, ST_Long, ST_Float, ST_Double, ST_SBit ,ST_UChar, ST_UInt,ST_ULong,ST_Enum};
        /// <summary>
        /// ST_StructType holds the two aggregate codes. ST_BaseType above holds nine scalar codes
        /// plus ST_Enum. Together the two arrays leave out ST_AsmLabel, ST_Void, ST_Pointer,
        /// ST_Pointer2 and ST_Array.
        /// </summary>
        public static readonly int[] ST_StructType = new int[] { ST_Struct, ST_Union };
        /// <summary>
        /// Looks up a raw device error byte in S_DeviceErrorMap and returns the mapped SD_ status,
        /// or S_Fail (-1) for any byte without an entry. For example, 0xA9 returns SD_UnlockError
        /// 0x00050006, while 0xB5 returns -1. Either way, the result has an entry in
        /// E_ErrorMessageMap.
        /// </summary>
        public static int ConvertDeviceErrorToDebuggerError(int device_error)
        {
            // ContainsKey guards the indexer, which would throw KeyNotFoundException for an
            // unmapped byte.
            if (S_DeviceErrorMap.ContainsKey(device_error))
            {
                return S_DeviceErrorMap[device_error];
            }
            else
            {
                // S_Fail maps to the generic ES_Error text, so an unmapped byte still yields a
                // displayable message.
                return Debug_Constant.S_Fail;
            }
        }
    }
}
