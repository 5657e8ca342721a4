/*
 * Holds entry addresses and the flash layout for a flash programming image. LoadFromMap overwrites
 * the default addresses with those found in the symbol table of the .map file next to filename.
 * LoadSectors reads the flash start, size and sector descriptors from the image at offsets from
 * iap_flash_device and expands them into sector ranges. LoadSectors therefore relies on
 * iap_flash_device, whether LoadFromMap set it or it kept its default.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32
{
    internal class IAPInfo
    {
        public System.String filename = "";
        public UInt32 iap_init = 0x01;
        public UInt32 iap_erase = 0x41;
        public UInt32 iap_erase_sector = 0x87;
        public UInt32 iap_program_page = 0xD5;
        public UInt32 iap_uninit = 0x21;
        public UInt32 iap_verify = 0x03;
        public UInt32 iap_flash_device = 0x1B0;
        public UInt32 ram_start = 0x20000000;
        public UInt32 iap_end_addr = 0x20001000;
        /// <summary>
        /// Added to iap_flash_device to find the flash start address, the flash size and the first
        /// sector descriptor.
        /// </summary>
        public const UInt32 flash_address_offset = 0x84;
        public const UInt32 flash_size_offset = 0x88;
        public const UInt32 sector_offset = 0xa0;
        /// <summary>
        /// Each entry is (start, end) with an inclusive end; every LoadSectors call rebuilds the
        /// list.
        /// </summary>
        public List<Tuple<UInt32, UInt32>> sectors;

        /// <summary>
        /// Takes the text from the first "0x" up to the next space and parses it as hex, so "Init
        /// 0x1D Code" gives 29. A missing "0x", or no space after the number, throws inside the try
        /// and yields 0.
        /// </summary>
        private UInt32 get_address(System.String str)
        {
            System.String str1;
            UInt32 tmp;

            try
            {
                str1 = str.Substring(str.IndexOf("0x"));
                str1 = str1.Substring(0, str1.IndexOf(' '));
                tmp = Convert.ToUInt32(str1, 16);
            }
            catch (Exception)
            {
                tmp = 0;
            }

            return tmp;
        }

        public Boolean LoadFromMap()
        {
            if (filename == "")
                return false;

            System.String mapfile = System.IO.Path.ChangeExtension(filename, ".map");
            if (System.IO.File.Exists(mapfile) == false)
                return false;

            // State 3 is entered on any zero address and never left, so the rest of the file is
            // ignored and the method returns false. Only reaching the separator line while in
            // state 1 gives state 2 and a true result.
            int state = 0; //0:non-start 1:symbol-start 2:symbol-end 3:error
            System.String line;
            System.IO.StreamReader sr = new System.IO.StreamReader(mapfile);
            while (!sr.EndOfStream)
            {
                line = sr.ReadLine();

                switch (state)
                {
                    case 0:
                        if (line.Trim() == "Image Symbol Table")
                            state = 1;
                        break;
                    case 1:
                        // Each prefix carries trailing spaces, so a longer symbol name that merely
                        // begins with the same word does not match. A symbol that never appears
                        // keeps its default value.
                        if (line.Trim().StartsWith("Init  "))
                        {
                            iap_init = get_address(line);
                            if (iap_init == 0)
                                state = 3;
                        }
                        else if (line.Trim().StartsWith("EraseSector   "))
                        {
                            iap_erase_sector = get_address(line);
                            if (iap_erase_sector == 0)
                                state = 3;
                        }
                        else if (line.Trim().StartsWith("UnInit "))
                        {
                            iap_uninit = get_address(line);
                            if (iap_uninit == 0)
                                state = 3;
                        }
                        else if (line.Trim().StartsWith("EraseChip   "))
                        {
                            iap_erase = get_address(line);
                            if (iap_erase == 0)
                                state = 3;
                        }
                        else if (line.Trim().StartsWith("ProgramPage  "))
                        {
                            iap_program_page = get_address(line);
                            if (iap_program_page == 0)
                                state = 3;
                        }
                        else if (line.Trim().StartsWith("FlashDevice  "))
                        {
                            iap_flash_device = get_address(line);
                            if (iap_flash_device == 0)
                                state = 3;
                        }
                        else if (line.StartsWith("================================="))
                        {
                            // Unlike the symbol checks, the separator is tested on the untrimmed
                            // line, so it must start in the first column.
                            state = 2;
                        }
                        break;
                    case 2:
                        break;
                    case 3:
                        break;
                }
            }
            sr.Close();

            if (state != 2)
                return false;

            return true;
        }

        public Boolean LoadSectors(HexFile iap_file)
        {
            sectors = new List<Tuple<UInt32, UInt32>>();

            var dev_sector_list = new List<Tuple<UInt32, UInt32>>();
            // flash_end_address is inclusive; for example, start 0 and size 0x8000 give 0x7FFF.
            UInt32 flash_address = iap_file.get_jlink_data_u32(flash_address_offset + iap_flash_device);
            UInt32 flash_size = iap_file.get_jlink_data_u32(flash_size_offset + iap_flash_device);
            UInt32 flash_end_address = flash_address + flash_size - 1;

            UInt32 sector_offset_addr = iap_flash_device + sector_offset;

            while (true)
            {
                // Descriptors are read as (size, start) pairs of 4-byte words until both words are
                // 0xFFFFFFFF. The pair order differs from the (start, end) order used in sectors.
                UInt32 sector_size = iap_file.get_jlink_data_u32(sector_offset_addr);
                sector_offset_addr += 4;
                UInt32 sector_start_address = iap_file.get_jlink_data_u32(sector_offset_addr);
                sector_offset_addr += 4;

                if (sector_size == 0xFFFFFFFF && sector_start_address == 0xFFFFFFFF)
                    break;

                dev_sector_list.Add(Tuple.Create<UInt32, UInt32>(sector_size, sector_start_address));
            }

            // add iar flash sector
            var ienum = dev_sector_list.GetEnumerator();
            // With no descriptors nothing is added, and the method still returns true.
            if (ienum.MoveNext() == true)
            {
                Tuple<UInt32, UInt32> current = ienum.Current;
                while (ienum.MoveNext())
                {
                    UInt32 i = 0;
                    Tuple<UInt32, UInt32> tmp;
                    // Each descriptor is repeated at its own size until the sectors reach the next
                    // descriptor's start. The do-while always adds at least one sector.
                    do
                    {
                        // Example: descriptors (size 0x400, start 0) then (size 0x1000, start
                        // 0x2000) give eight 0x400 sectors, from 0–0x3FF up to 0x1C00–0x1FFF. The
                        // loop stops once end + 1 reaches 0x2000.
                        UInt32 sector_start_address = current.Item2 + i * current.Item1;
                        UInt32 sector_end_address = sector_start_address + current.Item1 - 1;
                        tmp = Tuple.Create<UInt32, UInt32>(sector_start_address, sector_end_address);
                        sectors.Add(tmp);
                        i++;
                    } while (tmp.Item2 + 1 < ienum.Current.Item2);
                    current = ienum.Current;
                }
                UInt32 last_i = 0;
                // The last descriptor repeats until the sector end, an offset from flash_address,
                // reaches flash_end_address. For example, a size of 0x1000 from 0 with an end of
                // 0x7FFF gives 8 sectors.
                do
                {
                    UInt32 sector_start_address = current.Item2 + last_i * current.Item1;
                    UInt32 sector_end_address = sector_start_address + current.Item1 - 1;
                    Tuple<UInt32, UInt32> last_tmp = Tuple.Create<UInt32, UInt32>(
                        sector_start_address, sector_end_address);
                    sectors.Add(last_tmp);
                    last_i++;
                } while (flash_end_address > flash_address + sectors[sectors.Count - 1].Item2);
            }

            // Every path returns true, so an empty layout shows up only as an empty sectors list.
            return true;
        }
    }
}
