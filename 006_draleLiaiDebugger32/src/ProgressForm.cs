/*
 * Shows a modal progress dialog that serves as a JLinkServer progress bar. UpdateState only stores
 * a state string and a value. A WinForms timer copies them to the label and the bar on the UI
 * thread, together with the elapsed time as hh:mm:ss. The states "done" and "error" close the
 * dialog with OK or No. The cancel button, enabled only when the constructor allows it, closes the
 * dialog with Cancel.
 */
using System;
using System.Windows.Forms;

namespace draleLia.iDebugger32
{
    public class ProgressForm : Form, JLinkServer.IProgressBar
    {
        public string State
        {
            get { return curr_state; }
            set { curr_state = value; }
        }

        internal ProgressForm(string title, bool can_cancel)
        {
            InitializeComponent();
            this.Text = title;
            cancel_btn.Enabled = can_cancel;
            begin_time = DateTime.Now;
            // The timer starts here, so refreshing begins as soon as the form shows; no interval
            // is set, so the WinForms default of 100 ms applies.
            timer1.Enabled = true;
        }

        /// <summary>
        /// The controls change on the next timer tick, not here.
        /// </summary>
        public void UpdateState(string state, int value)
        {
            curr_state = state;
            progress_value = value;
        }

        #region Overrides
        private void cancel_btn_Click(object sender, EventArgs e)
        {
            timer1.Enabled = false;
            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Close();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            TimeSpan span = DateTime.Now - begin_time;
            // The closing states are checked before the progress update, so a final "done" or
            // "error" closes the form without drawing again.
            if(curr_state == "done")
            {
                ////Operation completed.
                this.DialogResult = System.Windows.Forms.DialogResult.OK;
                timer1.Enabled = false;
                this.Close();
                return;
            }
            if(curr_state == "error")
            {
                ////Operation error.
                this.DialogResult = System.Windows.Forms.DialogResult.No;
                timer1.Enabled = false;
                this.Close();
                return;
            }
               
            // progress_value must lie within the ProgressBar's range, 0 to 100 by default, or this
            // assignment throws.
            progress.Value = progress_value;
            // For example, state "erase" with value 40 after 75 seconds shows "erase : 进度40% , 时间
            // 00:01:15".
            info_label.Text = string.Format("{0} : 进度{1}% , 时间 {2}:{3}:{4}", curr_state, progress.Value, span.Hours.ToString().PadLeft(2, '0'), span.Minutes.ToString().PadLeft(2, '0'), span.Seconds.ToString().PadLeft(2, '0'));
        }
        #endregion

        #region Fields
        public int FinalResult;

        private DateTime begin_time;
        private string curr_state = "";
        private int progress_value;
        #endregion

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label info_label;
        private System.Windows.Forms.ProgressBar progress;
        private System.Windows.Forms.Button cancel_btn;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Timer timer1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.info_label = new System.Windows.Forms.Label();
            this.progress = new System.Windows.Forms.ProgressBar();
            this.cancel_btn = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // info_label
            // 
            this.info_label.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.info_label.Location = new System.Drawing.Point(15, 10);
            this.info_label.Name = "info_label";
            this.info_label.Size = new System.Drawing.Size(268, 20);
            this.info_label.TabIndex = 0;
            this.info_label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progress
            // 
            this.progress.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.progress.Location = new System.Drawing.Point(10, 39);
            this.progress.Name = "progress";
            this.progress.Size = new System.Drawing.Size(274, 25);
            this.progress.Step = 100;
            this.progress.TabIndex = 1;
            // 
            // cancel_btn
            // 
            this.cancel_btn.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.cancel_btn.Location = new System.Drawing.Point(100, 71);
            this.cancel_btn.Name = "cancel_btn";
            this.cancel_btn.Size = new System.Drawing.Size(93, 25);
            this.cancel_btn.TabIndex = 2;
            this.cancel_btn.Text = "取消";
            this.cancel_btn.UseVisualStyleBackColor = true;
            this.cancel_btn.Click += new System.EventHandler(this.cancel_btn_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.info_label);
            this.panel1.Controls.Add(this.cancel_btn);
            this.panel1.Controls.Add(this.progress);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(294, 101);
            this.panel1.TabIndex = 3;
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // ProgressForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(294, 101);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ProgressForm";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Explicit interface member so JLinkServer code can show the dialog through IProgressBar;
        /// it returns the result set by the tick or cancel handler.
        /// </summary>
        DialogResult JLinkServer.IProgressBar.ShowDialog()
        {
            return this.ShowDialog();
        }

        #endregion Windows Form Designer generated code
    }
}
