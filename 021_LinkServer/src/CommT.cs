/*
 * A test window whose four buttons each forward one call to the DeviceController of the Proxy
 * passed in at construction; only the device-change handler checks the returned code.
 */
using System;
using System.Windows.Forms;

namespace LinkServer
{
    public partial class CommT : Form
    {
        private readonly Proxy iProxy;

        public CommT(Proxy iProxy)
        {
            this.iProxy = iProxy;
            InitializeComponent();
        }

        private void Hand_Click(object sender, EventArgs e)
        {
            iProxy.DeviceController.Hand();
        }

        private void LoadFirmwareStart_Click(object sender, EventArgs e)
        {
            iProxy.DeviceController.LoadFirmwareStart();
        }

        private void LoadFirmware_Click(object sender, EventArgs e)
        {
            iProxy.DeviceController.LoadFirmware();
        }

        private void ChangeDevice_Click(object sender, EventArgs e)
        {
            int iRet = iProxy.DeviceController.DeviceChange();
            // Succeed accepts only 0. A result of 0x8005, for example, shows the F_DeviceChange
            // label followed by :0X[8005], and Convert.ToString with base 16 gives lowercase hex
            // without padding.
            if (iConstants.Succeed(iRet) == false)
            {
                MessageBox.Show(string.Format("{0}:0X[{1}]", iConstants.F_DeviceChange, Convert.ToString(iRet, 16)));
            }
        }
    }
}
