/*
 * Holds the selected chip's settings and turns a chip name, through ChipManagement lookups, into
 * ROM and RAM sizes, a chip type, a default value and a download string. Nearly all fields are
 * static, so every instance shares one chip selection, and the most recently constructed instance
 * decides device_type. Setting ChipName refreshes the sizes, type and default value through
 * SetChipInfo. The device open check and close call go straight to DllCaller.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace ProgramUI
{
    public class ProgramConfig
    {
        private ChipManagement chip_manage;
        private static string chip_name = "";

        private static int chip_type = 1;
        private static int rom_size = 1024 * 128;
        private static int ram_size = 1024 * 64;
        public static string defaultval = "";


        private static string chip_info = "";
        private static string timing_file = "";
        private static string chip_config_word = "";

        /// <summary>
        /// Holds the HR10M code until a constructor maps the model's device type.
        /// </summary>
        private static int device_type = 0x501;
        private static int device_index = -1;
        private static Dictionary<string, int> device_map = new Dictionary<string, int>();
        private string plateform = Application.StartupPath
            + @"\Configure\Platform\";
        static ProgramConfig()
        {
            device_map.Add("HR10M", 0x501);
            device_map.Add("ICD", 0x200);
        }
        public ProgramConfig(ModelDll model)
        {
            // Throws KeyNotFoundException if the model's DeviceType is neither "HR10M" nor "ICD".
            device_type = device_map[model.DeviceType];
            chip_manage = new ChipManagement(model);
        }
        public string DefaultValue
        {
            get { return defaultval; }
        }
        public int RomSize
        {
            get { return rom_size; }
        }

        public int RamSize
        {
            get { return ram_size; }
        }

        public int ChipType
        {
            get { return chip_type; } set { chip_type = value; }
        }

        public string ChipName
        {
            get { return chip_name; }
            set
            {
                 
                chip_name = value;
                SetChipInfo(chip_name);
            }
        }

        public int DeviceType
        {
            get { return device_type; }
        }
        public int DeviceIndex
        {
            get { return device_index; }
            set { device_index = value; }
        }

        public ChipManagement GetChipManagement()
        {
            return this.chip_manage;
        }
        public string GetDownloadChipInfo(string name_chip)
        {
            string download_chipinfo;
            string[] timinginfo = chip_manage.GetChipTimingInfo(name_chip);
            string voltageinfo = this.chip_manage.GetChipVoltage(name_chip).PadLeft(2,'0');
            string timereg1 = timinginfo[3].Substring(2).PadLeft(4, '0');
            string timereg2 = timinginfo[2].Substring(2).PadLeft(2, '0');
            string timereg3 = timinginfo[1].Substring(2).PadLeft(4, '0');

            string name = timinginfo[5];
            
            // Layout is timing field 3 (4 digits), "0000", timing field 2 (2 digits), timing field
            // 1 (4 digits), voltage (2 digits), sixteen zeros, then the name from timing field 5.
            // Each timing field loses its first two characters and is zero-padded on the left, so
            // field 2 "0x5" becomes "05".
            download_chipinfo = timereg1 + "0000" + timereg2 + timereg3 + voltageinfo + "0000000000000000"+name;
            return download_chipinfo;
        }

        public string GetTimingFileName(string name_chip)
        {
            string timing_file = chip_manage.GetChipTimingInfo(name_chip)[0];
            return timing_file;
        }

        public void SetChipInfo(string name)
        {
            try
            {
                string[] chipinfo = this.chip_manage.GetChipInfo(name);
              
                string[] timinginfo = chip_manage.GetChipTimingInfo(name);
                // The fields are assigned one after another, so if a later parse fails, the
                // earlier ones keep their new values and the error only appears in a message box.
                rom_size = int.Parse(chipinfo[0]);
                ram_size = int.Parse(chipinfo[1]);
                // Timing field 2 is read as hexadecimal after dropping its first two characters,
                // so "0x1A" gives 26.
                chip_type = Convert.ToInt32(timinginfo[2].Substring(2), 16);
                defaultval = chipinfo[14];
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "\n" + e.Source);
            }
        }

        public bool IsDeviceOpen()
        {
            // A return value of 0 from the DLL means the device is open.
            if (DllCaller.IsDeviceOpened() == 0)
            {
                return true;
            }
            return false;
        }
        public void CloseDevice()
        {
            DllCaller.CloseDevice();
        }
    }
}
