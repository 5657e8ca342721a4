/*
 * Describes a chip's memory layout, with ROM and RAM ranges plus flash sections keyed by start
 * address, and keeps a progress title and percent that one thread can set while another reads.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace draleLia.iDebugger32
{
    class ChipMemoryInfo
    {
        internal class SectionInfo
        {
            public uint start_addr, size, page_size;
        };

        internal uint rom_start = 0, rom_size = 64 * 1024;
        internal uint ram_start = 0x20000000, ram_size = 4 * 1024;

        /// <summary>
        /// Keyed by start address, so adding a second section at an existing address makes Add
        /// throw.
        /// </summary>
        internal Dictionary<uint, SectionInfo> sec_infos = new Dictionary<uint, SectionInfo>();

        internal ChipMemoryInfo()
        {
            SectionInfo sec1 = new SectionInfo();
            sec1.start_addr = 0;
            // 256-byte pages, so the 64 KB section below holds 256 pages.
            sec1.page_size = 4 * 64;
            sec1.size = 64 * 1024;

            sec_infos.Add(sec1.start_addr, sec1);
        }
    };
    
    class ProgressStatus
    {
        string title = "";
        int percent = 0;
        Object obj = new Object();

        internal void SetStatus(string cur_title, int cur_percent)
        {
            // One lock around both writes means GetStatus never sees a new title paired with an
            // old percent.
            lock (obj)
            {
                title = cur_title;
                percent = cur_percent;
            }
        }

        internal void GetStatus(ref string cur_title, ref int cur_percent)
        {
            lock (obj)
            {
                cur_title = title;
                cur_percent = percent;
            }
        }
    }
}
