/*
 * Shows a chip's registers as a tree: one row per register with its hex value and address, and
 * child rows for its named bits. InitTreeList reads the register layout from the XML file at
 * FilePath and builds the rows and a name-to-address map. The caller then fills DataDict (address
 * to value) and InvalidAddress and calls SetRegValue, which paints changed values red. Editing a
 * value cell runs BeforeEdit, which allows only the value column and remembers the old text, and
 * then AfterEdit, which parses the hex text and writes it to the debug process. The Device value
 * picks whether that write is a register write or a one-byte memory write.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Configuration;
using draleLia.iDebugEngine;

namespace UserInterface
{
    public partial class SFR : UserControl
    {
        /// <summary>
        /// Maps a register address to its last known value. SetRegValue reads it, and AfterEdit
        /// updates it after a register write that succeeds. InitTreeList replaces it with an empty
        /// map.
        /// </summary>
        private Dictionary<int, int> dataDict = new Dictionary<int, int>();
        /// <summary>
        /// Maps a register name, as shown in the first column, to its address. Rows are found again
        /// by that text, so a name missing from this map throws KeyNotFoundException on lookup.
        /// </summary>
        private Dictionary<string, int> SFRDict = new Dictionary<string, int>();
        private String filepath = "";
        /// <summary>
        /// Number of hex digits a value is padded to. With the default 2, the value 10 formats as
        /// "a", is padded to "0a" and is shown as "0x0A".
        /// </summary>
        private int length = 2;
        /// <summary>
        /// Value cell text captured by BeforeEdit, put back when a register write fails.
        /// </summary>
        private String lastdata = "";
        /// <summary>
        /// Addresses whose rows show Resource.Unsupported. BeforeEdit then refuses to edit them
        /// because the cell text matches that string.
        /// </summary>
        private List<int> invalid_address = new List<int>();
        /// <summary>
        /// Compared with ChipType values in AfterEdit to choose how an edit is written.
        /// </summary>
        private int device;
        /// <summary>
        /// Label editing starts out on; SetEditable can switch it off later.
        /// </summary>
        public SFR()
        {
            InitializeComponent();
            this.treeListView1.LabelEdit = true;
            this.treeListView1.AfterLabelEdit += new TreeListViewLabelEditEventHandler(this.AfterEdit);
            this.treeListView1.BeforeLabelEdit += new TreeListViewBeforeLabelEditEventHandler(this.BeforeEdit);
            this.treeListView1.GridLines = true;
        }

        [UIPermission(SecurityAction.LinkDemand, Window = UIPermissionWindow.AllWindows)]
        protected override bool ProcessDialogChar(char charCode)
        {
            // A space is always handed to the base class, and the || stops ProcessMnemonic from
            // being called for it. Any other key goes to the base class only when no mnemonic
            // handles it. Returning true means the key was consumed.
            if (charCode == (char)(int)Keys.Space ||
                !this.ProcessMnemonic(charCode))
            {
                return base.ProcessDialogChar(charCode);
            }
            return true;
        }

        protected override bool CanEnableIme
        {
            get
            {
                return true;
            }
        }
        public String FilePath
        {
            get { return filepath; }
            set { filepath = value; }
        }
        public Dictionary<int, int> DataDict
        {
            get { return dataDict; }
            set { dataDict = value; }
        }
        public Dictionary<string, int> AddrDict
        {
            get { return SFRDict; }
            set { SFRDict = value; }
        }
        public int Device
        {
            get { return device; }
            set { device = value; }
        }
        public int DataLength
        {
            get { return length; }
            set { length = value; }
        }
        public List<int> InvalidAddress
        {
            get { return invalid_address; }
            set { invalid_address = value; }
        }
        /// <summary>
        /// Set true as soon as one reg is read inside a registers element whose type is "csr".
        /// InitTreeList resets it first.
        /// </summary>
        public bool HasCSR { get; set; }
        public void InitTreeList()
        {
            treeListView1.Items.Clear();
            dataDict = new Dictionary<int, int>();
            SFRDict = new Dictionary<string, int>();
            HasCSR = false;

            // When no reader comes back, the tree and both maps stay empty.
            XmlReader reader = Configuration.ChipConfig.GetXmlReader(filepath);
            if (reader != null)
            {
                while (reader.Read())
                {
                    // Each registers element is read. The csr branch and the other branch build
                    // identical rows; only the csr branch sets HasCSR.
                    if (reader.Name == "registers" && reader.IsStartElement())
                    {
                        String type = reader.GetAttribute("type");
                        if (type != null && type == "csr")
                        {
                            // ReadSubtree keeps the inner loop inside this element. The outer
                            // reader then moves on past it.
                            XmlReader _reader = reader.ReadSubtree();
                            while (_reader.Read())
                            {
                                if (_reader.Name == "reg" && _reader.IsStartElement())
                                {
                                    HasCSR = true;
                                    String item_name = _reader.GetAttribute("name");
                                    // create reg item
                                    TreeListViewItem item = new TreeListViewItem(item_name);
                                    String offset = _reader.GetAttribute("address");
                                    String real_offset = _reader.GetAttribute("real_address");
                                    // The value column starts as "0x00" until SetRegValue fills
                                    // it. The address column keeps the raw attribute text.
                                    item.SubItems.Add("0x00");
                                    item.SubItems.Add(offset);

                                    // Child bit rows are compared on the third column, which holds
                                    // the bit offset.
                                    item.Items.Comparer.Column = 2;

                                    XmlReader __reader = _reader.ReadSubtree();
                                    while (__reader.Read())
                                    {
                                        if (__reader.Name == "bit" && __reader.IsStartElement())
                                        {
                                            // create reg item
                                            TreeListViewItem bitItem = new TreeListViewItem(__reader.GetAttribute("name"));
                                            // Bit rows start as "0". Their third column holds the
                                            // offset, which SetBits and AfterEdit parse as a
                                            // decimal bit index from 0 to 7.
                                            bitItem.SubItems.Add("0");
                                            bitItem.SubItems.Add(__reader.GetAttribute("offset"));
                                            item.Items.Add(bitItem);
                                        }
                                    }


                                    treeListView1.Items.Add(item);
                                    int address;
                                    // real_address wins over address. Either one must carry a
                                    // two-character prefix, which Substring(2) drops, so "0x81"
                                    // gives 129. A reg that has neither attribute throws here.
                                    if (real_offset != null && real_offset != "")
                                    {
                                        address = int.Parse(real_offset.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                    }
                                    else
                                    {
                                        address = int.Parse(offset.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                    }
                                    // With duplicate names, the first address read is kept and
                                    // later rows with that name share it.
                                    if (!SFRDict.ContainsKey(item_name))
                                    {
                                        SFRDict.Add(item_name, address);
                                    }
                                }
                            }
                        }
                        else
                        {
                            XmlReader _reader = reader.ReadSubtree();
                            while (_reader.Read())
                            {
                                if (_reader.Name == "reg" && _reader.IsStartElement())
                                {
                                    String item_name = _reader.GetAttribute("name");
                                    // create reg item
                                    TreeListViewItem item = new TreeListViewItem(item_name);
                                    String offset = _reader.GetAttribute("address");
                                    String real_offset = _reader.GetAttribute("real_address");
                                    item.SubItems.Add("0x00");
                                    item.SubItems.Add(offset);

                                    item.Items.Comparer.Column = 2;

                                    XmlReader __reader = _reader.ReadSubtree();
                                    while (__reader.Read())
                                    {
                                        if (__reader.Name == "bit" && __reader.IsStartElement())
                                        {
                                            // create reg item
                                            TreeListViewItem bitItem = new TreeListViewItem(__reader.GetAttribute("name"));
                                            bitItem.SubItems.Add("0");
                                            bitItem.SubItems.Add(__reader.GetAttribute("offset"));
                                            item.Items.Add(bitItem);
                                        }
                                    }


                                    treeListView1.Items.Add(item);
                                    int address;
                                    if (real_offset != null && real_offset != "")
                                    {
                                        address = int.Parse(real_offset.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                    }
                                    else
                                    {
                                        address = int.Parse(offset.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                    }
                                    if (!SFRDict.ContainsKey(item_name))
                                    {
                                        SFRDict.Add(item_name, address);
                                    }
                                }
                            }
                        }
                    }
                }
                reader.Close();
            }

        }
        #region Label Edit
        /// <summary>
        /// Edits are always cancelled, so the list never applies the typed text itself. Any change
        /// to the displayed text comes from the assignments made here or from a later SetRegValue.
        /// </summary>
        public void AfterEdit(object sender, TreeListViewLabelEditEventArgs e)
        {
            try
            {
                // For these chip types the whole register is written with WriteRegister, using the
                // four bytes BitConverter gives for the uint.
                if (Device == (int)ChipType.mcs51 || Device == (int)ChipType.xa)
                {
                    uint hValue = Convert.ToUInt32(e.Label, 16);

                    TreeListViewItem item = this.treeListView1.FocusedItem;
                    int code = SFRDict[item.SubItems[0].Text];

                    // A return of 0 counts as success: the value goes into DataDict and is shown
                    // padded to length, in upper case. Any other return restores the text saved by
                    // BeforeEdit.
                    if (Utils.Instance.IDebugProcess.WriteRegister(code, BitConverter.GetBytes(hValue)) == 0)
                    {
                        DataDict[code] = (int)hValue;

                        String str = hValue.ToString("x").PadLeft(length, '0');
                        item.SubItems[1].Text = "0x" + str.ToUpper();
                    }
                    else
                    {
                        item.SubItems[1].Text = lastdata;
                    }
                    e.Cancel = true;
                    return;
                }
                else
                {
                    // Other chips take one byte, so the typed hex must be 0 to 255; "1FF" (511) is
                    // rejected.
                    int hValue = Convert.ToInt32(e.Label, 16);
                    if (hValue < 0 || hValue > 255)
                    {
                        e.Cancel = true;
                        return;
                    }
                    TreeListViewItem item = this.treeListView1.FocusedItem;
                    int code;
                    // A bit row rebuilds its parent's byte. The two hex digits after "0x" are
                    // expanded to 8 binary characters and the one at 7 - index is replaced by the
                    // typed text. For parent "0x5A", "01011010" at index 0 with "1" becomes
                    // "01011011", which is 0x5B. Typing "2" leaves a non-binary string, so
                    // Convert.ToInt32 throws and the catch cancels the edit.
                    if (item.Parent != null)
                    {
                        int index = int.Parse(item.SubItems[2].Text);
                        code = SFRDict[item.Parent.SubItems[0].Text];
                        int datavalue = int.Parse(item.Parent.SubItems[1].Text.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);

                        String str = Convert.ToString(datavalue, 2).PadLeft(8, '0');
                        str = str.Remove(7 - index, 1).Insert(7 - index, e.Label);

                        hValue = Convert.ToInt32(str, 2);
                    }
                    else
                    {
                        code = SFRDict[item.SubItems[0].Text];
                    }

                    // Writes one byte at the register address. Neither the cell nor DataDict
                    // changes here, so the row keeps its old text until DataDict is refreshed and
                    // SetRegValue runs.
                    Utils.Instance.IDebugProcess.WriteMemory((uint)code, new byte[1] { (byte)hValue });
                    e.Cancel = true;
                    return;
                }


            }
            catch (Exception)
            {
                // A parse failure, a name missing from the map, or an exception from the debug
                // process all end here, and the edit is silently dropped.
                e.Cancel = true;
                return;
            }




        }

        /// <summary>
        /// Only column 1, the value column, may be edited, and cells showing Resource.Unsupported
        /// are refused. The current text is stored so AfterEdit can restore it.
        /// </summary>
        public void BeforeEdit(object sender, TreeListViewBeforeLabelEditEventArgs e)
        {
            if (e.ColumnIndex != 1)
            {
                e.Cancel = true;
                return;
            }
            if (e.Label == Resource.Unsupported)
            {
                e.Cancel = true;
                return;
            }
            lastdata = e.Label;
        }

        #endregion
        /// <summary>
        /// Formats each top-level row's value from dataDict; with length 2, a value of 7 becomes
        /// "0x07". If the text is unchanged it is drawn black; if it changed, the new text is drawn
        /// red. Bit rows are refreshed in both cases. Rows whose address has no entry in dataDict
        /// keep their text and colour.
        /// </summary>
        public void SetRegValue()
        {
            TreeListViewItemCollection items = treeListView1.Items;
            for (int cnt = 0; cnt < items.Count; cnt++)
            {
                TreeListViewItem item = items[cnt];
                int code = SFRDict[item.SubItems[0].Text];
                if (invalid_address.Contains(code))
                {
                    item.SubItems[1].Text = Resource.Unsupported;
                    item.SubItems[1].ForeColor = Color.Black;
                    continue;
                }

                if (dataDict.ContainsKey(code))
                {
                    String svalue = "0x" + dataDict[code].ToString("x").PadLeft(length, '0').ToUpper();
                    if (svalue == item.SubItems[1].Text)
                    {
                        item.SubItems[1].ForeColor = Color.Black;
                        if (item.Items.Count != 0)
                        {
                            SetBits(item, dataDict[code]);
                        }
                    }
                    else
                    {
                        item.SubItems[1].Text = svalue;
                        item.SubItems[1].ForeColor = Color.Red;
                        if (item.Items.Count != 0)
                        {
                            SetBits(item, dataDict[code]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets each bit row from value and colours it red only when its bit changed.
        /// </summary>
        private void SetBits(TreeListViewItem item, int value)
        {
            for (int cnt = 0; cnt < item.Items.Count; cnt++)
            {
                TreeListViewItem bitItem = item.Items[cnt];

                int index = int.Parse(bitItem.SubItems[2].Text);
                // Shifting left by 7 - index moves the wanted bit to position 7. The mask keeps
                // the low 8 bits, and shifting right by 7 isolates that bit. For 0x5A and index 3:
                // 90 << 4 is 0x5A0, masked that is 0xA0, and shifted right by 7 it is 1.
                int bitValue = ((value << (7 - index)) & 0xff) >> 7;

                if (bitValue == int.Parse(bitItem.SubItems[1].Text))
                {
                    bitItem.SubItems[1].ForeColor = Color.Black;
                }
                else
                {
                    bitItem.SubItems[1].ForeColor = Color.Red;
                    bitItem.SubItems[1].Text = bitValue.ToString();
                }
            }
        }

        private void SetBits(TreeListViewItem item, String value)
        {
            String binary = "";
            for (int i = 0; i < value.Length; i++)
            {
                int number = int.Parse(value.Substring(i, 1), System.Globalization.NumberStyles.HexNumber);

                if (number >= 8)
                {
                    binary += "1";
                    number -= 8;
                }
                else
                {
                    binary += "0";
                }
                if (number >= 4)
                {
                    binary += "1";
                    number -= 4;
                }
                else
                {
                    binary += "0";
                }
                if (number >= 2)
                {
                    binary += "1";
                    number -= 2;
                }
                else
                {
                    binary += "0";
                }
                if (number == 1)
                {
                    binary += "1";
                }
                else
                {
                    binary += "0";
                }

            }

            for (int cnt = 0; cnt < item.Items.Count; cnt++)
            {
                TreeListViewItem bitItem = item.Items[cnt];

                int index = int.Parse(bitItem.SubItems[2].Text);
                bitItem.SubItems[1].Text = binary[7 - index].ToString();

            }
        }

        /// <summary>
        /// With false, value cells can't be edited, so this control sends no writes to the debug
        /// process.
        /// </summary>
        public void SetEditable(bool editable)
        {
            this.treeListView1.LabelEdit = editable;
        }
    }
}
