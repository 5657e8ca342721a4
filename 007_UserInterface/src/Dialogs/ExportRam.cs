/*
 * Reads a RAM address range from the target and saves it to a file. The constructor picks the
 * address width and the proposed start from the chip type, and the caller then sets Range, MaxAddr
 * and the file. OnOK checks the addresses, the limit and the folder, then reads through the debug
 * process and gathers the returned blocks into one buffer. The buffer is written raw or as hex
 * text, depending on the file's extension. Each error shows a message and leaves the dialog open,
 * and DialogResult becomes OK only after the file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>
    /// Reads a RAM range of the target through IDebugProcess.ReadMemory and saves it to a file:
    /// raw bytes for .bin and .dat, else hex text with 16 bytes a line ("ADDRESS: XX XX ...").
    /// The caller sets the file (SetFilepath), MaxAddr (addresses must lie below it) and Range (the
    /// size proposed).
    /// </summary>
    public class ExportRam : DialogForm
    {
        public TextBox txtStart;
        public TextBox txtEnd;
        public TextBox txtFile;
        public Button btnBrowse;

        /// <summary>
        /// Hex width for addresses: 8 for type 2, else 4. Hex pads to this width but does not cut a
        /// longer value.
        /// </summary>
        private int digits;
        /// <summary>
        /// First address proposed in the start box, and the base from which Range computes the end.
        /// </summary>
        private long ram_start;
        private int range;

        public ExportRam(int type)
        {
            digits = type == 2 ? 8 : 4;
            // 32-bit chips keep RAM at the RAM start address; 8-bit chips at 0.
            ram_start = type == 2 ? new Configuration.DebugConfig().RamStartAddress : 0;
            this.Text = Resource.ExportRam;
            txtStart = AddRow(Resource.StartAddr, new TextBox { Text = Hex(ram_start) });
            txtEnd = AddRow(Resource.EndAddr, new TextBox());
            txtFile = AddRow("File", new TextBox { Width = 300 });
            btnBrowse = AddWide(new Button { Text = "...", AutoSize = true });
            btnBrowse.Click += Browse;
        }

        /// <summary>
        /// Exclusive upper bound: OnOK refuses any end address at or above it.
        /// </summary>
        public int MaxAddr { get; set; }

        public int Range
        {
            get { return range; }
            set
            {
                range = value;
                // The end is the last address of the range: with ram_start 0x20000000 and Range
                // 0x1000 it shows "20000FFF".
                txtEnd.Text = Hex(ram_start + range - 1);
            }
        }

        public void SetFilepath(string path)
        {
            txtFile.Text = path;
        }

        private string Hex(long value)
        {
            // With 4 digits, 0x1F gives "001F".
            return value.ToString("X").PadLeft(digits, '0');
        }

        private void Browse(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = Resource.SaveFile;
                dialog.FileName = txtFile.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    txtFile.Text = dialog.FileName;
            }
        }

        protected override void OnOK()
        {
            long start, end;
            if (!TryHex(txtStart.Text, out start) || !TryHex(txtEnd.Text, out end) || start > end)
            {
                ShowError(Resource.InvalidAddr);
                return;
            }
            // The message gives the allowed range as 0 to MaxAddr-1.
            if (end >= MaxAddr)
            {
                ShowError(string.Format(Resource.ExportOutOfRange, Hex(0), Hex(MaxAddr - 1)));
                return;
            }
            // A blank name, or a name whose folder does not exist, is refused before anything is
            // read.
            if (txtFile.Text.Trim() == "" || !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(txtFile.Text))))
            {
                ShowError(Resource.InvalidPath);
                return;
            }

            WeldeLia.IDebugProcess process = draleLia.iDebugEngine.Utils.Instance.IDebugProcess;
            // The count is inclusive: start 0x100 and end 0x10F give 16 bytes.
            int size = (int)(end - start + 1);
            Dictionary<uint, byte[]> blocks = null;
            // -1 stands for the read failing when there is no process.
            int ret = process == null ? -1 : process.ReadMemory((uint)start, size, out blocks);
            if (ret != 0 || blocks == null)
            {
                string text = Resource.InvalidAddr;
                // The process turns the return code into message text; with no process, the
                // invalid-address text is shown.
                if (process != null)
                    process.GetMessageInfo(ret, out text);
                ShowError(text);
                return;
            }

            // The blocks are keyed by their address; each is copied to its place in the range.
            byte[] data = new byte[size];
            foreach (KeyValuePair<uint, byte[]> block in blocks)
            {
                // A block at 0x108 with start 0x100 starts at offset 8. Bytes outside the range
                // are dropped, and addresses no block covers stay 0.
                long offset = block.Key - start;
                for (int i = 0; i < block.Value.Length; i++)
                {
                    if (offset + i >= 0 && offset + i < size)
                        data[offset + i] = block.Value[i];
                }
            }

            // The extension is compared in lower case, so ".BIN" is also written raw.
            string ext = Path.GetExtension(txtFile.Text).ToLower();
            if (ext == ".bin" || ext == ".dat")
            {
                File.WriteAllBytes(txtFile.Text, data);
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                // Each line holds up to 16 bytes: a size of 20 gives one line at start and one at
                // start+16 that holds 4 bytes.
                for (int i = 0; i < size; i += 16)
                {
                    sb.Append(Hex(start + i)).Append(':');
                    for (int j = i; j < i + 16 && j < size; j++)
                        sb.Append(' ').Append(data[j].ToString("X2"));
                    sb.Append("\r\n");
                }
                File.WriteAllText(txtFile.Text, sb.ToString());
            }
            // Setting DialogResult closes the dialog, and this happens only once the file has been
            // written.
            this.DialogResult = DialogResult.OK;
        }
    }
}
