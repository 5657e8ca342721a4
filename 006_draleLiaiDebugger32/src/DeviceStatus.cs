/*
 * Wraps a ServerManager so that device status can be read or written on request. The first
 * SetDeviceStatus or GetDeviceStatus call runs InitGDBServer lazily. InitGDBServer builds metadata
 * from the GDB server path and a fixed target file, starts a new ServerManager and picks a device.
 * If only one device is listed it is used directly. If several are listed, the device already
 * recorded on DebugProcessControl.Instance is reused when it appears in the list; otherwise a
 * Devices dialog asks the user and the choice is stored back there. Once has_init is set, later
 * calls go straight to the server manager, and a false result or a thrown exception becomes -1.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using WeldeLia;

namespace draleLia.iDebugger32
{
    public class DeviceStatus
    {
        private const string target_file = "C:\\Program Files\\draleLia_test\\Extensions\\Application\\iDebugTarget.exe";

        public DeviceStatus(string gdbserver_path)
        {
            path = gdbserver_path;
            has_init = false;
        }

        private bool InitGDBServer()
        {
            Metadata metadata = new Metadata();

            metadata.SetMetadata("GDBServerPath", path);
            metadata.SetMetadata("TargetFile", target_file);

            // Close first, so a ServerManager left over from an earlier attempt is stopped and
            // terminated before it is replaced.
            Close();
            server_manager = new ServerManager();
            if(!server_manager.DeviceInitialize(metadata))
                return false;

            string[] device_list = server_manager.GetDeviceList();
            string device = "";
            if(device_list.Length == 0)
                return false;
            if(device_list.Length == 1)
                device = device_list[0];
            else
            {
                // Reuse the device chosen earlier so the user is not asked again, but only when
                // that name is still in the list just returned.
                if(DebugProcessControl.Instance.ConnectedDeviceInfo != null && device_list.Contains(DebugProcessControl.Instance.ConnectedDeviceInfo.Name))
                    device = DebugProcessControl.Instance.ConnectedDeviceInfo.Name;
                else
                {
                    Devices devices = new Devices();
                    devices.SetDevicesList(device_list);
                    if(devices.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        device = devices.GetDeviceName();
                        DebugProcessControl.Instance.ConnectedDeviceInfo = new DeviceInfo();
                        DebugProcessControl.Instance.ConnectedDeviceInfo.Name = device;
                        // Index is the position in the list just returned; for example, choosing
                        // the second of three names stores 1.
                        DebugProcessControl.Instance.ConnectedDeviceInfo.Index = Array.IndexOf(device_list, device);
                        DebugProcessControl.Instance.ConnectedDeviceInfo.Type = -1;
                    }
                }
            }
            // device stays empty when the dialog is cancelled, and also when the single listed
            // name is empty; either case makes initialization fail.
            if(device != "")
            {
                server_manager.SetDeviceName(device);
                return true;
            }
            else
            {
                return false;
            }
        }

        public int SetDeviceStatus(Metadata metadata)
        {
            try
            {
                // has_init becomes true only after InitGDBServer succeeds, so a failed attempt is
                // retried on the next call.
                if(!has_init)
                {
                    if(!InitGDBServer())
                    {
                        return -1;
                    }
                    has_init = true;
                }

                if(!server_manager.SetDeviceStatus(metadata))
                    return -1;
            }
            catch(Exception)
            {
                return -1;
            }
            return 0;
        }

        public int GetDeviceStatus(ref Metadata metadata)
        {
            try
            {
                if(!has_init)
                {
                    if(!InitGDBServer())
                    {
                        return -1;
                    }
                    has_init = true;
                }

                if(!server_manager.GetDeviceStatus(ref metadata))
                    return -1;
           }
            catch(Exception)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Does nothing when there is no server manager; otherwise stops its read thread before
        /// terminating it and drops the reference.
        /// </summary>
        public int Close()
        {
            if(server_manager != null)
            {
                server_manager.StopReadThread();
                server_manager.Terminate();
                server_manager = null;
            }

            return 0;
        }

        #region Fields

        private ServerManager server_manager;
        private bool has_init;

        private string path = "";

        #endregion
    }
}
