using System.Windows.Forms;
using WelvoniaApi.ProgressForm;
using WelvoniaApi;
using WeldeLia;
using JLinkServer;
using System.Threading;

namespace draleLia.iDebugger32
{
    internal class ProgressBar : IProgressBar
    {
        string state;
        public string State
        {
            get { return state; }
            set { state = value; }
        }

        private OnProgressCallback callback;
        private AutoResetEvent autoResetEvent = new System.Threading.AutoResetEvent(false);

        public ProgressBar(string title, bool can_cancel)
        {
        }
        public void SetCallback(OnProgressCallback _callback)
        {
            callback = _callback;
        }
        /// <summary>
        /// SetCallback must be called first, or callback is null and this throws. Terminal states
        /// report 0 and release ShowDialog.
        /// </summary>
        public void UpdateState(string state, int value)
        {
            State = state;
            if (state == "Error" || state == "Cancel" || state == "Complete" || state == "error" ||state== "done")
            {
                callback(state, 0);
                autoResetEvent.Set();
            }
            else
                callback(state, value);
        }

        public DialogResult ShowDialog()
        {
            // No Reset: the worker starts first and may already have sent a terminal state, and
            // its Set must not be lost. OK for done, Cancel, No for an error.
            autoResetEvent.WaitOne();
            if (State == "done" || State == "Complete")
                return DialogResult.OK;
            return State == "Cancel" ? DialogResult.Cancel : DialogResult.No;
        }
    }
}
