/*
 * Holds where a flash loader sits in RAM and the offsets of its functions. It fills those offsets
 * from the loader's .map symbol table and builds the flash sector list from the FlashDevice record
 * in the loaded image. LoadFromMap must run before LoadSectors, because LoadSectors reads that
 * record at the iap_flash_device offset.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JLinkServer
{
	public class IapInfo
	{
    public const uint
      flash_address_offset = 0x84,
      flash_size_offset = 0x88,
      sector_offset = 0xA0;
    public string filename = "";
    /// <summary>
    /// Offsets counted from the loader image base; LoadFromMap overwrites each one whose symbol
    /// line it meets.
    /// </summary>
    public uint
      iap_init = 0x01,
      iap_erase = 0x41,
      iap_erase_sector = 0x87,
      iap_program_page = 0xD5,
      iap_uninit = 0x21,
      iap_verify = 0x03,
      iap_flash_device = 0x1B0;
    public uint ram_start = 0x20000000;
    public uint iap_end_addr = 0x20000800;
		//start_address, end_address
		public List<Tuple<uint, uint>> sectors;

		public IapInfo(string IapFile)
		{
      filename = IapFile;
		}


    /// <summary>
    /// Takes the text from the first "0x" up to the next space and parses it as hex, so a line
    /// holding "0x000001F4 " yields 0x1F4. With no "0x" or no following space, Substring throws,
    /// the exception is swallowed and 0 comes back, so 0 doubles as the failure value.
    /// </summary>
    private uint get_address(string str)
		{
			try {
				string token = str.Substring(str.IndexOf("0x"));
				token = token.Substring(0, token.IndexOf(' '));
				return Convert.ToUInt32(token, 16);
			}
			catch (Exception) {
				
			}
			return 0;
    }
    /// <summary>
    /// Scans the .map beside the loader file with a small state machine. State 0 waits for the
    /// "Image Symbol Table" line, 1 takes addresses from known symbol lines, 2 means a line of '='
    /// ended the table, and 3 means an address parsed as 0 and stays stuck there. Only ending in
    /// state 2 returns true, so a missing header or terminator also fails.
    /// </summary>
    public bool LoadFromMap()
    {
      if (filename == "") {
        return false;
      }
      string FileName = Path.ChangeExtension(filename, ".map");
      if (!File.Exists(FileName)) {
        return false;
      }
      StreamReader sr = new StreamReader(FileName);
      int Status = 0;
      while (!sr.EndOfStream) {
        string line = sr.ReadLine();
        switch (Status) {
          case 0:
            if (line.Trim() == "Image Symbol Table") {
              Status = 1;
            }
            break;
          case 1:
            if (line.Trim().StartsWith("Init  ")) {
              iap_init = get_address(line);
              if (iap_init == 0) {
                Status = 3;
              }
            } else if (line.Trim().StartsWith("EraseSector   ")) {
              iap_erase_sector = get_address(line);
              if (iap_erase_sector == 0) {
                Status = 3;
              }
           } else if (line.Trim().StartsWith("UnInit ")) {
              iap_uninit = get_address(line);
              if (iap_uninit == 0) {
                Status = 3;
              }
            } else if (line.Trim().StartsWith("EraseChip   ")) {
              iap_erase = get_address(line);
              if (iap_erase == 0) {
                Status = 3;
              }
						} else if (line.Trim().StartsWith("ProgramPage  ")) {
							iap_program_page = get_address(line);
							if (iap_program_page == 0) {
								Status = 3;
							}
						} else if (line.Trim().StartsWith("FlashDevice  ")) {
							iap_flash_device = get_address(line);
							if (iap_flash_device == 0) {
								Status = 3;
							}
						} else if(line.StartsWith("=================================")){//readed all
              Status = 2;
            }
            break;
          case 2://readed all
            break;
          case 3://error
            break;
        }
      }
      if (Status != 2) {//error while reading
        return false;
      }
      return true;
    }

		/// <summary>
		/// Reads (size, start) word pairs from sector_offset inside the FlashDevice record until a
		/// pair of all ones, then expands each group. Sectors of that size follow from its start
		/// until one ends at or past the byte before the next group's start; the last group runs
		/// until flash_address plus a sector's end reaches flash_end. Pairs (0x400, 0x0), (0x800,
		/// 0x1000) give 0x0-0x3FF through 0xC00-0xFFF, then 0x1000-0x17FF onward. With no pairs the
		/// list stays empty.
		/// </summary>
		public bool LoadSectors(HexFile iap_file)
		{
			sectors = new List<Tuple<uint, uint>>();
			var internal_sectors = new List<Tuple<uint, uint>>();

			uint flash_address = iap_file.get_jlink_data_u32(flash_address_offset + iap_flash_device);
			uint flash_size = iap_file.get_jlink_data_u32(flash_size_offset + iap_flash_device);
			uint flash_end = flash_address + flash_size - 1;



			uint current_offset = iap_flash_device + sector_offset;
			while (true) 	{
				uint sector_size = iap_file.get_jlink_data_u32(current_offset);
				current_offset += 4;
				uint sector_count = iap_file.get_jlink_data_u32(current_offset);
				current_offset += 4;
				if (sector_size == 0xFFFFFFFF && sector_count == 0xFFFFFFFF) {
					break;
				}
				internal_sectors.Add(new Tuple<uint, uint>(sector_size, sector_count));
			}

			var iter = internal_sectors.GetEnumerator();
			if (iter.MoveNext()) {
				Tuple<uint, uint> previous = iter.Current;
				while (iter.MoveNext()) {
					uint i = 0;
					Tuple<uint, uint> sector;
					do {
						uint sector_start_address = previous.Item2 + (i++) * previous.Item1;
						uint sector_end_address = sector_start_address + previous.Item1 - 1;
						sector = new Tuple<uint, uint>(sector_start_address, sector_end_address);
						sectors.Add(sector);
					}
					while (sector.Item2 + 1 < iter.Current.Item2);
					previous = iter.Current;
				}
				uint j = 0;
				Tuple<uint, uint> ss;
				do {
					uint sector_start_address = previous.Item2 + (j++) * previous.Item1;
					uint sector_end_address = sector_start_address + previous.Item1 - 1;
					ss = new Tuple<uint, uint>(sector_start_address, sector_end_address);
					sectors.Add(ss);
				}
				while (flash_address + ss.Item2 < flash_end);
			}

			return true;
		}
	}
}
