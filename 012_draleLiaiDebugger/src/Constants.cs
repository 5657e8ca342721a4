/*
 * Holds the status codes, shared settings types and message texts used by the J-Link server and
 * the debugger. Error codes are 32-bit values with the top bit set. Codes maps them to text
 * through a dictionary built on its first call, and Succeed classifies any code by its sign alone.
 * Two of the small sbyte codes, 40 and 41, are what the ESVMDYNAMIC wrappers return when ESVM.dll
 * or one of its exports cannot be found.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace JLinkServer
{
    /// <summary>
    /// Status codes and shared types of the J-Link server (020). 012 (iDebugger) uses the same
    /// class: this file is compiled into JLinkServer, and 012 references that part.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Error codes are 0x80000000 | n, so they are negative and fail Succeed.
        /// </summary>
        public const int SUCCEED = 0;
        /// <summary>
        /// Same value as SUCCEED, and either one passes Succeed because the test there is ID &gt;=
        /// 0.
        /// </summary>
        public const int ERR_SUCCESS = 0;
        /// <summary>
        /// 0x80000005 and 0x80000018 have no named constant here but still have message text in
        /// Codes, so the gaps are only in the names.
        /// </summary>
        public const int ERROR_QUERY_EMULATORS = unchecked((int)0x80000001);
        public const int ERROR_SELECT_IF = unchecked((int)0x80000002);
        public const int ERROR_SERIAL = unchecked((int)0x80000003);
        public const int ERROR_OPEN = unchecked((int)0x80000004);
        public const int ERROR_CONFIG = unchecked((int)0x80000006);
        public const int ERROR_SPEED = unchecked((int)0x80000007);
        public const int ERROR_CONNECT = unchecked((int)0x80000008);
        public const int ERROR_HALT_GET = unchecked((int)0x80000009);
        public const int ERROR_REST = unchecked((int)0x8000000A);
        public const int ERROR_FIND_FILE = unchecked((int)0x8000000B);
        public const int ERROR_DOWNLOAD_FILE = unchecked((int)0x8000000C);
        public const int ERROR_END_DOWNLOAD = unchecked((int)0x8000000D);
        public const int ERROR_CLOSE = unchecked((int)0x8000000E);
        public const int EINTERNAL = unchecked((int)0x8000000F);
        public const int ESOCKET_FAILED = unchecked((int)0x80000010);
        public const int EREAD_HALT = unchecked((int)0x80000011);
        public const int ERROR_HALT = unchecked((int)0x80000012);
        public const int EIAP_INVALID_FILE = unchecked((int)0x80000013);
        public const int EREAD_IAP_FUNC = unchecked((int)0x80000014);
        public const int EPARSE_IAP = unchecked((int)0x80000015);
        public const int EWRITE_MEM = unchecked((int)0x80000016);
        public const int EINIT = unchecked((int)0x80000017);
        public const int EERASE = unchecked((int)0x80000019);
        public const int ELOAD_FILE = unchecked((int)0x8000001A);
        public const int ELOAD_FILE_FUNC = unchecked((int)0x8000001B);
        public const int EUNINIT = unchecked((int)0x8000001C);
        /// <summary>
        /// The user cancelled a download: -2147483610, the value ProgressForm and 006 use.
        /// </summary>
        public const int EUSER_CANCEL = unchecked((int)0x80000026);
        /// <summary>
        /// An alias, not a new code: Codes and Succeed treat both names the same, and
        /// Succeed(-2147483610) is false.
        /// </summary>
        public const int ERROR_CANCEL_DOWNLOAD = EUSER_CANCEL;

        /// <summary>
        /// Probe host interfaces, as the J-Link driver numbers them (EMU_GetList takes a mask).
        /// </summary>
        public enum BUS
        {
            /// <summary>
            /// Single bits, so USB | TCPIP gives 3 when a mask should cover both interfaces.
            /// </summary>
            USB = 1,
            TCPIP = 2
        }

        /// <summary>
        /// Which InitParas fields are set. 006 uses three spellings; each alias has the bit of the
        /// field it names.
        /// </summary>
        [System.Flags]
        public enum INIT_FIELD
        {
            /// <summary>
            /// Aliases share bits, so HOSTIF | EMUTYPE is still 0x01. A Field of SERIALNO | SPEED
            /// is 0x22 and marks exactly those two fields as set.
            /// </summary>
            HOSTIF = 0x01, IDF_HOSTIF = HOSTIF, EMUTYPE = HOSTIF,
            SERIALNO = 0x02, IDF_SERIALNO = SERIALNO, I_SERIAL = SERIALNO,
            SETTINGSFILE = 0x04, IDF_SETTINGSFILE = SETTINGSFILE,
            DEVICE = 0x08, IDF_DEVICE = DEVICE, DEVNAME = DEVICE,
            TARGETIF = 0x10, IDF_TARGETIF = TARGETIF, IFTYPE = TARGETIF,
            SPEED = 0x20, IDF_SPEED = SPEED
        }

        /// <summary>
        /// Settings for JLinkController.InitDebugSession; only the fields named in Field are used,
        /// except TargetIF (0 = JTAG, 1 = SWD), which is always selected.
        /// </summary>
        public class InitParas
        {
            /// <summary>
            /// A new InitParas starts with Field equal to 0, so none of the optional fields counts
            /// as set until their bits are ORed in.
            /// </summary>
            public INIT_FIELD Field;
            public uint HostIF;
            public string Host;
            public uint SerialNo;
            public string SettingsFile;
            public string Device;
            public uint TargetIF;
            public uint Speed;
        }

        /// <summary>
        /// Zero, the boundary that Succeed compares against.
        /// </summary>
        public const int S_OK = 0x00000000;
        /// <summary>
        /// (char)0xFF is 255 as a char, while S_FAIL is -1 as an sbyte. Both have the low byte
        /// 0xFF, but they compare unequal once widened to int.
        /// </summary>
        public const char S_CHAR_FAIL = (char)0xFF;
        public const sbyte S_FAIL = -1;

        /// <summary>
        /// These sbyte codes are positive, so Succeed returns true for them if they are widened and
        /// passed to it.
        /// </summary>
        public const sbyte E_IAPFILENOTEXIST = 19;
        public const sbyte E_IAPADDRESSLOAD = 20;

        //此此值为DYNAMIC正常，但是却没有对应的函数功能。如果没有函数调用库将被卸载
        public const sbyte E_DYNAMICLOADFUNCTION = 41;

        //用于指示C#生成的动态库无法正常调用DLL
        public const sbyte E_DYNAMICLOADNULLOBJECT = 40;
        /// <summary>
        /// Message text for the codes above, used by the logger and by JLINKDYNAMIC.Open.
        /// </summary>
        static Dictionary<int, string> codes;
        /// <summary>
        /// 0x4000 is 16384 bytes.
        /// </summary>
        public const uint SocketBufferSize = 0x4000;
        /// <summary>
        /// Static objects that hold no state of their own; code that locks on one of them shares a
        /// single monitor for the whole process.
        /// </summary>
        public static object Signal_SendBuffer = new object();
        public static object Signal_RecieveBuffer = new object();

        /// <summary>
        /// Any ID with no entry, including 0 and every positive value, yields null rather than
        /// text. Callers that format the result must handle null.
        /// </summary>
        public static string Codes(int ID)
        {
            // The table is created on the first call only, and later calls reuse it. Its last
            // three keys, -2147483609 to -2147483607, are the three values just after EUSER_CANCEL
            // and have no named constant.
            if (codes == null)
                codes = new Dictionary<int, string>
                {
                    { ERROR_QUERY_EMULATORS, "No J-Link found" }, { ERROR_SELECT_IF, "Cannot select the host interface" },
                    { ERROR_SERIAL, "Cannot select the J-Link by serial number" }, { ERROR_OPEN, "Cannot open the J-Link" },
                    { unchecked((int)0x80000005), "Cannot load the settings file" }, { ERROR_CONFIG, "Device command failed" },
                    { ERROR_SPEED, "Cannot set the speed" }, { ERROR_CONNECT, "Cannot connect to the target" },
                    { ERROR_HALT_GET, "Cannot read the run state" }, { ERROR_REST, "Reset failed" },
                    { ERROR_FIND_FILE, "File not found" }, { ERROR_DOWNLOAD_FILE, "Download failed" },
                    { ERROR_END_DOWNLOAD, "End of download failed" }, { ERROR_CLOSE, "Close failed" },
                    { EINTERNAL, "Internal error" }, { ESOCKET_FAILED, "Socket send failed" },
                    { EREAD_HALT, "Cannot read the run state" }, { ERROR_HALT, "Halt failed" },
                    { EIAP_INVALID_FILE, "Flash algorithm file not found" }, { EREAD_IAP_FUNC, "Flash algorithm map file is invalid" },
                    { EPARSE_IAP, "Flash algorithm hex file is invalid" }, { EWRITE_MEM, "Memory write failed" },
                    { EINIT, "Flash Init failed" }, { unchecked((int)0x80000018), "Register write failed" },
                    { EERASE, "Flash erase failed" }, { ELOAD_FILE, "Hex file is invalid" },
                    { ELOAD_FILE_FUNC, "Flash routine returned an error" }, { EUNINIT, "Flash UnInit failed" },
                    { EUSER_CANCEL, "Cancelled by the user" }, { -2147483609, "JLinkARM.dll not found" },
                    { -2147483608, "JLinkARM.dll not loaded" }, { -2147483607, "JLinkARM.dll lacks a function" },
                };
            // Example: Codes(unchecked((int)0x80000008)) finds "Cannot connect to the target",
            // while Codes(0) finds no key and falls through to null.
            if (codes.ContainsKey(ID))
                return codes[ID];
            return null;
        }
        /// <summary>
        /// Sign test only. Succeed(unchecked((int)0x80000007)) compares -2147483641 &gt;= 0 and
        /// returns false.
        /// </summary>
        public static bool Succeed(int ID)
        {
            return ID >= S_OK;
        }
    }
}
