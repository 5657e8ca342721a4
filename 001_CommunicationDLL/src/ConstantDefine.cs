/*
 * Status codes the device transports return from Write, which Comm.Send compares against S_OK and
 * D_NotConnected.
 */
namespace CommunicationDLL
{
    class ConstantDefine
    {

        public static readonly int S_OK                 = 0;    //successful
        public static readonly int S_Fail               = 1;    //failed

        public static readonly int D_IOCancel           = 2;     //操作被取消
        public static readonly int D_Busy               = 3;     //未完成的操作过多
        public static readonly int D_IOTimeout          = 4;    //超时
        public static readonly int D_CancelIoFailed     = 5;    //取消操作失败
        public static readonly int D_Win32Error         = 6;    //其他的IO失败
        public static readonly int D_NotConnected       = 9;    //DEVICE未连接

        /// <summary>
        /// 997 is the Win32 ERROR_IO_PENDING value, a pending state rather than a failure.
        /// </summary>
        public static readonly int D_ErrorIoPending     = 997; // Overlapped   I/O   is   in   progress.

    }
}
