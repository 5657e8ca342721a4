/*
 * Maps a chip's config items to editable rows and converts between those rows and the hex config
 * word. SetChip must run first: it fills fields with each item's word, bit, width and allowed
 * values and loads the chip's default word. SetProperties then decodes a given word into the
 * controls, and OnOK encodes the controls back into it. OnOK edits a character copy, so any
 * invalid entry leaves config_word, crystal_value and save untouched and keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Configuration;

namespace UserInterface
{
    /// <summary>
    /// Edits the config word of a chip from the config items of its chip file
    /// (ChipConfig.GetConfigItems). The word is hex text, 4 digits per 16-bit word, word 0 first.
    /// An item sits in the word at (byte value - chip configaddr) and at bit byteindex*8 + offset
    /// from that word's least significant bit, valuelen bits wide. Items with a text list are
    /// chosen from a list, the others are typed in hex within valuemin..valuemax. OK builds the
    /// word into ConfigWord, keeps the crystal in crystal_value and sets save.
    /// </summary>
    public class ConfigDialog : DialogForm
    {
        public bool save;
        public string crystal_value;
        public TextBox txtCrystal;

        private bool from_window;
        private string config_word = "";
        private string chip = "";
        private List<Field> fields = new List<Field>();

        /// <summary>
        /// One editable item, placed by SetChip: Word picks the group of four hex digits, Bit is
        /// the shift inside it, and Values maps each combo index to the value written.
        /// </summary>
        private class Field
        {
            public ConfigItem Item;
            public Control Control;
            public int Word;
            public int Bit;
            public int Length;
            public long[] Values;
            public long Min;
            public long Max;
        }

        public ConfigDialog(bool from_window, string crystal)
        {
            this.from_window = from_window;
            crystal_value = crystal;
            save = false;
            txtCrystal = AddRow(Resource.Crystal + " (MHz)", new TextBox { Text = crystal });
        }

        public string ConfigWord
        {
            get { return config_word; }
            set { config_word = value; }
        }

        /// <summary>
        /// Null, blank or unparsable text gives fallback; for example "0x1F" gives 31.
        /// </summary>
        private static long Number(string text, long fallback)
        {
            long value;
            if (text == null)
                return fallback;
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return long.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, null, out value) ? value : fallback;
            return long.TryParse(text, out value) ? value : fallback;
        }

        private static string[] Split(string list)
        {
            // Entries are not trimmed; Number trims the value entries itself.
            return list == null || list == "" ? new string[0] : list.Split(new char[] { ',', ';' });
        }

        /// <summary>Builds one row per config item of the chip.</summary>
        public void SetChip(string chip, ChipConfig chip_config)
        {
            this.chip = chip;
            string[] info = chip_config.GetChipInfo(chip);
            List<ConfigItem> items = chip_config.GetConfigItems(chip);
            // The base is info[29] when that parses to 0 or more; otherwise it is the smallest
            // byte_value among the items, and -1 when no item has one.
            long base_addr = -1;
            if (info[29] != "")
                base_addr = Number(info[29], -1);
            if (base_addr < 0)
            {
                foreach (ConfigItem item in items)
                {
                    if (item.byte_value != null && (base_addr < 0 || Number(item.byte_value, 0) < base_addr))
                        base_addr = Number(item.byte_value, 0);
                }
            }

            foreach (ConfigItem item in items)
            {
                // The noconfig marker has no name.
                if (item.config_name == null)
                    continue;
                Field f = new Field();
                f.Item = item;
                // Example: byte_value 0x2001, base 0x2000, byte_index 1, offset 3 give bit 11, so
                // Word 1 and Bit 11; byte_index 2, offset 0 give bit 16, which carries into Word
                // 2, Bit 0.
                int bit = (int)(Number(item.byte_index, 0) * 8 + Number(item.offset, 0));
                f.Word = (int)(Number(item.byte_value, base_addr) - base_addr) + bit / 16;
                f.Bit = bit % 16;
                f.Length = (int)Number(item.value_len, 1);
                string label = (item.box_name != null ? item.box_name + ": " : "") + item.config_name;
                string[] texts = Split(item.text_list);
                if (texts.Length > 0)
                {
                    string[] values = Split(item.value_list);
                    f.Values = new long[texts.Length];
                    for (int i = 0; i < texts.Length; i++)
                        f.Values[i] = i < values.Length ? Number(values[i], i) : i;
                    ComboBox combo = new ComboBox { Name = item.config_name, DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
                    combo.Items.AddRange(texts);
                    f.Control = AddRow(label, combo);
                }
                else
                {
                    f.Min = Number(item.value_min, 0);
                    // With no value_max, the maximum is Length one-bits, e.g. 7 for a 3-bit item.
                    f.Max = Number(item.value_max, (1L << f.Length) - 1);
                    f.Control = AddRow(label, new TextBox { Name = item.config_name, Width = 200 });
                }
                fields.Add(f);
            }
            // This replaces any earlier ConfigWord, so a saved word has to be set after SetChip.
            config_word = chip_config.GetDefaultConfig(chip);
        }

        /// <summary>Shows the items as the given word holds them; throws when the word is too short for an item.</summary>
        public void SetProperties(string config)
        {
            config_word = config;
            foreach (Field f in fields)
            {
                // Example: word "0A30" with Bit 4 and Length 4 gives 3.
                long word = Convert.ToInt64(config.Substring(f.Word * 4, 4), 16);
                long value = (word >> f.Bit) & ((1L << f.Length) - 1);
                ComboBox combo = f.Control as ComboBox;
                if (combo != null)
                    combo.SelectedIndex = Array.IndexOf(f.Values, value);
                else
                    f.Control.Text = value.ToString("X");
            }
        }

        public void MoveToCenter()
        {
            this.StartPosition = FormStartPosition.CenterScreen;
        }

        protected override void OnOK()
        {
            char[] word = config_word.ToCharArray();
            foreach (Field f in fields)
            {
                long value;
                ComboBox combo = f.Control as ComboBox;
                if (combo != null)
                {
                    if (combo.SelectedIndex < 0)
                    {
                        ShowError(Resource.InvalidValue + " (" + f.Item.config_name + ")");
                        return;
                    }
                    value = f.Values[combo.SelectedIndex];
                }
                else if (!TryHex(f.Control.Text, out value) || value < f.Min || value > f.Max)
                {
                    ShowError(string.Format(Resource.OutOfRange, f.Min.ToString("X"), f.Max.ToString("X")) + " (" + f.Item.config_name + ")");
                    return;
                }
                // Example: Bit 4, Length 4 give mask 0x00F0; value 5 in word 0A30 gives 0A50,
                // written back as four uppercase digits.
                long mask = ((1L << f.Length) - 1) << f.Bit;
                long w = Convert.ToInt64(new string(word, f.Word * 4, 4), 16);
                w = (w & ~mask) | ((value << f.Bit) & mask);
                w.ToString("X4").CopyTo(0, word, f.Word * 4, 4);
            }
            float crystal;
            // Blank crystal text is accepted; anything else must parse as a float in the current
            // culture.
            if (txtCrystal.Text.Trim() != "" && !float.TryParse(txtCrystal.Text, out crystal))
            {
                ShowError(Resource.InvalidValue);
                return;
            }
            config_word = new string(word);
            crystal_value = txtCrystal.Text.Trim();
            save = true;
            this.DialogResult = DialogResult.OK;
        }
    }
}
