using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace draleLia.iDebugger
{
    // The two IProgress views of a download: a worker thread reports with UpdateState while
    // ShowDialog blocks the caller. S_Download_Notify carries progress (0-100); every other state
    // ends the download, S_Download_Finish as success and the rest as the error code FinalResult.

    /// <summary>A modal dialog with a progress bar and, where the download allows it, Cancel.</summary>
    public class ProgressForm : Form, IProgress
    {
        private readonly DeviceController device;
        private readonly Label message = new Label();
        private readonly System.Windows.Forms.ProgressBar bar = new System.Windows.Forms.ProgressBar();
        private readonly Button cancel = new Button();
        private readonly object sync = new object();
        private int state = Debug_Constant.S_Download_Notify;
        private int value;
        private bool done;

        public int FinalResult { get; set; }

        public ProgressForm(string title, bool can_cancel, DeviceController device)
        {
            this.device = device;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 100);

            message.SetBounds(12, 10, 336, 20);
            message.Text = title;
            bar.SetBounds(12, 34, 336, 20);
            cancel.SetBounds(273, 64, 75, 25);
            cancel.Text = "取消";
            cancel.Enabled = can_cancel;
            // Cancel only asks the worker to stop; it ends the dialog with S_UserCancelled.
            cancel.Click += delegate { this.device.SetUserCancelFlag(true); cancel.Enabled = false; };
            Controls.AddRange(new Control[] { message, bar, cancel });
        }

        public void UpdateState(int state, int value)
        {
            lock (sync)
            {
                this.state = state;
                this.value = value;
            }
            // Before the window exists, OnShown applies the state instead.
            if (IsHandleCreated)
            {
                try { BeginInvoke(new MethodInvoker(ApplyState)); }
                catch (InvalidOperationException) { }
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ApplyState();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the window does not end the download: it cancels where that is allowed, and
            // the dialog stays until the worker reports its final state.
            if (!done)
            {
                e.Cancel = true;
                DialogResult = DialogResult.None;
                if (cancel.Enabled)
                {
                    device.SetUserCancelFlag(true);
                    cancel.Enabled = false;
                }
            }
            base.OnFormClosing(e);
        }

        private void ApplyState()
        {
            int s, v;
            lock (sync)
            {
                s = state;
                v = value;
            }
            if (v >= 0)
            {
                bar.Value = Math.Min(v, 100);
            }
            if (s == Debug_Constant.S_Download_Notify || done)
            {
                return;
            }
            done = true;
            FinalResult = s == Debug_Constant.S_Download_Finish ? Debug_Constant.S_OK : s;
            DialogResult = s == Debug_Constant.S_Download_Finish ? DialogResult.OK : DialogResult.Abort;
        }
    }

    /// <summary>
    /// The same without a window: progress goes to the caller's OnProgressCallback (the
    /// ProgressCallback metadata), and ShowDialog waits for the final state.
    /// </summary>
    public class ProgressBar : IProgress
    {
        private readonly string title;
        private readonly ManualResetEvent finished = new ManualResetEvent(false);
        private OnProgressCallback callback;

        public int FinalResult { get; set; }

        public ProgressBar(string title, bool can_cancel, DeviceController device)
        {
            this.title = title;
        }

        public void SetCallback(OnProgressCallback callback)
        {
            this.callback = callback;
        }

        public void UpdateState(int state, int value)
        {
            if (state == Debug_Constant.S_Download_Notify)
            {
                if (callback != null) callback(title, value);
                return;
            }
            FinalResult = state == Debug_Constant.S_Download_Finish ? Debug_Constant.S_OK : state;
            if (callback != null) callback(title, state == Debug_Constant.S_Download_Finish ? 100 : -1);
            finished.Set();
        }

        public DialogResult ShowDialog()
        {
            finished.WaitOne();
            return FinalResult == Debug_Constant.S_OK ? DialogResult.OK : DialogResult.Abort;
        }
    }
}
