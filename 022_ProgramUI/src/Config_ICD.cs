/*
 * Lets the user view and edit a chip's configuration word in a PropertyGrid and exchange it with a
 * connected device. The configuration word is a hex string made of 4-digit, 16-bit words. SetChip
 * loads item definitions from ChipManagement, builds one grid property per item, and then decodes
 * the word into those properties; ReadConfig decodes bytes read from the device in the same way.
 * On OK, GetProperties encodes the grid values back over the chip's default word, DisableEncrypt
 * may force the encryption word or bit, and save is set. ProDownloadConfig sends the stored
 * configWord together with a checksum. configWord is the state all these methods share, and
 * chooseDict and textDict link each item definition to its grid property in both directions.
 */
namespace ProgramUI
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Dialog form; callers must call SetChip before showing it, because the grid, both
    /// dictionaries and myProperties are only built there.
    /// </summary>
    public class Config_ICD : Form
    {
        private string chip = "";
        /// <summary>
        /// Links each choice item definition to its grid property. GetProperties and SetProperties
        /// walk it to move bits between configWord and the displayed texts.
        /// </summary>
        private System.Collections.Generic.Dictionary<ChooseItem, CustomProperty> chooseDict;
        private System.Collections.Generic.List<ChooseItem> chooseList;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Current configuration word as uppercase or device-read hex text, four hex digits per
        /// 16-bit word; word n starts at character n*4.
        /// </summary>
        private string configWord = "";
        /// <summary>
        /// Word index whose two bytes are summed into the download checksum.
        /// </summary>
        private int config_checkOffset;
        private int config_startAddr;
        /// <summary>
        /// Optional second word index added to the checksum; zero or less means no second word.
        /// </summary>
        private int config_sumMore;
        /// <summary>
        /// Crystal frequency text in MHz; SetProperties shows it and GetProperties overwrites it
        /// with the grid value.
        /// </summary>
        public string crystal_value;
        private DataFormat dataFormat;
        private bool from_window;
        private int chipRom;
        private ChipManagement manage;
        public ModelDll model_dll;
        private PropertyCollection myProperties;
        /// <summary>
        /// Set to true only by the OK handler; SetChip resets it to false.
        /// </summary>
        public bool save;
        private System.Collections.Generic.Dictionary<TextItem, CustomProperty> textDict;
        private System.Collections.Generic.List<TextItem> textList;
        private UserInterface user;
        private Button btn_Cancel;
        private Button btn_OK;
        private Button btn_ReadConfig;
        private Label encryptinfo;
        private PropertyGrid propertyGrid_Config;

        /// <summary>
        /// An empty crystal argument falls back to "8". ControlBox is turned off, so the dialog is
        /// closed through its OK and Cancel buttons.
        /// </summary>
        public Config_ICD(bool from_window, int chipRom,int config_startAddr, int config_checkOffset, int config_sumMore, ModelDll model, string crystal = "")
        {
            this.InitializeComponent();
            this.dataFormat = new DataFormat();
            this.from_window = from_window;
            this.chipRom = chipRom;
            this.config_startAddr = config_startAddr;
            this.config_checkOffset = config_checkOffset;
            this.config_sumMore = config_sumMore;
            this.ControlBox = false;
            if (crystal != "")
            {
                this.crystal_value = crystal;
            }
            else
            {
                this.crystal_value = "8";
            }
            this.model_dll = model;
        }

        public bool FromWindow
        {
            get
            {
                return this.from_window;
            }
        }

        /// <summary>
        /// Order matters. chip must be set before SetItems filters on it, the lists must exist
        /// before SetComponents, and the dictionaries and myProperties must exist before
        /// SetProperties decodes config_word into them.
        /// </summary>
        public void SetChip(string chip, ChipManagement manage, UserInterface user, string config_word)
        {
            this.chip = chip;
            this.manage = manage;
            this.user = user;
            this.configWord = config_word;
            this.save = false;
            this.myProperties = new PropertyCollection();
            this.SetItems(manage.GetConfigItems(chip));
            this.Load += new EventHandler(this.Control_Load);
            this.propertyGrid_Config.PropertyValueChanged += new PropertyValueChangedEventHandler(this.OnGridTextChanged);
            this.SetComponents();
            this.SetProperties(this.configWord);
            this.propertyGrid_Config.SelectedObject = this.myProperties;
        }

        /// <summary>
        /// Rebinds the grid when the form loads so it shows the properties built in SetChip.
        /// </summary>
        private void Control_Load(object sender, EventArgs e)
        {
            this.propertyGrid_Config.SelectedObject = this.myProperties;
        }

        /// <summary>
        /// Checks an edited value against the property's Range and reverts to the old value when it
        /// is out of range. If parsing fails, it also reverts and shows an error box. Properties
        /// with an empty Range are not checked.
        /// </summary>
        private void OnGridTextChanged(object sender, PropertyValueChangedEventArgs e)
        {
            string oldValue = e.OldValue.ToString();
            GridItem changedItem = e.ChangedItem;
            CustomPropertyDescriptor propertyDescriptor = changedItem.PropertyDescriptor as CustomPropertyDescriptor;
            if (propertyDescriptor.m_Property.Range.Length > 0)
            {
                try
                {
                    if (propertyDescriptor.m_Property.Name.Contains("Crystal"))
                    {
                        // Crystal values are decimal MHz. The upper bound has its "(MHz)" suffix
                        // removed before parsing, so "24(MHz)" becomes 24.
                        float crystal = float.Parse(propertyDescriptor.m_Property.Value.ToString());
                        float minCrystal = float.Parse(propertyDescriptor.m_Property.Range[0]);
                        float maxCrystal = float.Parse(propertyDescriptor.m_Property.Range[1].Replace("(MHz)", ""));
                        if ((crystal < minCrystal) || (crystal > maxCrystal))
                        {
                            propertyDescriptor.m_Property.Value = oldValue;
                        }
                    }
                    else
                    {
                        // Other text values are hex. With range 0..FFFF, "1G" throws and is
                        // reverted, and "00123" is in range but is reverted by the length check
                        // below.
                        int value = int.Parse(propertyDescriptor.m_Property.Value.ToString(), NumberStyles.HexNumber);
                        int min = int.Parse(propertyDescriptor.m_Property.Range[0], NumberStyles.HexNumber);
                        int max = int.Parse(propertyDescriptor.m_Property.Range[1], NumberStyles.HexNumber);
                        if ((value < min) || (value > max))
                        {
                            propertyDescriptor.m_Property.Value = oldValue;
                        }
                        // One field is one 16-bit word, so more than four hex digits is rejected
                        // even when the numeric value fits.
                        if (propertyDescriptor.m_Property.Value.ToString().Length > 4)
                        {
                            propertyDescriptor.m_Property.Value = oldValue;
                        }
                    }
                }
                catch (Exception)
                {
                    propertyDescriptor.m_Property.Value = oldValue;
                    MessageBox.Show("输入信息格式不正确。", "错误");
                }
            }
        }

        public void SetProperties(string config)
        {
            this.configWord = config;
            this.SetProperties();
        }

        public void MoveToCenter()
        {
            this.CenterToParent();
        }

        /// <summary>
        /// Decodes configWord into the grid. Choice items are read bit by bit from their word; text
        /// items copy a whole 4-digit word, and Crystal items show crystal_value instead.
        /// </summary>
        public void SetProperties()
        {
            foreach (KeyValuePair<ChooseItem, CustomProperty> pair in this.chooseDict)
            {
                // ICDEN, ICDEB and DEBUG are left alone, so a read or passed-in word never changes
                // the forced "Disable" set in SetComponents.
                if ((!(pair.Value.Name.ToUpper() == "ICDEN") && !(pair.Value.Name.ToUpper() == "ICDEB")) && !(pair.Value.Name.ToUpper() == "DEBUG"))
                {
                    int wordIndex = int.Parse(pair.Key.ByteValue);
                    // ByteValue is a word index. For "3FFF" the binary text is padded to 16
                    // characters, giving "0011111111111111", so string index 0 is bit 15 and index
                    // 15 is bit 0.
                    string wordBits = Convert.ToString(int.Parse(this.configWord.Substring(wordIndex * 4, 4), NumberStyles.HexNumber), 2);
                    wordBits = wordBits.PadLeft(0x10, '0');
                    string newValue = "";
                    string[] offsets = pair.Key.Offset.Split(new char[] { ';' });
                    if (offsets.Length == 1)
                    {
                        // A single Offset names the lowest bit of a field that spans ValueLen bits
                        // upward. With Offset 13 and ValueLen 2, startIndex is 2 and Substring(1,
                        // 2) reads bits 14 and 13, giving "01" for 3FFF.
                        int startIndex = 15 - int.Parse(pair.Key.Offset);
                        newValue = wordBits.Substring(startIndex - int.Parse(pair.Key.ValueLen) + 1, int.Parse(pair.Key.ValueLen));
                    }
                    else if (offsets.Length > 1)
                    {
                        string fieldBits = "";
                        // Several offsets are read in their listed order, and the first listed bit
                        // becomes the most significant digit of the value.
                        for (int k = 0; k < offsets.Length; k++)
                        {
                            int bitIndex = 15 - int.Parse(offsets[k]);
                            fieldBits = fieldBits + wordBits.Substring(bitIndex, 1);
                        }
                        newValue = fieldBits;
                    }
                    string[] texts = pair.Key.TextList.Split(new char[] { ';' });
                    string[] values = pair.Key.ValueList.Split(new char[] { ';' });
                    // ValueList entries must be plain decimal without leading zeros to match this
                    // string. An unmatched value gives index -1, and the field keeps its current text.
                    string valueText = Convert.ToInt32(newValue, 2).ToString();
                    int index = Array.IndexOf<string>(values, valueText);
                    if (index >= 0)
                    {
                        pair.Value.Value = texts[index];
                    }
                }
            }
            foreach (KeyValuePair<TextItem, CustomProperty> pair2 in this.textDict)
            {
                // This check uses the item's Caption, while OnGridTextChanged tests the property
                // name.
                if (pair2.Key.Caption.Contains("Crystal"))
                {
                    pair2.Value.Value = this.crystal_value;
                }
                else
                {
                    // ByteValue is a ';' list of word indices, and ByteIndex picks one of them.
                    // With "4;5" and ByteIndex "1", word 5 (characters 20 to 23) is shown.
                    int wordIndex = int.Parse(pair2.Key.ByteValue.Split(new char[] { ';' })[int.Parse(pair2.Key.ByteIndex)]);
                    pair2.Value.Value = this.configWord.Substring(wordIndex * 4, 4);
                }
            }
        }

        /// <summary>
        /// Splits the definitions into choice items (checkbox or choice) and free text items
        /// (entertext). Any other control_type is dropped.
        /// </summary>
        public void SetItems(System.Collections.Generic.List<ConfigItem> list)
        {
            this.chooseList = new System.Collections.Generic.List<ChooseItem>();
            this.textList = new System.Collections.Generic.List<TextItem>();
            foreach (ConfigItem item in list)
            {
                if ((item.control_type == "checkbox") || (item.control_type == "choice"))
                {
                    // ENCRYPT, N_CP and CP items only appear for chips whose name contains "187".
                    // For other chips, DisableEncrypt handles the encryption word instead.
                    if (!(((item.config_name.ToUpper() == "ENCRYPT") || (item.config_name.ToUpper() == "N_CP")) || (item.config_name.ToUpper() == "CP")) || this.chip.Contains("187"))
                    {
                        ChooseItem chooseItem = new ChooseItem(item.config_name, item.item_type, item.default_value, item.offset, item.value_len, item.value_list, item.text_list, item.byte_value, item.box_name);
                        this.chooseList.Add(chooseItem);
                    }
                }
                else if (item.control_type == "entertext")
                {
                    TextItem textItem;
                    if (item.config_name.Contains("Crystal"))
                    {
                        // Crystal text items get "(MHz)" appended to their name.
                        textItem = new TextItem(item.config_name + "(MHz)", item.item_type, item.default_value, item.byte_index, item.offset, item.value_len, item.value_min, item.value_max, item.note, item.byte_value, item.box_name);
                    }
                    else
                    {
                        textItem = new TextItem(item.config_name, item.item_type, item.default_value, item.byte_index, item.offset, item.value_len, item.value_min, item.value_max, item.note, item.byte_value, item.box_name);
                    }
                    this.textList.Add(textItem);
                }
            }
        }

        /// <summary>
        /// Builds one grid property per item, in list order, and records it in the matching
        /// dictionary. Repeated calls start with fresh dictionaries but keep adding to the same
        /// myProperties.
        /// </summary>
        public void SetComponents()
        {
            this.chooseDict = new System.Collections.Generic.Dictionary<ChooseItem, CustomProperty>();
            this.textDict = new System.Collections.Generic.Dictionary<TextItem, CustomProperty>();
            foreach (ChooseItem item in this.chooseList)
            {
                string[] texts = item.TextList.Split(new char[] { ';' });
                string[] values = item.ValueList.Split(new char[] { ';' });
                // DefaultValue is first looked up as an entry of ValueList; if it is not found, it
                // is treated as an index into TextList. With ValueList "0;1" and default "1",
                // texts[1] is used. A default of "3" with two texts throws, and the first text is
                // used after a message box.
                int index = Array.IndexOf<string>(values, item.DefaultValue);
                string defaultValue;
                if (index < 0)
                {
                    try
                    {
                        index = int.Parse(item.DefaultValue);
                        defaultValue = texts[index];
                    }
                    catch (Exception exception)
                    {
                        defaultValue = texts[0];
                        MessageBox.Show(exception.Message + "\n" + exception.Source);
                    }
                }
                else
                {
                    defaultValue = texts[index];
                }
                // The converter receives the parallel text and value arrays, so the grid offers
                // the texts as choices.
                ConfigConverter converter = new ConfigConverter(texts, values);
                CustomProperty property = new CustomProperty(item.ConfigName, defaultValue, false, false, item.Caption, typeof(bool), converter);
                // Debug-related items are locked to the text "Disable". GetProperties still
                // encodes them, so TextList must contain "Disable" for them.
                if ((item.ConfigName.ToUpper() == "ICDEN") || (item.ConfigName.ToUpper() == "ICDEB") || (item.ConfigName.ToUpper() == "DEBUG"))
                {
                    property.ReadOnly = true;
                    property.Value = "Disable";
                }
                this.myProperties.Add(property);
                this.chooseDict.Add(item, property);
            }
            foreach (TextItem textItem in this.textList)
            {
                CustomProperty textProperty = new CustomProperty(textItem.ConfigName, textItem.DefaultValue, false, false, textItem.Caption, typeof(bool), null);
                // Range feeds the checks in OnGridTextChanged; Crystal bounds are decimal and
                // other bounds are hex.
                textProperty.Range = new string[] { textItem.ValueMin, textItem.ValueMax };
                this.myProperties.Add(textProperty);
                this.textDict.Add(textItem, textProperty);
            }
            this.propertyGrid_Config.Refresh();
        }

        /// <summary>
        /// OK handler. It rebuilds configWord from the grid, logs it, applies DisableEncrypt and
        /// sets save. It does not talk to the device.
        /// </summary>
        private void btn_DownloadConfig_Click(object sender, EventArgs e)
        {
            this.configWord = this.GetProperties();
            this.user.UpdateToUI("配置字设置完成. 当前配置字:" + ModelDll.AddSpace(this.configWord));
            this.DisableEncrypt();
            this.save = true;
        }

        private void btn_Cancel_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Downloads configWord to the device. A nonzero IsDeviceOpened result is treated as no
        /// device, and any exception is shown in a message box.
        /// </summary>
        public void ProDownloadConfig()
        {
            try
            {
                if (DllCaller.IsDeviceOpened() != 0)
                {
                    this.user.UpdateToUI("设备未连接");
                }
                else
                {
                    // buf is the byte form from DataFormat, used only for the checksum. The device
                    // call itself receives the hex text converted to UTF-16 bytes, along with the
                    // character count.
                    byte[] buf = this.dataFormat.GetByteArray(this.configWord);
                    byte[] bytes = Encoding.Default.GetBytes(this.configWord);
                    byte[] unicodeBytes = Encoding.Convert(Encoding.Default, Encoding.Unicode, bytes);
                    int configSum = 0;
                    int wordBytes = 2;
                    // The checksum is the sum of the two bytes of the checkOffset word. With
                    // config_checkOffset 2 this is buf[4] + buf[5]; a positive config_sumMore adds
                    // that word's two bytes as well.
                    int byteOffset = this.config_checkOffset * 2;
                    for (int i = 0; i < wordBytes; i++)
                    {
                        configSum += buf[byteOffset];
                        byteOffset++;
                    }
                    if (config_sumMore > 0)
                    {
                        byteOffset = config_sumMore * 2;
                        for (int i = 0; i < wordBytes; i++)
                        {
                            configSum += buf[byteOffset];
                            byteOffset++;
                        }
                    }
                    if (DllCaller.HRProDownloadConfigEx(unicodeBytes, this.configWord.Length,this.config_startAddr, configSum) == 0)
                    {
                        this.user.UpdateToUI("配置字下载完成. 配置字:" + ModelDll.AddSpace(this.configWord));
                    }
                    else
                    {
                        this.user.UpdateToUI("配置字下载失败");
                    }
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message + "\n" + exception.Source);
            }
        }

        private void btn_ReadConfig_Click(object sender, EventArgs e)
        {
            this.ReadConfig();
        }

        /// <summary>
        /// Reads the configuration from the device into a 600-byte buffer, converts the
        /// actualLength bytes to a hex string, and decodes it into the grid through SetProperties.
        /// The stored configWord is replaced by what was read.
        /// </summary>
        public void ReadConfig()
        {
            this.encryptinfo.Text = "";
            if (DllCaller.IsDeviceOpened() != 0)
            {
                this.user.UpdateToUI("设备未连接");
            }
            else
            {
                int bufSize = 600;
                byte[] outbuf = new byte[bufSize];
                int actualLength = 0;
                int result = DllCaller.HRDProReadConfigBin(outbuf, bufSize, ref actualLength);
                if (result != 0)
                {
                    MessageBox.Show("读取配置字错误。", "错误");
                }
                else
                {
                    byte[] array = new byte[actualLength];
                    // Copies only the filled part of the buffer. When actualLength reaches 600,
                    // the whole buffer is used as is.
                    if (actualLength < bufSize)
                    {
                        for (int i = 0; i < actualLength; i++)
                        {
                            array[i] = outbuf[i];
                        }
                    }
                    else
                    {
                        array = outbuf;
                    }
                    string config = this.dataFormat.ConvertByteArrayToString(array);
                    this.SetProperties(config);
                    this.propertyGrid_Config.SelectedObject = this.myProperties;
                    // The encryption state is only checked and shown for the HR10M device type.
                    if (this.model_dll.DeviceType == "HR10M")
                    {
                        this.CheckEncrypted();
                    }
                    if (result == 0)
                    {
                        this.user.UpdateToUI("读取配置字完成. 配置字:" + ModelDll.AddSpace(config));
                    }
                    else
                    {
                        this.user.UpdateToUI("读取配置字失败");
                    }
                }
            }
        }

        /// <summary>
        /// Encodes the grid back into a configuration word. It starts from the chip's default word,
        /// not from configWord, so bits not covered by any item always take their default values.
        /// The result is uppercase hex.
        /// </summary>
        public string GetProperties()
        {
            string[] words = new string[this.manage.GetDefaultConfig(this.chip).Length / 4];
            for (int i = 0; i < (this.manage.GetDefaultConfig(this.chip).Length / 4); i++)
            {
                words[i] = this.manage.GetDefaultConfig(this.chip).Substring(i * 4, 4);
            }
            foreach (KeyValuePair<ChooseItem, CustomProperty> pair in this.chooseDict)
            {
                int wordIndex = int.Parse(pair.Key.ByteValue);
                string wordBits = Convert.ToString(int.Parse(words[wordIndex], NumberStyles.HexNumber), 2);
                wordBits = this.FixString(wordBits, 0x10);
                string[] texts = pair.Key.TextList.Split(new char[] { ';' });
                string[] values = pair.Key.ValueList.Split(new char[] { ';' });
                // The shown text is mapped back to its ValueList entry by position. The text must
                // be one of TextList, because index -1 would make values[index] throw.
                int index = Array.IndexOf<object>(texts, pair.Value.Value);
                string valueBits = Convert.ToString(int.Parse(values[index]), 2);
                int length = int.Parse(pair.Key.ValueLen);
                valueBits = this.FixString(valueBits, length);
                string[] offsets = pair.Key.Offset.Split(new char[] { ';' });
                int startIndex = 0;
                string newWordBits = "";
                if (offsets.Length == 1)
                {
                    // This is the same field position that SetProperties reads. With Offset 13 and
                    // ValueLen 2, startIndex is 1, and value bits "10" replace string characters 1
                    // and 2 (bits 14 and 13).
                    startIndex = ((15 - int.Parse(pair.Key.Offset)) - length) + 1;
                    newWordBits = wordBits.Substring(0, startIndex) + valueBits + wordBits.Substring(startIndex + length, 0x10 - startIndex - length);
                }
                else if (offsets.Length > 1)
                {
                    string updatedBits = "";
                    for (int k = 0; k < offsets.Length; k++)
                    {
                        startIndex = 15 - int.Parse(offsets[k]);
                        // The k-th digit of the value goes to the k-th listed bit. With more
                        // offsets than value digits, valueBits[k] throws.
                        updatedBits = wordBits.Substring(0, startIndex) + valueBits[k] + wordBits.Substring(startIndex + 1, 15 - startIndex);
                        // Each pass writes one bit into the running string, so later offsets see
                        // the bits already written.
                        wordBits = updatedBits;
                    }
                    newWordBits = updatedBits;
                }
                // The edited word is stored back as lowercase hex padded to four digits; the final
                // ToUpper normalises the case.
                words[wordIndex] = Convert.ToString(Convert.ToInt32(newWordBits, 2), 16).PadLeft(4, '0');
            }
            foreach (KeyValuePair<TextItem, CustomProperty> pair2 in this.textDict)
            {
                string[] wordIndices = pair2.Key.ByteValue.Split(new char[] { ';' });
                int wordIndex = int.Parse(wordIndices[int.Parse(pair2.Key.ByteIndex)]);
                // Crystal values are stored in crystal_value and also encoded into their word by
                // FloatToHex. Other text values are copied in as hex text.
                if (pair2.Key.Caption.Contains("Crystal"))
                {
                    this.crystal_value = pair2.Value.Value.ToString();
                    words[wordIndex] = this.FloatToHex(pair2.Value.Value.ToString()).PadLeft(4, '0');
                }
                else
                {
                    words[wordIndex] = pair2.Value.Value.ToString().PadLeft(4, '0');
                }
            }
            return string.Concat(words).ToUpper();
        }

        /// <summary>
        /// Left-pads with '0' up to len characters. Longer input is returned unchanged.
        /// </summary>
        public string FixString(string src, int len)
        {
            string str = src;
            for (int i = 0; i < (len - src.Length); i++)
            {
                str = "0" + str;
            }
            return str;
        }

        /// <summary>
        /// Packs a MHz value into 16 bits: 4 exponent bits, then 10 value bits, then a fixed "10".
        /// For "8", frequency is 8e6 and the exponent estimate is 12.91, floored to 12 ("1100").
        /// The value 2048 - 2078*(2^22/8e6) is about 958.53 and rounds to 959 ("1110111111"). The
        /// bits 1100111011111110 give "cefe".
        /// </summary>
        public string FloatToHex(string input)
        {
            string exponentBits = "";
            string valueBits = "";
            double frequency = double.Parse(input) * 1000000.0;
            double exponentEstimate = Math.Log10(frequency / 1039.0) * 3.322;
            int exponent = Convert.ToInt32(Math.Floor(exponentEstimate));
            string exponentBinary = Convert.ToString(exponent, 2);
            // Only the low 4 exponent bits are kept; shorter results are zero-padded.
            if (exponentBinary.Length > 4)
            {
                exponentBits = exponentBinary.Substring(exponentBinary.Length - 4, 4);
            }
            else
            {
                exponentBits = exponentBinary.PadLeft(4, '0');
            }
            double value = 0x800 - (0x81e * (Math.Pow(2.0, 10 + exponent) / frequency));
            int roundedValue = Convert.ToInt32(value);
            string valueBinary = Convert.ToString(roundedValue, 2);
            // Likewise, only the low 10 bits of the rounded value are kept.
            if (valueBinary.Length > 10)
            {
                valueBits = valueBinary.Substring(valueBinary.Length - 10, 10);
            }
            else
            {
                valueBits = valueBinary.PadLeft(10, '0');
            }
            string wordBits = (exponentBits + valueBits) + "10";
            return Convert.ToString(Convert.ToInt32(wordBits, 2), 0x10);
        }

        public string ConfigWord
        {
            get
            {
                return this.configWord;
            }
            set
            {
                this.configWord = value;
            }
        }

        /// <summary>
        /// Shows whether the chip read back is encrypted. Entry 24 of the chip info is a "word;bit"
        /// rule; without one, the label stays empty as ReadConfig left it.
        /// </summary>
        private void CheckEncrypted()
        {
            string encryptBit = this.manage.GetChipInfo(this.chip)[24];
            bool encrypted = false;
            if ((encryptBit != null) && (encryptBit != ""))
            {
                string defaultFilter = this.manage.GetChipInfo(this.chip)[0x10];
                string chipBits = this.manage.GetChipInfo(this.chip)[15];
                if ((defaultFilter == null) || (defaultFilter == ""))
                {
                    defaultFilter = "f";
                }
                string[] rule = encryptBit.Split(new char[] { ';' });
                int wordIndex = int.Parse(rule[0]);
                int bit = int.Parse(rule[1]);
                string word = this.configWord.Substring(wordIndex * 4, 4);
                // Bit -1 compares the whole word instead. With defaultFilter "0", anything other
                // than 0000 counts as encrypted; otherwise the accepted unencrypted values depend
                // on chipBits. For example, with "15", FFFF and 7FFF both count as not encrypted.
                if (bit == -1)
                {
                    if (defaultFilter == "0")
                    {
                        encrypted = word != "0000";
                    }
                    else if (chipBits == "16")
                    {
                        encrypted = word.ToUpper() != "FFFF";
                    }
                    else if (chipBits == "15")
                    {
                        encrypted = !(word.ToUpper() == "FFFF") && !(word.ToUpper() == "7FFF");
                    }
                    else
                    {
                        encrypted = (!(word.ToUpper() == "FFFF") && !(word.ToUpper() == "7FFF")) && !(word.ToUpper() == "3FFF");
                    }
                }
                else
                {
                    string wordBits = Convert.ToString(int.Parse(word, NumberStyles.HexNumber), 2).PadLeft(0x10, '0');
                    // With rule "2;5", bit 5 is string index 10 of word 2, and a 0 there means
                    // encrypted.
                    encrypted = wordBits[15 - bit] == '0';
                }
                if (encrypted)
                {
                    this.encryptinfo.Text = "芯片已加密";
                }
                else
                {
                    this.encryptinfo.Text = "芯片未加密";
                }
            }
        }

        /// <summary>
        /// Forces the encryption setting in configWord to its non-encrypted state. This only
        /// happens for HR10M devices and chips whose name does not contain "187", which are the
        /// chips whose encryption items SetItems left out of the grid.
        /// </summary>
        private void DisableEncrypt()
        {
            string encryptBit = this.manage.GetChipInfo(this.chip)[24];
            if (!this.chip.Contains("187") && (this.model_dll.DeviceType == "HR10M"))
            {
                if ((encryptBit != null) && (encryptBit != ""))
                {
                    string defaultFilter = this.manage.GetChipInfo(this.chip)[0x10];
                    string chipBits = this.manage.GetChipInfo(this.chip)[15];
                    if ((defaultFilter == null) || (defaultFilter == ""))
                    {
                        defaultFilter = "f";
                    }
                    string[] rule = encryptBit.Split(new char[] { ';' });
                    int wordIndex = int.Parse(rule[0]);
                    int bit = int.Parse(rule[1]);
                    string word = this.configWord.Substring(wordIndex * 4, 4);
                    if (bit == -1)
                    {
                        if (defaultFilter == "0")
                        {
                            // A whole-word rule resets the word to 0000 or FFFF depending on
                            // defaultFilter, leaving the words on either side unchanged.
                            this.configWord = this.configWord.Substring(0, wordIndex * 4) + "0000" + this.configWord.Substring(wordIndex * 4 + 4, this.configWord.Length - (wordIndex * 4) - 4);
                        }
                        else
                        {
                            this.configWord = this.configWord.Substring(0, wordIndex * 4) + "FFFF" + this.configWord.Substring(wordIndex * 4 + 4, this.configWord.Length - (wordIndex * 4) - 4);
                        }
                    }
                    else
                    {
                        string newWord;
                        string wordBits = Convert.ToString(int.Parse(word, NumberStyles.HexNumber), 2).PadLeft(0x10, '0');
                        // Sets the single rule bit to 1. For bit 5 this keeps characters 0 to 9,
                        // writes "1" at index 10, and keeps characters from 11 on.
                        newWord = Convert.ToString(Convert.ToInt32(((wordBits.Substring(0, 15 - bit) + "1") + wordBits.Substring(0x10 - bit)), 2), 0x10).PadLeft(4, '0').ToUpper();
                        this.configWord = this.configWord.Substring(0, wordIndex * 4) + newWord + this.configWord.Substring(wordIndex * 4 + 4, this.configWord.Length - (wordIndex * 4) - 4);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// When the dialog is shown modally, btn_OK and btn_Cancel close it through their
        /// DialogResult values after their click handlers run. Cancel leaves save false.
        /// </summary>
        private void InitializeComponent()
        {
            this.propertyGrid_Config = new System.Windows.Forms.PropertyGrid();
            this.btn_ReadConfig = new System.Windows.Forms.Button();
            this.btn_OK = new System.Windows.Forms.Button();
            this.encryptinfo = new System.Windows.Forms.Label();
            this.btn_Cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // propertyGrid_Config
            // 
            this.propertyGrid_Config.Location = new System.Drawing.Point(5, 5);
            this.propertyGrid_Config.Name = "propertyGrid_Config";
            this.propertyGrid_Config.Size = new System.Drawing.Size(340, 346);
            this.propertyGrid_Config.TabIndex = 0;
            // 
            // btn_ReadConfig
            // 
            this.btn_ReadConfig.Location = new System.Drawing.Point(25, 390);
            this.btn_ReadConfig.Name = "btn_ReadConfig";
            this.btn_ReadConfig.Size = new System.Drawing.Size(75, 23);
            this.btn_ReadConfig.TabIndex = 1;
            this.btn_ReadConfig.Text = "读取配置字";
            this.btn_ReadConfig.UseVisualStyleBackColor = true;
            this.btn_ReadConfig.Click += new System.EventHandler(this.btn_ReadConfig_Click);
            // 
            // btn_OK
            // 
            this.btn_OK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btn_OK.Location = new System.Drawing.Point(140, 389);
            this.btn_OK.Name = "btn_OK";
            this.btn_OK.Size = new System.Drawing.Size(75, 23);
            this.btn_OK.TabIndex = 2;
            this.btn_OK.Text = "确定";
            this.btn_OK.UseVisualStyleBackColor = true;
            this.btn_OK.Click += new System.EventHandler(this.btn_DownloadConfig_Click);
            // 
            // encryptinfo
            // 
            this.encryptinfo.AutoSize = true;
            this.encryptinfo.Location = new System.Drawing.Point(5, 363);
            this.encryptinfo.Name = "encryptinfo";
            this.encryptinfo.Size = new System.Drawing.Size(0, 12);
            this.encryptinfo.TabIndex = 3;
            // 
            // btn_Cancel
            // 
            this.btn_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btn_Cancel.Location = new System.Drawing.Point(256, 389);
            this.btn_Cancel.Name = "btn_Cancel";
            this.btn_Cancel.Size = new System.Drawing.Size(75, 23);
            this.btn_Cancel.TabIndex = 4;
            this.btn_Cancel.Text = "取消";
            this.btn_Cancel.UseVisualStyleBackColor = true;
            this.btn_Cancel.Click += new System.EventHandler(this.btn_Cancel_Click);
            // 
            // Config_ICD
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(352, 425);
            this.Controls.Add(this.btn_Cancel);
            this.Controls.Add(this.encryptinfo);
            this.Controls.Add(this.btn_OK);
            this.Controls.Add(this.btn_ReadConfig);
            this.Controls.Add(this.propertyGrid_Config);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(300, 360);
            this.Name = "Config_ICD";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Form1";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// One choice item. ByteValue is a word index, Offset holds one or more bit numbers
        /// separated by ';', ValueLen is the field width, and ValueList and TextList are parallel
        /// ';' lists.
        /// </summary>
        private struct ChooseItem
        {
            public string ConfigName;
            public string ItemType;
            public string DefaultValue;
            public string Offset;
            public string ValueLen;
            public string ValueList;
            public string TextList;
            public string ByteValue;
            public string Caption;

            public ChooseItem(string configname, string itemtype, string defaultvalue, string offset, string valuelen, string valuelist, string textlist, string bytevalue, string caption)
            {
                this.ConfigName = configname;
                this.ItemType = itemtype;
                this.DefaultValue = defaultvalue;
                this.Offset = offset;
                this.ValueLen = valuelen;
                this.ValueList = valuelist;
                this.TextList = textlist;
                this.ByteValue = bytevalue;
                this.Caption = caption;
            }
        }

        /// <summary>
        /// One free text item. ByteValue is a ';' list of word indices and ByteIndex selects the
        /// entry that holds the item's word; ValueMin and ValueMax become the grid Range.
        /// </summary>
        private struct TextItem
        {
            public string ConfigName;
            public string ItemType;
            public string DefaultValue;
            public string ByteIndex;
            public string Offset;
            public string ValueLen;
            public string ValueMin;
            public string ValueMax;
            public string Note;
            public string ByteValue;
            public string Caption;

            public TextItem(string configname, string itemtype, string defaultvalue, string byteindex, string offset, string valuelen, string valuemin, string valuemax, string note, string bytevalue, string caption)
            {
                this.ConfigName = configname;
                this.ItemType = itemtype;
                this.DefaultValue = defaultvalue;
                this.ByteIndex = byteindex;
                this.Offset = offset;
                this.ValueLen = valuelen;
                this.ValueMin = valuemin;
                this.ValueMax = valuemax;
                this.Note = note;
                this.ByteValue = bytevalue;
                this.Caption = caption;
            }
        }
    }
}
