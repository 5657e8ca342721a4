using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ProgramUI;
using Xunit;

// 009's chip files as the programmer reads them from Configure\ beside it: ChipManagement, and the config
// dialogs ModelDll.OpenConfigDialog sets up (Config for HR10M, Config_ICD for ICD). ModelDll and UserInterface
// hold WPF windows, which Mono cannot load, so these sources are compiled into the tests beside the members of
// those two classes that they use (below).
public class ChipDataTests
{
    [Fact]
    public void Mcu8aFillsTheConfigGridsOfBothProgrammersAndTheirWordsFollowTheEdits()
    {
        if (InChild.Ran(this)) return;
        foreach (string device in new[] { "HR10M", "ICD" })
        {
            ModelDll model = new ModelDll { DeviceType = device };
            ChipManagement manage = new ChipManagement(model);
            Assert.Equal(new[] { "MCU8A" }, manage.ChipArray);
            string word = manage.GetDefaultConfig("MCU8A");
            Assert.Equal("3FFB003F", word);
            if (device == "HR10M")
                Assert.True(File.Exists(manage.GetChipTimingInfo("MCU8A")[0]));

            // As OpenConfigDialog: configaddr's default 0x8000, HR10M's check word 1.
            Form dialog;
            Func<string> build;
            if (device == "HR10M")
            {
                Config config = new Config(false, 4096, 0x8000, 1, 0, model);
                config.SetChip("MCU8A", manage, null, word);
                dialog = config;
                build = config.GetProperties;
            }
            else
            {
                Config_ICD config = new Config_ICD(false, 4096, 0x8000, 0, 0, model);
                config.SetChip("MCU8A", manage, null, word);
                dialog = config;
                build = config.GetProperties;
            }
            // The rows the dialog's PropertyGrid shows.
            object rows = dialog.Controls.OfType<PropertyGrid>().Single().SelectedObject;
            PropertyDescriptorCollection grid = TypeDescriptor.GetProperties(rows, new Attribute[] { BrowsableAttribute.Yes });
            Assert.Equal(new[] { "FOSC=RC", "WDTEN=Off", "CP=003F" }, grid.Cast<PropertyDescriptor>().Select(p => p.Name + "=" + p.GetValue(rows)));

            grid["FOSC"].SetValue(rows, "XT");
            grid["WDTEN"].SetValue(rows, "On");
            grid["CP"].SetValue(rows, "15");
            Assert.Equal("3FFD0015", build());
            dialog.Dispose();
        }
    }
}

namespace ProgramUI
{
    // The members of 022's ModelDll and UserInterface that ChipManagement, Config and Config_ICD use.
    public class ModelDll
    {
        public string DeviceType;
        public static string AddSpace(string s) { return s; }
    }

    public class UserInterface
    {
        public void UpdateToUI(string text) { }
    }
}
