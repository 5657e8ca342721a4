using System;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace CommunicationDLL
{
    /// <summary>
    /// WinUSBAPI的安全句柄
    /// </summary>
    class SafeWinUsbInterfaceHandle : SafeHandle
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public SafeWinUsbInterfaceHandle() : base(new System.IntPtr(), true) { }
        /// <summary>
        /// 构造函数
        /// </summary>
        public SafeWinUsbInterfaceHandle(IntPtr handle) : base(handle, true) { }

        /// <summary>
        /// 判断接口句柄是否无效。
        /// </summary>
        /// <!-- WHY -->
        /// 因为示例程序没有在标准必须属性IsInvalid里面做处理，导致发生了一个对空引用对象调用方法的
        ///  异常
        public override bool IsInvalid
        {
            get
            {
                // Both zero and -1 (INVALID_HANDLE_VALUE) count as invalid, so WinUsb_Free is
                // never called for either.
                return handle == IntPtr.Zero || handle.ToInt64() == -1; 
            }
        }

        /// <summary>
        /// 释放接口句柄，表示给SafeHandle的handle变量赋初值或释放SAFEHANDLE对象.
        /// </summary>
        /// <!-- WHY -->
        /// --the problem is that ReleaseHandle is called even when the handle is not valid,  
        /// in other words, when IsInvalid is true. So you need to add:
        /// if (!IsInvalid)
        protected override bool ReleaseHandle()
        {
            // An invalid handle reports success, so the runtime does not treat the release as
            // failed.
            bool super_retval = true;
            if (!IsInvalid)
            {
                Debug.Write("Releasing Handle...");

                super_retval = WinUSBApi.WinUsb_Free(handle);
                // Zeroing the handle makes IsInvalid true, so a later release does not free it
                // again.
                handle = System.IntPtr.Zero;
            }
            return super_retval;   
        }
    }
}
