/*
 * Drives a serial link that exchanges framed binary messages, where each frame opens with a
 * four-byte marker in one of two byte orders followed by two bytes that give or select its length.
 * Open configures the port and starts a background thread, which copies incoming bytes into a 64
 * KiB linear buffer and cuts complete frames out of it. The request-response Write sends a frame,
 * raises parse_flag and blocks on m_syn_event until that thread stores a reply in m_out_buf.
 * Frames whose byte 7 is the post command go to the registered callback instead. Read is a
 * separate blocking path that pulls one frame straight from the port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;

namespace CommunicationDLL
{
    /// <summary>
    /// Serial port device
    /// </summary>
    public class SerialComm : ICommDevice
    {
        /// <summary>
        /// 65536 bytes, one more than the largest value a two-byte length field can carry.
        /// </summary>
        private const int max_buffer_length = 65535 + 1;
        /// <summary>
        /// main read buffer
        /// </summary>
        private byte[] main_read_buff = new byte[max_buffer_length];
        /// <summary>
        /// main read thread
        /// </summary>
        private Thread read_thread = null;
        /// <summary>
        /// read index of main frame
        /// </summary>
        private int read_ptr = 0;
        /// <summary>
        /// write index of main frame
        /// </summary>
        private int write_ptr = 0;
        /// <summary>
        /// how many bytes to read
        /// </summary>
        private int read_len = 0;
        /// <summary>
        /// parse frame length time out
        /// </summary>
        private TimeSpan frame_time_out = new TimeSpan(3 * 10000 * 100);
        /// <summary>
        /// time to start parse frame
        /// </summary>
        private DateTime begin_parse;

        /// <summary>
        /// 100,000 ticks is 10 ms: after this long without a parse attempt, the read thread turns
        /// on auto_parse_flag so unsolicited frames are picked up even when no Write is waiting.
        /// </summary>
        private TimeSpan parse_tick = new TimeSpan(10000 * 10);
        /// <summary>
        /// Stamped whenever the parser finishes a frame, discards bytes or finds too few bytes;
        /// compared with parse_tick in the idle branch of ReadThreadProc.
        /// </summary>
        private DateTime last_parse;

        // signals
        private AutoResetEvent m_syn_event = null;
        /// <summary>
        /// Separate locks let a blocking Read and a Write run at the same time while keeping two
        /// reads, or two writes, from interleaving on the port.
        /// </summary>
        private object m_read_signal = new object();
        private object m_write_signal = new object();

        /// <summary>
        /// Defaults to 100,000,000 ticks (10 s); the request-response Write overwrites it with its
        /// own timeout before each wait.
        /// </summary>
        private TimeSpan read_time_out = new TimeSpan(10000 * 100 * 100);
        /// <summary>
        /// Set by the request-response Write; if the read thread still has under six unread bytes
        /// once read_time_out has passed since this moment, it drops the pending bytes and clears
        /// parse_flag.
        /// </summary>
        private DateTime begin_read;

        /// <summary>
        /// parse_flag is raised by a caller awaiting a reply; auto_parse_flag is raised by the read
        /// thread itself after parse_tick of idle time; either one makes the thread try to parse
        /// the buffer.
        /// </summary>
        private bool parse_flag = false;
        private bool auto_parse_flag = false;

        /// <summary>
        /// supported devices
        /// </summary>
        private string[] supports = null;

        private SerialPort m_port = null;
        /// <summary>
        /// The name is applied only in Open, which reuses an open port when the names match and
        /// closes it first when they differ.
        /// </summary>
        private string m_port_name = "";
        private int m_baud_rate = 0;
        /// <summary>
        /// Last non-post frame handed over by the read thread or data_received; the
        /// request-response Write clears it before sending so an earlier reply is not returned.
        /// </summary>
        private byte[] m_out_buf = null;
        /// <summary>
        /// Receives a copy of each frame whose byte 7 equals the post command; while null, such
        /// frames are treated as ordinary replies.
        /// </summary>
        private Comm.DeviceCallBack m_callback = null;

        /// <summary>
        /// constructor
        /// </summary>
        public SerialComm()
        {
            m_port = new SerialPort();
            m_port_name = "";
            // Default rate used by Open; the port name stays empty until Initialize supplies one.
            m_baud_rate = 115200;
            // Starts unsignalled; each Set releases one waiting request-response Write and then
            // resets itself.
            m_syn_event = new AutoResetEvent(false);
        }

        /// <summary>
        /// initialize this class to specific device
        /// </summary>
        /// <param name="port_name">port name, COMx</param>
        public void Initialize(string port_name)
        {
            // Only stored here; takes effect at the next Open.
            m_port_name = port_name;
        }
        

        #region ICommDevice 成员

        public byte GetDeviceType()
        {
            // The enum value is narrowed through ushort to a single byte.
            return (byte)(ushort)DeviceType.ST_SERIAL;
        }

        /// <summary>
        /// register a callback proc
        /// </summary>
        /// <param name="proc"></param>
        public uint RegCallback(Comm.DeviceCallBack proc)
        {
            m_callback = proc;
            return (uint)BuiltIn.DEV_SUCCESS;
        }

        /// <summary>
        /// open port
        /// </summary>
        public uint Open()
        {
            // Reopening the same port keeps it open and only discards pending input and output, so
            // leftover bytes cannot be taken for a new reply; a different name closes the port so
            // it can be reconfigured below.
            if (m_port.IsOpen == true) {
                if (m_port.PortName == m_port_name) {
                    m_port.DiscardInBuffer();
                    m_port.DiscardOutBuffer();
                    return (uint)BuiltIn.DEV_SUCCESS;
                } else {
                    m_port.Close();
                }
            } 

            m_port.PortName = m_port_name;
            m_port.BaudRate = m_baud_rate;
            // Eight data bits and one stop bit at m_baud_rate; parity and handshake stay at the
            // SerialPort defaults.
            m_port.DataBits = 8;
            m_port.StopBits = StopBits.One;
            m_port.ReadBufferSize = 256 * 1024;
            m_port.WriteBufferSize = 256 * 1024;
            // -1 is SerialPort.InfiniteTimeout, so a port read blocks until data arrives; writes
            // give up after 5 seconds with a TimeoutException.
            m_port.ReadTimeout = -1;        // let it go
            m_port.WriteTimeout = 5 * 1000;
            // Six bytes, the size of a frame header, must arrive before the DataReceived event
            // would fire.
            m_port.ReceivedBytesThreshold = 6;
            
            try {
                m_port.Open();
                m_port.DiscardInBuffer();
                m_port.DiscardOutBuffer();

                // The thread is created once per open/close cycle; Close nulls the reference so
                // the next Open starts a fresh one.
                if (read_thread == null) {
                    read_thread = new System.Threading.Thread(ReadThreadProc);
                    read_thread.Start();
                }
            }
            catch (System.Exception) {
                // Any failure opening the port is reported as an open failure, the code Write
                // checks for.
                return (uint)BuiltIn.DEV_OPEN_FAIL;
            }

            return (uint)BuiltIn.DEV_SUCCESS;
        }

        /// <summary>
        /// close the serial port device
        /// </summary>
        /// <returns></returns>
        public uint Close()
        {
            try {
                if (read_thread != null) {
                    // The reader is stopped first because ReadThreadProc calls Open whenever it
                    // finds the port closed.
                    read_thread.Abort();
                    read_thread = null;
                }
                if (m_port.IsOpen == true) {
                    m_port.Close();
                }
            }
            catch { }

            // Errors while stopping the thread or closing the port are swallowed, so callers get
            // success either way.
            return (uint)BuiltIn.DEV_SUCCESS;
        }

        /// <summary>
        /// get link status
        /// </summary>
        /// <returns></returns>
        public uint GetStatus()
        {
            // Reports success without looking at the port.
            return (uint)BuiltIn.DEV_SUCCESS;
        }

        /// <summary>
        /// read a frame
        /// error, if there's a read error occurred, port will be closed
        /// </summary>
        /// <param name="buf">frame buffer</param>
        public uint Read(ref byte[] buf)
        {
            // Callers get an empty array, not null, on a read error or when the header matches
            // neither marker; the latter still returns success.
            buf = new byte[0];

            // synchorized read operation
            try {
                lock (m_read_signal) {
                    // Reopens a closed port, then polls BytesToRead without sleeping until the
                    // six-byte header is buffered; a port that closes during the wait ends it with
                    // a read error.
                    if (m_port.IsOpen == false) {
                        Open();
                    }

                    // wait for head
                    while (m_port.BytesToRead < 6) {
                        if (m_port.IsOpen == false) {
                            throw new System.Exception("read serial port excepted");
                        }
                    }

                    byte[] temp = new byte[6];
                    m_port.Read(temp, 0, 6);
                    // Standard frame: bytes 4-5 hold the total frame length, header included,
                    // big-endian; e.g. 0x00 0x10 means 16 bytes, so 10 more are read after the
                    // header.
                    if (temp[0] == (byte)0xAB && temp[1] == (byte)0xCD &&
                        temp[2] == (byte)0xDC && temp[3] == (byte)0xBA) {
                        // standard frame
                        uint length = ((uint)temp[4] << 8) + temp[5];
                        // A length under six cannot even cover its own header.
                        if (length < 6) {
                            throw new System.Exception("read serial port excepted");
                        }
                        length = length - 6;

                        // Waits in 5 ms steps, at most 100 of them (about 500 ms), for the rest of
                        // the frame; if it has not all arrived by then the read fails.
                        int counter = 0;
                        while (m_port.BytesToRead < length && counter < 100) {
                            if (m_port.IsOpen == false) {
                                throw new System.Exception("read serial port excepted");
                            }
                            Thread.Sleep(5);
                            ++counter;
                        }
                        if (m_port.BytesToRead >= length) {
                            buf = new byte[length + 6];
                            // The result keeps the six header bytes in front of the payload.
                            temp.CopyTo(buf, 0);
                            m_port.Read(buf, 6, (int)length);
                        } else {
                            throw new System.Exception("read serial port excepted");
                        }
                    } 
                    // Reversed marker: the length is not read from the header but chosen by byte
                    // 5, 1024 bytes for the listed command codes and 100 otherwise, header
                    // included.
                    if (temp[0] == (byte)0xBA && temp[1] == (byte)0xDC &&
                        temp[2] == (byte)0xCD && temp[3] == (byte)0xAB) {
                        // MFC32 frame   reserved
                        uint length = 100;
                        if (temp[5] == (byte)SiCmd.SI_CMD_QUE || temp[5] == (byte)SiCmd.SI_CMD_RES ||
                            temp[5] == (byte)SiCmd.SI_CMD_CTRL || temp[5] == (byte)SiCmd.SI_CMD_ACK ||
                            temp[5] == (byte)SiCmd.SI_CMD_L_DATA || temp[5] == (byte)SiCmd.SI_CMD_PARA_ECHO ||
                            temp[5] == (byte)SiCmd.SI_CMD_WAVE) {
                            length = 1024;
                        }

                        length = length - 6;

                        // This wait ends only when enough bytes are buffered or the port closes.
                        int counter = 0;
                        while (m_port.BytesToRead < length) {
                            if (m_port.IsOpen == false) {
                                throw new System.Exception("read serial port excepted");
                            }
                            Thread.Sleep(5);
                            ++counter;
                        }
                        if (m_port.BytesToRead >= length) {
                            buf = new byte[length + 6];
                            temp.CopyTo(buf, 0);
                            m_port.Read(buf, 6, (int)length);
                        } else {
                            throw new System.Exception("read serial port excepted");
                        }
                    }

                }
            }
            catch (System.Exception) {
                // Every failure above surfaces as a read error code.
                return (uint)BuiltIn.DEV_READ_ERROR;
            }

            return (uint)BuiltIn.DEV_SUCCESS;
        }

        /// <summary>
        /// write data
        /// </summary>
        /// <param name="buf">data frame</param>
        public uint Write(ref byte[] buf)
        {
            // synchorized write operation
            try {
                // The write lock serialises writers only; it does not wait on the read lock.
                lock (m_write_signal) {
                    if (m_port.IsOpen == false) {
                        // A port that cannot be reopened turns into a write error through the
                        // catch below.
                        if (Open() == (uint)BuiltIn.DEV_OPEN_FAIL) {
                            throw new System.Exception();
                        }
                    }

                    // clear output buffer
                    m_port.DiscardOutBuffer();

                    // write
                    m_port.Write(buf, 0, buf.Length);
                }
            }
            catch (System.Exception) {
                // Covers open failure, a timeout after WriteTimeout (5 s) and any other port
                // error.
                return (uint)BuiltIn.DEV_WRITE_ERROR;
            }

            return (uint)BuiltIn.DEV_SUCCESS;
        }

        /// <summary>
        /// write data, overload 1
        /// </summary>
        /// <param name="in_buf"></param>
        /// <param name="w_time_out"></param>
        /// <returns></returns>
        public uint Write(ref byte[] in_buf, int w_time_out)
        {
            // Delegates to the basic write and passes on its outcome as DEV_SUCCESS or
            // DEV_WRITE_ERROR.
            if (Write(ref in_buf) == (uint)BuiltIn.DEV_SUCCESS){
                return (uint)BuiltIn.DEV_SUCCESS;
            }

            return (uint)BuiltIn.DEV_WRITE_ERROR;
        }

        /// <summary>
        /// write a frame
        /// </summary>
        /// <param name="in_buf">input frame</param>
        /// <param name="out_buf">output frame</param>
        /// <param name="r_time_out">total time for read operation</param>
        /// <param name="w_time_out">total time for a write operation</param>
        /// <param name="wait_time">read after how long</param>
        /// <returns></returns>
        public uint Write(ref byte[] in_buf, ref byte[] out_buf, int r_time_out, int w_time_out, int wait_time)
        {
            // Clearing the shared reply slot first means only a frame stored after this call can
            // end the wait below.
            m_out_buf = null;

            // write
            if (Write(ref in_buf) == (uint)BuiltIn.DEV_SUCCESS) {
                // output frame
                System.Threading.Thread.Sleep(wait_time);

                // Each pass re-arms parse_flag and restarts the thread's timeout clock; a signal
                // that arrives with no reply stored starts another wait of the full length.
                while (true) {
                    // -1 selects the 10000 ms default; r_time_out * 10 * 1000 converts
                    // milliseconds to 100 ns ticks, e.g. 500 ms becomes 5,000,000 ticks.
                    r_time_out = r_time_out == -1 ? 10000 : r_time_out;
                    parse_flag = true;
                    read_time_out = new TimeSpan(r_time_out * 10 * 1000);
                    begin_read = DateTime.Now;

                    // The AutoResetEvent is set by the read thread or data_received after it
                    // stores a non-post frame in m_out_buf.
                    if (m_syn_event.WaitOne(r_time_out, false)) {
                        if (m_out_buf != null) {
                            // A copy is returned so the caller's array does not change when the
                            // next frame replaces the shared slot.
                            out_buf = new byte[m_out_buf.Length];
                            m_out_buf.CopyTo(out_buf, 0);
                            break;
                        }
                    } else {
                        // No frame within r_time_out milliseconds of this wait: the caller gets a
                        // time-out code and out_buf is left as passed in.
                        return (uint)BuiltIn.DEV_TIME_OUT;
                    }
                }
            } else {
                return (uint)BuiltIn.DEV_WRITE_ERROR;
            }

            return (uint)BuiltIn.DEV_SUCCESS;
        }

        /// <summary>
        /// read data
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void data_received(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] buf = null;
            // Reads one whole frame synchronously through Read, then routes it the way
            // ReadThreadProc does: post frames to the callback, everything else to m_out_buf with
            // a signal.
            if (Read(ref buf) == (uint)BuiltIn.DEV_SUCCESS) {
                // Byte 7 is the command byte checked for posts; frames of eight bytes or fewer are
                // never treated as posts.
                if (buf != null && buf.Length > 7 && buf[7] == (byte)SiCmd.SI_CMD_POST && m_callback != null) {
                    // it's a post frame
                    byte[] data = new byte[buf.Length];
                    buf.CopyTo(data, 0);
                    m_callback(ref data);
                } else {
                    // An empty result from an unrecognised header also lands here and is stored as
                    // a zero-length reply.
                    m_out_buf = new byte[buf.Length];
                    buf.CopyTo(m_out_buf, 0);

                    // signal
                    m_syn_event.Set();
                }
            }
        }

        /// <summary>
        /// A thread to read data
        /// It's the main proc to read serial port data
        /// </summary>
        private void ReadThreadProc()
        {
            // Runs until aborted by Close; each pass moves whatever the port holds into
            // main_read_buff and then advances the frame parser by one step, with any exception
            // swallowed so the loop keeps going.
            while (true) {
                try {
                    if (m_port.IsOpen == false) {
                        Open();
                    }

                    // copy data, lock it
                    lock (main_read_buff) {
                        // we have some data read in
                        if (m_port.BytesToRead > 0) {
                            // clear the area that we read but have not been used
                            if (write_ptr > max_buffer_length - 4 * 1024) {
                                // Compaction once write_ptr passes 61440 (65536 - 4096): unread
                                // bytes move to the front, e.g. read_ptr 61000 and write_ptr 61500
                                // leave 500 bytes at offsets 0-499 with read_ptr 0 and write_ptr
                                // 500.
                                if (write_ptr > read_ptr) {
                                    byte[] tmp = new byte[write_ptr - read_ptr];
                                    System.Buffer.BlockCopy(main_read_buff, read_ptr, tmp, 0, (write_ptr - read_ptr));

                                    // clear
                                    Array.Clear(main_read_buff, 0, write_ptr);

                                    // copy back
                                    tmp.CopyTo(main_read_buff, 0);
                                    write_ptr -= read_ptr;
                                    read_ptr = 0;
                                } else {
                                    // Everything was consumed, so the buffer is cleared and both
                                    // indexes restart at zero.
                                    Array.Clear(main_read_buff, 0, write_ptr);

                                    write_ptr = read_ptr = 0;
                                }
                            } 

                            // read it
                            int count = Math.Min(m_port.BytesToRead, max_buffer_length - write_ptr);
                            // Reads no more than the free space after write_ptr; bytes that do not
                            // fit stay in the port for a later pass.
                            m_port.Read(main_read_buff, write_ptr, count);
                            write_ptr += count;
                        }

                        // process on buff
                        // if we need parse it
                        if (parse_flag == true || auto_parse_flag == true) {
                            // read_len 0 means no header has been recognised yet; otherwise it
                            // holds the expected frame size including the header.
                            if (read_len == 0) {
                                // With fewer than six unread bytes no header can be checked: the
                                // automatic scan stops, and a caller-requested parse is abandoned
                                // once read_time_out has passed since begin_read, dropping
                                // whatever partial bytes are buffered.
                                if (write_ptr - read_ptr < 6) {
                                    auto_parse_flag = false;
                                    last_parse = DateTime.Now;

                                    if (parse_flag == true) {
                                        if (DateTime.Now - begin_read > read_time_out) {
                                            parse_flag = false;
                                            read_ptr = write_ptr;
                                        }
                                    }
                                        

                                    // Skips the idle check below and goes straight to the next
                                    // pass of the outer loop.
                                    continue;      // not enough to determin
                                }

                                // Standard header: the big-endian length in bytes 4-5 counts the
                                // whole frame; begin_parse starts the 0.3 s frame_time_out clock.
                                if (main_read_buff[read_ptr] == (byte)0xAB && main_read_buff[read_ptr + 1] == (byte)0xCD &&
                                    main_read_buff[read_ptr + 2] == (byte)0xDC && main_read_buff[read_ptr + 3] == (byte)0xBA) {
                                    // standard frame
                                    read_len = (main_read_buff[read_ptr + 4] << 8) + main_read_buff[read_ptr + 5];
                                    begin_parse = DateTime.Now;
                                    // A length below the header size cannot be valid, so every
                                    // buffered byte is dropped, not just the header.
                                    if (read_len < 6) {
                                        // invalid length, discard it
                                        read_len = 0;
                                        parse_flag = false;
                                        last_parse = DateTime.Now;
                                        read_ptr = write_ptr;
                                    }
                                } else if (main_read_buff[read_ptr] == (byte)0xBA && main_read_buff[read_ptr + 1] == (byte)0xDC &&
                                           main_read_buff[read_ptr + 2] == (byte)0xCD && main_read_buff[read_ptr + 3] == (byte)0xAB) {
                                    // MFC32 frame
                                    if (main_read_buff[read_ptr + 4] == (byte)SiCmd.SI_CMD_READ) {

                                        // Reversed header with the read code in byte 4: byte 5
                                        // picks a fixed size, 1024 bytes for the listed command
                                        // codes and 100 for any other.
                                        if ((main_read_buff[read_ptr + 5] == (byte)SiCmd.SI_CMD_QUE ||
                                            main_read_buff[read_ptr + 5] == (byte)SiCmd.SI_CMD_RES ||
                                            main_read_buff[read_ptr + 5] == (byte)SiCmd.SI_CMD_CTRL ||
                                            main_read_buff[read_ptr + 5] == (byte)SiCmd.SI_CMD_ACK ||
                                            main_read_buff[read_ptr + 5] == (byte)SiCmd.SI_CMD_L_DATA ||
                                            main_read_buff[read_ptr + 5] == (byte)SiCmd.SI_CMD_PARA_ECHO ||
                                            main_read_buff[read_ptr + 5] == (byte)SiCmd.SI_CMD_WAVE)) {
                                            
                                            read_len = 1024;
                                        } else {
                                            read_len = 100;
                                        }
                                    } else {
                                        // Otherwise bytes 4-5 are taken as a signed 16-bit length
                                        // in the machine's byte order, so a value with the top bit
                                        // set comes out negative and is rejected by the check
                                        // below.
                                        read_len = BitConverter.ToInt16(main_read_buff, read_ptr + 4);
                                    }
                                    
                                    begin_parse = DateTime.Now;
                                    if (read_len < 6) {
                                        // invalid length, discard it
                                        read_len = 0;
                                        parse_flag = false;
                                        last_parse = DateTime.Now;
                                        read_ptr = write_ptr;
                                    }
                                } else {
                                    // discard it
                                    parse_flag = false;
                                    // An unknown marker means the parser has lost framing: all
                                    // buffered bytes are discarded and the next header is expected
                                    // at the new read_ptr.
                                    last_parse = DateTime.Now;
                                    read_ptr = write_ptr;
                                }
                            } else {
                                // Header known, frame incomplete: keep waiting across passes
                                // unless frame_time_out (0.3 s) since the header has passed; then
                                // the partial frame and any bytes after it are dropped.
                                if (write_ptr - read_ptr < read_len) {
                                    // wait for rest bytes
                                    if (DateTime.Now - begin_parse > frame_time_out) {
                                        // it's time out, discard
                                        read_len = 0;
                                        parse_flag = false;
                                        last_parse = DateTime.Now;
                                        read_ptr = write_ptr;
                                    }
                                } else {
                                    // It's time to output this frame
                                    // ASB bit set
                                    if (read_len > 7 && main_read_buff[read_ptr + 7] == (byte)SiCmd.SI_CMD_POST && m_callback != null) {
                                        // yes, it's a post frame
                                        byte[] data = new byte[read_len];
                                        // Only read_len bytes are consumed, so a following frame
                                        // stays buffered for the next parse.
                                        System.Buffer.BlockCopy(main_read_buff, read_ptr, data, 0, read_len);
                                        read_ptr += read_len;
                                        // The callback runs on this thread while main_read_buff is
                                        // locked, so buffering pauses until it returns.
                                        m_callback(ref data);
                                    } else {
                                        // Non-post frames become the reply for a waiting
                                        // request-response Write; a newer frame replaces one that
                                        // was not yet collected.
                                        m_out_buf = new byte[read_len];
                                        System.Buffer.BlockCopy(main_read_buff, read_ptr, m_out_buf, 0, read_len);
                                        read_ptr += read_len;

                                        m_syn_event.Set();
                                    }

                                    // parse_flag is cleared after any complete frame; later frames
                                    // are then picked up through auto_parse_flag once parse_tick
                                    // has passed.
                                    read_len = 0;
                                    parse_flag = false;
                                    last_parse = DateTime.Now;
                                }
                            }
                        } else {
                            // Idle for more than parse_tick (10 ms) since the last parse attempt:
                            // start an automatic scan so frames nobody asked for, such as posts,
                            // are still delivered.
                            if (DateTime.Now - last_parse > parse_tick) {
                                auto_parse_flag = true;
                            }
                        }
                    }
                }
                catch { };
            }
        }

        #endregion

        #region ICommDevice 成员

        public void SetQueryState(bool enable)
        {
            
        }

        #endregion
    }
}
