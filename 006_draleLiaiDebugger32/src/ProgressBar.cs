using WeldeLia;
using JLinkServer;
using System;
using System.Threading;
using System.Windows.Forms;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// 进度条
    /// </summary>
    class ProgressBar : IProgressBar
    {
        /// <summary>
        /// Forwards progress to the callback instead of showing a window. ShowDialog blocks until a
        /// terminal state is reported.
        /// </summary>
        private String state;
        public String State { get { return state; } set { state = value; } }
        private OnProgressCallback callback;
        private AutoResetEvent autoResetEvent = new AutoResetEvent(false);

        /// <summary>
        /// title and can_cancel are not used.
        /// </summary>
        public ProgressBar(String title, bool can_cancel)
        {

        }

        public void SetCallback(OnProgressCallback _callback)
        {
            callback = _callback;
        }

        public void UpdateState(String state, int value)
        {
            State = state;
            // Terminal states are compared case-sensitively, hence both spellings. The callback
            // must be set before the first update.
            if (state == "Error" || state == "Cancel" || state == "Complete" || state == "error" || state == "done")
            {
                callback(state, 0); //发送0%过去，消除进度条
                autoResetEvent.Set();
            }
            else
            {
                callback(state, value);
            }
        }

        public DialogResult ShowDialog()
        {
            // Blocks the calling thread until a terminal state. No Reset here: the worker starts
            // first and may already have reported it, and its Set must not be lost (each run has
            // its own ProgressBar). Like ProgressForm: OK for done, Cancel, No for an error.
            autoResetEvent.WaitOne();

            if (State == "done" || State == "Complete")
                return DialogResult.OK;
            return State == "Cancel" ? DialogResult.Cancel : DialogResult.No;
        }
    }
}
