/*
 * Hosts a DebugState control in a Visual Studio tool window and fills it with the target chip's
 * state. Refresh marshals to the control's UI thread, where RefreshData clears the control and
 * sets the chip name. It then decodes PSW flags, section bits and segment bits from single bytes
 * read through Utils.Instance, and fills registers before redrawing the grid. Bit layouts come
 * from package.chip_config, keyed by debug_config.ChipName, so the owning package must be a
 * ProjectManagerPackage.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell;
using System.Windows.Forms;
using WeldeLia;
using System.Runtime.InteropServices;
using iDebugger;
using Configuration;
using UserInterface;
using draleLia.iDebugEngine;

namespace IXBEREX.ProjectManager
{
    [Guid("9AF6B6B3-3751-416b-91DD-6789AA97A4F3")]
    public class DebugStateWindow : ToolWindowPane
    {
        public DebugState control;

        public DebugStateWindow()
            : base(null)
        {
            base.Caption = Resources.State;

            control = new DebugState();
        }

        public override IWin32Window Window
        {
            get { return control; }
        }

        public void Refresh()
        {
            RefreshDataEventHandler refresh_handler = RefreshData;
            EventArgs e = new EventArgs();

            // Invoke runs RefreshData synchronously on the thread that owns control, so callers on
            // other threads can use Refresh; it blocks until the refresh finishes.
            control.Invoke(refresh_handler, new object[] { this, e });
        }

        public void RefreshData(object sender, EventArgs e)
        {
            control.ResetData();

            // The as cast yields null for any other package type, and reading debug_config then
            // throws NullReferenceException.
            ProjectManagerPackage package = base.Package as ProjectManagerPackage;

            SetChip(package.debug_config.ChipName);

            RefreshPSW();
            RefreshSection();
            RefreshSegment();
            RefreshPC();

            control.RefreshGrid();
        }

        public void RefreshPSW()
        {
            ProjectManagerPackage package = base.Package as ProjectManagerPackage;

            PSW psw = package.chip_config.GetPSW(package.debug_config.ChipName);
            // The address string is parsed as hex after dropping its first two characters, so
            // "0x3F" gives 63.
            int addr = int.Parse(psw.addr.Substring(2), System.Globalization.NumberStyles.HexNumber);
            byte val = 0;
            Dictionary<uint, byte[]> data;

            // A return of 0 means the read succeeded; any other result treats the byte as 0, so
            // every flag shows cleared.
            if (Utils.Instance.ReadMemory((uint)addr, 1, out data) == 0)
                val = data[(uint)addr][0];
            else
                val = 0;

            string val_str = Convert.ToString(val, 2);
            // Convert.ToString(5, 2) gives "101" with no leading zeros; padding to "00000101" lets
            // index 7 - n address bit n, bit 0 being the last character.
            val_str = FixString(val_str, 8);

            if (psw.stack != null)
            {
                if (val_str[7 - int.Parse(psw.stack)] == '1')
                    control.pset.Overflow = true;
                else
                    control.pset.Overflow = false;
            }

            if (psw.underflow != null)
            {
                if (val_str[7 - int.Parse(psw.underflow)] == '1')
                    control.pset.Underflow = true;
                else
                    control.pset.Underflow = false;
            }

            // Each entry is a name and a bit number, and unknown names are ignored. For example,
            // ["Z","2"] with a byte of 0x04 gives pos 5, whose character is '1', so Z becomes 1.
            foreach (string[] info in psw.bits)
            {
                int pos = 0;

                switch (info[0])
                {
                    case "C":
                        pos = 7 - int.Parse(info[1]);
                        control.pset.C = int.Parse(val_str.Substring(pos, 1));
                        break;
                    case "DC":
                        pos = 7 - int.Parse(info[1]);
                        control.pset.DC = int.Parse(val_str.Substring(pos, 1));
                        break;
                    case "Z":
                        pos = 7 - int.Parse(info[1]);
                        control.pset.Z = int.Parse(val_str.Substring(pos, 1));
                        break;
                    case "OV":
                        pos = 7 - int.Parse(info[1]);
                        control.pset.OV = int.Parse(val_str.Substring(pos, 1));
                        break;
                    case "N":
                        pos = 7 - int.Parse(info[1]);
                        control.pset.N = int.Parse(val_str.Substring(pos, 1));
                        break;
                    default:
                        break;
                }
            }
        }

        public void RefreshSection()
        {
            ProjectManagerPackage package = base.Package as ProjectManagerPackage;
            List<string[]> secs = package.chip_config.GetSection(package.debug_config.ChipName);

            // val starts as eight '0' characters, and each entry writes one bit into it. An entry
            // with the same destination bit as an earlier one overwrites it.
            string val = "00000000";
            foreach (string[] sec in secs)
            {
                int addr = int.Parse(sec[0].Substring(2), System.Globalization.NumberStyles.HexNumber);
                Dictionary<uint, byte[]> data;
                byte v = 0;

                if (Utils.Instance.ReadMemory((uint)addr, 1, out data) == 0)
                    v = data[(uint)addr][0];
                else
                    v = 0;

                string v_str = Convert.ToString(v, 2);
                v_str = FixString(v_str, 8);

                // sec[1] is the source bit in the byte at sec[0], and sec[2] is the destination
                // bit in the combined value. For a byte of 0x80 with "7" and "0", origin_pos is 0
                // ('1') and final_pos is 7, giving "00000001" and Section 1.
                int origin_pos = 7 - int.Parse(sec[1]);
                int final_pos = 7 - int.Parse(sec[2]);

                // The three pieces replace exactly the one character at final_pos and keep the
                // string eight characters long.
                val = val.Substring(0, final_pos) + v_str.Substring(origin_pos, 1) + val.Substring(final_pos + 1, 7 - final_pos);
            }

            control.pset.Section = Convert.ToInt32(val, 2);
        }


        /// <summary>
        /// Uses the same bit-gathering scheme as RefreshSection, driven by the chip's segment
        /// table.
        /// </summary>
        public void RefreshSegment()
        {
            ProjectManagerPackage package = base.Package as ProjectManagerPackage;
            List<string[]> segs = package.chip_config.GetSegment(package.debug_config.ChipName);

            string val = "00000000";
            foreach (string[] seg in segs)
            {
                int addr = int.Parse(seg[0].Substring(2), System.Globalization.NumberStyles.HexNumber);
                Dictionary<uint, byte[]> data;
                byte v = 0;

                if (Utils.Instance.ReadMemory((uint)addr, 1, out data) == 0)
                    v = data[(uint)addr][0];
                else
                    v = 0;

                string v_str = Convert.ToString(v, 2);
                v_str = FixString(v_str, 8);

                int origin_pos = 7 - int.Parse(seg[1]);
                int final_pos = 7 - int.Parse(seg[2]);

                val = val.Substring(0, final_pos) + v_str.Substring(origin_pos, 1) + val.Substring(final_pos + 1, 7 - final_pos);
            }

            control.pset.Segment = Convert.ToInt32(val, 2);
        }

        public void RefreshPC()
        {
            byte[] data;

            // Register numbers 1 to 4 fill A, B, current PC and last PC. The return value is not
            // checked, and the first four bytes are read as an Int32 in machine byte order. Output
            // is uppercase hex without padding, so 418 shows as "0x1A2" and -1 as "0xFFFFFFFF".
            Utils.Instance.ReadRegisters(1, out data);
            control.pset.Reg_A = "0x" + Convert.ToString(BitConverter.ToInt32(data, 0), 16).ToUpper();

            Utils.Instance.ReadRegisters(2, out data);
            control.pset.Reg_B = "0x" + Convert.ToString(BitConverter.ToInt32(data, 0), 16).ToUpper();

            Utils.Instance.ReadRegisters(3, out data);
            control.pset.CurrentPC = "0x" + Convert.ToString(BitConverter.ToInt32(data, 0), 16).ToUpper();

            Utils.Instance.ReadRegisters(4, out data);
            control.pset.LastPC = "0x" + Convert.ToString(BitConverter.ToInt32(data, 0), 16).ToUpper();
        }

        /// <summary>
        /// Left-pads src with '0' up to len characters; a string already at least len long is
        /// returned unchanged.
        /// </summary>
        public string FixString(string src, int len)
        {
            string val = src;
            int vlen = src.Length;

            for (int i = 0; i < len - vlen; i++)
                val = "0" + val;

            return val;
        }

        public void SetChip(string chip)
        {
            control.pset.Chip = chip;
        }
    }
}
