/*
 * Holds the debugger's settings in static fields, so every DebugConfig instance reads and writes
 * the same values, and most properties are plain wrappers around those fields. The static
 * constructor sets the defaults once and then reads firmware versions from index.xml. Each
 * instance constructor then resolves the processor.ini path from the registry. Assigning ChipName
 * runs SetChipInfo first, which uses the per-instance ChipConfig reader to rebuild sizes, fill
 * values, pointer length, the per-device chip-type, chip-info and timing maps, EEPROM data, SFR
 * ranges, config masks, IAP addresses and the CSR map.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml;

namespace Configuration
{
    // 调试器配置类，只存储调试器内部的配置信息
    public class DebugConfig
    {
        /// <summary>
        /// Plain holder filled by SetChipInfo from a semicolon-separated chip field; all members
        /// stay 0 when the chip has no usable EEPROM entry.
        /// </summary>
        public class EEPRomInfo
        {
            public int startaddr = 0;
            public int size = 0;
            public int wordtype = 0;
            public int candebug = 0;
            public EEPRomInfo(){}
        }

        // 调试器启动目录
        static private string start_path;
        // index.xml配置文件
        static private string index_xml;
        // 调试器注册表名
        static private string reg_name;
        // 当前选择的芯片名
        static private string chip_name;
        // 当前调试的芯片的类型
        static private Dictionary<int, int> chip_type;
        // 当前芯片的ROM大小
        static private int rom_size;
        // 当前芯片的RAM大小
        static private int ram_size;
        // 保存当前调试芯片的信息
        static private Dictionary<int, string> chip_info;
        // link2和DSU的时序文件
        static private Dictionary<int, string> timing_file;
        // 当前芯片的配置字
        static private string chip_config_word;
        // 当前调试的文件
        static private string coff_file;
        // 当前调试的hex文件
        static private string hex_file;
        // 当前芯片最大断点个数
        static private int max_breakpoints;
        // 编译器的芯片标识
        static private string processor;
        // 编译器的处理文件
        static private string process_file;
        // 当前芯片的eeprom
        static private bool has_eep;
        // 芯片当前开发工具的索引
        static private int device_index;
        // 选择的工具
        static private int device_type;
        // 记录跳出操作
        static private bool step_out;
        // 存储条件断点设置条件
        static private string condition_break;
        // 调试是否打开中断功能
        static private bool debug_interrupt;
        // 设备列表,对应芯片信息文件中的Devices
        static private int[] device_type_list;
        // 指针长度
        static private int ptr_len;
        // 编程后是否校验
        static private bool verify_after_download;
        // 校准字长度
        static private int caliword_len;
        // 程序存储器的空白填充标志和值
        // 对于默认情况，高位是空白标志，低位是默认值
        static private int default_mark;
        /// <summary>
        /// Set together with default_mark by the constructor and SetChipInfo; the two are chosen as
        /// a pair, never one alone.
        /// </summary>
        static private int default_value;
        // eeprom
        static private EEPRomInfo eepinfo;
        // 额外的SFR
        static private int sfr_addr;
        static private int sfr_lenth;
        /// <summary>
        /// Starts empty and is replaced wholesale by GetSFRInfo on each chip selection; SFRRanges
        /// exposes it without a setter.
        /// </summary>
        static private List<Tuple<int, int>> sfr_ranges;
        // 记录已经进行过检查的仿真器版本
        static private Dictionary<int, int> firm_version_dict;
        //iap
        static private string iap_file;
        static private uint iap_init_addr;
        static private uint iap_erase_addr;
        static private uint iap_erase_selector;
        static private uint iap_program_page;
        static private uint iap_uninit_addr;
        static private uint iap_verify_addr;
        static private uint iap_size;
        static private uint iap_page_size;
        // 存储器起始地址信息
        static private uint rom_start_address;
        static private uint ram_start_address;
        static private uint user_ram_size;
        //GDB相关
        static private string gdb_file;
        // 后台服务程序文件
        static private string server_file;
        static private string elf_file;
        static private string reset_function;
        //不同device选择的文件支持
        static private List<int> support_device_list;

        // 芯片配置信息读取
        private ChipConfig chip_config = new ChipConfig();
        // 配置
        static private string config_mask0;
        static private string config_mask1;

        static private string defaultfilter;
        static private string condition_stat;
        static private byte operation_setting;
        /// <summary>
        /// Not set in the static constructor, so it stays null until SetChipInfo has run for a
        /// chip.
        /// </summary>
        static private Dictionary<String, int> csr_map;


        // 构造函数
        public DebugConfig()
        {
            // Runs on every construction and overwrites the shared static process_file, so the
            // newest instance decides the path for all of them.
            ReadReg();
        }

        /// <summary>
        /// Runs once before the class is first used; index_xml must be assigned before ReadIndexXML
        /// at the end, and an exception there surfaces as a TypeInitializationException on first
        /// use of the class.
        /// </summary>
        static DebugConfig()
        {
            start_path = Application.StartupPath;
            // Built by plain concatenation with backslashes, so it assumes a Windows-style path
            // under the startup folder.
            index_xml = Application.StartupPath + "\\Configure\\index.xml";
            reg_name = "HRIDE_ff6edf1e-a8ec-4c04-99ce-e9b7356331fd"; // 调试器的注册表名
            chip_name = "";
            chip_type = new Dictionary<int, int>();
            // 128 * 1024 = 131072 bytes of ROM and 65536 bytes of RAM until a chip is selected.
            rom_size = 128 * 1024;
            ram_size = 64 * 1024;
            chip_info = new Dictionary<int, string>();
            timing_file = new Dictionary<int, string>();
            chip_config_word = "";
            coff_file = "";
            hex_file = "";
            max_breakpoints = 0;
            processor = "";
            process_file = start_path + "\\tools\\bin\\processor.ini";
            has_eep = false;
            device_index = -1;
            // The default tool code is the first entry of device_type_list.
            device_type = 512;
            step_out = false;
            condition_break = "";
            debug_interrupt = true;
            // Eight fixed codes; DeviceList has no setter but returns this same array object.
            device_type_list = new int[] { 512, 259, 1281,
                1537, 1538, 1539,
                1793, 1794 };
            ptr_len = 1;
            verify_after_download = true;
            caliword_len = 0;
            // Both 0xFFFF, which is the 16-bit fill SetChipInfo also produces when the chip's
            // width field is empty.
            default_mark = 0xFFff;
            default_value = 0xFFff;
            eepinfo = new EEPRomInfo();
            sfr_addr = 0;
            sfr_lenth = 0;
            sfr_ranges = new List<Tuple<int, int>>();

            iap_file = "";
            iap_init_addr = 0;
            iap_erase_addr = 0;
            iap_erase_selector = 0;
            iap_program_page = 0;
            iap_uninit_addr = 0;
            iap_verify_addr = 0;
            iap_size = 0;
            iap_page_size = 0;
            rom_start_address = 0;
            // RAM is assumed to begin at 0x20000000, with a 12 * 1024 = 12288 byte user RAM
            // default.
            ram_start_address = 0x20000000;
            user_ram_size = 12 * 1024;
            gdb_file = "";
            server_file = start_path + "\\LinkServer.exe";
            elf_file = "";
            reset_function = "";
            support_device_list = new List<int>();
            config_mask0 = "";
            config_mask1 = "";
            defaultfilter = "f";
            condition_stat = "";
            // 0x07 sets the low three bits of the operation byte by default.
            operation_setting = 0x07;

            // 读取index.xml中的固件版本信息
            ReadIndexXML();
        }

        // 与芯片硬件相关的属性
        public List<int> SupportDeviceList
        {
            get
            {
                return support_device_list;
            }
            set
            {
                support_device_list = value;
            }
        }
        /// <summary>
        /// PtrLenth 指针的长度        
        /// /// </summary>
        public int PtrLenth
        {
            get
            {
                return ptr_len;
            }
            set
            {
                ptr_len = value;
            }
        }
        /// <summary>
        /// DeviceList ，定义为只读，不提供外部赋值，默认8种下载线。
        /// </summary>
        public int[] DeviceList
        {
            get
            {
                return device_type_list;
            }
        }
        /// <summary>
        /// 芯片名
        /// </summary>
        public string ChipName
        {
            get
            {
                return chip_name;
            }
            // SetChipInfo runs before the name is stored, so if parsing the chip data throws,
            // ChipName keeps its old value.
            set
            {
                SetChipInfo(value);
                chip_name = value;
            }
        }
        /// <summary>
        /// 芯片的类型
        /// </summary>
        public Dictionary<int, int> ChipType
        {
            get
            {
                return chip_type;
            }
            set
            {
                chip_type = value;
            }
        }
        /// <summary>
        /// 芯片rom档大小
        /// </summary>
        public int RomSize
        {
            get
            {
                return rom_size;
            }
            set
            {
                rom_size = value;
            }
        }
        /// <summary>
        /// 芯片ram大小
        /// </summary>
        public int RamSize
        {
            get
            {
                return ram_size;
            }
            set
            {
                ram_size = value;
            }
        }

        public Dictionary<int, string> ChipInfo
        {
            get
            {
                return chip_info;
            }
            set
            {
                // Locks the dictionary currently held, then swaps the reference to the new one.
                lock (chip_info)
                {
                    chip_info = value;
                }
            }
        }
        public Dictionary<int, string> TimingFile
        {
            get
            {
                return timing_file;
            }
            set
            {
                timing_file = value;
            }
        }

        // 与芯片配置文件相关的属性
        public string ChipConfig
        {
            get
            {
                return chip_config_word;
            }
            set
            {
                chip_config_word = value;
            }
        }

        // 下面是与工具链相关的属性值
        public string CoffFile
        {
            get
            {
                return coff_file;
            }
            set
            {
                coff_file = value;
            }
        }
        public string HexFile
        {
            get
            {
                return hex_file;
            }
            set
            {
                hex_file = value;
            }
        }
        public int MaxBreakpoints
        {
            get
            {
                return max_breakpoints;
            }
            set
            {
                max_breakpoints = value;
            }
        }
        public string Processor
        {
            get
            {
                return processor;
            }
            set
            {
                processor = value;
            }
        }
        public string ProcessFile
        {
            get
            {
                return process_file;
            }
            set
            {
                process_file = value;
            }
        }
        public bool HasEEP
        {
            get
            {
                return has_eep;
            }
            set
            {
                has_eep = value;
            }
        }
        public int DeviceIndex
        {
            get
            {
                return device_index;
            }
            set
            {
                device_index = value;
            }
        }
        public int DeviceType
        {
            get
            {
                return device_type;
            }
            set
            {
                device_type = value;
            }
        }
        public bool StepOut
        {
            get
            {
                return step_out;
            }
            set
            {
                step_out = value;
            }
        }
        public string ConditionBreak
        {
            get
            {
                return condition_break;
            }
            set
            {
                condition_break = value;
            }
        }
        public bool DebugInterrupt
        {
            get
            {
                return debug_interrupt;
            }
            set
            {
                debug_interrupt = value;
            }
        }
        public bool VerifyAfterDownload
        {
            get
            {
                return verify_after_download;
            }
            set
            {
                verify_after_download = value;
            }
        }
        public int CaliWordLenth
        {
            get
            {
                return caliword_len;
            }
            set
            {
                caliword_len = value;
            }
        }
        public int DefaultMark
        {
            get
            {
                return default_mark;
            }
            set
            {
                default_mark = value;
            }
        }
        public int DefaultValue
        {
            get
            {
                return default_value;
            }
            set
            {
                default_value = value;
            }
        }
        public EEPRomInfo EEPInfo
        {
            get
            {
                return eepinfo;
            }
            set
            {
                eepinfo = value;
            }
        }
        public List<Tuple<int, int>> SFRRanges
        {
            get
            {
                return sfr_ranges;
            }
        }

        /// <summary>
        /// Built by ReadIndexXML with exactly three keys, 512, 1281 and 1538.
        /// </summary>
        public Dictionary<int, int> FirmVersionDict
        {
            get
            {
                return firm_version_dict;
            }
            set
            {
                firm_version_dict = value;
            }
        }

        public string StartUpPath
        {
            get
            {
                return start_path;
            }
        }
        public string IapFile
        {
            get
            {
                return iap_file;
            }
            set
            {
                iap_file = value;
            }
        }
        public uint IapInitAddr
        {
            get
            {
                return iap_init_addr;
            }
            set
            {
                iap_init_addr = value;
            }
        }
        public uint IapEraseAddr
        {
            get
            {
                return iap_erase_addr;
            }
            set
            {
                iap_erase_addr = value;
            }
        }
        public uint IapEraseSelector
        {
            get
            {
                return iap_erase_selector;
            }
            set
            {
                iap_erase_selector = value;
            }
        }
        public uint IapProgramPage
        {
            get
            {
                return iap_program_page;
            }
            set
            {
                iap_program_page = value;
            }
        }
        public uint IapUnintAddr
        {
            get
            {
                return iap_uninit_addr;
            }
            set
            {
                iap_uninit_addr = value;
            }
        }
        public uint IapVerifyAddr
        {
            get
            {
                return iap_verify_addr;
            }
            set
            {
                iap_verify_addr = value;
            }
        }
        public uint IapSize
        {
            get
            {
                return iap_size;
            }
            set
            {
                iap_size = value;
            }
        }
        public uint IapPageSize
        {
            get
            {
                return iap_page_size;
            }
            set
            {
                iap_page_size = value;
            }
        }

        public uint RomStartAddress
        {
            get
            {
                return rom_start_address;
            }
            set
            {
                rom_start_address = value;
            }
        }
        public string GdbFile
        {
            get
            {
                return gdb_file;
            }
            set
            {
                gdb_file = value;
            }
        }
        public string ServerFile
        {
            get
            {
                return server_file;
            }
            set
            {
                server_file = value;
            }
        }
        public string ElfFile
        {
            get
            {
                return elf_file;
            }
            set
            {
                elf_file = value;
            }
        }
        public string ResetFunction
        {
            get
            {
                return reset_function;
            }
            set
            {
                reset_function = value;
            }
        }

        public string ConfigMask0
        {
            get
            {
                return config_mask0;
            }
            set
            {
                config_mask0 = value;
            }
        }
        public string ConfigMask1
        {
            get
            {
                return config_mask1;
            }
            set
            {
                config_mask1 = value;
            }
        }

        public string DefaultFilter
        {
            get
            {
                return defaultfilter;
            }
            set
            {
                defaultfilter = value;
            }
        }
        public string ConditionState
        {
            get
            {
                return condition_stat;
            }
            set
            {
                condition_stat = value;
            }
        }
        public byte OperateSetting
        {
            get
            {
                return operation_setting;
            }
            set
            {
                operation_setting = value;
            }
        }
        public uint RamStartAddress
        {
            get
            {
                return ram_start_address;
            }
            set
            {
                ram_start_address = value;
            }
        }
        public uint UserRamSize
        {
            get
            {
                return user_ram_size;
            }
            set
            {
                user_ram_size = value;
            }
        }

        /// <summary>
        /// Read-only; returns null until a chip has been selected through SetChipInfo.
        /// </summary>
        public Dictionary<String, int> CSRMap
        {
            get{
                return csr_map;
            }
        }


        // 根据选择的芯片设置相关属性的值
        public void SetChipInfo(string chipname)
        {
            // The chip record is read by fixed positions up to index 35, so the returned array
            // needs at least 36 entries or an IndexOutOfRangeException is thrown.
            string[] chipinfo = chip_config.GetChipInfo(chipname);
            Dictionary<int, string[]> chiptimingInfos = chip_config.GetChipTimingInfo(chipname);
            // Field 0 is doubled to get bytes, for example "4096" gives 8192; int.Parse throws if
            // the field is empty or not a number.
            rom_size = int.Parse(chipinfo[0]) * 2;
            ram_size = int.Parse(chipinfo[1]);
            max_breakpoints = int.Parse(chipinfo[3]);
            processor = chipinfo[8];
            support_device_list = chip_config.GetChipDeviceInfoInt(chipname);

            // An empty or null width falls back to 16 bits, which later gives a fill mask of
            // 0xFFFF.
            string default_width = chipinfo[15];
            if (default_width == null || default_width == "")
            {
                default_width = "16";
            }

            // An empty calibration-word width means length 0.
            string caliword_width = chipinfo[24];
            if (caliword_width == null || caliword_width == "")
            {
                caliword_width = "0";
            }
            caliword_len = int.Parse(caliword_width);

            string custom_default = chipinfo[25];
            if (custom_default == null || custom_default == "")
            {
                custom_default = "0";
            }

            // An empty or null filter falls back to "f", the same value the static constructor
            // uses.
            defaultfilter = chipinfo[26];
            if (defaultfilter == null || defaultfilter == "")
                defaultfilter = "f";

            condition_stat = chipinfo[11];
            // Fill choice: width "32" sets both to -1 (all bits set); otherwise custom_default "1"
            // or filter "0" gives mark 0xFFFF and value 0; otherwise both become 2^width - 1, for
            // example width 14 gives 16383 (0x3FFF).
            if (default_width == "32")
            {
                default_value = -1;
                default_mark = -1;
            }
            else
            {
                if (custom_default == "1")
                {
                    default_mark = (int)0xffff;
                    default_value = 0;
                }
                else
                {
                    if (defaultfilter == "0")
                    {
                        default_mark = (int)0xffff;
                        default_value = 0;
                    }
                    else
                    {
                        // Math.Pow returns a double, so a width of 31 gives 2147483648, which is
                        // out of int range and makes Convert.ToInt32 throw an OverflowException.
                        default_mark = Convert.ToInt32(Math.Pow(2, int.Parse(default_width))) - 1;
                        default_value = default_mark;
                    }
                }
            }

            // An empty field gives a one-byte pointer length; any other text must parse as an int.
            if (chipinfo[20] == "")
            {
                ptr_len = 1;
            }
            else
            {
                ptr_len = int.Parse(chipinfo[20]);
            }

            // Only "0" turns step-out off; any other text, including an empty string, turns it on.
            if (chipinfo[5] == "0")
            {
                step_out = false;
            }
            else
            {
                step_out = true;
            }
            // 为当前芯片设置调试使用的芯片类型
            chip_type = new Dictionary<int, int>();
            chip_info = new Dictionary<int, string>();
            timing_file = new Dictionary<int, string>();
            foreach (KeyValuePair<int, string[]> pair in chiptimingInfos)
            {
                // Substring(2) drops a two-character prefix before parsing hex, for example "0x1A"
                // gives 26; a value shorter than two characters throws.
                chip_type.Add(pair.Key, int.Parse(pair.Value[2].Substring(2), System.Globalization.NumberStyles.HexNumber));
                if (pair.Key == chip_config.DeviceIDDict["LINKV2"])
                {
                    // For the LINKV2 device, fields 1, 2 and 3 are each left-padded to 8 hex
                    // digits and joined as a + b + c, then eight zeros are added, giving 32
                    // characters when no field is longer than 8.
                    string c = FixString(pair.Value[3].Substring(2), 8);
                    string b = FixString(pair.Value[2].Substring(2), 8);
                    string a = FixString(pair.Value[1].Substring(2), 8);  // HeadPower-1是IDE2.x区分的关键,要求等于HeadPower也应该在唯一性范围内
                    chip_info.Add(pair.Key, a + b + c + "00000000");
                }
                else
                {
                    // For the other devices the widths are 4 for c, 2 for b and 4 for a; longer
                    // values are kept whole, because FixString never truncates.
                    string c = FixString(pair.Value[3].Substring(2), 4);
                    string b = FixString(pair.Value[2].Substring(2), 2);
                    string a = FixString(pair.Value[1].Substring(2), 4);  // HeadPower-1是IDE2.x区分的关键,要求等于HeadPower也应该在唯一性范围内
                    string d = pair.Value[5];
                    string p = chipinfo[22];
                    if (p == "")
                    {
                        p = "0";
                    }
                    // HR10M and ESLINK2 get the long form: c, a 4-digit checksum of the timing hex
                    // file, b, a, "0", the field-22 value, the IAP field, eight zeros and field 5.
                    if (pair.Key == chip_config.DeviceIDDict["HR10M"] || pair.Key == chip_config.DeviceIDDict["ESLINK2"])
                    {

                        int checksum = 0;
                        // The checksum stays 0 when the timing file is missing or the hex parse
                        // returns non-zero.
                        if (File.Exists(pair.Value[0]))
                        {
                            using (StreamReader sr_file = File.OpenText(pair.Value[0]))
                            {
                                string hexstr = sr_file.ReadToEnd();
                                sr_file.Close();
                                // Field 4 holds "begin;end" in hex, and the range includes both
                                // ends, so "0;FFF" gives a 4096-byte buffer.
                                string[] address_lenth = pair.Value[4].Split(';');
                                int begin = System.Convert.ToInt32(address_lenth[0], 16);
                                int end = System.Convert.ToInt32(address_lenth[1], 16);
                                byte[] intArray = Utils.InitByteArray(end - begin + 1, 1, 16);
                                Utils.HexInfo hexInfo = new Utils.HexInfo();
                                hexInfo.StartAddress = begin;
                                hexInfo.Size = end - begin + 1;
                                hexInfo.Ignore = new Tuple<int, int>(0, Int32.MaxValue);
                                // Only a zero result from the hex parse leads to a checksum being
                                // computed.
                                int flag = Utils.HexStringToByteArray(hexstr, ref intArray, hexInfo);
                                if (flag == 0)
                                {
                                    checksum = Utils.GetChecksum(intArray, 0x00, 0xFFFF);
                                }
                                else
                                {
                                    checksum = 0;
                                }

                            }
                        }
                        string iap_used = "00000000";
                        if (chipinfo[35] != "")
                        {
                            // Only the 0x or 0X prefix is removed, for example "0x1234" becomes
                            // "1234"; the result is not padded to a fixed width.
                            iap_used = chipinfo[35].Replace("0x", "").Replace("0X", "");
                        }
                        // Convert.ToString with base 16 gives lowercase hex, for example 0x2B
                        // becomes "002b"; a checksum above 0xFFFF gives more than four digits,
                        // because PadLeft does not truncate.
                        chip_info.Add(pair.Key, c + System.Convert.ToString(checksum, 16).PadLeft(4, '0') + b + a + "0" + p + iap_used + "00000000" + d);
                    }
                    else
                    {
                        // Short form: c(4) + "0000" + b(2) + a(4) + "00", which is 16 characters
                        // when the fields fit their widths.
                        chip_info.Add(pair.Key, c + "0000" + b + a + "00");
                    }
                }
                // The same path from Value[0] that was read for the checksum is stored as this
                // device's timing file.
                timing_file.Add(pair.Key, pair.Value[0]);
            }
            // The EEPROM field reads "flag;start;size;wordtype;candebug", where start is hex and
            // the rest are decimal; for example "1;F000;256" gives startaddr 61440 and size 256,
            // and missing trailing parts stay 0.
            if (chipinfo[13] == "")
            {
                has_eep = false;
                eepinfo = new EEPRomInfo();
            }
            else
            {
                string[] eepinfos = chipinfo[13].Split(';');
                // Any first part other than "1" disables EEPROM and resets its info.
                if (eepinfos[0] == "1")
                {
                    has_eep = true;
                    eepinfo = new EEPRomInfo();
                    if (eepinfos.Length > 1)
                    {
                        eepinfo.startaddr = System.Convert.ToInt32(eepinfos[1], 16);
                    }
                    if (eepinfos.Length > 2)
                    {
                        eepinfo.size = int.Parse(eepinfos[2]);
                    }
                    if (eepinfos.Length > 3)
                    {
                        eepinfo.wordtype = int.Parse(eepinfos[3]);
                    }
                    if (eepinfos.Length > 4)
                    {
                        eepinfo.candebug = int.Parse(eepinfos[4]);
                    }


                }
                else
                {
                    has_eep = false;
                    eepinfo = new EEPRomInfo();
                }
            }
            sfr_ranges = chip_config.GetSFRInfo(chipname);

            string mask0 = chipinfo[27];
            string mask1 = chipinfo[28];

            // 掩码文件
            string config_filecontent = chip_config.GetDefaultConfig(chipname);
            // An empty mask0 becomes a run of '0' as long as the chip's default config string, and
            // an empty mask1 becomes a run of 'F' of that length, for example "00000000" and
            // "FFFFFFFF" for 8 characters; non-empty masks are used as they are.
            if (mask0 == "")
            {
                config_mask0 = mask0.PadLeft(config_filecontent.Length, '0');
            }
            else
            {
                config_mask0 = mask0;
            }

            if (mask1 == "")
            {
                config_mask1 = mask1.PadLeft(config_filecontent.Length, 'F');
            }
            else
            {
                config_mask1 = mask1;
            }

            // 在这里设置IAP
            IAP iap = chip_config.GetIapInfo(chipname);
            this.IapEraseAddr = iap.erase;
            this.IapEraseSelector = iap.erase_selector;
            this.IapFile = iap.name;
            this.IapInitAddr = iap.init;
            this.IapPageSize = iap.page;
            this.IapProgramPage = iap.program_page;
            this.IapSize = iap.size;
            this.IapUnintAddr = iap.uninit;
            this.IapVerifyAddr = iap.verify;
            csr_map = chip_config.GetCSRInfo(chipname);

        }

        /// <summary>
        /// Left-pads src with '0' up to len characters, the same result as PadLeft(len, '0'); for
        /// example ("1A", 4) gives "001A", while ("12345", 4) comes back unchanged.
        /// </summary>
        public string FixString(string src, int len)
        {
            string ret = src;
            int cur_len = src.Length;
            if (cur_len < len)
            {
                for (int i = 0; i < len - cur_len; i++)
                {
                    ret = "0" + ret;
                }
            }
            return ret;
        }
        // 从注册表读取当前使用的工具链路径
        private void ReadReg()
        {
            // Any failure along the registry path is caught and treated as no path; OpenSubKey
            // returns null for a missing key, and the next call on that null then throws.
            string regvalue;
            try
            {
                string current_key;
                Microsoft.Win32.RegistryKey CurrentUser = Microsoft.Win32.Registry.CurrentUser;
                Microsoft.Win32.RegistryKey regtools = CurrentUser.OpenSubKey("SOFTWARE").OpenSubKey("IXBEREX").OpenSubKey("ToolChains");
                current_key = regtools.GetValue("current").ToString();
                Microsoft.Win32.RegistryKey current_tools = regtools.OpenSubKey(current_key);
                regvalue = current_tools.GetValue("path").ToString();
            }
            catch (Exception)
            {
                regvalue = "";
            }

            if (regvalue != "")
            {
                // A registry path selects processor.ini under that toolchain folder; otherwise a
                // fixed folder under the startup directory is used.
                process_file = regvalue + "\\tools\\bin\\processor.ini";
            }
            else
            {
                process_file = start_path + "\\EVMERIA v1.0\\tools\\bin\\processor.ini";
            }
        }
        /// <summary>
        /// The three keys are preset to 0 so they exist even when index.xml has no ide element;
        /// each ide start element overwrites all three, so the last one wins.
        /// </summary>
        private static void ReadIndexXML()
        {
            firm_version_dict = new Dictionary<int, int>();
            firm_version_dict.Add(512, 0);
            firm_version_dict.Add(1281, 0);
            firm_version_dict.Add(1538, 0);

            XmlReader reader = XmlReader.Create(index_xml);
            while (reader.Read())
            {
                // The name check matches both the opening and closing ide tags; IsStartElement
                // keeps only the opening one, which carries the attributes.
                if (reader.Name == "ide")
                {
                    if (reader.IsStartElement())
                    {
                        string v = reader.GetAttribute("firmver");
                        string v1 = reader.GetAttribute("firmver10m");
                        string v2 = reader.GetAttribute("firmverlink2");
                        // Attributes are parsed as hex, and Convert.ToInt32 with base 16 returns 0
                        // for a missing, null attribute.
                        firm_version_dict[512] = System.Convert.ToInt32(v, 16);
                        firm_version_dict[1281] = System.Convert.ToInt32(v1, 16);
                        firm_version_dict[1538] = System.Convert.ToInt32(v2, 16);
                    }
                }
            }
            reader.Close();
        }
    }
}
