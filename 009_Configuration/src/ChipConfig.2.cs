/*
 * Builds and serves per-chip configuration read from the XML and encrypted .jml description files
 * in the Platform folder. RefreshDictionaries scans every file once, records which file describes
 * each chip, groups chips by project type and collects default configuration strings and
 * peripheral trees into static dictionaries. The query methods then look a chip up in
 * chip_file_dict and reopen its file through GetXmlReader, scanning forward for particular
 * elements. Config items, chip attributes and timing data are cached per chip after the first
 * read; the other queries rescan the file on every call. All state is static, so every ChipConfig
 * instance sees the same data, and RefreshDictionaries replaces all of it, including those caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using EncryptandDecrypt;
using HDidkey;

namespace Configuration
{
    public class ChipConfig
    {
        /// <summary>
        /// Folders resolved against the executable's startup directory; each ends in a backslash so
        /// that a file or subfolder name can be appended directly, as GetChipTimingInfo and
        /// GetIapInfo do.
        /// </summary>
        private static string platform = Application.StartupPath + "\\Configure\\Platform\\";
        private static string times = Application.StartupPath + "\\Configure\\Times\\";
        private static string iaps = Application.StartupPath + "\\Configure\\iap\\";
        /// <summary>
        /// Filled only by RefreshDictionaries, one entry per chip that can be simulated; every
        /// per-chip query indexes it with [chip], so a chip missing here makes those queries throw
        /// KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, string> chip_file_dict;//芯片名字和对应的文件路径
        private static string[] chip_array;
        /// <summary>
        /// Key is a semicolon-joined project-type group string chosen from the chip's bits
        /// attribute, and the value lists chip names in the sorted file order; GetUsefulChips
        /// searches these keys.
        /// </summary>
        private static Dictionary<string, List<string>> chip_name_dict;
        /// <summary>
        /// Holds the defaultcfg attribute of each chip's first chip element; the value may be null
        /// when the attribute is absent, which GetDefaultConfig turns into "".
        /// </summary>
        private static Dictionary<string, string> default_config_dict;//默认配置项
        /// <summary>
        /// Cache for GetConfigItems, filled on first request per chip and emptied by
        /// RefreshDictionaries.
        /// </summary>
        private static Dictionary<string, List<ConfigItem>> chip_config_item_dict;//芯片名和对应的芯片配置项

        /// <summary>
        /// Positions matter: GetChipInfo stores the value of chip_attrs[i] at index i of its
        /// result, so callers read, for example, index 0 as romsize, 1 as ramsize, 2 as pins and 21
        /// as sramsize. Inserting or removing a name shifts every later index, and the 45 entries
        /// match the array size GetChipInfo allocates.
        /// </summary>
        private static string[] chip_attrs = { "romsize", "ramsize", "pins", "bpnum", "cycleratio",
            "stepout", "compileoption", "defaultcfg", "processor", "instruction", "debugbit", "conditionbks", "burner",
                            "eeprom", "defaultval", "bits", "defaultfilter", "alignval", "alignval", "datastack", "ptrlenth",
                            "sramsize", "resetvoltage", "voltagelist","calibrateword",
                            "otp","defaultfilter", "configmask0", "configmask1", "configaddr", "configsize", "romaddress",
                            "encryptaddress", "encryptvalue", "ChipIDAddress", "ChipIDWord", "peripheralrange", "encryptbit",
                            "configoffset", "specialdebugenble","lostpower","linkreservedbit","linkreservedvalue","stackreserved",
                            "supportjlinkconfig"};//芯片属性，在xml文件中

        /// <summary>
        /// Cache for GetChipInfo; each array is laid out in chip_attrs order.
        /// </summary>
        private static Dictionary<string, string[]> chip_info_dict;//芯片名对应chip_attrs
        /// <summary>
        /// Index 0 is filled by GetChipTimingInfo with a full path built from the name attribute;
        /// indexes 1 to 5 hold the remaining attributes verbatim, or "" when missing.
        /// </summary>
        private static string[] timing_attrs = { "name", "timingnum", "chipnum" , "timingver", "TimingAddress", "BurnerExtra"};

        private static Dictionary<string, Dictionary<int, string[]>> chip_timing_dict;//key为芯片名，第一个int为设备号，第二个string为timing文件的信息（名字，总个数，每个时序文件支持的芯片个数）

        /// <summary>
        /// Maps a timing element's type attribute to the device number used as key in
        /// GetChipTimingInfo's result. Two names map to 0x604, so a chip listing timings for both
        /// ends up with only the first of them.
        /// </summary>
        private static Dictionary<string, int> device_id_dict = new Dictionary<string, int>{
            {"ICD",0x200}, {"ICE", 0x103},{"HR10M", 0x501},{"GDB",0x601},
            {"LINKV2",0x602},{"ESLINK2",0x603},{"ESLINK2Pro",0x604}, {"ESLinkII-OB",0x604}, {"CKLink",0x701}, {"OpenOCD",0x702},
        };

        /// <summary>
        /// Per chip, the result of ParsePeripherals: peripheral group name to the peripherals in
        /// that group; filled only during RefreshDictionaries.
        /// </summary>
        private static Dictionary<string, Dictionary<string, List<Peripheral>>> peripheral_dict;

        /// <summary>
        /// Runs the full scan before any member is used, so a failure inside RefreshDictionaries
        /// that escapes its per-file catch surfaces as a type initialization error.
        /// </summary>
        static ChipConfig()
        {
            RefreshDictionaries();
        }

        /// <summary>
        /// Returns a reader positioned before the first node, or null when the extension is neither
        /// ".jml" nor ".xml" (the comparison is case-sensitive, so ".XML" gives null) or when
        /// decryption yields null. The caller owns the reader and must close it.
        /// </summary>
        public static XmlReader GetXmlReader(string file)
        {
            XmlReader xmlReader = null;
            if (Path.GetExtension(file) == ".jml")
            {
                // The decryption key is the string returned by Gethdidkey.HdID(), so a .jml file
                // only decrypts to usable XML where that call yields the key it was encrypted
                // with.
                Gethdidkey gethdidkey = new Gethdidkey();
                String hd_id = gethdidkey.HdID();
             
                String xmlText = EnAndDe.Decrypt(file, hd_id);
                if (xmlText != null)
                {                 
                    // The decrypted text is held in memory and parsed from a StringReader, so no
                    // plain XML copy is written to disk.
                    StringReader reader = new StringReader(xmlText);                 
                    xmlReader = XmlReader.Create(reader);
                }
            }
            else if (Path.GetExtension(file) == ".xml")
            {
                xmlReader = XmlReader.Create(Path.GetFullPath(file));
            }
         
            return xmlReader;
        }

        /// <summary>
        /// Rebuilds every static dictionary from the files in the Platform folder. Fresh
        /// dictionaries are assigned first, so the lazy caches of GetConfigItems, GetChipInfo and
        /// GetChipTimingInfo are discarded as well.
        /// </summary>
        public static void RefreshDictionaries()
        {
            chip_file_dict = new Dictionary<string, string>();//需要清有些文件路径没有重新更新，所以这里需要首先清空字典      
            chip_config_item_dict = new Dictionary<string, List<ConfigItem>>();
            default_config_dict = new Dictionary<string, string>();
            chip_info_dict = new Dictionary<string, string[]>();
            chip_timing_dict = new Dictionary<string, Dictionary<int, string[]>>();
            chip_name_dict = new Dictionary<string, List<string>>();
            peripheral_dict = new Dictionary<string, Dictionary<string, List<Peripheral>>>();
            // Throws if the Platform folder is missing. The static constructor calls this method,
            // so that would fail the type's initialization.
            // In name order, as Windows lists them: the first chip of a project type is the default
            // of a new project (GetUsefulChips), and Mono gives the directory's own order.
            string[] files = Directory.GetFiles(platform);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            foreach (var file in files)
            {
                // Kept for the product check below: only .jml files take their chip name from the
                // product element.
                string extension = Path.GetExtension(file);

                // Failures are handled per file: an exception shows a stack trace, is logged, and
                // the loop continues with the next file, while whatever this file had already
                // added to the dictionaries stays.
                try
                {
                    XmlReader xmlReader = GetXmlReader(Path.GetFullPath(file));

                    if (xmlReader != null)
                    {
                        // For .xml files the chip name is the file name without extension, e.g.
                        // "X1.xml" gives "X1"; a .jml file replaces it with the product name
                        // attribute, which must come before the chip element to take effect.
                        string filename = Path.GetFileNameWithoutExtension(file);
                        while (xmlReader.Read())
                        {
                            if (xmlReader.Name == "product" && xmlReader.IsStartElement() && extension == ".jml")
                            {                                
                                filename = xmlReader.GetAttribute("name");                                
                            }
                            if (xmlReader.Name == "chip" && xmlReader.IsStartElement())
                            {                           
                                // A missing cansimulate attribute reads as null and so counts as
                                // simulatable; only the literal "0" excludes the chip from every
                                // dictionary filled here.
                                string canSimulate = xmlReader.GetAttribute("cansimulate");
                                if (canSimulate != "0")
                                {
                                    string bit = xmlReader.GetAttribute("bits");
                                    string useful;
                                    // Only bits="32" selects the 32-bit project group; any other
                                    // value, including a missing attribute, puts the chip in the
                                    // other group.
                                    if (bit == "32")
                                    {
                                        useful = "HR32Bit;CPP;ES32Lib";
                                    }
                                    else
                                    {
                                        useful = "EVMERIA;HASM;EVMERIALib";
                                    }
                                    if (chip_name_dict.ContainsKey(useful))
                                    {
                                        chip_name_dict[useful].Add(filename);
                                    }
                                    else
                                    {
                                        List<string> names = new List<string>();
                                        names.Add(filename);
                                        chip_name_dict[useful] = names;
                                    }
                                    // Add throws ArgumentException if two files produce the same
                                    // chip name; the catch below then reports it and skips the
                                    // rest of that file.
                                    chip_file_dict.Add(filename, Path.GetFullPath(file));
                                    string configValue = xmlReader.GetAttribute("defaultcfg");
                                    // First defaultcfg seen for a name wins if a file holds more
                                    // than one chip element.
                                    if (!default_config_dict.ContainsKey(filename))
                                    {
                                        default_config_dict.Add(filename, configValue);
                                    }
                                     
                                }
                            }

                            // ParsePeripherals reads the shared reader forward to the end of the
                            // document, not just to the end of this element, so the outer loop
                            // finishes afterwards; any chip or product element must therefore
                            // appear before the peripherals element.
                            if (xmlReader.Name == "peripherals" && xmlReader.IsStartElement())
                            {
                                Dictionary<string, List<Peripheral>> peripherals = ParsePeripherals(xmlReader);
                                peripheral_dict.Add(filename, peripherals);
                            }
                        }
                        xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
                    }
                }
                catch (Exception ex)
                {
                    // The stack trace is shown to the user and the message plus the file path goes
                    // to the configuration log; the scan does not stop.
                    MessageBox.Show(ex.StackTrace);
                    string exceptionMsg = ex.Message + "The error xml file is : " + file + "\r\n";
                    Utils.LogConfigXML(exceptionMsg);
                }
            }
        }



        /// <summary>
        /// The returned dictionary is the shared static one; a caller that modifies it changes what
        /// every ChipConfig instance sees until the next refresh.
        /// </summary>
        public Dictionary<string, string> ChipFileDict
        {
            get
            {
                return chip_file_dict;
            }
        }

        /// <summary>
        /// Exposes the static type-to-device-number table; changes made through it affect
        /// GetChipTimingInfo for all instances.
        /// </summary>
        public Dictionary<string, int> DeviceIDDict
        {
            get { 
                return device_id_dict;
            }
        }

        public string[] ChipArray
        {
            get
            {
                return chip_array;
            }
        }

        /// <summary>
        /// Returns "" both for an unknown chip and for a known chip whose file had no defaultcfg
        /// attribute, so callers cannot tell the two apart.
        /// </summary>
        public string GetDefaultConfig(String chip)
        {

            if (default_config_dict.ContainsKey(chip))
            {
                if (default_config_dict[chip] == null)
                {
                    return "";
                }
                return default_config_dict[chip];
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the cached list when present; otherwise parses the chip file. Each configbit or
        /// enterbyte inside box, byte and config elements becomes one ConfigItem carrying the box,
        /// byte and bit attributes together.
        /// </summary>
        public List<ConfigItem> GetConfigItems(String chip)
        {
            if (chip_config_item_dict.ContainsKey(chip))
            {                
                return chip_config_item_dict[chip];
            }
            else
            {
                List<ConfigItem> configItems = new List<ConfigItem>();       
                // Any exception, including KeyNotFoundException for a chip absent from
                // chip_file_dict, is swallowed: the method returns what it collected so far and
                // does not cache it, so the next call parses again.
                try
                {
                    XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
                    if (xmlReader != null)
                    {
                        while (xmlReader.Read())
                        {
                            if (xmlReader.Name == "chip" && xmlReader.IsStartElement())
                            { 
                                string noConfig = xmlReader.GetAttribute("noconfig");
                                // A chip marked noconfig="true" contributes one ConfigItem whose
                                // fourteen arguments are all null, ahead of any config items the
                                // file may still contain.
                                if (noConfig != null && noConfig == "true")
                                {
                                    ConfigItem configItem = new ConfigItem(null, null, null, null, null, null, null, null, null, null, null, null, null, null);
                                    configItems.Add(configItem);
                                }
                            }

                            if (xmlReader.Name == "config" && xmlReader.IsStartElement())
                            {
                                string configValue = xmlReader.GetAttribute("defaultcfg");
                                string type = xmlReader.GetAttribute("type");

                                // Config sections of type HR10M are skipped entirely, so none of
                                // their bits appear in the result.
                                if (type != "HR10M")//从xml读取地址
                                {
                                    // ReadSubtree limits each nested loop to the current element,
                                    // so the byte, box and bit loops stop at their own end tags
                                    // and the outer reader resumes after them.
                                    XmlReader config = xmlReader.ReadSubtree();//获取配置项中的子节点，
                                    while (config.Read())
                                    {
                                        if (config.Name == "byte" && config.IsStartElement())
                                        {
                                            string byteValue = config.GetAttribute("value");//提取PCON对应的值，0x87
                                            XmlReader config4 = config.ReadSubtree();//获取配置项中的子节点
                                            while (config4.Read())
                                            {
                                                if (config4.Name == "box" && config4.IsStartElement())
                                                {
                                                    string configName = config4.GetAttribute("name");//Boot Mode/RST Pin function;Power mode/watch dog
                                                    string configType = config4.GetAttribute("controltype");//选择按钮，0计数器，1文本，2数字等等，默认的已经提取
                                                    XmlReader config5 = config4.ReadSubtree();//读取复选框里面的内容
                                                    while (config5.Read())
                                                    {
                                                        if ((config5.Name == "configbit" || config5.Name == "enterbyte") && config5.IsStartElement())
                                                        {
                                                            string bitName = config5.GetAttribute("name");
                                                            string bitType = config5.GetAttribute("type");
                                                            string bitDefault = config5.GetAttribute("default");
                                                            string bitOffset = config5.GetAttribute("offset");
                                                            string bitValueLen = config5.GetAttribute("valuelen");
                                                            string bitValueValueList = config5.GetAttribute("valuelist");
                                                            string bitValueTextList = config5.GetAttribute("textlist");
                                                            string bitValueByteIndex = config5.GetAttribute("byteindex");
                                                            string bitValueValueMin = config5.GetAttribute("valuemin");
                                                            string bitValueValueMax = config5.GetAttribute("valuemax");
                                                            string bitNote = config5.GetAttribute("note");

                                                            // The last two arguments are note and then
                                                            // byteindex, which is not the order the attributes
                                                            // are read above; a missing attribute arrives as
                                                            // null.
                                                            ConfigItem configItem = new ConfigItem(configName, configType, byteValue, bitName, bitType, bitDefault, bitOffset, bitValueLen, bitValueValueList, bitValueTextList, bitValueValueMin, bitValueValueMax, bitNote, bitValueByteIndex);
                                                            configItems.Add(configItem);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
                    }
                    // Reached only when no exception occurred; a chip whose file could not be
                    // opened (reader null) is cached with an empty list.
                    chip_config_item_dict[chip] = configItems;
                }
                catch
                {

                }
                return configItems;
            }
        }

        /// <summary>
        /// Reads only the first chip element of the file, then caches the array. The call is not
        /// guarded: an unknown chip throws KeyNotFoundException and XML errors propagate to the
        /// caller.
        /// </summary>
        public string[] GetChipInfo(String chip)
        {
            if (chip_info_dict.ContainsKey(chip))
            {
               return chip_info_dict[chip];
            }
            else
            {
                // If the file has no chip element the entries stay null rather than "", and that
                // array is cached as is.
                string[] getChipInfo = new string[45];
                XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
                if (xmlReader != null)
                {
                    while (xmlReader.Read())
                    {
                        if (xmlReader.Name == "chip" && xmlReader.IsStartElement())
                        {
                            for (int i = 0; i < chip_attrs.Length; ++i)
                            {
                                string attr = xmlReader.GetAttribute(chip_attrs[i]);
                                if(attr == null){
                                    getChipInfo[i] = "";
                                }else{
                                    getChipInfo[i] = attr;
                                }
                            }
                            // Stopping here means a later chip element in the same file is never
                            // consulted.
                            break;
                        }
                    }                    
                    xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
                }
                chip_info_dict[chip] = getChipInfo;
                return getChipInfo;
            }

        }

        /// <summary>
        /// Collects every timing element into a dictionary keyed by device number. For example
        /// type="GDB" with name="t.bin" gives key 0x601 and a path ending in Times\GDB\t.bin at
        /// index 0; a missing type counts as "ICD", key 0x200.
        /// </summary>
        public Dictionary<int, string[]> GetChipTimingInfo(String chip)
        {
            if (chip_timing_dict.ContainsKey(chip))
            {
                return chip_timing_dict[chip];
            }
            else
            {
                Dictionary<int, string[]> timingInfo = new Dictionary<int, string[]>();
                try
                {
                    XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
                    if (xmlReader != null)
                    {
                        while (xmlReader.Read())
                        {
                            if (xmlReader.Name == "timing" && xmlReader.IsStartElement())
                            {
                                string type = xmlReader.GetAttribute("type");
                                if (type == null)
                                {
                                    type = "ICD";
                                }

                                string[] timingAttr = new string[6];//键是设备号，值是string数组，数组中取出来的是上面定义的timing_attrs的值
                                string tim = xmlReader.GetAttribute("name");
                                // An empty name keeps index 0 empty instead of producing a path to
                                // the bare type folder.
                                if (tim == "")
                                {
                                    timingAttr[0] = "";
                                }
                                else
                                {
                                    timingAttr[0] = Path.GetFullPath(times) + type + "\\" + tim;
                                }
                                for (int i = 1; i < timing_attrs.Length; ++i)
                                {
                                    string attr = xmlReader.GetAttribute(timing_attrs[i]);
                                    if (attr == null)
                                    {
                                        timingAttr[i] = "";
                                    }
                                    else
                                    {
                                        timingAttr[i] = attr;
                                    }
                                }

                                // A type not listed in device_id_dict throws KeyNotFoundException
                                // here, which the catch below rewraps with the chip name; when two
                                // timing elements map to the same device number, the first one is
                                // kept.
                                if (!timingInfo.ContainsKey(device_id_dict[type]))
                                {
                                    timingInfo.Add(device_id_dict[type], timingAttr);
                                }

                            }
                        }
                        xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
                    }
                }
                catch (Exception ex)
                {
                    // Wraps any failure, including an unknown chip, in a new Exception whose
                    // message names the chip; nothing is cached in that case.
                    throw new Exception(String.Format("{0}芯片配置文件错误：{1}", chip, ex.Message));
                }
                // Cached only after a successful parse, so later calls return this same dictionary
                // object.
                chip_timing_dict[chip] = timingInfo;
                return timingInfo;
            }
        }

        /// <summary>
        /// Not cached; each call reopens the file. If several pswbits elements exist, the value,
        /// stack and underflow attributes of the last one win while the pswbit entries of all of
        /// them accumulate.
        /// </summary>
        public PSW GetPSW(string chip)
        {
            List<string[]> pswBitInfo = new List<string[]>();

            // Start as empty strings so a file without pswbits yields empty values; a pswbits
            // element lacking an attribute yields null for it instead.
            string psw = String.Empty;
            string stack = String.Empty;
            string underflow = String.Empty;

            XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
            if (xmlReader != null)
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "pswbits" && xmlReader.IsStartElement())
                    {
                        psw = xmlReader.GetAttribute("value");
                        stack = xmlReader.GetAttribute("stack");
                        underflow = xmlReader.GetAttribute("underflow");
                        XmlReader pswReader = xmlReader.ReadSubtree();
                        while (pswReader.Read())
                        {
                            if (pswReader.Name == "pswbit" && pswReader.IsStartElement())
                            {
                                string name = pswReader.GetAttribute("name");
                                string offset = pswReader.GetAttribute("offset");
                                // Each entry is {name, offset}, in file order.
                                pswBitInfo.Add(new string []{name,offset});
                            }
                        }
                    }
                }
                xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
            }
            PSW thePSW = new PSW(psw, stack, pswBitInfo,underflow);
            return thePSW;
        }

        /// <summary>
        /// Gathers all segmentbit entries under any segment element, in file order, rescanning the
        /// file on every call.
        /// </summary>
        public List<string[]> GetSegment(string chip)
        {
            List<string[]> segments = new List<string[]>();
            XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
            if (xmlReader != null)
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "segment" && xmlReader.IsStartElement())
                    {
                        XmlReader tempReader = xmlReader.ReadSubtree();
                        while (tempReader.Read())
                        {
                            if (tempReader.Name == "segmentbit" && tempReader.IsStartElement())
                            {
                                string address = tempReader.GetAttribute("address");
                                string realBit = tempReader.GetAttribute("realbit");
                                string offset = tempReader.GetAttribute("offset");

                                // Array order is {address, offset, realbit}, which differs from
                                // the order the attributes are read; callers index it by that
                                // position.
                                segments.Add(new string[] { address, offset, realBit });
                            }
                        }
                    }
                }
                xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
            }
            return segments;
        }

        /// <summary>
        /// Same walk as GetSegment but over section and sectionbit elements, with entries laid out
        /// {address, offset, realbit}.
        /// </summary>
        public List<string[]> GetSection(string chip)
        {
            List<string[]> sections = new List<string[]>();
            XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
            if (xmlReader != null)
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "section" && xmlReader.IsStartElement())
                    {
                        XmlReader tempReader = xmlReader.ReadSubtree();
                        while (tempReader.Read())
                        {
                            if (tempReader.Name == "sectionbit" && tempReader.IsStartElement())
                            {
                                string address = tempReader.GetAttribute("address");
                                string realBit = tempReader.GetAttribute("realbit");
                                string offset = tempReader.GetAttribute("offset");

                                sections.Add(new string[] { address, offset, realBit });
                            }
                        }
                    }
                }
                xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
            }
            return sections;
        }

        /// <summary>
        /// Index 21 is sramsize and indexes 0 to 2 are romsize, ramsize and pins, per chip_attrs.
        /// When sramsize is set it replaces ramsize in the text, e.g. romsize 4096, ramsize 256,
        /// sramsize 512, pins 20 gives "RomSize: 4096 words; RamSize: 512 bytes; Pins: 20".
        /// </summary>
        public string GetChipSizeInfo(String chip)
        {
            string chipSizeInfo;
            string[] chipInfo = GetChipInfo(chip);
            if (chipInfo[21] == "")
            {
                chipSizeInfo = String.Format("RomSize: {0} words; RamSize: {1} bytes; Pins: {2}", chipInfo[0], chipInfo[1], chipInfo[2]);
            }
            else
            {
                chipSizeInfo = String.Format("RomSize: {0} words; RamSize: {1} bytes; Pins: {2}", chipInfo[0], chipInfo[21], chipInfo[2]);
            }
            return chipSizeInfo;
        }

        /// <summary>
        /// Returns the name attribute of the first device element split on ';', e.g. "ICD;GDB"
        /// gives {"ICD", "GDB"}; without a device element the result is an empty array. The element
        /// must carry a name attribute, since Split is called on it directly.
        /// </summary>
        public string[] GetChipDeviceInfo(string chip)
        {
            string[] devInfo = new string[0];
            XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
            if (xmlReader != null)
            {
                while (xmlReader.Read())
                {
                        if(xmlReader.Name ==   "device"  && xmlReader.IsStartElement()){                            
                            string name = xmlReader.GetAttribute("name");
                            devInfo = name.Split(';');
                            break;    
                        }
                }
                xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
            }
            return devInfo;
        }


        /// <summary>
        /// Parses the value attribute of the first device element as ';'-separated hexadecimal
        /// numbers; Convert.ToInt32 with base 16 accepts an optional 0x prefix, so "0x200;0x603"
        /// gives [512, 1539].
        /// </summary>
        public List<int> GetChipDeviceInfoInt(string chip)
        {
            List<int> devInfo = new List<int>();
            XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
            if (xmlReader != null)
            {
                while (xmlReader.Read())
                {
                        if(xmlReader.Name ==   "device"  && xmlReader.IsStartElement()){                            
                            string val = xmlReader.GetAttribute("value");
                            string[] devInfoStr = val.Split(';');
                            foreach (string str in devInfoStr)
                            {
                                devInfo.Add(Convert.ToInt32(str, 16));
                            }
                            break;    
                        }
                }
                xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
            }
            return devInfo;
        }

        /*
         * 返回属性受限的寄存器信息。
         * Return: List<Tuple<address, length>>
         */
        public List<Tuple<int, int>> GetSFRInfo(String chip)
        {
            XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
            List<int> regAddrs = new List<int>();
            if (xmlReader != null)
            {
                while (xmlReader.Read())
                {

                   if(xmlReader.Name ==  "registers"  && xmlReader.IsStartElement()){

                        string type = xmlReader.GetAttribute("type");
                        // continue only moves the outer reader one node on; the csr element's reg
                        // children are then visited by the outer loop, which ignores them because
                        // it only reacts to registers elements.
                        if(type != null && type == "csr"){ //skip csr registers
                            continue;
                        }

                        XmlReader tempReader = xmlReader.ReadSubtree();
                        while (tempReader.Read())
                        {
                            if(tempReader.Name == "reg" && tempReader.IsStartElement()){
                                string address = tempReader.GetAttribute("address");
                                string real_address = tempReader.GetAttribute("real_address");
                                if(real_address != null && real_address != ""){
                                    // Both attributes are read as hexadecimal, so "0x80" and "80"
                                    // both give 128.
                                    regAddrs.Add(Convert.ToInt32(real_address, 16));
                                }else{
                                    regAddrs.Add(Convert.ToInt32(address, 16));
                                }

                            }

                        }
                    }

                }
                xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
            }

            List<Tuple<int, int>> res = new List<Tuple<int, int>>();
            // A single register forms a range of length 1; with no registers the result list is
            // empty.
            if (regAddrs.Count == 1)
            {
                Tuple<int, int> t = new Tuple<int, int>(regAddrs[0], 1);
                res.Add(t);
            }
            else if (regAddrs.Count > 1)
            {
                // Sorting makes neighbouring addresses adjacent so gaps can be measured pairwise;
                // duplicates give a difference of 0 and stay in the same range.
                regAddrs.Sort();

                //当相邻寄存器差超过255时就增加一个限制空间范围
                int start = 0;
                for (int i = 1; i < regAddrs.Count; ++i)
                {
                    // A gap larger than 0xff closes the current range. Example: 0x80, 0x81, 0x200
                    // gives a gap of 0x17F after 0x81, so the ranges are (0x80, 2) and (0x200, 1).
                    if (regAddrs[i] - regAddrs[i - 1] > 0xff)
                    {
                        Tuple<int, int> t = new Tuple<int, int>(regAddrs[start], regAddrs[i - 1] - regAddrs[start] + 1);
                        res.Add(t);
                        start = i;
                    }
                }
                // The final open range always ends at the largest address, so every address falls
                // inside exactly one returned tuple.
                Tuple<int, int> tt = new Tuple<int, int>(regAddrs[start], regAddrs[regAddrs.Count - 1] - regAddrs[start] + 1);
                res.Add(tt);
            }

            return res;
        }

        //返回csr reg名字到地址的映射
        public Dictionary<string, int> GetCSRInfo(String chip)
        {
            XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
            Dictionary<string, int> saftRegs = new Dictionary<string, int>();
            if (xmlReader != null)
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "registers" && xmlReader.IsStartElement())
                    {
                        string type = xmlReader.GetAttribute("type");
                        if (type != null && type == "csr")
                        {  // only handle csr registers
                            XmlReader tempReader = xmlReader.ReadSubtree();
                            while (tempReader.Read())
                            {
                                if (tempReader.Name == "reg" && tempReader.IsStartElement())
                                {
                                    string name = tempReader.GetAttribute("name");
                                    string address = tempReader.GetAttribute("address");
                                    string real_address = tempReader.GetAttribute("real_address");
                                    int parsed;
                                    if (real_address != null && real_address != "")
                                    {
                                        // Substring(2) drops the first two characters before
                                        // parsing as hex, so the attribute must start with a
                                        // two-character prefix such as "0x": "0x300" gives 768,
                                        // while a bare "300" would parse as 0.
                                        parsed = int.Parse(real_address.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                    }
                                    else
                                    {
                                        parsed = int.Parse(address.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                    }
                                    // When a name repeats, the first address seen is kept.
                                    if (!saftRegs.ContainsKey(name))
                                    {
                                       saftRegs.Add(name,parsed);
                                    }

                                }
                            }
                        }
                    }
                }
                xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
            }

            return saftRegs;
        }



        /// <summary>
        /// Starts from default(IAP) and fills it from the iap element; when several exist, each
        /// later one overwrites the values of the earlier. Without any iap element the default
        /// value is returned unchanged.
        /// </summary>
        public IAP GetIapInfo(String chip)
        {
            IAP iap = default(IAP);
            XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
            if (xmlReader != null)
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "iap" && xmlReader.IsStartElement())
                    {
                        string name = xmlReader.GetAttribute("name");
                        string init = xmlReader.GetAttribute("iap_init");
                        string erase = xmlReader.GetAttribute("iap_erase");
                        string erase_selector = xmlReader.GetAttribute("iap_erase_selector");
                        string program_page = xmlReader.GetAttribute("iap_program_page");
                        string uninit = xmlReader.GetAttribute("iap_uninit");
                        string verify = xmlReader.GetAttribute("iap_verify");
                        string size = xmlReader.GetAttribute("iap_size");
                        string page = xmlReader.GetAttribute("iap_page");
                        string soft_break = xmlReader.GetAttribute("soft_break");
                        // An empty name leaves the name field at its default; otherwise it becomes
                        // a path under the iap folder.
                        if (name != "")
                        {
                            iap.name = iaps + name;
                        }
                        // All numeric attributes are hexadecimal; Convert.ToUInt32 returns 0 for a
                        // missing (null) attribute and throws FormatException for text that is not
                        // hex, which propagates to the caller.
                        iap.init = Convert.ToUInt32(init, 16);
                        iap.erase = Convert.ToUInt32(erase, 16);
                        iap.erase_selector = Convert.ToUInt32(erase_selector, 16);
                        iap.program_page = Convert.ToUInt32(program_page, 16);
                        iap.uninit = Convert.ToUInt32(uninit, 16);
                        iap.verify = Convert.ToUInt32(verify, 16);
                        iap.size = Convert.ToUInt32(size, 16);
                        iap.page = Convert.ToUInt32(page, 16);

                    }
                }
                xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
            }
            return iap;
        }

        /// <summary>
        /// Returns the name attribute of the first startup element: "" when there is none, null
        /// when the element lacks the attribute.
        /// </summary>
        public string GetStartupFile(String chip)
        {
            string name_str = "";
            XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
            if (xmlReader != null)
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "startup" && xmlReader.IsStartElement())
                    {
                        name_str = xmlReader.GetAttribute("name");
                        break;
                    }
                }
                xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
            }
            return name_str;
        }

        /// <summary>
        /// Same pattern as GetStartupFile for the first isptiming element.
        /// </summary>
        public string GetISPTiming(String chip)
        {
            string name_str = "";
            XmlReader xmlReader = GetXmlReader(chip_file_dict[chip]);
            if (xmlReader != null)
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "isptiming" && xmlReader.IsStartElement())
                    {
                        name_str = xmlReader.GetAttribute("name");
                        break;
                    }
                }
                xmlReader.Close();//需要关闭，因为只读模式下在关闭前只能创建并读取数据到一个XmlReader实例，这样可以多次调用这个函数依次解析多个文件
            }
            return name_str;
        }

        /*
         * 分析外设xml，提取信息到Dictionary<string,List<Peripheral>>中。
         */
        public static Dictionary<string, List<Peripheral>> ParsePeripherals(XmlReader peripherals_reader)
        {
            Dictionary<string, List<Peripheral>> peripheralsDict = new Dictionary<string, List<Peripheral>>();
            while (peripherals_reader.Read())
            {
                if (peripherals_reader.Name == "peripheral" && peripherals_reader.IsStartElement())
                {
                    string theDerivedfrom = peripherals_reader.GetAttribute("derivedFrom");
                    if (theDerivedfrom == null || theDerivedfrom == "")
                    {
                        Peripheral peripheral = new Peripheral();

                        // Each nested ReadSubtree confines the inner loop to one element, letting
                        // the same child names (name, size, access, description) be handled
                        // differently at each level.
                        XmlReader peripheral_reader = peripherals_reader.ReadSubtree();
                        while (peripheral_reader.Read())
                        {
                            if (peripheral_reader.Name == "name" && peripheral_reader.IsStartElement())
                            {
                                peripheral.Name = peripheral_reader.ReadElementContentAsString();
                            }
                            else if (peripheral_reader.Name == "description" && peripheral_reader.IsStartElement())
                            {
                                peripheral.Description = peripheral_reader.ReadElementContentAsString();
                            }
                            else if (peripheral_reader.Name == "groupName" && peripheral_reader.IsStartElement())
                            {
                                peripheral.GroupName = peripheral_reader.ReadElementContentAsString();
                            }
                            else if (peripheral_reader.Name == "baseAddress" && peripheral_reader.IsStartElement())
                            {
                                string baseAddrStr = peripheral_reader.ReadElementContentAsString();
                                // Base address is hexadecimal, while size on the next branch is
                                // read as a decimal integer.
                                peripheral.BaseAddr = Convert.ToUInt32(baseAddrStr, 16);
                            }
                            else if (peripheral_reader.Name == "size" && peripheral_reader.IsStartElement())
                            {
                                peripheral.Size = peripheral_reader.ReadElementContentAsInt();
                            }
                            else if (peripheral_reader.Name == "access" && peripheral_reader.IsStartElement())
                            {
                                // Access becomes a bit mask: read sets bit 0 and write sets bit 1,
                                // so "read-write" gives 3, "read-only" 1, "write-only" 2, and any
                                // other text 0. Registers and fields below use the same encoding.
                                string access = peripheral_reader.ReadElementContentAsString();
                                peripheral.Access = 0;
                                if (access.Contains("read"))
                                {
                                    peripheral.Access |= 1;
                                }
                                if (access.Contains("write"))
                                {
                                    peripheral.Access |= 2;
                                }
                            }
                            else if (peripheral_reader.Name == "addressBlock" && peripheral_reader.IsStartElement())
                            {
                                AddressBlock addrBlock = new AddressBlock();
                                XmlReader addrBlock_reader = peripheral_reader.ReadSubtree();
                                while (addrBlock_reader.Read())
                                {
                                    if (addrBlock_reader.Name == "offset" && addrBlock_reader.IsStartElement())
                                    {
                                        // Inside addressBlock, offset is decimal but size is
                                        // hexadecimal, e.g. size "400" gives 1024.
                                        addrBlock.Offset = addrBlock_reader.ReadElementContentAsInt();
                                    }
                                    else if (addrBlock_reader.Name == "size" && addrBlock_reader.IsStartElement())
                                    {
                                        string sizeStr = addrBlock_reader.ReadElementContentAsString();
                                        addrBlock.Size = Convert.ToInt32(sizeStr, 16);
                                    }
                                    else if (addrBlock_reader.Name == "usage" && addrBlock_reader.IsStartElement())
                                    {
                                        addrBlock.Usage = addrBlock_reader.ReadElementContentAsString();
                                    }
                                }
                                peripheral.AddrBlock = addrBlock;
                            }
                            else if (peripheral_reader.Name == "interrupt" && peripheral_reader.IsStartElement())
                            {
                                Interrupt interrupt = new Interrupt();
                                XmlReader interrupt_reader = peripheral_reader.ReadSubtree();
                                while (interrupt_reader.Read())
                                {
                                    if (interrupt_reader.Name == "name" && interrupt_reader.IsStartElement())
                                    {
                                        interrupt.Name = interrupt_reader.ReadElementContentAsString();
                                    }
                                    else if (interrupt_reader.Name == "value" && interrupt_reader.IsStartElement())
                                    {
                                        interrupt.Value = interrupt_reader.ReadElementContentAsInt();
                                    }
                                }
                                peripheral.Interrupt = interrupt;
                            }
                            else if (peripheral_reader.Name == "registers" && peripheral_reader.IsStartElement())
                            {
                                List<Register> registers = new List<Register>();

                                XmlReader register_reader = peripheral_reader.ReadSubtree();
                                while (register_reader.Read())
                                {
                                    if (register_reader.Name == "register" && register_reader.IsStartElement())
                                    {
                                        Register register = new Register();

                                        XmlReader reg_reader = register_reader.ReadSubtree();
                                        while (reg_reader.Read())
                                        {
                                            if (reg_reader.Name == "name" && reg_reader.IsStartElement())
                                            {
                                                register.Name = reg_reader.ReadElementContentAsString();
                                            }
                                            else if (reg_reader.Name == "description" && reg_reader.IsStartElement())
                                            {
                                                register.Description = reg_reader.ReadElementContentAsString();
                                            }
                                            else if (reg_reader.Name == "addressOffset" && reg_reader.IsStartElement())
                                            {
                                                string offsetStr = reg_reader.ReadElementContentAsString();
                                                register.Offset = Convert.ToInt32(offsetStr, 16);
                                            }
                                            else if (reg_reader.Name == "size" && reg_reader.IsStartElement())
                                            {
                                                register.Size = reg_reader.ReadElementContentAsInt();
                                            }
                                            else if (reg_reader.Name == "access" && reg_reader.IsStartElement())
                                            {
                                                string access = reg_reader.ReadElementContentAsString();
                                                register.Access = 0;
                                                if (access.Contains("read"))
                                                {
                                                    register.Access |= 1;
                                                }
                                                if (access.Contains("write"))
                                                {
                                                    register.Access |= 2;
                                                }
                                            }
                                            else if (reg_reader.Name == "resetValue" && reg_reader.IsStartElement())
                                            {
                                                // An empty or non-hex resetValue falls back to 0
                                                // rather than aborting the whole parse.
                                                string resetVal = reg_reader.ReadElementContentAsString();// NOTE: maybe resetValue = "", so below try catch block is needed
                                                try
                                                {
                                                    register.ResetValue = Convert.ToInt32(resetVal, 16);
                                                }
                                                catch
                                                {
                                                    register.ResetValue = 0;
                                                }
                                            }
                                            else if (reg_reader.Name == "resetMask" && reg_reader.IsStartElement())
                                            {
                                                string resetMask = reg_reader.ReadElementContentAsString();
                                                // An empty resetMask means all 32 bits set, stored
                                                // as -1 in the int field.
                                                if (resetMask == "")
                                                {
                                                    register.ResetMask = unchecked((int)0xffffffff);//默认为0xffffffff
                                                }
                                                else
                                                {
                                                    register.ResetMask = Convert.ToInt32(resetMask, 16);
                                                }
                                            }
                                            else if (reg_reader.Name == "fields" && reg_reader.IsStartElement())
                                            {
                                                List<RegisterField> fields = new List<RegisterField>();

                                                XmlReader field_reader = reg_reader.ReadSubtree();
                                                while (field_reader.Read())
                                                {
                                                    if (field_reader.Name == "field" && field_reader.IsStartElement())
                                                    {
                                                        RegisterField field = new RegisterField();

                                                        XmlReader fld_reader = field_reader.ReadSubtree();
                                                        while (fld_reader.Read())
                                                        {
                                                            if (fld_reader.Name == "name" && fld_reader.IsStartElement())
                                                            {
                                                                field.Name = fld_reader.ReadElementContentAsString();
                                                            }
                                                            else if (fld_reader.Name == "description" && fld_reader.IsStartElement())
                                                            {
                                                                field.Description = fld_reader.ReadElementContentAsString();
                                                            }
                                                            else if (fld_reader.Name == "bitRange" && fld_reader.IsStartElement())
                                                            {
                                                                string bitRange = fld_reader.ReadElementContentAsString();
                                                                // A range such as "[7:4]" becomes "7:4", giving
                                                                // offset 4 and length 7 - 4 + 1 = 4; the text must
                                                                // be bracketed with the high bit first.
                                                                bitRange = bitRange.Substring(1, bitRange.Length - 2);//remove '[' and ']'
                                                                string[] nums = bitRange.Split(':');
                                                                field.Offset = Convert.ToInt32(nums[1]);
                                                                field.Length = Convert.ToInt32(nums[0]) - field.Offset + 1;
                                                            }
                                                            else if (fld_reader.Name == "bitOffset" && fld_reader.IsStartElement())
                                                            {
                                                                // bitOffset and bitWidth set the same two fields as
                                                                // bitRange, as decimal numbers, so whichever appears
                                                                // later in the field wins.
                                                                field.Offset = Convert.ToInt32(fld_reader.ReadElementContentAsString());
                                                            }
                                                            else if (fld_reader.Name == "bitWidth" && fld_reader.IsStartElement())
                                                            {
                                                                field.Length = Convert.ToInt32(fld_reader.ReadElementContentAsString());
                                                            }
                                                            else if (fld_reader.Name == "access" && fld_reader.IsStartElement())
                                                            {
                                                                string access = fld_reader.ReadElementContentAsString();
                                                                field.Access = 0;
                                                                if (access.Contains("read"))
                                                                {
                                                                    field.Access |= 1;
                                                                }
                                                                if (access.Contains("write"))
                                                                {
                                                                    field.Access |= 2;
                                                                }
                                                            }
                                                            else if (fld_reader.Name == "enumeratedValues" && fld_reader.IsStartElement())
                                                            {
                                                                List<EnumeratedValue> evs = new List<EnumeratedValue>();

                                                                XmlReader ev_reader = fld_reader.ReadSubtree();
                                                                while (ev_reader.Read())
                                                                {
                                                                    if (ev_reader.Name == "enumeratedValue" && ev_reader.IsStartElement())
                                                                    {
                                                                        EnumeratedValue ev = new EnumeratedValue();

                                                                        XmlReader e_reader = ev_reader.ReadSubtree();
                                                                        while (e_reader.Read())
                                                                        {
                                                                            if (e_reader.Name == "name" && e_reader.IsStartElement())
                                                                            {
                                                                                ev.Name = e_reader.ReadElementContentAsString();
                                                                            }
                                                                            else if (e_reader.Name == "description" && e_reader.IsStartElement())
                                                                            {
                                                                                ev.Description = e_reader.ReadElementContentAsString();
                                                                            }
                                                                            else if (e_reader.Name == "value" && e_reader.IsStartElement())
                                                                            {
                                                                                ev.Value = e_reader.ReadElementContentAsInt();
                                                                            }
                                                                        }
                                                                        evs.Add(ev);
                                                                    }
                                                                }
                                                                field.EnumValues = evs;
                                                            }
                                                        }
                                                        fields.Add(field);
                                                    }
                                                }
                                                register.Fields = fields;
                                            }
                                        }
                                        registers.Add(register);
                                    }
                                }
                                peripheral.Registers = registers;
                            }
                        }
                        // Peripherals sharing a groupName are appended in file order to one list.
                        if (peripheralsDict.ContainsKey(peripheral.GroupName))
                        {
                            peripheralsDict[peripheral.GroupName].Add(peripheral);
                        }
                        else
                        {
                            List<Peripheral> peripherals = new List<Peripheral>();
                            peripherals.Add(peripheral);
                            peripheralsDict[peripheral.GroupName] = peripherals;
                        }
                    }
                    else
                    {
                        // If no earlier peripheral matches derivedFrom, this fresh Peripheral is
                        // the one adjusted and added.
                        Peripheral peripheral = new Peripheral();
                        //find the derived
                        foreach (KeyValuePair<string, List<Peripheral>> pair in peripheralsDict)
                        {
                            Peripheral pa = pair.Value.FirstOrDefault(p => p.Name == theDerivedfrom);
                            if (pa != null)
                            {
                                peripheral = pa.Clone() as Peripheral;
                                break;
                            }
                        }
                        //修正address与interrupt
                        XmlReader peripheral_reader = peripherals_reader.ReadSubtree();
                        while (peripheral_reader.Read())
                        {
                            if (peripheral_reader.Name == "name" && peripheral_reader.IsStartElement())
                            {
                                peripheral.Name = peripheral_reader.ReadElementContentAsString();
                            }
                            else if (peripheral_reader.Name == "baseAddress" && peripheral_reader.IsStartElement())
                            {
                                string baseAddrStr = peripheral_reader.ReadElementContentAsString();
                                peripheral.BaseAddr = Convert.ToUInt32(baseAddrStr, 16);
                            }
                            else if (peripheral_reader.Name == "interrupt" && peripheral_reader.IsStartElement())
                            {
                                XmlReader interrupt_reader = peripheral_reader.ReadSubtree();
                                while (interrupt_reader.Read())
                                {
                                    if (interrupt_reader.Name == "name" && interrupt_reader.IsStartElement())
                                    {
                                        peripheral.Interrupt.Name = interrupt_reader.ReadElementContentAsString();
                                    }
                                    else if (interrupt_reader.Name == "value" && interrupt_reader.IsStartElement())
                                    {
                                        peripheral.Interrupt.Value = interrupt_reader.ReadElementContentAsInt();
                                    }
                                }
                            }
                        }
                        // The derived peripheral joins the list of the group it inherited, which
                        // already exists because its base was added there.
                        peripheralsDict[peripheral.GroupName].Add(peripheral);
                    }
                }
            }
            return peripheralsDict;
        }

        /// <summary>
        /// Returns null, not an empty dictionary, for a chip whose file had no peripherals element
        /// or that was not loaded by RefreshDictionaries.
        /// </summary>
        public Dictionary<string, List<Peripheral>> GetPeripherals(String chip)
        {
            if (peripheral_dict.ContainsKey(chip))
            {
                return peripheral_dict[chip];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The match is a substring test against the group keys. "EVMERIA" matches
        /// "EVMERIA;HASM;EVMERIALib", but a short string such as "GALVARO" matches both groups, and then
        /// the first group in enumeration order is returned. If nothing matches, the result is an
        /// empty array, never null.
        /// </summary>
        public string[] GetUsefulChips(string projecttype)//根据项目类型返回适合该类型项目的芯片
        {
            // Keys are visited in the dictionary's enumeration order, which decides the winner
            // when projecttype matches more than one key.
            foreach (KeyValuePair<string, List<string>> pair in chip_name_dict)
            {
                if (pair.Key.Contains(projecttype))
                {
                    // A new array is returned, so callers can modify it without touching the
                    // shared list; its first element is the first chip of that group in sorted
                    // file order.
                    return pair.Value.ToArray();
                }
            }
            return new string[]{};
        }

    }
}
