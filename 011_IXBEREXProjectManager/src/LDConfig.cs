using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Edits the memory banks the linker script is made from: ROM1-3 and RAM1-3, each a start
    /// address and a size in hex, kept in the project property GCCRomAddress as "$$$" followed by
    /// the banks encoded by GccGenH.Encode (as SetMemoryAssignToDefault writes them), and the
    /// startup ROM bank (StartupRom, 1-3). Each change is written to the project at once.
    /// </summary>
    public class LDConfig : UserControl
    {
        private static readonly string[] Banks = { "ROM1", "ROM2", "ROM3", "RAM1", "RAM2", "RAM3" };

        private EVMERIAProjectDesigner designer;
        private DataGridView grid = new DataGridView();
        private ComboBox startup = new ComboBox();
        private Label startup_label = new Label();
        private bool binding;

        public LDConfig(EVMERIAProjectDesigner designer)
        {
            this.designer = designer;
            Size = new System.Drawing.Size(550, 300);
            startup_label.Text = "启动ROM";
            startup_label.SetBounds(8, 12, 80, 20);
            startup.DropDownStyle = ComboBoxStyle.DropDownList;
            startup.Items.AddRange(new object[] { "1", "2", "3" });
            startup.SetBounds(96, 8, 80, 24);
            startup.SelectedIndexChanged += (s, e) => { if (!binding) Save(); };
            grid.SetBounds(8, 40, 534, 252);
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.Columns.Add("Bank", "存储区");
            grid.Columns.Add("Start", "起始地址");
            grid.Columns.Add("Size", "大小");
            grid.Columns[0].ReadOnly = true;
            grid.CellEndEdit += (s, e) => { if (!binding) Save(); };
            Controls.AddRange(new Control[] { startup_label, startup, grid });
        }

        /// <summary>
        /// Reads the banks and the startup bank from the project; missing ones show as 0x0.
        /// </summary>
        public void BindProperties()
        {
            binding = true;
            try
            {
                Dictionary<string, Tuple<string, string>> banks = ReadBanks(designer.ProjectMgr.GetProjectProperty("GCCRomAddress", false));
                grid.Rows.Clear();
                foreach (string bank in Banks)
                {
                    Tuple<string, string> value;
                    if (!banks.TryGetValue(bank, out value))
                        value = new Tuple<string, string>("0x0", "0x0");
                    grid.Rows.Add(bank, value.Item1, value.Item2);
                }
                string startup_rom = designer.ProjectMgr.GetProjectProperty("StartupRom", false);
                startup.SelectedItem = startup.Items.Contains(startup_rom ?? "") ? startup_rom : "1";
            }
            finally
            {
                binding = false;
            }
        }

        /// <summary>
        /// The banks of a GCCRomAddress value ("$$$" and the encoded banks); none for any other
        /// value.
        /// </summary>
        public static Dictionary<string, Tuple<string, string>> ReadBanks(string value)
        {
            if (value == null || !value.StartsWith("$$$"))
                return new Dictionary<string, Tuple<string, string>>();
            try
            {
                return (Dictionary<string, Tuple<string, string>>)Compiler.GccGenH.Decode(value.Substring(3), typeof(Dictionary<string, Tuple<string, string>>));
            }
            catch (Exception)
            {
                return new Dictionary<string, Tuple<string, string>>();
            }
        }

        /// <summary>
        /// ROM1's start address when a GCCRomAddress value holds the banks; any other value as it is.
        /// </summary>
        public static string RomStart(string value)
        {
            Tuple<string, string> rom1;
            return ReadBanks(value).TryGetValue("ROM1", out rom1) ? rom1.Item1 : value;
        }

        private void Save()
        {
            Dictionary<string, Tuple<string, string>> banks = new Dictionary<string, Tuple<string, string>>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                banks[(string)row.Cells[0].Value] = new Tuple<string, string>(Convert.ToString(row.Cells[1].Value), Convert.ToString(row.Cells[2].Value));
            }
            designer.ProjectMgr.SetProjectProperty("GCCRomAddress", "$$$" + Compiler.GccGenH.Encode(banks));
            designer.ProjectMgr.SetProjectProperty("StartupRom", (string)startup.SelectedItem);
            designer.ProjectMgr.SetProjectFileDirty(true);
            designer.IsDirty = true;
        }
    }
}
