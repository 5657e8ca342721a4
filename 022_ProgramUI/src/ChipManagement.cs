/*
 * Builds an in-memory catalogue of chips from the XML files in the platform folder, keeping only
 * files whose device name contains the loaded module's DeviceType. The constructor scans every
 * file once and fills lookup tables: file path, default config word, reset voltage, and the
 * HR10M/HR50S name pairs. It then pre-loads the basic chip info. Config items, timing and the info
 * arrays are read on first request and cached. PSW and device-name lookups reread the file on
 * every call. The last chosen chip is kept in a small text file between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace ProgramUI
{
    public class ChipManagement
    {
        /// <summary>
        /// Folder the constructor scans; each chip has one XML file here, and the file name without
        /// extension becomes the chip's key in every dictionary below.
        /// </summary>
        private string plateform = Application.StartupPath + "\\Configure\\Platform\\";   //芯片信息文件夹
        /// <summary>
        /// Base folder for timing files; GetChipTimingInfo appends the DeviceType as a subfolder
        /// and then the file name from the chip XML.
        /// </summary>
        private static string times = Application.StartupPath + "\\Configure\\Times\\";        //时序信息文件夹

        /// <summary>
        /// Plain text file holding the name of the last chip; written by SaveLastChip and read by
        /// LoadLastChip.
        /// </summary>
        private string savefilePath = Application.StartupPath + "\\Config.txt";     //保存芯片路径

        /// <summary>
        /// These dictionaries are static, so all instances share them, and each constructor call
        /// replaces them with fresh empty ones. Creating a new ChipManagement therefore discards
        /// every cache built by an earlier instance.
        /// </summary>
        private static Dictionary<string, string> chip_file_dict;   //保存芯片和芯片信息文件
        private static string[] chip_array;     //保存芯片名字的数组
        private static Dictionary<string, string> default_config_dict;    //保存芯片和默认配置字
        /// <summary>
        /// Lazy cache for GetConfigItems; a chip is stored even when its list is empty, so its file
        /// is not parsed again.
        /// </summary>
        private static Dictionary<string, List<ConfigItem>> chip_config_item_dict;   //芯片配置项列表
        private static Dictionary<string, string[]> chip_info_dict;     //芯片型号以及其他信息
        /// <summary>
        /// Lazy cache for GetChipTimingInfo, keyed by chip file name.
        /// </summary>
        private static Dictionary<string, string[]> chip_timing_dict;   //芯片型号对应的时序
        /// <summary>
        /// Filled from a chip file's HR50S element: one HR10M chip name maps to all HR50S names
        /// listed for it.
        /// </summary>
        private static Dictionary<string, string[]> hr10m_to_hr50s_dict;    //hr10M芯片对应的hr50S芯片
        /// <summary>
        /// Reverse of the map above; when several chip files list the same HR50S name, the file
        /// read first keeps the entry.
        /// </summary>
        private static Dictionary<string, string> hr50s_to_hr10m_dict;    //hr50S芯片对应的hr10M芯片

        /// <summary>
        /// Reset voltage per chip as the raw attribute text, or "0" when the chip element has none.
        /// </summary>
        private static Dictionary<string, string> chip_resetVoltage;    //芯片低压复位配置

        /// <summary>
        /// The order here fixes the index of each value in the array returned by GetChipInfo. Index
        /// 14 ("defaultval") is the one entry that defaults to "0xFF" instead of "" when missing,
        /// so inserting or removing names before it shifts that special case.
        /// </summary>
        private static string[] chip_attrs = new string[]{
                                               "romsize",
                                               "ramsize",
                                               "pins",
                                               "bpnum",
                                               "cycleratio",
                                               "stepout",
                                               "compileoption",

                                               //配置和信息字在chip下的信息
                                               "defaultcfgHR10M",
                                               "processor",
                                               "instruction",
                                               "debugbit",
                                               "conditionbks",
                                               "burner",
                                               "eeprom",
                                               "defaultval",
                                               "bits",
                                               "defaultfilter",
                                               "alignval",
                                               "datastack",
                                               "ptrlenth",
                                               "sramsize",
                                               "configaddr",
                                               "configoffset",
                                               "summore",
                                               "encryptbit",
                                               "otp",
                                               "userid",
                                               "extraclear"
                                           };
        /// <summary>
        /// Index 0 ("name") is not copied as-is: GetChipTimingInfo turns it into a full file path.
        /// Indices 1–5 are copied straight into the result, and the six entries match the result
        /// array's fixed size of 6.
        /// </summary>
        private static string[] timing_attrs = new string[]
                                            {
                                                 "name",
                                                  "timingnum",
                                                  "chipnum",
                                                  "timingver",
                                                   "TimingAddress",
                                                   "BurnerExtra"
                                            };

        private ModelDll model_dll;     //模块管理类
        private string currentchip;

        public string CurrentChip    //当前芯片
        {
            get { return currentchip; }
            set { currentchip = value; }
        }

        public Dictionary<string, string> ChipFileDict  //芯片和芯片信息文件
        {
            get { return chip_file_dict; }
        }
        public string[] ChipArray      //保存芯片名字的数组
        {
            get { return chip_array; }
        }


        /// <summary>
        /// Scans the platform folder and fills the shared tables. The loops must finish before
        /// GetChipInfo is called at the end, because that method looks up each chip's path in
        /// chip_file_dict.
        /// </summary>
        public ChipManagement(ModelDll model)
        {
            model_dll = model;
            chip_file_dict = new Dictionary<string, string>();
            chip_config_item_dict = new Dictionary<string, List<ConfigItem>>();
            default_config_dict = new Dictionary<string, string>();
            chip_info_dict = new Dictionary<string, string[]>();
            chip_timing_dict = new Dictionary<string, string[]>();
            chip_resetVoltage = new Dictionary<string, string>();

            hr10m_to_hr50s_dict = new Dictionary<string, string[]>();
            hr50s_to_hr10m_dict = new Dictionary<string, string>();

            List<string> chip_list = new List<string>();

            // Not recursive; the file order is whatever the file system returns, and chip_array
            // and the "first file wins" rules below follow that order.
            string[] chip_xml_files = Directory.GetFiles(plateform);   //读取*.xml文件
            foreach (string path in chip_xml_files)
            {
                string extension = Path.GetExtension(path);
                // Skips every non-XML file and any path containing "index.xml".
                if (extension == ".xml" && !path.Contains("index.xml"))
                {
                    XmlReader xmlReader;
                    xmlReader = XmlReader.Create(Path.GetFullPath(path));
                    while (xmlReader.Read())
                    {
                        if (xmlReader.Name == "device" && xmlReader.IsStartElement())   //芯片列名
                        {
                            string type = xmlReader.GetAttribute("name");   //名字里面包含了DeviceType
                            // The break leaves the read loop, so the rest of this file is ignored
                            // and the chip is not listed; only files whose device name contains
                            // the DeviceType text become chips.
                            if (!type.Contains(model.DeviceType)) //不是对应的芯片信息
                                break;
                            chip_list.Add(Path.GetFileNameWithoutExtension(path));
                            chip_file_dict.Add(Path.GetFileNameWithoutExtension(path), Path.GetFullPath(path));

                        }
                        if (xmlReader.Name == "chip" && xmlReader.IsStartElement())
                        {
                            string default_config;
                            // ICD modules take the default config word from "defaultcfg" and all
                            // others from "defaultcfgHR10M"; the value is null when the attribute
                            // is absent.
                            if (model.DeviceType == "ICD")  //icd的默认配置字
                            {
                                default_config = xmlReader.GetAttribute("defaultcfg");
                            }
                            else
                            {
                                default_config = xmlReader.GetAttribute("defaultcfgHR10M");  //hr10m的默认配置字
                            }
                            // Only the first chip element in a file is stored; a later one does
                            // not overwrite it.
                            if (!default_config_dict.ContainsKey(Path.GetFileNameWithoutExtension(path)))
                                default_config_dict.Add(Path.GetFileNameWithoutExtension(path), default_config);

                            string resetvoltage = xmlReader.GetAttribute("resetvoltage");    //低压复位电压

                            if (!chip_resetVoltage.ContainsKey(Path.GetFileNameWithoutExtension(path)))
                            {
                                string voltage;
                                if (resetvoltage == null)
                                    voltage = "0";
                                else
                                    voltage = resetvoltage;

                                chip_resetVoltage.Add(Path.GetFileNameWithoutExtension(path), voltage);
                            }
                            
                        }
                        if (xmlReader.Name == "HR50S" && xmlReader.IsStartElement()) //填充hr10m和hr50s的匹配字典
                        {
                            // The names attribute is ';'-separated, e.g. "A;B" becomes ["A","B"],
                            // and each name is mapped back to this chip below.
                            string name = xmlReader.GetAttribute("names");
                            string[] hr50s_names = name.Split(';');
                            hr10m_to_hr50s_dict.Add(Path.GetFileNameWithoutExtension(path), hr50s_names);

                            foreach (string key in hr50s_names)
                            {
                                // Dictionary.Add throws on a key that is already present;
                                // swallowing it keeps the mapping from the earlier file, so one
                                // HR50S name resolves to a single HR10M chip.
                                try//因为很多芯片有可能用同一个hr50s的芯片代替
                                {
                                    hr50s_to_hr10m_dict.Add(key, Path.GetFileNameWithoutExtension(path));
                                }
                                catch
                                {
                                    
                                } 
                            }
                        }
                    }
                    xmlReader.Close();
                }



            }
            chip_array = new string[chip_list.Count];
            // chip_array is what ChipArray exposes, in file-scan order.
            chip_list.CopyTo(chip_array); //返回用户选择芯片的下拉框

            // Runs each chip through GetChipInfo once so that later calls come straight from
            // chip_info_dict.
            foreach (string key in chip_list)    //生成芯片信息字典
            {
                string[] chipinfo = GetChipInfo(key);
                chip_info_dict[key] = chipinfo;
            }
            
        }
        #region 获取保存的信息
        /// <summary>
        /// Returns "" for a chip that was not loaded; a loaded chip whose attribute was absent
        /// gives null.
        /// </summary>
        public string GetDefaultConfig(string chip) //对应芯片的默认配置字
        {
            if (default_config_dict.ContainsKey(chip))
                return default_config_dict[chip];
            else
                return "";
        }

        /// <summary>
        /// Unknown chip gives "", while a loaded chip without the attribute gives "0", as set in
        /// the constructor.
        /// </summary>
        public string GetChipVoltage(string chip)   //芯片的低压复位电压
        {
            if (chip_resetVoltage.ContainsKey(chip))
                return chip_resetVoltage[chip];
            else
                return "";
        }
        #endregion

        #region 加载芯片信息相关方法
        /// <summary>
        /// Walks the nesting config[type == DeviceType] &gt; byte &gt; box &gt; configbit/enterbyte
        /// and makes one ConfigItem per innermost element. Each item inherits its box's name and
        /// controltype and its byte's value. The chip must be a key of chip_file_dict, otherwise
        /// the indexer throws KeyNotFoundException. The result is cached, so callers share one list
        /// instance.
        /// </summary>
        public List<ConfigItem> GetConfigItems(string chip)    //芯片对应的配置项
        {
            if (chip_config_item_dict.ContainsKey(chip))
                return chip_config_item_dict[chip];
            List<ConfigItem> config_items = new List<ConfigItem>();

            XmlReader xmlReader;
            xmlReader = XmlReader.Create(chip_file_dict[chip]);
            while (xmlReader.Read())
            {
                if (xmlReader.Name == "config" && xmlReader.IsStartElement())
                {
                    string type = xmlReader.GetAttribute("type");
                    if (type == model_dll.DeviceType)
                    {
                        // ReadSubtree limits each nested reader to the current element's
                        // descendants, so byte and box elements outside the matching config are
                        // never visited.
                        XmlReader config_read = xmlReader.ReadSubtree();
                        while (config_read.Read())
                        {
                            if (config_read.Name == "byte" && config_read.IsStartElement())
                            {
                                string value = config_read.GetAttribute("value");
                                XmlReader byte_info = config_read.ReadSubtree();
                                while (byte_info.Read())
                                {
                                    if (byte_info.Name == "box" && byte_info.IsStartElement())
                                    {
                                        string box = byte_info.GetAttribute("name");
                                        string controltype = byte_info.GetAttribute("controltype");
                                        XmlReader box_info = byte_info.ReadSubtree();

                                        while (box_info.Read())
                                        {
                                            if (box_info.Name == "configbit" || box_info.Name == "enterbyte") //进入仿真的字节配置
                                            {
                                                if (byte_info.IsStartElement())
                                                {
                                                    string box_name = box;
                                                    string  box_controltype = controltype;
                                                    string byte_value = value;
                                                    // Attributes missing on the element come back as
                                                    // null and are stored as null in the item.
                                                    string config_name = box_info.GetAttribute("name");
                                                    string item_type = box_info.GetAttribute("type");
                                                    string default_val = box_info.GetAttribute("default");
                                                    string offset = box_info.GetAttribute("offset");
                                                    string valuelen = box_info.GetAttribute("valuelen");
                                                    string value_list = box_info.GetAttribute("valuelist");
                                                    string text_list = box_info.GetAttribute("textlist");
                                                    string byte_index = box_info.GetAttribute("byteindex");     //保存地址  

                                                    string valuemin = box_info.GetAttribute("valuemin");    //只有type为number是才存在，默认是HEX格式最小值
                                                    string valuemax = box_info.GetAttribute("valuemax");    //只有type为number是才存在， 默认是HEX格式最大值

                                                    string note = box_info.GetAttribute("note");    //提示

                                                    ConfigItem  item = new ConfigItem(box_name, box_controltype, byte_value,
                                                                                                    config_name, item_type,
                                                                                                    default_val, offset, valuelen,
                                                                                                    value_list, text_list,valuemin, valuemax,
                                                                                                    note,byte_index);
                                                    config_items.Add(item);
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
            xmlReader.Close();
            // Cached even when empty, so a chip with no matching config is not parsed again.
            chip_config_item_dict[chip] = config_items;
            return config_items;
        }
        /// <summary>
        /// Returns the values named in chip_attrs, in the same order, read from the first chip
        /// element in the file; absent attributes become "", except defaultval, which becomes
        /// "0xFF". Needs the chip in chip_file_dict.
        /// </summary>
        public string[] GetChipInfo(string chip)   //对应芯片的设置信息
        {
            if (chip_info_dict.ContainsKey(chip))
                return chip_info_dict[chip];
            string[] chipinfo = new string[chip_attrs.Length];


            XmlReader xmlReader;
            xmlReader = XmlReader.Create(chip_file_dict[chip]);
            while (xmlReader.Read())
            {
                if (xmlReader.Name == "chip" && xmlReader.IsStartElement())
                {
                    for (int i = 0; i < chip_attrs.Length; i++)
                    {
                        string value = xmlReader.GetAttribute(chip_attrs[i]);
                        if (value == null)
                        {
                            if (i == 14)    //defaultval
                                chipinfo[i] = "0xFF";
                            else
                                chipinfo[i] = "";
                        }
                        else
                            chipinfo[i] = value;
                    }
                    // Only the first chip element counts; reading stops here.
                    break;
                }
                
            }
            xmlReader.Close();
            chip_info_dict[chip] = chipinfo;
            return chipinfo;
        }
        /// <summary>
        /// Result layout: [0] full timing file path or "", then timingnum, chipnum, timingver,
        /// TimingAddress and BurnerExtra, each "" when missing. There is no break after a match, so
        /// the last timing element whose type equals DeviceType wins.
        /// </summary>
        public string[] GetChipTimingInfo(string chip) //获取芯片对应的时序，烧录器类型和额外信息
        {
            if (chip_timing_dict.ContainsKey(chip))
                return chip_timing_dict[chip];
            string[] timing = new string[6];
            XmlReader xmlReader;
            xmlReader = XmlReader.Create(chip_file_dict[chip]);
            while (xmlReader.Read())
            {
                if (xmlReader.Name == "timing" && xmlReader.IsStartElement())   //时序信息
                {
                    string type = xmlReader.GetAttribute("type");
                    // Timing elements for other module types are skipped.
                    if (type != model_dll.DeviceType)
                        continue;

                    string name = xmlReader.GetAttribute("name");
                    // An empty name gives ""; otherwise, for example, name "t.bin" with DeviceType
                    // "ICD" becomes the full Times folder path followed by "ICD\t.bin".
                    if (name == "")
                        timing[0] = "";
                    else
                        timing[0] = Path.GetFullPath(times) + model_dll.DeviceType + "\\" + name;

                    for (int i = 1; i < timing_attrs.Length; i++)
                    {
                        string value = xmlReader.GetAttribute(timing_attrs[i]);
                        if (value == null)
                            timing[i] = "";
                        else
                            timing[i] = value;
 
                    }

                }

            }
            xmlReader.Close();
            chip_timing_dict[chip] = timing;
            return timing;
        }
        #endregion

        #region 保存上一次加载的芯片
        /// <summary>
        /// File.Create replaces any earlier content, so the file always holds just the latest chip
        /// name. Any I/O error is shown in a message box instead of being thrown.
        /// </summary>
        public void SaveLastChip(string curchip)   //保存当前芯片
        {
            try
            {
                using (FileStream fsWrite = File.Create(savefilePath))
                {
                    // GetBytes does not emit a byte-order mark, so the file contains only the
                    // UTF-8 text of the name.
                    Byte[] info = new UTF8Encoding(true).GetBytes(curchip);
                    fsWrite.Write(info, 0, info.Length);
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message + "\n" + error.Source, "错误");
            }
        }

        /// <summary>
        /// Returns the marker "$defaultchip$" when the file is missing or cannot be read, so
        /// callers can tell "no saved chip" apart from a real name. The file content is returned
        /// untrimmed.
        /// </summary>
        public string LoadLastChip()      //加载保存的芯片
        {
            string curChip = "$defaultchip$";
            if (!File.Exists(savefilePath))
                return curChip;
            try
            {
                using (StreamReader sr = File.OpenText(savefilePath))
                {
                    curChip = sr.ReadToEnd();
                    
                }
                return curChip;
            }
            catch
            {
                return "$defaultchip$";
            }
        }
        #endregion

        #region 加载芯片PSW信息相关
        /// <summary>
        /// Not cached: the chip file is parsed on every call. With no pswbits element, the address,
        /// stack and underflow stay "" and the bit list is empty. Missing attributes give null.
        /// With several pswbits elements, the last one's attributes win while their bits
        /// accumulate.
        /// </summary>
        public PSW GetPSW(string chip)
        {
            List<string[]> bits = new List<string[]>();
            string value = "";
            string stack = "";
            string underflow = "";

            XmlReader xmlReader;
            xmlReader = XmlReader.Create(chip_file_dict[chip]);
            while (xmlReader.Read())
            {
                if (xmlReader.Name == "pswbits" && xmlReader.IsStartElement())
                {
                    value = xmlReader.GetAttribute("value");
                    stack = xmlReader.GetAttribute("stack");
                    underflow = xmlReader.GetAttribute("underflow");
                    XmlReader psw_reader = xmlReader.ReadSubtree();
                    while (psw_reader.Read())
                    {
                        if (psw_reader.Name == "pswbit" && psw_reader.IsStartElement())
                        {
                            string name = psw_reader.GetAttribute("name");
                            string bitoffset = psw_reader.GetAttribute("offset");
                            // Each bit is a pair [name, offset] kept in document order.
                            bits.Add(new string[2] { name, bitoffset });
                        }
                    }
                }
            }
            xmlReader.Close();
            // The pswbits "value" attribute becomes the PSW's addr field.
            PSW psw_bits = new PSW(value, stack, bits, underflow);
            return psw_bits;
        }

        #endregion

        /// <summary>
        /// Returns the ';'-separated model names from the device element (the last one, if there
        /// are several), or an empty array when there is none. Rereads the file on every call.
        /// </summary>
        public string[] GetChipDeviceInfo(string chip)   //芯片包含的芯片名字
        {
            string[] chip_name_array = new string[0];
            XmlReader xmlReader;
            xmlReader = XmlReader.Create(chip_file_dict[chip]);
            while (xmlReader.Read())
            {
                if (xmlReader.Name == "device" && xmlReader.IsStartElement())   //芯片列名
                {
                    string name = xmlReader.GetAttribute("name");   //芯片型号
                    chip_name_array = name.Split(';');
                }
            }
            xmlReader.Close();
            return chip_name_array;

        }

        #region HR10M和HR50S的芯片匹配
        /// <summary>
        /// Maps an HR50S name back to its HR10M chip; any name with no entry is returned unchanged.
        /// </summary>
        public string GetHR10MMatchedChip(string chipname)
        {
            if (hr50s_to_hr10m_dict.ContainsKey(chipname))
                return hr50s_to_hr10m_dict[chipname];
            return chipname;
        }
        /// <summary>
        /// Returns the HR50S names listed for an HR10M chip, or a one-element array holding the
        /// input name when there is no entry.
        /// </summary>
        public string[] GetHR50SMatchedChip(string chipname)
        {
            if (hr10m_to_hr50s_dict.ContainsKey(chipname))
                return hr10m_to_hr50s_dict[chipname];
            else
            {
                string[] array = new string[1] { chipname };
                return array;
            }

        }
        #endregion
    }

    /// <summary>
    /// PSW description read from a chip file; bits holds [name, offset] string pairs.
    /// </summary>
    public struct PSW     //芯片PSW信息
    {
        public string addr;
        public string stack;
        public List<string[]> bits;
        public string underflow;

        public PSW(string addr, string stack, List<string[]> bits, string underflow)
        {
            this.addr = addr;
            this.stack = stack;
            this.bits = bits;
            this.underflow = underflow;
        }
    }

    /// <summary>
    /// One configurable field as read from a configbit or enterbyte element. Every value is the raw
    /// attribute string, or null when it was missing. The constructor takes byte_index as its last
    /// parameter, unlike the field order, so callers must pass arguments in the parameter order.
    /// </summary>
    public struct ConfigItem      //芯片配置项
    {
        public string box_name;
        public string control_type;
        public string byte_value;
        public string config_name;
        public string item_type;
        public string default_value;
        public string byte_index;
        public string offset;
        public string value_len;
        public string value_list;
        public string text_list;
        public string value_min;
        public string value_max;
        public string note;

        public ConfigItem(string box_name, string control_type, string byte_value, string config_name,
                          string item_type, string default_value, string offset, string value_len,
                          string value_list, string text_list, string value_min, string value_max,
                          string note, string byte_index)
        {
            this.box_name = box_name;
            this.control_type = control_type;
            this.byte_value = byte_value;
            this.config_name = config_name;
            this.item_type = item_type;
            this.default_value = default_value;
            this.offset = offset;
            this.value_len = value_len;
            this.byte_index = byte_index;
            this.value_list = value_list;
            this.text_list = text_list;
            this.value_min = value_min;
            this.value_max = value_max;
            this.note = note;
        }
    }
}
