/*
 * Drives a device through SiPort with one background thread that performs both the port writes and
 * the reads. Write copies the caller's bytes into a staging buffer, raises write_flag and wakes
 * that thread through readloop_event. The thread writes the bytes, signals write_event, then polls
 * for the reply. Each frame with a valid four-byte header is either appended to the read buffer
 * and announced on read_wait_event, or, for one function code, handed to the callback. A timer
 * also wakes the thread to pick up unsolicited frames. GetPortNames must run before Initialize,
 * and Initialize before Open.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace CommunicationDLL {
    /// <summary>
    /// Silicon Labs方式通讯
    /// </summary>
    class SiUSBComm : ICommDevice
    {
        #region 类和方法定义
        /// <summary>
        /// This lock is static, so Write calls on every instance of this class are serialized
        /// against each other.
        /// </summary>
        private static object write_lock = new object();
        private static object read_lock = new object();
        private Comm.DeviceCallBack callback = null;
        private SiPort port = null;
        private int device_id = -1;
        private string[] devices = null;

        /// <summary>
        /// Wakes ReadThreadProc. It is set by Write, by the timer tick, and by the thread itself
        /// after a write so that the reply poll follows at once.
        /// </summary>
        private AutoResetEvent readloop_event = null;
        private AutoResetEvent writeloop_event = null;
        private AutoResetEvent write_event = null;

        private Thread read_thread;
        private Timer read_timer;
        private TimerCallback timer_dalegate;
        /// <summary>
        /// These flags tell the woken thread which work to do. read_flag also stops the timer from
        /// requesting a new poll while one is still pending.
        /// </summary>
        private bool read_flag = false;
        private bool write_flag = false;
        private bool exit_flag = false;

        /// <summary>
        /// This is the capacity of both staging buffers. AddWriteData and AddReadData accept data
        /// only while the total stays strictly below 4096 bytes.
        /// </summary>
        private const int data_length = 4*1024;
        private byte[] write_data_buffer = new byte[data_length];
        private int write_data_index = 0;
        private byte[] read_data_buffer = new byte[data_length];
        private int read_data_index = 0;

        private const int read_buffer_length = 1024;
        /// <summary>
        /// Counts the polls left while waiting for a reply. It is 100 after a write and -1
        /// otherwise, so a timer-driven poll checks only once.
        /// </summary>
        private int read_wait_count = -1;
        private AutoResetEvent read_wait_event = null;
        /// <summary>
        /// These arrays are cached by size and reused, so every frame of a given length arrives in
        /// the same array and is overwritten by the next frame of that length.
        /// </summary>
        private Dictionary<uint, byte[]> read_data_dict = new Dictionary<uint, byte[]>();
        private Dictionary<uint, byte[]> whole_data_dict = new Dictionary<uint, byte[]>();
        private Dictionary<int, byte[]> get_data_dict = new Dictionary<int, byte[]>();

        /// <summary>
        /// 构造函数
        /// </summary>
        public SiUSBComm() {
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
        #endregion


        #region 设备基础操作
        /// <summary>
        /// A static map from device serial to display name. It is kept across calls so that a
        /// device keeps its name while it stays listed.
        /// </summary>
        private static Dictionary<string, string> serial_to_display = new Dictionary<string, string>();
        /// <summary>
        /// 获取串口设备，若有，返回串口名称（端口序号）
        /// </summary>
        /// <returns></returns>
        public string[] GetPortNames() {
            int dev_count = SiPort.GetDeviceCount();
            WinHIDSimComm.Log("SiUSBComm count" + dev_count);

            // 得到最终的设备显示名称
            int index = 1;
            List<int> used_index = new List<int>();
            // Collects the numbers already used by existing names. Both five-letter prefixes are
            // cut by the same length, so ES10M2 gives 2 and ICD3 gives 3. A name whose remainder
            // is not a number is skipped.
            foreach (string dis_str in serial_to_display.Values) {
                if (dis_str.ToUpper().Contains(@"HR10M") || dis_str.ToUpper().Contains(@"ES10M")) {
                    try { used_index.Add(int.Parse(dis_str.Remove(0, @"ES10M".Length))); }
                    catch { }
                }
                else if (dis_str.ToUpper().Contains(@"ICD")) {
                    try { used_index.Add(int.Parse(dis_str.Remove(0, @"ICD".Length))); }
                    catch { }
                }
            }

            Dictionary<string, string> serial_to_display_update = new Dictionary<string, string>();
            for (int i = 0; i < dev_count; i++) {
                SiPort.DeviceInfo info;
                if (SiPort.GetDeviceName(i, out info)) {
                    // Known serials keep their old names. Serials no longer reported are dropped,
                    // because only the update map is kept.
                    if (Utils.FindString(serial_to_display.Keys, info.Serial)) {
                        // 最基础应用
                        serial_to_display_update.Add(info.Serial, serial_to_display[info.Serial]);
                    }
                    else {
                        // 增加新仿真器，选择显示名字
                        for (; used_index.Contains(index); index++) { }
                        // A new serial takes the lowest free number, and both prefixes share one
                        // pool. For example, with 1 and 2 in use, a serial containing ICE becomes
                        // ICD3 and any other serial becomes ES10M3. The next new serial is then
                        // checked from 4.
                        string display_name = "";
                        if (info.Serial.ToUpper().Contains(@"ICE")) // ICE
                            display_name = @"ICD" + index;
                        else  // HR10M
                            display_name = @"ES10M" + index;
                        used_index.Add(index++);
                        serial_to_display_update.Add(info.Serial, display_name);
                    }
                        
                }
            }
            devices = Utils.GetArray(serial_to_display_update.Values);
            serial_to_display = serial_to_display_update;
            
            return devices;
        }

        /// <summary>
        /// 初始化对象
        /// </summary>
        /// <param name="name"></param>
        public void Initialize(string name) {
            // Stores the position of name in the array from the last GetPortNames call, or -1 if
            // it is absent. Open passes that position to the port as the device number.
            this.device_id = Array.IndexOf(devices, name);
        }

        public byte GetDeviceType() {
            return 1;
        }
        #endregion 


        #region 成员函数
        public void ClearWriteBuffer() {
            write_data_index = 0;
        }
        public void ClearReadBuffer() {
            this.read_data_index = 0;
        }

        /// <summary>
        /// 打开端口
        /// </summary>
        /// <returns></returns>
        public uint Open() {
            if (Open(device_id)) return 0;
            else return 1;
        }
        /// <summary>
        /// Reopening the device that is already open does nothing. Opening a different device
        /// closes the port and ends the old read thread first. Each successful open starts a new
        /// background read thread, and that thread starts the poll timer.
        /// </summary>
        private bool Open(int device) {
            if (port.IsOpen()) {
                if (device == port.CurrnetDeviceID)
                    return true;
                else {
                    port.CloseDevice();
                    if (read_thread != null) {
                        read_thread.Abort();
                        read_thread = null;
                    }
                }
            }
            if (!port.OpenDevice(device)) return false;

            read_thread = new Thread(ReadThreadProc);
            read_thread.Name = "Read Thread";
            read_thread.IsBackground = true;
            read_thread.Start();

            return true;
        }

        /// <summary>
        /// 注册回调函数
        /// </summary>
        /// <param name="proc"></param>
        /// <returns></returns>
        public uint RegCallback(Comm.DeviceCallBack proc) {
            this.callback = proc;
            return 0;
        }

        /// <summary>
        /// 关闭端口
        /// </summary>
        /// <returns></returns>
        public uint Close() {
            if (port.IsOpen()) port.CloseDevice();

            if (read_thread != null) { read_thread.Abort(); read_thread = null; }
            return 0;
        }

        public uint GetStatus() { return 1; }

        public uint Read(ref byte[] buf) { return 0; }
        
        /// <summary>
        /// 写操作
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public uint Write(ref byte[] buffer) {
            if (!port.IsOpen()) {
                if (Open() != 0)
                    return 1;
            }
            int pre_count;
            // The read thread does the actual port write; this method only stages the bytes, wakes
            // that thread and waits up to 3 s. Success requires WriteCount to rise by exactly
            // buffer.Length. Bytes refused by AddWriteData, a short write or a timeout therefore
            // return 1.
            lock (write_lock) {
                AddWriteData(buffer, buffer.Length);
                pre_count = port.WriteCount;

                // Reset first so that a signal left over from an earlier write cannot satisfy this
                // wait.
                write_event.Reset();
                write_flag = true;
                readloop_event.Set();
                if (!write_event.WaitOne(3000)) {
                    // 写指令超时时返回
                }
                else {
                    // 写成功
                    if ((port.WriteCount - pre_count) == buffer.Length) {
                        ClearWriteBuffer();
                        return 0;
                    }
                }
            }

            // Reached on a timeout or a short write. The staged bytes are discarded in both cases
            // so the next call starts empty.
            ClearWriteBuffer();
            return 1;
        }

        /// <summary>
        /// 写超时
        /// </summary>
        /// <param name="in_buf"></param>
        /// <param name="w_time_out"></param>
        /// <returns></returns>
        public uint Write(ref byte[] in_buf, int w_time_out) {
            if (Write(ref in_buf) == 0) return 0;
            else return 1;
        }

        /// <summary>
        /// 阻塞函数：写入后，接收数据，然后返回
        /// </summary>
        /// <param name="in_buf"></param>
        /// <param name="out_buf"></param>
        /// <param name="r_time_out"></param>
        /// <param name="w_time_out"></param>
        /// <param name="wait_time"></param>
        /// <returns></returns>
        public uint Write(ref byte[] in_buf, ref byte[] out_buf, int r_time_out, int w_time_out, int wait_time) {
            // Clearing both before writing means only frames that arrive after this request can
            // satisfy the wait. Returns 0 when the reply's byte 7 matches the request's byte 7, 1
            // on a failed write or a mismatched reply, and 2 when nothing arrives within
            // r_time_out ms (-1 means 10000 ms). The reply holds everything GetReadData has
            // gathered, which may be more than one frame.
            read_wait_event.Reset();
            ClearReadBuffer();
            if (Write(ref in_buf) == 0) {
                Thread.Sleep(wait_time);

                while (true) {
                    r_time_out = (r_time_out == -1) ? 10000 : r_time_out;
                    if (read_wait_event.WaitOne(r_time_out, false)) {
                        GetReadData(out out_buf);
                        // func_code不同，则返回错误
                        if (in_buf[7] != out_buf[7]) return 1;
                        else break;
                    }
                    // 接收超时，则返回
                    else {
                        return 2;
                    }
                } // while
            }
            else return 1;
            return 0;
        }

        #region Private

        /// <summary>
        /// 读线程
        /// </summary>
        private void ReadThreadProc() {
            // The timer fires first after 250 ms and then every 50 ms, waking this loop to poll
            // for unsolicited frames.
            read_timer = new Timer(this.timer_dalegate, null, 250, 50);
            byte[] head = new byte[6];
            while (true) {
                // Each wake handles a pending read first and then a pending write. The write
                // branch sets the event again so that the reply poll runs straight away.
                if (readloop_event.WaitOne()) {
                    #region read process
                    if (read_flag) {
                        // A device that is no longer valid closes the port and ends this thread.
                        if (!port.IsValidDevice()) {
                            port.CloseDeviceEx(); 
                            return;
                        }
                        do {
                            int r_len = port.CheckReadDataLength();
                            // Too few bytes for a header. During a reply wait this counts down
                            // from 100; after a timer tick the count is already -1, so the loop
                            // ends after one check.
                            if (r_len < 6) {
                                read_wait_count--;
                            }
                            else {
                                port.Read(ref head, 6, null, out r_len);
                                if (r_len != 6) { read_wait_count = -1; break; }

                                // 验证数据头
                                if (head[0] == 0xAB &&
                                    head[1] == 0xCD &&
                                    head[2] == 0xDC &&
                                    head[3] == 0xBA) {
                                    // 获取数据域长度
                                    uint frame_length = ((uint)head[4] << 8) + head[5];
                                    // Bytes 4 and 5 give the whole frame length, header included,
                                    // high byte first. For example, 0x00 0x0A is a 10-byte frame
                                    // with 4 data bytes. A length below 6 abandons the poll.
                                    if (frame_length < 6) { read_wait_count = -1; break; }
                                    // This local hides the 4096-byte class constant of the same
                                    // name for the rest of this block.
                                    uint data_length = frame_length - 6;

                                    // 等待数据准备好
                                    r_len = port.CheckReadDataLength();
                                    int time_out = 0;
                                    // Spins for at most 100 length checks with no delay. The read
                                    // below still runs if fewer bytes arrived, and the frame is
                                    // abandoned if that read comes up short.
                                    while (r_len < data_length && time_out < 100) {
                                        r_len = port.CheckReadDataLength();
                                        time_out++;
                                    }

                                    // 接收数据
                                    if (!read_data_dict.ContainsKey(data_length)) read_data_dict[data_length] = new byte[data_length];
                                    byte[] data = read_data_dict[data_length];
                                    port.Read(ref data, (int)data_length, null, out r_len);
                                    if (r_len < data_length) { read_wait_count = -1; break; }

                                    if (!whole_data_dict.ContainsKey(data_length + 6)) whole_data_dict[data_length + 6] = new byte[data_length + 6];
                                    byte[] whole_data = whole_data_dict[data_length + 6];
                                    // The delivered frame is the header followed by the data. A
                                    // successful frame sets the count to -1, so each wake takes at
                                    // most one frame.
                                    head.CopyTo(whole_data, 0);
                                    data.CopyTo(whole_data, 6);

                                    AddReadData(whole_data, (int)data_length + 6);
                                    read_wait_count = -1;
                                }
                                else { read_wait_count = -1; break; }
                            }
                        } while (read_wait_count > 0);
                        // Clearing read_flag lets the timer request the next poll. The Reset
                        // discards wakes raised during polling, but a pending write is still sent
                        // below because write_flag is checked in this same pass.
                        read_flag = false;
                        readloop_event.Reset();
                    }
                    #endregion

                    #region write process
                    if (write_flag) {
                        int bytes;
                        port.Write(write_data_buffer, write_data_index, null, out bytes);
                        write_flag = false;
                        write_event.Set();

                        read_flag = true;
                        read_wait_count = 100;  // retry times
                        readloop_event.Set();
                    }
                    #endregion
                }
            }
        }
        private void WriteThreadProc() {
            while (true) {
                if (writeloop_event.WaitOne()) { }
            }
        }

        /// <summary>
        /// 暂存发送数据
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="length"></param>
        private void AddWriteData(byte[] buffer, int length) {
            // Data is accepted only while the total stays below 4096 bytes. Otherwise nothing is
            // copied and the index is unchanged, so Write's count check fails.
            if (write_data_index + length < data_length) {
                buffer.CopyTo(write_data_buffer, write_data_index);
                write_data_index += length;
            }
            else {
                // write_data_buffer full
            }
        }


        /// <summary>
        /// 暂存读取到的数据，并通知保存者
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="length"></param>
        private void AddReadData(byte[] buffer, int length) {
            // Frames of 7 bytes or fewer, or frames that would bring the read buffer to 4096
            // bytes, are dropped. Accepted reply frames accumulate until GetReadData takes them.
            if (length > 7 && read_data_index + length < data_length) {
                // Frames with function code 0x70 are event frames. They go to the registered
                // callback and are never queued for Write. Such a frame is dropped when no callback
                // is registered.
                if (buffer[7] != 0x70) {
                    // 保存
                    buffer.CopyTo(read_data_buffer, read_data_index);
                    read_data_index += length;
                    // 通知写入线程得到回应
                    read_wait_event.Set();
                }
                else {
                    // Ticket
                    if (callback != null) callback(ref buffer);
                }
            }
        }

        /// <summary>
        /// 读取设备数据
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public int GetReadData(out byte[] buffer) {
            // Copies and then clears everything received since the last call. Returns -1 with a
            // null buffer when nothing is pending. The returned array is cached by length, so a
            // later result of the same size overwrites it.
            if (read_data_index <= 0) {
                buffer = null; return -1;
            }
            if (!get_data_dict.ContainsKey(read_data_index)) get_data_dict.Add(read_data_index, new byte[read_data_index]);
            buffer = get_data_dict[read_data_index];
            for (int i = 0; i < read_data_index; i++) buffer[i] = read_data_buffer[i];
            ClearReadBuffer();
            return 0;
        }
        public int SendData(byte[] buffer) {
            if (Write(ref buffer) == 0) return 0;
            else return 1;
        }
        public int PostData() { return 0; }

        /// <summary>
        /// 定时线程
        /// </summary>
        /// <param name="obj"></param>
        private void ReadTimerTick(object obj) {
            // Skips the tick while a read is still pending, so timer wakes never pile up.
            if (!read_flag) {
                read_flag = true;
                readloop_event.Set();
            }
        }
        public void SetQueryState(bool enable) { }
        #endregion
        #endregion
    }
}
