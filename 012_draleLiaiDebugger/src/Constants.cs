using System.Collections.Generic;
using System.Net.Sockets;

namespace draleLia.iDebugger
{
    public class Constants
    {
        /// <summary>
        /// S_OK is 0. Succeed treats any non-negative code as success, so the positive error codes
        /// 19, 20, 40 and 41 also count as success there.
        /// </summary>
        public const int S_OK = 0x00000000;
        public const char S_CHAR_FAIL = (char)0xFF;
        public const sbyte S_FAIL = -1;

        public const sbyte E_IAPFILENOTEXIST = 19;
        public const sbyte E_IAPADDRESSLOAD = 20;

        //此此值为DYNAMIC正常，但是却没有对应的函数功能。如果没有函数调用库将被卸载
        public const sbyte E_DYNAMICLOADFUNCTION = 41;

        //用于指示C#生成的动态库无法正常调用DLL
        public const sbyte E_DYNAMICLOADNULLOBJECT = 40;
        /// <summary>
        /// Created empty on first use and never filled here, so Codes returns null for every ID
        /// unless entries are added elsewhere.
        /// </summary>
        static Dictionary<int, string> codes;
        public const uint SocketBufferSize = 0x4000;
        public static object Signal_SendBuffer = new object();
        public static object Signal_RecieveBuffer = new object();

        public static string Codes(int ID)
        {
            if (codes == null)
                codes = new Dictionary<int, string>();
            if (codes.ContainsKey(ID))
                return codes[ID];
            return null;
        }
        public static bool Succeed(int ID)
        {
            return ID >= S_OK;
        }
    }
}
