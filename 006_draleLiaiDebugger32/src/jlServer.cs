/*
 * Declares the shared debug-server vocabulary: a progress callback that takes a message and a
 * number, the emulator kinds, the server error codes, and the IServer contract for a debug server
 * that works on Metadata values.
 */
using WeldeLia;
using draleLia.iDebugger32.MICmd;

namespace draleLia.iDebugger32
{
    //声明委托，用于进度条的更新
    public delegate void OnProgressCallback(string message, int value);
    //服务器类型
    public enum EmulatorType
    {
        /// <summary>
        /// Explicit values run from 0 to 4; GetDeviceType returns one of these.
        /// </summary>
        EMU_HRLink = 0,
        EMU_JLink = 1,     //JLINK
        EMU_DAPLink = 2,
        EMU_CKLink = 3,
        EMU_OpenOCDDebugger = 4
    };
    
    //GDBServer错误信息,要和xml中的结点对应
    enum ErrorType
    {
        S_None = 0,
        S_InitFail = 1,
        S_CommFail = 2,
        S_TimeOut = 3,
        S_ParseCmdFail = 4,
        S_DelBreakpointFail = 5,
        S_SetBreakpointFail = 6,
        S_DeviceClosed = 7,
        S_StartupTimeout = 8,
        S_StartupError = 9,
        S_QueryDeviceFailed = 10,
        S_QueryStatusFailed = 11,
        S_SetDeviceStatusFailed = 12,
        S_GetDeviceStatusFailed = 13,
        S_GDBServerReplyFail = 14,
        S_RemoteFail = 15,
        S_StatusError = 16,
        /// <summary>
        /// The codes leave the 0 to 16 run here, with a block from 0x3000 upward and
        /// S_RunStateError at -19, so casts from raw ints must not assume a contiguous range.
        /// </summary>
        S_InvalidLineNum = 0x3000,
        S_RunStateError = -19,
        S_DebugBitCheckFailed = 0x3001,
        S_BreakpointOverflow = 0x3002,
        S_SymbolFail = 0x3003
    }


    //定义一个通用接口类
    interface IServer
    {
        void SetDeviceName(string name);
        string[] GetDeviceList();
        string GetTcpPort();
        void StopReadThread();
        void Terminate();
        bool Reset(Metadata metadata);
        bool DeviceInitialize(Metadata metadata);
        bool DebugInitialize(Metadata metadata);
        bool ResetInitialize(Metadata metadata);
        bool SetDeviceStatus(Metadata metadata);
        /// <summary>
        /// ref lets an implementation replace the caller's Metadata, not only change its contents.
        /// </summary>
        bool GetDeviceStatus(ref Metadata metadata);
        EmulatorType GetDeviceType();
        bool IsAlive();
        string SendRemoteCommand(string cmd);
    }
}
