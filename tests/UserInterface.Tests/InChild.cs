using System;
using System.Windows.Forms;
using Xunit;

// The tests start child programs that show forms: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The child shows its forms on the display the runner got from xvfb-run.</summary>
public static partial class InChild
{
    /// <summary>
    /// Opens the dialog the way 011 does (ShowDialog) and, once it is shown, lets the user act on it;
    /// returns what ShowDialog returned. A dialog still open after 20 s is closed and fails the test.
    /// </summary>
    public static DialogResult Show(Form dialog, Action<Form> user)
    {
        Exception error = null;
        bool timed_out = false;
        Timer guard = new Timer { Interval = 20000 };
        guard.Tick += (s, e) => { guard.Stop(); timed_out = true; dialog.Close(); };
        dialog.Shown += (s, e) =>
        {
            guard.Start();
            try
            {
                user(dialog);
            }
            catch (Exception ex)
            {
                error = ex;
                dialog.Close();
            }
        };
        DialogResult result = dialog.ShowDialog();
        guard.Stop();
        if (error != null)
            throw new Exception("in the dialog", error);
        Assert.False(timed_out, "the dialog did not close");
        return result;
    }
}
