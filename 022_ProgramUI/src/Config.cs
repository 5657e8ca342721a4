/*
 * Lets the user view and edit a chip's configuration word in a PropertyGrid, read it from a
 * connected programmer and write it back. The configuration word is a hex string with four hex
 * digits per 16-bit word, and item definitions from ChipManagement say which bits of which word
 * each grid entry owns. SetChip must run after the constructor: SetItems sorts items into choice
 * and text lists, SetComponents turns them into grid properties and dictionaries, and
 * SetProperties decodes configWord into those properties. Downloading runs SpecialCheck,
 * GetProperties (encode), DisableEncrypt and ProDownloadConfig in that order, while ReadConfig
 * decodes device bytes back through SetProperties. The form cannot be closed until a download has
 * run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ProgramUI
{
    /// <summary>
    /// 配置字FORM
    /// </summary>
    public partial class Config : Form
    {
        /// <summary>
        /// Converts between the hex configuration string and byte arrays for both the download
        /// checksum and the read path.
        /// </summary>
        DataFormat dataFormat;
        /// <summary>
        /// Set in SetChip; GetProperties, CheckEncrypted and DisableEncrypt query it by chip, so
        /// SetChip must run before any of them.
        /// </summary>
        ChipManagement manage;  //读取ConfigFile中的信息

        /// <summary>
        /// One drop-down item; ByteValue is the index of its 16-bit word, Offset is the lowest bit
        /// of the field (bit 0 = least significant) or a semicolon list of single bits, and
        /// ValueList/TextList are parallel semicolon lists of decimal values and display texts.
        /// Being a struct used as a dictionary key, two items with identical fields compare equal,
        /// so the second Add into chooseDict would throw.
        /// </summary>
        struct ChooseItem   //单选框中定义的项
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

            /// <summary>
            /// Caption receives the item's box_name from SetItems.
            /// </summary>
            public ChooseItem(string configname, string itemtype, string defaultvalue, string offset, string valuelen,
                string valuelist, string textlist, string bytevalue, string caption)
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
        /// One free-entry item that owns a whole 16-bit word: ByteValue is a semicolon list of word
        /// indices, ByteIndex picks one of them, and ValueMin/ValueMax become the grid property's
        /// range.
        /// </summary>
        struct TextItem        //输入框中定义的项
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

            public TextItem(string configname, string itemtype, string defaultvalue, string byteindex, string offset,
                string valuelen, string valuemin, string valuemax, string note, string bytevalue, string caption)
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

        private bool from_window;
        int chipRom;
        int config_startAddr;
        /// <summary>
        /// Word indices whose two bytes each are summed into the checksum passed to the device;
        /// config_sumMore adds its word only when greater than zero.
        /// </summary>
        int config_checkOffset;
        int config_sumMore;

        /// <summary>
        /// The grid's SelectedObject; SetComponents fills it with all choice items first, then all
        /// text items.
        /// </summary>
        PropertyCollection myProperties;           //单选框的集合
        UserInterface user;

        /// <summary>
        /// Matched by substring elsewhere ("187", "HS7710"), so any model name containing these
        /// picks up their special handling.
        /// </summary>
        string chip = "";                           //芯片型号
        List<ChooseItem> chooseList;                //选择项集合
        List<TextItem> textList;                    //输入项集合
        /// <summary>
        /// Lets SetProperties and GetProperties find, for each item definition, the grid property
        /// holding its current value.
        /// </summary>
        Dictionary<ChooseItem, CustomProperty> chooseDict;     //项与CustomProperty的对应
        Dictionary<TextItem, CustomProperty> textDict;
        /// <summary>
        /// Word n occupies characters n*4 to n*4+3; e.g. in "12340F0F" word 1 is "0F0F".
        /// </summary>
        string configWord = "";                     //最终配置字

        /// <summary>
        /// Becomes true only when the download button is used; never reset here except in SetChip.
        /// </summary>
        public bool save;                           //用于保存配置字
        /// <summary>
        /// Set only by the download button; Config_FormClosing cancels every close until then.
        /// </summary>
        private bool can_close;                     //用于判断能否关闭窗口
        /// <summary>
        /// Shown in place of the decoded word for Crystal items and updated by GetProperties from
        /// the grid.
        /// </summary>
        public string crystal_value;                  //用于暂存晶振频率
        public ModelDll model_dll;
        /// <summary>
        /// When true, the ICDEN/ICDEB/DEBUG items stay editable and are decoded; otherwise they are
        /// forced read-only to "Disable".
        /// </summary>
        private bool is32bit;

        /// <summary>
        /// Only stores parameters; the grid stays empty until SetChip is called. An empty crystal
        /// argument falls back to "8".
        /// </summary>
        public Config(bool from_window, int chipRom, int config_startAddr, int config_checkOffset, int config_sumMore, ModelDll model, string crystal = "")
        {
            InitializeComponent();
            dataFormat = new DataFormat();
            this.from_window = from_window;
            this.chipRom = chipRom;
            this.config_startAddr = config_startAddr;
            this.config_checkOffset = config_checkOffset;
            this.config_sumMore = config_sumMore;
            // Hides the title-bar close box, which together with Config_FormClosing keeps the
            // dialog open until a download.
            this.ControlBox = false;
            if (crystal != "")
            {
                crystal_value = crystal;
            }
            else
            {
                crystal_value = "8";
            }
            this.model_dll = model;
        }

        public bool FromWindow
        {
            get { return this.from_window; }
        }

        /// <summary>
        /// SetChip
        /// </summary>
        /// <param name="chip">芯片型号</param>
        /// <param name="manage">ChipManagement接口，用于读取ConfigFile中配置信息</param>
        /// <param name="user">User接口，获取最新状态信息与设备连接情况</param>
        /// <param name="config_word">当前查看芯片的配置字</param>
        public void SetChip(string chip, ChipManagement manage, UserInterface user, string config_word)
        {
            this.chip = chip;
            this.manage = manage;
            this.user = user;
            configWord = config_word;
            // Column 15 of the chip info is a width flag; "32" is the only value that sets
            // is32bit, and it must be known before SetComponents and SetProperties run below.
            string flag = manage.GetChipInfo(chip)[15];
            //判断是否为32bit------------------------------------------
            if (flag == "32")
            {
                is32bit = true;
            }
            else
            {
                is32bit = false;
            }
            //------------------------------------------
            save = false;
            myProperties = new PropertyCollection();

            // Must precede SetComponents, which reads chooseList and textList; it also uses
            // this.chip, set above.
            SetItems(manage.GetConfigItems(chip));   //项列表

            //加载窗口时，设置单选框及输入框位置信息
            this.Load += new System.EventHandler(this.Control_Load);
            // Edits are validated after the grid has already stored them, so OnGridTextChanged
            // restores the old value instead of rejecting input.
            this.propertyGrid_Config.PropertyValueChanged +=
                new PropertyValueChangedEventHandler(OnGridTextChanged);

            SetComponents();             //设置各组件

            // Runs after SetComponents, so decoded values overwrite the defaults it just assigned.
            SetProperties(configWord);  //将配置字转化成二进制，从而确定各控件当前内容
            this.propertyGrid_Config.SelectedObject = myProperties;
        }

        /// <summary>
        /// 加载Control
        /// </summary>
        private void Control_Load(Object sender, EventArgs e)
        {
            // Reassigns the object after loading so the grid shows properties set up before the
            // form appeared.
            this.propertyGrid_Config.SelectedObject = myProperties;
        }

        /// <summary>
        /// propertyGrid文本值变化时，判断是否在取值范围内
        /// </summary>
        private void OnGridTextChanged(Object sender, PropertyValueChangedEventArgs e)
        {
            string oldvalue = e.OldValue.ToString();    //最初值
            GridItem item = e.ChangedItem;
            // Text items receive a two-element Range in SetComponents; a property whose Range is
            // empty skips all checks.
            CustomPropertyDescriptor cpd = item.PropertyDescriptor as CustomPropertyDescriptor;
            if (cpd.m_Property.Range.Length > 0)
            {
                try
                {
                    // Crystal values are decimal MHz and the upper bound has its "(MHz)" text
                    // stripped; e.g. with Range {"1", "20(MHz)"} an entry of 25 is reverted.
                    if (cpd.m_Property.Name.Contains("Crystal"))
                    {
                        float value = float.Parse(cpd.m_Property.Value.ToString());
                        float leftvalue = float.Parse(cpd.m_Property.Range[0]);
                        float rightvalue = float.Parse(cpd.m_Property.Range[1].Replace("(MHz)", ""));

                        if (value < leftvalue || value > rightvalue)
                        {
                            cpd.m_Property.Value = oldvalue;
                        }
                    }
                    else
                    {
                        // Other entries are hex; e.g. with Range {"0000", "00FF"} an entry "1A0"
                        // (416) exceeds 255 and is reverted.
                        int value = int.Parse(cpd.m_Property.Value.ToString(), System.Globalization.NumberStyles.HexNumber);
                        int leftvalue = int.Parse(cpd.m_Property.Range[0], System.Globalization.NumberStyles.HexNumber);
                        int rightvalue = int.Parse(cpd.m_Property.Range[1], System.Globalization.NumberStyles.HexNumber);

                        if (value < leftvalue || value > rightvalue)
                        {
                            cpd.m_Property.Value = oldvalue;
                        }

                        #region 长度调整
                        // A word slot holds four hex digits, so "000FF" is reverted even though it
                        // parses to 255 and lies in range.
                        if (cpd.m_Property.Value.ToString().Length > 4)
                        {
                            cpd.m_Property.Value = oldvalue;
                        }
                        #endregion
                    }
                }
                catch (Exception)
                {
                    // Any parse failure, such as non-numeric text or a Range with fewer than two
                    // entries, restores the old value before the error box.
                    cpd.m_Property.Value = oldvalue;
                    MessageBox.Show("输入信息格式不正确。", "错误");
                }
            }
        }
        /// <summary>
        /// 根据给定的配置字转换单选框内容
        /// </summary>
        /// <param name="config"></param>
        public void SetProperties(string config)
        {
            // Replaces the stored word and decodes it into every grid property; the grid itself is
            // not refreshed here.
            configWord = config;
            SetProperties();
        }

        /// <summary>
        /// 将窗体移动到父窗体中心
        /// </summary>
        public void MoveToCenter()
        {
            this.CenterToParent();
        }

        /// <summary>
        /// 根据配置字确定各控制项Value值，用于读取配置字后设置控制项内容
        /// </summary>
        public void SetProperties()
        {
            foreach (KeyValuePair<ChooseItem, CustomProperty> kvp in chooseDict)
            {
                // Debug items on non-32-bit chips are skipped, so they keep the read-only
                // "Disable" set in SetComponents regardless of the word.
                if ((kvp.Value.Name.ToUpper() != "ICDEN" &&
                    kvp.Value.Name.ToUpper() != "ICDEB" &&
                    kvp.Value.Name.ToUpper() != "DEBUG") ||
                    is32bit)
                {
                    int index = int.Parse(kvp.Key.ByteValue);                                       //取出对应所在的序号
                    // Turns one four-digit word into 16 binary characters, most significant bit
                    // first; e.g. "0F0F" becomes "0000111100001111".
                    string bins = Convert.ToString(int.Parse(this.configWord.Substring(index * 4, 4),
                        System.Globalization.NumberStyles.HexNumber), 2);                           //转换为2进制
                    bins = bins.PadLeft(16, '0');
                    string value = "";

                    string[] offsetList = kvp.Key.Offset.Split(';');
                    if (offsetList.Length == 1)
                    {
                        // bins index i is bit 15-i; e.g. Offset 2, ValueLen 3 gives offset 13 and
                        // Substring(11, 3), which reads bits 4, 3 and 2.
                        int offset = 15 - int.Parse(kvp.Key.Offset);//2进制位序，起始下标为0
                        value = bins.Substring(offset - int.Parse(kvp.Key.ValueLen) + 1, int.Parse(kvp.Key.ValueLen));
                    }
                    else if (offsetList.Length > 1)
                    {
                        // Each listed bit is appended in list order, so the first listed offset
                        // becomes the most significant bit of the value; e.g. "9;3" yields bit 9
                        // then bit 3.
                        string tmp = "";
                        for (int i = 0; i < offsetList.Length; i++)
                        {
                            int offset = 15 - int.Parse(offsetList[i]);//2进制位序，起始下标为0
                            tmp += bins.Substring(offset, 1);
                        }
                        value = tmp;
                    }

                    string[] textlist = kvp.Key.TextList.Split(';');
                    string[] valuelist = kvp.Key.ValueList.Split(';');
                    // ValueList holds decimal strings, so the bits are converted to decimal text
                    // before the lookup; e.g. "101" becomes "5".
                    string binvalue = Convert.ToInt32(value, 2).ToString();
                    int keyvalue = Array.IndexOf(valuelist, binvalue);      //获取2进制对应的在valuelist中的序号
                    // A value with no matching entry is reported and the first display text is
                    // shown instead.
                    if (keyvalue < 0)
                    {
                        MessageBox.Show(kvp.Value.Name + "取值异常");
                        kvp.Value.Value = textlist[0];
                    }
                    else
                    {
                        kvp.Value.Value = textlist[keyvalue];
                    }
                }
            }

            foreach (KeyValuePair<TextItem, CustomProperty> kvp in textDict)
            {
                // Crystal entries show the stored MHz value, not the word content.
                if (kvp.Key.Caption.Contains("Crystal"))
                {
                    kvp.Value.Value = crystal_value;
                    continue;
                }

                // e.g. ByteValue "3;4" with ByteIndex "1" selects word 4.
                string[] byteValue = kvp.Key.ByteValue.Split(';');              //定义字符串分组
                int index = int.Parse(byteValue[int.Parse(kvp.Key.ByteIndex)]); //获取2byte块中对应的分组
                string word = configWord.Substring(index * 4, 4);
                // The grid shows the raw four hex digits of that word.
                kvp.Value.Value = word;
            }
        }

        /// <summary>
        /// 将list中的数据转化为单选框项和输入框项
        /// </summary>
        /// <param name="List"></param>
        public void SetItems(List<ConfigItem> list)
        {
            // Both lists are rebuilt; items with a control_type other than checkbox, choice or
            // entertext are ignored.
            chooseList = new List<ChooseItem>();
            textList = new List<TextItem>();
            foreach (ConfigItem item in list)
            {
                if (item.control_type == "checkbox" || item.control_type == "choice")
                {
                    // Encryption-related choices appear only for chips whose name contains "187";
                    // for others DisableEncrypt forces the encryption bits instead.
                    if ((item.config_name.ToUpper() == "ENCRYPT" ||
                        item.config_name.ToUpper() == "N_CP" ||
                        item.config_name.ToUpper() == "CP")
                        && !chip.Contains("187"))
                    {
                        continue;
                    }
                    ChooseItem cItem = new ChooseItem(item.config_name, item.item_type, item.default_value, item.offset,
                        item.value_len, item.value_list, item.text_list, item.byte_value, item.box_name);
                    chooseList.Add(cItem);
                }
                else if (item.control_type == "entertext")
                {
                    TextItem tItem;
                    // The "(MHz)" suffix on the name is what OnGridTextChanged strips from the
                    // range and what its Name.Contains("Crystal") test sees; SetProperties and
                    // GetProperties instead test Caption.
                    if (item.config_name.Contains("Crystal"))
                    {
                        tItem = new TextItem(item.config_name + "(MHz)", item.item_type, item.default_value, item.byte_index,
                            item.offset, item.value_len, item.value_min, item.value_max, item.note, item.byte_value,
                            item.box_name);
                    }
                    else
                    {
                        tItem = new TextItem(item.config_name, item.item_type, item.default_value, item.byte_index,
                            item.offset, item.value_len, item.value_min, item.value_max, item.note, item.byte_value,
                            item.box_name);
                    }
                    textList.Add(tItem);
                }
            }
        }

        /// <summary>
        /// 设置控制项的初始内容
        /// </summary>
        public void SetComponents()
        {
            // Dictionaries are rebuilt here, but myProperties is not cleared, so SetChip's fresh
            // PropertyCollection is what keeps the grid free of stale entries.
            chooseDict = new Dictionary<ChooseItem, CustomProperty>();
            textDict = new Dictionary<TextItem, CustomProperty>();

            foreach (ChooseItem item in chooseList)
            {
                string[] textlist = item.TextList.Split(';');
                string[] valuelist = item.ValueList.Split(';');
                // The default is first looked up as a ValueList entry, then tried as a TextList
                // index; e.g. ValueList "0;1", TextList "Disable;Enable", default "1" gives
                // "Enable". A default of "3" parses but overruns the list, so the catch falls back
                // to the first text.
                int index = Array.IndexOf(valuelist, item.DefaultValue);    //获取值对应的序号
                string realvalue;
                if (index < 0)  //若未获取到序号，则尝试将值转化为数字后取序号
                {
                    try
                    {
                        index = int.Parse(item.DefaultValue);
                        realvalue = textlist[index];
                    }
                    catch (Exception ex)    //否则取0
                    {
                        realvalue = textlist[0];
                        MessageBox.Show(ex.Message + "\n" + ex.Source);
                    }
                }
                else
                {
                    realvalue = textlist[index];
                }

                // The converter pairs display texts with values so the grid offers a drop-down of
                // the texts.
                ConfigConverter converter = new ConfigConverter(textlist, valuelist);     //单选框项内容对应
                CustomProperty test = new CustomProperty(item.ConfigName, realvalue, false,
                    false, item.Caption, typeof(bool), converter);
                if (item.ConfigName.ToUpper() == "ICDEN" ||
                    item.ConfigName.ToUpper() == "ICDEB" ||
                    item.ConfigName.ToUpper() == "DEBUG")
                {
                    if (!is32bit)
                    {
                        test.ReadOnly = true;
                        test.Value = "Disable";
                    }
                }
                myProperties.Add(test);
                chooseDict.Add(item, test);
            }

            foreach (TextItem item in textList)
            {
                // Text items start with their default word text; the Range set next drives the
                // checks in OnGridTextChanged.
                CustomProperty test = new CustomProperty(item.ConfigName, item.DefaultValue, false, false, item.Caption, typeof(bool), null);
                test.Range = new string[] { item.ValueMin, item.ValueMax };
                myProperties.Add(test);
                textDict.Add(item, test);
            }
            this.propertyGrid_Config.Refresh();
        }

        /// <summary>
        /// 下载配置字
        /// </summary>
        private void btn_DownloadConfig_Click(object sender, EventArgs e)
        {
            // A declined warning aborts the whole download and leaves the dialog open.
            if (!SpecialCheck())
            {
                return;
            }
            // Encoding happens before DisableEncrypt, which then edits the freshly built word.
            configWord = GetProperties();
            DisableEncrypt();
            save = true;
            ProDownloadConfig();
            // Set even when ProDownloadConfig reported no device or a failed write, so any use of
            // the button allows closing.
            can_close = true;
        }

        /// <summary>
        /// Only HS7710 chips are checked: the current values are encoded and word 6 is compared
        /// with "3465"; on a match the user must confirm the ISP-disable warning, and any answer
        /// but Yes cancels.
        /// </summary>
        private bool SpecialCheck()
        {
            if (chip.ToUpper().Contains("HS7710"))
            {
                string word = this.GetProperties();
                string ISPWord = word.Substring(6 * 4, 4);
                if (ISPWord.ToUpper() == "3465")
                {
                    DialogResult result = MessageBox.Show("警告：ISP设置为Disable，编程后芯片的ISP编程接口永久失效！是否继续？",
                        "警告", MessageBoxButtons.YesNo);
                    if (result != DialogResult.Yes)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public void ProDownloadConfig()
        {
            try
            {
                // Any nonzero result is treated as "device not connected".
                if (DllCaller.IsDeviceOpened() != 0)
                {
                    user.UpdateToUI("设备未连接");
                    return;
                }
                string config = configWord;
                // These bytes are used only for the checksum below.
                byte[] data = dataFormat.GetByteArray(config);

                // What is sent is the configuration text itself, re-encoded as UTF-16, with
                // config.Length giving the character count.
                byte[] HardValue = System.Text.Encoding.Default.GetBytes(configWord);
                byte[] HardValueOut = System.Text.Encoding.Convert(System.Text.Encoding.Default, System.Text.Encoding.Unicode, HardValue);

                // Sums bytes k*2 and k*2+1 of the byte array, two bytes per word index, for the
                // check word and, when config_sumMore > 0, the extra word.
                int san = 0;
                int b = 2;
                int i = config_checkOffset * 2;
                for (int k = 0; k < b; k++)
                {
                    san += data[i];
                    i++;
                }
                if (config_sumMore > 0)
                {
                    int j = config_sumMore * 2;
                    for (int k = 0; k < b; k++)
                    {
                        san += data[j];
                        j++;
                    }
                }

                // A zero return means success; the result is reported through the user interface
                // rather than a message box.
                if (DllCaller.HRProDownloadConfigEx(HardValueOut, config.Length, config_startAddr, san) == 0)
                {
                    user.UpdateToUI("配置字下载完成. 配置字:" + ModelDll.AddSpace(configWord));
                }
                else
                {
                    user.UpdateToUI("配置字下载失败");
                }
            }
            catch (Exception ex)
            {
                // Errors such as an index past the end of the byte array are shown here instead of
                // propagating.
                MessageBox.Show(ex.Message + "\n" + ex.Source);
            }
        }

        /// <summary>
        /// 点击按钮读取当前芯片配置字，然后通过单选框显式
        /// </summary>
        private void btn_ReadConfig_Click(object sender, EventArgs e)
        {
            ReadConfig();
        }

        /// <summary>
        /// 读取配置字
        /// </summary>
        public void ReadConfig()
        {
            // Cleared first so a stale encryption status is not shown if reading fails.
            encryptinfo.Text = "";
            if (DllCaller.IsDeviceOpened() != 0)
            {
                user.UpdateToUI("设备未连接");
                return;
            }
            // A fixed 1024-byte buffer; RSize receives how many bytes the device actually filled.
            int size = 1024; ;
            byte[] buff = new byte[size];
            int RSize = 0;
            int result = DllCaller.HRDProReadConfigBin(buff, size, ref RSize);
            if (result != 0)
            {
                MessageBox.Show("读取配置字错误。", "错误");
                return;
            }
            // Copies only the filled bytes; if RSize reaches the buffer size, the whole buffer is
            // used.
            byte[] actualBuffer = new byte[RSize];
            if (RSize < size)
            {
                for (int i = 0; i < RSize; i++)
                {
                    actualBuffer[i] = buff[i];
                }
            }
            else
            {
                actualBuffer = buff;
            }
            // The bytes become the hex configuration string that SetProperties decodes into the
            // grid.
            string config = dataFormat.ConvertByteArrayToString(actualBuffer);
            SetProperties(config);
            this.propertyGrid_Config.SelectedObject = myProperties;
            // The encryption label is filled only for the HR10M device type.
            if (model_dll.DeviceType == "HR10M")
            {
                CheckEncrypted();
            }
            if (result == 0)
            {
                user.UpdateToUI("读取配置字完成. 配置字:" + ModelDll.AddSpace(config));
            }
            else
            {
                user.UpdateToUI("读取配置字失败");
            }

        }

        /// <summary>
        /// 将最终配置内容转化为字符串
        /// </summary>
        /// <returns></returns>
        public string GetProperties()
        {
            // Starts from the chip's default configuration word rather than the last read word, so
            // any bit no item owns is written with its default value.
            string config = "";
            #region 根据默认字符串将默认配置字从大到小存入数组
            //defaultConfigWord数组用于保存最终结果
            string[] defaultConfigWord = new string[manage.GetDefaultConfig(chip).Length / 4];
            // Splits the default string into four-digit words, e.g. "FFFF3FFF" into "FFFF" and
            // "3FFF".
            for (int i = 0; i < manage.GetDefaultConfig(chip).Length / 4; i++)
            {
                defaultConfigWord[i] = manage.GetDefaultConfig(chip).Substring(i * 4, 4);
            }
            #endregion
            //获取二进制字符串
            foreach (KeyValuePair<ChooseItem, CustomProperty> kvp in chooseDict)
            {
                int index = int.Parse(kvp.Key.ByteValue);
                // Reads the word as already modified by earlier items, so several items sharing
                // one word accumulate their bits.
                string bins = Convert.ToString(int.Parse(defaultConfigWord[index], System.Globalization.NumberStyles.HexNumber), 2);
                //长度补足16位
                bins = FixString(bins, 16);
                //将值转换为2进制
                string[] texts = kvp.Key.TextList.Split(';');
                string[] values = kvp.Key.ValueList.Split(';');
                // Maps the displayed text back to its ValueList entry, then to binary padded to
                // ValueLen; e.g. "Enable" at index 1 of "0;1" gives "1".
                int n = Array.IndexOf(texts, kvp.Value.Value);
                string bin_value = Convert.ToString(int.Parse(values[n]), 2);
                int valueLen =
                    int.Parse(kvp.Key.ValueLen);
                bin_value = FixString(bin_value, valueLen);

                //存在某个选项拼成多个连续字节的情况
                string[] offsetList = kvp.Key.Offset.Split(';');
                int offset = 0;
                string tmp = "";
                if (offsetList.Length == 1)
                {
                    // Start index of the field's most significant bit; e.g. Offset 2, ValueLen 3
                    // gives 11, keeping bins[0..11), inserting 3 bits and keeping the last 2.
                    offset = 15 - int.Parse(kvp.Key.Offset) - valueLen + 1;    //2进制位序，起始下标为0
                    tmp = bins.Substring(0, offset) + bin_value + bins.Substring(offset + valueLen, 16 - offset - valueLen);
                }
                else if (offsetList.Length > 1)
                {
                    // Bit i of bin_value is written at position 15 - offsetList[i], so ValueLen
                    // must match the number of listed offsets.
                    string tmp2 = "";
                    for (int i = 0; i < offsetList.Length; i++)
                    {
                        offset = 15 - int.Parse(offsetList[i]);//2进制位序，起始下标为0
                        tmp2 = bins.Substring(0, offset) + bin_value[i] + bins.Substring(offset + 1, 16 - offset - 1);
                        bins = tmp2;
                    }
                    tmp = tmp2;
                }
                // Back to four hex digits; Convert gives lowercase, which the ToUpper at the end
                // normalises.
                defaultConfigWord[index] = Convert.ToString(Convert.ToInt32(tmp, 2), 16).PadLeft(4, '0');//长度补足4位16进制数
            }

            // Text items overwrite their entire word after all choice items, so they win over any
            // choice bits in the same word.
            foreach (KeyValuePair<TextItem, CustomProperty> kvp in textDict)
            {
                string[] byteValue = kvp.Key.ByteValue.Split(';');              //定义字符串分组
                int index = int.Parse(byteValue[int.Parse(kvp.Key.ByteIndex)]); //获取2byte块中对应的分组

                // Also records the entered frequency so it survives into crystal_value for later
                // decoding.
                if (kvp.Key.Caption.Contains("Crystal"))
                {
                    crystal_value = kvp.Value.Value.ToString();
                    defaultConfigWord[index] = FloatToHex(kvp.Value.Value.ToString()).PadLeft(4, '0');

                    continue;
                }
                defaultConfigWord[index] = kvp.Value.Value.ToString().PadLeft(4, '0');
            }
            // Words are joined in index order, giving a string the same length as the default
            // word.
            config = string.Concat(defaultConfigWord).ToUpper();
            return config;
        }

        /// <summary>
        /// 将长度补齐
        /// </summary>
        /// <param name="src"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public string FixString(string src, int len)
        {
            // Left-pads with zeros up to len; longer input is returned unchanged.
            string result = src;
            for (int i = src.Length; i < len; i++)
            {
                result = "0" + result;
            }
            return result;
        }

        /// <summary>
        /// 将晶振频率转换为计数值
        /// </summary>
        /// <param name="input">以M为单位输入晶振频率</param>
        /// <returns></returns>
        public string FloatToHex(string input)
        {
            // Builds a 16-bit count from three binary parts: 4 bits from the floor of p, 10 bits
            // from the rounded middle value, and a fixed "10". The result is lowercase hex without
            // padding, which the caller pads. For 8 MHz the parts are 1100, 1110111111 and 10,
            // giving "cefe".
            string result = "";
            string first, middle, after;
            double freq = double.Parse(input) * 1000000;
            first = "";
            middle = "";
            after = "";
            // For 8 MHz: log10(8000000/1039) = 3.8864, times 3.322 is 12.91, so temp is 12.
            double p = Math.Log10(freq / 1039) * 3.322;
            int temp = Convert.ToInt32(Math.Floor(p));
            string sFirst = Convert.ToString(temp, 2);//转换为二进制数
            // Only the low four bits are kept when temp needs more.
            if (sFirst.Length > 4)
            {
                first = sFirst.Substring(sFirst.Length - 4, 4);
            }
            else
            {
                first = sFirst.PadLeft(4, '0');
            }
            // For 8 MHz: 2048 - 2078 * 2^22 / 8000000 = 958.53, which Convert.ToInt32 rounds to
            // 959.
            double ump = 2048 - 2078 * (Math.Pow(2, 10 + temp) / freq);//求中间部分需要的计数值
            int m = Convert.ToInt32(ump);
            string sMiddle = Convert.ToString(m, 2);//转换为二进制数
            // Only the low ten bits are kept when the count needs more.
            if (sMiddle.Length > 10)
            {
                middle = sMiddle.Substring(sMiddle.Length - 10, 10);
            }
            else
            {
                middle = sMiddle.PadLeft(10, '0');
            }
            after = "10";
            string result1 = first + middle + after;
            result = Convert.ToString(Convert.ToInt32(result1, 2), 16);//求为输入的晶振频率的符合HD32系列芯片的计数值
            return result;
        }

        /// <summary>
        /// Setting the word does not update the grid; SetProperties(string) does both.
        /// </summary>
        public string ConfigWord
        {
            get { return this.configWord; }
            set { this.configWord = value; }
        }

        /// <summary>
        /// 显示是否加密，只对HR10M展示
        /// </summary>
        private void CheckEncrypted()
        {
            // Column 24 holds a rule "wordIndex;bit". With bit -1 the whole word is compared
            // against its unencrypted patterns: "0000" when column 16 is "0", else "FFFF", also
            // "7FFF" for flag "15", and also "3FFF" for other flags except "16". Otherwise the
            // named bit being 0 means encrypted; e.g. rule "3;5" tests bins[10] of word 3. A
            // missing rule leaves the label empty.
            string ecRule = manage.GetChipInfo(chip)[24];   //取出加密规则
            bool isencrypted = false;
            if (ecRule == null || ecRule == "")
            {
                return;
            }
            string currentLenType = manage.GetChipInfo(chip)[16];
            string flag = manage.GetChipInfo(chip)[15];

            if (currentLenType == null || currentLenType == "")
            {
                currentLenType = "f";
            }

            string[] rule = ecRule.Split(';');
            int offset = int.Parse(rule[0]);
            int ecoffset = int.Parse(rule[1]);
            string thisWord = configWord.Substring(offset * 4, 4);
            if (ecoffset == -1)
            {
                if (currentLenType == "0")
                {
                    isencrypted = (thisWord != "0000");
                }
                else if (flag == "16")
                {
                    isencrypted = (thisWord.ToUpper() != "FFFF");
                }
                else if (flag == "15")
                {
                    isencrypted = (thisWord.ToUpper() != "FFFF") && (thisWord.ToUpper() != "7FFF");
                }
                else
                {
                    isencrypted = (thisWord.ToUpper() != "FFFF") && (thisWord.ToUpper() != "7FFF") && (thisWord.ToUpper() != "3FFF");
                }
            }
            else
            {
                string bins = (Convert.ToString(int.Parse(thisWord, System.Globalization.NumberStyles.HexNumber), 2)).PadLeft(16, '0');
                isencrypted = bins[15 - ecoffset] == '0';
            }

            if (isencrypted)
            {
                encryptinfo.Text = "芯片已加密";
            }
            else
            {
                encryptinfo.Text = "芯片未加密";
            }
        }

        /// <summary>
        /// 如果下载配置字时选择不加密的，将加密部分设置为未加密
        /// </summary>
        private void DisableEncrypt()
        {
            // Chips whose name contains "187" are skipped because the user sets encryption there
            // through their own choice items.
            string ecRule = manage.GetChipInfo(chip)[24];   //取出加密规则
            if (chip.Contains("187"))
            {
                return;
            }
            if (ecRule == null || ecRule == "")
            {
                return;
            }

            string currentLenType = manage.GetChipInfo(chip)[16];
            string flag = manage.GetChipInfo(chip)[15];

            if (currentLenType == null || currentLenType == "")
            {
                currentLenType = "f";
            }

            string[] rule = ecRule.Split(';');
            int offset = int.Parse(rule[0]);
            int ecoffset = int.Parse(rule[1]);

            string curConfigWord = configWord.Substring(offset * 4, 4);
            if (ecoffset == -1)
            {
                if (currentLenType == "0")
                {
                    // The whole word is replaced while the text before and after it is kept
                    // unchanged.
                    configWord = configWord.Substring(0, offset * 4) + "0000" + configWord.Substring(offset * 4 + 4, configWord.Length - offset * 4 - 4);
                }
                else    //FFFF：未加密
                {
                    configWord = configWord.Substring(0, offset * 4) + "FFFF" + configWord.Substring(offset * 4 + 4, configWord.Length - offset * 4 - 4);
                }
            }
            else
            {
                string bins = (Convert.ToString(int.Parse(curConfigWord,
                    System.Globalization.NumberStyles.HexNumber), 2)).PadLeft(16, '0');
                // Sets the rule's bit to 1; e.g. ecoffset 5 keeps bins[0..10), writes "1" at index
                // 10 and keeps bins from 11 on.
                bins = bins.Substring(0, 15 - ecoffset) + "1" + bins.Substring(16 - ecoffset);
                string newword = Convert.ToString(Convert.ToInt32(bins, 2), 16).ToUpper().PadLeft(4, '0');
                configWord = configWord.Substring(0, offset * 4) + newword + configWord.Substring(offset * 4 + 4, configWord.Length - offset * 4 - 4);
            }
        }

        /// <summary>
        /// Cancels every close, including programmatic ones, until the download button has set
        /// can_close.
        /// </summary>
        private void Config_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.can_close)
            {
                e.Cancel = false;   //如果调用了Close方法，则不取消当前操作
                return;
            }
            e.Cancel = true;    //否则取消当前操作
        }
    }
}
