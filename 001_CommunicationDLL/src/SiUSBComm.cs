/*
 * Implements ICommDevice over a SiPort USB device. A single background read thread does all port
 * I/O. Write stages its bytes in write_data_buffer, raises write_flag, wakes the thread through
 * readloop_event, and then waits on write_event. The thread writes the bytes and switches to
 * reading, parsing frames that start with the marker AB CD DC BA followed by a 16-bit length.
 * Parsed frames go to read_data_buffer and signal read_wait_event, or go to the callback when byte
 * 7 is 0x70. Call GetPortNames before Initialize, which maps a display name to a device index.
 */
namespace CommunicationDLL
{
    using System;
    using System.Threading;
    using System.Collections.Generic;

    internal class SiUSBComm : ICommDevice
    {
        /// <summary>
        /// These locks are static, so Write calls are serialised across every instance.
        /// </summary>
        static private object write_lock = new object();
        static private object read_lock = new object();

		/// <summary>
		/// Capacity of both staging buffers. An append that would bring the index to 4096 or more
		/// is not stored.
		/// </summary>
		private const int data_length = 4 * 1024;  //数据缓冲长度
        private const int read_buffer_length = 1024;

        private Thread read_thread;
        private Timer read_timer;
        private TimerCallback timer_dalegate;

        private Comm.DeviceCallBack callback = null;
        private SiPort port = null;

        /// <summary>
        /// Device index set by Initialize. It stays -1 until then, and Array.IndexOf also yields -1
        /// for an unknown name.
        /// </summary>
        int device_id = -1;
        string[] devices = null;

        /// <summary>
        /// Wakes the read thread, both for a read pass and for a pending write.
        /// </summary>
        AutoResetEvent readloop_event = null;
        AutoResetEvent writeloop_event = null;
        AutoResetEvent write_event = null;

        private bool read_flag = false;
        private bool write_flag = false;
        private bool exit_flag = false;

        private byte[] write_data_buffer = new byte[data_length];
        private int write_data_index = 0;

        private byte[] read_data_buffer = new byte[data_length];
        private int read_data_index = 0;

        /// <summary>
        /// Polls left in the current read pass. It is set to 100 after each write, and -1 ends the
        /// pass.
        /// </summary>
        private int read_wait_count = -1;
        AutoResetEvent read_wait_event = null;
        /// <summary>
        /// Static map from USB serial number to display name, so a device keeps its name across
        /// GetPortNames calls and across instances.
        /// </summary>
        static private Dictionary<string, string> serial_to_display = new Dictionary<string,string>();

        /// <summary>
        /// Buffers are cached by size and reused, so an array already handed out is overwritten by
        /// the next frame of the same length.
        /// </summary>
        Dictionary<uint, byte[]> read_data_dict = new Dictionary<uint,byte[]>();
        Dictionary<uint, byte[]> whole_data_dict = new Dictionary<uint,byte[]>();
        Dictionary<int, byte[]> get_data_dict = new Dictionary<int,byte[]>();

        public SiUSBComm()
        {
            port = new SiPort();
            device_id = -1;

            readloop_event = new AutoResetEvent(false);
            writeloop_event = new AutoResetEvent(false);
            write_event = new AutoResetEvent(false);
            timer_dalegate = new TimerCallback(ReadTimerTick);
            read_wait_event = new AutoResetEvent(false);

            ClearWriteBuffer();
            ClearReadBuffer();
        }

        /// <summary>
        /// Gives each connected device a display name. A serial seen before keeps its old name; a
        /// new one gets the lowest unused number, starting at 1.
        /// </summary>
        public string[] GetPortNames()
        {
            int count = SiPort.GetDeviceCount();
            WinHIDSimComm.Log("SiUSBComm count" + count);

            int start_index = 1;
            List<int> is_exist = new List<int>();
            // Collects numbers already in use. For example, "ES10M3" with its first five
            // characters removed gives 3, and "ICD2" gives 2. Names that do not parse are ignored.
            foreach (string value in serial_to_display.Values)
            {
                if (value.ToUpper().Contains("HR10M") || value.ToUpper().Contains("ES10M"))
                {
                    try
                    {
                        is_exist.Add(int.Parse(value.Remove(0, 5)));
                    }
                    catch
                    {
                    }
                }
                else if (value.ToUpper().Contains("ICD"))
                {
                    try
                    {
                        is_exist.Add(int.Parse(value.Remove(0, 3)));
                    }
                    catch
                    {
                    }
                }
            }

            Dictionary<string, string> new_serial_to_display = new Dictionary<string, string>();

            for (int i = 0; i < count; i++)
            {
                SiPort.DeviceInfo dev_info;
                if (SiPort.GetDeviceName(i, out dev_info) == true)
                {
                    if (Utils.FindString(serial_to_display.Keys, dev_info.Serial))
                    {
                        new_serial_to_display.Add(dev_info.Serial, serial_to_display[dev_info.Serial]);
                    }
                    else
                    {
                        // For example, with numbers {1, 3} in use, the first new device becomes
                        // "ES10M2", and the next skips 3 and gets 4.
                        while (is_exist.Contains(start_index))
                        {
                            start_index++;
                        }

                        string display;
                        // Serial numbers containing "ICE" get the ICD prefix; all others get
                        // ES10M.
                        if (dev_info.Serial.ToUpper().Contains("ICE"))
                        {
                            display = "ICD" + start_index;
                        }
                        else
                        {
                            display = "ES10M" + start_index;
                        }

                        is_exist.Add(start_index++);

                        new_serial_to_display.Add(dev_info.Serial, display);
                    }
                }
            }

            this.devices = Utils.GetArray(new_serial_to_display.Values);
            // Replacing the map drops serials that are no longer connected, which frees their
            // numbers for later calls.
            serial_to_display = new_serial_to_display;

            return this.devices;
        }

        /// <summary>
        /// devices is filled by GetPortNames, so that must run first; Array.IndexOf throws when the
        /// array is null.
        /// </summary>
        public void Initialize(string name)
        {
            device_id = Array.IndexOf(devices, name);
        }

        public byte GetDeviceType()
        {
            return 1;
        }

		public void ClearWriteBuffer()
		{
			write_data_index = 0;
		}

		public void ClearReadBuffer()
		{
			read_data_index = 0;
		}

        /// <summary>
        /// Returns 0 on success and 1 on failure, the same convention as the other uint results
        /// here.
        /// </summary>
        public uint Open()
        {
            if (Open(device_id))
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Reopening the current device does nothing. Switching to another device closes the port
        /// and aborts the old read thread before opening the new one.
        /// </summary>
        private bool Open(int device)
        {
            if (port.IsOpen())
            {
                if (device == port.CurrnetDeviceID)
                {
                    return true;
                }
                else
                {
                    port.CloseDevice();
                    if (read_thread != null)
                    {
                        read_thread.Abort();
                        read_thread = null;
                    }
                }
            }

            if (false == port.OpenDevice(device))
            {
                return false;
            }

            /* Read Thread */
            read_thread = new Thread(new ThreadStart(ReadThreadProc));
            read_thread.Name = "Read Thread";
            read_thread.IsBackground = true;
            read_thread.Start();

            return true;
        }

        public uint RegCallback(Comm.DeviceCallBack proc)
        {
            callback = proc;
            return 0;
        }

        public uint Close()
        {
            if (port.IsOpen())
            {
                port.CloseDevice();
            }

            if (read_thread != null)
            {
                read_thread.Abort();
                read_thread = null;
            }
            
            return 0;
        }

        public uint GetStatus()
        {
            return 1;
        }

        public uint Read(ref byte[] buf)
        {
            return 0;
        }

        /// <summary>
        /// Opens the port on demand. Under write_lock it stages the bytes, records port.WriteCount,
        /// and hands the work to the read thread. It succeeds only if write_event arrives within
        /// 3000 ms and WriteCount grew by exactly buffer.Length. The staging buffer is cleared on
        /// every path.
        /// </summary>
        public uint Write(ref byte[] buffer)
        {
            if (false == port.IsOpen())
            {
                if (Open() != 0)
                {
                    return 1;
                }
            }

            lock (write_lock)
            {
                AddWriteData(buffer, buffer.Length);
                int oldlen = port.WriteCount;
                // The reset comes before raising the flag so that an earlier signal cannot satisfy
                // this wait.
                write_event.Reset();
                write_flag = true;
                readloop_event.Set();

                if (write_event.WaitOne(3000))
                {
                    if (port.WriteCount - oldlen == buffer.Length)
                    {
                        ClearWriteBuffer();
                        return 0;
                    }
                }
            }

            ClearWriteBuffer();

            return 1;
        }

        public uint Write(ref byte[] in_buf, int w_time_out)
        {
            if (Write(ref in_buf) == 0)
            {
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Sends a request and waits for the reply. Returns 0 when a reply arrives whose byte 7
        /// matches the request's, 1 on write failure or mismatch, and 2 when nothing arrives within
        /// r_time_out (10000 ms when it is -1). Read state is reset before writing so an earlier
        /// reply is not mistaken for this one.
        /// </summary>
        public uint Write(ref byte[] in_buf, ref byte[] out_buf, int r_time_out, int w_time_out, int wait_time)
        {
            read_wait_event.Reset();
            ClearReadBuffer();
            if (Write(ref in_buf) == 0)
            {
                Thread.Sleep(wait_time);
                // Every path through the loop body returns or breaks on its first pass.
                while (true)
                {
                    r_time_out = r_time_out == -1 ? 10000 : r_time_out;
                    if (read_wait_event.WaitOne(r_time_out, false))
                    {
                        GetReadData(out out_buf);
                        // Byte 7 is the position AddReadData also tests for 0x70. Parsing requires
                        // a frame length of at least 8, which guarantees the reply has this byte.
                        if (in_buf[7] != out_buf[7])
                        {
                            return 1;
                        }
                        break;
                    }
                    else
                    {
                        return 2;
                    }
                }
            }
            else
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Loops on readloop_event. Each wakeup runs a read pass if read_flag is set, then sends
        /// any pending write, which immediately starts a new read pass with 100 polls. The thread
        /// returns when the port no longer reports a valid device.
        /// </summary>
        private void ReadThreadProc()
        {
            // The timer first fires after 250 ms and then every 50 ms, starting a read pass when
            // none is active.
            read_timer = new Timer(timer_dalegate, null, 250, 50);

            byte[] data_buf;
            byte[] header_buf = new byte[6];

            while (true)
            {
                if (readloop_event.WaitOne())
                {
                    if (read_flag)
                    {
                        if (port.IsValidDevice() == false)
                        {
                            port.CloseDeviceEx();
                            return;
                        }

                        // Fewer than 6 available bytes uses up one poll, since continue jumps to
                        // the loop test. Any parsed or rejected frame sets the count to -1, so a
                        // pass stores at most one frame, and leftover bytes wait for a later pass.
                        do  //一个MC帧包处理完成后，可能还有其他MC帧数据未读取，以读等待次数作为依据
                        {
                            int bytes_toread = port.CheckReadDataLength();
                            if (bytes_toread < 6)
                            {
                                --read_wait_count;
                                continue;
                            }

                            port.Read(ref header_buf, 6, null, out bytes_toread);
                            if (bytes_toread != 6)
                            {
                                read_wait_count = -1;
                                break;
                            }

                            if (header_buf[0] == 0xAB && header_buf[1] == 0xCD && header_buf[2] == 0xDC && header_buf[3] == 0xBA)
                            {
                                // The length in bytes 4–5 is big-endian and counts the whole frame
                                // including the 6 header bytes. For example, 0x00 0x10 gives 16,
                                // so 10 more bytes are read.
                                uint frame_len = ((uint)header_buf[4] << 8) + header_buf[5];
                                if (frame_len < 8)	//帧长度不足以包含帧头和功能码
                                {
                                    read_wait_count = -1;
                                    break;
                                }
                                uint header_len = frame_len - 6;

                                bytes_toread = port.CheckReadDataLength();
                                // Polls up to 100 more times for the rest of the frame. The read
                                // then proceeds anyway, and a short result ends the pass.
                                int k = 0;		//暴力等待，避免死等之类，实际发现MC ARM的串口数据到达速度相比MC host慢很多...
                                while (bytes_toread < header_len && k < 100)
                                {
                                    bytes_toread = port.CheckReadDataLength();
                                    ++k;
                                }

                                if (false == read_data_dict.ContainsKey(header_len))
                                {
                                    read_data_dict[header_len] = new byte[header_len];
                                }
                                data_buf = read_data_dict[header_len];
                                port.Read(ref data_buf, (int)header_len, null, out bytes_toread);
                                if (bytes_toread < header_len)	//读取长度太短
                                {
                                    read_wait_count = -1;
                                    break;
                                }

                                if (false == whole_data_dict.ContainsKey(header_len + 6))
                                {
                                    whole_data_dict[header_len + 6] = new byte[header_len+6];
                                }
                                byte[] whole_buf = whole_data_dict[header_len + 6];
                                header_buf.CopyTo(whole_buf, 0);
                                data_buf.CopyTo(whole_buf, 6);
                                // The stored frame is the 6 header bytes followed by the body,
                                // built in a size-cached buffer.
                                AddReadData(whole_buf, (int)header_len + 6);

                                read_wait_count = -1;
                            }
                            else
                            {
                                read_wait_count = -1;
                                break;
                            }

                        } while (read_wait_count > 0);

                        // Clearing read_flag lets the timer start the next pass.
                        read_flag = false;
                        readloop_event.Reset();
                    }

                    // After the bytes are written, write_event releases the waiting Write caller.
                    // Setting readloop_event makes the next WaitOne return at once for the
                    // 100-poll read pass.
                    if (write_flag)
                    {
                        int ok_count;
                        port.Write(write_data_buffer, write_data_index, null, out ok_count);
                        write_flag = false;
                        write_event.Set();

                        read_flag = true;
                        read_wait_count = 100;
                        readloop_event.Set();
                    }
                }
            }//while (true)
        }

		private void WriteThreadProc()
		{
			while (true)
			{
				if (writeloop_event.WaitOne())
				{
				}
			}
		}

		/// <summary>
		/// Data that would bring the index to 4096 or more is not staged. Write then sees a
		/// WriteCount mismatch for a non-empty buffer and returns 1.
		/// </summary>
		private void AddWriteData(byte[] buffer, int length)
		{
			if (write_data_index + length < data_length)
			{
				buffer.CopyTo(write_data_buffer, write_data_index);
				write_data_index += length;
			}
		}

        /// <summary>
        /// Stored frames accumulate, so several frames that arrive before GetReadData are returned
        /// together as one array.
        /// </summary>
        private void AddReadData(byte[] buffer, int length)
        {
            if (read_data_index + length < data_length)
            {
                // Frames with command byte 0x70 bypass the read buffer and go to the registered
                // callback; such a frame is dropped when no callback is registered.
                if (buffer[7] != 0x70)	//判断数据长度的命令。
                {
                    buffer.CopyTo(read_data_buffer, read_data_index);
                    read_data_index += length;

                    read_wait_event.Set();
                }
                else
                {
                    if (callback != null) callback.Invoke(ref buffer);
                }
            }
        }

        /// <summary>
        /// Copies the accumulated bytes into a size-cached array and empties the store. It returns
        /// -1 with a null buffer when nothing is stored. The returned array is reused by a later
        /// call with the same total length.
        /// </summary>
        public int GetReadData(out byte[] buffer)
        {
            if (read_data_index <= 0)
            {
                buffer = null;
                return -1;
            }
            if (false == get_data_dict.ContainsKey(read_data_index))
            {
                get_data_dict.Add(read_data_index, new byte[read_data_index]);
            }
            buffer = get_data_dict[read_data_index];
            for (int i = 0; i < read_data_index; i++)
            {
                buffer[i] = read_data_buffer[i];
            }

            ClearReadBuffer();
            return 0;
        }

        public int SendData(byte[] buffer)
        {
            if (Write(ref buffer) == 0)
            {
                return 0;
            }
            return 1;
        }

        public int PostData()
        {
            return 0;
        }

        /// <summary>
        /// Runs on the timer's thread and starts a read pass only when none is in progress.
        /// </summary>
        private void ReadTimerTick(object obj)
        {
            if (read_flag == false)
            {
                read_flag = true;
                readloop_event.Set();
            }
        }

        public void SetQueryState(bool enable)
        {
        }
    }
}
