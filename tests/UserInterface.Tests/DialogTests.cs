/*
 * Drives each dialog through InChild.Show, whose callback acts as the user, then checks what the
 * dialog exposes once it closes. FakeProcess.Attach gives a target that records each memory
 * operation as a text line in Calls, with addresses in hex and lengths in decimal. Reads are
 * served from its Memory, and a non-zero Result makes an operation fail. Some settings are
 * assigned on a DebugConfig instance that is then discarded or never passed in. The dialogs must
 * therefore read those settings from state shared beyond the instance. Each test starts with the
 * InChild.Ran check and returns early when it is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Configuration;
using Xunit;

namespace UserInterface.Tests
{
    /// <summary>Each dialog 011 opens, opened the way 011 opens it, given input and read back as 011 reads it.</summary>
    public class DialogTests
    {
        [Fact]
        public void FillRam_FillsTheRangeWithTheValue()
        {
            if (InChild.Ran(this)) return;
            FakeProcess target = FakeProcess.Attach();
            // As 011 for an 8-bit chip with 256 bytes of RAM.
            FillRam win = new FillRam(1);
            win.start_addr = 0;
            win.fill_range = 256;
            win.max_addr = 255;
            // With type 1 the addresses are formatted as four hex digits: start 0 gives 0000 and
            // max 255 gives 00FF.
            win.SetRange();
            Assert.Equal("0000", win.txtStart.Text);
            Assert.Equal("00FF", win.txtEnd.Text);

            DialogResult res = InChild.Show(win, f =>
            {
                // Past the RAM: refused, the dialog stays open.
                win.txtEnd.Text = "100";
                win.btnOK.PerformClick();
                Assert.NotEqual("", win.lblMessage.Text);
                // Not a byte.
                win.txtEnd.Text = "1F";
                win.txtValue.Text = "1AA";
                win.btnOK.PerformClick();
                Assert.Equal("Value is invailed value.", win.lblMessage.Text);
                // No fill reaches the target while any field is invalid.
                Assert.Empty(target.Calls);

                win.txtStart.Text = "10";
                win.txtValue.Text = "AA";
                // Start 10 and end 1F are hex, which gives 0x1F - 0x10 + 1 = 16 bytes, so the call
                // is logged as FillMemory 10 16 AA.
                win.btnOK.PerformClick();
            });

            Assert.Equal(DialogResult.OK, res);
            Assert.Equal(new[] { "FillMemory 10 16 AA" }, target.Calls.ToArray());
        }

        [Fact]
        public void FillRam_ATargetThatRefusesTheFillKeepsTheDialogOpen()
        {
            if (InChild.Ran(this)) return;
            FakeProcess target = FakeProcess.Attach();
            // A non-zero result makes the target refuse the fill.
            target.Result = 5;
            FillRam win = new FillRam(2);
            win.start_addr = 0x20000000;
            win.fill_range = 0x100;
            win.max_addr = 0x200000FF;
            // Type 2 formats addresses with eight hex digits, so 0x20000000 shows as 20000000.
            win.SetRange();
            Assert.Equal("20000000", win.txtStart.Text);

            DialogResult res = InChild.Show(win, f =>
            {
                // The value is left at its default 00 and the range is 0x100, so the logged call
                // is FillMemory 20000000 256 00, and the failure keeps the dialog open for Cancel.
                win.btnOK.PerformClick();
                Assert.Equal("Fill RAM failed.", win.lblMessage.Text);
                win.btnCancel.PerformClick();
            });

            Assert.Equal(DialogResult.Cancel, res);
            Assert.Equal(new[] { "FillMemory 20000000 256 00" }, target.Calls.ToArray());
        }

        [Fact]
        public void ExportRam_SavesTheRangeReadFromTheTarget()
        {
            if (InChild.Ran(this)) return;
            FakeProcess target = FakeProcess.Attach();
            // Each byte holds three times its address, so exported values can be traced: address
            // 0x10 holds 0x30.
            for (uint i = 0; i < 64; i++)
                target.Memory[i] = (byte)(i * 3);
            // A unique temporary folder keeps parallel runs apart, and the finally block removes
            // it.
            string dir = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // As 011 for an 8-bit chip: saveram.txt in the output folder, RAM size 64.
                ExportRam win = new ExportRam(1);
                win.SetFilepath(Path.Combine(dir, "saveram.txt"));
                win.MaxAddr = 64;
                win.Range = 64;
                // The end is MaxAddr - 1, so 64 gives 003F.
                Assert.Equal("003F", win.txtEnd.Text);

                DialogResult res = InChild.Show(win, f =>
                {
                    // Hex 40 is 64, one past the last address.
                    win.txtEnd.Text = "40";
                    win.btnOK.PerformClick();
                    Assert.Equal("The value you input is out of range. Valid range: 0000 to 003F.", win.lblMessage.Text);
                    win.txtStart.Text = "10";
                    win.txtEnd.Text = "21";
                    // From 10 to 21 inclusive is 0x21 - 0x10 + 1 = 18 bytes, read in one call.
                    win.btnOK.PerformClick();
                });

                Assert.Equal(DialogResult.OK, res);
                Assert.Equal(new[] { "ReadMemory 10 18" }, target.Calls.ToArray());
                string[] lines = File.ReadAllLines(Path.Combine(dir, "saveram.txt"));
                Assert.Equal(2, lines.Length);
                // Text output puts 16 bytes on a line after a four-digit address, so 18 bytes give
                // one full line and a line of two: 0x20 * 3 = 0x60 and 0x21 * 3 = 0x63.
                Assert.Equal("0010: 30 33 36 39 3C 3F 42 45 48 4B 4E 51 54 57 5A 5D", lines[0]);
                Assert.Equal("0020: 60 63", lines[1]);

                // A .bin file holds the bytes themselves.
                ExportRam bin = new ExportRam(1);
                bin.SetFilepath(Path.Combine(dir, "ram.bin"));
                bin.MaxAddr = 64;
                bin.Range = 4;
                Assert.Equal(DialogResult.OK, InChild.Show(bin, f => bin.btnOK.PerformClick()));
                // The start is left at 0 and the range is 4, so the bytes come from addresses 0 to
                // 3: 0, 3, 6 and 9.
                Assert.Equal(new byte[] { 0, 3, 6, 9 }, File.ReadAllBytes(Path.Combine(dir, "ram.bin")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Searches all nested controls by Name and casts the first match, so a missing name throws
        /// and a wrong type fails the cast.
        /// </summary>
        static T Find<T>(Control owner, string name) where T : Control
        {
            return (T)owner.Controls.Find(name, true)[0];
        }

        [Fact]
        public void ConfigDialog_EditsTheConfigWordOfAChipFromItsChipFile()
        {
            if (InChild.Ran(this)) return;
            // Looks up controls by the item names FOSC, WDTEN and CP, which the dialog creates
            // from the chip's config items.
            ChipConfig chip_config = new ChipConfig();
            // As 011's config-word command.
            ConfigDialog config = new ConfigDialog(false, "8");
            config.SetChip("MCU8A", chip_config);
            config.Text = "MCU8A";
            config.SetProperties(chip_config.GetDefaultConfig("MCU8A"));
            config.MoveToCenter();

            InChild.Show(config, f =>
            {
                // The default words 3FFB 003F: FOSC (word 0 bits 0-1) = 3 "RC", WDTEN (bit 2) = 0 "Off", CP (word 1 bits 0-5) = 3F.
                Assert.Equal("RC", Find<ComboBox>(config, "FOSC").Text);
                Assert.Equal("Off", Find<ComboBox>(config, "WDTEN").Text);
                Assert.Equal("3F", Find<TextBox>(config, "CP").Text);
                Assert.Equal("8", config.txtCrystal.Text);

                // CP above its valuemax is refused.
                Find<TextBox>(config, "CP").Text = "40";
                config.btnOK.PerformClick();
                // The refused value leaves save false and the dialog stays open for the next
                // edits.
                Assert.False(config.save);

                Find<ComboBox>(config, "WDTEN").SelectedIndex = 1;
                Find<ComboBox>(config, "FOSC").SelectedIndex = 1;
                Find<TextBox>(config, "CP").Text = "15";
                config.txtCrystal.Text = "12";
                // Word 0 goes from 3FFB to 3FFD: clearing bits 0 to 2 gives 3FF8, WDTEN at index 1
                // sets bit 2 for 3FFC, and FOSC at index 1 sets bits 0 to 1 to 1 for 3FFD. CP hex
                // 15 makes word 1 0015.
                config.btnOK.PerformClick();
            });

            // As 011 reads it back: the save flag, the word and the crystal.
            Assert.True(config.save);
            Assert.Equal("3FFD0015", config.ConfigWord);
            Assert.Equal("12", config.crystal_value);

            // A stored word too short for the items throws, which 011 answers by padding it with F.
            ConfigDialog again = new ConfigDialog(false, "");
            again.SetChip("MCU8A", chip_config);
            // ThrowsAny accepts ArgumentException or any subclass, so the exact exception type is
            // not pinned down.
            Assert.ThrowsAny<ArgumentException>(() => again.SetProperties("3F"));
            // Padding the short word with F to eight characters gives 3FFBFFFF, which
            // SetProperties accepts.
            again.SetProperties("3FFB".PadRight(8, 'F'));
            again.Dispose();
        }

        [Fact]
        public void DeviceSelect_OffersTheChipsOfTheProjectType()
        {
            if (InChild.Ran(this)) return;
            // As 011's chip-select command for a 32-bit project whose chip is not set yet.
            DeviceSelect dialog = new DeviceSelect("", "HR32Bit");
            dialog.StartPosition = FormStartPosition.CenterScreen;
            DialogResult res = InChild.Show(dialog, f =>
            {
                Assert.Equal(new object[] { "MCU32A", "MCU32R" }, new List<object>(dialog.lstChips.Items.Cast<object>()).ToArray());
                dialog.btnOK.PerformClick();
                // OK without a selection only sets the message and does not close the dialog.
                Assert.Equal("Please select a chip firstly.", dialog.lblMessage.Text);
                dialog.lstChips.SelectedIndex = 0;
                Assert.Contains("RAM: 8192", dialog.lblInfo.Text);
                dialog.btnOK.PerformClick();
            });
            Assert.Equal(DialogResult.OK, res);
            Assert.Equal("MCU32A", dialog.CurChip);

            // An 8-bit project: MCU8A is offered and shown as the current chip; MCU8X (cansimulate="0") is not.
            DeviceSelect eight = new DeviceSelect("MCU8A", "EVMERIA");
            Assert.Equal(DialogResult.OK, InChild.Show(eight, f =>
            {
                Assert.Single(eight.lstChips.Items.Cast<object>());
                Assert.Equal("MCU8A", eight.lstChips.SelectedItem);
                eight.btnOK.PerformClick();
            }));
            Assert.Equal("MCU8A", eight.CurChip);
        }

        [Fact]
        public void DebugSetting_VerifyAndInterruptRoundTrip()
        {
            if (InChild.Ran(this)) return;
            DebugConfig config = new DebugConfig();
            // A single condition value leaves the ignore-interrupt box enabled, as the first half
            // of this test shows.
            config.ConditionState = "1";
            // As 011's debug-settings command: interrupts debugged, no verify.
            DebugSetting debug_setting = new DebugSetting();
            debug_setting.IsInterrupt = true;
            debug_setting.IsVerify = false;
            // The order matters for the checks: SetCheckBox loads the verify box and SetInterrupt
            // loads the interrupt box, which shows the inverse of IsInterrupt.
            debug_setting.SetCheckBox();
            debug_setting.SetInterrupt();
            DialogResult res = InChild.Show(debug_setting, f =>
            {
                Assert.False(debug_setting.chkVerify.Checked);
                Assert.True(debug_setting.chkIgnoreInterrupt.Enabled);
                Assert.False(debug_setting.chkIgnoreInterrupt.Checked);
                debug_setting.chkVerify.Checked = true;
                debug_setting.chkIgnoreInterrupt.Checked = true;
                debug_setting.btnOK.PerformClick();
            });
            Assert.Equal(DialogResult.OK, res);
            Assert.True(debug_setting.IsVerify);
            // Checking ignore-interrupt turns IsInterrupt false, so the box and the property stay
            // inverse on the way out.
            Assert.False(debug_setting.IsInterrupt);

            // A chip whose condition word decides: bit 0 set locks "ignore interrupt" on.
            config.ConditionState = "0;0;0;0;0;1;1;1;1;1";
            // The break string is 4 + 36 = 40 characters long.
            config.ConditionBreak = "8080" + new string('0', 36);
            DebugSetting locked = new DebugSetting();
            locked.IsInterrupt = true;
            locked.SetInterrupt();
            Assert.False(locked.chkIgnoreInterrupt.Enabled);
            Assert.True(locked.chkIgnoreInterrupt.Checked);
            locked.Dispose();
        }

        [Fact]
        public void VoltageDialog_ReturnsTheChosenIndex()
        {
            if (InChild.Ran(this)) return;
            // The second argument is the starting index, so index 1 shows 3.3V.
            VoltageDialog dialog = new VoltageDialog(new[] { "5V", "3.3V", "3V" }, 1);
            DialogResult res = InChild.Show(dialog, f =>
            {
                Assert.Equal("3.3V", dialog.cmbVoltage.Text);
                dialog.cmbVoltage.SelectedIndex = 2;
                dialog.btnOK.PerformClick();
            });
            Assert.Equal(DialogResult.OK, res);
            Assert.Equal(2, dialog.Index);
        }

        [Fact]
        public void OperationSetting_StatusByteFollowsTheAreas()
        {
            if (InChild.Ran(this)) return;
            // 0x87 has bits 0, 1, 2 and 7 set, which is why all three boxes start checked.
            new DebugConfig().OperateSetting = 0x87;
            OperationSetting win = new OperationSetting();
            DialogResult res = InChild.Show(win, f =>
            {
                Assert.True(win.chkProgram.Checked && win.chkOption.Checked && win.chkEEPRom.Checked);
                win.chkEEPRom.Checked = false;
                win.btnOK.PerformClick();
            });
            Assert.Equal(DialogResult.OK, res);
            // Bit 2 (EEPROM) cleared; the bits the dialog does not show stay.
            Assert.Equal(0x83, win.GetStatus());
        }

        [Fact]
        public void UpdateToolchainsWindow_ReturnsTheCheckedToolChains()
        {
            if (InChild.Ran(this)) return;
            UpdateToolchainsWindow win = new UpdateToolchainsWindow();
            // Init leaves every item checked, so unchecking index 0 leaves only the second one.
            win.Init(new List<string> { "EVMERIA 1.0", "EVMERIA 2.0" });
            DialogResult res = InChild.Show(win, f =>
            {
                win.lstToolchains.SetItemChecked(0, false);
                win.btnOK.PerformClick();
            });
            Assert.Equal(DialogResult.OK, res);
            Assert.Equal(new[] { "EVMERIA 2.0" }, win.GetCheckedItems().ToArray());
        }

        [Fact]
        public void MultiDirSetting_EditsTheDirectoryList()
        {
            if (InChild.Ran(this)) return;
            // As 011's MultiDirEditor.
            MultiDirSetting dlg = new MultiDirSetting();
            // Entries are separated by semicolons, and the relative entry stays as written in the
            // result.
            dlg.PathString = "inc;..\\lib";
            dlg.SetBaseURL("file:///tmp/project/");
            DialogResult res = InChild.Show(dlg, f =>
            {
                // Two entries give three items, and the last item, once edited, becomes a new
                // entry appended at the end.
                Assert.Equal(3, dlg.lstDirs.Items.Count);
                dlg.lstDirs.SelectedIndex = 0;
                dlg.lstDirs.ShowEditorControl("include");
                // Each edit is committed before the next selection, and PathString joins the
                // entries again with semicolons.
                dlg.lstDirs.ExitEdit(false);
                dlg.lstDirs.SelectedIndex = 2;
                dlg.lstDirs.ShowEditorControl("src");
                dlg.lstDirs.ExitEdit(false);
                dlg.btnOK.PerformClick();
            });
            Assert.Equal(DialogResult.OK, res);
            Assert.Equal("include;..\\lib;src", dlg.PathString);
        }

        [Fact]
        public void EEPROMGrid_ShowsTheEEPROMAndWritesAnEditedByte()
        {
            if (InChild.Ran(this)) return;
            FakeProcess target = FakeProcess.Attach();
            // MCU8A: EEPROM at F000, 128 bytes.
            new DebugConfig().ChipName = "MCU8A";
            target.Memory[0xF000] = 0x11;
            target.Memory[0xF07F] = 0x7F;
            using (Form host = new Form())
            {
                // The control is added to a form that is shown before SetData loads the grid from
                // the target.
                EEPROMGrid control = new EEPROMGrid(256);
                host.Controls.Add(control);
                host.Show();
                control.SetData();

                Assert.Equal(new[] { "ReadMemory F000 128" }, target.Calls.ToArray());
                // 128 bytes at 16 per row give 8 rows, and the last row's header is F000 + 0x70 =
                // F070.
                Assert.Equal(8, control.grid.Rows.Count);
                Assert.Equal("F070", control.grid.Rows[7].HeaderCell.Value);
                Assert.Equal("11", control.grid.Rows[0].Cells[0].Value);
                // Row 7, column 15 is F000 + 7 * 16 + 15 = F07F.
                Assert.Equal("7F", control.grid.Rows[7].Cells[15].Value);

                control.grid.Rows[0].Cells[5].Value = "5a";
                // Editing a cell writes straight to the target at row address plus column, F000 +
                // 5, and the value is normalized to uppercase.
                Assert.Equal("WriteMemory F005 5A", target.Calls[1]);
                Assert.Equal("5A", control.grid.Rows[0].Cells[5].Value);
                // Not a byte: nothing is written and the old value comes back.
                control.grid.Rows[0].Cells[6].Value = "zz";
                Assert.Equal(2, target.Calls.Count);
                // The old value is 00 because that byte was never set in the target's memory.
                Assert.Equal("00", control.grid.Rows[0].Cells[6].Value);
            }
        }

        [Fact]
        public void ConnectSetting_ReturnsTheChosenAdapter()
        {
            if (InChild.Ran(this)) return;
            // As 011: the adapters found, the connected one selected.
            ConnectSetting win = new ConnectSetting();
            win.AddItem("ESLink A");
            win.AddItem("ESLink B");
            // The cast to object selects the item-based overload, which matches by value; the call
            // with 0 below selects by index.
            win.SetSelectedItem((object)"ESLink B");
            DialogResult res = InChild.Show(win, f =>
            {
                Assert.Equal("ESLink B", win.Selected);
                win.SetSelectedItem(0);
                win.btnOK.PerformClick();
            });
            Assert.Equal(DialogResult.OK, res);
            Assert.Equal("ESLink A", win.Selected);
        }

        [Fact]
        public void AboutBox_OpensAndCloses()
        {
            if (InChild.Ran(this)) return;
            AboutBox ab = new AboutBox();
            Assert.Equal(DialogResult.OK, InChild.Show(ab, f => ab.btnOK.PerformClick()));
            // The product label is filled in by the dialog itself, not by the test.
            Assert.Equal("Adeptool", ab.lblProduct.Text);
        }
    }
}
