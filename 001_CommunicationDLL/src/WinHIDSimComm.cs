using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CommunicationDLL
{
    /// <summary>
    /// The ES-Link II Pro probe, a HID device (hid.dll): a frame goes out split into output
    /// reports (report id 0, zero padded) and comes back in input reports; the frame reader skips
    /// the padding.
    /// </summary>
    internal class WinHIDSimComm : PacketDevice
    {
        const string product_mark = "LINK";

        SafeFileHandle file;
        FileStream stream;
        int input_length, output_length;

        public WinHIDSimComm() : base("ESLinkII-Pro-") { }

        public static void Log(string message)
        {
            WriteLog(message);
        }

        /// <summary>The HID devices whose product string names an ES-Link probe.</summary>
        protected override List<string> FindPaths()
        {
            Guid hid;
            WinUSBApi.HidD_GetHidGuid(out hid);
            List<string> paths = new List<string>();
            foreach (string path in WinUSBApi.GetDevicePaths(hid))
            {
                using (SafeFileHandle h = WinUSBApi.OpenPath(path, 0))
                {
                    byte[] product = new byte[256];
                    if (!h.IsInvalid && WinUSBApi.HidD_GetProductString(h, product, product.Length)
                        && Encoding.Unicode.GetString(product).ToUpperInvariant().Contains(product_mark))
                    {
                        paths.Add(path);
                    }
                }
            }
            return paths;
        }

        protected override bool OpenLink(string name)
        {
            string path = PathOf(name);
            if (path == null)
            {
                return false;
            }
            file = WinUSBApi.OpenPath(path, WinUSBApi.FILE_FLAG_OVERLAPPED);
            if (file.IsInvalid)
            {
                return false;
            }
            IntPtr preparsed;
            WinUSBApi.HIDP_CAPS caps = new WinUSBApi.HIDP_CAPS();
            if (WinUSBApi.HidD_GetPreparsedData(file, out preparsed))
            {
                WinUSBApi.HidP_GetCaps(preparsed, ref caps);
                WinUSBApi.HidD_FreePreparsedData(preparsed);
            }
            input_length = Math.Max((int)caps.InputReportByteLength, 2);
            output_length = Math.Max((int)caps.OutputReportByteLength, 2);
            stream = new FileStream(file, FileAccess.ReadWrite, input_length, true);
            return true;
        }

        protected override void CloseLink()
        {
            base.CloseLink();
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
            file = null;
        }

        protected override byte[] ReadPacket()
        {
            FileStream s = stream;
            byte[] report = new byte[input_length];
            if (s == null || s.Read(report, 0, report.Length) <= 1)
            {
                return null;
            }
            byte[] data = new byte[report.Length - 1];
            Array.Copy(report, 1, data, 0, data.Length);
            return data;
        }

        protected override void WriteLink(byte[] buf, int w_time_out)
        {
            int chunk = output_length - 1;
            for (int offset = 0; offset < buf.Length; offset += chunk)
            {
                byte[] report = new byte[output_length];
                Array.Copy(buf, offset, report, 1, Math.Min(chunk, buf.Length - offset));
                stream.Write(report, 0, report.Length);
            }
            stream.Flush();
        }
    }
}
