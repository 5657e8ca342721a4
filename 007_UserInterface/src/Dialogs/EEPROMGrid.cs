/*
 * Shows a range of the target's EEPROM as a grid of hex bytes, 16 columns a row, with each row
 * header giving the address of its first byte. The constructor builds the columns and lays out
 * zeroed rows for a default size. SetData takes the start address and size from DebugConfig, lays
 * the rows out again, reads memory through the debug process and fills the cells. An edited cell
 * goes to CellChanged, which writes that one byte to the target and then shows the byte held in
 * data. The loading flag is set whenever the code itself sets cells, so those changes are not
 * written back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Configuration;

namespace UserInterface
{
    /// <summary>
    /// Shows the chip's EEPROM (DebugConfig.EEPInfo: start address and size) as a grid of hex
    /// bytes, 16 a row. SetData reads it through IDebugProcess.ReadMemory; a byte typed into a cell
    /// is written at once with WriteMemory, and a value that is not a byte puts the old one back.
    /// </summary>
    public class EEPROMGrid : UserControl
    {
        public DataGridView grid;

        /// <summary>
        /// Byte count used when DebugConfig reports an EEPROM size of zero or less.
        /// </summary>
        private int size;
        /// <summary>
        /// Address of the first byte; row headers and write addresses are offsets from it, and it
        /// is 0 until SetData runs.
        /// </summary>
        private int start;
        /// <summary>
        /// Last known byte at each offset; its length is the laid-out count, and CellChanged
        /// restores cells from it.
        /// </summary>
        private byte[] data;
        /// <summary>
        /// True while the code sets cell values itself; without it each fill would raise
        /// CellChanged and write the bytes back to the target.
        /// </summary>
        private bool loading;

        public EEPROMGrid(int size)
        {
            this.size = size;
            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersWidth = 70;
            for (int i = 0; i < 16; i++)
            {
                DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
                column.HeaderText = i.ToString("X2");
                column.Width = 30;
                column.MaxInputLength = 2;
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
                grid.Columns.Add(column);
            }
            grid.CellValueChanged += CellChanged;
            Controls.Add(grid);
            LayoutRows(size);
        }

        private void LayoutRows(int count)
        {
            loading = true;
            grid.Rows.Clear();
            data = new byte[count];
            // Rows are the count rounded up to 16: a count of 20 gives rows 0 and 1, because 0 and
            // 16 are below 20 but 32 is not.
            for (int r = 0; r * 16 < count; r++)
            {
                int row = grid.Rows.Add();
                // With start 0x2100, row 1 is headed "2110".
                grid.Rows[row].HeaderCell.Value = (start + r * 16).ToString("X4");
                for (int c = 0; c < 16; c++)
                {
                    // Cells past the count in the last row are blank and read-only; with a count
                    // of 20 these are cells 4 to 15 of row 1.
                    grid.Rows[row].Cells[c].ReadOnly = r * 16 + c >= count;
                    grid.Rows[row].Cells[c].Value = r * 16 + c < count ? "00" : "";
                }
            }
            loading = false;
        }

        /// <summary>Reads the EEPROM of the current chip into the grid.</summary>
        public void SetData()
        {
            DebugConfig debug_config = new DebugConfig();
            start = debug_config.EEPInfo.startaddr;
            int count = debug_config.EEPInfo.size > 0 ? debug_config.EEPInfo.size : size;
            LayoutRows(count);
            WeldeLia.IDebugProcess process = draleLia.iDebugEngine.Utils.Instance.IDebugProcess;
            Dictionary<uint, byte[]> blocks;
            // With no process, no EEPROM, a non-zero return or no blocks, the grid keeps the zeros
            // from LayoutRows.
            if (process == null || !debug_config.HasEEP || process.ReadMemory((uint)start, count, out blocks) != 0 || blocks == null)
                return;
            foreach (KeyValuePair<uint, byte[]> block in blocks)
            {
                for (int i = 0; i < block.Value.Length; i++)
                {
                    // Blocks are keyed by address, so each byte goes to its offset from start, and
                    // bytes outside 0..count-1 are dropped: with start 0x100, byte 2 of a block at
                    // 0x108 lands at offset 10.
                    long offset = block.Key - start + i;
                    if (offset >= 0 && offset < count)
                        data[offset] = block.Value[i];
                }
            }
            loading = true;
            for (int i = 0; i < count; i++)
                grid.Rows[i / 16].Cells[i % 16].Value = data[i].ToString("X2");
            loading = false;
        }

        private void CellChanged(object sender, DataGridViewCellEventArgs e)
        {
            // A negative index marks a header cell.
            if (loading || e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            int index = e.RowIndex * 16 + e.ColumnIndex;
            // Edits to the blank cells past the count are ignored.
            if (index >= data.Length)
                return;
            DataGridViewCell cell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            int value;
            WeldeLia.IDebugProcess process = draleLia.iDebugEngine.Utils.Instance.IDebugProcess;
            string text = cell.Value == null ? "" : cell.Value.ToString();
            // The text is parsed as hex without a sign, so "F" gives 15 and "1G" fails. data
            // changes only when parsing succeeds, the value is at most 0xFF, a process exists and
            // the write returns 0.
            if (int.TryParse(text, System.Globalization.NumberStyles.AllowHexSpecifier, null, out value) && value <= 0xFF
                && process != null && process.WriteMemory((uint)(start + index), new byte[] { (byte)value }) == 0)
            {
                data[index] = (byte)value;
            }
            // The cell is always rewritten from data, so "a" shows as "0A" after a good write and
            // the old byte comes back after a failure. Setting the value raises CellValueChanged
            // again, which the flag makes the handler skip.
            loading = true;
            cell.Value = data[index].ToString("X2");
            loading = false;
        }
    }
}
