/*
 * Drives an external GDB server executable through its redirected stdin and stdout with a
 * line-based request and reply protocol. Each request is "($send) <command>", then name = value
 * lines, then "($send end)". Each reply is a block from "($receive)<command>" to "($receive end)".
 * A background reader thread collects the block in receive_buf, pauses itself and signals
 * syn_cmd_event. The requesting method re-enables reading through is_continue_read and
 * read_resume, waits with a per-command timeout and then checks the reply's shape.
 * DeviceInitialize must run first; DebugInitialize and ResetInitialize then send startup arguments
 * and poll progress until the server reports done or error.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using JLinkServer;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using WeldeLia;

namespace draleLia.iDebugger32
{
    internal class ServerManager : IServer
    {
        //path
        private string gdbserver_path = "";
        /// <summary>
        /// Passed to the server as its final command-line argument.
        /// </summary>
        private string target_file = "";

        //handle
        private Process gdbserver_handle = null;

        //cmd and param
        private StreamWriter wt_stream = null;
        private StreamReader rd_stream = null;

        //port
        private string port = "2333";

        //thread and handle
        private Thread read_thread = null;
        /// <summary>
        /// Set by the reader thread only when a full reply block is in receive_buf. Requesters read
        /// the buffer only after this signal, which is the only coordination between the two
        /// threads.
        /// </summary>
        private AutoResetEvent syn_cmd_event = null;
        /// <summary>
        /// Holds the current reply block, including its header and end lines.
        /// </summary>
        private List<string> receive_buf = new List<string>();

        /// <summary>
        /// Loop condition of the reader thread; StopReadThread clears it and StartupGDBServer sets
        /// it again.
        /// </summary>
        private bool flag = true;
        /// <summary>
        /// The reader clears this after each complete reply, so later output is not read until a
        /// request sets it back to true.
        /// </summary>
        private bool is_continue_read = true;
        // Set with is_continue_read, so the reader waits for it instead of spinning while paused.
        private AutoResetEvent read_resume = new AutoResetEvent(false);

        /// <summary>
        /// Updated by RefreshStatus with the id of the last status line that carried both a name
        /// and a progress value.
        /// </summary>
        private string prev_id = "$$$$";
        private IProgressBar progress_frm = null;
        /// <summary>
        /// While this is null, UpdateStatus shows a ProgressForm dialog; otherwise it uses the
        /// headless ProgressBar, which forwards each state to this callback.
        /// </summary>
        private OnProgressCallback progress_callback = null;

        /// <summary>
        /// Replaced by QueryDebugDevice only when a well-formed query_device reply arrives.
        /// </summary>
        List<string> device_list = new List<string>();
        string dev_name = "";

        /// <summary>
        /// Both keys are required. A missing one records S_InitFail with its name and returns
        /// false.
        /// </summary>
        private bool StoreMetadata(Metadata metadata)
        {
            object tmp = null;
            metadata.GetMetadata("GDBServerPath", out tmp);
            if (tmp != null)
            {
                gdbserver_path = (string)tmp;
            }
            else
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "GDBServerPath参数无效");
                return false;
            }
            tmp = null;

            metadata.GetMetadata("TargetFile", out tmp);
            if (tmp != null)
            {
                target_file = (string)tmp;
            }
            else
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "TargetFile参数无效");
                return false;
            }
            
            return true;
        }

        internal enum StartupType
        {
            ST_Reset,
            ST_DebugInit,
            ST_DeviceInit
        }
        
        public ServerManager()
        {
            syn_cmd_event = new AutoResetEvent(false);
        }

        public void SetDeviceName(string name)
        {
            dev_name = name;
        }

        public string[] GetDeviceList()
        {
            return device_list.ToArray();
        }

        /// <summary>
        /// Picks the lowest port from 3000 that no active TCP listener uses. With listeners on 3000
        /// and 3001, port becomes "3002". Only listeners are checked, not ports in other states.
        /// </summary>
        private bool TestTcpPort()
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();
            HashSet<int> portArray = new HashSet<int>();
            foreach (IPEndPoint endPoint in ipEndPoints)
            {
                portArray.Add(endPoint.Port);
            }

            // 遍历 [3000,49151]
            ushort portStartNumber = 3000;
            // The upper bound keeps the search below the dynamic port range; 49151 still fits in
            // the ushort counter.
            while (portStartNumber < 49152)
            {
                // 发现目前使用的端口中没有这个就使用这个
                if (!portArray.Contains(portStartNumber))
                {
                    port = Convert.ToString(portStartNumber);
                    return true;
                }
                
                // 这个端口已经使用了, 换下一个
                portStartNumber++;
            }
            // Reached only when every port from 3000 to 49151 has a listener; port keeps its
            // previous value.
            ErrorInfo.SetLastError(ErrorType.S_InitFail, "测试通讯端口失败");
            return false;
        }

        public bool IsAlive()
        {
            return true;
        }

        private bool StartupGDBServer()
        {
            if (!File.Exists(gdbserver_path))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "LinkServer.exe不存在");
                return false;
            }

            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = gdbserver_path;
            // With port 3000 and target C:\a b\t.elf this gives: --remote-debug --multi -c :3000
            // "C:\a b\t.elf". The quotes keep a path with spaces as one argument.
            gdbserver_handle.StartInfo.Arguments = "--remote-debug --multi -c :" + port + " \"" + target_file + "\"";
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(gdbserver_path);
            // Redirecting the standard streams requires UseShellExecute to be false.
            gdbserver_handle.StartInfo.UseShellExecute = false;
            gdbserver_handle.StartInfo.RedirectStandardInput = true;
            gdbserver_handle.StartInfo.RedirectStandardOutput = true;
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.CreateNoWindow = true;

            if (!gdbserver_handle.Start())
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "GDB Server启动失败");
                return false;
            }

            // These streams are the only channel to the server; every later request and reply goes
            // through them.
            wt_stream = gdbserver_handle.StandardInput;
            rd_stream = gdbserver_handle.StandardOutput;

            // 开始读取
            receive_buf.Clear();
            flag = true;
            read_thread = new Thread(new ThreadStart(OnReceived));
            read_thread.Start();

            return true;
        }

        // 写入并读取
        private void WriteLine(string str)
        {
            // Process.StandardInput auto-flushes, so each line reaches the server at once.
            wt_stream.WriteLine(str);
        }

        private string ReadLine()
        {
            // Blocks until a full line arrives and returns null once the server's output ends,
            // which stops the reader loop.
            string res = rd_stream.ReadLine();
            return res;
        }


        /// <summary>
        /// Get the name part of '=' .
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string GetName(string str)
        {
            // The caller must make sure the string contains '='; with no '=' the index is -1 and
            // Substring throws. For example, "RomSize = 4096" gives "RomSize".
            int pos = str.IndexOf('=');
            str = str.Substring(0, pos).Trim();         
            return str;
        }

        /// <summary>
        /// Get the value part of '=' , it remove '"' and '"'.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string GetValue(string str)
        {
            int pos = str.IndexOf('=');
            // With no '=', pos is -1 and the whole trimmed string is taken. One leading and one
            // trailing quote are removed independently, so device = "Chip A" gives Chip A.
            str = str.Substring(pos + 1).Trim();
            if (str.StartsWith("\"") || str.StartsWith("'"))
            {
                str = str.Substring(1);
            }
            if (str.EndsWith("\"") || str.EndsWith("'"))
            {
                str = str.Substring(0, str.Length - 1);
            }
            return str;
        }


        /// <summary>
        /// put dev name to metadata.
        /// </summary>
        private void SetDevice(Metadata metadata)
        {
            // This runs before GetGDBServerMetaArgs is called, so DeviceName is already in the
            // metadata when the argument lines are built.
            metadata.SetMetadata("DeviceName", dev_name);
        }

        /// <summary>
        /// Sends the startup block and waits up to 5 seconds for exactly three lines: header,
        /// status and end. The middle line must be "done"; any other text becomes the error
        /// message. A reset omits the image and configuration keys.
        /// </summary>
        private bool InitializeGDBServer(Metadata metadata, bool is_reset)
        {
            SetDevice(metadata);

            // 更新
            string[] args = metadata.GetGDBServerMetaArgs();

            // test if GDB Server is already closed
            if (gdbserver_handle.HasExited)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "GDB Server已退出");
                return false;
            }

            // Starup Message
            WriteLine("($send) startup");
            foreach (string str in args)
            {
                // Matching uses prefixes, so any argument line that begins with one of these names
                // is dropped during a reset, for example "HexFile = a.hex".
                if (is_reset && (str.StartsWith("HexFile") || str.StartsWith("TimingFile") || str.StartsWith("FirmwareFile") || str.StartsWith("ConfigWord") || str.StartsWith("ConfigStartAddr")))
                {
                    continue;
                }
                WriteLine(str);
            }
            WriteLine("($send end)");

            //Check reply
            syn_cmd_event.Reset();
            is_continue_read = true;
            read_resume.Set();
            // A timeout and a malformed reply both end at the S_TimeOut error below.
            if (syn_cmd_event.WaitOne(5000, false))
            {
                if (receive_buf.Count == 3 && receive_buf[0] == "($receive)startup" && receive_buf[2] == "($receive end)")
                {
                    if (receive_buf[1] == "done")
                    {
                        return true;
                    }
                    else
                    {
                        ErrorInfo.SetLastError(ErrorType.S_InitFail, receive_buf[1]);
                        return false;
                    }
                }
            }

            ErrorInfo.SetLastError(ErrorType.S_TimeOut, "");
            return false;
        }

        private bool RefreshStatus(string str, IProgressBar frm )
        {
            // The text is split on both '.' and ','. "name = Downloading, process = 42, id = 3"
            // gives UpdateState("Downloading", 42). A value that contains a dot is cut at the dot.
            string[] strs = str.Split(new char[] { '.', ',' });
            string stat_name = "";
            int stat = -1;
            string stat_id = "";

            foreach (string sub_str in strs)
            {
                string message = sub_str.Trim();
                if (message.StartsWith("name"))
                {
                    stat_name = GetValue(message);
                }
                else if (message.StartsWith("process"))
                {
                    //as integer
                    stat = Convert.ToInt32(GetValue(message));
                }
                else if (message.StartsWith("id"))
                {
                    stat_id = GetValue(message);
                }
            }

            // A line without both a name and a progress value is ignored, and polling goes on.
            if (stat_name != "" && stat != -1)
            {
                prev_id = stat_id;
                frm.UpdateState(stat_name, stat);
            }
            return true;
        }

        /// <summary>
        /// Runs on its own thread and sends a status request about every 200 ms, counting the 100
        /// ms wait and the 100 ms sleep. It ends on done, error or an empty reply; otherwise it
        /// loops until UpdateStatus aborts it.
        /// </summary>
        private void QueryStatus()
        {
            //reply
            //status
            //name = Downloading
            //process = 2
            //($receive end)
            //or
            //done
            //or
            //error
            progress_frm.UpdateState("初始化", 0);
            while (true)
            {
                //ask the status
                WriteLine("($send) status");
                WriteLine("($send end)");
             
                //Check reply
                is_continue_read = true;
                read_resume.Set();
                syn_cmd_event.Reset();
                // A missed reply is not an error; the loop simply sends the request again.
                if (syn_cmd_event.WaitOne(100, false))
                {
                    if (receive_buf.Count == 3 && receive_buf[0] == "($receive)status" && receive_buf[2] == "($receive end)")
                    {
                        if (receive_buf[1] == "done")
                        {
                            progress_frm.UpdateState("done", 0);
                            return;
                        }
                        else if (receive_buf[1].StartsWith("error"))
                        {
                            progress_frm.UpdateState("error", 0);
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, receive_buf[1]);
                            return;
                        }
                        else
                            if (!RefreshStatus(receive_buf[1], progress_frm))
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, receive_buf[1]);
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                    }
                    else if(receive_buf.Count == 2 && receive_buf[0] == "($receive)status" && receive_buf[1] == "($receive end)")
                    {
                        progress_frm.UpdateState("done", 0);
                        return;
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Chooses a progress display, starts QueryStatus and blocks in ShowDialog. The terminal
        /// state that QueryStatus sends ends the dialog, and only an OK result counts as success.
        /// </summary>
        private bool UpdateStatus(bool is_reset)
        {
            if (is_reset)
            {
                if (progress_callback == null)
                    progress_frm = new ProgressForm("正在复位GDB及目标机状态", false);
                else
                {
                    progress_frm = new draleLia.iDebugger32.ProgressBar("正在复位GDB及目标机状态", false);
                    (progress_frm as draleLia.iDebugger32.ProgressBar).SetCallback(progress_callback);
                }
            }
            else
            {
                if (progress_callback == null)
                    progress_frm = new ProgressForm("GDB Server初始化", true);
                else
                {
                    progress_frm = new draleLia.iDebugger32.ProgressBar("GDB Server初始化", true);
                    (progress_frm as draleLia.iDebugger32.ProgressBar).SetCallback(progress_callback);
                }
            }

            // query status
            Thread t_stat = new Thread(new ThreadStart(QueryStatus));
            t_stat.Start();
            // The headless bar returns OK only for "done", like the form.
            if (progress_frm.ShowDialog() == DialogResult.OK)
            {
                // forcely terminate query status thread
                t_stat.Abort();
                return true;
            }
            //if it's can cancel pb and the dialog is canceled, return false
            if (progress_frm is ProgressForm && (progress_frm as ProgressForm).DialogResult == DialogResult.Cancel)
            {
                t_stat.Abort();
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "用户取消初始化"); 
                return false;
            }
            t_stat.Abort();
            ErrorInfo.SetLastError(ErrorType.S_InitFail, "初始化出错");
            return false;
        }

        /// <summary>
        /// Waits without a time limit until a reply arrives or the server exits. It succeeds when
        /// dev_name is empty, in which case any device is accepted, or when dev_name appears among
        /// the reported devices.
        /// </summary>
        private bool QueryDebugDevice()
        {
            WriteLine("($send) query_device");
            WriteLine("($send end)");

            syn_cmd_event.Reset();
            is_continue_read = true;

            read_resume.Set();
            // Waits until a complete reply arrives or the server process exits.
            bool replied = false;
            // Checking HasExited in the loop keeps it from waiting forever on a server that died
            // before it could reply.
            while (!(replied = syn_cmd_event.WaitOne(100, false)) && !gdbserver_handle.HasExited)
            {
            }
            // The extra 100 ms wait catches a reply that arrives just as the process exits.
            if (replied || syn_cmd_event.WaitOne(100, false))
            {
                // At least three lines are needed: header, one or more body lines, and the end
                // marker.
                if (receive_buf.Count >= 3 && receive_buf[0] == "($receive)query_device" && receive_buf[receive_buf.Count - 1] == "($receive end)")
                {
                    device_list = new List<string>();

                    foreach (string str in receive_buf)
                    {
                        // Only lines that start with exactly "device =", with a single space
                        // before '=', add a device.
                        if (str.StartsWith("device ="))
                        {
                            device_list.Add(GetValue(str));                           
                        }
                    }

                    if (dev_name == "")//if we randomly select a device
                        return true;

                    if (device_list.Contains(dev_name))
                        return true;
                }
            }
            ErrorInfo.SetLastError(ErrorType.S_QueryDeviceFailed, "");
            return false;
        }

        /// <summary>
        /// Reader thread. A line starting "($receive)" resets the buffer, and lines up to
        /// "($receive end)" are kept. After a complete reply, reading pauses until the next request
        /// re-enables it; while paused the loop waits on read_resume. It ends when the server's
        /// output closes.
        /// </summary>
        private void OnReceived()
        {
            bool is_in_receive = false;

            while (flag)
            {
                string receive_line = "";
                // While paused, the reader waits up to 200 ms at a time, so a cleared flag is
                // still noticed without a new request.
                if (!is_continue_read)
                {
                    read_resume.WaitOne(200);
                    continue;
                }
                receive_line = ReadLine();
                if (receive_line == null)
                {
                    break;
                }
                if (receive_line != null && receive_line != "")
                {
                    // A new header drops any partial block. Lines that arrive outside a block are
                    // ignored.
                    if (receive_line.StartsWith("($receive)"))
                    {
                        receive_buf.Clear();
                        is_in_receive = true;
                    }

                    if (is_in_receive)
                    {
                        receive_buf.Add(receive_line);

                        if (receive_line == "($receive end)")
                        {
                            // Drops output already buffered past the end marker, so it is not
                            // taken as part of the next reply.
                            rd_stream.DiscardBufferedData();
                            is_in_receive = false;
                            // Pausing before the Set means the reader is already stopped when the
                            // requester reads receive_buf.
                            is_continue_read = false;
                            // 通知读取到
                            syn_cmd_event.Set();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stop the read thread.
        /// </summary>
        public void StopReadThread()
        {
            try
            {
                // The flag alone is not enough, because the reader may be blocked inside ReadLine;
                // Abort stops it there. Clearing the field makes later calls do nothing.
                if (read_thread != null && read_thread.IsAlive)
                {
                    flag = false;
                    read_thread.Abort();
                    read_thread = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Kills the server and waits for it to exit. Errors are ignored, and the handle is cleared
        /// either way.
        /// </summary>
        public void Terminate()
        {
            try
            {
                if (gdbserver_handle != null)
                {
                    gdbserver_handle.Kill();
                    gdbserver_handle.WaitForExit();
                }
            }
            catch (Exception)
            {
            }
            gdbserver_handle = null;
        }

        /// <summary>
        /// Starts a new server session and then sends a reset startup, which omits the image and
        /// configuration keys.
        /// </summary>
        public bool Reset(Metadata metadata)
        {
            if (!DeviceInitialize(metadata))
                return false;

            if (!ResetInitialize(metadata))
                return false;

            return true;
        }

        /// <summary>
        /// The order matters: the port must be chosen before the server starts, because it is
        /// passed on the server's command line. If a later step fails, only the reader is stopped;
        /// the server process stays until Terminate.
        /// </summary>
        public bool DeviceInitialize(Metadata metadata)
        {
            if (!StoreMetadata(metadata))
                return false;

            if (!TestTcpPort())
                return false;

            if (!StartupGDBServer())
            {
                StopReadThread();
                return false;
            }

            if (!QueryDebugDevice())
            {
                StopReadThread();
                return false;
            }

            return true;
        }


        /// <summary>
        /// The reader thread is stopped on every exit path, including success.
        /// </summary>
        public bool DebugInitialize(Metadata metadata)
        {
            if (!InitializeGDBServer(metadata, false))
            {
                StopReadThread();
                return false;
            }

            if (!UpdateStatus(false))
            {
                StopReadThread();
                return false;
            }

            StopReadThread();
            return true;
        }

        public bool ResetInitialize(Metadata metadata)
        {
            if (!InitializeGDBServer(metadata, true))
            {
                StopReadThread();
                return false;
            }

            if (!UpdateStatus(true))
            {
                StopReadThread();
                return false;
            }

            StopReadThread();
            return true;
        }

        /// <summary>
        /// Sends DeviceName followed by the metadata argument lines, then waits without a time
        /// limit for a three-line reply.
        /// </summary>
        public bool SetDeviceStatus(Metadata metadata)
        {
            // update data
            string[] args = metadata.GetGDBServerMetaArgs();

            // test if GDB Server is already closed
            if (gdbserver_handle.HasExited)
            {
                ErrorInfo.SetLastError(ErrorType.S_DeviceClosed, "");
                return false;
            }

            WriteLine("($send) set_device_status");
            WriteLine("DeviceName = \"" + dev_name + "\"");
            foreach (string str in args)
            {
                WriteLine(str);
            }
            WriteLine("($send end)");

            syn_cmd_event.Reset();
            is_continue_read = true;
            read_resume.Set();
            // -1 is Timeout.Infinite, so this wait returns only after a reply. The final error
            // below is reached when a well-formed body is neither "done" nor starts with "error".
            if (syn_cmd_event.WaitOne(-1, false))
            {
                if (receive_buf.Count == 3 && receive_buf[0] == "($receive)set_device_status" && receive_buf[receive_buf.Count - 1] == "($receive end)")
                {
                    if (receive_buf[1] == "done")
                    {
                        return true;
                    }
                    else if (receive_buf[1].StartsWith("error"))
                    {
                        ErrorInfo.SetLastError(ErrorType.S_SetDeviceStatusFailed, receive_buf[1]);
                        return false;
                    }
                }
                else
                {
                    ErrorInfo.SetLastError(ErrorType.S_GDBServerReplyFail, "");
                    return false;
                }
            }

            ErrorInfo.SetLastError(ErrorType.S_InitFail, "SetDeviceStatus超时");
            return false;
        }

        /// <summary>
        /// Copies each name = value line of the reply into metadata. For example, Voltage = "3.3"
        /// sets "Voltage" to 3.3. An "error" line stops processing, and values copied before it
        /// remain in the metadata.
        /// </summary>
        public bool GetDeviceStatus(ref Metadata metadata)
        {
            WriteLine("($send) get_device_status");
            WriteLine("DeviceName = \"" + dev_name + "\"");
            WriteLine("($send end)");
            syn_cmd_event.Reset();
            is_continue_read = true;
            read_resume.Set();
            if (syn_cmd_event.WaitOne(-1, false))
            {
                if (receive_buf.Count >= 2 && receive_buf[0] == "($receive)get_device_status" && receive_buf[receive_buf.Count - 1] == "($receive end)")
                {
                    foreach (string str in receive_buf)
                    {
                        if (str.StartsWith("error"))
                        {
                            ErrorInfo.SetLastError(ErrorType.S_GetDeviceStatusFailed, str);
                            return false;
                        }

                        if (str.IndexOf('=') != -1)
                            metadata.SetMetadata(GetName(str), GetValue(str));
                    }
                    return true;
                }
                else
                {
                    ErrorInfo.SetLastError(ErrorType.S_GDBServerReplyFail, "");
                    return false;
                }
            }
            ErrorInfo.SetLastError(ErrorType.S_InitFail, "SetDeviceStatus超时");
            return false;
        }

        /// <summary>
        /// Identifies this server as EMU_HRLink, whatever device name was chosen.
        /// </summary>
        public EmulatorType GetDeviceType()
        {
            return EmulatorType.EMU_HRLink;
        }

        /// <summary>
        /// Returns "OK" without sending anything to the server.
        /// </summary>
        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }

        /// <summary>
        /// Holds "2333" until DeviceInitialize runs TestTcpPort.
        /// </summary>
        public string GetTcpPort()
        {
            return port;
        }
    }
}
