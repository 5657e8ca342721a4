/*
 * Collects error reports in static state. SetLastError turns an ErrorType into its mapped message
 * text plus optional detail and appends it to a shared queue. GetLastError either returns one
 * code's text directly, or returns the earliest queued message and empties the queue. S_None is
 * never queued, and every other declared member has a map entry, so queuing a declared value never
 * misses a key.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// Members from S_InitFail to S_StatusError take implicit values 1 to 16 in declaration order,
    /// so inserting a member among them shifts every later value; the remaining members carry
    /// explicit values that stay fixed.
    /// </summary>
    enum ErrorType
    {
        S_None = 0,
        S_InitFail,
        S_CommFail,
        S_TimeOut,
        S_ParseCmdFail,
        S_DelBreakpointFail,
        S_SetBreakpointFail,
        S_DeviceClosed,
        S_StartupTimeout,
        S_StartupError,
        S_QueryDeviceFailed,
        S_QueryStatusFailed,
        S_SetDeviceStatusFailed,
        S_GetDeviceStatusFailed,
        S_GDBServerReplyFail,
        S_RemoteFail,
        S_StatusError,
        S_InvalidLineNum = 0x3000,//不是有效的行号
        S_RunStateError = -19,//运行状态下做操作，错误
        S_DebugBitCheckFailed = 0x3001,//Debug Bit 读出或写入失败
        S_BreakpointOverflow = 0x3002,//CortexM超过最大可设置断点数
        S_SymbolFail = 0x3003,//KEIL符号文件加载失败
    }

    class ErrorInfo
    {
        static readonly Dictionary<ErrorType, String> err_map = new Dictionary<ErrorType, string> { 
            { ErrorType.S_InitFail, "GDB Server初始化失败" }, 
            { ErrorType.S_CommFail, "与GDB通讯失败" }, 
            { ErrorType.S_TimeOut, "与GDB通讯超时" }, 
            { ErrorType.S_ParseCmdFail, "GDB应答命令解析失败" }, 
            { ErrorType.S_StatusError, "调试器状态错误" }, 
            { ErrorType.S_SymbolFail, ""}, 
            { ErrorType.S_SetBreakpointFail, "设置断点失败" }, 
            { ErrorType.S_DelBreakpointFail, "删除断点失败" }, 
            { ErrorType.S_DeviceClosed, "GDB Server: 设备已关闭" }, 
            { ErrorType.S_StartupTimeout, "GDB Server: Startup过程超时" }, 
            { ErrorType.S_StartupError, "GDB Server: Startup过程错误" }, 
            { ErrorType.S_QueryDeviceFailed, "GDB Server: QueryDevice失败" }, 
            { ErrorType.S_QueryStatusFailed, "GDB Server: QueryStatus失败" }, 
            { ErrorType.S_SetDeviceStatusFailed, "GDB Server: SetDeviceStatus失败" }, 
            { ErrorType.S_GetDeviceStatusFailed, "GDB Server: GetDeviceStatus失败" },
            { ErrorType.S_BreakpointOverflow, "断点数量溢出" }, 
            { ErrorType.S_InvalidLineNum, "不是有效的代码行" }, 
            { ErrorType.S_DebugBitCheckFailed, "Debug配置字检测失败" }, 
            { ErrorType.S_RunStateError, "调试状态错误，该操作必须在暂停状态完成" },
            { ErrorType.S_GDBServerReplyFail, "GDB Server回复错误"},
            { ErrorType.S_RemoteFail, "远程目标机执行操作失败"}
        };
        static List<String> err_queue = new List<String>();

        internal static void SetLastError(ErrorType num, String ext = "")
        {
            if (num != ErrorType.S_None)
            {
                err_queue.Add(err_map[num] + " " + ext);
            }
        }

        /// <summary>
        /// A num of -1 selects the queue path. Any other value that has a map entry returns only
        /// that text and leaves the queue untouched, while a value without an entry falls through
        /// to the queue. Reading the queue discards everything after the first entry, so a second
        /// call returns an empty string until new errors arrive.
        /// </summary>
        internal static String GetLastError(int num)
        {
            if (num != -1)
            {
                if (err_map.ContainsKey((ErrorType)num))
                {
                    return err_map[(ErrorType)num];
                }
            }

            String ret = "";

            //只返回最开始的错误
            if (err_queue.Count > 0)
            {
                ret = err_queue[0];
            }

            err_queue.Clear();

            return ret;
        }
    }
}
