/*
 * Shared constants for the engine: identifiers and display names, the engine's own status and
 * error codes, control message values, the IID strings passed with each event to the engine
 * callback, device callback flags, and a table that turns codes into user-facing text. These
 * status codes are the engine's own numbering rather than HRESULTs; S_FALSE here is 255, unlike
 * VSConstants.S_FALSE. InitilizeMessageTable must run before Message returns anything but an empty
 * string.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugEngine
{
    public static class iConstants
    {
        // Wellknow Guid
        public const string EngineId = "{7745DC5B-3E73-4B8B-B0CA-245D03DDCE59}";
        public const string ProgramId = "{0A0E71A1-5342-42DB-BBCC-D951E4761843}";

        // Engine Info
        public const string EngineName = "draleLia Debug Engine";
        public const string ProgramName = "draleLia Program";

        #region 消息类型定义

        // 成功
        public const int S_OK = 0;

        // 成功
        public const int S_FALSE = 255;
        // 未知状态
        public const int S_UNKNOWN = 1;
        // 用户取消连接
        public const int S_USERCANCEL = 2;
        // 连接已经关闭
        public const int S_CONNECTIONCLOSE = 3;

        // 没有实现的功能
        public const int E_NOTIMPLEMENT = 0x00004000;
        // 读取元数据失败
        public const int E_READMETADATAFAILED = 0x00004001;
        // 初始化设备失败
        public const int E_INITILIZEDEVICEFAILED = 0x00004002;
        // 取得进程失败
        public const int E_CANNOTGETPROCESS = 0x00004003;
        // 取得进程ID失败
        public const int E_CANNOTGETPROCESSID = 0x00004004;
        // 创建引擎失败
        public const int E_ENGINECREATEFAILED = 0x00004005;
        // 访问的ID号超出最大编号限制
        public const int E_ACCESSOUTOFRANGE = 0x00004006;
        // 取得芯片类型错误
        public const int E_UNKNOWNCHIPTYPE = 0x00004007;
        // 搜索设备失败
        public const int E_SEARCHDEVICEFAILED = 0x00004008;
        // 打开设备失败
        public const int E_OPENDEVICEFAILED = 0x00004009;
        // 启动设备时出错
        public const int E_LAUNCHDEVICEFAILED = 0x0000400A;
        public const int E_NULLDEBUGOBJECT = 0x0000400B;
        public const int E_EXIT_RESETFAILED = 0x0000400C;
        public const int E_NULLCALLBACKPARAM = 0x0000400D;
        public const int E_CLOSEDEVICEFAILED = 0x0000400E;
        /// <summary>
        /// Error codes count up by one from 0x4000, so this one is 0x400F, which is 16399 in
        /// decimal.
        /// </summary>
        public const int E_STEPIN = 0x0000400F;
        public const int E_STEPOVER = 0x00004010;
        public const int E_STEPOUT = 0x00004011;

        #endregion


        #region 控制消息定义
        // 消息传递
        public const int WM_CLOSE = 0x0010;
        public const int WM_WAKE = 0x2020;
        public const int WM_SENTINEL = 0x2021;

        #endregion


        #region Connect Event Guid String

        /// <summary>
        /// Each IID string is passed by the matching event class's Send to the engine callback
        /// together with the event object, so any change here must keep the pairing with that
        /// event's interface.
        /// </summary>
        public const string IID_DebugEngineCreateEvent = "FE5B734C-759D-4E59-AB04-F103343BDD06";
     
        public const string IID_DebugProgramCreateEvent = "96CD11EE-ECD4-4E89-957E-B5D496FC4139";

        public const string IID_DebugThreadCreateEvent = "2090CCFC-70C5-491D-A5E8-BAD2DD9EE3EA";

        public const string IID_DebugLoadCompleteEvent = "B1844850-1349-45D4-9F12-495212F5EB0B";

        public const string IID_DebugEntryPointEvent = "E8414A3E-1642-48EC-829E-5F4040E16DA9";

        public const string IID_DebugBreakEvent = "C7405D1D-E24B-44E0-B707-D8A5A4E1641B";

        public const string IID_DebugStepCompleteEvent = "0F7F24C1-74D9-4EA6-A3EA-7EDB2D81441D";

        public const string IID_DebugBreakpointBoundEvent = "1DDDB704-CF99-4B8A-B746-DABB01DD13A0";

        public const string IID_DebugBreakpointErrorEvent = "ABB0CA42-F82B-4622-84E4-6903AE90F210";

        public const string IID_DebugProgramDestroyEvent = "E147E9E3-6440-4073-A7B7-A65592C714B5";

        public const string IID_DebugOutputStringEvent = "569C4BB1-7B82-46FC-AE28-4536DDAD753E";

        public const string IID_DebugErrorEvent = "FDB7A36C-8C53-41DA-A337-8BD86B14D5CB";


        #endregion

        #region  Reset设备时APP发出的回调消息标志，用于处理启动设备时扫描的准备工作

        // Reset Device complete
        public const int ResetCompleteCall = 0x20000000;
        // Device runing has stopped
        public const  int RunStoppedCall = 0x20000001;

        #endregion

        #region 消息转换表

        /// <summary>
        /// Null until InitilizeMessageTable runs, and Message checks for that.
        /// </summary>
        private static Dictionary<int, string> MessageTable;


        public static void InitilizeMessageTable()
        {
            // A fresh dictionary is built on every call, so calling this twice does not trip the
            // duplicate-key check in Add.
            MessageTable = new Dictionary<int, string>();
            // S_UNKNOWN must be present because Message uses its text as the fallback for every
            // missing code.
            MessageTable.Add(S_UNKNOWN, "未知消息。");

            MessageTable.Add(E_INITILIZEDEVICEFAILED, "初始化设备失败。");

            MessageTable.Add(E_CANNOTGETPROCESSID, "获取进程ID失败。");

            MessageTable.Add(E_ENGINECREATEFAILED, "创建调试引擎失败。");

            MessageTable.Add(E_UNKNOWNCHIPTYPE, "无效的芯片类型。");

            MessageTable.Add(E_SEARCHDEVICEFAILED, "扫描设备信息失败。");

            MessageTable.Add(E_OPENDEVICEFAILED, "打开设备失败。");

            MessageTable.Add(E_LAUNCHDEVICEFAILED, "启动设备失败。");

            MessageTable.Add(E_NULLDEBUGOBJECT, "创建调试器实例失败。");

            MessageTable.Add(E_NULLCALLBACKPARAM, "无效的回调参数。");

            MessageTable.Add(S_USERCANCEL, "连接已取消。");

            MessageTable.Add(E_CLOSEDEVICEFAILED, "关闭连接失败。");

            MessageTable.Add(S_CONNECTIONCLOSE, "连接已关闭。");

            MessageTable.Add(E_STEPIN, "单步失败。");

            MessageTable.Add(E_STEPOVER, "步越失败。");

            MessageTable.Add(E_STEPOUT, "步出失败。");

        }

        public static string Message(int iMessageID)
        {
            string resultMsg = "";

            // Before initialisation every code yields an empty string.
            if (MessageTable == null)
                return resultMsg;

            // Codes absent from the table, such as S_OK, S_FALSE or E_NOTIMPLEMENT, fall back to
            // the S_UNKNOWN text, so once the table exists the lookup cannot miss. For example,
            // Message(E_STEPIN) returns its step-in text and Message(0) returns the unknown text.
            if (MessageTable.ContainsKey(iMessageID))
                resultMsg = MessageTable[iMessageID];
            else
                resultMsg = MessageTable[S_UNKNOWN];
            return resultMsg;
        }

        #endregion
    }
}
