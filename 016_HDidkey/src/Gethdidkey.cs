/*
 * Builds a 12-character machine identifier from the first non-empty disk drive serial number read
 * through WMI, or from the network adapter address when no serial is found. HdID fits the serial
 * to 12 characters using the fixed string sub, then mixes it byte by byte with sub. GetMac is a
 * separate fallback that encodes part of a PCI Ethernet adapter's physical address and returns its
 * result unchanged to HdID.
 */
using System;
using System.Text;
using System.Management;

namespace HDidkey
{
    public class Gethdidkey
    {
        /// <summary>
        /// Serves both as padding for short serials and as the per-position operand in the byte
        /// mixing, so changing it changes every generated identifier.
        /// </summary>
        public static string sub = "36B92ED47CA8";

        public Gethdidkey() { }

        public string HdID()
        {
            string iDValue = "";

            ManagementClass HDClass = new ManagementClass("Win32_DiskDrive");
            ManagementObjectCollection HDCollection = HDClass.GetInstances();

            foreach (ManagementObject HDobject in HDCollection)
            {
                object hdproty = HDobject.Properties["SerialNumber"].Value;
                if (hdproty != null)
                {
                    iDValue = (String)HDobject.Properties["SerialNumber"].Value;
                    iDValue = iDValue.Trim();
                    if (iDValue.Length > 0)
                        break;
                }
            }

            // No drive reported a non-blank serial; the MAC-based value is returned without the
            // mixing below and may be null.
            if (iDValue.Length == 0)
            {
                iDValue = GetMac();
                return iDValue;
            }

            // Serials are cut or padded to exactly 12 characters; for example, serial "ABC" gets
            // the first 9 characters of sub appended.
            if (iDValue.Length > 12)
            {
                iDValue = iDValue.Substring(0, 12);
            }
            else if (iDValue.Length <= 12)
            {
                iDValue += sub.Substring(0, 12 - iDValue.Length);
            }

            if (iDValue.Contains("-")) {
                iDValue = iDValue.Replace("-", "F");
            }

            byte[] resultBytes = new byte[12];
            byte[] hdVal = Encoding.ASCII.GetBytes(iDValue.Trim());
            byte[] subVal = Encoding.ASCII.GetBytes(sub.Trim());
            byte i;
            // Each output byte is the sum of the ASCII codes at that position; sums from 58 to 80
            // are shifted up by 13, and sums above 122 drop the sub byte again, which leaves the
            // original serial character.
            for (i = 0; i < subVal.Length; i++)
            {
                resultBytes[i] = Convert.ToByte((hdVal[i] + subVal[i]));
                if (resultBytes[i] >= 58 && resultBytes[i] <= 80)
                {
                    resultBytes[i] += 13;
                }
                else if (resultBytes[i] > 122)
                {
                    resultBytes[i] = Convert.ToByte(resultBytes[i] - Convert.ToByte(subVal[i]));                   
                }
            }

            iDValue = Encoding.ASCII.GetString(resultBytes);
            return iDValue;
        }

        public static string GetMac()
        {

            string mac_src = null;
            try
            {
                // Takes the first Ethernet interface whose connection registry key has a
                // PnpInstanceID starting with "PCI"; if none qualifies, null is returned.
                System.Net.NetworkInformation.NetworkInterface[] nc = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (System.Net.NetworkInformation.NetworkInterface n in nc)
                {
                    if (n.NetworkInterfaceType.ToString().Equals("Ethernet"))
                    {
                        string lpRoot = "SYSTEM\\CurrentControlSet\\Control\\Network\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\" + n.Id + "\\Connection";
                        Microsoft.Win32.RegistryKey replyKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(lpRoot, false);

                        if (replyKey != null)
                        {
                            string strPnpInstanceID = replyKey.GetValue("PnpInstanceID", "").ToString();
                            int intMediaSubType = Convert.ToInt32(replyKey.GetValue("MediaSubType", 0));

                            if (strPnpInstanceID.Length > 3 && strPnpInstanceID.Substring(0, 3) == "PCI")
                            {
                                mac_src = n.GetPhysicalAddress().ToString();
                                // The first three address bytes are XORed with fixed values and
                                // appended, after the last six hex digits, as uppercase hex
                                // without zero padding, so 0xAB becomes "0".
                                byte iNum = Convert.ToByte(mac_src.Substring(0, 2), 16);
                                iNum = (byte)(iNum ^ 0xab);
                                byte iNum2 = Convert.ToByte(mac_src.Substring(2, 2), 16);
                                iNum2 = (byte)(iNum2 ^ 0x84);
                                byte iNum3 = Convert.ToByte(mac_src.Substring(4, 2), 16);
                                iNum3 = (byte)(iNum3 ^ 0x5c);

                                string hex1 = Convert.ToString(iNum, 16).ToUpper();
                                string hex2 = Convert.ToString(iNum2, 16).ToUpper();
                                string hex3 = Convert.ToString(iNum3, 16).ToUpper();

                                mac_src = mac_src.Substring(6, 6) + hex1 + hex2 + hex3;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                mac_src = null;
            }

            return mac_src;

        }

    }
}
