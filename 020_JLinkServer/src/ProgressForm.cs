/*
 * A modal progress dialog that polls shared fields: a worker reports a state and percent through
 * UpdateState, and a timer started in the constructor copies them into the label and bar on each
 * tick, along with the elapsed time. The states "Cancel", "Error" and "Complete" make the tick
 * stop the timer and close the form. The cancel button also writes a fixed code into the loader's
 * iResult before closing.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace JLinkServer
{
    public class ProgressForm : Form, IProgressBar
    {
        private LoadFile loader;

        private DateTime Begin;

        private Int32 Percent;

        private ProgressBar Progress_Bar;

        private Button Cancel;

        private Timer Timer;

        private Label Note;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private string m;

        public ProgressForm(LoadFile load_file)
        {
            // Required to initialize variables
            this.InitializeComponent();

            // Begin is taken just before the timer starts, so the elapsed time counts from
            // construction.
            this.Begin = DateTime.Now;
            this.Timer.Enabled = true;
            this.loader = load_file;
        }

        public string State
        {
            get
            {
                return this.m;
            }
            set
            {
                this.m = value;
            }
        }

        private void Cancel_Click(object sender, EventArgs e)
        {
            this.State = "Cancel";
            this.Timer.Enabled = false;
            // This is set before Close, so it is already stored when ShowDialog returns to the
            // caller.
            this.loader.iResult = -2147483610;
            this.Close();
        }

        /// <summary>
        /// Values are only stored here and appear on the next tick; a call giving only a state
        /// resets the bar to 0.
        /// </summary>
        public void UpdateState(string State, Int32 Percent = 0)
        {
            this.State = State;
            this.Percent = Percent;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if ((this.State == "Cancel") || (this.State == "Error") || (this.State == "Complete"))
            {
                this.Timer.Enabled = false;
                this.Close();
            }

            // This tick still updates the label and bar after Close. Span.Hours wraps at 24, so
            // 3725 seconds shows 01:02:05, but 25 hours shows 01.
            TimeSpan span = (DateTime.Now - this.Begin);
            this.Note.Text = String.Format("{0}:进度{1}%, 时间 {2}:{3}:{4}", this.State, this.Percent, span.Hours.ToString().PadLeft(2, '0'), span.Minutes.ToString().PadLeft(2, '0'), span.Seconds.ToString().PadLeft(2, '0'));
            // With the default 0 to 100 range, a percent outside it throws
            // ArgumentOutOfRangeException.
            this.Progress_Bar.Value = this.Percent;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.Progress_Bar = new ProgressBar();
            this.Cancel = new Button();
            this.Timer = new Timer(this.components);
            this.Note = new Label();
            this.SuspendLayout();
            // 
            // Progress_Bar
            // 
            this.Progress_Bar.Location = new System.Drawing.Point(10, 39);
            this.Progress_Bar.Name = "Progress_Bar";
            this.Progress_Bar.Size = new System.Drawing.Size(274, 25);
            this.Progress_Bar.TabIndex = 0;
            // 
            // Cancel
            // 
            this.Cancel.Location = new System.Drawing.Point(100, 71);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new System.Drawing.Size(93, 25);
            this.Cancel.TabIndex = 1;
            this.Cancel.Text = "取消";
            this.Cancel.UseVisualStyleBackColor = true;
            this.Cancel.Click += new EventHandler(this.Cancel_Click);
            // 
            // Timer
            // 
            this.Timer.Tick += new EventHandler(this.Timer_Tick);
            // 
            // Note
            // 
            this.Note.AutoSize = true;
            this.Note.Location = new System.Drawing.Point(15, 10);
            this.Note.Name = "Note";
            this.Note.Size = new System.Drawing.Size(0, 12);
            this.Note.TabIndex = 2;
            // 
            // ProgressForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(294, 101);
            this.ControlBox = false;
            this.Controls.Add(this.Note);
            this.Controls.Add(this.Cancel);
            this.Controls.Add(this.Progress_Bar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "ProgressForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "下载用户程序";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        /// <summary>
        /// Forwards to Form.ShowDialog, which blocks until the form closes.
        /// </summary>
        DialogResult IProgressBar.ShowDialog()
        {
            return this.ShowDialog();
        }
    }
}
