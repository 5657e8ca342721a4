/*
 * Holds the addresses of the Init, EraseSector, UnInit, EraseChip, ProgramPage and FlashDevice
 * symbols of an IAP image, and the flash sector layout built from them. LoadFromMap reads the map
 * file next to filename, finds the Image Symbol Table section and replaces the default values with
 * the parsed addresses. LoadSectors then reads the flash start, the flash size and a sector table
 * from a HexFile at offsets past iap_flash_device, and expands that table into (first, last)
 * address ranges. LoadSectors therefore depends on iap_flash_device being correct, and LoadFromMap
 * sets it when it succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace draleLia.iDebugger32
{
    internal class IAPInfo
    {
        /// <summary>
        /// Path of the IAP image; the map file is looked for next to it, with the extension changed
        /// to .map.
        /// </summary>
        public string filename = "";

        /// <summary>
        /// Defaults used until LoadFromMap overwrites them with addresses from the map file.
        /// </summary>
        public uint iap_init = 1;
        public uint iap_erase = 65;
        public uint iap_erase_sector = 135;
        public uint iap_program_page = 213;
        public uint iap_uninit = 33;
        public uint iap_verify = 3;
        public uint iap_flash_device = 432;

        public uint ram_start = 0x20000000;
        public uint iap_end_addr = 0x20000800;

        /// <summary>
        /// Byte offsets added to iap_flash_device to reach the flash start address, the flash size
        /// and the first sector entry in the data read through HexFile.
        /// </summary>
        public const uint flash_address_offset = 132;
        public const uint flash_size_offset = 136;
        public const uint sector_offset = 160;
        /// <summary>
        /// Filled by LoadSectors with (first address, last address) pairs; null until LoadSectors
        /// runs.
        /// </summary>
        public List<Tuple<uint, uint>> sectors = null;

        #region Methods
        /// <summary>
        /// Takes the first "0x" token up to the next space and parses it as hex; for example, "Init
        /// 0x00000001 Thumb" gives 1. Any exception, such as no "0x" or no following space, yields
        /// 0, which LoadFromMap treats as a failed symbol.
        /// </summary>
        private uint get_address(string str)
        {
            //what a terrible work
            try
            {
                int index = str.IndexOf("0x");
                string p = str.Substring(index);
                index = p.IndexOf(' ');
                p = p.Substring(0, index);
                return Convert.ToUInt32(p, 16);
            }
            catch(Exception)
            {
            }
            return 0;
        }

        public bool LoadFromMap()
        {
            if(string.IsNullOrEmpty(filename)) return false;
            string mapfile = Path.ChangeExtension(filename, ".map");
            if(!File.Exists(mapfile)) return false;

            StreamReader reader = new StreamReader(mapfile);
            // State 0 scans for the section heading, 1 reads symbols, 2 means the closing rule
            // line was reached, and 3 means an address failed to parse. States 2 and 3 ignore all
            // remaining lines.
            int state = 0;
            while(!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                switch(state)
                {
                    case 0:
                        if(line.Trim() == "Image Symbol Table")
                            state = 1;
                        break;
                    case 1:
                        if(line.Trim().StartsWith("Init  ")) //Attention the two spaces
                        {
                            iap_init = get_address(line);
                            if(iap_init == 0)
                                state = 3;
                        }
                        else if(line.Trim().StartsWith("EraseSector   "))
                        {
                            iap_erase_sector = get_address(line);
                            if(iap_erase_sector == 0)
                                state = 3;
                        }
                        else if(line.Trim().StartsWith("UnInit "))
                        {
                            iap_uninit = get_address(line);
                            if(iap_uninit == 0)
                                state = 3;
                        }
                        else if(line.Trim().StartsWith("EraseChip   "))
                        {
                            iap_erase = get_address(line);
                            if(iap_erase == 0)
                                state = 3;
                        }
                        else if(line.Trim().StartsWith("ProgramPage  "))
                        {
                            iap_program_page = get_address(line);
                            if(iap_program_page == 0)
                                state = 3;
                        }
                        else if(line.Trim().StartsWith("FlashDevice  "))
                        {
                            iap_flash_device = get_address(line);
                            if(iap_flash_device == 0)
                                state = 3;
                        }
                        else if(line.StartsWith("================================="))
                            state = 2;
                        break;
                    case 2:
                        break;
                    case 3: //abort
                        break;
                }
            }
            reader.Close();
            // Succeeds only if the rule line ending the symbol section was reached with no parse
            // failure before it; reaching end of file in state 0 or 1 also fails.
            if(state != 2) return false;
            return true;
        }

        public bool LoadSectors(HexFile iap_file)
        {
            sectors = new List<Tuple<uint, uint>>(); //clear prev

            List<Tuple<uint, uint>> flashsectors = new List<Tuple<uint, uint>>();
            // Start and size come from fixed offsets past iap_flash_device, and endaddress is the
            // last byte: start 0 with size 0x10000 gives 0xFFFF.
            uint startaddress = iap_file.get_jlink_data_u32(flash_address_offset + iap_flash_device);
            uint flashsize = iap_file.get_jlink_data_u32(flash_size_offset + iap_flash_device);
            uint endaddress = startaddress + flashsize - 1;
            // Each sector entry is a pair of 32-bit words, size first and then address. Reading
            // continues until both words of a pair are 0xFFFFFFFF.
            uint read_address = (uint)(iap_flash_device + sector_offset);
            while(true)
            {
                uint sectorsize = iap_file.get_jlink_data_u32(read_address);
                read_address += 4;
                uint sectoraddress = iap_file.get_jlink_data_u32(read_address);
                read_address += 4;
                if(sectorsize == 0xFFFFFFFF && sectoraddress == 0xFFFFFFFF)
                    break;
                flashsectors.Add(new Tuple<uint, uint>(sectorsize, sectoraddress));
            }
            var enumerator = flashsectors.GetEnumerator();
            if(enumerator.MoveNext())
            {
                var previous = enumerator.Current;
                Tuple<uint, uint> current;
                uint n = 0;
                // Example: entries (0x400, 0) and (0x1000, 0x4000). The first entry yields 16
                // sectors, from 0..0x3FF to 0x3C00..0x3FFF, and stops when end + 1 reaches 0x4000.
                while(enumerator.MoveNext())
                {
                    n = 0;
                    // Sectors of the previous size repeat until they reach the next entry's start
                    // address. The do-while always emits at least one sector.
                    do
                    {
                        uint addr = (uint)(previous.Item2 + (n++ * previous.Item1));
                        uint end = addr + previous.Item1 - 1;
                        current = new Tuple<uint, uint>(addr, end);
                        sectors.Add(current);
                    } while(current.Item2 + 1 < enumerator.Current.Item2);
                    previous = enumerator.Current;
                }
                // The last entry has no successor, so it repeats until startaddress plus a
                // sector's end reaches endaddress. Continuing the example with start 0 and end
                // 0xFFFF, it adds 12 sectors of 0x1000 up to 0xF000..0xFFFF.
                n = 0;
                do
                {
                    uint addr = (uint)(previous.Item2 + (n++ * previous.Item1));
                    uint end = addr + previous.Item1 - 1;
                    current = new Tuple<uint, uint>(addr, end);
                    sectors.Add(current);
                } while(startaddress + current.Item2 < endaddress);
            }
            // Returns true in every case, including when the table is empty and sectors stays
            // empty.
            return true;

        }
        #endregion

    }
}
