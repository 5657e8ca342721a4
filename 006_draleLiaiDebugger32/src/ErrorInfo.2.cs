/*
 * Keeps a queue of error messages built from a fixed text for each ErrorType. SetLastError appends
 * to the queue. GetLastError either returns the fixed text for a known code, or logs the whole
 * queue, returns its first entry and empties it.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32
{
    internal class ErrorInfo
    {
        #region  Fields(1)

        private readonly static Dictionary<ErrorType, String> err_map = new Dictionary<ErrorType, String>
        {
            {ErrorType.S_InitFail,"GDB Server初始化失败"},
            {ErrorType.S_CommFail,"与GDB通讯失败"},
            {ErrorType.S_TimeOut,"与GDB通讯超时"},
            {ErrorType.S_ParseCmdFail,"GDB应答命令解析失败"},
            {ErrorType.S_StatusError,"调试器状态错误"},
            {ErrorType.S_SymbolFail,""},
            {ErrorType.S_SetBreakpointFail,"设置断点失败"},
            {ErrorType.S_DelBreakpointFail,"删除断点失败"},
            {ErrorType.S_DeviceClosed,"GDB Server: 设备已关闭"},
            {ErrorType.S_StartupTimeout,"GDB Server: Startup过程超时"},
            {ErrorType.S_StartupError,"GDB Server: Startup过程错误"},
            {ErrorType.S_QueryDeviceFailed,"GDB Server: QueryDevice失败"},
            {ErrorType.S_QueryStatusFailed,"GDB Server: QueryStatus失败"},
            {ErrorType.S_SetDeviceStatusFailed,"GDB Server: SetDeviceStatus失败"},
            {ErrorType.S_GetDeviceStatusFailed,"GDB Server: GetDeviceStatus失败"},
            {ErrorType.S_BreakpointOverflow,"断点数量溢出"},            
            {ErrorType.S_InvalidLineNum,"不是有效的代码行"},        
            {ErrorType.S_DebugBitCheckFailed,"Debug配置字检测失败"},    
            {ErrorType.S_RunStateError, "调试状态错误，该操作必须在暂停状态完成"},    
            {ErrorType.S_GDBServerReplyFail,"GDB Server回复错误"},
            {ErrorType.S_RemoteFail, "远程目标机执行操作失败"},
        };

        /// <summary>
        /// Shared by all callers. It grows until GetLastError is called with -1 or an unmapped
        /// code, which clears it.
        /// </summary>
        private static List<String> err_queue = new List<string>();

        #endregion Fields

        #region  Internal Methods(2)

        /// <summary>
        /// 记录错误信息
        /// </summary>
        /// <param name="num"></param>
        /// <param name="ext"></param>
        internal static void SetLastError(ErrorType num, String ext = "")
        {
            // S_None is never queued.
            if (num != ErrorType.S_None)
            {
                // num must be a key of err_map; an ErrorType missing from the map makes this
                // indexer throw KeyNotFoundException.
                err_queue.Add(err_map[num] + " " + ext);
            }
        }

        internal static String GetLastError(int num)
        {
            // A known code returns its fixed text and leaves the queue untouched.
            if (num != -1 && err_map.ContainsKey((ErrorType)num))
            {
                return err_map[(ErrorType)num];
            }

            // Example: a queue of "A x" and "B y" logs " -> A x -> B y", returns "A x" (the
            // earliest entry) and then clears the queue. An empty queue returns an empty string.
            String err2 = "", err1 = "";
            foreach (String e in err_queue)
            {
                err2 += (" -> " + e);
            }
            if (err_queue.Count > 0)
                err1 = err_queue[0];
            err_queue.Clear();

            Logger.ErrorMessage(err2);
            return err1;
        }

        #endregion Internal Methods
    }
}
