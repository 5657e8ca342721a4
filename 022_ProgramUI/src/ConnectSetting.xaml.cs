/*
 * Dialog that lists the connected devices through DllCaller and lets the user pick one to connect
 * to through the module. The list is rebuilt on load and on Refresh, and the previously saved
 * device index is preselected. OK stores the choice in ProgramConfig, tries to connect and reports
 * the outcome in connected. Closing the window sets the module's connect_flag from the dialog
 * result.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ProgramUI
{
    /// <summary>
    /// ConnectSetting.xaml 的交互逻辑
    /// </summary>
    public partial class ConnectSetting : Window
    {
        private ProgramConfig program_config;
        private bool conn_cancel;
        private ModelDll model;
        /// <summary>
        /// Result of the last connect attempt; it is only meaningful after OK has closed the
        /// dialog.
        /// </summary>
        public bool connected;


        public ConnectSetting(ProgramConfig program_config, ModelDll model)
        {
            this.program_config = program_config;
            InitializeComponent();
            this.model = model;
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            if (device_list.SelectedIndex < 0)
                return;
            // The index is saved before connecting, so the choice is remembered even when the
            // connection fails.
            program_config.DeviceIndex = device_list.SelectedIndex;
            if (model.Connect(device_list.SelectedIndex))
            {
                connected = true;
            }
            else
            {
                connected = false;
            }
            // The dialog closes with true whether or not Connect succeeded; callers check
            // connected for the outcome.
            this.DialogResult = true;
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;

        }

        private void ConnectSetting_Load(object sender, RoutedEventArgs e)
        {
            SetDevices();
        }

        private void refresh_Click(object sender, RoutedEventArgs e)
        {
            SetDevices();
        }

        private void SetDevices()
        {
            device_list.Items.Clear();
            DllCaller caller = new DllCaller();
            if (caller == null)
                return;
            // A nonzero status from any of these calls ends the refresh and leaves the list empty.
            if (DllCaller.ResearchDevice() != 0)
                return;
            Int32 device_count = 0;
            if (DllCaller.GetDeviceCount(out device_count) != 0)
                return;
            for (int i = 0; i < device_count; ++i)
            {
                StringBuilder device_name = new StringBuilder(512);
                // Devices whose name can't be read are skipped, so list positions can differ from
                // device indices.
                if (DllCaller.GetDeviceName(i, device_name, 512) == 0)
                    device_list.Items.Add(device_name);
            }
            if (device_list.Items.Count > 0)
            {
                // -1 means nothing was saved, so the first device is selected; a saved index past
                // the end of the list leaves nothing selected.
                if (program_config.DeviceIndex == -1)
                {
                    device_list.SelectedIndex = 0;
                }
                else
                {
                    if (device_list.Items.Count > program_config.DeviceIndex)
                    {
                        device_list.SelectedIndex = program_config.DeviceIndex;
                    }
                }

            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // connect_flag is false only when DialogResult is false; every other result sets it
            // true.
            if (this.DialogResult == false)
            {
                model.connect_flag = false;
            }
            else
            {
                model.connect_flag = true;
            }

        }
    }
}
