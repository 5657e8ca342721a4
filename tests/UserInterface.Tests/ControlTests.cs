using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Configuration;
using Xunit;

namespace UserInterface.Tests
{
    public class ControlTests
    {
        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(owner);
        }

        const string ChipXml =
            "<chipinfo>" +
            "<registers type=\"csr\">" +
            "<reg name=\"ACC\" address=\"0xE0\" real_address=\"0x1E0\"><bit name=\"ACC.7\" offset=\"7\"/><bit name=\"ACC.0\" offset=\"0\"/><bit name=\"ACC.2\" offset=\"2\"/></reg>" +
            "<reg name=\"B\" address=\"0xF0\"/>" +
            "</registers>" +
            "<registers><reg name=\"P0\" address=\"0x80\"><bit name=\"P0.1\" offset=\"1\"/><bit name=\"P0.0\" offset=\"0\"/></reg></registers>" +
            "</chipinfo>";

        static SFR NewSFR(Form host)
        {
            string path = Path.Combine(Path.GetTempPath(), "sfr-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, ChipXml);
            SFR sfr = new SFR();
            sfr.Dock = DockStyle.Fill;
            host.Controls.Add(sfr);
            host.Show();
            sfr.FilePath = path;
            sfr.InitTreeList();
            File.Delete(path);
            return sfr;
        }

        [Fact]
        public void SFR_ShowsRegistersAndBitsFromTheChipFile()
        {
            if (InChild.Ran(this)) return;
            using (Form host = new Form())
            {
                SFR sfr = NewSFR(host);
                TreeListViewItemCollection items = sfr.treeListView1.Items;

                Assert.Equal(3, items.Count);
                Assert.Equal(new[] { "ACC", "0x00", "0xE0" }, new[] { items[0].SubItems[0].Text, items[0].SubItems[1].Text, items[0].SubItems[2].Text });
                Assert.Equal("B", items[1].Text);
                Assert.Equal("P0", items[2].Text);
                Assert.True(sfr.HasCSR);
                // real_address wins over address.
                Assert.Equal(0x1E0, sfr.AddrDict["ACC"]);
                Assert.Equal(0x80, sfr.AddrDict["P0"]);
                // Bits are ordered by their offset (the address column).
                Assert.Equal(new[] { "ACC.0", "ACC.2", "ACC.7" }, new[] { items[0].Items[0].Text, items[0].Items[1].Text, items[0].Items[2].Text });

                // A changed value turns red with its bits; the next refresh without change turns it black.
                sfr.DataDict[0x1E0] = 0x85;
                sfr.SetRegValue();
                Assert.Equal("0x85", items[0].SubItems[1].Text);
                Assert.Equal(Color.Red, items[0].SubItems[1].ForeColor);
                Assert.Equal(new[] { "1", "1", "1" }, new[] { items[0].Items[0].SubItems[1].Text, items[0].Items[1].SubItems[1].Text, items[0].Items[2].SubItems[1].Text });
                sfr.SetRegValue();
                Assert.Equal(Color.Black, items[0].SubItems[1].ForeColor);

                // An address the target could not read shows as unsupported.
                sfr.InvalidAddress.Add(0x80);
                sfr.SetRegValue();
                Assert.Equal(Resource_Unsupported, items[2].SubItems[1].Text);
            }
        }

        const string Resource_Unsupported = "The selected chip is not supported.";

        static void Edit(SFR sfr, TreeListViewItem item, int column, string text)
        {
            sfr.treeListView1.StartEditing(item, column);
            Assert.True(sfr.treeListView1.IsEditing);
            sfr.treeListView1.EditText = text;
            sfr.treeListView1.EndEditing(false);
        }

        [Fact]
        public void SFR_EditingAValueWritesItThroughIDebugProcess()
        {
            if (InChild.Ran(this)) return;
            FakeProcess target = FakeProcess.Attach();
            using (Form host = new Form())
            {
                SFR sfr = NewSFR(host);
                TreeListViewItem acc = sfr.treeListView1.Items[0];
                TreeListViewItem p0 = sfr.treeListView1.Items[2];

                // Only the value column opens an editor.
                sfr.treeListView1.StartEditing(acc, 0);
                Assert.False(sfr.treeListView1.IsEditing);

                // 51 / XA devices: the whole value as 4 bytes with WriteRegister, and the cell shows it.
                sfr.Device = (int)ChipType.mcs51;
                Edit(sfr, acc, 1, "12");
                Assert.Equal("WriteRegister 1E0 12-00-00-00", target.Calls[0]);
                Assert.Equal("0x12", acc.SubItems[1].Text);
                Assert.Equal(0x12, sfr.DataDict[0x1E0]);
                // A refused write puts the old text back.
                target.Result = 1;
                Edit(sfr, acc, 1, "34");
                Assert.Equal("0x12", acc.SubItems[1].Text);
                target.Result = 0;
                target.Calls.Clear();

                // Other devices: one byte of memory at the register's address.
                sfr.Device = 0;
                Edit(sfr, p0, 1, "7F");
                // Above a byte: nothing is written.
                Edit(sfr, p0, 1, "1FF");
                // A bit: the parent's shown byte with that bit replaced (0x05 with bit 1 set gives 0x07).
                sfr.DataDict[0x80] = 0x05;
                sfr.SetRegValue();
                Edit(sfr, p0.Items[1], 1, "1");
                Assert.Equal(new[] { "WriteMemory 80 7F", "WriteMemory 80 07" }, target.Calls.ToArray());
            }
        }

        [Fact]
        public void RunClock_StepAndTotalTimeFromCrystalAndCycles()
        {
            if (InChild.Ran(this)) return;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // MCU8A takes 4 clocks per instruction cycle (chip info field 4, cycleratio).
            new DebugConfig().ChipName = "MCU8A";
            using (RunClock clock = new RunClock())
            {
                Func<string, string> text = name => clock.Controls.Find(name, true)[0].Text;

                // 2 MHz (the default crystal), 1000 cycles: 4 * 1000 / 2 MHz = 2 ms.
                clock.SetCycle("1000");
                clock.CalculateTime();
                Assert.Equal("2.0000", text("text_time"));
                Assert.Equal("msec", text("label_ms"));
                Assert.Equal("2.0000", text("text_time_sum"));

                // 1,500,000 cycles: 3 s; the total is 3.002 s.
                clock.SetCycle("1500000");
                clock.CalculateTime();
                Assert.Equal("3.0000", text("text_time"));
                Assert.Equal("secs", text("label_ms"));
                Assert.Equal("3.0020", text("text_time_sum"));
                Assert.Equal("secs", text("label_sum_ms"));

                // Reset clears step and total but keeps the crystal.
                clock.Controls.Find("text_crystal", true)[0].Text = "12";
                clock.Reset();
                Assert.Equal("0", text("text_time_sum"));
                Assert.Equal("12", text("text_crystal"));

                // 12 MHz, 3000 cycles: 1 ms.
                clock.SetCycle("3000");
                clock.CalculateTime();
                Assert.Equal("1.0000", text("text_time_sum"));

                // A crystal that is not a number is reported; the crystal and the total keep their values.
                clock.Controls.Find("text_crystal", true)[0].Text = "x";
                clock.SetCycle("10");
                int told = 0;
                using (System.Windows.Forms.Timer close = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    close.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) { told++; f.DialogResult = DialogResult.OK; } };
                    close.Start();
                    clock.CalculateTime();
                }
                Assert.True(told > 0, "no message");
                Assert.Equal("x", text("text_crystal"));
                Assert.Equal("0", text("text_time"));
                Assert.Equal("1.0000", text("text_time_sum"));
            }
        }

        static T Ctl<T>(Form form, string name)
        {
            return Field<T>(form, name);
        }

        [Fact]
        public void ConditionBreakpoint_OKSavesThe160BitWordWithoutATarget()
        {
            if (InChild.Ran(this)) return;
            draleLia.iDebugEngine.Utils.Instance.IDebugProcess = null;
            DebugConfig config = new DebugConfig();
            // Fields 5-9: common register, A register, PSW, skip interrupt, counters all offered.
            config.ConditionState = "0;0;0;0;0;1;1;1;1;1";
            config.ConditionBreak = "";

            ConditionBreakpointForm form = new ConditionBreakpointForm();
            DialogResult result = InChild.Show(form, f =>
            {
                // The default word enables only the PC breakpoint.
                Assert.True(Ctl<CheckBox>(form, "cbxPC").Checked);
                Assert.False(Ctl<CheckBox>(form, "cbxAReg").Checked);
                Ctl<CheckBox>(form, "cbxAReg").Checked = true;
                Ctl<TextBox>(form, "tbxARegValue").Text = "5A";
                Ctl<Button>(form, "btnOK").PerformClick();
            });

            Assert.Equal(DialogResult.OK, result);
            // Bit 8 (PC) and bit 14 (A register) set: "0082"; bits 40-47 hold the A value 0x5A.
            Assert.Equal("0082000000" + "5A" + new string('0', 28), config.ConditionBreak);

            // Read back: the form shows the saved word.
            using (ConditionBreakpointForm again = new ConditionBreakpointForm())
            {
                Assert.True(Ctl<CheckBox>(again, "cbxAReg").Checked);
                Assert.Equal("5A", Ctl<TextBox>(again, "tbxARegValue").Text);
                Assert.Equal(DebugInterruptState.DebugInterrupt, again.GetInterrputState());
            }
        }

        [Fact]
        public void ConditionBreakpoint_OKHandsTheWordToTheTargetAsMetadata()
        {
            if (InChild.Ran(this)) return;
            FakeProcess target = FakeProcess.Attach();
            DebugConfig config = new DebugConfig();
            config.ConditionState = "0;0;0;0;0;1;1;1;1;1";
            config.ConditionBreak = "";

            ConditionBreakpointForm form = new ConditionBreakpointForm();
            DialogResult result = InChild.Show(form, f =>
            {
                Ctl<CheckBox>(form, "cbxSkipInterrupt").Checked = true;
                Ctl<Button>(form, "btnOK").PerformClick();
            });

            Assert.Equal(DialogResult.OK, result);
            object value;
            target.LastMetadata.GetMetadata("ConditionBreakpoint", out value);
            Assert.Equal("8080" + new string('0', 36), value);
            // Bit 0 set: interrupts are skipped, so DebugInterrupt goes as false.
            target.LastMetadata.GetMetadata("DebugInterrupt", out value);
            Assert.Equal(false, value);
            Assert.Equal("8080" + new string('0', 36), config.ConditionBreak);
            using (ConditionBreakpointForm again = new ConditionBreakpointForm())
            {
                Assert.Equal(DebugInterruptState.SkipInterrupt, again.GetInterrputState());
            }

            // A chip without the interrupt field: no interrupt setting.
            config.ConditionState = "1";
            using (ConditionBreakpointForm again = new ConditionBreakpointForm())
            {
                Assert.Equal(DebugInterruptState.None, again.GetInterrputState());
            }
        }

        [Fact]
        public void EditListBox_EditsARowInPlaceAndKeepsABlankRow()
        {
            if (InChild.Ran(this)) return;
            using (Form host = new Form())
            {
                EditListBox list = new EditListBox();
                host.Controls.Add(list);
                host.Show();
                list.Items.Add("inc");
                list.Items.Add("lib");
                list.KeepInputItem();
                Assert.Equal(3, list.Items.Count);

                // Typing on a row starts a fresh edit with that character; the editor's text replaces the row.
                list.SelectedIndex = 1;
                list.ShowEditorControl("s");
                Assert.True(list.editor.Visible);
                Assert.Equal(1, list.EditIndex);
                list.editor.AppendText("rc");
                list.ExitEdit(false);
                Assert.Equal("src", list.Items[1]);
                Assert.False(list.editor.Visible);

                // Editing the blank row adds an entry, and a new blank row follows it.
                list.SelectedIndex = 2;
                list.ShowEditorControl("x");
                list.ExitEdit(false);
                Assert.Equal(new object[] { "inc", "src", "x", "" }, new object[] { list.Items[0], list.Items[1], list.Items[2], list.Items[3] });

                // Double-click / Enter edit the row's own text; a cancelled edit keeps it.
                list.SelectedIndex = 0;
                list.ShowEditorControl();
                Assert.Equal("inc", list.editor.GetText());
                list.editor.SetEditText("other");
                list.ExitEdit(true);
                Assert.Equal("inc", list.Items[0]);
            }
        }

        /// <summary>The hex view's text (HexHelper, the part of the WPF HexEditor that runs without WPF): DisplayMode is the bytes per group.</summary>
        [Fact]
        public void HexView_GroupsBytesByTheDisplayMode()
        {
            byte[] data = new byte[32];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(0x40 + i);
            System.Text.StringBuilder text = new System.Text.StringBuilder();

            HexEditor.HexHelper.ByteArrayToText(16, data, text, HexEditor.DisplayMode.TwoByte, new HexEditor.HexInfo { StartAddress = 0x1000 });
            string[] lines = text.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.Equal("00001000  4140 4342 4544 4746 4948 4B4A 4D4C 4F4E  @ABCDEFGHIJKLMNO", lines[0]);

            HexEditor.HexHelper.ByteArrayToText(16, data, text, HexEditor.DisplayMode.FourByte);
            Assert.StartsWith("00000000  43424140 47464544 4B4A4948 4F4E4D4C  @ABC", text.ToString());
        }

        /// <summary>Export to Intel HEX with one byte per instruction: a fill byte ends a record.</summary>
        [Fact]
        public void HexExport_EightBitInstructions()
        {
            string hex;
            HexEditor.HexHelper.ByteArrayToHexString(new byte[] { 0x12, 0xFF, 0x34 }, 0x100, 8, 1, out hex);
            Assert.Equal(":020000040000FA\r\n:0101000012EC\r\n:0101020034C8\r\n", hex);
        }
    }
}
