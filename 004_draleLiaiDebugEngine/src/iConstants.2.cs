/*
 * Holds the engine's shared identifiers and status codes: the engine and program GUIDs and names,
 * the numeric result and error codes, the event IID strings, and the two message IDs that
 * OnCallback dispatches on. Its S_FALSE is 255, not the COM value 1 carried by
 * VSConstants.S_FALSE, so these codes and the enumerators' results cannot be mixed. It also keeps
 * a table that maps codes to user-facing error text. InitilizeMessageTable must fill that table
 * before Message returns anything but an empty string.
 */
using System.Collections.Generic;


namespace draleLia.iDebugEngine
{
    public static class iConstants
    {
        /// <summary>
        /// These two GUID strings are in braces, unlike the IID strings below; the Guid constructor
        /// accepts both forms.
        /// </summary>
        public const string EngineId = "{7745DC5B-3E73-4B8B-B0CA-245D03DDCE59}";
        public const string ProgramId = "{0A0E71A1-5342-42DB-BBCC-D951E4761843}";
        public const string EngineName = "draleLia Debug Engine";
        public const string ProgramName = "draleLia Program";

        // 0   Succeeded
        public const int S_OK = 0;
        // 255   Failed
        public const int S_FALSE = 255;        
        // 1   Unknown message 
        public const int S_UNKNOWN = 1;
        // 2   Connection closed due to user requested
        public const int S_USERCANCEL = 2;
        // 3   Connection closed due to other reason.
        public const int S_CONNECTIONCLOSE = 3;
        // 0x4000   The message is not yet implemented
        public const int E_NOTIMPLEMENT = 0x4000;
        // 0x4001   Failed to read meta data
        public const int E_READMETADATAFAILED = 0x4001;
        // 0x4002   Failed to initilize device
        public const int E_INITILIZEDEVICEFAILED = 0x4002;
        // 0x4003   Failed to get process pointer
        public const int E_CANNOTGETPROCESS = 0x4003;
        // 0x4004   Failed to get process ID
        public const int E_CANNOTGETPROCESSID = 0x4004;
        /// <summary>
        /// Send logs this code's text whenever posting an event fails.
        /// </summary>
        public const int E_ENGINECREATEFAILED = 0x4005;
        public const int E_ACCESSOUTOFRANGE = 0x4006;
        public const int E_UNKNOWNCHIPTYPE = 0x4007;
        public const int E_SEARCHDEVICEFAILED = 0x4008;
        public const int E_OPENDEVICEFAILED = 0x4009;
        public const int E_LAUNCHDEVICEFAILED = 0x400A;
        public const int E_NULLDEBUGOBJECT = 0x400B;
        public const int E_EXIT_RESETFAILED = 0x400C;
        public const int E_NULLCALLBACKPARAM = 0x400D;
        public const int E_CLOSEDEVICEFAILED = 0x400E;

        /// <summary>
        /// The step failure codes continue the 0x4000 series: 0x400F for step in, 0x4010 for step
        /// over and 0x4011 for step out.
        /// </summary>
        public const int E_STEPIN = 0x400F;
        public const int E_STEPOVER = 0x4010;
        public const int E_STEPOUT = 0x4011;

        public const int WM_CLOSE = 0x10;
        public const int WM_WAKE = 0x2020;
        public const int WM_SENTINEL = 0x2021;   
     
        #region
        /// <summary>
        /// The strings in this block have the form that the Guid constructor in Send parses.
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

        /// <summary>
        /// OnCallback matches these IDs; the run-stopped ID is one above the reset-complete ID.
        /// </summary>
        public const int ResetCompleteCall = 0x20000000;
        public const int RunStoppedCall = 0x20000001;


        /// <summary>
        /// Null until InitilizeMessageTable runs; Message checks for null instead of throwing.
        /// </summary>
        private static Dictionary<int, string> MessageTable = null;
        
        public static void InitilizeMessageTable()
        {
            // A new dictionary is built on every call, so calling again replaces the table instead
            // of failing on duplicate keys in Add.
            MessageTable = new Dictionary<int, string>();
            // S_UNKNOWN must stay in the table, because Message falls back to its text for any
            // missing code; without it that fallback throws KeyNotFoundException.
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

            // Codes with no entry, such as S_OK, S_FALSE, E_READMETADATAFAILED or
            // E_ACCESSOUTOFRANGE, resolve to the unknown-message text.
            MessageTable.Add(E_STEPIN, "单步失败。");
            MessageTable.Add(E_STEPOVER, "步越失败。");
            MessageTable.Add(E_STEPOUT, "步出失败。");
        }


        public static string Message(int iMessageID)
        {
            string str = "";

            // Before initialization every code yields an empty string, so a logged message comes
            // out blank.
            if (MessageTable == null)
            {
                return str;
            }

            // Example: Message(0x4006) finds no entry and returns the text stored under S_UNKNOWN.
            if (MessageTable.ContainsKey(iMessageID))
                str = MessageTable[iMessageID];
            else
                str = MessageTable[S_UNKNOWN];

            return str;
        }
    }
}
