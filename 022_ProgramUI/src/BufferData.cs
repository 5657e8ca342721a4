using System;

namespace ProgramUI
{
    // 缓冲区信息: the ROM/EEPROM layout of the current chip, from ChipManagement.GetChipInfo.
    // Sizes are in 2-byte words; the image (GetTotalInitArray) is in bytes, ROM first, then the
    // EEPROM at its real byte address.
    public class BufferData
    {
        private string chip;
        private int romSize;
        private int eepStart;
        private int eepSize;
        private bool eepExist;
        private string defaultValue;
        private string align;
        private byte[] initArray;
        private DataFormat dataFormat = new DataFormat();

        public BufferData(string chip, string[] chipinfo)
        {
            this.chip = chip;
            romSize = Convert.ToInt32(chipinfo[0]);
            // EEPROM field: "1;startHex;size;..." (the same layout as Configuration.DebugConfig reads).
            string[] eep = chipinfo[13].Split(';');
            eepExist = eep[0] == "1" && eep.Length > 2;
            if (eepExist)
            {
                eepStart = Convert.ToInt32(eep[1], 16);
                eepSize = int.Parse(eep[2]);
            }
            defaultValue = chipinfo[14];
            align = chipinfo[17];
            initArray = new byte[(eepExist ? ChipRomTotalSize : romSize) * 2];
            for (int i = 0; i < initArray.Length; i++)
                initArray[i] = (byte)DefaultValueInt;
        }

        public int ChipRomSize { get { return romSize; } }
        public int ChipRomTotalSize { get { return eepStart + eepSize; } }
        public bool EEPRomExist { get { return eepExist; } }
        public int GetEEPRomRealAddr { get { return eepStart * 2; } }
        public int GetEEPRomSize { get { return eepSize; } }
        // 16 bytes a row.
        public int MaxLine { get { return (romSize * 2 + 15) / 16; } }
        public int GetEEPMaxline { get { return (eepSize * 2 + 15) / 16; } }
        public string DefAlign { get { return align; } }
        public string DefaultValue { get { return defaultValue; } }
        // Only "0x00" fills with zero, as ModelDll.SetHexDefaultFillValue and Grid read it.
        public int DefaultValueInt { get { return defaultValue == "0x00" ? 0x00 : 0xFF; } }
        public int DefaultMarkInt { get { return defaultValue == "0x00" ? 0x0000 : 0xFFFF; } }
        public byte[] GetTotalInitArray { get { return initArray; } }

        public byte[] GetByteArray(string str)
        {
            return dataFormat.GetByteArray(str);
        }
    }
}
