/*
 * Edits a project's debug and programming settings through WinForms controls, reading and writing
 * string properties on designer.ProjectMgr. BindProperties loads the stored values into the
 * controls and picks one of two layouts by ProjectType: a tool selector with full erase options,
 * or an interrupt-skip checkbox with reduced erase options. The event handlers write a property
 * back only when the control disagrees with the stored value, and writes mark the project file and
 * the designer dirty. Setting controls during binding fires these same handlers.
 * SetCbDownloadConfigState keeps the download-config handler attached only while that checkbox is
 * enabled.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// The control tab for debug property tab
    /// </summary>
    public partial class DebugPropertyControl : UserControl
    {

        #region fields
        /// <summary>
        /// Typed as the base designer, but it holds the DebugPropertyDesigner passed to the
        /// constructor; every handler reads and writes properties through its ProjectMgr.
        /// </summary>
        public EVMERIAProjectDesigner designer;

        /// <summary>
        /// Overwritten from the ProjectType property on each BindProperties call, so the
        /// initializer only matters before the first bind.
        /// </summary>
        private string project_type = "EVMERIA";
        #endregion

        #region default constructor
        /// <summary>
        /// Control constructor.
        /// </summary>
        /// <param name="designer">Designer.</param>
        public DebugPropertyControl(DebugPropertyDesigner designer)
        {
            this.InitializeComponent();
            // Re-applies the same captions that InitializeComponent already sets.
            hr32bit_group.Text = "调试工具";
            verify_check.Text = "下载后校验";
            skip_interrupt_cb.Text = "单步执行跳过中断函数";
            gb_erase.Text = "编程选项";
            rb_eraseall.Text = "全部擦除";
            rb_erasesector.Text = "仅擦除代码区域";
            rb_noerase.Text = "不编程";
            cb_downloadconfig.Text = "更新配置字";
            
            this.designer = designer;
            // These six entries are the whole list the user sees; DAPLink is not among them, so
            // BindProperties shows a stored DAPLink as ESLinkII.
            debug_cbx.Items.Add("JLink");
            debug_cbx.Items.Add("ESLinkII");
            debug_cbx.Items.Add("ESLink");
            debug_cbx.Items.Add("CKLink");
            debug_cbx.Items.Add("OpenOCD");
            debug_cbx.Items.Add("Emulator");
        }
        #endregion
    
        #region nonpublic methods
        /// <summary>
        /// Assigning Text and Checked here raises the same change events a user would, so the
        /// handlers below run during binding and may write normalised values back.
        /// </summary>
        public void BindProperties()
        {
            project_type = designer.ProjectMgr.GetProjectProperty("ProjectType", false);
            ResetControls();
            // HR32Bit and CPP projects get the tool selector and full erase options, then return
            // early; every other type falls through to the 8-bit layout.
            if (project_type == "HR32Bit" || project_type == "CPP")
            {
                this.hr8bit_group.Visible = false;
                this.hr32bit_group.Visible = true;
                string option = designer.ProjectMgr.GetProjectProperty("DebugTool", false);
                // A missing tool means JLink, DAPLink is shown as ESLinkII, and any unrecognised
                // value falls back to ESLink. In a drop-down list, setting Text selects the
                // matching item, and a changed selection runs debug_cbx_SelectedIndexChanged,
                // which stores the shown name when it differs (e.g. a stored DAPLink is rewritten
                // as ESLinkII).
                if (option == null || option == "JLink")
                {
                    debug_cbx.Text = "JLink";
                }
                else if(option == "Emulator" || option == "ESLink" || option == "CKLink" || option == "OpenOCD")
                {
                    debug_cbx.Text = option;
                }
                else if (option == "DAPLink" || option == "ESLinkII")
                {
                    debug_cbx.Text = "ESLinkII";
                }
                else
                {
                    debug_cbx.Text = "ESLink";
                }

                // Sector erase is offered for every listed tool except ESLink and Emulator.
                if (debug_cbx.Text == "JLink" || debug_cbx.Text == "DAPLink" || debug_cbx.Text == "ESLinkII" || debug_cbx.Text == "OpenOCD" || debug_cbx.Text == "CKLink")
                {
                    rb_erasesector.Enabled = true;
                }
                else
                {
                    rb_erasesector.Enabled = false;
                }

                string erase_option = designer.ProjectMgr.GetProjectProperty("EraseOption", false);
                // EraseSector is honoured only when the tool allows it; otherwise, as with a
                // missing or unknown value, erase-all is selected. Checking a radio button runs
                // rb_erase_CheckedChanged.
                if (erase_option != null && erase_option == "NoErase")
                {
                    rb_noerase.Checked = true;
                }
                else if (erase_option != null && erase_option == "EraseSector" && rb_erasesector.Enabled)
                {
                    rb_erasesector.Checked = true;
                }
                else
                {
                    rb_eraseall.Checked = true;
                }

                // Returning here skips the verify, interrupt and reduced-erase setup that applies
                // only to the 8-bit layout.
                return;
            }
            else
            {
                this.hr8bit_group.Visible = true;
                this.hr32bit_group.Visible = false;
            }

            string value = designer.ProjectMgr.GetProjectProperty("VerifyAfterDownload", false);
            // Any stored value other than missing or "false" checks the box; the checkbox itself
            // is created hidden and disabled.
            if (value == null || value == "false")
            {
                verify_check.Checked = false;
            }
            else
            {
                verify_check.Checked = true;
            }

            // A fresh ConditionBreakpointForm supplies the interrupt state that decides whether
            // the skip option is editable.
            UserInterface.ConditionBreakpointForm breakpoint = new UserInterface.ConditionBreakpointForm();
            UserInterface.DebugInterruptState state = breakpoint.GetInterrputState();
            // Only the None state lets the user choose. SkipInterrupt locks skipping on, and any
            // other state locks it off.
            if (state == UserInterface.DebugInterruptState.None)
            {
                this.skip_interrupt_cb.Enabled = true;
                string interrupt = designer.ProjectMgr.GetProjectProperty("DebugInterrupt", false);
                // The property is inverted relative to the checkbox: "true" or missing leaves
                // skipping off, and any other value turns it on.
                if (interrupt == null || interrupt == "true")
                {
                    skip_interrupt_cb.Checked = false;
                }
                else
                {
                    skip_interrupt_cb.Checked = true;
                }
            }
            else if (state == UserInterface.DebugInterruptState.SkipInterrupt)
            {
                this.skip_interrupt_cb.Enabled = false;
                skip_interrupt_cb.Checked = true;
            }
            else
            {
                this.skip_interrupt_cb.Enabled = false;
                skip_interrupt_cb.Checked = false;
            }

            // Sector erase is never offered in this layout, so a stored EraseSector is shown as
            // erase-all.
            this.rb_erasesector.Enabled = false;
            //Erase option
            string erase = designer.ProjectMgr.GetProjectProperty("EraseOption", false);
            if (erase != null && erase == "NoErase")
            {
                rb_noerase.Checked = true;
            }
            else
            {
                rb_eraseall.Checked = true;
            }
            // The download-config checkbox is hidden. The group height is reduced by 30 from its
            // current value; the checkbox sits at y 103 in a 132-pixel group, so this removes
            // about its row.
            cb_downloadconfig.Visible = false;
            gb_erase.Height -= 30;
        }

        /// <summary>
        /// Changes the enabled state and attaches or detaches the CheckedChanged handler in one
        /// step, and does nothing when the state is already as requested. The box starts enabled
        /// with the handler attached once, so this keeps one subscription while enabled and none
        /// while disabled. As a result, Checked changes made while it is disabled never reach
        /// cb_downloadconfig_CheckedChanged.
        /// </summary>
        private void SetCbDownloadConfigState(bool enable)
        {
            if(enable != cb_downloadconfig.Enabled)
            {
                if(enable)
                {
                    cb_downloadconfig.CheckedChanged += new EventHandler(cb_downloadconfig_CheckedChanged);
                }
                else
                {
                    cb_downloadconfig.CheckedChanged -= new EventHandler(cb_downloadconfig_CheckedChanged);
                }
                cb_downloadconfig.Enabled = enable;
            }
        }

        /// <summary>
        /// Reset the controls
        /// </summary>
        private void ResetControls()
        {
            // Resets the control height to 300 before each bind.
            this.Height = 300;
        }
        #endregion

        private void debug_cbx_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Writes the tool only when it differs from the stored value, so re-selecting an
            // unchanged tool during BindProperties does not mark the project dirty.
            string option = designer.ProjectMgr.GetProjectProperty("DebugTool", false);
            if (option != debug_cbx.Text)
            {
                designer.ProjectMgr.SetProjectProperty("DebugTool", debug_cbx.Text);
                designer.ProjectMgr.SetProjectFileDirty(true);
                designer.IsDirty = true;
            
                if(debug_cbx.Text == "JLink" || debug_cbx.Text == "DAPLink" || debug_cbx.Text == "ESLinkII" || debug_cbx.Text == "OpenOCD" || debug_cbx.Text == "CKLink")
                {
                    rb_erasesector.Enabled = true;
                }
                else
                {
                    // Moving a checked sector erase over to erase-all runs
                    // rb_erase_CheckedChanged, which records EraseAll.
                    if(rb_erasesector.Enabled)
                    {
                        rb_erasesector.Enabled = false;
                    }
                    if(rb_erasesector.Checked)
                    {
                        rb_eraseall.Checked = true ;
                    }
                }
            }
            // Emulator hides all programming options. Visibility is reapplied on every selection,
            // not only when the tool changed.
            if(debug_cbx.Text == "Emulator")
            {
                this.gb_erase.Visible = false;
            }
            else
            {
                this.gb_erase.Visible = true;
            }

            // Only JLink leaves the download-config option enabled.
            if (debug_cbx.Text == "JLink")
            {
                SetCbDownloadConfigState(true);
            }
            else
            {
                SetCbDownloadConfigState(false);
            }

            string old = designer.ProjectMgr.GetProjectProperty("DownloadConfig", false);
            string erase = designer.ProjectMgr.GetProjectProperty("EraseOption", false);
            // Worked cases: JLink with DownloadConfig "false" unchecks, while JLink with it
            // missing or "true" checks; ESLinkII always unchecks; ESLink unchecks only with
            // NoErase; OpenOCD, CKLink and Emulator check. For tools other than JLink the handler
            // is detached, so this changes only the display, not the stored DownloadConfig.
            if ((old != null && old == "false" && debug_cbx.Text == "JLink") || debug_cbx.Text == "DAPLink" || debug_cbx.Text == "ESLinkII" ||
                (debug_cbx.Text == "ESLink" && erase != null && erase == "NoErase"))
            {
                cb_downloadconfig.Checked = false;
            }
            else
            {
                cb_downloadconfig.Checked = true;
            }
        }

        /// <summary>
        /// Stores "true" or "false" only when the checkbox disagrees with the stored value; a
        /// missing value counts as "false".
        /// </summary>
        private void verify_check_CheckedChanged(object sender, EventArgs e)
        {
            string value = designer.ProjectMgr.GetProjectProperty("VerifyAfterDownload", false);
            if (verify_check.Checked == true)
            {
                if (value == null || value == "false")
                {
                    designer.ProjectMgr.SetProjectProperty("VerifyAfterDownload", "true");
                    designer.ProjectMgr.SetProjectFileDirty(true);
                    designer.IsDirty = true;
                }
            }
            else
            {
                if (value != null && value == "true")
                {
                    designer.ProjectMgr.SetProjectProperty("VerifyAfterDownload", "false");
                    designer.ProjectMgr.SetProjectFileDirty(true);
                    designer.IsDirty = true;
                }
            }
 
        }

        /// <summary>
        /// Inverse mapping: a checked box stores DebugInterrupt "false" and an unchecked box stores
        /// "true"; a missing value counts as "true".
        /// </summary>
        private void skip_interrupt_cb_CheckedChanged(object sender, EventArgs e)
        {
            string value = designer.ProjectMgr.GetProjectProperty("DebugInterrupt", false);
            if (skip_interrupt_cb.Checked == true)
            {
                if (value == null || value == "true")
                {
                    designer.ProjectMgr.SetProjectProperty("DebugInterrupt", "false");
                    designer.ProjectMgr.SetProjectFileDirty(true);
                    designer.IsDirty = true;
                }
            }
            else
            {
                if (value != null && value == "false")
                {
                    designer.ProjectMgr.SetProjectProperty("DebugInterrupt", "true");
                    designer.ProjectMgr.SetProjectFileDirty(true);
                    designer.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Shared by all three erase radio buttons. A switch fires CheckedChanged on both the
        /// button losing the check and the one gaining it, so only the newly checked sender is
        /// acted on.
        /// </summary>
        private void rb_erase_CheckedChanged(object sender, EventArgs e)
        {
            if((sender as RadioButton).Checked)
            {
            string value = designer.ProjectMgr.GetProjectProperty("EraseOption", false);
            if((sender as RadioButton) == rb_erasesector)
            {
                //erase sectors
                if(value == null || value != "EraseSector")
                {
                    designer.ProjectMgr.SetProjectProperty("EraseOption", "EraseSector");
                    designer.ProjectMgr.SetProjectFileDirty(true);
                    designer.IsDirty = true;
                    //sector erase, no config download
                    SetCbDownloadConfigState(false);
                    cb_downloadconfig.Checked = false;
                    designer.ProjectMgr.SetProjectProperty("DownloadConfig", "false");
                }
            }
            else if((sender as RadioButton) == rb_noerase)
            {
                if(value == null || value != "NoErase")
                {
                 designer.ProjectMgr.SetProjectProperty("EraseOption", "NoErase");
                 designer.ProjectMgr.SetProjectFileDirty(true);
                 designer.IsDirty = true;
                 // Same as sector erase, except that DownloadConfig is written only when the tool
                 // is JLink.
                 SetCbDownloadConfigState(false);
                 cb_downloadconfig.Checked = false;
                 if (debug_cbx.Text == "JLink")
                 {
                     designer.ProjectMgr.SetProjectProperty("DownloadConfig", "false");
                 }
                    
                }
            }
            else if((sender as RadioButton) == rb_eraseall)
            {
                // A missing EraseOption is left unwritten, which matches BindProperties reading a
                // missing value as erase-all.
                if(value != null && value != "EraseAll")
                {
                    designer.ProjectMgr.SetProjectProperty("EraseOption", "EraseAll");
                    designer.ProjectMgr.SetProjectFileDirty(true);
                    designer.IsDirty = true;
                    if (debug_cbx.Text == "JLink")
                    {
                        SetCbDownloadConfigState(true);
                    }
                    else
                    {
                        SetCbDownloadConfigState(false);
                    }

                    // Example: after a sector erase, JLink has DownloadConfig "false", so
                    // returning to erase-all keeps the box unchecked until the user checks it.
                    // With ESLinkII it stays unchecked. With ESLink, OpenOCD or CKLink it shows
                    // checked, but nothing is stored because their handler is detached.
                    string old = designer.ProjectMgr.GetProjectProperty("DownloadConfig", false);
                    if ((old != null && old == "false" && debug_cbx.Text == "JLink")||(debug_cbx.Text == "DAPLink" || debug_cbx.Text == "ESLinkII"))
                    {
                        cb_downloadconfig.Checked = false;
                    }
                    else
                    {
                        cb_downloadconfig.Checked = true;
                    }
                }
            }
            }
        }

        /// <summary>
        /// Attached only while the checkbox is enabled. A missing DownloadConfig counts as "true":
        /// checking the box then writes nothing, and unchecking it writes "false".
        /// </summary>
        private void cb_downloadconfig_CheckedChanged(object sender, EventArgs e)
        {
            string old = designer.ProjectMgr.GetProjectProperty("DownloadConfig", false);
            if (cb_downloadconfig.Checked && old != null && old == "false")
            {
                designer.ProjectMgr.SetProjectProperty("DownloadConfig", "true");
                designer.ProjectMgr.SetProjectFileDirty(true);
                designer.IsDirty = true;
            }
            else if(!cb_downloadconfig.Checked)
            {
                if(old == null || old == "true")
                {
                    designer.ProjectMgr.SetProjectProperty("DownloadConfig", "false");
                    designer.ProjectMgr.SetProjectFileDirty(true);
                    designer.IsDirty = true;
                }
            }
        }
    }
}
