using System;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace CommunicationDLL
{
    /// <summary>
    /// A probe on the WinUSB driver (winusb.dll): frames go out on the bulk OUT pipe and come in
    /// on the bulk IN pipe of the interface whose GUID the probe's driver registers.
    /// </summary>
    internal class WinUSBComm : PacketDevice
    {
        /// <summary>Interface GUID of the 32-bit ES-Link probes' WinUSB driver.</summary>
        public static readonly Guid ESLinkInterface = new Guid("5C0B1E6A-4F3D-4C1B-9F61-3E1A2B7C8D01");

        readonly Guid interface_guid;
        SafeFileHandle file;
        SafeWinUsbInterfaceHandle usb;
        byte pipe_in, pipe_out;

        public WinUSBComm() : this(ESLinkInterface, "ESLink") { }

        protected WinUSBComm(Guid guid, string prefix) : base(prefix)
        {
            interface_guid = guid;
        }

        protected override List<string> FindPaths()
        {
            return WinUSBApi.GetDevicePaths(interface_guid);
        }

        protected override bool OpenLink(string name)
        {
            string path = PathOf(name);
            if (path == null)
            {
                return false;
            }
            file = WinUSBApi.OpenPath(path, WinUSBApi.FILE_ATTRIBUTE_NORMAL | WinUSBApi.FILE_FLAG_OVERLAPPED);
            IntPtr handle;
            if (file.IsInvalid || !WinUSBApi.WinUsb_Initialize(file, out handle))
            {
                file.Dispose();
                return false;
            }
            usb = new SafeWinUsbInterfaceHandle(handle);

            WinUSBApi.USB_INTERFACE_DESCRIPTOR descriptor;
            WinUSBApi.WinUsb_QueryInterfaceSettings(usb, 0, out descriptor);
            for (byte i = 0; i < descriptor.bNumEndpoints; ++i)
            {
                WinUSBApi.WINUSB_PIPE_INFORMATION pipe;
                if (WinUSBApi.WinUsb_QueryPipe(usb, 0, i, out pipe) && pipe.PipeType == WinUSBApi.UsbdPipeTypeBulk)
                {
                    if ((pipe.PipeId & 0x80) != 0)
                    {
                        pipe_in = pipe.PipeId;
                    }
                    else
                    {
                        pipe_out = pipe.PipeId;
                    }
                }
            }
            return pipe_in != 0 && pipe_out != 0;
        }

        protected override void CloseLink()
        {
            base.CloseLink();
            if (usb != null)
            {
                WinUSBApi.WinUsb_AbortPipe(usb, pipe_in);
                usb.Dispose();
                usb = null;
            }
            if (file != null)
            {
                file.Dispose();
                file = null;
            }
        }

        protected override byte[] ReadPacket()
        {
            byte[] buf = new byte[512];
            uint count;
            SafeWinUsbInterfaceHandle h = usb;
            if (h == null || !WinUSBApi.WinUsb_ReadPipe(h, pipe_in, buf, (uint)buf.Length, out count, IntPtr.Zero))
            {
                return null;
            }
            Array.Resize(ref buf, (int)count);
            return buf;
        }

        protected override void WriteLink(byte[] buf, int w_time_out)
        {
            uint timeout = w_time_out < 0 ? 0u : (uint)w_time_out;
            WinUSBApi.WinUsb_SetPipePolicy(usb, pipe_out, WinUSBApi.PIPE_TRANSFER_TIMEOUT, 4, ref timeout);
            uint written;
            if (!WinUSBApi.WinUsb_WritePipe(usb, pipe_out, buf, (uint)buf.Length, out written, IntPtr.Zero) || written != buf.Length)
            {
                throw new System.IO.IOException("WinUsb_WritePipe failed");
            }
        }
    }

    /// <summary>
    /// The 32-bit probes (device types 0x20xx) on their own WinUSB interface; the low byte of the
    /// type is the probe model, which the driver does not report, so every present probe is listed.
    /// </summary>
    internal class UsbComm : WinUSBComm
    {
        public static readonly Guid UsbInterface = new Guid("5C0B1E6A-4F3D-4C1B-9F61-3E1A2B7C8D02");

        public UsbComm() : base(UsbInterface, "USB") { }

        public string[] GetDeviceNames(int model)
        {
            return GetDeviceList();
        }
    }

    /// <summary>The ES-Link II probe of the 8-bit chips on WinUSB; its names tell DeviceManager.GetDeviceType the model.</summary>
    internal class WinUSBSimComm : WinUSBComm
    {
        public static readonly Guid ESLink2Interface = new Guid("5C0B1E6A-4F3D-4C1B-9F61-3E1A2B7C8D03");

        public WinUSBSimComm() : base(ESLink2Interface, "ESLinkII-") { }

        public static void Log(string message)
        {
            WriteLog(message);
        }
    }
}
