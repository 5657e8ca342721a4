/*
 * Wraps the SiUSBXp.dll driver functions declared in SiCaller to list USB devices, read their
 * product strings, and open, read, write, flush and close one device at a time. An SiPort instance
 * holds the driver handle together with the index it was opened by, and treats the device as open
 * only while both are set. Write, IsValidDevice and CloseDevice query the device count and the
 * link-name string again before acting, so a device that has vanished is caught before the handle
 * is used. Read and Write swap in their own driver-wide timeouts for the length of the call and
 * restore the previous ones afterwards.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

namespace CommunicationDLL
{
    /// <summary>
    /// initialize, open, close, ...
    /// </summary>
    class SiPort
    {
           /// <summary>
           /// handle and device_id are set together by OpenDevice and cleared together by both
           /// close methods; IsOpen needs both.
           /// </summary>
           private IntPtr handle = IntPtr.Zero;
        private int device_id = -1;
        private static byte[] product_string_buffer = new byte[(int)SiCaller.SI_MaxDeviceStringLength];
        private static StringBuilder builder = new StringBuilder();

        public int CurrnetDeviceID
        {
            get
            {
                return device_id;
            }
        }

        /// <summary>
        /// Total bytes reported written by successful Write calls on this instance.
        /// </summary>
        public int WriteCount
        {
            get
            {
                return writed;
            }
        }

        /// <summary>
        /// Each field stays null when the driver fails to return that string.
        /// </summary>
        public struct DeviceInfo
        {
            public string Serial;
            public string Description;
            public string LinkName;
            public string VID ;
            public string PID ;
        };

        /// <summary>
        /// A failed driver call, or no driver DLL at all, is reported as zero devices, so callers
        /// see nothing to open.
        /// </summary>
        public static int GetDeviceCount()
        {
            uint count = 0;
            try {
                if (SiCaller.SI_GetNumDevices(out count) == (int)SiCaller.SI_Success) {
                    return (int)count;
                }
            } catch (DllNotFoundException) {
            }
            return 0;
        }

        public static bool GetDeviceName(int id, out DeviceInfo device)
        {
            device = new DeviceInfo();
            uint uid = (uint)id;
            // One 256-byte block, matching SI_MaxDeviceStringLength, is reused for all five
            // queries; each result is read as a zero-terminated ANSI string.
            IntPtr ptr = Marshal.AllocCoTaskMem(256);

            if (SiCaller.SI_GetProductString(uid, ptr, (uint)SiCaller.SI_ProductSerialNumber) == (int)SiCaller.SI_Success) {
                device.Serial = Marshal.PtrToStringAnsi(ptr);
            }
            if (SiCaller.SI_GetProductString(uid, ptr, (uint)SiCaller.SI_ProductDescription) == (int)SiCaller.SI_Success) {
                device.Description = Marshal.PtrToStringAnsi(ptr);
            }
            if (SiCaller.SI_GetProductString(uid, ptr, (uint)SiCaller.SI_ProductLinkName) == (int)SiCaller.SI_Success) {
                device.LinkName = Marshal.PtrToStringAnsi(ptr);
            }
            if (SiCaller.SI_GetProductString(uid, ptr, (uint)SiCaller.SI_ProductVID) == (int)SiCaller.SI_Success) {
                device.VID = Marshal.PtrToStringAnsi(ptr);
            }
            if (SiCaller.SI_GetProductString(uid, ptr, (uint)SiCaller.SI_ProductPID) == (int)SiCaller.SI_Success) {
                device.PID = Marshal.PtrToStringAnsi(ptr);
            }

            // Returns true even when every query failed, so callers must check the fields for
            // null.
            return true;
        }

        public bool IsOpen()
        {
            if (handle == IntPtr.Zero || device_id == -1) {
                return false;
            }

            return true;
        }

        public bool OpenDevice(int id)
        {
            // id is a zero-based index and must be below the current device count.
            if (id >= GetDeviceCount()) {
                return false;
            }

            // An instance holds one device at a time; it has to be closed before another can be
            // opened.
            if (IsOpen() == true) {
                return false;
            }

            IntPtr product_string_ptr = Marshal.AllocCoTaskMem((int)SiCaller.SI_MaxDeviceStringLength);

            // The link-name query checks that the device at this index answers before it is
            // opened.
            int status = SiCaller.SI_GetProductString((uint)id, product_string_ptr, (uint)SiCaller.SI_ProductLinkName);
            if (status != (int)SiCaller.SI_Success) {
                return false;
            }

            IntPtr device_handle = IntPtr.Zero;
            if (SiCaller.SI_Open((uint)id, ref device_handle) != (int)SiCaller.SI_Success) {
                return false;
            }

            // Transmit and receive buffers are both flushed so data left from an earlier session
            // is not read.
            SiCaller.SI_FlushBuffers(device_handle, 1, 1);

            // State is stored only after SI_Open succeeds, so a failed open leaves the instance
            // closed.
            handle = device_handle;
            device_id = id;

            return true;
        }

        public bool IsValidDevice()
        {
            if (!IsOpen()) {
                return false;
            }

            // Indexes can shift when devices are unplugged, so the index is rechecked against the
            // count and the device must still answer the link-name query.
            if (device_id >= GetDeviceCount()) {
                return false;
            }
            IntPtr product_string_ptr = Marshal.AllocCoTaskMem((int)SiCaller.SI_MaxDeviceStringLength);
            int status = SiCaller.SI_GetProductString((uint)device_id, product_string_ptr, (uint)SiCaller.SI_ProductLinkName);
            Marshal.FreeCoTaskMem(product_string_ptr);
            if (status != (int)SiCaller.SI_Success) {
                return false;
            }
        
            return true;
        }

        public bool CloseDevice()
        {
            // The driver closes the handle only if the device is still listed and answers; in
            // every case the instance forgets the handle and reports true.
            if (handle != IntPtr.Zero && device_id < GetDeviceCount()) {
                IntPtr product_string_ptr = Marshal.AllocCoTaskMem((int)SiCaller.SI_MaxDeviceStringLength);
                int status = SiCaller.SI_GetProductString((uint)device_id, product_string_ptr, (uint)SiCaller.SI_ProductLinkName);
                if (status == (int)SiCaller.SI_Success) {
                    SiCaller.SI_FlushBuffers(handle, 1, 1);
                    SiCaller.SI_Close(handle);
                }
            }

            handle = IntPtr.Zero;
            device_id = -1;
            
            return true;
        }

        /// <summary>
        /// close device whitout check
        /// </summary>
        /// <returns></returns>
        public bool CloseDeviceEx()
        {
            // Unlike CloseDevice, closes any non-zero handle without asking whether the device is
            // still listed.
            if (handle != IntPtr.Zero) {
                SiCaller.SI_FlushBuffers(handle, 1, 1);
                SiCaller.SI_Close(handle);
            }

            handle = IntPtr.Zero;
            device_id = -1;

            return true;
        }

        public int CheckReadDataLength()
        {
            if (!IsOpen()) {
                return 0;
            }

            uint length = 0;
            uint status = 0;
            // Gives the number of bytes waiting in the receive queue; a closed device or failed
            // query yields 0, the same as an empty queue.
            if (SiCaller.SI_CheckRXQueue(handle, ref length, ref status) != (int)SiCaller.SI_Success) {
                return 0;
            }

            return (int)length;
        }

        public void FlushBuffer()
        {
            if (IsOpen() == true) {
                SiCaller.SI_FlushBuffers(handle, 1, 1);
            }
        }

        /// <summary>
        /// read data , blocking
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="buffer_length"></param>
        /// <param name="overlapped"></param>
        /// <param name="read_count"></param>
        /// <returns></returns>
        public bool Read(ref byte[] buffer, int buffer_length, Overlapped overlapped, out int read_count)
        {
            if (!IsOpen()) {
                read_count = 0;
                return false;
            }

            uint old_read, old_write;
            SiCaller.SI_GetTimeouts(out old_read, out old_write);
            // SI_SetTimeouts takes no handle, so the driver-wide timeouts are saved, set to a 100
            // ms read limit for this call, and restored after the read.
            SiCaller.SI_SetTimeouts(100, 0);

            IntPtr to_overlapped;
            // A supplied Overlapped is copied into unmanaged memory so the driver receives a
            // pointer; null passes a null pointer.
            if (overlapped == null)
            {
                to_overlapped = IntPtr.Zero;
            }
            else
            {
                int size = Marshal.SizeOf(overlapped);
                to_overlapped = Marshal.AllocCoTaskMem(size);
                Marshal.StructureToPtr(overlapped, to_overlapped, false);
            }

            uint real_length;
            // The driver fills an unmanaged block of buffer_length bytes, so the caller's array
            // must hold at least that many.
            IntPtr buf = Marshal.AllocCoTaskMem(buffer_length);
            int status = SiCaller.SI_Read(handle, buf, (uint)buffer_length, out real_length, to_overlapped);

            unsafe
            {
                // Only real_length bytes are copied into buffer, starting at index 0; this happens
                // before the status is checked.
                UnmanagedMemoryStream stream = new UnmanagedMemoryStream((byte*)buf.ToPointer(), real_length);
                stream.Read(buffer, 0, (int)real_length);
            }
            Marshal.FreeCoTaskMem(buf);

            SiCaller.SI_SetTimeouts(old_read, old_write);

            // On failure read_count is 0 even if some bytes were copied.
            if (status != (int)SiCaller.SI_Success)
            {
                read_count = 0;
                return false;
            }

            read_count = (int)real_length;
            return true;
        }

        /// <summary>
        /// write data , blocking
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="buffer_length"></param>
        /// <param name="overlapped"></param>
        /// <param name="write_count"></param>
        /// <returns></returns>
        public bool Write(byte[] buffer, int buffer_length, Overlapped overlapped, out int write_count)
        {
            write_count = 0;
            if (IsOpen() == false) {
                return false;
            }

            // Same presence check as IsValidDevice, repeated before each write.
            if (device_id >= GetDeviceCount()) {
                return false;
            }

            IntPtr product_string_ptr = Marshal.AllocCoTaskMem((int)SiCaller.SI_MaxDeviceStringLength);
            int status = SiCaller.SI_GetProductString((uint)device_id, product_string_ptr, (uint)SiCaller.SI_ProductLinkName);
            Marshal.FreeCoTaskMem(product_string_ptr);
            if (status != (int)SiCaller.SI_Success) {
                return false;
            }

            uint old_read, old_write;
            SiCaller.SI_GetTimeouts(out old_read, out old_write);

            // Write gets a 3000 ms limit and read 0 while SI_Write runs; the previous values are
            // restored right after it returns.
            SiCaller.SI_SetTimeouts(0, 3000);

            IntPtr to_overlapped;
            if (overlapped == null) {
                to_overlapped = IntPtr.Zero;
            } else {
                int size = Marshal.SizeOf(overlapped);
                to_overlapped = Marshal.AllocCoTaskMem(size);
                Marshal.StructureToPtr(overlapped, to_overlapped, false);
            }

            uint out_length;
            
            status = SiCaller.SI_Write(handle, buffer, (uint)buffer_length, out out_length, to_overlapped);
            SiCaller.SI_SetTimeouts(old_read, old_write);

            if (status != (int)SiCaller.SI_Success) {
                write_count = 0;
                return false;
            }

            write_count = (int)out_length;
            // Only successful writes add to the running total reported by WriteCount.
            writed += write_count;
            return true;
        }

        private static string ByteArrayToString(byte[] buffer)
        {
            // The shared static builder is reset, then bytes up to the first zero are appended,
            // each mapped to the char with the same code.
            builder.Length = 0;

            foreach (byte ch in buffer) {
                if (ch == 0) {
                    break;
                }
                builder.Append((char)ch);
            }

            return builder.ToString();
        }

        private int writed = 0;     // writed bytes statistics
    }

    /// <summary>
    /// dll calls
    /// </summary>
    class SiCaller
    {
        /// <summary>
        /// Driver status for success; every wrapper compares return codes against it.
        /// </summary>
        public const int SI_Success = 0;
        public const int SI_MaxDeviceStringLength = 256;

        /// <summary>
        /// Values for the flag argument of SI_GetProductString, choosing which string is returned.
        /// </summary>
        public const int SI_ProductSerialNumber = 0;
        public const int SI_ProductDescription = 1;
        public const int SI_ProductLinkName = 2;
        public const int SI_ProductVID = 3;
        public const int SI_ProductPID = 4;

        /// <summary>
        /// Every import below binds to this DLL with the stdcall convention; GetDeviceCount turns a
        /// missing DLL into zero devices.
        /// </summary>
        private const string si_dll = "SiUSBXp.dll";

        [DllImport(si_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int SI_GetNumDevices(out uint device_count);

        [DllImport(si_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int SI_GetProductString(uint device_number, IntPtr device_string, uint flag);

        [DllImport(si_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int SI_Open(uint device, ref IntPtr handle);

        [DllImport(si_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int SI_Close(IntPtr handle);

        [DllImport(si_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int SI_Read(IntPtr handle, IntPtr buffer, uint to_read, out uint real_length, IntPtr overlapped);

        [DllImport(si_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int SI_Write(IntPtr handle, byte[] buffer, uint to_write, out uint real_length, IntPtr overlapped);

        /// <summary>
        /// The wrappers always pass 1 for both transmit and receive.
        /// </summary>
        [DllImport(si_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int SI_FlushBuffers(IntPtr handle, byte transmit, byte receive);

        [DllImport(si_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int SI_SetTimeouts(uint read_timeout, uint write_timeout);

        [DllImport(si_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int SI_GetTimeouts(out uint read_timeout, out uint write_timeout);

        [DllImport(si_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int SI_CheckRXQueue(IntPtr handle, ref uint byte_number_in_queue, ref uint status);
    }
}
