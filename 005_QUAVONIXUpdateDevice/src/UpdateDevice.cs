/*
 * Finds and drives an external burner program found through the current user's registry, talking
 * to it as an interactive console process over redirected standard input and output.
 * GetQUAVONIXDeviceList starts the tool, asks for its device list and closes it with "-q",
 * returning the names found. UpdateDeviceInfo reads the chip, device and callback from metadata,
 * starts the tool, and hands the conversation to Process on a separate thread, which answers
 * prompts step by step and reports progress through the callback. The two entry points share
 * static fields (reader, writer, device_name, chip_name, debugger_type), so each call overwrites
 * what the previous one set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using WeldeLia;

namespace QUAVONIX.UpdateDevice
{
    public class UpdateDevice
    {
        /// <summary>
        /// Status codes returned by the entry points: S_NoBurner when no burner executable is
        /// found, S_ErrorInfo when a required metadata key is absent, S_Ready for the debug tools
        /// listed at the JLink/CKLink check, S_Fail when the tool reports no usable device, and
        /// S_OK otherwise.
        /// </summary>
        public static readonly int S_Fail = -1;
        public static readonly int S_OK = 0;
        public static readonly int S_NoBurner = 1;
        public static readonly int S_ErrorInfo = 2;
        public static readonly int S_Ready = 3;

        /// <summary>
        /// Set by each call that starts the burner; Process reads and writes through these, so they
        /// must point at the current process before its thread starts.
        /// </summary>
        static StreamReader reader = null;
        static StreamWriter writer = null;

        static StatusCallback callback = null;

        /// <summary>
        /// Receives a task label and a progress value; the code passes -1 with the final message,
        /// whether that message reports success or failure.
        /// </summary>
        public delegate void StatusCallback(string task, int progress);
        static string device_name;
        static string chip_name;
        static string configword;
        static string hex_path;
        static int debugger_type;

        /// <summary>
        /// Returns S_OK with the device names split from the tool's device line, or a non-OK code
        /// with devices set to null; every path that has started the tool writes "-q" before
        /// returning.
        /// </summary>
        public static int GetQUAVONIXDeviceList(WeldeLia.Metadata metadata, out string[] devices)
        {
            string burner_path = GetBurnerPath();
            if(burner_path == null || !File.Exists(burner_path))
            {
                devices = null;
                return S_NoBurner;
            }

            object get_obj;
            metadata.GetMetadata("DebuggerType", out get_obj);
            if(get_obj == null)
            {
                devices = null;
                return S_ErrorInfo;
            }
            debugger_type = (int)get_obj;

            // Only when DebuggerType is 32 is the DebugTool name read and checked; for other types
            // device_name keeps whatever an earlier call left in it.
            if(debugger_type == 32)
            {
                metadata.GetMetadata("DebugTool", out get_obj);
                if(get_obj == null)
                {
                    devices = null;
                    return S_ErrorInfo;
                }
                device_name = (string)get_obj;

                if (device_name == "JLink" || device_name == "CKLink")//QUAVONIX 不支持 JLink CKLink
                {
                    devices = null;
                    return S_Ready;
                }
                else if(device_name.ToUpper() == "DAPLINK")
                {
                    // A DAPLINK tool name, compared case-insensitively, is stored as "ESLinkII",
                    // the name the burner uses.
                    device_name = "ESLinkII";
                }
            }

            Process proc = new Process();
            proc.StartInfo.FileName = burner_path;
            // Both streams are redirected so commands can be written and replies read one line at
            // a time, with no console window shown.
            proc.StartInfo.Arguments = "-";
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardInput = true;

            proc.Start();

            reader = proc.StandardOutput;
            writer = proc.StandardInput;

            String line = reader.ReadLine();

            // The first line is expected to be the tool's input prompt; "-d" asks it for the
            // device list, which comes back as the next line.
            if (line.StartsWith("请输入"))
            {
                string command = string.Format("-d");
                Console.WriteLine(command);
                writer.WriteLine(command);
            }

            line = reader.ReadLine();

            if (line.Contains("设备"))
            {
                if(line == "无有效设备")
                {
                    writer.WriteLine("-q");
                    devices = null;
                    return S_Fail;
                }
                else
                {
                    // The first five characters of the line are skipped and the rest is split on
                    // ';', so a line of five prefix characters followed by "ESLinkII0;ES10M1"
                    // gives two names.
                    string[] devs = line.Substring(5).Split(';');
                    writer.WriteLine("-q");
                    devices = devs;
                    return S_OK;
                }
            }
            else
            {
                devices = null;
                writer.WriteLine("-q");
                return S_Fail;
            }
        }

        /// <summary>
        /// Returns as soon as the burner is started; S_OK here means only that the conversation has
        /// begun, and the real outcome arrives later through the callback.
        /// </summary>
        public static int UpdateDeviceInfo(WeldeLia.Metadata metadata)
        {
            string burner_path = GetBurnerPath();
            if (burner_path == null || !File.Exists(burner_path))
            {
                return S_NoBurner;  //未安装 Burner
            }

            object get_obj;
            metadata.GetMetadata("DebuggerType", out get_obj);
            if(get_obj == null)
            {
                return S_ErrorInfo;
            }
            debugger_type = (int)get_obj;

            metadata.GetMetadata("ChipName", out get_obj);
            if(get_obj == null)
            {
                return S_ErrorInfo;
            }
            chip_name = (string)get_obj;

            metadata.GetMetadata("UpdateDevice", out get_obj);
            if(get_obj == null)
            {
                return S_ErrorInfo;
            }
            device_name = (string)get_obj;

            metadata.GetMetadata("UpdateCallback", out get_obj);
            if(get_obj == null)
            {
                return S_ErrorInfo;
            }
            // Because of the "as" cast, a stored value that is not a StatusCallback leaves
            // callback null even though this check passed.
            callback = get_obj as StatusCallback;

            Process proc = new Process();
            proc.StartInfo.FileName = burner_path;
            proc.StartInfo.Arguments = "-";
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardInput = true;

            proc.Start();

            reader = proc.StandardOutput;
            writer = proc.StandardInput;

            // Process names the static method below, not the System.Diagnostics type; reader and
            // writer are assigned above so the thread sees this call's streams.
            Thread thread = new Thread(Process);
            thread.Start();
            return S_OK;
        }

        /// <summary>
        /// Looks under HKEY_CURRENT_USER\software\IXBEREX\ESBurner for InstallPath; any missing key
        /// or value gives null.
        /// </summary>
        static string GetBurnerPath()
        {
            RegistryKey software_key = Registry.CurrentUser.OpenSubKey("software");
            RegistryKey vendor_key = software_key == null ? null : software_key.OpenSubKey("IXBEREX");
            RegistryKey ic_key = vendor_key == null ? null : vendor_key.OpenSubKey("ESBurner");
            if (ic_key == null)
            {
                return null;
            }
            string path = (string)ic_key.GetValue("InstallPath");
            if (path == null)
            {
                return null;
            }
            // A value without ".exe" is taken as a folder, so "D:\Burner" becomes
            // "D:\Burner\Burner.exe".
            if (!path.Contains(".exe"))
            {
                path = Path.Combine(path, "Burner.exe");
            }
            return path;
        }

        /// <summary>
        /// Reads the tool's output line by line and uses step as a small state machine: -1 asks for
        /// devices, 0 after the device is confirmed sends the chip selection and reports numeric
        /// lines as timing progress, and 3 after "下载Hex" reports numeric lines as download
        /// progress. Every ending branch sends "-q" and returns.
        /// </summary>
        static void Process()
        {
            try
            {
                int step = -1;
                while (true)
                {
                    String line = reader.ReadLine();
                    while (line != null)
                    {
                        Console.WriteLine(line);

                        string command = null;
                        // Prompts are checked first, so a prompt line never reaches the other
                        // branches; the command sent depends only on the current step, and a
                        // prompt seen at any other step gets no reply.
                        if (line.StartsWith("请输入"))
                        {
                            switch (step)
                            {
                                case -1:
                                    {
                                        command = string.Format("-d");
                                        Console.WriteLine(command);
                                        writer.WriteLine(command);
                                    }
                                    break;
                                case 0:
                                    {
                                        // Sends device and chip as "-s;device;chip", for example
                                        // "-s;ESLinkII;ChipA" for a device named ESLinkII and a
                                        // chip named ChipA.
                                        command = string.Format("-s;{0};{1}", device_name, chip_name);
                                        Console.WriteLine(command);
                                        writer.WriteLine(command);
                                    }
                                    break;
                                case 1:
                                    {
                                        command = string.Format("-c;{0};{1};{2}", chip_name, configword, hex_path);
                                        Console.WriteLine(command);
                                        writer.WriteLine(command);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        else if (line.Contains("设备"))
                        {
                            if(line == "无有效设备")
                            {
                                callback("设备错误", -1);
                                writer.WriteLine("-q");
                                return;
                            }
                            string[] devs = line.Substring(5).Split(';');
                            List<string> dev_list = new List<string>(devs);
                            // The requested device must appear exactly among the listed names;
                            // otherwise the run ends with a device error.
                            if (!dev_list.Contains(device_name))
                            {
                                callback("设备错误", -1);
                                writer.WriteLine("-q");
                                return;
                            }
                            step = 0;

                        }
                        else if (line == "不支持指定芯片")
                        {
                            callback("不支持指定芯片", -1);
                            writer.WriteLine("-q");
                            return;
                        }
                        else if(line.Contains("时序更新成功"))
                        {
                            step = 1;
                            writer.WriteLine("-q");
                            callback("时序更新成功", 100);
                            return;
                        }
                        else if (line == "下载配置字完成")
                        {
                            step = 2;
                            callback("下载配置字完成", 100);
                        }
                        else if (line == "下载Hex")
                        {
                            step = 3;
                            callback("下载Hex开始", 0);
                        }
                        else if (line == "下载Hex完成")
                        {
                            step = 4;
                            callback("下载Hex完成", 100);
                        }
                        else if (line == "启动编程")
                        {
                            callback("启动编程", 0);
                        }
                        else if (line == "编程完成")
                        {
                            callback("编程成功", -1);
                            writer.WriteLine("-q");
                            return;
                        }
                        else if (line.Contains("失败"))
                        {
                            callback(line, -1);
                            writer.WriteLine("-q");
                            return;
                        }

                        // Runs after the branch chain for every line that did not return, so a
                        // bare number such as "42" at step 0 reports 42 under "更新时序".
                        int progress = 0;
                        if(step == 0 && int.TryParse(line, out progress))
                        {
                            callback("更新时序", progress);
                        }

                        if (step == 3 && int.TryParse(line, out progress))
                        {
                            callback("下载Hex", progress);
                        }

                        line = reader.ReadLine();

                    }
                    // ReadLine gives null once the tool has ended before its last line.
                    callback("设备错误", -1);
                    return;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns the first listed name formed by appending 0, 1 or 2 to a base name, or null if
        /// none is listed. For DebuggerType 8 it tries "ESLinkII" and then "ES10M", so a list
        /// holding only "ES10M1" yields "ES10M1". It overwrites device_name with the base name it
        /// last tried.
        /// </summary>
        static string CheckDeviceName(List<string> devices)
        {
            int i = 0;

            if(debugger_type == 8)
            {
                device_name = "ESLinkII";
                for (; i < 3; i++)
                {
                    if (devices.Contains(device_name + i))
                    {
                        return device_name + i;
                    }
                }
                device_name = "ES10M";
                for (i = 0; i < 3; i++)
                {
                    if (devices.Contains(device_name + i))
                    {
                        return device_name + i;
                    }
                }
                return null;
            }
            while (i < 3)
            {
                if (devices.Contains(device_name+i))
                {
                    return device_name + i;
                }
                else
                {
                    i++;
                }
            }
            return null;
        }

    }


    
}
