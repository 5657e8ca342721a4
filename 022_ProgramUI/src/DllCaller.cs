/*
 * Declares the managed side of one native library. Each static extern forwards a single call into
 * the DLL named below using the Cdecl convention and hands back its int result unchanged.
 * Devie_Define collects the integer codes named as return codes, setting IDs and callback IDs.
 * DllCaller has no fields, so anything that lasts between calls is kept by the library. Data
 * crosses in three ways: strings marshaled as ANSI, byte or int arrays passed as pointers with a
 * separate length, and out or ref integers written back by the library. Notifications return
 * through Delegate_OnNotifyMsg once it is registered with SetNotifyCallback.
 */
using System;
using System.Text;
using System.Text;
using System.Runtime.InteropServices;
namespace ProgramUI
{
    /// <summary>
    /// Every shown member is either static or const, so no instance of this class is ever needed.
    /// </summary>
    class DllCaller
    {
        /// <summary>
        /// Every import names this file. It is located through the normal DLL search when the first
        /// import is called, and if it is absent a DllNotFoundException surfaces at that call.
        /// </summary>
        const string strDllName = "HRDebugger.dll";

        /// <summary>
        /// Holds only const ints, grouped by numeric range. The ranges are: general status at 0, 1
        /// and below zero; communication codes from 0x00010001; emulator state codes from
        /// 0x00010101; further blocks from 0x00020001 and 0x00030001; then setting IDs and callback
        /// IDs. Success has two values, DGC_OK at 0 and DGC_OK_EX at 1, so a success test has to
        /// accept both. DGC_NULl also equals 0, so it cannot be told apart from DGC_OK.
        /// </summary>
        public class Devie_Define
        {
            //---------------------------返回码-----------------------------
            public const int DGC_NULl = 0;
            /// <summary>OK, new extension firmware<br/></summary>
            public const int DGC_OK_EX = 1;
            /// <summary>OK，firmware is ok<br/></summary>
            public const int DGC_OK = 0;

            /// <summary>
            /// The DTC values use a high byte for the group and a low byte for the variant, for
            /// example 0x0100 with 0x0101 and 0x0200 with 0x0201.
            /// </summary>
            public const int DTC_ICD_TYPE = 0x0100;
            /// <summary>
            /// Equal to DTC_PROTOCOL_10M (0x0500). A switch cannot list both as case labels, and a
            /// comparison cannot tell them apart.
            /// </summary>
            public const int DTC_10M_VX = 0x0500;
            public const int DTC_10M_V1 = 0x0501;
            /// <summary>
            /// DTC_ERROR and UNKNOW sit in their own 0x0F00 range, apart from every other DTC
            /// group.
            /// </summary>
            public const int DTC_ERROR = 0x0F01;
            public const int UNKNOW = 0x0F02;
            public const int DTC_COM_V1 = 0x0101;
            public const int DTC_USB = 0x0201;
            public const int DTC_PROTOCOL_V2 = 0x0200;
            public const int DTC_PROToCOL_V3 = 0x0300;
            public const int DTC_PROTOCOL_10M = 0x0500;

            /// <summary>失败<br/></summary>
            public const int DGC_FAILD = -1;
            /// <summary>不支持<br/></summary>
            public const int DGC_NONSUPPORT = -2;
            /// <summary>频率过高<br/></summary>
            public const int DGC_SLOPOVER = -3;
            /// <summary>器件无效<br/></summary>
            public const int DGC_INVALIDDEVICE = -4;
            /// <summary>参数无效<br/></summary>
            public const int DGC_INVALIDPARAM = -5;
            /// <summary>DSP代码错误<br/></summary>
            public const int DGC_PROGRAMBUG = -6;
            /// <summary>行号无效<br/></summary>
            public const int DGC_INVALIDLINENO = -7;
            /// <summary>PC值无效<br/></summary>
            public const int DGC_INVALIDPCVALUE = -8;
            /// <summary>超时<br/></summary>
            public const int DGC_TIMEOUT = -9;
            /// <summary>已重复<br/></summary>
            public const int DGC_REPEAT = -10;
            /// <summary>未结束<br/></summary>
            public const int DGC_UNFINISHED = -11;
            /// <summary>寄存器无效<br/></summary>
            public const int DGC_INVALIDREGID = -12;
            /// <summary>文件名无效<br/></summary>
            public const int DGC_INVALIDFILENAME = -13;
            /// <summary>变量无效<br/></summary>
            public const int DGC_INVALIDVARIABLE = -14;
            /// <summary>变量ID无效<br/></summary>
            public const int DGC_VARID = -15;
            /// <summary>时序未下载<br/></summary>
            public const int DGC_TIMINGISDOWN = -16;
            /// <summary>地址无效<br/></summary>
            public const int DGC_INVALIDADDR = -17;
            /// <summary>HEX校验和无效<br/></summary>
            public const int DGC_INVALIDHEXCHECKSUM = -18;
            /// <summary>忙碌<br/></summary>
            public const int DGC_ISBUSYNESS = -19;
            /// <summary>函数名称无效<br/></summary>
            public const int DGC_INVALIDFUNCNAME = -20;
            /// <summary>解码报文错误<br/></summary>
            public const int DGC_DECODEMSGERROR = -21;
            /// <summary>固件程序错误<br/></summary>
            public const int DGC_FIRMWAREBUG = -22;
            /// <summary>暂时没有使用<br/></summary>
            public const int DGC_HEXADDRERR = -23;
            //---------------------------返回码        END-----------------------------
            //---------------------------通讯时的返回码-----------------------------
            /// <summary>还没有选择转换协议<br/></summary>        
            public const int DGC_NOPROTOCOL = unchecked((int)0x00010001);
            /// <summary>没有选择传输方式<br/></summary>          
            public const int DGC_NOTRANSFER = unchecked((int)0x00010002);
            /// <summary>还没有连接<br/></summary>                
            public const int DGC_NOCONNECT = unchecked((int)0x00010003);
            /// <summary>读写忙碌<br/></summary>                  
            public const int DGC_BUSYNESS = unchecked((int)0x00010004);
            /// <summary>无效的hex文件<br/></summary>              
            public const int DGC_INVALIDHEXFILE = unchecked((int)0x00010005);
            /// <summary>无效的局部变量<br/></summary>             
            public const int DGC_INVALIDLOCALVAR = unchecked((int)0x00010006);
            /// <summary>下传固件不是最新版本<br/></summary>        
            public const int DGC_FIRMWAREVERSIONERR = unchecked((int)0x00010007);
            /// <summary>下传fpga固件不是最新版本<br/></summary>   
            public const int DGC_TIMINGVERSIONERR = unchecked((int)0x00010008);
            /// <summary>bin地址为空 <br/></summary>               
            public const int DGC_NULLHEXDATA = unchecked((int)0x00010009);
            /// <summary>打开进程失败 <br/></summary>              
            public const int DGC_OPENPROCESSFAILD = unchecked((int)0x0001000A);
            /// <summary>结束进程失败 <br/></summary>              
            public const int DGC_KILLPROCESSFAILD = unchecked((int)0x0001000B);
            /// <summary>无效的断点地址 <br/></summary>            
            public const int DGC_INVALIDHEXADDR = unchecked((int)0x0001000C);
            /// <summary>无效的堆栈 <br/></summary>                
            public const int DGC_INVALIDSTACK = unchecked((int)0x0001000D);
            /// <summary>断点地址重复 <br/></summary>              
            public const int DGC_BREAKPCREPEAT = unchecked((int)0x0001000E);
            /// <summary>设备类型错误 <br/></summary>              
            public const int DGC_DEVICETYPEERROR = unchecked((int)0x0001000F);
            /// <summary>设备类型过低 <br/></summary>              
            public const int DGC_DEVICETYPLOW = unchecked((int)0x00010010);
            /// <summary>设备类型过高 <br/></summary>              
            public const int DGC_DEVICETYPHIGH = unchecked((int)0x00010011);
            //---------------------------设备返回码     END -----------------------------

            //---------------------------仿真器状态定义 --------------------------
            /// <summary>无效的设备状态 <br/></summary>
            public const int DGC_INVALIDDEVICESTATE = unchecked((int)0x00010101);
            /// <summary>无效的返回数据<br/></summary> 
            public const int DGC_INVALIDRETURNDATA = unchecked((int)0x00010102);

            /// <summary>
            /// These two start a 0x0003xxxx range. Like the groups above, it is a range prefix plus
            /// a running low number. The unchecked cast would let a hex literal above int.MaxValue
            /// compile, but every value here fits in an int, so each keeps its number.
            /// </summary>
            public const int DGC_NOMAINADDR = unchecked((int)0x00030001);
            public const int DGC_NOLIBFUNC = unchecked((int)0x00030002);
            //---------------------------HR仿真器状态定义   END-------------------------
            //---------------------------Hyrel主命令返回的错误信息定义------------------------
            /// <summary>数据帧错误<br/></summary>               
            public const int DRS_INVALIDFRAME = unchecked((int)0x00020001);
            /// <summary>传送命令时发生了两次返回<br/></summary> 
            public const int DRS_INVALIDVEID = unchecked((int)0x00020002);
            /// <summary>无效的命令，没在定义中<br/></summary>   
            public const int DRS_INVALICTRLID = unchecked((int)0x00020003);
            /// <summary>frame中checksum错误<br/></summary>     
            public const int DRS_INVALICHECKSUM = unchecked((int)0x00020004);
            /// <summary>表示没有lock成功<br/></summary>         
            public const int DRS_INVALIDVEBUSY = unchecked((int)0x00020005);
            /// <summary>芯片信息错误<br/></summary>             
            public const int DRS_INVALICHIPINFO = unchecked((int)0x00020006);
            /// <summary>data中checksum错误<br/></summary>       
            public const int DRS_INVALIDATACHECKSUM = unchecked((int)0x00020007);
            ///  <summary>无效的目标芯片地址<br/></summary>      
            public const int DRS_INVALIADDR = unchecked((int)0x00020008);
            /// <summary>小端地址<br/></summary>                 
            public const int DRS_INVALIDATALEN = unchecked((int)0x00020009);
            /// <summary>芯片擦除错误<br/></summary>             
            public const int DRS_INVALIERASE = unchecked((int)0x0002000A);
            /// <summary>校验错误，bin不是全0xff<br/></summary>  
            public const int DRS_INVALICHECKZERO = unchecked((int)0x0002000B);
            /// <summary>编程错误<br/></summary>                
            public const int DRS_INVALIPROGRAM = unchecked((int)0x0002000C);
            /// <summary>配置字节错误，不是0xff<br/></summary>   
            public const int DRS_INVALICONFIG = unchecked((int)0x0002000D);
            /// <summary>配置字节校验错误<br/></summary>        
            public const int DRS_INVALICONFIGCHECK = unchecked((int)0x0002000E);
            /// <summary>加密字节错误<br/></summary>            
            public const int DRS_INVALIENCRYPT = unchecked((int)0x0002000F);
            /// <summary>hex文件 校验错<br/></summary>          
            public const int DRS_INVALIHEXCHECKSUM = unchecked((int)0x00020010);
            /// <summary>配置字节校验错误<br/></summary>         
            public const int DRS_INVALICONFIGCHECKSUM = unchecked((int)0x00020011);
            /// <summary>Eeprom出错<br/></summary>               
            public const int DRS_INVALIEEPROM = unchecked((int)0x00020012);
            /// <summary>操作器件的命令错误<br/></summary>      
            public const int DRS_INVALICHIPCTRL = unchecked((int)0x00020013);
            /// <summary>无误差（错误码）<br/></summary>         
            public const int DRS_OK = unchecked((int)0x00020014);
            /// <summary>擦除失败<br/></summary>                
            public const int DRS_ERASEFAILD = unchecked((int)0x00020015);
            /// <summary>检测硬件连接错误 <br/></summary>        
            public const int DRS_TESTHEADWARE = unchecked((int)0x00020021);
            /// <summary>加密ID错误(错误码)<br/></summary>       
            public const int DRS_ENCAPSIDATE = unchecked((int)0x00020022);
            /// <summary>硬件编号错误<br/></summary>             
            public const int DRS_SERIALNUMBER = unchecked((int)0x00020023);
            /// <summary>芯片升压错误(工作电源升压超时)<br/></summary>
            public const int DRS_PROGRAMVOLTAGE = unchecked((int)0x00020024);
            /// <summary>芯片缝合错误(工作电源噪声过大)<br/></summary>
            public const int DRS_STITCHCHECK = unchecked((int)0x00020025);
            /// <summary>芯片ID错误<br/></summary>              
            public const int DRS_CHIPIDERROR = unchecked((int)0x00020026);
            /// <summary>芯片配置错误<br/></summary>             
            public const int DRS_CONFIGERROR = unchecked((int)0x00020027);
            /// <summary>芯片进入编程模式错误<br/></summary>     
            public const int DRS_ENTERMODE = unchecked((int)0x00020028);
            /// <summary>芯片正在使用 <br/></summary>            
            public const int DRS_READUSEBUF = unchecked((int)0x00020029);
            /// <summary>芯片数据写保护 <br/></summary>          
            public const int DRS_WRITEUSEBUF = unchecked((int)0x0002002A);
            /// <summary>核对失败<br/></summary>                 
            public const int DRS_CHECKERROR = unchecked((int)0x0002002B);
            /// <summary>EEprom核对失败<br/></summary>           
            public const int DRS_EEPROMCHECKERR = unchecked((int)0x0002002C);
            /// <summary>模拟电压电流过流错误<br/></summary>    
            public const int DRS_SIMULATEVTERR = unchecked((int)0x0002002D);
            /// <summary>芯片已损坏<br/></summary>              
            public const int DRS_CHIPDESTROYED = unchecked((int)0x0002002E);
            /// <summary>编程电压电流过流错误<br/></summary>     
            public const int DRS_PROGRAMVTERR = unchecked((int)0x0002002F);
            //---------------------------Hyrel主命令返回的错误信息定义    END------------
            //---------------------------Comm设置ID----------------------------
            /// <summary>读取设备型号<br/>
            ///    char*  [in]型号字符串<br/> 
            /// </summary>
            public const int DSID_DEVICETYPE = 0x0001;
            /// <summary>通讯方式<br/>
            ///     1:UART  2:USB<br/>  
            ///     int* [out]<br/>
            /// </summary>        
            public const int DSID_TRANSFERMODE = 0x0002;
            /// <summary>通讯附加信息<br/>
            /// outparam == NULL ,inparam  == 波特率(Uart)<br/>
            /// when (*outparam == 1 )<br/>通讯地址(rs485)<br/>
            /// </summary>        
            public const int DSID_MODEVALUE = 0x0003;

            /// <summary>
            /// Sits in the 0x01xx range with the version IDs after it, while the first three
            /// setting IDs use 0x00xx. IDs from different groups can share a value: this one and
            /// DTC_COM_V1 are both 0x0101. A number therefore only has meaning together with the
            /// call it came from.
            /// </summary>
            public const int DSID_TRANSFERMODEEX = 0x0101;

            /// <summary>固件版本号<br/>
            ///     char*  [out]固件版本字符串<br/>
            /// </summary>
            public const int DSID_FIRMWAREVERSION = 0x0102;
            /// <summary>硬件版本号<br/>
            ///     void*  [out]硬件版本<br/>
            /// </summary>
            public const int DSID_HARDWAREVERSION = 0x0103;
            /// <summary>FPGA版本号<br/>
            ///     char*  [out]Fpga版本字符串<br/> 
            /// </summary>
            public const int DSID_FPGAVERSION = 0x0104;

            public const int DSID_ICEVERSION = 0x0105;

            //---------------------------设置状态值定义---------------------------
            public const int DSWS_MSGCALLBACK = 0x0201;
            //---------------------------获取状态值定义---------------------------	
            /// <summary>//返回 Zalnotra 命令报文填充的通用数值<br/>
            ///     值为指针<br/>
            ///     int*  [out]<br/>
            /// </summary>        
            public const int DSTS_POINTER = 0x0301;
            /// <summary>返回 Zalnotra 命令报文常量值<br/>
            ///     值为指针<br/>
            ///     const int*  [out]<br/> 
            /// </summary>
            public const int DSTS_CONSTPOINTER = 0x0302;
            /// <summary>//返回芯片的烧写区EEprom 的存放地址<br/>
            ///     值为指针<br/>
            ///     unsigned int*  [out]<br/>
            /// </summary>        
            public const int DSID_EPPROMADDR = 0x0401;

            /// <summary>
            /// DSID_HEXDEFAULTVALUE and DSID_HEXALIGNEDBOUND fill 0x0402 and 0x0403, between
            /// DSID_EPPROMADDR and DSID_ROMMAXSIZE. The 0x04xx run continues up to DSID_EEPROMSIZE
            /// at 0x0409.
            /// </summary>
            public const int DSID_HEXDEFAULTVALUE = 0x0402;
            public const int DSID_HEXALIGNEDBOUND = 0x0403;

            /// <summary>返回芯片的FLASH,Factory最大长度<br/>
            ///     值为指针<br/>
            ///     unsigned int*  [out]<br/> 
            /// </summary>
            public const int DSID_ROMMAXSIZE = 0x0404;

            /// <summary>返回芯片的SRAM最大长度<br/>
            ///     值为指针<br/>
            ///     unsigned int*  [out]<br/> 
            /// </summary>
            public const int DSID_RAMMAXSIZE = 0x0405;

            /// <summary>返回芯片的起始地址<br/>
            ///     值为指针<br/>
            ///     unsigned int*  [out]<br/> 
            /// </summary>
            public const int DSID_HEXBEGINADDR = 0X0406;
            /// <summary>返回一次加载HEX数据的最大值<br/>
            ///     值为指针<br/>
            ///     unsigned int*  [out]<br/> 
            /// </summary>
            public const int DSID_HEXBLOCKSIZE = 0x0407;
            /// <summary>返回一次绑定RandId数据的最大值<br/>
            ///     值为指针<br/>
            ///     unsigned int*  [out]<br/> 
            /// </summary>
            public const int DSID_HEXFILLSIZE = 0x0408;

            public const int DSID_EEPROMSIZE = 0x0409;

            /// <summary>获取CPU当前的中断状态<br/>
            ///     值为指针<br/>
            ///     unsigned int*  [out]<br/> 
            /// </summary>
            public const int DSID_INTERRUPTSTATE = 0x0501;
            /// <summary>获取ITP包括的地址空间的起始地址<br/>
            ///     值为指针<br/>
            ///     unsigned int*  [out]<br/> 
            /// </summary>
            public const int DSID_ITP_BEG_ADR = 0x0502;
            /// <summary>获取ITP包括的地址空间的结束地址<br/>
            ///     值为指针<br/>
            ///     unsigned int*  [out]<br/> 
            /// </summary>
            public const int DSID_ITP_END_ADR = 0x0503;
            //------------------------------------==Callback ID ==------------------------------------------------------------
            /// <summary>擦除回调命令  </summary>
            public const int CPN_SD_Error = 0x1001;

            /// <summary>
            /// In the 0x1000 group and in the 0x5000 through 0xC000 groups, the last digit gives
            /// the kind: 1 for Error, 2 for Notify and 3 for Finished. The 0x2000 to 0x4000 entries
            /// do not follow that naming.
            /// </summary>
            public const int CPN_SD_Notify = 0x1002;

            public const int CPN_SD_Finished = 0x1003;
            //-------------------------------------以下用于异步执行中
            /// <summary>异步停止时的Osc值 </summary>	
            public const int CPN_AsyncRunStoped = 0x2001;

            /// <summary>异步停止的状态 </summary>
            public const int CPN_AsyncStoped = 0x2002;

            /// <summary>异步close  </summary>
            public const int CPN_AsyncTranClose = 0x3001;

            /// <summary>异步  Timer </summary>
            public const int CPN_AsyncTimer = 0x4001;

            //-------------------------------------校验滤波
            /// <summary>校验回调命令   </summary>	
            public const int CPN_CS_Error = 0x5001;

            /// <summary>
            /// The 0x5000 group has no constant at 0x5002, so only Error and Finished are named for
            /// it.
            /// </summary>
            public const int CPN_CS_Finished = 0x5003;



            //-------------------------------读取FLASH
            /// <summary>回调中的代码值错误命令   </summary>	
            public const int CPN_RROM_Error = 0x6001;

            /// <summary>回调中的代码值提示命令   </summary>	
            public const int CPN_RROM_Notify = 0x6002;

            public const int CPN_RROM_Finished = 0x6003;
        

            //-------------------------------读取配置字
            /// <summary>回调中的代码值错误命令   </summary>	
            public const int CPN_RCROM_Error = 0x7001;

            /// <summary>回调中的代码值提示命令   </summary>	
            public const int CPN_RCROM_Notify = 0x7002;

            public const int CPN_RCROM_Finished = 0x7003;



            //-------------------------------绑定
            /// <summary>回调中的代码值错误命令   </summary>	
            public const int CPN_PROEECL_Error = 0x8001;

            /// <summary>
            /// Like the 0x5000 group, 0x8000 names only Error and Finished.
            /// </summary>
            public const int CPN_PROEECL_Finished = 0x8003;


       
            //-------------------------------下载  
            /// <summary>校验回调命令   </summary>	
            public const int CPN_UF_Error = 0x9001;

            /// <summary>升级OSC提示回调   </summary>	
            public const int CPN_UF_Notify = 0x9002;

            public const int CPN_UF_Finished = 0x9003;


        
            //---------------------------------HEX下载   
            /// <summary>回调中的代码值错误命令   </summary>	
            public const int CPN_DT_Error = 0xA001;

            /// <summary> 回调中的代码值提示命令  </summary>	
            public const int CPN_DT_Notify = 0xA002;

            public const int CPN_DT_Finished = 0xA003;


    

            //-------------------------------HEX核对    
            /// <summary>回调中的代码值错误命令   </summary>	
            public const int CPN_DH_Error = 0xB001;

            /// <summary>回调中的代码值提示命令   </summary>	
            public const int CPN_DH_Notify = 0xB002;

            public const int CPN_DH_Finished = 0xB003;


           
            //-------------------------------------编程  
            /// <summary>回调中的代码值错误命令   </summary>	
            public const int CPN_PG_Error = 0xC001;

            /// <summary>回调中的代码值提示命令   </summary>	
            public const int CPN_PG_Notify = 0xC002;

            /// <summary>
            /// 0xC003 is the highest callback ID. All callback IDs stay below 0x10000, so they
            /// never equal any of the 0x0001xxxx, 0x0002xxxx or 0x0003xxxx codes.
            /// </summary>
            public const int CPN_PG_Finished = 0xC003;
        }


        /// <summary>
        /// Marshaled to a native function pointer when passed to SetNotifyCallback. The delegate
        /// object must stay referenced from managed code, for example in a field, for as long as
        /// the library may call it. Otherwise the garbage collector can reclaim it and a later
        /// native call fails. The ID, value and pointer arrive exactly as the library sends them.
        /// </summary>
        public delegate void Delegate_OnNotifyMsg(Int32 iMsgID, Int32 iValue, IntPtr param);//可重写接口 与固件交互时使用



        //------------------------------------------------------------
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int IsDeviceOpened();

        /// <summary>
        /// As with every import here, the int result is the native return value passed through
        /// unchanged. No exception is raised for a failure code, so the caller has to check it.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ResearchDevice();

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int OpenDevice(int iType, int iMode, int iModeValue);

        /// <summary>
        /// Where OpenDevice takes a mode and a mode value, this one picks the device by index.
        /// GetDeviceName also takes a device index.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int OpenDeviceByIdx(int iType, int IDeviceIdx);

        /// <summary>
        /// The out parameter means the caller passes no starting value. The library writes the
        /// count through the pointer the marshaler supplies.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDeviceCount(out int lpCount);

        /// <summary>
        /// The StringBuilder is marshaled as an ANSI char buffer sized from its Capacity and copied
        /// back up to the first null. len should not exceed that Capacity, for example new
        /// StringBuilder(256) with len 256.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDeviceName(int iDeviceIdx, [MarshalAs(UnmanagedType.LPStr)] StringBuilder Buf, Int32 len);


        /// <summary>
        /// Takes no device argument, so it acts on whatever device the library currently holds
        /// open.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CloseDevice();

        //--
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRProCheckRomEx(int iType);

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProReadCheckRom(Int32 iAddr, Int32 iSize, Int32 iType, Int32 iDefValue, Int32 iDefMark);

        /// <summary>
        /// Returns three results through out parameters, while HRDProGetCheckSpaceData further down
        /// returns only address and value.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRProGetCheckSpaceData32(out Int32 iCheckAddr, out Int32 iCheckValue, out Int32 iCheckState);

        //--hex
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HEXSetHexSate(Int32 iType, Int32 iValue);

        /// <summary>
        /// With no CharSet set, DllImport marshals the string as a null-terminated ANSI char*.
        /// Characters outside the current code page are therefore not preserved.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HEXLoadFile(string hexFileName);

        /// <summary>
        /// Also marshaled as ANSI for the same reason. fileLength is passed as a separate number
        /// and is not derived from the string here.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HEXLoadFileW(string hexFileName, Int32 fileLength);

        /// <summary>
        /// All four parameters are ref: the caller's current values go in and whatever the library
        /// writes comes back. The locals must therefore be assigned before the call.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HEXGetInfo(ref Int32 lpMinAddr, ref Int32 lpMaxAddr, ref Int32 lpHexLen, ref Int32 lpCheckSum);

        /// <summary>
        /// The byte array is pinned and passed as a pointer to its first element, so the library
        /// writes straight into it. iBufLen should be the array's Length, and lpRealLen comes back
        /// with the count the library reports.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HEXGetAllData(byte[] szBuffer, int iBufLen, ref int lpRealLen);

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProGetHexInfo(ref Int32 lpMinAddr, ref Int32 lpMaxAddr, ref Int32 lpSize, ref Int32 lpCheckSum);


        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProGetHexAllData(byte[] szBuffer, int iBufLen, ref int lpRealLen);



        /// <summary>
        /// Same buffer contract as HRDProGetHexAllData above, with two more values passed by value.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProGetHexAllDataEx(byte[] szBuffer, int iBufLen, ref int lpRealLen, Int32 iDefaltValue, Int32 iDefaultMark);

        /// <summary>
        /// The file name travels as raw bytes plus a size, so no string marshaling applies and the
        /// caller chooses the encoding and terminator.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProLoadHexFileW(byte[] fileName, Int32 iBufSize);

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DownloadHexByFileW(byte[] fileName, Int32 nameLen);

        /// <summary>
        /// Uses the same raw-bytes name convention as HRDProLoadHexFileW, while HRDProDownloadHex
        /// below takes a marshaled ANSI string instead.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProDownloadHexW(byte[] hexFile, Int32 iNameSize);

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProDownloadHex(string szHexFileName);



        //--online
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HROnlineProgram();



        //--ProgarmForm
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SelectChipType(Int32 chipType);

        /// <summary>
        /// Same call as SelectChipType with two extra sizes passed by value.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SelectChipTypeEx(Int32 chipType, Int32 iMaxRomSize, Int32 iMaxRamSize);

        /// <summary>
        /// Both strings are sent as ANSI char* under the default marshaling.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DownloadChipInfoTextAndTimingFile(string chipInfo, string timingFileNem);


        /// <summary>
        /// Two out values report an address and data, separate from the int status returned.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRProProgramEx(Int32 iType, out Int32 lpErrAddr, out Int32 lpErrData);

        //--devstate
        /// <summary>设置回调</summary>		   

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetNotifyCallback(Delegate_OnNotifyMsg mOnNotifyMsg, IntPtr pParam);

        /// <summary>设置仿真器工作状态</summary>		 
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetWorkState(Int32 iStateID, Int32 iStateValue);

        /// <summary>获取仿真器工作状态</summary>	  
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetWorkState(Int32 iStateID, out Int32 pStateValue);


        //Cmd_bin
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProReadConfigBin(byte[] szBuf, int iBufLen, ref int lpRealLen);

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProReadRom(Int32 iAddr, Int32 iSize, Int32 iType);

        /// <summary>
        /// The Int32 array is pinned and passed as int*. iBlockSize is a separate count that the
        /// caller keeps consistent with the array.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProReadRomBlock(Int32[] lpAddr, Int32 iBlockSize);

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProClearAll();

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRProCheckSpaceEx32();

        /// <summary>
        /// ref passes the caller's address value in and receives any value the library writes back.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRProConfigProgram(ref Int32 lpAddr);

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProEncrypt();

        //--Progarm
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DownloadCfgByTextW(byte[] szBuf, int iBufLen);

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRProDownloadConfigEx(byte[] szBuf, Int32 iBufLen, Int32 iAddr, Int32 iCheckSum);

        /// <summary>
        /// lpData is pinned and passed as a pointer. iDataLen tells the library how many bytes to
        /// read from it, so it should not exceed lpData.Length.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HEXAddData(Int32 iAddr, byte[] lpData, Int32 iDataLen);

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HEXClear();

        /// <summary>
        /// Unlike HEXSaveFile at the end, this one also carries the name length. Both send the path
        /// as an ANSI string.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HEXSaveFileW(string szFilePathName, Int32 iNameLen, Int32 iDefaltValue, Int32 iDefaultMark);


        /// <summary>
        /// pBuf and iLen follow the same pointer-plus-length convention as HEXAddData.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRProSerialNumber(Int32 iAddr, byte[] pBuf, Int32 iLen);

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProGetCheckSpaceData(out Int32 iCheckAddr, out Int32 iCheckValue);

        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProDownloadConfig();

      


        //--Form
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HRDProClearArea(int area);
        /// <summary>
        /// The path is marshaled as ANSI. The two default arguments pass by value, as in
        /// HEXSaveFileW.
        /// </summary>
        [DllImport(strDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HEXSaveFile(string szFilePathName, Int32 iDefaltValue, Int32 iDefaultMark);
    }
}
