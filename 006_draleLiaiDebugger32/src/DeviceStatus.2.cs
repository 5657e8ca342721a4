/*
 * Wraps a ServerManager that is started lazily. The first SetDeviceStatus or GetDeviceStatus call
 * runs InitGDBServer, which starts the server with the stored path and a fixed target file and
 * then picks one device; later calls reuse that manager. Both status methods turn a false result
 * or any exception into IES_Failed, and Close stops the manager and drops it.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace draleLia.iDebugger32
{
    public class DeviceStatus
    {
        const string target_file = "C:\\Program Files\\draleLia_test\\Extensions\\Application\\iDebugTarget.exe";
        private ServerManager server_manager = null;
        private string path = "";
        /// <summary>
        /// Set only after InitGDBServer succeeds, so a failed start is tried again on the next
        /// status call.
        /// </summary>
        private Boolean has_init = false;

        public DeviceStatus(String gdbserver_path)
        {
            path = gdbserver_path;
            has_init = false;
        }

        /// <summary>
        /// Calls Close first so that a manager left from an earlier start is stopped and terminated
        /// before a new one replaces it.
        /// </summary>
        private bool InitGDBServer()
        {
            WeldeLia.Metadata metadata = new WeldeLia.Metadata();
            metadata.SetMetadata("GDBServerPath", path);
            metadata.SetMetadata("TargetFile", target_file);

            Close();
            server_manager = new ServerManager();
            if (server_manager.DeviceInitialize(metadata) != true)
                return false;

            string[] list = server_manager.GetDeviceList();
            string name = "";
            // Device choice works as follows. An empty list fails. A single device is taken
            // without asking. With several devices, the name stored in ConnectedDeviceInfo is
            // reused if it is still listed; otherwise a dialog asks.
            if (list.Length == 0)
                return false;
            else if (list.Length == 1)
                name = list[0];
            else if (DebugProcessControl.Instance.ConnectedDeviceInfo != null &&
                     list.Contains(DebugProcessControl.Instance.ConnectedDeviceInfo.Name))
            {
                name = DebugProcessControl.Instance.ConnectedDeviceInfo.Name;
            }
            else
            {
                Devices device = new Devices();
                device.SetDevicesList(list);
                // Only this dialog path records ConnectedDeviceInfo, with Index set to the name's
                // position in list and Type set to -1. If the dialog is not confirmed, name stays
                // empty and the check below returns false.
                if (device.ShowDialog() == DialogResult.OK)
                {
                    name = device.GetDeviceName();
                    DebugProcessControl.Instance.ConnectedDeviceInfo = new WeldeLia.DeviceInfo();
                    DebugProcessControl.Instance.ConnectedDeviceInfo.Name = name;
                    DebugProcessControl.Instance.ConnectedDeviceInfo.Index = Array.IndexOf(list, name);
                    DebugProcessControl.Instance.ConnectedDeviceInfo.Type = -1;
                }
            }
            if (name == "")
                return false;

            // The name is passed on only after DeviceInitialize has succeeded, so it applies to
            // the server just started.
            server_manager.SetDeviceName(name);

            return true;
        }

        public int SetDeviceStatus(WeldeLia.Metadata metadata)
        {
            try
            {
                if (has_init == false)
                {
                    if (InitGDBServer() == false)
                        return (int)WeldeLia.IESReturn.IES_Failed;
                    has_init = true;
                }
                
                if (server_manager.SetDeviceStatus(metadata) != true)
                {
                    return (int)WeldeLia.IESReturn.IES_Failed;
                }
            }
            catch (Exception)
            {
                return (int)WeldeLia.IESReturn.IES_Failed;
            }

            return (int)WeldeLia.IESReturn.IES_Success;
        }

        public int GetDeviceStatus(ref WeldeLia.Metadata metadata)
        {
            try
            {
                if (has_init == false)
                {
                    if (InitGDBServer() == false)
                        return (int)WeldeLia.IESReturn.IES_Failed;
                    has_init = true;
                }

                if (server_manager.GetDeviceStatus(ref metadata) != true)
                {
                    return (int)WeldeLia.IESReturn.IES_Failed;
                }
            }
            catch (Exception)
            {
                return (int)WeldeLia.IESReturn.IES_Failed;
            }

            return (int)WeldeLia.IESReturn.IES_Success;
        }

        /// <summary>
        /// With no manager it just returns success. Otherwise it stops the read thread before
        /// Terminate and clears the field.
        /// </summary>
        public int Close()
        {
            if (server_manager != null)
            {
                server_manager.StopReadThread();
                server_manager.Terminate();
                server_manager = null;
            }

            return (int)WeldeLia.IESReturn.IES_Success;
        }
    }
}
