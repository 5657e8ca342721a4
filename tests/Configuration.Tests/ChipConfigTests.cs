using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Configuration.Tests
{
    /// <summary>The chip database read from Configure\Platform (MCU8A and MCU8X: 8-bit, MCU32A and MCU32R: 32-bit).</summary>
    public class ChipConfigTests
    {
        [Fact]
        public void UsefulChipsFollowBitsAndCansimulate()
        {
            if (InChild.Ran(this)) return;
            var cc = new ChipConfig();
            // In name order: the first is a new project's chip.
            Assert.Equal(new[] { "MCU32A", "MCU32R" }, cc.GetUsefulChips("HR32Bit"));
            Assert.Equal(new[] { "MCU32A", "MCU32R" }, cc.GetUsefulChips("CPP"));
            // MCU8X has cansimulate="0" and is not offered.
            Assert.Equal(new[] { "MCU8A" }, cc.GetUsefulChips("EVMERIA"));
            Assert.Equal(new[] { "MCU8A" }, cc.GetUsefulChips("HASM"));
            Assert.Empty(cc.GetUsefulChips("Keil"));
        }

        [Fact]
        public void ChipInfoIsReadByPosition()
        {
            if (InChild.Ran(this)) return;
            var cc = new ChipConfig();
            string[] info = cc.GetChipInfo("MCU8A");
            Assert.Equal(45, info.Length);
            Assert.Equal("4096", info[0]);
            Assert.Equal("256", info[1]);
            Assert.Equal("MCU8A", info[8]);
            Assert.Equal("1;F000;128;8;1", info[13]);
            Assert.Equal("14", info[15]);
            Assert.Equal("", info[21]);
            Assert.Equal("0x00001234", info[35]);
            Assert.Equal("0", info[44]);
            Assert.Equal("RomSize: 4096 words; RamSize: 256 bytes; Pins: 20", cc.GetChipSizeInfo("MCU8A"));
            // sramsize, when given, is the RAM figure shown.
            Assert.Equal("RomSize: 32768 words; RamSize: 8192 bytes; Pins: 48", cc.GetChipSizeInfo("MCU32A"));
            Assert.Equal("startup_mcu32a.s", cc.GetStartupFile("MCU32A"));
            Assert.Equal(new List<int> { 0x200, 0x501 }, cc.GetChipDeviceInfoInt("MCU8A"));
            PSW psw = cc.GetPSW("MCU8A");
            Assert.Equal("0x03", psw.addr);
            Assert.Equal(new[] { "Z", "2" }, psw.bits[1]);
        }

        [Fact]
        public void ConfigItemsAndDefaultConfig()
        {
            if (InChild.Ran(this)) return;
            var cc = new ChipConfig();
            Assert.Equal("3FFB", cc.GetDefaultConfig("MCU8A"));
            Assert.Equal("", cc.GetDefaultConfig("NOCHIP"));

            // One item per configbit/enterbyte, whether written with an end tag or not; the
            // HR10M config block is left out.
            List<ConfigItem> items = cc.GetConfigItems("MCU8A");
            Assert.Equal(new[] { "FOSC", "WDTEN", "CP" }, items.Select(i => i.config_name));
            ConfigItem fosc = items[0];
            Assert.Equal("Oscillator", fosc.box_name);
            Assert.Equal("0", fosc.control_type);
            Assert.Equal("0x8000", fosc.byte_value);
            Assert.Equal("System_Config", fosc.item_type);
            Assert.Equal("0x3", fosc.default_value);
            Assert.Equal("2", fosc.value_len);
            Assert.Equal("LP,XT,HS,RC", fosc.text_list);
            Assert.Equal("0", fosc.byte_index);
            ConfigItem cp = items[2];
            Assert.Equal("0x3F", cp.value_max);
            Assert.Equal("1", cp.byte_index);
            Assert.Equal("protect bits", cp.note);
            Assert.Empty(cc.GetConfigItems("NOCHIP"));
        }

        [Fact]
        public void TimingEntriesByDevice()
        {
            if (InChild.Ran(this)) return;
            var cc = new ChipConfig();
            Dictionary<int, string[]> timing = cc.GetChipTimingInfo("MCU8A");
            Assert.Equal(new[] { 0x200, 0x501 }, timing.Keys.OrderBy(k => k));
            string[] hr10m = timing[0x501];
            Assert.True(File.Exists(hr10m[0]), hr10m[0]);
            Assert.EndsWith("HR10M\\MCU8A.hex", hr10m[0]);
            Assert.Equal(new[] { "0x0001", "0x12", "0x0034", "0000;FFFF", "01" }, hr10m.Skip(1));
            // An empty name means no timing file.
            Assert.Equal("", timing[0x200][0]);
            var ex = Assert.ThrowsAny<System.Exception>(() => cc.GetChipTimingInfo("NOCHIP"));
            Assert.StartsWith("NOCHIP", ex.Message);
        }

        [Fact]
        public void PeripheralsIncludeDerivedCopies()
        {
            if (InChild.Ran(this)) return;
            var cc = new ChipConfig();
            Assert.Null(cc.GetPeripherals("MCU8A"));
            Dictionary<string, List<Peripheral>> groups = cc.GetPeripherals("MCU32A");
            Assert.Equal(new[] { "GPIO", "UART" }, groups.Keys.OrderBy(k => k));
            Peripheral a = groups["GPIO"][0], b = groups["GPIO"][1];
            Assert.Equal(0x40000000u, a.BaseAddr);
            Assert.Equal(3, a.Access);
            Assert.Equal(0x400, a.AddrBlock.Size);
            Assert.Equal("GPIOA_IRQ", a.Interrupt.Name);
            Register data = a.Registers[0], dir = a.Registers[1];
            Assert.Equal(-1, data.ResetMask);
            Assert.Equal(4, dir.Offset);
            Assert.Equal(2, dir.Access);
            Assert.Equal(0xFFFF, dir.ResetValue);
            Assert.Equal(new[] { 0, 1 }, new[] { data.Fields[0].Offset, data.Fields[0].Length });
            Assert.Equal(new[] { 4, 4 }, new[] { data.Fields[1].Offset, data.Fields[1].Length });
            Assert.Equal(1, data.Fields[1].Access);
            Assert.Equal("HIGH", data.Fields[0].EnumValues[1].Name);
            Assert.Equal(1, data.Fields[0].EnumValues[1].Value);
            // GPIOB is GPIOA with its own name, address and interrupt.
            Assert.Equal("GPIOB", b.Name);
            Assert.Equal(0x40000400u, b.BaseAddr);
            Assert.Equal(4, b.Interrupt.Value);
            Assert.Equal(3, a.Interrupt.Value);
            Assert.Equal("DIR", b.Registers[1].Name);
            // An empty resetValue reads as 0.
            Assert.Equal(0, groups["UART"][0].Registers[0].ResetValue);
        }
    }
}
