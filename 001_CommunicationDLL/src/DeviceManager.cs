/*
 * Lists probe connections and hands out the transport object for a chosen name. GetDevices
 * rebuilds a name-to-transport map from several transports according to the requested type.
 * GetDevice returns and initializes the transport mapped to a name, so GetDevices has to run first
 * for any name without a colon. Each transport is one shared instance, so all names served by the
 * same transport map to the same object.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace CommunicationDLL
{
    public class DeviceManager
    {
        const string debug_dll = "HRDebugger.dll";

        public DeviceManager()
        {
            m_devices = new Dictionary<string, ICommDevice>();

            si_comm = new SiUSBComm();
            s_comm = new SerialComm();
            u_comm = new UsbComm();
            winusb_comm = new WinUSBComm();
            winusb_sim_comm = new WinUSBSimComm();
            winhid_sim_comm = new WinHIDSimComm();

            // Checked once here, so creating or deleting the ini file later only takes effect in a
            // new DeviceManager.
            if(File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "support_serial.ini")))
            {
                support_serial = true;
            }
            else
            {
                support_serial = false;
            }
        }

        public ICommDevice GetDevice(string name)
        {
            // A name containing a colon is taken as a TCP address and goes to the TCPComm
            // singleton without consulting the map. Otherwise Initialize runs with the name on
            // every lookup, so switching between names that share a transport re-initializes that
            // one object. Unknown names give null.
            if (name.Contains(":"))
            {
                TCPComm.Instance.Initialize(name);

                WinHIDSimComm.Log("TCPComm:" + name);
                return TCPComm.Instance;
            }
            else
            {
                if (m_devices.ContainsKey(name))
                {
                    WinHIDSimComm.Log("m_devices[" + name + "].Initialize");
                    m_devices[name].Initialize(name);
                    return m_devices[name];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The probe model behind a listed name, by the transport that serves it: ES-Link II on
        /// WinUSB, ES-Link II Pro on HID. Other names (SiUSB, serial, TCP) give
        /// ESSEMIDEVICE_UNKNOWN, and the caller tries each device type's handshake.
        /// </summary>
        public QUAVONIXDeviceType GetDeviceType(string name)
        {
            ICommDevice device;
            if (name != null && m_devices.TryGetValue(name, out device))
            {
                // Reference comparison against the shared instances, so the answer depends on
                // which transport GetDevices mapped the name to.
                if (device == winhid_sim_comm)
                {
                    return QUAVONIXDeviceType.ESSEMIDEVICE_ESLINK2PRO;
                }
                if (device == winusb_sim_comm)
                {
                    return QUAVONIXDeviceType.ESSEMIDEVICE_ESLINK2;
                }
            }
            return QUAVONIXDeviceType.ESSEMIDEVICE_UNKNOWN;
        }

        public string[] GetDevices(int device_type)
        {
            // The map is cleared before rebuilding, and only entries whose name contains COM are
            // closed first. Within a type, sources are read in a fixed order, and the first
            // transport to report a name keeps it.
            WinHIDSimComm.Log("DEVICE Manager:GetDevices");
            //先清设备，再搜索
            if (m_devices != null)
            {
                foreach (string key in m_devices.Keys)
                {
                    WinHIDSimComm.Log("DEVICE Manager: GetDevices" + key);
                    if (key.Contains("COM"))
                    {
                        WinHIDSimComm.Log("m_devices[" + key + "].Close()");
                        m_devices[key].Close();
                    }
                }
            }
            m_devices.Clear();

            string[] names = null;
            WinHIDSimComm.Log("GetDevices");

            if (device_type == 1)
            {
                if (si_comm == null)
                {
                    si_comm = new SiUSBComm();
                }
                WinHIDSimComm.Log("SiUSBComm GetPortNames");
                names = si_comm.GetPortNames();
                WinHIDSimComm.Log("数量：" + names.Length);
                // ContainsKey guards each Add in this branch, so the catch blocks only log, and a
                // name already taken by an earlier source is skipped.
                for (int i = 0; i < names.Length; ++i)
                {
                    string name = names[i];
                    if (!m_devices.ContainsKey(name))
                    {
                        WinUSBSimComm.Log(string.Format("SiUSB:{0}", name));
                        try
                        {
                            m_devices.Add(name, si_comm);
                        }
                        catch (Exception e)
                        {
                            WinUSBSimComm.Log(string.Format("设备名已存在:{0}", name));
                        }
                    }
                }

                WinHIDSimComm.Log("winusb_sim_comm GetDeviceList");
                names = winusb_sim_comm.GetDeviceList();
                WinHIDSimComm.Log("数量：" + names.Length);
                for (int i = 0; i < names.Length; ++i)
                {
                    string name = names[i];
                    if (!m_devices.ContainsKey(name))
                    {
                        WinUSBSimComm.Log(string.Format("WinUSBSim:{0}", name));
                        try
                        {
                            m_devices.Add(name, winusb_sim_comm);
                        }
                        catch (Exception e)
                        {
                            WinUSBSimComm.Log(string.Format("设备名已存在:{0}", name));
                        }
                    }
                }

                //WinHIDSIM接口串口
                names = winhid_sim_comm.GetDeviceList();
                WinHIDSimComm.Log("winhid_sim_comm.GetDeviceList()");
                foreach (string com in names)
                {
                    if (!m_devices.ContainsKey(com))
                    {
                        WinHIDSimComm.Log(string.Format("WinHIDSim:{0}", com));
                        try
                        {
                            m_devices.Add(com, winhid_sim_comm);
                            WinHIDSimComm.Log("m_devices.Add(com, winhid_sim_comm)");
                        }
                        catch (Exception e)
                        {
                            WinHIDSimComm.Log(string.Format("设备名已存在:{0}", com));
                        }
                    }
                }
                WinHIDSimComm.Log("m_devices.Add(com, winhid_sim_comm) finish");

                // Serial ports come last, so a port name already claimed by a USB or HID transport
                // stays with that transport.
                if(support_serial)
                {
                    names = SerialPort.GetPortNames();
                    for (int i = 0; i < names.Length; ++i)
                    {
                        string name = names[i];
                        if (!m_devices.ContainsKey(name))
                        {
                            WinUSBSimComm.Log(string.Format("SerialPort:{0}", name));
                            try
                            {
                                m_devices.Add(name, s_comm);
                            }
                            catch (Exception e)
                            {
                                WinUSBSimComm.Log(string.Format("设备名已存在:{0}", name));
                            }
                        }
                    }
                }
            }
            else if (((int)device_type / 0x100) == 32)
            {
                // Reached for types 0x2000 to 0x20FF, where integer division by 0x100 gives 32.
                // The low byte goes to GetDeviceNames, so 0x2003 passes 3.
                names = u_comm.GetDeviceNames(device_type & 0xff);
                WinUSBSimComm.Log(string.Format("u_comm对象：{0}", string.Join(";", names)));
                foreach (string name in names)
                {
                    // This branch has no duplicate guard: a name already in the map makes
                    // Dictionary.Add throw ArgumentException, which leaves GetDevices.
                    m_devices.Add(name, u_comm);
                }

                names = winusb_comm.GetDeviceList();
                WinUSBSimComm.Log(string.Format("winusb_comm对象：{0}", string.Join(";", names)));
                foreach (string name in names)
                {
                    m_devices.Add(name, winusb_comm);
                }

                if (support_serial)
                {
                    names = SerialPort.GetPortNames();

                    foreach (string name in names)
                    {
                        if (!m_devices.ContainsKey(name))
                        {
                            m_devices.Add(name, s_comm);
                        }
                    }
                }
            }

            // Probes reached over TCP (tcp_devices.ini, COMM_TCP_DEVICES) are listed for every type.
            foreach (string name in TCPComm.Instance.GetDeviceList())
            {
                // TCP names are added last and only when absent, so a TCP name never replaces a
                // local entry.
                if (!m_devices.ContainsKey(name))
                {
                    m_devices.Add(name, TCPComm.Instance);
                }
            }

            WinHIDSimComm.Log("Utils.GetArray(m_devices.Keys);");
            // Any device_type other than 1 or 0x20xx leaves only the TCP probes in the map.
            return Utils.GetArray(m_devices.Keys);
        }

        /// <summary>
        /// One instance per transport, reused across GetDevices calls; si_comm is recreated only if
        /// it is null.
        /// </summary>
        SiUSBComm si_comm;
        SerialComm s_comm;
        UsbComm u_comm;
        WinUSBSimComm winusb_sim_comm;
        WinUSBComm winusb_comm;
        WinHIDSimComm winhid_sim_comm;

        Dictionary<string, ICommDevice> m_devices;

        bool support_serial = false;
    }
}
