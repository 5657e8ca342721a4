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
            // Reset first so that a Set left from an earlier run cannot release this wait. This
            // blocks the calling thread.
            autoResetEvent.Reset();
            autoResetEvent.WaitOne();

            return DialogResult.OK;
        }
    }
}
