/*
 * Loads per-chip description files from the Configure\Platform folder under the application's
 * startup path and hands their contents to the rest of the program. GetXmlReader opens every file:
 * .jml files become XML text through EnAndDe.Decrypt with a key from Gethdidkey, while .xml files
 * are read directly from disk. The static constructor runs RefreshDictionaries once, which builds
 * the shared chip-name, file-path, default-config and peripheral tables, and every instance reads
 * these same static tables. Most getters reopen the chip's file by its path in chip_file_dict and
 * scan it forward for one kind of element. GetConfigItems, GetChipInfo and GetChipTimingInfo keep
 * their results in static caches that only RefreshDictionaries recreates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using HDidkey;
using EncryptandDecrypt;
using System.Linq;

namespace Configuration
{
    /// <summary>
    /// Instances hold no state of their own: every member reads or fills the static tables below,
    /// so a rebuild by RefreshDictionaries is seen by all existing instances at once.
    /// </summary>
    public class ChipConfig
    {
        /// <summary>
        /// Folder scanned by RefreshDictionaries, one file per chip, or per product for .jml files.
        /// The path ends with a backslash, so a file or subfolder name can be appended directly.
        /// </summary>
        static string platform = Application.StartupPath + @"\Configure\Platform\";
        /// <summary>
        /// Root for timing files; GetChipTimingInfo appends the timing type name as a subfolder and
        /// then the file name, for example Times\GDB\file.
        /// </summary>
        static string times = Application.StartupPath + @"\Configure\Times\";
        /// <summary>
        /// Prefix that GetIapInfo puts in front of the iap element's name attribute.
        /// </summary>
        static string iaps = Application.StartupPath + @"\Configure\iap\";
        /// <summary>
        /// Chip name to the full path of its platform file. Most per-chip getters index this
        /// directly, so a name missing here makes them throw KeyNotFoundException; GetConfigItems
        /// swallows that exception and GetChipTimingInfo rewraps it.
        /// </summary>
        static Dictionary<string, string> chip_file_dict;
        /// <summary>
        /// The position of each name is the index of its value in the array returned by
        /// GetChipInfo: index 0 is romsize, 1 ramsize, 2 pins and 21 sramsize, which
        /// GetChipSizeInfo relies on. The 45 entries match the fixed array size in GetChipInfo, so
        /// adding a name here means enlarging that array too.
        /// </summary>
        static string[] chip_attrs = { "romsize", "ramsize", "pins", "bpnum", "cycleratio", "stepout", "compileoption", "defaultcfg", "processor", "instruction", "debugbit", "conditionbks", "burner", "eeprom", "defaultval", "bits", "defaultfilter", "alignval", "alignval", "datastack", "ptrlenth", "sramsize", "resetvoltage", "voltagelist", "calibrateword", "otp", "defaultfilter", "configmask0", "configmask1", "configaddr", "configsize", "romaddress", "encryptaddress", "encryptvalue", "ChipIDAddress", "ChipIDWord", "peripheralrange", "encryptbit", "configoffset", "specialdebugenble", "lostpower", "linkreservedbit", "linkreservedvalue","stackreserved","supportjlinkconfig" };
        /// <summary>
        /// Cache of parsed config items per chip, filled lazily by GetConfigItems.
        /// </summary>
        static Dictionary<string, List<ConfigItem>> chip_config_item_dict;
        /// <summary>
        /// Chip name to the chip element's defaultcfg attribute, captured during the scan; the
        /// stored value is null when the attribute is absent.
        /// </summary>
        static Dictionary<string, string> default_config_dict;
        /// <summary>
        /// Cache of GetChipInfo results keyed by chip name.
        /// </summary>
        static Dictionary<string, string[]> chip_info_dict;
        /// <summary>
        /// Attributes copied from each timing element. In the result, slot 0 (name) is replaced by
        /// a full file path and the other slots are copied as text.
        /// </summary>
        static string[] timing_attrs = { "name", "timingnum", "chipnum", "timingver", "TimingAddress", "BurnerExtra" };
        /// <summary>
        /// Cache for GetChipTimingInfo: chip name to a map from numeric device id, taken from
        /// device_id_dict, to that timing element's attribute array.
        /// </summary>
        static Dictionary<string, Dictionary<int, string[]>> chip_timing_dict;
        /// <summary>
        /// Maps the type attribute of timing elements to the integer key used in GetChipTimingInfo
        /// results; a type not listed here makes that method throw. For example ICD maps to 0x200
        /// (512) and GDB to 0x601 (1537).
        /// </summary>
        static Dictionary<string, int> device_id_dict = new Dictionary<string, int>() { { "ICD", 0x200 }, { "ICE", 0x103 }, { "HR10M", 0x501 }, { "GDB", 0x601 }, {"LINKV2",0x602 },{"ESLINK2",0x603 },{"CKLink",0x701 },{"OpenOCD",0x702} };
        /// <summary>
        /// Exposes the shared static dictionary itself, not a copy, so any change made through it
        /// also changes the keys GetChipTimingInfo can resolve.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, int> DeviceIDDict { get { return device_id_dict; } }
        static string[] chip_array;
        /// <summary>
        /// Project-type string to the chip names available for it. The keys are the two
        /// semicolon-separated strings chosen from the bits attribute in RefreshDictionaries.
        /// </summary>
        static Dictionary<string, List<string>> chip_name_dict;
        /// <summary>
        /// Chip name to its peripherals grouped by GroupName, built from each file's peripherals
        /// element during the scan.
        /// </summary>
        static Dictionary<string, Dictionary<string, List<Peripheral>>> peripheral_dict;
        /// <summary>
        /// Returns the live static map, which RefreshDictionaries replaces wholesale, so a
        /// reference kept by a caller goes stale after a refresh.
        /// </summary>
        public Dictionary<string, string> ChipFileDict
        {
            get { return chip_file_dict; }
        }
        public string[] ChipArray
        {
            get { return chip_array; }
        }

        /// <summary>
        /// Chooses how to read by extension: .jml content goes through EnAndDe.Decrypt with the key
        /// from Gethdidkey.HdID and the returned text is parsed from memory, while .xml is read
        /// from disk. Returns null for any other extension and when decryption yields null; every
        /// caller checks for null and treats it as nothing to read. The caller owns the returned
        /// reader and closes it.
        /// </summary>
        public static XmlReader GetXmlReader(string file)
        {
            XmlReader reader = null;
            // The comparison is case-sensitive, so a file named X.XML or X.JML gets no reader and
            // is silently skipped.
            if (Path.GetExtension(file) == ".jml")
            {
                Gethdidkey hd = new Gethdidkey();
                string key = hd.HdID();
                string result = EnAndDe.Decrypt(file, key);
                if (result != null)
                {
                    StringReader sr = new StringReader(result);
                    reader = XmlReader.Create(sr);
                }
            }
            else if (Path.GetExtension(file) == ".xml")
                reader = XmlReader.Create(Path.GetFullPath(file));
            return reader;
        }
        //检查所有的芯片，记录工程类型，芯片名称，芯片文件名
        public static void RefreshDictionaries()
        {
            chip_file_dict = new Dictionary<string, string>();
            chip_config_item_dict = new Dictionary<string, List<ConfigItem>>();
            default_config_dict = new Dictionary<string, string>();
            chip_info_dict = new Dictionary<string, string[]>();
            chip_timing_dict = new Dictionary<string, Dictionary<int, string[]>>();
            chip_name_dict = new Dictionary<string, List<string>>();
            peripheral_dict = new Dictionary<string, Dictionary<string, List<Peripheral>>>();

            string[] chips = Directory.GetFiles(platform);
            foreach (string chip in chips)
            {
                string ext = Path.GetExtension(chip);
                try
                {
                    // Files whose extension is neither .jml nor .xml get a null reader here and
                    // are skipped.
                    XmlReader chip_reader = GetXmlReader(Path.GetFullPath(chip));
                    if (chip_reader == null)
                        continue;
                    // The default chip name is the file name without extension. For .jml files the
                    // product element's name attribute replaces it, and that element must come
                    // before the chip element for the new name to be used.
                    string chip_name = Path.GetFileNameWithoutExtension(chip);
                    // One forward pass over the whole document; each branch below reacts to a
                    // start element by its name.
                    while (chip_reader.Read())
                    {
                        //用工程文件只能从product节点查询，platform文件夹存放各个新产品
                        if (chip_reader.Name == "product" && chip_reader.IsStartElement())
                        {
                            if (ext == ".jml")
                                chip_name = chip_reader.GetAttribute("name");
                        }
                        //平台文件查询时间较短，只有一个芯片区域
                        if (chip_reader.Name == "chip" && chip_reader.IsStartElement())
                        {
                            //cansimulate为0的芯片不加入列表，该属性为空或不为0都视为可用芯片
                            string can_simulate = chip_reader.GetAttribute("cansimulate");
                            // Chips excluded here are also kept out of chip_file_dict, so the
                            // per-chip getters cannot be used for them, yet their peripherals are
                            // still collected further down.
                            if (can_simulate != "0")
                            {
                                string bits = chip_reader.GetAttribute("bits");
                                // Any bits value other than "32", including a missing attribute,
                                // yields the 8-bit project type.
                                string proj_type;
                                //根据bits是32位还是8位来确定工程类，传入不同项目创建模板
                                if (bits == "32")//32位芯片属性需要手动添加bits="32"属性
                                    proj_type = "HR32Bit;CPP;ES32Lib";
                                else
                                    proj_type = "EVMERIA;HASM;EVMERIALib";
                                // Example: a file X.xml whose chip element has bits="32" adds X to
                                // the list under HR32Bit;CPP;ES32Lib, which GetUsefulChips later
                                // finds by substring.
                                if (chip_name_dict.ContainsKey(proj_type))
                                    chip_name_dict[proj_type].Add(chip_name);
                                else
                                {
                                    List<string> chip_list = new List<string>() { chip_name };
                                    chip_name_dict[proj_type] = chip_list;
                                }
                                // Add throws on a chip name already seen. The catch below reports
                                // it, and the rest of that file is not read.
                                chip_file_dict.Add(chip_name, Path.GetFullPath(chip));
                                string default_config = chip_reader.GetAttribute("defaultcfg");
                                if (!default_config_dict.ContainsKey(chip_name))
                                    default_config_dict.Add(chip_name, default_config);
                            }
                            continue;
                        }
                        if (chip_reader.Name == "peripherals" && chip_reader.IsStartElement())
                        {
                            // ParsePeripherals advances this same reader and keeps reading until
                            // the reader is exhausted, so this while loop ends once it returns.
                            // Product and chip elements must therefore come before peripherals in
                            // the file.
                            Dictionary<string, List<Peripheral>> periph = ParsePeripherals(chip_reader);
                            // Add throws if two files map to the same chip name; the catch below
                            // handles it like other per-file errors.
                            peripheral_dict.Add(chip_name, periph);
                        }
                    }
                    chip_reader.Close();
                }
                catch (Exception ex)
                {
                    // Shows only the stack trace text, not the message; the foreach then continues
                    // with the next file.
                    MessageBox.Show(ex.StackTrace);
                }
            }
        }
        /// <summary>
        /// Returns "" for a chip the scan did not register, but null for a registered chip whose
        /// chip element had no defaultcfg attribute.
        /// </summary>
        public string GetDefaultConfig(string chip)
        {
            if (default_config_dict.ContainsKey(chip))
                return default_config_dict[chip];
            else
                return "";
        }
        /// <summary>
        /// Collects, in document order, one ConfigItem for each configbit or enterbyte element
        /// nested as config, then byte, then box. Each item is tagged with the enclosing byte's
        /// value attribute and the box's name and controltype. Results are cached per chip,
        /// including the empty list when the file cannot be opened. Any exception, such as an
        /// unknown chip name, is swallowed: the items collected so far are returned without being
        /// cached, so the next call retries.
        /// </summary>
        public List<ConfigItem> GetConfigItems(string chip)
        {
            if (chip_config_item_dict.ContainsKey(chip))
                return chip_config_item_dict[chip];
            List<ConfigItem> configitems = new List<ConfigItem>();
            try
            {
                XmlReader config_reader = GetXmlReader(chip_file_dict[chip]);
                if (config_reader == null)
                {
                    chip_config_item_dict[chip] = configitems;
                    return configitems;
                }
                while (config_reader.Read())
                {
                    if (config_reader.Name == "config" && config_reader.IsStartElement())
                    {
                        string defaultcfg = config_reader.GetAttribute("defaultcfg");
                        string type = config_reader.GetAttribute("type");
                        // A config element with no type attribute counts as not HR10M, so its
                        // contents are read.
                        if (type != "HR10M")
                        {
                            //HR10M芯片独立烧写，jml文件中的config中不用读入config
                            XmlReader bytes_reader = config_reader.ReadSubtree();//遍历所有byte节点
                            while (bytes_reader.Read())
                            {
                                if (bytes_reader.Name == "byte" && bytes_reader.IsStartElement())
                                {
                                    string value = bytes_reader.GetAttribute("value");//获取byte节点的值
                                    XmlReader boxs_reader = bytes_reader.ReadSubtree();
                                    while (boxs_reader.Read())
                                    {
                                        if (boxs_reader.Name == "box" && boxs_reader.IsStartElement())
                                        {
                                            string name_box = boxs_reader.GetAttribute("name");//获取box父节点的名字
                                            string type_box = boxs_reader.GetAttribute("controltype");//获取box父节点的ui类型
                                            XmlReader label_reader = boxs_reader.ReadSubtree();
                                            while (label_reader.Read())
                                            {
                                                // Both element kinds become ConfigItems built from
                                                // the same attribute set; an attribute an element
                                                // lacks is passed on as null.
                                                if (label_reader.Name == "configbit" || label_reader.Name == "enterbyte")
                                                {
                                                    if (boxs_reader.IsStartElement())
                                                    {
                                                        //读取所有属性
                                                        string name = label_reader.GetAttribute("name");
                                                        string ui_type = label_reader.GetAttribute("type");
                                                        string def = label_reader.GetAttribute("default");
                                                        string offset = label_reader.GetAttribute("offset");
                                                        string len = label_reader.GetAttribute("valuelen");
                                                        string value_list = label_reader.GetAttribute("valuelist");
                                                        string text_list = label_reader.GetAttribute("textlist");
                                                        string byte_index = label_reader.GetAttribute("byteindex");
                                                        string min = label_reader.GetAttribute("valuemin");
                                                        string max = label_reader.GetAttribute("valuemax");
                                                        string noteinfo = label_reader.GetAttribute("note");
                                                        //创建ConfigItem对象，并添加到config_item中
                                                        ConfigItem config_item = new ConfigItem(name_box, type_box, value, name, ui_type, def, offset, len, value_list, text_list,min,max,noteinfo,byte_index);
                                                        configitems.Add(config_item);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                config_reader.Close();
                // The cache entry is written only after a full pass without exceptions.
                chip_config_item_dict[chip] = configitems;
            }
            catch
            {}
            return configitems;
        }
        /// <summary>
        /// Returns the first chip element's attributes as 45 strings in chip_attrs order, with ""
        /// for each absent attribute, and caches the array. If the file cannot be opened or has no
        /// chip element, the cached array holds nulls instead. There is no exception handling, so
        /// an unknown chip name throws KeyNotFoundException to the caller.
        /// </summary>
        public string[] GetChipInfo(string chip)
        {
            if (chip_info_dict.ContainsKey(chip))
                return chip_info_dict[chip];
            // The size must equal chip_attrs.Length, because the loop below writes one slot per
            // name.
            string[] chip_infos = new string[45];
            XmlReader chip_reader = GetXmlReader(chip_file_dict[chip]);
            if (chip_reader == null)
            {
                chip_info_dict[chip] = chip_infos;
                return chip_infos;
            }
            while (chip_reader.Read())
            {
                if (chip_reader.Name == "chip" && chip_reader.IsStartElement())
                {
                    //依次添加attr内的属性值
                    for (int i = 0; i < chip_attrs.Length; i++)
                    {
                        string attr = chip_reader.GetAttribute(chip_attrs[i]);
                        if (attr == null)
                            chip_infos[i] = "";
                        else
                            chip_infos[i] = attr;
                    }
                    // Only the first chip element is read; any later ones are ignored.
                    break;
                }
            }
            chip_reader.Close();
            chip_info_dict[chip] = chip_infos;
            return chip_infos;
        }
        /// <summary>
        /// Builds, for each timing element, an array of timing_attrs.Length strings keyed by the
        /// numeric device id of the element's type. Results, including an empty map when the file
        /// cannot be opened, are cached. Errors such as an unknown chip, an unlisted type or two
        /// timing elements with the same type are rethrown as one Exception whose message starts
        /// with the chip name, and nothing is cached in that case.
        /// </summary>
        public Dictionary<int, string[]> GetChipTimingInfo(string chip)
        {
            ///获取时序配置信息返回字典，key是devids，value是config信息
            if (chip_timing_dict.ContainsKey(chip))
                return chip_timing_dict[chip];
            Dictionary<int, string[]> info_dict = new Dictionary<int, string[]>();
            try
            {
                XmlReader chip_reader = GetXmlReader(chip_file_dict[chip]);
                if (chip_reader == null)
                {
                    chip_timing_dict[chip] = info_dict;
                    return info_dict;
                }
                while (chip_reader.Read())
                {
                    //依次遍历timing节点
                    if (chip_reader.Name == "timing" && chip_reader.IsStartElement())
                    {
                        string dev_name = chip_reader.GetAttribute("type");//根据type确定名字，默认时序文件放到ICD文件夹下
                        if (dev_name == null)
                        {
                            dev_name = "ICD";
                        }
                        //依次返回每组时序的属性值
                        string[] info = new string[timing_attrs.Length];
                        //打包xml文件中时钟配置文件全路径与attr，供固件读取时序配置信息
                        string timing_file = chip_reader.GetAttribute("name");
                        // An empty name attribute gives an empty path. A missing one is null,
                        // which is not "", so it falls to the else branch and yields the type's
                        // folder path ending in a backslash.
                        if (timing_file == "")
                        {
                            info[0] = "";
                        }
                        else
                        {
                            // Example: type="GDB" and name="t.bin" give the startup folder plus
                            // \Configure\Times\GDB\t.bin, stored under key 0x601.
                            info[0] = Path.GetFullPath(times) + dev_name + @"\" + timing_file;
                        }
                        // Starts at 1 because slot 0 holds the path built above.
                        for (int i = 1; i < timing_attrs.Length; i++)
                        {
                            string attr = chip_reader.GetAttribute(timing_attrs[i]);
                            if (attr == null)
                                info[i] = "";
                            else
                                info[i] = attr;
                        }
                        // device_id_dict[dev_name] throws for a type it does not list, and Add
                        // throws when the same device id appears twice; the catch below wraps
                        // both.
                        info_dict.Add(device_id_dict[dev_name], info);
                    }
                }
                chip_reader.Close();
            }
            catch (Exception ex)
            {
                // Only ex.Message is carried over into the new exception; the original is not
                // attached as InnerException.
                throw new Exception(String.Format("{0}芯片配置文件错误：{1}",chip,ex.Message));
            }
            chip_timing_dict[chip] = info_dict;
            return info_dict;
        }
        /// <summary>
        /// Reads the pswbits element into a PSW: its value, stack and underflow attributes plus
        /// each nested pswbit's name and offset. Nothing is cached, so the file is reread on each
        /// call. If several pswbits elements exist, the last one's attributes win, while bits from
        /// all of them are appended. With no readable file the result has empty strings and an
        /// empty bit list; an absent attribute gives null.
        /// </summary>
        public PSW GetPSW(string chip)
        {
            List<string[]> pswbits = new List<string[]>();//psw位,备用
            string value=string.Empty, stack=string.Empty, underflow=string.Empty;
            XmlReader psw_reader = GetXmlReader(chip_file_dict[chip]);
            if (psw_reader != null)
            {
                while (psw_reader.Read())
                {
                    if (psw_reader.Name == "pswbits" && psw_reader.IsStartElement())
                    {
                        //获取psw信息
                        value = psw_reader.GetAttribute("value");
                        stack = psw_reader.GetAttribute("stack");
                        underflow = psw_reader.GetAttribute("underflow");
                        XmlReader pswbit_reader = psw_reader.ReadSubtree();
                        while (pswbit_reader.Read())
                        {
                            if (pswbit_reader.Name == "pswbit" && pswbit_reader.IsStartElement())
                            {
                                //获取psw寄存器名及偏移
                                string name = pswbit_reader.GetAttribute("name");
                                string offset = pswbit_reader.GetAttribute("offset");
                                // Each entry is ordered as [name, offset].
                                pswbits.Add(new string[] { name, offset });
                            }
                        }
                    }
                }
                psw_reader.Close();
            }
            PSW psw = new PSW(value, stack, pswbits, underflow);
            return psw;
        }
        /// <summary>
        /// Returns one [address, offset, realbit] array per segmentbit inside any segment element,
        /// in document order; offset comes second in the array although realbit is read first. The
        /// list is empty when the file cannot be opened, and nothing is cached.
        /// </summary>
        public List<string[]> GetSegment(string chip)
        {
            //获取段配置信息，包括段所在地址，段[偏移，位信息]，备用于调试端读取根据段地址配置SDA数据
            List<string[]> BpDescription = new List<string[]>();
            XmlReader segment_reader = GetXmlReader(chip_file_dict[chip]);
            if (segment_reader == null)
                return BpDescription;
            while (segment_reader.Read())
            {
                if (segment_reader.Name == "segment" && segment_reader.IsStartElement())
                {
                    XmlReader banks_reader = segment_reader.ReadSubtree();
                    while (banks_reader.Read())
                    {
                        if (banks_reader.Name == "segmentbit" && banks_reader.IsStartElement())
                        {
                            string address = banks_reader.GetAttribute("address");
                            string bank_info = banks_reader.GetAttribute("realbit");
                            string offset = banks_reader.GetAttribute("offset");
                            BpDescription.Add(new string[] { address, offset, bank_info});
                        }
                    }
                }
            }
            segment_reader.Close();
            return BpDescription;
        }
        /// <summary>
        /// Follows the same procedure as GetSegment, but for section elements and their sectionbit
        /// children, yielding [address, offset, realbit] arrays in document order.
        /// </summary>
        public List<string[]> GetSection(string chip)
        {
            //获取段配置信息，包括段所在地址，段[偏移，位信息]，备用于调试端读取根据段地址配置SDA数据
            List<string[]> BpDescription = new List<string[]>();
            XmlReader section_reader = GetXmlReader(chip_file_dict[chip]);
            if (section_reader == null)
                return BpDescription;
            while (section_reader.Read())
            {
                if (section_reader.Name == "section" && section_reader.IsStartElement())
                {
                    XmlReader banks_reader = section_reader.ReadSubtree();
                    while (banks_reader.Read())
                    {
                        if (banks_reader.Name == "sectionbit" && banks_reader.IsStartElement())
                        {
                            string address = banks_reader.GetAttribute("address");
                            string bank_info = banks_reader.GetAttribute("realbit");
                            string offset = banks_reader.GetAttribute("offset");
                            BpDescription.Add(new string[] { address, offset, bank_info });
                        }
                    }
                }
            }
            section_reader.Close();
            return BpDescription;
        }
        /// <summary>
        /// Builds a one-line summary from GetChipInfo, using sramsize (index 21) as the RAM figure
        /// when it is non-empty and ramsize (index 1) otherwise. Example: romsize 4096, ramsize
        /// 256, sramsize "" and pins 20 give "RomSize: 4096 words; RamSize: 256 bytes; Pins: 20";
        /// with sramsize 512 the RAM part reads 512 instead.
        /// </summary>
        public string GetChipSizeInfo(string chip)
        {
            string str;
            string[] chip_infos = GetChipInfo(chip);
            if (chip_infos[21] == "")
                str = String.Format("RomSize: {0} words; RamSize: {1} bytes; Pins: {2}", chip_infos[0], chip_infos[1], chip_infos[2]);
            else
                str = String.Format("RomSize: {0} words; RamSize: {1} bytes; Pins: {2}", chip_infos[0], chip_infos[21], chip_infos[2]);
            return str;
        }
        /// <summary>
        /// Returns the first device element's name attribute split on ';', so "ICD;GDB" gives
        /// {"ICD", "GDB"}. The array is empty when the file cannot be opened or has no device
        /// element. The file is reread on every call.
        /// </summary>
        public string[] GetChipDeviceInfo(string chip)
        {
            string[] devices = {};
            XmlReader chip_reader = GetXmlReader(chip_file_dict[chip]);
            if (chip_reader == null)
                return devices;
            while (chip_reader.Read())
            {
                if (chip_reader.Name == "device" && chip_reader.IsStartElement())
                {
                    string device = chip_reader.GetAttribute("name");
                    devices = device.Split(';');
                    break;
                }
            }
            chip_reader.Close();
            return devices;
        }
        /// <summary>
        /// Parses the value attribute of the same device element as hexadecimal numbers. Example:
        /// "200;601" gives [512, 1537], and Convert.ToInt32 with base 16 also accepts a 0x prefix.
        /// A part that is not valid hex, an empty part included, throws FormatException to the
        /// caller.
        /// </summary>
        public List<int> GetChipDeviceInfoInt(string chip)
        {
            List<int> devices = new List<int>();
            XmlReader chip_reader = GetXmlReader(chip_file_dict[chip]);
            if (chip_reader == null)
                return devices;
            while (chip_reader.Read())
            {
                if (chip_reader.Name == "device" && chip_reader.IsStartElement())
                {
                    string device = chip_reader.GetAttribute("value");
                    string[] value_str = device.Split(';');
                    foreach (string str in value_str)
                        devices.Add(Convert.ToInt32(str, 16));
                    break;
                }
            }
            chip_reader.Close();
            return devices;
        }

        #region 获取Watch相关信息
        /// <summary>
        /// Collects the address of every reg element in non-csr registers blocks, taking
        /// real_address when present and address otherwise, both as hex. It then merges them into
        /// (start, length) ranges: the addresses are sorted, and a new range begins wherever two
        /// neighbours are more than 255 apart. Each range spans from its first to its last address
        /// inclusive. No file or no registers gives an empty list, and a single address gives
        /// (address, 1).
        /// </summary>
        public List<Tuple<int, int>> GetSFRInfo(string chip)
        {
            XmlReader chip_reader = GetXmlReader(chip_file_dict[chip]);
            List<int> addresses = new List<int>();
            if (chip_reader != null)
            {
                while (chip_reader.Read())
                {
                    if (chip_reader.Name == "registers" && chip_reader.IsStartElement())
                    {
                        string reg_type = chip_reader.GetAttribute("type");
                        if (reg_type != null && reg_type == "csr")
                        {
                            // This skips only the csr block element itself. The outer loop then
                            // passes over the block's reg children, because it reacts only to
                            // registers elements.
                            continue;
                        }
                        XmlReader reg_group_reader = chip_reader.ReadSubtree();
                        while (reg_group_reader.Read())
                        {
                            if (reg_group_reader.Name != "reg" || !reg_group_reader.IsStartElement()) continue;
                            string addr = reg_group_reader.GetAttribute("address");
                            string real_addr = reg_group_reader.GetAttribute("real_address");
                            // A non-empty real_address overrides address.
                            if (!String.IsNullOrEmpty(real_addr))
                                addresses.Add(Convert.ToInt32(real_addr, 16));
                            else
                                addresses.Add(Convert.ToInt32(addr, 16));
                        }
                    }
                }
                chip_reader.Close();
            }
            List<Tuple<int, int>> tup_addrs = new List<Tuple<int, int>>();
            if (addresses.Count == 1)
            {
                Tuple<int, int> tup_addr = new Tuple<int, int>(addresses[0], 1);
                tup_addrs.Add(tup_addr);
            }
            else if (addresses.Count > 1)
            {
                addresses.Sort();
                int last_pos = 0;
                for (int i = 1; i < addresses.Count; ++i)
                {
                    // Example: sorted addresses 0x100, 0x110 and 0x300. The gap 0x110 - 0x100 = 16
                    // stays in one range, but 0x300 - 0x110 = 496 exceeds 255, so (0x100, 17) is
                    // emitted and a new range starts at index 2.
                    if (addresses[i] - addresses[i - 1] > 255)
                    {
                        Tuple<int, int> tup_addr = new Tuple<int, int>(addresses[last_pos], addresses[i - 1] - addresses[last_pos] + 1);
                        tup_addrs.Add(tup_addr);
                        last_pos = i;
                    }
                }
                // The range still open after the loop, (0x300, 1) in the example above, is always
                // added, so n sorted addresses with k large gaps yield k + 1 ranges.
                Tuple<int, int> tup_addr_last = new Tuple<int, int>(addresses[last_pos], addresses[addresses.Count - 1] - addresses[last_pos] + 1);
                tup_addrs.Add(tup_addr_last);
            }
            return tup_addrs;
        }
        /// <summary>
        /// Maps register names to addresses for reg elements inside registers blocks whose type is
        /// csr, which GetSFRInfo leaves out. real_address is preferred over address, and when a
        /// name repeats, its first occurrence is kept.
        /// </summary>
        public Dictionary<string, int> GetCSRInfo(string chip)
        {
            XmlReader chip_reader = GetXmlReader(chip_file_dict[chip]);
            Dictionary<string, int> dict = new Dictionary<string, int>();
            if(chip_reader!=null)
            {
                while(chip_reader.Read())
                {
                    if(chip_reader.Name == "registers" && chip_reader.IsStartElement())
                    {
                        string reg_type = chip_reader.GetAttribute("type");
                        if(reg_type!=null&&reg_type=="csr")
                        {
                            XmlReader reg_reader = chip_reader.ReadSubtree();
                            while(reg_reader.Read())
                            {
                                if (reg_reader.Name != "reg" || !reg_reader.IsStartElement()) continue;
                                string name = reg_reader.GetAttribute("name");
                                string addr = reg_reader.GetAttribute("address");
                                string real_addr = reg_reader.GetAttribute("real_address");
                                int int_addr;
                                if (!String.IsNullOrEmpty(real_addr))
                                    int_addr = Int32.Parse(real_addr.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                else
                                    int_addr = Int32.Parse(addr.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                if (!dict.ContainsKey(name))
                                    dict.Add(name, int_addr);
                            }
                        }
                    }
                }
                chip_reader.Close();
            }
            return dict;
        }
        #endregion

        /// <summary>
        /// Fills an IAP value from the iap element's attributes, parsing every numeric field as
        /// hexadecimal. Fields start at null or 0, and Convert.ToUInt32 returns 0 for a null
        /// string, so absent attributes leave 0. Every iap element is read, so a later one
        /// overwrites an earlier one.
        /// </summary>
        public IAP GetIapInfo(string chip)
        {
            IAP myIap = default(IAP);
            myIap.name = null;
            myIap.init = 0;                       // 初始化
            myIap.erase = 0;                      // Erase
            myIap.erase_selector = 0;             // Erase selector
            myIap.program_page = 0;               // Program Page
            myIap.uninit = 0;                     // Uninit
            myIap.verify = 0;                     // verify
            myIap.size = 0;   //IAP size
            myIap.page = 0;  //每一页的大小
            XmlReader chip_reader = GetXmlReader(chip_file_dict[chip]);
            if (chip_reader != null)
            {
                while (chip_reader.Read())
                {
                    if (chip_reader.Name == "iap" && chip_reader.IsStartElement())
                    {
                        string name = chip_reader.GetAttribute("name");
                        string init = chip_reader.GetAttribute("iap_init");
                        string erase = chip_reader.GetAttribute("iap_erase");
                        string erase_selector = chip_reader.GetAttribute("iap_erase_selector");
                        string program_page = chip_reader.GetAttribute("iap_program_page");
                        string uninit = chip_reader.GetAttribute("iap_uninit");
                        string verify = chip_reader.GetAttribute("iap_verify");
                        string size = chip_reader.GetAttribute("iap_size");
                        string page = chip_reader.GetAttribute("iap_page");
                        string soft_break = chip_reader.GetAttribute("soft_break");//偏移后软断点控制值
                        // A missing name is null, not "", so it still enters this branch and the
                        // result becomes the iaps folder path alone.
                        if (name != "")
                        {
                            myIap.name = iaps+name;
                        }
                        // Example: iap_init="0x20000001" gives 536870913; text that is not hex
                        // throws FormatException out of this method.
                        myIap.init = Convert.ToUInt32(init, 16);
                        myIap.erase = Convert.ToUInt32(erase, 16);
                        myIap.erase_selector = Convert.ToUInt32(erase_selector, 16);
                        myIap.program_page = Convert.ToUInt32(program_page, 16);
                        myIap.uninit = Convert.ToUInt32(uninit, 16);
                        myIap.verify = Convert.ToUInt32(verify, 16);
                        myIap.size = Convert.ToUInt32(size, 16);
                        myIap.page = Convert.ToUInt32(page, 16);
                    }
                }
                chip_reader.Close();
            }
            return myIap;
        }
        /// <summary>
        /// Returns the name attribute of the first startup element: "" when the file cannot be
        /// opened or has no such element, null when the element lacks the attribute.
        /// </summary>
        public string GetStartupFile(string chip)
        {
            string file = "";
            XmlReader chip_reader = GetXmlReader(chip_file_dict[chip]);
            if (chip_reader != null)
            {
                while (chip_reader.Read())
                {
                    if (chip_reader.Name == "startup" && chip_reader.IsStartElement())
                    {
                        file = chip_reader.GetAttribute("name");
                        break;
                    }
                }
                chip_reader.Close();
            }
            return file;
        }
        /// <summary>
        /// Performs the same lookup as GetStartupFile, for the first isptiming element, with the
        /// same "" and null results.
        /// </summary>
        public string GetISPTiming(string chip)
        {
            string file = "";
            XmlReader chip_reader = GetXmlReader(chip_file_dict[chip]);
            if (chip_reader != null)
            {
                while (chip_reader.Read())
                {
                    if (chip_reader.Name == "isptiming" && chip_reader.IsStartElement())
                    {
                        file = chip_reader.GetAttribute("name");
                        break;
                    }
                }
                chip_reader.Close();
            }
            return file;
        }

        /// <summary>
        /// Parses peripheral definitions laid out like CMSIS-SVD into Peripheral objects grouped by
        /// GroupName, reading forward from the reader's current position until the reader is
        /// exhausted. A peripheral with derivedFrom starts from a clone of an earlier peripheral
        /// with that Name, so base definitions must come first. baseAddress, addressBlock size,
        /// addressOffset, resetValue and resetMask are read as hex. Sizes, addressBlock offset,
        /// bitOffset, bitWidth and interrupt or enumerated values are read as decimal.
        /// </summary>
        public static Dictionary<string, List<Peripheral>> ParsePeripherals(XmlReader peripherals_reader)
        {
            Dictionary<string, List<Peripheral>> dict = new Dictionary<string, List<Peripheral>>();
            while (peripherals_reader.Read())
            {
                if (peripherals_reader.Name != "peripheral" || !peripherals_reader.IsStartElement()) continue;
                string derived = peripherals_reader.GetAttribute("derivedFrom");
                // With no derivedFrom, the peripheral is built entirely from the element's own
                // children.
                if (String.IsNullOrEmpty(derived))
                {
                    Peripheral periph = new Peripheral();
                    // Each child is matched by element name inside this peripheral's subtree;
                    // elements with other names are ignored.
                    XmlReader p_reader = peripherals_reader.ReadSubtree();
                    while (p_reader.Read())
                    {
                        if (p_reader.Name == "name" && p_reader.IsStartElement())
                        {
                            periph.Name = p_reader.ReadElementContentAsString();
                        }
                        else if (p_reader.Name == "description" && p_reader.IsStartElement())
                        {
                            periph.Description = p_reader.ReadElementContentAsString();
                        }
                        else if (p_reader.Name == "groupName" && p_reader.IsStartElement())
                        {
                            periph.GroupName = p_reader.ReadElementContentAsString();
                        }
                        else if (p_reader.Name == "baseAddress" && p_reader.IsStartElement())
                        {
                            string addr = p_reader.ReadElementContentAsString();
                            // Convert.ToUInt32 with base 16 accepts both "40000000" and
                            // "0x40000000".
                            periph.BaseAddr = Convert.ToUInt32(addr, 16);
                        }
                        else if (p_reader.Name == "size" && p_reader.IsStartElement())
                        {
                            periph.Size = p_reader.ReadElementContentAsInt();
                        }
                        else if (p_reader.Name == "access" && p_reader.IsStartElement())
                        {
                            string p_access = p_reader.ReadElementContentAsString();
                            // Access is a flag set built from substrings: "read-write" sets READ
                            // and WRITE, "read-only" only READ, "write-only" only WRITE, and any
                            // other text leaves NONE.
                            periph.Access = (int)Peripheral.AccessType.NONE;
                            if (p_access.Contains("read"))
                                periph.Access |= (int)Peripheral.AccessType.READ;
                            if (p_access.Contains("write"))
                                periph.Access |= (int)Peripheral.AccessType.WRITE;
                        }
                        else if (p_reader.Name == "addressBlock" && p_reader.IsStartElement())
                        {
                            AddressBlock p_block = new AddressBlock();
                            XmlReader block_reader = p_reader.ReadSubtree();
                            while (block_reader.Read())
                            {
                                if (block_reader.Name == "offset" && block_reader.IsStartElement())
                                {
                                    // The block offset is read as decimal, unlike the block size
                                    // below, which is hex.
                                    p_block.Offset = block_reader.ReadElementContentAsInt();
                                }
                                else if (block_reader.Name == "size" && block_reader.IsStartElement())
                                {
                                    string size = block_reader.ReadElementContentAsString();
                                    p_block.Size = Convert.ToInt32(size, 16);
                                }
                                else if (block_reader.Name == "usage" && block_reader.IsStartElement())
                                {
                                    p_block.Usage = block_reader.ReadElementContentAsString();
                                }
                            }
                            // Only one addressBlock is kept; a later one in the same peripheral
                            // replaces the earlier one.
                            periph.AddrBlock = p_block;
                        }
                        else if (p_reader.Name == "interrupt" && p_reader.IsStartElement())
                        {
                            Interrupt intr = new Interrupt();
                            XmlReader intr_reader = p_reader.ReadSubtree();
                            while (intr_reader.Read())
                            {
                                if (intr_reader.Name == "name" && intr_reader.IsStartElement())
                                {
                                    intr.Name = intr_reader.ReadElementContentAsString();
                                }
                                else if (intr_reader.Name == "value" && intr_reader.IsStartElement())
                                {
                                    intr.Value = intr_reader.ReadElementContentAsInt();
                                }
                            }
                            // Likewise only one interrupt is kept per peripheral; a later element
                            // replaces the earlier one.
                            periph.Interrupt = intr;
                        }
                        else if (p_reader.Name == "registers" && p_reader.IsStartElement())
                        {
                            List<Register> regs = new List<Register>();
                            XmlReader reg_reader = p_reader.ReadSubtree();
                            while (reg_reader.Read())
                            {
                                if (reg_reader.Name == "register" && reg_reader.IsStartElement())
                                {
                                    Register reg = new Register();
                                    XmlReader r_reader = reg_reader.ReadSubtree();
                                    while (r_reader.Read())
                                    {
                                        if (r_reader.Name == "name" && r_reader.IsStartElement())
                                        {
                                            reg.Name = r_reader.ReadElementContentAsString();
                                        }
                                        else if (r_reader.Name == "description" && r_reader.IsStartElement())
                                        {
                                            reg.Description = r_reader.ReadElementContentAsString();
                                        }
                                        else if (r_reader.Name == "addressOffset" && r_reader.IsStartElement())
                                        {
                                            string r_addr = r_reader.ReadElementContentAsString();
                                            // addressOffset is parsed as hex, unlike the register
                                            // size below, which is decimal.
                                            reg.Offset = Convert.ToInt32(r_addr, 16);
                                        }
                                        else if (r_reader.Name == "size" && r_reader.IsStartElement())
                                        {
                                            reg.Size = r_reader.ReadElementContentAsInt();
                                        }
                                        else if (r_reader.Name == "access" && r_reader.IsStartElement())
                                        {
                                            string r_access = r_reader.ReadElementContentAsString();
                                            // Uses the same substring rule as the peripheral
                                            // access above, applied to the register.
                                            reg.Access = (int)Register.AccessType.NONE;
                                            if (r_access.Contains("read"))
                                                reg.Access |= (int)Register.AccessType.READ;
                                            if (r_access.Contains("write"))
                                                reg.Access |= (int)Register.AccessType.WRITE;
                                        }
                                        else if (r_reader.Name == "resetValue" && r_reader.IsStartElement())
                                        {
                                            string reset_val = r_reader.ReadElementContentAsString();
                                            // Text that is not valid hex falls back to 0 instead
                                            // of aborting the whole scan.
                                            try { reg.ResetValue = Convert.ToInt32(reset_val, 16); }
                                            catch { reg.ResetValue = 0; }
                                        }
                                        else if (r_reader.Name == "resetMask" && r_reader.IsStartElement())
                                        {
                                            string reset_mask = r_reader.ReadElementContentAsString();
                                            // An empty resetMask means all bits: -1 is 0xFFFFFFFF
                                            // as a 32-bit int.
                                            if (reset_mask == "")
                                            {
                                                reg.ResetMask = -1;
                                            }
                                            else
                                            {
                                                reg.ResetMask = Convert.ToInt32(reset_mask, 16);
                                            }
                                        }
                                        else if (r_reader.Name == "fields" && r_reader.IsStartElement())
                                        {
                                            List<RegisterField> fields = new List<RegisterField>();
                                            XmlReader f_reader = r_reader.ReadSubtree();
                                            while (f_reader.Read())
                                            {
                                                if (f_reader.Name == "field" && f_reader.IsStartElement())
                                                {
                                                    RegisterField field = new RegisterField();
                                                    XmlReader filed_reader = f_reader.ReadSubtree();
                                                    while (filed_reader.Read())
                                                    {
                                                        if (filed_reader.Name == "name" && filed_reader.IsStartElement())
                                                        {
                                                            field.Name = filed_reader.ReadElementContentAsString();
                                                        }
                                                        else if (filed_reader.Name == "description" && filed_reader.IsStartElement())
                                                        {
                                                            field.Description = filed_reader.ReadElementContentAsString();
                                                        }
                                                        else if (filed_reader.Name == "bitRange" && filed_reader.IsStartElement())
                                                        {
                                                            string range = filed_reader.ReadElementContentAsString();
                                                            // bitRange is written like "[7:4]". Stripping the
                                                            // first and last characters leaves "7:4", so Offset
                                                            // = 4 and Length = 7 - 4 + 1 = 4.
                                                            range = range.Substring(1, range.Length - 2);
                                                            string[] ranges = range.Split(':');
                                                            field.Offset = Convert.ToInt32(ranges[1]);
                                                            field.Length = Convert.ToInt32(ranges[0]) - field.Offset + 1;
                                                        }
                                                        else if (filed_reader.Name == "bitOffset" && filed_reader.IsStartElement())
                                                        {
                                                            // bitOffset and bitWidth are the other way to give a
                                                            // field's position. Whichever element comes later in
                                                            // the field sets Offset or Length last.
                                                            field.Offset = Convert.ToInt32(filed_reader.ReadElementContentAsString());
                                                        }
                                                        else if (filed_reader.Name == "bitWidth" && filed_reader.IsStartElement())
                                                        {
                                                            field.Length = Convert.ToInt32(filed_reader.ReadElementContentAsString());
                                                        }
                                                        else if (filed_reader.Name == "access" && filed_reader.IsStartElement())
                                                        {
                                                            string f_access = filed_reader.ReadElementContentAsString();
                                                            // Uses the same substring rule as for peripherals
                                                            // and registers, applied per field.
                                                            field.Access = (int)RegisterField.AccessType.NONE;
                                                            if (f_access.Contains("read"))
                                                                field.Access |= (int)RegisterField.AccessType.READ;
                                                            if (f_access.Contains("write"))
                                                                field.Access |= (int)RegisterField.AccessType.WRITE;
                                                        }
                                                        else if (filed_reader.Name == "enumeratedValues" && filed_reader.IsStartElement())
                                                        {
                                                            List<EnumeratedValue> enums = new List<EnumeratedValue>();
                                                            XmlReader enum_reader = filed_reader.ReadSubtree();
                                                            while (enum_reader.Read())
                                                            {
                                                                if (enum_reader.Name == "enumeratedValue" && enum_reader.IsStartElement())
                                                                {
                                                                    EnumeratedValue enumval = new EnumeratedValue();
                                                                    XmlReader val_reader = enum_reader.ReadSubtree();
                                                                    while (val_reader.Read())
                                                                    {
                                                                        if (val_reader.Name == "name" && val_reader.IsStartElement())
                                                                        {
                                                                            enumval.Name = val_reader.ReadElementContentAsString();
                                                                        }
                                                                        else if (val_reader.Name == "description" && val_reader.IsStartElement())
                                                                        {
                                                                            enumval.Description = val_reader.ReadElementContentAsString();
                                                                        }
                                                                        else if (val_reader.Name == "value" && val_reader.IsStartElement())
                                                                        {
                                                                            // Enumerated values are read as decimal integers.
                                                                            enumval.Value = val_reader.ReadElementContentAsInt();
                                                                        }
                                                                    }
                                                                    // Each enumeratedValue is appended even if some of
                                                                    // its children are missing.
                                                                    enums.Add(enumval);
                                                                }
                                                            }
                                                            field.EnumValues = enums;
                                                        }
                                                    }
                                                    fields.Add(field);
                                                }
                                            }
                                            reg.Fields = fields;
                                        }
                                    }
                                    regs.Add(reg);
                                }
                            }
                            periph.Registers = regs;
                        }
                    }

                    if (dict.ContainsKey(periph.GroupName))
                    {
                        dict[periph.GroupName].Add(periph);
                    }
                    else
                    {
                        List<Peripheral> periphs = new List<Peripheral>();
                        periphs.Add(periph);
                        dict[periph.GroupName] = periphs;
                    }
                }
                else
                {
                    // Derived peripheral: the first peripheral whose Name equals derivedFrom,
                    // searched group by group among those already parsed, is copied through its
                    // Clone method. If none is found, a fresh Peripheral is used.
                    Peripheral periph = new Peripheral();
                    foreach (var item in dict)
                    {
                        List<Peripheral> periphs = item.Value;
                        var tmp_periph = periphs.FirstOrDefault(p => p.Name == derived);
                        if (tmp_periph != null)
                        {
                            periph = tmp_periph.Clone() as Peripheral;
                            break;
                        }
                    }
                    // Only name, baseAddress and interrupt name and value are taken from the
                    // derived element itself; everything else comes from the clone.
                    XmlReader p_reader = peripherals_reader.ReadSubtree();
                    while (p_reader.Read())
                    {
                        if (p_reader.Name == "name" && p_reader.IsStartElement())
                        {
                            periph.Name = p_reader.ReadElementContentAsString();
                        }
                        else if (p_reader.Name == "baseAddress" && p_reader.IsStartElement())
                        {
                            string addr = p_reader.ReadElementContentAsString();
                            periph.BaseAddr = Convert.ToUInt32(addr, 16);
                        }
                        else if (p_reader.Name == "interrupt" && p_reader.IsStartElement())
                        {
                            XmlReader intr_reader = p_reader.ReadSubtree();
                            while (intr_reader.Read())
                            {
                                if (intr_reader.Name == "name" && intr_reader.IsStartElement())
                                {
                                    periph.Interrupt.Name = intr_reader.ReadElementContentAsString();
                                }
                                else if (intr_reader.Name == "value" && intr_reader.IsStartElement())
                                {
                                    periph.Interrupt.Value = intr_reader.ReadElementContentAsInt();
                                }
                            }
                        }
                    }
                    // This indexes dict directly, so the clone's GroupName must already be a key
                    // in dict; otherwise KeyNotFoundException is thrown.
                    dict[periph.GroupName].Add(periph);
                }
            }
            return dict;
        }

        /// <summary>
        /// Returns the peripheral groups collected for the chip during the scan, or null, not an
        /// empty map, when the chip's file had no peripherals element or the chip is unknown.
        /// </summary>
        public Dictionary<string, List<Peripheral>> GetPeripherals(string chip)
        {
            if (peripheral_dict.ContainsKey(chip))
                return peripheral_dict[chip];
            return null;
        }
        /// <summary>
        /// Returns the chip list whose project-type key contains projecttype as a substring: "CPP"
        /// or "HR32Bit" finds the 32-bit list and "HASM" the 8-bit list. The first matching key in
        /// dictionary order wins. The result is a new array, empty when no key matches.
        /// </summary>
        public string[] GetUsefulChips(string projecttype)
        {
            foreach (var key in chip_name_dict.Keys)
            {
                if (key.Contains(projecttype))
                {
                    return chip_name_dict[key].ToArray();
                }
            }
            return new string[] { };
        }
        /// <summary>
        /// Runs once, before the first use of ChipConfig, so the tables are filled before any
        /// getter runs. If RefreshDictionaries throws here, the runtime surfaces a
        /// TypeInitializationException and the type cannot be used afterwards.
        /// </summary>
        static ChipConfig()
        {
            RefreshDictionaries();
        }
    }
    /// <summary>
    /// Value type returned by GetPSW; its fields hold the attribute text as read, without any
    /// parsing.
    /// </summary>
    public struct PSW
    {
        /// <summary>
        /// Holds the pswbits element's value attribute.
        /// </summary>
        public string addr;
        public string stack;
        /// <summary>
        /// Each entry is [name, offset] from one pswbit element, in document order.
        /// </summary>
        public List<string[]> bits;
        public string underflow;
        /// <summary>
        /// Copies the list reference, so copies of this struct share one list.
        /// </summary>
        public PSW(string addr, string stack, List<string[]> bits, string underflow)
        {
            this.addr = addr;
            this.stack = stack;
            this.bits = bits;
            this.underflow = underflow;
        }
    }
}
