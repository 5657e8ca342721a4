/*
 * Holds one process-wide set of debugger settings in static fields, so every DebugConfig instance
 * reads and writes the same values through its properties. The static constructor sets defaults
 * once and reads firmware versions from Configure\index.xml under the startup folder. Each new
 * instance then reruns the registry lookup that chooses the processor.ini path. Setting ChipName
 * calls SetChipInfo, which takes the chip's row, per-device timing rows, SFR ranges, IAP data and
 * CSR map from a ChipConfig. From these it derives sizes, fill values, EEPROM data and a packed
 * hex ID string per device, using Utils to checksum timing files.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace Configuration
{
    public class DebugConfig
    {
        /// <summary>
        /// Holder for the EEPROM parameters that SetChipInfo parses from a semicolon list; a field
        /// whose item is missing from that list stays 0.
        /// </summary>
        public class EEPRomInfo
        {
            public Int32 startaddr;
            public Int32 size;
            public Int32 wordtype;
            public Int32 candebug;
        }

        public List<Int32> SupportDeviceList
        {
            get
            {
                return DebugConfig.support_device_list;
            }
            set
            {
                DebugConfig.support_device_list = value;
            }
        }

        public Int32 PtrLenth
        {
            get
            {
                return DebugConfig.ptr_len;
            }
            set
            {
                DebugConfig.ptr_len = value;
            }
        }
        
        /// <summary>
        /// Returns the shared array itself, in the fixed order set by the static constructor; there
        /// is no setter, but callers can still change its elements.
        /// </summary>
        public Int32[] DeviceList
        {
            get
            {
                return DebugConfig.device_type_list;
            }
        }

        /// <summary>
        /// The setter runs SetChipInfo before storing the name, so if a column fails to parse and
        /// SetChipInfo throws, the name keeps its previous value while fields assigned before the
        /// failing step already hold the new chip's values.
        /// </summary>
        public String ChipName
        {
            get
            {
               return DebugConfig.chip_name;
            }
            set
            {
                this.SetChipInfo(value);
                DebugConfig.chip_name = value;
            }
        }

        /// <summary>
        /// SetChipInfo builds a new dictionary for each chip instead of clearing this one, so a
        /// caller holding the earlier reference keeps the earlier chip's entries; the same holds
        /// for ChipInfo and TimingFile.
        /// </summary>
        public Dictionary<int,int> ChipType
        {
            get
            {
               return DebugConfig.chip_type;
            }
            set
            {
                DebugConfig.chip_type = value;
            }
        }

        public Int32 RomSize
        {
            get
            {
                return DebugConfig.rom_size;
            }
            set
            {
                DebugConfig.rom_size = value;
            }
        }

        public Int32 RamSize
        {
            get
            {
                return DebugConfig.ram_size;
            }
            set
            {
                DebugConfig.ram_size = value;
            }
        }

        /// <summary>
        /// Keys are device IDs; each value is the packed hex string SetChipInfo builds for that
        /// device.
        /// </summary>
        public Dictionary<int, string> ChipInfo
        {
            get
            {
                return DebugConfig.chip_info;
            }
            set
            {
                lock (DebugConfig.chip_info)
                {
                    DebugConfig.chip_info = value;
                }
            }
        }

        /// <summary>
        /// Keys are device IDs; values are the timing file paths from field 0 of each timing row,
        /// stored whether or not the file exists.
        /// </summary>
        public Dictionary<int, string> TimingFile
        {
            get
            {
                return DebugConfig.timing_file;
            }
            set
            {
                DebugConfig.timing_file = value;
            }
        }

        public String ChipConfig
        {
            get
            {
                return DebugConfig.chip_config_word;
            }
            set
            {
                DebugConfig.chip_config_word = value;
            }
        }

        public String CoffFile
        {
            get
            {
                return DebugConfig.coff_file;
            }
            set
            {
                DebugConfig.coff_file = value;
            }
        }

        public String HexFile
        {
            get
            {
                return DebugConfig.hex_file;
            }
            set
            {
                DebugConfig.hex_file = value;
            }
        }

        public Int32 MaxBreakpoints
        {
            get
            {
                return DebugConfig.max_breakpoints;
            }
            set
            {
                DebugConfig.max_breakpoints = value;
            }
        }

        public String Processor
        {
            get
            {
                return DebugConfig.processor;
            }
            set
            {
                DebugConfig.processor = value;
            }
        }

        public String ProcessFile
        {
            get
            {
                return DebugConfig.process_file;
            }
            set
            {
                DebugConfig.process_file = value;
            }
        }

        public Boolean HasEEP
        {
            get
            {
                return DebugConfig.has_eep;
            }
            set
            {
                DebugConfig.has_eep = value;
            }
        }

        public Int32 DeviceIndex
        {
            get
            {
                return DebugConfig.device_index;
            }
            set
            {
                DebugConfig.device_index = value;
            }
        }

        public Int32 DeviceType
        {
            get
            {
                return DebugConfig.device_type;
            }
            set
            {
                DebugConfig.device_type = value;
            }
        }

        public Boolean StepOut
        {
            get
            {
                return DebugConfig.step_out;
            }
            set
            {
                DebugConfig.step_out = value;
            }
        }

        public String ConditionBreak
        {
            get
            {
                return DebugConfig.condition_break;
            }
            set
            {
                DebugConfig.condition_break = value;
            }
        }
        public Boolean DebugInterrupt
        {
            get
            {
                return DebugConfig.debug_interrupt;
            }
            set
            {
                DebugConfig.debug_interrupt = value;
            }
        }

        public bool VerifyAfterDownload
        {
            get
            {
                return DebugConfig.verify_after_download;
            }
            set
            {
                DebugConfig.verify_after_download = value;
            }
        }
        public int CaliWordLenth
        {
            get
            {
                return DebugConfig.caliword_len;
            }
            set
            {
                DebugConfig.caliword_len = value;
            }
        }
        public int DefaultMark
        {
            get
            {
                return DebugConfig.default_mark;
            }
            set
            {
                DebugConfig.default_mark = value;
            }
        }
        public int DefaultValue
        {
            get
            {
                return DebugConfig.default_value;
            }
            set
            {
                DebugConfig.default_value = value;
            }
        }
        public EEPRomInfo EEPInfo
        {
            get
            {
                return DebugConfig.eepinfo;
            }
            set
            {
                DebugConfig.eepinfo = value;
            }
        }

        public List<Tuple<int, int>> SFRRanges
        {
            get
            {
                return DebugConfig.sfr_ranges;
            }
        }

        /// <summary>
        /// Filled by ReadIndexXML in the static constructor; it holds entries only for LINKV2,
        /// HR10M and ESLINK2, each 0 unless index.xml supplied a version.
        /// </summary>
        public Dictionary<int, int> FirmVersionDict
        {
            get
            {
                return DebugConfig.firm_version_dict;
            }
            set
            {
                DebugConfig.firm_version_dict = value;
            }
        }

        /// <summary>
        /// Application.StartupPath captured once by the static constructor, with no setter.
        /// </summary>
        public string StartUpPath
        {
            get
            {
                return DebugConfig.start_path;
            }
        }

        public String IapFile
        {
            get
            {
                return DebugConfig.iap_file;
            }
            set
            {
                DebugConfig.iap_file = value;
            }
        }

        public UInt32 IapInitAddr
        {
            get
            {
                return DebugConfig.iap_init_addr;
            }
            set
            {
                DebugConfig.iap_init_addr = value;
            }
        }

        public UInt32 IapEraseAddr
        {
            get
            {
                return DebugConfig.iap_erase_addr;
            }
            set
            {
                DebugConfig.iap_erase_addr = value;
            }
        }

        public UInt32 IapEraseSelector
        {
            get
            {
                return DebugConfig.iap_erase_selector;
            }
            set
            {
                DebugConfig.iap_erase_selector = value;
            }
        }

        public UInt32 IapProgramPage
        {
            get
            {
                return DebugConfig.iap_program_page;
            }
            set
            {
                DebugConfig.iap_program_page = value;
            }
        }

        public UInt32 IapUnintAddr
        {
            get
            {
                return DebugConfig.iap_uninit_addr;
            }
            set
            {
                DebugConfig.iap_uninit_addr = value;
            }
        }

        public UInt32 IapVerifyAddr
        {
            get
            {
                return DebugConfig.iap_verify_addr;
            }
            set
            {
                DebugConfig.iap_verify_addr = value;
            }
        }

        public UInt32 IapSize
        {
            get
            {
                return DebugConfig.iap_size;
            }
            set
            {
                DebugConfig.iap_size = value;
            }
        }

        public UInt32 IapPageSize
        {
            get
            {
                return DebugConfig.iap_page_size;
            }
            set
            {
                DebugConfig.iap_page_size = value;
            }
        }

        public UInt32 RomStartAddress
        {
            get
            {
                return DebugConfig.rom_start_address;
            }
            set
            {
                DebugConfig.rom_start_address = value;
            }
        }

        public String GdbFile
        {
            get
            {
                return DebugConfig.gdb_file;
            }
            set
            {
                DebugConfig.gdb_file = value;
            }
        }

        public String ServerFile
        {
            get
            {
                return DebugConfig.server_file;
            }
            set
            {
                DebugConfig.server_file = value;
            }
        }

        public String ElfFile
        {
            get
            {
                return DebugConfig.elf_file;
            }
            set
            {
                DebugConfig.elf_file = value;
            }
        }

        public String ResetFunction
        {
            get
            {
                return DebugConfig.reset_function;
            }
            set
            {
                DebugConfig.reset_function = value;
            }
        }

        public String ConfigMask0
        {
            get
            {
                return DebugConfig.config_mask0;
            }
            set
            {
                DebugConfig.config_mask0 = value;
            }
        }

        public String ConfigMask1
        {
            get
            {
                return DebugConfig.config_mask1;
            }
            set
            {
                DebugConfig.config_mask1 = value;
            }
        }

        public String DefaultFilter
        {
            get
            {
                return DebugConfig.defaultfilter;
            }
            set
            {
                DebugConfig.defaultfilter = value;
            }
        }

        public String ConditionState
        {
            get
            {
                return DebugConfig.condition_stat;
            }
            set
            {
                DebugConfig.condition_stat = value;
            }
        }

        public byte OperateSetting
        {
            get
            {
                return DebugConfig.operation_setting;
            }
            set
            {
                DebugConfig.operation_setting = value;
            }
        }

        public UInt32 RamStartAddress
        {
            get
            {
                return DebugConfig.ram_start_address;
            }
            set
            {
                DebugConfig.ram_start_address = value;
            }
        }

        public UInt32 UserRamSize
        {
            get
            {
                return DebugConfig.user_ram_size;
            }
            set
            {
                DebugConfig.user_ram_size = value;
            }
        }

        public Dictionary<string, int> CSRMap
        {
            get
            {
                return DebugConfig.csr_map;
            }
        }

        /// <summary>
        /// Runs once, before the type is first used, so these defaults exist before any instance is
        /// built. ReadIndexXML comes last and catches nothing, so a missing or malformed index.xml
        /// surfaces as a type initialization failure on first use of DebugConfig.
        /// </summary>
        static DebugConfig()
        {
            DebugConfig.start_path = Application.StartupPath;
            DebugConfig.index_xml = Application.StartupPath + "\\Configure\\index.xml";
            DebugConfig.reg_name = "HRIDE_ff6edf1e-a8ec-4c04-99ce-e9b7356331fd";
            DebugConfig.chip_name = "";
            DebugConfig.chip_type = new Dictionary<int, int>();
            // Default sizes, 131072 and 65536, kept until SetChipInfo replaces them with the
            // chip's values.
            DebugConfig.rom_size = 128 * 1024;
            DebugConfig.ram_size = 64 * 1024;
            DebugConfig.chip_info = new Dictionary<int, string>();
            DebugConfig.timing_file = new Dictionary<int, string>();
            DebugConfig.chip_config_word = "";
            DebugConfig.coff_file = "";
            DebugConfig.hex_file = "";
            DebugConfig.max_breakpoints = 0;
            DebugConfig.processor = "";
            // ReadReg, run by every instance constructor, overwrites this path.
            DebugConfig.process_file = start_path + "\\tools\\bin\\processor.ini";
            DebugConfig.has_eep = false;
            // Stays -1 until a device index is assigned through DeviceIndex.
            DebugConfig.device_index = -1;
            DebugConfig.device_type = (int)Device.Type.LINKV2;
            DebugConfig.step_out = false;
            DebugConfig.condition_break = "";
            DebugConfig.debug_interrupt = true;
            DebugConfig.device_type_list = new int[] { (int)Device.Type.LINKV2, (int)Device.Type.ESLINK3I, (int)Device.Type.HR10M, (int)Device.Type.ESLINK1, (int)Device.Type.ESLINK2, (int)Device.Type.ESLINK3, (int)Device.Type.ESLINK3A, (int)Device.Type.ESLINK3B };
            DebugConfig.ptr_len = 1;
            DebugConfig.verify_after_download = true;
            DebugConfig.caliword_len = 0;
            // 0xFFFF matches what SetChipInfo derives for a 16-bit chip with the default filter.
            DebugConfig.default_mark = 0xFFFF;
            DebugConfig.default_value = 0xFFFF;
            DebugConfig.eepinfo = new EEPRomInfo();
            DebugConfig.sfr_addr = 0;
            DebugConfig.sfr_lenth = 0;
            DebugConfig.sfr_ranges = new List<Tuple<int,int>>();
            DebugConfig.iap_file = "";
            DebugConfig.iap_init_addr = 0;
            DebugConfig.iap_erase_addr = 0;
            DebugConfig.iap_erase_selector = 0;
            DebugConfig.iap_program_page = 0;
            DebugConfig.iap_uninit_addr = 0;
            DebugConfig.iap_verify_addr = 0;
            DebugConfig.iap_size = 0;
            DebugConfig.iap_page_size = 0;
            DebugConfig.rom_start_address = 0;
            DebugConfig.ram_start_address = 0x20000000;
            DebugConfig.user_ram_size = 0x3000;
            DebugConfig.gdb_file = "";
            DebugConfig.server_file = start_path + "\\LinkServer.exe";
            DebugConfig.elf_file = "";
            DebugConfig.reset_function = "";
            DebugConfig.support_device_list = new List<int>();
            DebugConfig.config_mask0 = "";
            DebugConfig.config_mask1 = "";
            DebugConfig.defaultfilter = "f";
            DebugConfig.condition_stat = "";
            DebugConfig.operation_setting = 0x07;
            // Needs index_xml, assigned above, so it must stay after that assignment.
            ReadIndexXML();
        }

        /// <summary>
        /// Per-instance source of chip data; SetChipInfo reaches it as this.chip_config because a
        /// local array of the same name hides it there.
        /// </summary>
        ChipConfig chip_config = new ChipConfig();
        /// <summary>
        /// Every construction reruns ReadReg, which overwrites the shared process_file for all
        /// instances.
        /// </summary>
        public DebugConfig() {
            ReadReg();
        }

        /// <summary>
        /// Looks up chipname and rewrites most shared fields from the chip's row, its per-device
        /// timing rows and the other tables of the ChipConfig. Columns are read by index; int.Parse
        /// on a non-numeric column throws and stops the update partway.
        /// </summary>
        public void SetChipInfo(string chipname)
        {   
            // Name	ChipID	ChipID_LinkV2	ChipID_ESLink	ROMSize	RAMSize	EEPROMSize	EEPROMAddr	EEPROMOperate	SFRStAddr	SFREndAddr	
            // OCPStAddr	OCPEndAddr	Cadence	EEDataWide	CandebugFlag	IsSupportEP	Processor	InitialFsr	BreakNum	WriteTime
            // RegBitNum	SperateRomAndEep	ChipNameAlias	CfgReset	FileFrom	DefaultFiltering	OtherMaskForCfgWords
            string[] chip_config = this.chip_config.GetChipInfo(chipname);
            // Keyed by device ID; each row gives the timing file path at 0, ID fields at 1 to 3, a
            // "start;stop" hex address pair at 4 and a custom mode string at 5.
            Dictionary<int, string[]> chip_timing_config = this.chip_config.GetChipTimingInfo(chipname);

            // Column 0 is doubled, e.g. 8192 gives 16384; columns 0, 1 and 3 must hold integers or
            // int.Parse throws.
            rom_size = int.Parse(chip_config[0]) * 2;
            ram_size = int.Parse(chip_config[1]);
            max_breakpoints = int.Parse(chip_config[3]);
            processor = chip_config[8];
            support_device_list = this.chip_config.GetChipDeviceInfoInt(chipname);  // 获取支持的Device类型，不区分di_st文件的Index

            // Column 15 gives the word width; an empty or null value falls back to 16.
            string bit = chip_config[15];
            if (bit == null || bit == "")
            {
                bit = "16";
            }

            string hasotherwork = chip_config[24];
            if (hasotherwork == null || hasotherwork == "")
            {
                hasotherwork = "0";
            }
            caliword_len = int.Parse(hasotherwork);

            // Column 25 only matters when it is exactly "1", which selects the 0xFFFF mark with a
            // 0x0000 value below.
            string ipcore = chip_config[25];
            if (ipcore == null || ipcore == "")
            {
                ipcore = "0";
            }
            // An empty column falls back to "f", which leads to the width-based mask below.
            defaultfilter = chip_config[26];
            if (defaultfilter == null || defaultfilter == "")
            {
                defaultfilter = "f";
            }
            condition_stat = chip_config[11];
            // Width 32 gives -1, all 32 bits set, for both values. Otherwise ipcore "1" or filter
            // "0" gives mark 0xFFFF and value 0; else both become 2^width - 1, e.g. width 14 gives
            // 0x3FFF and width 16 gives 0xFFFF.
            if (bit == "32")
            {
                default_value = -1;
                default_mark = -1;
            }
            else
            {
                if (ipcore == "1")
                {
                    default_mark = 0xFFFF;
                    default_value = 0x0000;
                }
                else if(defaultfilter == "0")
                {
                    default_mark = 0xFFFF;
                    default_value = 0x0000;
                }
                else
                {
                    default_mark = Convert.ToInt32(Math.Pow(2, int.Parse(bit))) - 1;
                    default_value = default_mark;
                }
            }
            // An empty column 20 means 1; any other text must parse as an integer.
            if (chip_config[20] == "")
            {
                ptr_len = 1;
            }
            else
            {
                ptr_len = int.Parse(chip_config[20]);
            }
            // Only exactly "0" clears step_out; an empty column sets it.
            if (chip_config[5] == "0")
            {
                step_out = false;
            }
            else
            {
                step_out = true;
            }

            // Fresh dictionaries, so no entry from the previous chip remains; the loop keys come
            // from a dictionary and are distinct, so Add cannot collide.
            chip_type = new Dictionary<int, int>();
            chip_info = new Dictionary<int, string>();
            timing_file = new Dictionary<int, string>();
            foreach (KeyValuePair<int, string[]> kv in chip_timing_config)
            {
                // Substring(2) drops a two-character prefix such as 0x before parsing hex, e.g.
                // "0x1A" gives 26; a value shorter than two characters makes Substring throw.
                chip_type.Add(kv.Key, int.Parse(kv.Value[2].Substring(2), System.Globalization.NumberStyles.HexNumber));
                // For LINKV2 the ID string is fields 1, 2 and 3, each left-padded to 8 hex digits,
                // then eight zeros: 32 hex digits when each field fits in 8. E.g. field 1 "0x5"
                // gives "00000005" as the first block.
                if (kv.Key == this.chip_config.DeviceIDDict["LINKV2"])
                {
                    string str_chip_ID_linkv2 = kv.Value[3].Substring(2).PadLeft(8, '0');
                    string str_chip_ID = kv.Value[2].Substring(2).PadLeft(8, '0');
                    string str_core_ID = kv.Value[1].Substring(2).PadLeft(8, '0');
                    chip_info.Add(kv.Key, str_core_ID + str_chip_ID + str_chip_ID_linkv2 + "00000000");
                }
                else
                {
                    // Other devices use narrower blocks of 4, 2 and 4 digits, left-padded by
                    // FixString but never cut, so a longer value widens its block.
                    string str_id_linkv2 = FixString(kv.Value[3].Substring(2), 4);
                    string str_id = FixString(kv.Value[2].Substring(2), 2);
                    string str_core_id = FixString(kv.Value[1].Substring(2), 4);
                    string custom_mode = kv.Value[5];
                    // Column 22 goes into the string as plain text after a "0"; an empty value
                    // becomes "0".
                    string caliword_st = chip_config[22];
                    if (caliword_st == "")
                    {
                        caliword_st = "0";
                    }
                    // HR10M and ESLINK2 get a longer string that embeds a 16-bit checksum of the
                    // timing file's data.
                    if (kv.Key == this.chip_config.DeviceIDDict["HR10M"] || kv.Key == this.chip_config.DeviceIDDict["ESLINK2"])
                    {
                        Int32 cksum = 0;
                        // With no timing file on disk the checksum stays 0.
                        if (File.Exists(kv.Value[0]))
                        {
                            using (StreamReader sr = File.OpenText(kv.Value[0]))
                            {
                                string str_timing = sr.ReadToEnd();

                                sr.Close();
                                string[] starts = kv.Value[4].Split(';');
                                // Both bounds are hex and inclusive, so the buffer holds stop -
                                // start + 1 bytes; e.g. "0;FF" gives 256 bytes.
                                int start = Convert.ToInt32(starts[0], 16);   // 读取timing文件的开始地址
                                int stop = Convert.ToInt32(starts[1], 16);    // 读取timing文件的结束地址
                                // Prefilled with 0xFF bytes (width 16 gives mask 0xFFFF), so
                                // addresses the hex text never writes still count as 0xFF in the
                                // sum.
                                byte[] byte_data = Utils.InitByteArray(stop - start + 1, 1, 16);//以1为初始化
                                // The Ignore range covers every non-negative address, so a record
                                // outside the start..stop window stops copying without making the
                                // parse fail.
                                Utils.HexInfo hex_info = new Utils.HexInfo {StartAddress = start, Size = stop - start + 1, Ignore = new Tuple<int, int>(0, Int32.MaxValue) };
                                int ret = Utils.HexStringToByteArray(str_timing, ref byte_data, hex_info);
                                // Any parse error, such as a bad record checksum, gives checksum 0
                                // rather than a partial sum.
                                if (ret == 0)
                                {
                                    cksum = Utils.GetChecksum(byte_data);//校验和
                                }
                                else
                                {
                                    cksum = 0;
                                }
                            }
                        }

                        string str_id_core = "00000000";
                        // Column 35, with any 0x or 0X removed, replaces the eight-zero block when
                        // it is not empty.
                        if (chip_config[35] != "")   // 内核类型
                        {
                            str_id_core = chip_config[35].Replace("0x", "").Replace("0X", "");
                        }
                        // Layout: the 4-digit block from field 3, the checksum as 4 lowercase hex
                        // digits, the 2-digit block from field 2, the 4-digit block from field 1,
                        // "0" plus column 22, the column-35 block, eight zeros and the custom mode
                        // text. E.g. checksum 0x1FE renders as "01fe".
                        chip_info.Add(kv.Key, str_id_linkv2 + (Convert.ToString(cksum, 16).PadLeft(4, '0')) + str_id + str_core_id + "0" + caliword_st + str_id_core + "00000000" + custom_mode);
                    }
                    else
                    {
                        // Every other device gets the three blocks, with "0000" where the checksum
                        // would be and "00" at the end.
                        chip_info.Add(kv.Key, str_id_linkv2 + "0000" + str_id + str_core_id + "00");
                    }
                }

                // Stored for every device, LINKV2 included.
                timing_file.Add(kv.Key, kv.Value[0]);
            }
            string[] eep_items;
            // Column 13 is "flag;start;size;wordtype;candebug". Only a flag of exactly "1" enables
            // EEPROM; start is hex, the rest decimal, and missing trailing items leave 0. E.g.
            // "1;2000;256" gives start 0x2000 and size 256.
            if (chip_config[13] == "")
            {
                has_eep = false;
                eepinfo = new EEPRomInfo();
            }
            else
            {
                eep_items = chip_config[13].Split(';');
                if (eep_items[0] == "1")
                {
                    has_eep = true;
                    eepinfo = new EEPRomInfo();
                    if(eep_items.Length >= 2)
                    {
                        eepinfo.startaddr = Convert.ToInt32(eep_items[1],16);
                    }
                    if (eep_items.Length >= 3)
                    {
                        eepinfo.size = Int32.Parse(eep_items[2]);
                    }
                    if (eep_items.Length >= 4)
                    {
                        eepinfo.wordtype = Int32.Parse(eep_items[3]);
                    }
                    if (eep_items.Length >= 5)
                    {
                        eepinfo.candebug = Int32.Parse(eep_items[4]);
                    }
                }
                else
                {
                    has_eep = false;
                    eepinfo = new EEPRomInfo();
                }
            }

            sfr_ranges = this.chip_config.GetSFRInfo(chipname);

            string strCfgMask0 = chip_config[27];             //配置字屏蔽位
            //配置字其他默认值
            string strCfgMask1 = chip_config[28];
            string strCfg = this.chip_config.GetDefaultConfig(chipname);

            // An empty mask becomes a run as long as the chip's default config string, '0' for
            // mask0 and 'F' for mask1; e.g. a 4-character default gives "0000" and "FFFF".
            if (strCfgMask0 == "")
            {
                config_mask0 = strCfgMask0.PadLeft(strCfg.Length, '0');
            }
            else
            {
                config_mask0 = strCfgMask0;
            }

            if (strCfgMask1 == "")
            {
                config_mask1 = strCfgMask1.PadLeft(strCfg.Length, 'F');
            }
            else
            {
                config_mask1 = strCfgMask1;
            }

            // Copied through the properties, which only store into the shared fields.
            IAP iap = this.chip_config.GetIapInfo(chipname);
            this.IapEraseAddr = iap.erase;
            this.IapEraseSelector = iap.erase_selector;
            this.IapFile = iap.name;
            this.IapInitAddr = iap.init;
            this.IapPageSize = iap.page;
            this.IapProgramPage = iap.program_page;
            this.IapSize = iap.size;
            this.IapUnintAddr = iap.uninit;
            this.IapVerifyAddr = iap.verify;
            csr_map = this.chip_config.GetCSRInfo(chipname);
        }

        /// <summary>
        /// Left-pads src with '0' up to len characters and never truncates: ("1A", 4) gives "001A",
        /// while ("12345", 4) stays "12345". A null src throws on Length.
        /// </summary>
        public String FixString(String src, int len)
        {
            String fixedstring = src;
            int lenth = src.Length;
            if (lenth < len)
            {
                for (int i = 0; i < len - lenth; i++)
                {
                    fixedstring = "0" + fixedstring;
                }
            }
            return fixedstring;
        }

        /// <summary>
        /// Reads the current toolchain folder from HKCU: the ToolChains key's "current" value names
        /// a subkey whose "path" value is that folder.
        /// </summary>
        private void ReadReg()
        {
            string path;
            // Any missing key or value yields a null that throws on the next call, and the catch
            // turns every such failure into an empty path.
            try
            {    
                RegistryKey usettingkey = Registry.CurrentUser;
                RegistryKey sKey = usettingkey.OpenSubKey("SOFTWARE").OpenSubKey("IXBEREX").OpenSubKey("ToolChains");
                string sKeyName = sKey.GetValue("current").ToString();
                RegistryKey tKey = sKey.OpenSubKey(sKeyName);
                path = tKey.GetValue("path").ToString();
            }
            catch (Exception)
            {
                path = "";
            }

            // Without a registry path, the file is looked for under a fixed folder inside the
            // startup folder.
            if (path != "")
            {
                process_file = path + "\\tools\\bin\\processor.ini";
            }
            else
            {
                process_file = start_path + "\\EVMERIA v1.0\\tools\\bin\\processor.ini";
            }
        }

        /// <summary>
        /// Static because the static constructor calls it.
        /// </summary>
        private static void ReadIndexXML()  // 读取IDE固件版本
        {
            // Seeds zero versions so the three keys exist even if index.xml has no ide element.
            firm_version_dict = new Dictionary<int, int>();
            firm_version_dict.Add((int)Device.Type.LINKV2, 0);
            firm_version_dict.Add((int)Device.Type.HR10M, 0);
            firm_version_dict.Add((int)Device.Type.ESLINK2, 0);

            XmlReader reader = XmlReader.Create(index_xml);
            while (reader.Read())
            {
                // Each ide start tag overwrites all three entries, so the last one in the file
                // wins. Attributes parse as hex, e.g. "1A" gives 26. A missing attribute gives 0,
                // because Convert.ToInt32 of a null string returns 0, while non-hex text throws.
                if (reader.Name == "ide" && reader.IsStartElement())
                {
                    string firmver = reader.GetAttribute("firmver");
                    string firmver10m = reader.GetAttribute("firmver10m");
                    string firmverlink2 = reader.GetAttribute("firmverlink2");
                    firm_version_dict[(int)Device.Type.LINKV2] = Convert.ToInt32(firmver, 16);
                    firm_version_dict[(int)Device.Type.HR10M] = Convert.ToInt32(firmver10m, 16);
                    firm_version_dict[(int)Device.Type.ESLINK2] = Convert.ToInt32(firmverlink2, 16);
                }
            }
            reader.Close();
        }

        /// <summary>
        /// All settings live in static fields shared by every instance; the properties above are
        /// their only public access.
        /// </summary>
        private static string start_path;
        private static string index_xml;
        private static string reg_name;
        private static string chip_name;
        private static Dictionary<int,int> chip_type;
        private static Int32 rom_size;
        private static Int32 ram_size;
        private static Dictionary<int, string> chip_info;
        private static Dictionary<int, string> timing_file;
        private static String chip_config_word;
        private static string coff_file;
        private static string hex_file;
        private static Int32 max_breakpoints;
        private static string processor;
        private static string process_file;
        private static Boolean has_eep;
        private static Int32 device_index;
        private static Int32 device_type;
        private static Boolean step_out;
        private static string condition_break;
        private static Boolean debug_interrupt;
        private static Int32[] device_type_list;
        private static Int32 ptr_len;
        private static Boolean verify_after_download;
        private static Int32 caliword_len;
        private static Int32 default_mark;
        private static Int32 default_value;
        private static EEPRomInfo eepinfo;
        private static Int32 sfr_addr;
        private static Int32 sfr_lenth;
        private static List<Tuple<int, int>> sfr_ranges;
        private static Dictionary<int, int> firm_version_dict;
        private static String iap_file;
        private static UInt32 iap_init_addr;
        private static UInt32 iap_erase_addr;
        private static UInt32 iap_erase_selector;
        private static UInt32 iap_program_page;
        private static UInt32 iap_uninit_addr;
        private static UInt32 iap_verify_addr;
        private static UInt32 iap_size;
        private static UInt32 iap_page_size;
        private static UInt32 rom_start_address;
        private static UInt32 ram_start_address;
        private static UInt32 user_ram_size;
        private static String gdb_file;
        private static String server_file;
        private static String elf_file;
        private static String reset_function;
        private static List<int> support_device_list;
        private static string config_mask0 = "";
        private static string config_mask1 = "";
        private static string defaultfilter;
        private static string condition_stat;
        private static byte operation_setting;
        private static Dictionary<string, int> csr_map;
    }
}
