/*
 * Checks what setting DebugConfig.ChipName derives for an 8-bit and a 32-bit chip, and that
 * ProcessFile follows the current tool chain in the registry. A single ChipName assignment fills
 * sizes, limits, EEPROM data, device lists and the per-device ChipInfo and TimingFile entries.
 * Each body runs only when InChild.Ran(this) returns false.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace Configuration.Tests
{
    public class DebugConfigTests
    {
        [Fact]
        public void ChipName8BitSetsSizesAndChipIds()
        {
            if (InChild.Ran(this)) return;
            var dc = new DebugConfig();
            // The keys are device codes written in decimal: 512 is 0x200, 1281 is 0x501 and 1538
            // is 0x602.
            Assert.Equal(new Dictionary<int, int> { { 512, 0x103 }, { 1281, 0x205 }, { 1538, 0x310 } }, dc.FirmVersionDict);
            dc.ChipName = "MCU8A";
            Assert.Equal("MCU8A", dc.ChipName);
            // 8192 is twice the 4096 ROM words ChipConfig reports for MCU8A.
            Assert.Equal(8192, dc.RomSize);
            Assert.Equal(256, dc.RamSize);
            Assert.Equal(4, dc.MaxBreakpoints);
            Assert.Equal("MCU8A", dc.Processor);
            Assert.Equal(2, dc.CaliWordLenth);
            Assert.Equal(1, dc.PtrLenth);
            Assert.True(dc.StepOut);
            Assert.Equal(0x3FFF, dc.DefaultMark);
            Assert.Equal(0x3FFF, dc.DefaultValue);
            Assert.True(dc.HasEEP);
            // These are the last four fields of MCU8A's chip info string 1;F000;128;8;1.
            Assert.Equal(new[] { 0xF000, 128, 8, 1 }, new[] { dc.EEPInfo.startaddr, dc.EEPInfo.size, dc.EEPInfo.wordtype, dc.EEPInfo.candebug });
            Assert.Equal(new List<int> { 0x200, 0x501 }, dc.SupportDeviceList);
            // 0x12 is the chip number that also forms the middle of both ChipInfo strings below.
            Assert.Equal(0x12, dc.ChipType[0x200]);
            // ICD: timingver, 0000, chipnum, timingnum, 00.
            Assert.Equal("0034" + "0000" + "12" + "0001" + "00", dc.ChipInfo[0x200]);
            // HR10M: the 16-bit sum of the timing hex over 0000-FFFF (blank bytes 0xFF) is fc0e;
            // then the reset voltage "1", ChipIDWord and BurnerExtra "01".
            Assert.Equal("0034" + "fc0e" + "12" + "0001" + "0" + "1" + "00001234" + "00000000" + "01", dc.ChipInfo[0x501]);
            Assert.EndsWith("MCU8A.hex", dc.TimingFile[0x501]);
            Assert.Equal(new[] { Tuple.Create(0, 4), Tuple.Create(0x18C, 1) }, dc.SFRRanges);
            Assert.Equal("00000000", dc.ConfigMask0);
            Assert.Equal("FFFFFFFF", dc.ConfigMask1);
        }

        [Fact]
        public void ChipName32BitGivesLinkV2Id()
        {
            if (InChild.Ran(this)) return;
            var dc = new DebugConfig();
            dc.ChipName = "MCU32A";
            // 65536 is twice MCU32A's 32768 ROM words. This chip's ChipInfo is keyed by 0x602 and
            // holds four eight-digit hex fields.
            Assert.Equal(65536, dc.RomSize);
            Assert.Equal(4, dc.PtrLenth);
            Assert.Equal(-1, dc.DefaultMark);
            Assert.False(dc.HasEEP);
            Assert.Equal("00000001" + "00000020" + "00000002" + "00000000", dc.ChipInfo[0x602]);
            Assert.Empty(dc.CSRMap);
        }

        [Fact]
        public void ProcessorFileFollowsCurrentToolChain()
        {
            if (InChild.Ran(this)) return;
            // A DebugConfig made after the registry write uses the tc2 path plus
            // \tools\bin\processor.ini, so the path is read when the object is created.
            Assert.EndsWith("\\EVMERIA v1.0\\tools\\bin\\processor.ini", new DebugConfig().ProcessFile);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXBEREX\\ToolChains"))
            {
                k.SetValue("current", "tc2");
                k.CreateSubKey("tc2").SetValue("path", "/opt/tc2");
            }
            Assert.Equal("/opt/tc2\\tools\\bin\\processor.ini", new DebugConfig().ProcessFile);
        }
    }
}
