/*
 * Launches an external GDB server process and talks to it over redirected standard input and
 * output with a bracketed line protocol. A request is a "($send) name" line, then argument lines,
 * then "($send end)". A reply runs from "($receive)name" to "($receive end)". The OnReceived
 * thread collects one reply into receive_buf and signals syn_cmd_event; each caller sets
 * is_continue_read so the reader resumes, waits on the event and checks the reply's shape.
 * DeviceInitialize (store paths, pick a port, launch, list devices) comes first, then
 * DebugInitialize or ResetInitialize, which send startup arguments and poll progress behind a
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.IO;
using TimingControl;
using WeldeLia;
using JLinkServer;

namespace draleLia.iDebugger32
{
    class ServerManager : IServer
    {
        /// <summary>
        /// Filled from the GDBServerPath metadata entry; StartupGDBServer checks the file exists
        /// and runs the server from its folder.
        /// </summary>
        string gdbserver_path = "";
        string target_file = "";
        /// <summary>
        /// Default port text; TestTcpPort replaces it with the first free port it finds, and that
        /// value goes into the launch arguments.
        /// </summary>
        string port = "2333";

        /// <summary>
        /// Null until StartupGDBServer succeeds and again after Terminate; several methods read
        /// HasExited on it, so they need a launched server.
        /// </summary>
        Process gdbserver_handle = null;
        StreamWriter wt_stream;
        StreamReader rd_stream;
        Thread read_thread = null;
        /// <summary>
        /// Lines of the latest reply, header through end marker, written by the reader thread and
        /// read by the caller once syn_cmd_event fires.
        /// </summary>
        List<string> receive_buf = new List<string>();
        /// <summary>
        /// Set by the reader when a reply is complete; callers reset it before waiting so an
        /// earlier signal is not taken as the new reply.
        /// </summary>
        AutoResetEvent syn_cmd_event;

        /// <summary>
        /// Keeps the reader loop alive; StopReadThread clears it and StartupGDBServer sets it again
        /// before starting a new reader.
        /// </summary>
        bool flag = true;
        /// <summary>
        /// The reader reads only while this is true. It clears it after each full reply, so nothing
        /// more is consumed until the next request sets it.
        /// </summary>
        bool is_continue_read = true;
        string prev_id = "$$$$";
        List<string> device_list = new List<string>();
        /// <summary>
        /// Device chosen through SetDeviceName; it is sent as DeviceName in status requests and,
        /// when not empty, must appear in the device list.
        /// </summary>
        string dev_name = "";
        
        IProgressBar progress_frm = null;
        /// <summary>
        /// When null, UpdateStatus shows a ProgressForm; otherwise it uses a ProgressBar that
        /// reports through this callback.
        /// </summary>
        OnProgressCallback progress_callback = null;

        enum StartupType
        {
            ST_Reset,
            ST_DebugInit,
            ST_DeviceInit
        }
        
        #region private
        /// <summary>
        /// Reads both required entries in order and stops at the first missing one with an init
        /// error, so a missing path leaves target_file unchanged.
        /// </summary>
        private bool StoreMetadata(Metadata metadata)
        {
            Object val = null;
            metadata.GetMetadata("GDBServerPath", out val);
            if (val != null)
            {
                gdbserver_path = (string)val;
            }
            else
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "GDBServerPath参数无效");
                return false;
            }

            val = null;
            metadata.GetMetadata("TargetFile", out val);
            if (val != null)
            {
                target_file = (string)val;
            }
            else
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "TargetFile参数无效");
                return false;
            }
            return true;
        }

        private bool TestTcpPort()
        {
            IPGlobalProperties ipGlobals = IPGlobalProperties.GetIPGlobalProperties();
            // Only ports with an active TCP listener on this machine count as taken.
            var endpoints = ipGlobals.GetActiveTcpListeners();
            HashSet<int> tcp_port = new HashSet<int>();
            foreach(var point in endpoints)
            {
                tcp_port.Add(point.Port);
            }

            // Takes the lowest port from 3000 to 49151 with no listener; with listeners on 3000
            // and 3001, port becomes "3002". It fails only if every port in that range is
            // listening.
            for (ushort i = 3000; i < 49152; ++i)
            {
                if (!tcp_port.Contains(i))
                {
                    port = Convert.ToString(i);
                    return true;
                }
            }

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

            // Any earlier process and reader are removed first, so at most one server and one
            // reader thread exist.
            Terminate();
            StopReadThread();
            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = gdbserver_path;
            // With port 3002 and target fw.hex the arguments read: --remote-debug --multi -c :3002
            // "fw.hex".
            gdbserver_handle.StartInfo.Arguments = "--remote-debug --multi -c :" + port + " \"" + target_file + "\"";
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(gdbserver_path);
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

            wt_stream = gdbserver_handle.StandardInput;
            rd_stream = gdbserver_handle.StandardOutput;
            // The buffer is cleared and flag set before the thread starts, because StopReadThread
            // leaves flag false and the new loop would exit at once.
            receive_buf.Clear();
            flag = true;
            read_thread = new Thread(OnReceived);
            read_thread.Start();

            return true;
        }

        private void WriteLine(string str)
        {
            wt_stream.WriteLine(str);
        }

        private string ReadLine()
        {
            // StreamReader.ReadLine returns null once the server closes its output; OnReceived
            // skips null the same as an empty line.
            string str = rd_stream.ReadLine();
            return str;
        }

        private string GetName(string str)
        {
            // Text before the first '=', trimmed; DeviceName = "X" gives DeviceName. Its only
            // caller passes lines that contain '='.
            int n = str.IndexOf('=');
            str = str.Substring(0, n).Trim();
            return str;
        }

        /// <summary>
        /// Text after the first '=', trimmed, with one leading and one trailing quote mark removed;
        /// device = STC15W101 gives STC15W101. Without '=', IndexOf gives -1 and the whole trimmed
        /// line is kept.
        /// </summary>
        private string GetValue(string str)
        {
            int n = str.IndexOf('=');
            str = str.Substring(n + 1).Trim();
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

        private void SetDevice(Metadata metadata)
        {
            // InitializeGDBServer calls this before reading the argument lines from the same
            // metadata.
            metadata.SetMetadata("DeviceName", dev_name);
        }

        private bool InitializeGDBServer(Metadata metadata, bool is_reset)
        {
            SetDevice(metadata);

            string[] meta_args = metadata.GetGDBServerMetaArgs();
            
            if(gdbserver_handle.HasExited)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "GDB Server已退出");
                return false;
            }
            
            
            WriteLine("($send) startup");
            foreach (var str in meta_args)
            {
                // On reset, argument lines whose text begins with any of these five names are left
                // out; the test is by prefix, so a line such as HexFile = "a.hex" is skipped.
                if (is_reset && (str.StartsWith("HexFile") || str.StartsWith("TimingFile") || str.StartsWith("FirmwareFile") || str.StartsWith("ConfigWord") || str.StartsWith("ConfigStartAddr")))
                {
                    continue;
                }
                WriteLine(str);
            }
            WriteLine("($send end)");
                           

            // The reader is reopened and the event reset before the wait of up to five seconds.
            is_continue_read = true;
            syn_cmd_event.Reset();
            if (syn_cmd_event.WaitOne(5000, false))
            {
                // Only a three-line reply is accepted: header, one status line, end marker. A
                // "done" line succeeds, and any other status line becomes the error text. A
                // timeout or any other shape ends in the timeout error below.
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

        private bool RefreshStatus(string str, IProgressBar frm)
        {
            // Splits a progress line on '.' and ',' and picks fields by prefix. For example, name
            // = "erase", process = 40, id = "2" updates the form with erase and 40.
            string[] parts = str.Split(new char[] { '.', ',' });
            string name = "";
            int process = -1;
            string id = "";
            foreach(var part in parts)
            {
                string trim_part = part.Trim();
                if (trim_part.StartsWith("name"))
                {
                    name = GetValue(trim_part);
                }
                else if (trim_part.StartsWith("process"))
                {
                    // A process field that is not an integer makes Convert.ToInt32 throw.
                    process = Convert.ToInt32(GetValue(trim_part));
                }
                else if(trim_part.StartsWith("id"))
                {
                    id = GetValue(trim_part);
                }
            }

            // The form is updated only when both a name and a process value were found; the method
            // returns true in every case that does not throw.
            if (name != "" && process != -1)
            {
                prev_id = id;
                frm.UpdateState(name, process);
            }

            return true;
        }

        /// <summary>
        /// Runs on a worker thread and loops until a reply reports done or error; UpdateStatus
        /// aborts it once the dialog closes.
        /// </summary>
        private void QueryStatus()
        {
            progress_frm.UpdateState("初始化", 0);
            while (true)
            {
                WriteLine("($send) status");
                WriteLine("($send end)");
                is_continue_read = true;
                syn_cmd_event.Reset();

                // Each status request waits up to 100 ms. Without a reply, the thread sleeps
                // another 100 ms and sends a new request.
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
                        {
                            // This local flag hides the reader's field of the same name; the field
                            // is not touched here.
                            bool flag = RefreshStatus(receive_buf[1], progress_frm);
                            if (!flag)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, receive_buf[1]);
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                        }
                    }
                    else if (receive_buf.Count == 2 && receive_buf[0] == "($receive)status" && receive_buf[1] == "($receive end)")
                    {
                        progress_frm.UpdateState("done", 0);
                        return;                    
                    }
                }
                Thread.Sleep(100);
            }
        }

        private bool UpdateStatus(bool is_reset)
        {
            // A reset uses the reset title and passes false as the second argument; initialisation
            // passes true.
            if (is_reset)
            {                
                if(progress_callback == null)
                {
                    progress_frm = new ProgressForm("正在复位GDB及目标机状态", false);
                }
                else
                {
                    progress_frm = new ProgressBar("正在复位GDB及目标机状态", false);
                    (progress_frm as ProgressBar).SetCallback(progress_callback);
                }
            }
            else
            {
                if (progress_callback == null)
                {
                    progress_frm = new ProgressForm("GDB Server初始化", true);
                }
                else
                {
                    progress_frm = new ProgressBar("GDB Server初始化", true);
                    (progress_frm as ProgressBar).SetCallback(progress_callback);
                }
            }
            // progress_frm must exist before this thread starts, because QueryStatus updates it
            // straight away.
            Thread thread = new Thread(QueryStatus);
            thread.Start();

            // ShowDialog blocks until the dialog closes. OK means success. A cancelled
            // ProgressForm sets a user-cancel error, and any other result sets a general error.
            // The polling thread is aborted on each path.
            if (progress_frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                thread.Abort();
                return true;
            }
            else
            {
                if (progress_frm is ProgressForm && (progress_frm as ProgressForm).DialogResult == System.Windows.Forms.DialogResult.Cancel)
                {
                    thread.Abort();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "用户取消初始化");
                    return false;
                }
                else
                {
                    thread.Abort();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "初始化出错");
                    return false;
                }
            }            
        }

        /// <summary>
        /// Waits until a reply arrives or the server exits. Device names come only from lines starting exactly with "device
        /// =". With no device name set, any well-formed reply succeeds; otherwise the name must
        /// match a listed device exactly, including case.
        /// </summary>
        private bool QueryDebugDevice()
        {
            //($send) query_device
            //($send end)
            //($receive)query_device
            //device = STC15W101
            //device = IAP15F2K61S2
            //($receive end)
            syn_cmd_event.Reset();
            WriteLine("($send) query_device");
            WriteLine("($send end)");
            is_continue_read = true;
            bool replied = false;
            // Waits in 100 ms steps until the reply arrives or the process exits; while the server
            // keeps running there is no overall time limit.
            while (!(replied = syn_cmd_event.WaitOne(100, false)) && !gdbserver_handle.HasExited)
            {
            }
            // If the process exited first, one more 100 ms wait picks up a reply that was already
            // signalled.
            if (replied || syn_cmd_event.WaitOne(100, false))
            {
                // device_list is replaced only for a well-formed reply of at least three lines; a
                // malformed one leaves the previous list.
                if (receive_buf.Count >= 3 && receive_buf[0] == "($receive)query_device" && receive_buf[receive_buf.Count - 1] == "($receive end)")
                {
                    device_list = new List<string>();
                    foreach(var line in receive_buf)
                    {
                        if (line.StartsWith("device ="))
                        {
                            device_list.Add(GetValue(line));
                        }
                    }
                    if (dev_name == "")
                    {
                        return true;
                    }
                    else
                    {
                        if (device_list.Contains(dev_name))
                        {
                            return true;
                        }
                    }
                }
            }
            ErrorInfo.SetLastError(ErrorType.S_QueryDeviceFailed, "");
            return false;
        }


        /// <summary>
        /// The reader loop spins without reading while is_continue_read is false. Lines outside a
        /// header and end pair are dropped.
        /// </summary>
        private void OnReceived()
        {
            bool is_begin = false;
            while (flag)
            {
                string line = "";
                if (is_continue_read)
                {
                    line = ReadLine();
                }

                if (line != null && line != "")
                {
                    // The end line starts with "($receive " rather than "($receive)", so it does
                    // not restart the buffer.
                    if (line.StartsWith("($receive)"))
                    {
                        receive_buf.Clear();
                        is_begin = true;
                    }

                    if (is_begin)
                    {
                        receive_buf.Add(line);
                        if (line == "($receive end)")
                        {
                            // Output still buffered after the end marker is thrown away, so it is
                            // not read as part of the next reply. Reading is then paused and the
                            // waiting caller is released.
                            rd_stream.DiscardBufferedData();
                            is_begin = false;
                            is_continue_read = false;
                            syn_cmd_event.Set();
                        }

                        
                    }
                }
            }
        }
        #endregion

        #region public
        public ServerManager()
        {
            // Starts unsignalled, so the first wait blocks until a reply is complete.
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

        public string GetTcpPort()
        {
            return port;
        }

        public void StopReadThread()
        {
            try
            {
                // Clears flag before aborting and swallows any exception. The field is nulled only
                // when the thread was still alive.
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

        public void Terminate()
        {
            try
            {
                if (gdbserver_handle != null)
                {
                    // Exceptions are ignored, for example from killing a process that has already
                    // exited, and the handle is cleared in every case.
                    gdbserver_handle.Kill();
                    gdbserver_handle.WaitForExit();
                }
            }
            catch (Exception)
            {
            }

            gdbserver_handle = null;
        }
        public bool Reset(Metadata metadata)
        {
            // Relaunches the server and checks the device again, then sends the filtered startup
            // arguments under the reset progress title.
            if (!DeviceInitialize(metadata))
            {
                return false;
            }
            if (!ResetInitialize(metadata))
            {
                return false;
            }
            return true;
        }

        public bool DeviceInitialize(Metadata metadata)
        {
            // The order matters: the port from TestTcpPort goes into the launch arguments, and
            // QueryDebugDevice needs the running process and reader. A failure after launch stops
            // the reader but leaves the process running.
            if (!StoreMetadata(metadata))
            {
                return false;
            }

            if (!TestTcpPort())
            {
                return false;
            }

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
        
        public bool DebugInitialize(Metadata metadata)
        {            
            // Sends every startup argument and waits for progress to finish; the reader thread is
            // stopped whether this succeeds or fails.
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
            // Same as DebugInitialize except that file and config arguments are filtered out and
            // the reset title is shown.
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

        public bool SetDeviceStatus(Metadata metadata)
        {
            string[] meta_args = metadata.GetGDBServerMetaArgs();
            if (gdbserver_handle.HasExited)
            {
                ErrorInfo.SetLastError(ErrorType.S_DeviceClosed, "");
                return false;
            }

            WriteLine("($send) set_device_status");
            // With dev_name STC15W101 this sends DeviceName = "STC15W101" before the metadata
            // argument lines.
            WriteLine("DeviceName = \"" + dev_name + "\"");
            foreach (var str in meta_args)
            {
                WriteLine(str);
            }
            WriteLine("($send end)");
            syn_cmd_event.Reset();
            is_continue_read = true;
            // A timeout of -1 waits with no limit.
            if (syn_cmd_event.WaitOne(-1, false))
            {
                // A three-line reply succeeds only with "done"; a status line starting with
                // "error" becomes the error text. Any other status line falls through to the
                // timeout message below.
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

        public bool GetDeviceStatus(ref Metadata metadata)
        {
            WriteLine("($send) get_device_status");
            WriteLine("DeviceName = \"" + dev_name + "\"");
            WriteLine("($send end)");
            syn_cmd_event.Reset();
            is_continue_read = true;
            if (syn_cmd_event.WaitOne(-1, false))
            {
                // Header and end marker must bracket the reply; the header and end lines contain
                // no '=', so only the status lines are stored.
                if (receive_buf.Count >= 2 && receive_buf[0] == "($receive)get_device_status" && receive_buf[receive_buf.Count - 1] == "($receive end)")
                {
                    foreach (var line in receive_buf)
                    {
                        if (line.StartsWith("error"))
                        {
                            ErrorInfo.SetLastError(ErrorType.S_GetDeviceStatusFailed, line);
                            return false;
                        }
                        else if (line.IndexOf('=') != -1)
                        {
                            // A line such as process = "40" stores 40 under process. An "error"
                            // line stops the loop, but entries stored before it stay in the
                            // metadata.
                            metadata.SetMetadata(GetName(line), GetValue(line));
                        }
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

        public EmulatorType GetDeviceType()
        {
            // The device type is fixed and does not depend on the connected target.
            return EmulatorType.EMU_HRLink;
        }

        public string SendRemoteCommand(string cmd)
        {
            // The command is not sent to the server; every call returns "OK".
            return "OK";
        }
        #endregion
    }
}
