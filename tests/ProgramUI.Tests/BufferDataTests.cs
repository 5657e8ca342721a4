using ProgramUI;
using Xunit;

// The programmer's buffer layout and hex text rules; these run without WPF.
public class BufferDataTests
{
    static string[] ChipInfo(string romsize, string eeprom, string defaultval)
    {
        // Only indices 0, 13, 14 and 17 are set; the other fields stay empty strings.
        string[] info = new string[28];
        for (int i = 0; i < info.Length; i++) info[i] = "";
        info[0] = romsize; info[13] = eeprom; info[14] = defaultval; info[17] = "16";
        return info;
    }

    [Fact]
    public void EepromFollowsRomAtItsRealAddressAndTheImageIsFilledWithTheDefault()
    {
        BufferData b = new BufferData("HR7P90", ChipInfo("4096", "1;2000;128", "0x00"));
        Assert.True(b.EEPRomExist);
        // The EEPROM field "1;2000;128" gives 0x2000 words at byte address 0x4000. The total is
        // 0x2000 + 128 words, and the image holds two bytes per word.
        Assert.Equal(0x4000, b.GetEEPRomRealAddr);
        Assert.Equal(0x2000 + 128, b.ChipRomTotalSize);
        Assert.Equal((0x2000 + 128) * 2, b.GetTotalInitArray.Length);
        Assert.All(b.GetTotalInitArray, x => Assert.Equal(0, x));
        // 4096 words × 2 bytes / 16 bytes per line = 512 lines; the EEPROM's 128 words give 16.
        Assert.Equal(4096 * 2 / 16, b.MaxLine);
        Assert.Equal(16, b.GetEEPMaxline);
        Assert.Equal(new byte[] { 0xFF, 0xFF }, b.GetByteArray("FFFF"));
    }

    [Fact]
    public void WithoutEepromTheImageIsTheRomOnlyAndAnyOtherDefaultFillsFF()
    {
        BufferData b = new BufferData("HR7P153", ChipInfo("1024", "", "0xFF"));
        Assert.False(b.EEPRomExist);
        Assert.Equal(2048, b.GetTotalInitArray.Length);
        Assert.All(b.GetTotalInitArray, x => Assert.Equal(0xFF, x));
        Assert.Equal(0, b.GetEEPMaxline);
        // The 0xFF default becomes the mark 0xFFFF, one per 16-bit word.
        Assert.Equal(0xFFFF, b.DefaultMarkInt);
    }

    [Fact]
    public void DataFormatSwapsWordsAndRoundTripsHexText()
    {
        DataFormat f = new DataFormat();
        byte[] bytes = f.GetByteArray("0A1B2C3D");
        Assert.Equal("0A1B2C3D", f.ConvertByteArrayToString(bytes));
        // ConverseArray reverses each group of the given width: width 2 swaps byte pairs, width 4
        // reverses whole words.
        Assert.Equal(new byte[] { 0x1B, 0x0A, 0x3D, 0x2C }, f.ConverseArray(f.GetByteArray("0A1B2C3D"), 2));
        Assert.Equal(new byte[] { 0x3D, 0x2C, 0x1B, 0x0A }, f.ConverseArray(f.GetByteArray("0A1B2C3D"), 4));
        // The last piece holds whatever is left over, so it can be shorter.
        Assert.Equal(new[] { "ABC", "DE" }, f.GetStringArray("ABCDE", 3));
    }
}
