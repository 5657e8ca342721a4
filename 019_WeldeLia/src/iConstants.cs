/*
 * Shared integer codes: S_OK and S_FALSE are what Metadata returns, and the rest give status,
 * error and event values for callers to compare against. They are static fields, not const, so
 * they can be changed at runtime and cannot serve as switch case labels.
 */
namespace WeldeLia
{
    public class iConstants
    {
        public static int S_OK = 0;
        public static int S_FALSE = -1;
        
        // virtual event for VCPU to notify VDE
        public static int ResetCompleteCall = 0x20000000;
        public static int RunStoppedCall = 0x20000001;

        public static int S_UNKNOWN = 1;
        public static int S_USERCANCEL = 2;
        public static int S_CONNECTIONCLOSE = 3;
        
        /// <summary>
        /// Error codes sit in the 0x4000 range; E_INVALIDARG alone is 0x800A.
        /// </summary>
        public static int E_INITILIZEDEVICEFAILED = 0x4002;
        public static int E_CANNOTGETPROCESSID = 0x4004;
        public static int E_ENGINECREATAFAILED = 0x4005;
        public static int E_UNKNOWNCHIPTYPE = 0x4007;
        public static int E_SEARCHDEVICEFAILED = 0x4008;
        public static int E_OPENDEVICEFAILED = 0x4009;
        public static int E_LAUNCHDEVICEFAILED = 0x400A;
        public static int E_NULLDEBUGOBJECT = 0x400B;
        public static int E_NULLCALLBACKPARAM = 0x400D;
        public static int E_CLOSEDEVICEFAILED = 0x400E;
        public static int E_STEPIN = 0x400F;
        public static int E_STEPOVER = 0x4010;
        public static int E_STEPOUT = 0x4011;
        public static int E_INVALIDARG = 0x800A;

        /// <summary>
        /// Breakpoint states run consecutively from 0x10100 to 0x10104.
        /// </summary>
        public static int S_BreakpointMatched = 0x10100;	// 成功进入断点
        public static int S_BreakpointUnmatched = 0x10101;	// 脱离断点
        public static int S_SetBreakpointError = 0x10102;	// 设置断点错误
        public static int S_BreakpointPoolFull = 0x10103;	// 断点池已满
        public static int S_NoMatchedPC = 0x10104;	// 无匹配的PC
    }
}
