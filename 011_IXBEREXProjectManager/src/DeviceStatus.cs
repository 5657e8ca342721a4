using System;
using WeldeLia;
using draleLia.iDebugger;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// The status of an 8-bit probe outside a debug session, for the voltage command (HR10M): the
    /// probe is opened, its target voltage read and set and the probe closed again, through 012's
    /// DeviceController. The voltage travels as the index of the chip's voltage list, under the
    /// metadata key "DeviceVoltage".
    /// </summary>
    public class DeviceStatus
    {
        private DeviceController controller = new DeviceController();

        /// <summary>
        /// Opens the first connected probe that answers as device_type; info is that probe.
        /// </summary>
        public int OpenDevice(out DeviceInfo info, int device_type)
        {
            info = new DeviceInfo();
            // 012 logs through its shared instance, which a launch or the device page hands the IDE's log.
            if (DebugProcessControl.Instance.Logger == null)
                DebugProcessControl.Instance.Logger = draleLia.iDebugEngine.Utils.Instance.Logger ?? new draleLia.iDebugEngine.Log();
            DeviceInfo[] devices = controller.ResearchDevices();
            if (devices == null)
                return -1;
            foreach (DeviceInfo device in devices)
            {
                if (controller.OpenDevice(device, device_type) == iConstants.S_OK)
                {
                    info = controller.CurrentResource.CurrentDevice;
                    return iConstants.S_OK;
                }
            }
            return -1;
        }

        public int GetDeviceStatus(ref Metadata metadata)
        {
            int index;
            int ret = controller.GetVoltage(out index);
            if (ret == iConstants.S_OK)
                metadata.SetMetadata("DeviceVoltage", (object)index);
            return ret;
        }

        public int SetDeviceStatus(Metadata metadata)
        {
            object value;
            metadata.GetMetadata("DeviceVoltage", out value);
            return controller.SetVoltage((int)value);
        }

        public int Close()
        {
            return controller.CloseDevice();
        }
    }
}
