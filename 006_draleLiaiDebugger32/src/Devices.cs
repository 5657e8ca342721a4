using System;
using System.Drawing;
using System.Windows.Forms;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// Lets the user pick one probe when several are attached: SetDevicesList, then ShowDialog;
    /// after OK, GetDeviceName gives the chosen name. The first probe starts selected; a double
    /// click chooses too.
    /// </summary>
    public class Devices : Form
    {
        private readonly ListBox device_list = new ListBox();
        private readonly Button ok_button = new Button();
        private readonly Button cancel_button = new Button();
        private string device_name = "";

        public Devices()
        {
            Text = "选择调试器 (Select probe)";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 200);

            device_list.SetBounds(12, 12, 296, 140);
            device_list.IntegralHeight = false;
            device_list.DoubleClick += (s, e) => { if (device_list.SelectedIndex >= 0) ok_button.PerformClick(); };

            ok_button.Text = "确定";
            ok_button.SetBounds(152, 162, 75, 26);
            ok_button.DialogResult = DialogResult.OK;
            ok_button.Click += (s, e) => { device_name = device_list.SelectedItem as string ?? ""; };

            cancel_button.Text = "取消";
            cancel_button.SetBounds(233, 162, 75, 26);
            cancel_button.DialogResult = DialogResult.Cancel;

            Controls.Add(device_list);
            Controls.Add(ok_button);
            Controls.Add(cancel_button);
            AcceptButton = ok_button;
            CancelButton = cancel_button;
        }

        public void SetDevicesList(string[] devices)
        {
            device_list.Items.Clear();
            if (devices != null)
            {
                foreach (string name in devices)
                    device_list.Items.Add(name);
            }
            if (device_list.Items.Count > 0)
                device_list.SelectedIndex = 0;
            device_name = "";
        }

        /// <summary>
        /// The probe chosen with OK; empty before that or after Cancel.
        /// </summary>
        public string GetDeviceName()
        {
            return DialogResult == DialogResult.OK ? device_name : "";
        }
    }
}
