using System.Windows.Forms;
using draleLia.iDebugger32;
using WeldeLia;

namespace UserInterface
{
    /// <summary>
    /// The debug options of a 32-bit project: reset to main, and the adapter's state read through
    /// DeviceStatus (default power, speed, board voltage, chip ID). InitData reads the state; OK
    /// sends a changed power or speed back with SetDeviceStatus.
    /// </summary>
    public class DebugSettingGCC : DialogForm
    {
        public CheckBox ResetToMainCheck;
        public TextBox txtPower;
        public TextBox txtSpeed;
        public Label lblVoltage;
        public Label lblIDCode;

        private DeviceStatus device_status;
        private string power = "";
        private string speed = "";

        public DebugSettingGCC(bool reset_to_main, DeviceStatus device_status)
        {
            this.device_status = device_status;
            this.Text = Resource.DebugSetting;
            ResetToMainCheck = AddWide(new CheckBox { Text = Resource.ResetToMain, AutoSize = true, Checked = reset_to_main });
            AddWide(new Label { Text = Resource.DeviceSettingGroup, AutoSize = true });
            txtPower = AddRow(Resource.DefaultVoltage, new TextBox());
            txtSpeed = AddRow(Resource.CurrentSpeed, new TextBox());
            AddWide(new Label { Text = Resource.DeviceStateGroup, AutoSize = true });
            lblVoltage = AddRow(Resource.SystemVoltage + " (mV)", new Label { AutoSize = true });
            lblIDCode = AddRow(Resource.IDCode, new Label { AutoSize = true });
        }

        private static string Get(Metadata metadata, string key)
        {
            object value;
            metadata.GetMetadata(key, out value);
            return value == null ? "" : value.ToString();
        }

        /// <summary>Reads the adapter's state; false when it cannot be read.</summary>
        public bool InitData()
        {
            Metadata metadata = new Metadata();
            if (device_status.GetDeviceStatus(ref metadata) != 0)
                return false;
            power = Get(metadata, "DefaultPower");
            speed = Get(metadata, "CurrentSpeed");
            txtPower.Text = power;
            txtSpeed.Text = speed;
            lblVoltage.Text = Get(metadata, "SystemVoltage");
            uint id;
            // The server reports 0 when the chip ID could not be read.
            if (uint.TryParse(Get(metadata, "DeviceIDCode"), out id) && id != 0)
                lblIDCode.Text = "0x" + id.ToString("X8");
            else
                lblIDCode.Text = Resource.IDCodeFailed;
            return true;
        }

        protected override void OnOK()
        {
            int new_power, new_speed;
            if (!int.TryParse(txtPower.Text.Trim(), out new_power) || !int.TryParse(txtSpeed.Text.Trim(), out new_speed))
            {
                ShowError(Resource.InvalidValue);
                return;
            }
            // Int values go to the server as hex ("0x..."), which is how it reads them.
            Metadata metadata = new Metadata();
            if (txtPower.Text.Trim() != power)
                metadata.SetMetadata("DefaultPower", new_power);
            if (txtSpeed.Text.Trim() != speed)
                metadata.SetMetadata("CurrentSpeed", new_speed);
            if (metadata.metadata.Count > 0)
            {
                if (device_status.SetDeviceStatus(metadata) != 0)
                {
                    ShowError(Resource.InvalidValue);
                    return;
                }
                power = txtPower.Text.Trim();
                speed = txtSpeed.Text.Trim();
            }
            this.DialogResult = DialogResult.OK;
        }
    }
}
