using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;

namespace CommunicationDLL
{
    /// <summary>
    /// The frame handling the byte-stream transports share (TCP, WinUSB pipes, HID reports): one
    /// read thread cuts the incoming bytes into frames (AB CD DC BA, a big-endian 16-bit total
    /// length, the rest), hands frames whose byte [7] is SI_CMD_POST (0x70, sent by the probe on
    /// its own) to the callback, and queues the others as replies for the synchronous Write.
    /// </summary>
    internal abstract class FrameStreamDevice : ICommDevice
    {
        protected string device_name;
        Comm.DeviceCallBack callback;
        readonly object state_lock = new object();
        readonly object write_lock = new object();
        BlockingCollection<byte[]> replies = new BlockingCollection<byte[]>();
        Thread read_thread;
        volatile bool is_open;

        /// <summary>Opens the link to the named device; false or an exception means it failed.</summary>
        protected abstract bool OpenLink(string name);
        protected abstract void CloseLink();
        /// <summary>Blocks until bytes arrive; 0 means the link closed.</summary>
        protected abstract int ReadLink(byte[] buf, int offset, int count);
        protected abstract void WriteLink(byte[] buf, int w_time_out);
        public abstract byte GetDeviceType();

        public virtual void Initialize(string name)
        {
            if (device_name != name)
            {
                Close();
                device_name = name;
            }
        }

        public virtual uint GetStatus()
        {
            return GetDeviceType();
        }

        public uint RegCallback(Comm.DeviceCallBack proc)
        {
            callback = proc;
            return (uint)BuiltIn.DEV_SUCCESS;
        }

        public uint Open()
        {
            lock (state_lock)
            {
                if (is_open)
                {
                    return (uint)BuiltIn.DEV_SUCCESS;
                }
                try
                {
                    if (device_name == null || !OpenLink(device_name))
                    {
                        return (uint)BuiltIn.DEV_OPEN_FAIL;
                    }
                }
                catch (Exception e)
                {
                    WriteLog(GetType().Name + " open " + device_name + ": " + e.Message);
                    return (uint)BuiltIn.DEV_OPEN_FAIL;
                }
                replies = new BlockingCollection<byte[]>();
                is_open = true;
                read_thread = new Thread(ReadLoop) { IsBackground = true, Name = GetType().Name + " read" };
                read_thread.Start(replies);
                return (uint)BuiltIn.DEV_SUCCESS;
            }
        }

        public uint Close()
        {
            Thread reader;
            lock (state_lock)
            {
                if (!is_open)
                {
                    return (uint)BuiltIn.DEV_SUCCESS;
                }
                is_open = false;
                try { CloseLink(); } catch (Exception) { }
                reader = read_thread;
                read_thread = null;
            }
            if (reader != null && reader != Thread.CurrentThread)
            {
                reader.Join(2000);
            }
            return (uint)BuiltIn.DEV_SUCCESS;
        }

        public uint Read(ref byte[] buf)
        {
            if (!is_open && Open() != 0)
            {
                return (uint)BuiltIn.DEV_OPEN_FAIL;
            }
            return replies.TryTake(out buf, 10000) && buf != null ? (uint)BuiltIn.DEV_SUCCESS : (uint)BuiltIn.DEV_READ_ERROR;
        }

        public uint Write(ref byte[] buf)
        {
            return Write(ref buf, -1);
        }

        public uint Write(ref byte[] in_buf, int w_time_out)
        {
            if (!is_open && Open() != 0)
            {
                return (uint)ConstantDefine.D_NotConnected;
            }
            lock (write_lock)
            {
                try
                {
                    WriteLink(in_buf, w_time_out);
                    return (uint)BuiltIn.DEV_SUCCESS;
                }
                catch (Exception e)
                {
                    WriteLog(GetType().Name + " write: " + e.Message);
                    Close();
                    return (uint)BuiltIn.DEV_WRITE_ERROR;
                }
            }
        }

        /// <summary>
        /// Writes a frame and returns the next reply frame. As SiUSBComm does, a reply whose byte
        /// [7] differs from the request's is refused (1), and a missing reply is a timeout (2).
        /// </summary>
        public uint Write(ref byte[] in_buf, ref byte[] out_buf, int r_time_out, int w_time_out, int wait_time)
        {
            lock (write_lock)
            {
                byte[] stale;
                while (replies.TryTake(out stale)) { }

                uint status = Write(ref in_buf, w_time_out);
                if (status != 0)
                {
                    return status;
                }
                if (wait_time > 0)
                {
                    Thread.Sleep(wait_time);
                }
                byte[] reply;
                if (!replies.TryTake(out reply, r_time_out < 0 ? 10000 : r_time_out))
                {
                    return (uint)BuiltIn.DEV_TIME_OUT;
                }
                if (reply == null)
                {
                    return (uint)ConstantDefine.D_NotConnected;
                }
                if (in_buf.Length > 7 && reply.Length > 7 && in_buf[7] != reply[7])
                {
                    return 1;
                }
                out_buf = reply;
                return (uint)BuiltIn.DEV_SUCCESS;
            }
        }

        public virtual void SetQueryState(bool enable)
        {
        }

        void ReadLoop(object state)
        {
            BlockingCollection<byte[]> queue = (BlockingCollection<byte[]>)state;
            try
            {
                byte[] header = new byte[6];
                while (is_open)
                {
                    if (!ReadFull(header, 0, 6))
                    {
                        break;
                    }
                    // Resynchronise byte by byte until the frame marker lines up.
                    while (!(header[0] == 0xAB && header[1] == 0xCD && header[2] == 0xDC && header[3] == 0xBA))
                    {
                        Array.Copy(header, 1, header, 0, 5);
                        if (!ReadFull(header, 5, 1))
                        {
                            return;
                        }
                    }
                    int length = (header[4] << 8) | header[5];
                    if (length < 8)
                    {
                        continue;
                    }
                    byte[] frame = new byte[length];
                    header.CopyTo(frame, 0);
                    if (!ReadFull(frame, 6, length - 6))
                    {
                        break;
                    }
                    if (frame[7] == (byte)SiCmd.SI_CMD_POST)
                    {
                        Comm.DeviceCallBack cb = callback;
                        if (cb != null)
                        {
                            try { cb(ref frame); }
                            catch (Exception e) { WriteLog("callback: " + e.Message); }
                        }
                    }
                    else
                    {
                        queue.Add(frame);
                    }
                }
            }
            catch (Exception e)
            {
                if (is_open)
                {
                    WriteLog(GetType().Name + " read: " + e.Message);
                }
            }
            finally
            {
                // A waiting Write sees null and reports the link lost.
                queue.Add(null);
                if (is_open)
                {
                    Close();
                }
            }
        }

        bool ReadFull(byte[] buf, int offset, int count)
        {
            while (count > 0)
            {
                int n = ReadLink(buf, offset, count);
                if (n <= 0)
                {
                    return false;
                }
                offset += n;
                count -= n;
            }
            return true;
        }

        static readonly string log_file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", "CommunicationDLL.log");
        static readonly object log_lock = new object();

        /// <summary>Appends a line to CommunicationDLL.log beside the assembly, only if that file exists.</summary>
        internal static void WriteLog(string message)
        {
            try
            {
                lock (log_lock)
                {
                    if (File.Exists(log_file))
                    {
                        File.AppendAllText(log_file, DateTime.Now.ToString("HH:mm:ss.fff ") + message + Environment.NewLine);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
