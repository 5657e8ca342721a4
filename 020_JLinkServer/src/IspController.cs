/*
 * Drives a chip's in-system programming protocol by toggling J-Link pins through JLINKDYNAMIC,
 * using TCK as a clock and TMS as the bidirectional data line. The nested Isp class does the
 * pin-level work: framing with Start/End, writing bytes or bit fields most significant bit first,
 * and sampling TMS from the hardware status to read data back. IspController builds chip
 * operations on top of it (unlock, erase, program, read back) from command byte strings that
 * SetChipName loads from an XML timing file. SetChipName must therefore run before any method that
 * indexes Code or ParaDict, and the probe must be opened through EnsureOpen or an outer method
 * that calls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace JLinkServer
{
    public class IspController
    {
        /// <summary>
        /// Static pin-level layer, so all callers share one probe connection. Between calls, frames
        /// leave TMS low inside a frame and TCK and TMS high after End, and every write relies on
        /// that state.
        /// </summary>
        private class Isp
        {
            /// <summary>
            /// Keyed command table for Read(string, ...): the first byte of an entry is the reply
            /// length, and the remaining bytes are the command.
            /// </summary>
            private static Dictionary<string, byte[]> CommandData;

            /// <summary>
            /// Returns 0 when the J-Link module loads and -1 when it does not; it does not open the
            /// probe.
            /// </summary>
            public static int Initialize()
            {
                if (!Constants.Succeed(JLINKDYNAMIC.LoadModule()))
                    return -1;
                return 0;
            }
            public static string GetFirmwareVersion()
            {
                return JLINKDYNAMIC.GetFirmwareString();
            }
            public static bool IsOpened()
            {
                // 1 is open; 0 is closed and -1 means the DLL is not loaded.
                return JLINKDYNAMIC.IsOpen() > 0;
            }
            /// <summary>
            /// The probe must be open before TIF_Select; when Open leaves it closed, the method
            /// returns false without choosing an interface.
            /// </summary>
            public static bool OpenSWD()
            {
                IntPtr ptr = JLINKDYNAMIC.Open();
                if (!IsOpened()) return false;
                JLINKDYNAMIC.TIF_Select(1);//SWD
                return true;
            }
            /// <summary>
            /// Pulses the reset pin set, clear and set again, then drives the pins out and leaves
            /// TCK and TMS high as the idle state for the next frame. Returns -2 when SetTCK
            /// reports -1.
            /// </summary>
            public static int Reset()
            {
                JLINKDYNAMIC.SetRESET();
                delay_ms(10);
                JLINKDYNAMIC.ClrRESET();
                delay_ms(10);
                JLINKDYNAMIC.SWD_SetDirOut();
                if (JLINKDYNAMIC.SetTCK() == -1)
                    return -2;
                JLINKDYNAMIC.SetTMS();
                return 0;
            }
            /// <summary>
            /// Unlike Reset, this does not release the reset pin: it ends with RESET, TMS and TCK
            /// all low after a 15 ms sleep. Returns -2 when ClrTCK reports -1.
            /// </summary>
            public static int ChipReset()
            {
                JLINKDYNAMIC.SWD_SetDirOut();
                JLINKDYNAMIC.ClrRESET();
                JLINKDYNAMIC.ClrTMS();
                if (JLINKDYNAMIC.ClrTCK() == -1)
                    return -2;
                Thread.Sleep(15);
                return 0;
            }
            public static void SetReset()
            {
                JLINKDYNAMIC.SetRESET();
            }
            /// <summary>
            /// Releases the reset pin at the end, unlike ChipReset, so the chip is left out of the
            /// state ChipReset holds it in.
            /// </summary>
            public static void ResetEx()
            {
                JLINKDYNAMIC.ClrRESET();
                delay_ms(10);
                JLINKDYNAMIC.SetRESET();
                delay_ms(10);
            }
            public static void ChipResetEx()
            {
                JLINKDYNAMIC.SWD_SetDirOut();
                JLINKDYNAMIC.ClrRESET();
                JLINKDYNAMIC.ClrTMS();
                JLINKDYNAMIC.ClrTCK();
                Thread.Sleep(15);
                JLINKDYNAMIC.SetRESET();
            }
            /// <summary>
            /// Sends one framed command. The frame opens with TMS falling while TCK is high, then
            /// sends the bytes in array order, then closes with TMS rising while TCK is high.
            /// </summary>
            public static int Write(byte[] data)
            {
                if (JLINKDYNAMIC.SetTCK() == -1)
                    return -2;
                JLINKDYNAMIC.SetTMS();
                JLINKDYNAMIC.ClrTMS();
                for (int i = 0; i <= data.Length - 1; i++)
                    WriteByte(data[i]);
                JLINKDYNAMIC.SetTCK();
                JLINKDYNAMIC.ClrTMS();
                JLINKDYNAMIC.SetTMS();
                return 0;
            }
            /// <summary>
            /// Copies the 8-byte status block from unmanaged memory. The buffer is freed on both
            /// the failure path and the success path, and a failed status call returns a negative
            /// code.
            /// </summary>
            public static int ReadHWStatus(out JLINKARM.HW_STATUS status)
            {
                status = new JLINKARM.HW_STATUS();
                byte[] t = new byte[8];
                IntPtr p = Marshal.AllocHGlobal(t.Length);
                int ret = JLINKDYNAMIC.GetHWStatus(p);
                if (ret != 0) { Marshal.FreeHGlobal(p); return -2147483606; }
                Marshal.Copy(p, t, 0, t.Length);
                Marshal.FreeHGlobal(p);
                status.VTarget = (UInt16)(t[0] + t[1] << 4);
                // Bytes 2 to 7 of the block are the single pin levels, in the order TCK, TDI, TDO,
                // TMS, TRESET, TRST.
                status.tck = t[2];
                status.tdi = t[3];
                status.tdo = t[4];
                status.tms = t[5];
                status.tres = t[6];
                status.trst = t[7];
                return 0;
            }
            /// <summary>
            /// Reads the level of the TMS pin, which serves as the data line when the target drives
            /// it. _bit stays 0xFF on failure.
            /// </summary>
            public static int ReadBit(out byte _bit)
            {
                _bit = 0xFF;
                JLINKARM.HW_STATUS HwS;
                if (!Constants.Succeed(ReadHWStatus(out HwS)))
                    return -2147483606;
                _bit = HwS.tms;
                return 0;
            }
            /// <summary>
            /// Clocks in 8 bits, most significant first, sampling TMS after each rising edge of
            /// TCK. It then returns the pins to output with TCK and TMS low. On a status failure it
            /// returns early with _byte still 0 and the pins left as inputs.
            /// </summary>
            public static int ReadByte(out byte _byte)
            {
                _byte = 0;
                byte tmp = 0;
                JLINKDYNAMIC.SWD_SetDirIn();
                for (int i = 0; i <= 7; i++)
                {
                    JLINKDYNAMIC.ClrTCK();
                    tmp = (byte)(tmp << 1);
                    tmp = (byte)(tmp & 0xfe);
                    JLINKDYNAMIC.SetTCK();
                    byte _byte_1;
                    if (!Constants.Succeed(ReadBit(out _byte_1)))
                        return -2147483604;
                    if (_byte_1 == 1) 
                        tmp = (byte)(tmp | 0x01);
                }
                JLINKDYNAMIC.ClrTCK();
                JLINKDYNAMIC.ClrTMS();
                JLINKDYNAMIC.SWD_SetDirOut();
                _byte = tmp;
                return 0;
            }
            /// <summary>
            /// Sends 8 bits, most significant first, and changes TMS only while TCK is low. It
            /// leaves TMS untouched when a bit equals the one before it, or when the first bit is
            /// 0, because TMS is assumed low on entry.
            /// </summary>
            public static void WriteByte(byte data)
            {
                byte data_tmp0, data_tmp1;
                byte data_tmp = data;
                for (int i = 0; i <= 7; i++)
                {
                    JLINKDYNAMIC.ClrTCK();
                    // (data_tmp << i) & 0x80 is bit 7-i and the shift by i-1 is the previous bit.
                    // For 0xC0 (1100 0000), only i=0 sets TMS and i=2 clears it, and every other
                    // bit just pulses the clock.
                    if (i == 0 && (data_tmp & 0x80) == 0 || i > 0 && ((data_tmp << i) & 0x80) == ((data_tmp << (i - 1)) & 0x80))
                    {
                        JLINKDYNAMIC.SetTCK();
                        data <<= 1;
                        continue;
                    }
                    data_tmp0 = (byte)(data & 0x80);
                    data <<= 1;
                    if (data_tmp0 == 0x80)
                        JLINKDYNAMIC.SetTMS();
                    else
                       JLINKDYNAMIC.ClrTMS();
                    JLINKDYNAMIC.SetTCK();
                }
                // When the last bit was 1, TMS is pulled low, so the next byte again starts from a
                // low TMS as the skip rule above requires.
                JLINKDYNAMIC.ClrTCK();
                data_tmp1 = (byte)(data_tmp & 0x01);
                if (data_tmp1 == 0x01)
                    JLINKDYNAMIC.ClrTMS();
            }
            /// <summary>
            /// Sends the command bytes last-first, then reads as many bytes as the entry's first
            /// byte gives. An entry {2, A, B} sends B, then A, then reads 2 bytes.
            /// </summary>
            public static int Read(string command, out byte[] data)
            {
                data = null;
                if (!CommandData.ContainsKey((command)))
                    return -2147483603;
                uint DataLen = (uint)CommandData[command][0];
                data = new byte[DataLen];
                byte[] Coldata = new byte[CommandData[command].Length - 1];
                Buffer.BlockCopy(CommandData[command], 1, Coldata, 0, Coldata.Length);
                JLINKDYNAMIC.SetTCK();
                JLINKDYNAMIC.SetTMS();
                JLINKDYNAMIC.ClrTMS();
                // Bytes go out in reverse array order, unlike Write, which keeps array order.
                for (int i = Coldata.Length - 1; i >= 0; i--)
                    WriteByte(Coldata[i]);
                for (long i = 0; i < DataLen; i++)
                {
                    byte _byte;
                    ReadByte(out _byte);
                    data[i] = _byte;
                }
                JLINKDYNAMIC.SetTCK();
                JLINKDYNAMIC.ClrTMS();
                JLINKDYNAMIC.SetTMS();
                return 0;
            }
            /// <summary>
            /// Same frame as the keyed Read, but the reply length is the length of recieve, which
            /// is filled in place. send is transmitted from its last byte to its first.
            /// </summary>
            public static int Read(byte[] send, ref byte[] recieve)
            {
                JLINKDYNAMIC.SetTCK();
                JLINKDYNAMIC.SetTMS();
                JLINKDYNAMIC.ClrTMS();
                for (int i = send.Length - 1; i >= 0; i--)
                    WriteByte(send[i]);
                for (int i = 0; i < recieve.Length; i++)
                {
                    byte _byte;
                    ReadByte(out _byte);
                    recieve[i] = _byte;
                }
                JLINKDYNAMIC.SetTCK();
                JLINKDYNAMIC.ClrTMS();
                JLINKDYNAMIC.SetTMS();
                return 0;
            }
            /// <summary>
            /// Busy-waits by counting, so the real duration depends on CPU speed rather than on ms.
            /// UnclockChip and EraseCheck rely on it for settle and erase times.
            /// </summary>
            public static void delay_ms(int ms)
            {
                for (int i = 0; i < ms; i++)
                    delay_us(1000);
            }
            public static void delay_us(int us)
            {
                int i = 0;
                while (i < us) i++;
            }
            /// <summary>
            /// Generalises WriteByte to the low number bits of data (1 to 32), sent most
            /// significant first with the same rule of changing TMS only on a change of bit. tmp
            /// masks the top bit of that field: for number 8 it is 0x80.
            /// </summary>
            public static void Send(UInt32 data, int number)
            {
                UInt32 data_tmp = data;
                UInt32 tmp = (UInt32)(1 << number - 1);
                for (int i = 0; i < number; i++)
                {
                    JLINKDYNAMIC.ClrTCK();
                    if (i == 0 && (data_tmp & tmp) == 0 || i > 0 && ((data_tmp << i) & tmp) == ((data_tmp << (i - 1)) & tmp))
                    {
                        JLINKDYNAMIC.SetTCK();
                        data <<= 1;
                        continue;
                    }
                    // data has already been shifted left i times, so its top field bit is the bit
                    // being sent now.
                    if ((int)(data & (1 << number - 1)) == (1 << number - 1))
                        JLINKDYNAMIC.SetTMS();
                    else
                        JLINKDYNAMIC.ClrTMS();
                    data <<= 1;
                    JLINKDYNAMIC.SetTCK();
                }
                JLINKDYNAMIC.ClrTCK();
                // As in WriteByte, a final 1 bit makes TMS end low.
                uint data_tmp1 = (uint)(data_tmp & 0x01);
                if (data_tmp1 == 0x01)
                    JLINKDYNAMIC.ClrTMS();
                return;
            }
            /// <summary>
            /// Reads 32 bits, most significant first, into one value. A status failure returns 0
            /// and leaves the pins as inputs, so it cannot be told apart from a word of zeros.
            /// </summary>
            public static UInt32 RecieveDWORD()
            {
                UInt32 dwResult = 0;
                JLINKDYNAMIC.SWD_SetDirIn();

                for (int i = 0; i < 32; i++)
                {
                    JLINKDYNAMIC.ClrTCK();
                    dwResult <<= 1;

                    JLINKDYNAMIC.SetTCK();
                    byte _byte;
                    if (!Constants.Succeed(ReadBit(out _byte)))
                        return 0;
                    if (_byte == 1)
                        dwResult |= 1;
                }
                JLINKDYNAMIC.ClrTCK();

                JLINKDYNAMIC.SWD_SetDirOut();
                JLINKDYNAMIC.ClrTMS();
                return dwResult;
            }
            /// <summary>
            /// Frame opener for Send/RecieveDWORD sequences: TMS falls while TCK is high. It
            /// matches the prefix that Write and Read emit.
            /// </summary>
            public static void Start()
            {
                JLINKDYNAMIC.SetTCK();
                JLINKDYNAMIC.SetTMS();
                JLINKDYNAMIC.ClrTMS();
            }
            /// <summary>
            /// Frame closer: TMS rises while TCK is high.
            /// </summary>
            public static void End()
            {
                JLINKDYNAMIC.SetTCK();
                JLINKDYNAMIC.ClrTMS();
                JLINKDYNAMIC.SetTMS();
            }
        }

        /// <summary>
        /// Command byte strings by id, taken from the "Common" entry and the selected chip's entry
        /// in the timing file.
        /// </summary>
        private Dictionary<string, byte[]> Code;
        /// <summary>
        /// Per-command parameters. OperandLength is the number of address bytes sent after
        /// SETADDRCD, 3 unless the file gives one, and at most 4 because the address comes from a
        /// 4-byte value.
        /// </summary>
        private class Para
        {
            public int OperandLength = 3;
        }
        private Dictionary<string, Para> ParaDict;

        /// <summary>
        /// Name whose tables Code and ParaDict now hold, so that repeated calls with the same chip
        /// skip the file.
        /// </summary>
        private string current_chip;

        /// <summary>
        /// Chooses the reset sequence: true uses ChipReset/ChipResetEx, false uses Reset/ResetEx.
        /// </summary>
        public bool SpecialReset = true;
        private string timing_file = Path.Combine(Application.StartupPath, @"Configure\Times\IspTiming");
        public IspController()
        {
        }
        /// <summary>
        /// Replaces Code and ParaDict before parsing and records the chip name only after the whole
        /// file is read. Ids are stored by assignment, so a later element with the same id replaces
        /// an earlier one, whether it comes from "Common" or from the chip entry. Always returns 0.
        /// </summary>
        public int SetChipName(string chip_name)
        {
            if (current_chip != chip_name)
            {
                Code = new Dictionary<string, byte[]>();
                ParaDict = new Dictionary<string, Para>();

                XmlReader reader = XmlReader.Create(timing_file);
                while (reader.Read())
                {
                    if (reader.Name == "isp" && reader.IsStartElement())
                    {
                        // Walks each "isp" element's subtree and picks every node whose name
                        // attribute is "Common" or the requested chip, then reads that node's code
                        // and para children.
                        XmlReader sr = reader.ReadSubtree();
                        while (sr.Read())
                        {
                            string name = sr.GetAttribute("name");
                            if (name == "Common" || name == chip_name)
                            {
                                XmlReader sub = sr.ReadSubtree();
                                while (sub.Read())
                                {
                                    string cmd_id;
                                    if (sub.Name == "code")
                                    {
                                        cmd_id = sub.GetAttribute("id");
                                        // The value attribute is a list of bytes split on spaces.
                                        byte[] value = Util.GetBytes(sub.GetAttribute("value"), ' ');
                                        Code[cmd_id] = value;
                                    }
                                    if (sub.Name == "para")
                                    {
                                        cmd_id = sub.GetAttribute("id");
                                        var para = new Para();
                                        para.OperandLength = int.Parse(sub.GetAttribute("operandlength"));
                                        ParaDict[cmd_id] = para;
                                    }
                                }
                            }
                        }
                    }
                }
                reader.Close();
                current_chip = chip_name;

            }
            return 0;
        }

        /// <summary>
        /// Makes up to 3 attempts. Each sends UnclockCode and checks one reply byte against
        /// UNLOCKCHECKVAL. On a match it sends ISPmode and checks the same query against
        /// MODECHECKVAL. A failed attempt resets the chip before retrying, and a failed reset ends
        /// the loop with int.MinValue.
        /// </summary>
        public int UnclockChip()
        {
            for (int i = 0; i < 3; i++)
            {
                Isp.Write(Code["UnclockCode"]);

                byte[] _byte = new byte[1];
                Isp.Read(Code["UNLOCKCHECKCD"], ref _byte);
                if (Util.Euqal(_byte, Code["UNLOCKCHECKVAL"]))
                {
                    Isp.Write(Code["ISPmode"]);
                    _byte = new byte[1];
                    Isp.Read(Code["UNLOCKCHECKCD"], ref _byte);
                    if (Util.Euqal(_byte, Code["MODECHECKVAL"]))
                        return 0;
                }
                int ret;
                if (SpecialReset)
                    ret = Isp.ChipReset();
                else
                    ret = Isp.Reset();
                if (ret != 0)
                    return int.MinValue;
            }
            return int.MinValue;
        }
        /// <summary>
        /// Waits ms first, then polls up to 0x14 (20) times with no pause between polls. Returns 0
        /// as soon as a reply byte equals ERASEOKVAL.
        /// </summary>
        int EraseCheck(int ms)
        {
            Isp.delay_ms(ms);
            for (int i = 0; i < 0x14; i++)
            {
                byte[] _byte = new byte[1];
                Isp.Read(Code["ERASECHECKCD"], ref _byte);
                if (Util.Euqal(_byte, Code["ERASEOKVAL"]))
                    return 0;
            }
            return int.MinValue;
        }
        bool EnsureOpen()
        {
            if (!Isp.IsOpened())
            {
                if (Isp.Initialize() != 0)
                    return false;
                if (!Isp.OpenSWD())
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Erases the user area with a 10 ms wait, then information area 0 with a 5 ms wait. It
        /// stops at the first check that fails.
        /// </summary>
        public int EraseAll()
        {
            byte[] data = Code["ERASEUSERCODE"].Concat(Code["USERAREAVAL"]).ToArray();
            Isp.Write(data);
            if (!Constants.Succeed(EraseCheck(10)))
                return int.MinValue;
            data = Code["ERASEUSERCODE"].Concat(Code["INFORAREA0VAL"]).ToArray();
            Isp.Write(data);
            if (!Constants.Succeed(EraseCheck(5)))
                return int.MinValue;

            return 0;
        }
        public int Erase2()
        {
            byte[] data;
            //program area
            data = Code["ERASEUSERCODE"].Concat(Code["USERAREAVAL"]).ToArray();
            Isp.Write(data);
            if (!Constants.Succeed(EraseCheck(10)))
                return int.MinValue;
            // The second step uses ERASEUSERCODE2 and information area 1 instead of area 0.
            data = Code["ERASEUSERCODE2"].Concat(Code["INFORAREA1VAL"]).ToArray();
            Isp.Write(data);
            if (!Constants.Succeed(EraseCheck(10)))
                return int.MinValue;

            return 0;
        }
        public int EraseProgramArea()
        {
            //program area
            byte[] data = Code["ERASEUSERCODE"].Concat(Code["USERAREAVAL"]).ToArray();
            Isp.Write(data);
            if (!Constants.Succeed(EraseCheck(10)))
                return int.MinValue;
            return 0;
        }
        /// <summary>
        /// Sends a bare two-byte erase command, the command and then the area, and checks it with a
        /// 5 ms wait.
        /// </summary>
        public int EraseCMD(byte cmd, byte area)
        {
            Isp.Write(new byte[] { cmd, area });
            if (!Constants.Succeed(EraseCheck(5)))
                return int.MinValue;
            return 0;
        }
        /// <summary>
        /// Runs a fixed order of erases and stops at the first nonzero result: the program area,
        /// then area 3, then the program area again, then area 2 by ERASENONEENCRYPT, then area 0
        /// by ERASEINFO. Only the first byte of each code entry is used.
        /// </summary>
        public int EraseType2()
        {
            //program area
            int ret = EraseProgramArea();
            if (ret != 0) return ret;
            ret = this.EraseCMD(this.Code["ERASEUSERCODE"][0], this.Code["INFORAREA3VAL"][0]);
            if (ret != 0) return ret;
            ret = EraseProgramArea();
            if (ret != 0) return ret;
            ret = this.EraseCMD(this.Code["ERASENONEENCRYPT"][0], this.Code["INFORAREA2VAL"][0]);
            if (ret != 0) return ret;
            ret = this.EraseCMD(this.Code["ERASEINFO"][0], this.Code["INFORAREA0VAL"][0]);
            if (ret != 0) return ret;
            return 0;
        }
        public int DownloadConfigWord(UInt32 address, byte[] config_word)
        {
            byte[] data = Code["AREASELECTCD"].Concat(Code["INFORAREASELECT"]).ToArray();
            Isp.Write(data);
            // Reverses the address bytes and keeps the low OperandLength of them, most significant
            // first. With little-endian BitConverter and OperandLength 3, 0x1234 becomes
            // {00,12,34}.
            byte[] addr_tmp = BitConverter.GetBytes(address);
             byte[] addr = new byte[ParaDict["SETADDRCD"].OperandLength];
            for (int i = 0; i < addr.Length; i++)
                addr[i] = addr_tmp[addr.Length - 1 - i];
            data = Code["SETADDRCD"].Concat(addr).ToArray();
            Isp.Write(data);
            Isp.Start();
            // Three zero bytes pad the command to 4 bytes, so its first byte lands in the low 8
            // bits that Send(tmp, 8) transmits.
            UInt32 tmp = BitConverter.ToUInt32(Code["WRITEBUFFCD"].Concat(new byte[3]).ToArray(), 0);
            Isp.Send(tmp, 8);
            // Only the first 4 bytes of config_word are sent, read as a little-endian word and
            // sent high bit first. {01,02,03,04} goes out as 0x04030201, starting with byte 04.
            Isp.Send(BitConverter.ToUInt32(config_word, 0), 32);
            Isp.End();
            data = Code["WORDPRGCD"].Concat(new byte[] { 0x50 }).ToArray();
            Isp.Write(data);
            return 0;
        }
        /// <summary>
        /// Same address setup as DownloadConfigWord, but sends WRITEBUFFCD and every config_word
        /// byte through Write. Bytes go in array order, with no 4-byte reordering and no length
        /// limit.
        /// </summary>
        public int DownloadConfigWordArray(UInt32 address, byte[] config_word)
        {
            byte[] data = Code["AREASELECTCD"].Concat(Code["INFORAREASELECT"]).ToArray();
            Isp.Write(data);
            byte[] addr_tmp = BitConverter.GetBytes(address);
            byte[] addr = new byte[ParaDict["SETADDRCD"].OperandLength];
            for (int i = 0; i < addr.Length; i++)
                addr[i] = addr_tmp[addr.Length - 1 - i];
            data = Code["SETADDRCD"].Concat(addr).ToArray();
            Isp.Write(data);
            data = Code["WRITEBUFFCD"].Concat(config_word).ToArray();
            Isp.Write(data);
            data = Code["WORDPRGCD"].Concat(new byte[] { 0x50 }).ToArray();
            Isp.Write(data);
            return 0;
        }
        /// <summary>
        /// Same sequence as DownloadConfigWord, but selects the flash area with FLASHAREASELECT
        /// instead of the information area.
        /// </summary>
        public int WriteFlash(UInt32 address, byte[] flash_data)
        {
            byte[] data = Code["AREASELECTCD"].Concat(Code["FLASHAREASELECT"]).ToArray();
            Isp.Write(data);
            byte[] addr_tmp = BitConverter.GetBytes(address);
            byte[] addr = new byte[ParaDict["SETADDRCD"].OperandLength];
            for (int i = 0; i < addr.Length; i++)
                addr[i] = addr_tmp[addr.Length - 1 - i];
            data = Code["SETADDRCD"].Concat(addr).ToArray();
            Isp.Write(data);
            Isp.Start();
            UInt32 tmp = BitConverter.ToUInt32(Code["WRITEBUFFCD"].Concat(new byte[3]).ToArray(), 0);
            Isp.Send(tmp, 8);
            Isp.Send(BitConverter.ToUInt32(flash_data, 0), 32);
            Isp.End();
            data = Code["WORDPRGCD"].Concat(new byte[] { 0x50 }).ToArray();
            Isp.Write(data);
            return 0;
        }
        /// <summary>
        /// Sets the address once, then reads config_word.Length / 4 words, each in its own READCD
        /// frame. Any leftover bytes are dropped and config_word is replaced by the new array.
        /// </summary>
        public int UploadConfigWord(UInt32 address, ref byte[] config_word)
        {
            byte[] data = Code["AREASELECTCD"].Concat(Code["INFORAREASELECT"]).ToArray();
            Isp.Write(data);
            byte[] addr_tmp = BitConverter.GetBytes(address);
            byte[] addr = new byte[ParaDict["SETADDRCD"].OperandLength];
            for (int i = 0; i < addr.Length; i++)
                addr[i] = addr_tmp[addr.Length - 1 - i];
            data = Code["SETADDRCD"].Concat(addr).ToArray();
            Isp.Write(data);
            int size = config_word.Length / 4;
            byte[] tmp = new byte[0];
            for (int i = 0; i < size; i++)
            {
                Isp.Start();
                UInt32 code0 = BitConverter.ToUInt32(Code["READCD"].Concat(new byte[3]).ToArray(), 0);
                Isp.Send(code0, 8);
                // GetBytes stores each received word low byte first, so a word received as
                // 0x04030201 becomes {01,02,03,04}, the same layout DownloadConfigWord sends.
                tmp = tmp.Concat(BitConverter.GetBytes(Isp.RecieveDWORD())).ToArray();
                Isp.End();
            }
            config_word = tmp;
            return 0;
        }
        /// <summary>
        /// Sends one READCD and then reads Length / 8 * 9 bytes in the same frame. A 16-byte buffer
        /// comes back as 18 bytes, and any part of a group of 8 is dropped.
        /// </summary>
        public int UploadConfigWordECC(UInt32 address, ref byte[] config_word)
        {
            byte[] data = Code["AREASELECTCD"].Concat(Code["INFORAREASELECT"]).ToArray();
            Isp.Write(data);
            byte[] addr_tmp = BitConverter.GetBytes(address);
            byte[] addr = new byte[ParaDict["SETADDRCD"].OperandLength];
            for (int i = 0; i < addr.Length; i++)
                addr[i] = addr_tmp[addr.Length - 1 - i];
            data = Code["SETADDRCD"].Concat(addr).ToArray();
            Isp.Write(data);
            Isp.Start();
            UInt32 code0 = BitConverter.ToUInt32(Code["READCD"].Concat(new byte[3]).ToArray(), 0);
            Isp.Send(code0, 8);
            int size = (config_word.Length / 8 * 9);
            byte[] tmp = new byte[0];
            for (int i = 0; i < size; i++)
            {
                byte _byte;
                Isp.ReadByte(out _byte);
                tmp = tmp.Concat(new byte[] { _byte }).ToArray();
            }
            Isp.End();
            config_word = tmp;
            return 0;
        }
        public void SetReset()
        {
            if (!EnsureOpen())
                return;
            Isp.SetReset();
        }
        public void Reset()
        {
            if (!EnsureOpen())
                return;
            if (SpecialReset)
                Isp.ChipResetEx();
            else
                Isp.ResetEx();
        }
        /// <summary>
        /// Opens the probe if needed and resets the chip, then unlocks it. A reset failure returns
        /// the reset's code, -2, and an unlock failure returns a different negative code.
        /// </summary>
        public int ResetAndUnlock()
        {
            if (!EnsureOpen())
                return int.MinValue;
            int ret;
            if (SpecialReset)
                ret = Isp.ChipReset();
            else
                ret = Isp.Reset();
            if (ret != 0)
                return ret;
            if (!Constants.Succeed(UnclockChip()))
                return -2147483597;
            return 0;
        }
        /// <summary>
        /// Checks the unlock state with one query and no retry, and does not open the probe itself.
        /// </summary>
        public int CheckUnlockState()
        {
            byte[] _byte = new byte[1];
            Isp.Read(Code["UNLOCKCHECKCD"], ref _byte);
            if (Util.Euqal(_byte, Code["UNLOCKCHECKVAL"]))
                return 0;
            return int.MinValue;
        }
        public void CloseConnection()
        {
            JLINKDYNAMIC.Close();
        }
    }
}
