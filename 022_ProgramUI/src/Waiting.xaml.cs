/*
 * Shows a modal progress dialog for one device task and closes it when a callback reports that the
 * task finished or failed.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using D = ProgramUI.DllCaller.Devie_Define;

namespace ProgramUI
{
    // 等待: shown while the device works. With progress notifications the bar follows the
    // *_Notify values; without, it advances over the expected seconds. A *_Finished message
    // closes it with DialogResult true, an *_Error message with false.
    public partial class Waiting : Window
    {
        /// <summary>
        /// An incoming message ID is looked up in these two tables; an ID found in neither is read
        /// as a progress value.
        /// </summary>
        private static readonly int[] finished = { D.CPN_SD_Finished, D.CPN_CS_Finished, D.CPN_RROM_Finished, D.CPN_RCROM_Finished,
            D.CPN_PROEECL_Finished, D.CPN_UF_Finished, D.CPN_DT_Finished, D.CPN_DH_Finished, D.CPN_PG_Finished };
        private static readonly int[] errors = { D.CPN_SD_Error, D.CPN_CS_Error, D.CPN_RROM_Error, D.CPN_RCROM_Error,
            D.CPN_PROEECL_Error, D.CPN_UF_Error, D.CPN_DT_Error, D.CPN_DH_Error, D.CPN_PG_Error };
        private DispatcherTimer timer;

        public Waiting(string task, bool hasProgress, int seconds)
        {
            InitializeComponent();
            Title = task;
            taskText.Text = task + "...";
            if (!hasProgress && seconds > 0)
            {
                // A hundred ticks span the expected time: seconds = 5 gives 50 ms a tick, which
                // reaches 99 after about 4.95 s. The bar stops at 99, so only Finish shows 100.
                timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(seconds * 10) };
                timer.Tick += (s, e) => { if (progress.Value < 99) progress.Value += 1; };
                timer.Start();
            }
        }

        public void OnNotifyCallback(Int32 iMsgID, Int32 iValue, IntPtr param)
        {
            if (Array.IndexOf(finished, iMsgID) >= 0)
                Finish(true);
            else if (Array.IndexOf(errors, iMsgID) >= 0)
                Finish(false);
            else if (timer == null && iValue >= 0 && iValue <= 100)
                progress.Value = iValue;
        }

        private void Finish(bool result)
        {
            if (timer != null)
                timer.Stop();
            progress.Value = 100;
            // Setting DialogResult closes a window opened with ShowDialog and hands the result to
            // the caller.
            DialogResult = result;
        }
    }
}
