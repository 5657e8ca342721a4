using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using draleLia.iDebugEngine;
using HexEditor;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Tool window with the RAM of a 32-bit target in 007's hex editor. The range is the debugging
    /// project's GCCRamAddress/GCCRamSize (hex), or 0x20000000 and the chip's RAM size when they
    /// are not set, as for the fill command. While the target runs, timer_refresh reads it again
    /// every second, until the session has ended.
    /// </summary>
    [Guid("4E1B7F36-A9C2-4D85-9F3E-0C6A8B2D5E71")]
    public class MemoryWindow : ToolWindowPane
    {
        private HexEditor.HexEditor control;
        private HexData hex_data;
        public System.Windows.Forms.Timer timer_refresh;

        public MemoryWindow()
            : base(null)
        {
            this.Caption = "内存";
            control = new HexEditor.HexEditor();
            // Applies the text box's template now, which sets control.ScrollViewer: SetHexFile needs it
            // before the window first shows.
            control.scroll_tb.ApplyTemplate();
            this.Content = control;
            timer_refresh = new System.Windows.Forms.Timer();
            timer_refresh.Interval = 1000;
            timer_refresh.Tick += (sender, e) =>
            {
                if (Utils.Instance.IDebugProcess == null)
                    StopRefresh();
                else
                    RefreshCurrentPageData();
            };
        }

        /// <summary>
        /// Makes the editor's data for the RAM range of the debugging project; while the range stays the
        /// same, the bytes read last are kept.
        /// </summary>
        public void SetHexData()
        {
            ProjectManagerPackage package = this.Package as ProjectManagerPackage;
            HexInfo info = new HexInfo();
            info.Type = HexInfo.HexType.Rom;
            info.Default = 0;
            info.Bit = 8;
            string address_str = package.DebuggingProjectNode == null ? null : package.DebuggingProjectNode.GetProjectProperty("GCCRamAddress");
            if (address_str == null || address_str == "")
            {
                info.StartAddress = Convert.ToInt32("20000000", 16);
                info.Size = Convert.ToInt32(package.chip_config.GetChipInfo(package.debug_config.ChipName)[1]);
            }
            else
            {
                info.StartAddress = Convert.ToInt32(address_str, 16);
                info.Size = Convert.ToInt32(package.DebuggingProjectNode.GetProjectProperty("GCCRamSize"), 16);
            }
            if (hex_data != null && hex_data.Info.StartAddress == info.StartAddress && hex_data.Info.Size == info.Size)
                return;
            hex_data = new HexData(info);
            hex_data.EditorMode = DisplayMode.OneByte;
            hex_data.Hex = new byte[info.Size];
            control.SetHexData(hex_data);
        }

        /// <summary>
        /// Loads a hex file into the editor ("" shows the data it has again).
        /// </summary>
        public int SetHexFile(string filename)
        {
            return control.SetHexFile(filename);
        }

        /// <summary>
        /// Reads the RAM range from the target and shows it; a failed read keeps what is shown.
        /// </summary>
        public void RefreshCurrentPageData()
        {
            if (hex_data == null)
                return;
            Dictionary<uint, byte[]> data;
            uint addr = (uint)hex_data.Info.StartAddress;
            if (Utils.Instance.ReadMemory(addr, hex_data.Info.Size, out data) != 0 || !data.ContainsKey(addr))
                return;
            Array.Copy(data[addr], hex_data.Hex, Math.Min(data[addr].Length, hex_data.Hex.Length));
            control.SetHexFile("");
        }

        /// <summary>
        /// Refreshes from another thread (the debugger's memory callback) on the editor's thread.
        /// </summary>
        public void Refresh()
        {
            control.Dispatcher.Invoke(new Action(RefreshCurrentPageData));
        }

        public void StartRefresh()
        {
            timer_refresh.Start();
        }

        public void StopRefresh()
        {
            timer_refresh.Stop();
        }
    }
}
