using System;
using System.Collections.Generic;

namespace CommunicationDLL
{
    /// <summary>
    /// A USB probe whose bytes come in packets (WinUSB bulk transfers, HID reports). Lists the
    /// present devices as "&lt;prefix&gt;&lt;n&gt;" names and keeps each name's device path.
    /// </summary>
    internal abstract class PacketDevice : FrameStreamDevice
    {
        readonly string name_prefix;
        protected Dictionary<string, string> device_paths = new Dictionary<string, string>();
        byte[] pending;
        int pending_pos;

        protected PacketDevice(string prefix)
        {
            name_prefix = prefix;
        }

        /// <summary>The device paths of the present probes; throws off Windows.</summary>
        protected abstract List<string> FindPaths();

        /// <summary>Blocks for the next packet; null means the link closed.</summary>
        protected abstract byte[] ReadPacket();

        public override byte GetDeviceType()
        {
            return (byte)DeviceType.DT_USB;
        }

        public string[] GetDeviceList()
        {
            Dictionary<string, string> found = new Dictionary<string, string>();
            try
            {
                foreach (string path in FindPaths())
                {
                    found[name_prefix + (found.Count + 1)] = path;
                }
            }
            catch (Exception e)
            {
                // DllNotFoundException off Windows: no device of this kind.
                WriteLog(GetType().Name + " list: " + e.Message);
            }
            device_paths = found;
            return Utils.GetArray(found.Keys);
        }

        protected string PathOf(string name)
        {
            string path;
            return device_paths.TryGetValue(name, out path) ? path : null;
        }

        protected override int ReadLink(byte[] buf, int offset, int count)
        {
            while (pending == null || pending_pos >= pending.Length)
            {
                pending = ReadPacket();
                pending_pos = 0;
                if (pending == null)
                {
                    return 0;
                }
            }
            int n = Math.Min(count, pending.Length - pending_pos);
            Array.Copy(pending, pending_pos, buf, offset, n);
            pending_pos += n;
            return n;
        }

        protected override void CloseLink()
        {
            pending = null;
        }
    }
}
