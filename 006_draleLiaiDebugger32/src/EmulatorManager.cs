/*
 * Starts an external emulator process that loads an ELF image and serves GDB on a local TCP port,
 * and tracks that process for the debugger. DeviceInitialize copies paths and flags from the
 * metadata into fields through StoreMetadata. StartEmulator then picks a port with
 * SocketAgent.TestTcpPort and launches the process with redirected output. In QEMU mode it only
 * pauses one second after launch. Otherwise OnReceived runs on its own thread, waits for one of
 * two status lines and signals syn_cmd_event so StartEmulator can return. GetTcpPort reports the
 * chosen port, and Terminate kills the process.
 */
using System;
using System.Collections.Generic;
using WeldeLia;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

namespace draleLia.iDebugger32
{
    class EmulatorManager : IServer
    {
        string dev_name = "";
        string ELF_file = "";
        string port = "";
        string emulator_path="";
        bool is_qemu = false;//当前ELF是否使用QEMU启动(类似vmware的没GUI的版本)，默认不是

        StreamReader rd_stream;//记录QEMU启动后的输出
        Process gdbserver_handle;//QEMU进程
        Thread read_thread;
     
        AutoResetEvent syn_cmd_event;//用于等待qemu启动
        List<string> receive_buf = new List<string>();//储存接收

        /// <summary>
        /// Set only by OnReceived. StartEmulator clears it before each launch, so a wait that times
        /// out leaves it false and is reported as failure.
        /// </summary>
        bool startup_ok;//qemu启动成功

        private void memory_callback()//QEMU不支持回调
        {
        }

        /// <summary>
        /// 检查元数据是否有效，并保存在静态变量里，复位可能会使用最后一次有效的值
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        private bool StoreMetadata(Metadata metadata)
        {
            // ElfFile and GDBServerPath must both be present, or false is returned, possibly after
            // ELF_file was already updated. EmulatorPath and isQEMU are optional. When either is
            // absent, its field keeps whatever an earlier call stored, so emulator_path is empty
            // only if no call has yet supplied it.
            Object temp = null;
            metadata.GetMetadata("ElfFile", out temp);
            if (temp != null)
            {
                this.ELF_file = (string)temp;
            }
            else
            {
                return false;
            }
            metadata.GetMetadata("GDBServerPath", out temp);
            if (temp != null)
            {
                string realpath = (string)temp;

                //获取仿真器路径
                realpath = Path.GetDirectoryName(realpath);

                if (!realpath.EndsWith("\\"))
                {
                    realpath += "\\";
                }
                metadata.GetMetadata("EmulatorPath", out temp);
                if (temp != null)
                {
                    emulator_path = (string)temp;
                }
            }
            else
            {
                return false;
            }
            metadata.GetMetadata("isQEMU", out temp);//加载是否是QEMU的标志
            if (temp != null)
            {
                // The cast needs a bool value. A missing key keeps the previous setting, which
                // starts as false.
                this.is_qemu = (bool)temp;
            }
            return true;
        }

        /// <summary>
        /// 仿真器初始化
        /// </summary>
        /// <returns></returns>
        private int StartEmulator()
        {
            // A missing executable or no free port returns -1 without setting ErrorInfo. Only the
            // launch failures below record an error.
            if (!File.Exists(emulator_path))
            {
                return -1;
            }

            if (!SocketAgent.TestTcpPort(out port))
            {
                return -1;
            }
            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = emulator_path;
            // The emulator loads the ELF as its kernel and serves GDB on the chosen port, for
            // example "-gdb tcp::3001 -S" for port 3001. With QEMU's -S the CPU stays halted until
            // a debugger continues it.
            gdbserver_handle.StartInfo.Arguments = "-kernel \"" + ELF_file + "\"  -gdb tcp::" + port + " -S";
            if (is_qemu)
            {
                gdbserver_handle.StartInfo.Arguments += " -bios none -nographic";
            }
            // The process runs in the emulator's own directory. UseShellExecute must be false for
            // the redirections to take effect.
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(emulator_path);
            gdbserver_handle.StartInfo.UseShellExecute = false;
            gdbserver_handle.StartInfo.RedirectStandardInput = true;
            gdbserver_handle.StartInfo.RedirectStandardOutput = true;
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.CreateNoWindow = true;
            startup_ok = false;
            try
            {
                bool ret = gdbserver_handle.Start();
                if (!ret)
                {
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "Emulator启动失败[StartEmulator]");
                    return -1;
                }
            }
            catch (Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Emulator启动失败[StartEmulator]");
                return -1;
            }
            if (is_qemu)
            {
                gdbserver_handle.BeginOutputReadLine();//持续读取QEMU输出，避免管道写满
                // No OutputDataReceived handler is attached here, so lines are read and discarded.
                // This fixed pause is the only startup wait in this mode, and success is not
                // checked.
                Thread.Sleep(1000);

            }
            else//处理启动时QEMU(VMware)输出
            {
                // The event is reset before the reader starts, so a signal left over from an
                // earlier start cannot end this wait. If no status line arrives within 5000 ms,
                // startup_ok is still false from above and -1 is returned.
                syn_cmd_event.Reset();
                rd_stream = gdbserver_handle.StandardOutput;
                read_thread = new Thread(new ThreadStart(OnReceived));
                read_thread.Start();
                syn_cmd_event.WaitOne(5000);//等待启动成功（完成复位工作）
                if (!startup_ok)
                {
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "Emulator启动失败[StartEmulator]");
                    return -1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Valid only between a successful StartEmulator and Terminate, which sets the handle to
        /// null.
        /// </summary>
        public bool IsAlive()
        {
            return (!gdbserver_handle.HasExited);
        }

        private string ReadLine()
        {
            string ret = rd_stream.ReadLine();
            return ret;
        }

        private void OnReceived()
        {

            // Runs on read_thread and blocks in ReadLine, skipping every line until one of the two
            // status lines appears. A null line means the output stream ended, which is treated as
            // failure. The thread exits after the first decision and sets the event once, so
            // nothing reads the output afterwards.
            while (true)
            {
                string RcvStr = "";

                RcvStr = ReadLine();

                if (RcvStr != null)
                {
                    if (RcvStr != "")
                    {
                        if (RcvStr.Trim() == "[emulator status: socket initialization failed]")//失败并退出
                        {
                            startup_ok = false;
                            break;
                        }
                        else if (RcvStr.Trim() == "[emulator status: socket is listening...]")//启动并等待连接
                        {
                            startup_ok = true;
                            break;
                        }
                    }
                }
                else
                {
                    startup_ok = false;
                    break;
                }
            }
            syn_cmd_event.Set();//通知启动线程启动成功或失败
        }

        public EmulatorManager()
        {
            this.syn_cmd_event = new AutoResetEvent(false);
        }
        public void SetDeviceName(String name)
        {
            this.dev_name = name;
        }
        public String[] GetDeviceList()
        {
            String[] dev_list = new String[1];
            dev_list[0] = "Emulator";
            return dev_list;
        }

        public String GetTcpPort()
        {
            return this.port;
        }
        #region 读线程停止
        public void StopReadThread()
        {
        }
        #endregion


        public void Terminate()
        {
            try
            {
                if (gdbserver_handle != null)
                {
                    // Kill is followed by WaitForExit so the process is gone before this returns.
                    // An exception from either call is shown in a message box rather than thrown,
                    // and the handle is cleared in both cases.
                    gdbserver_handle.Kill();
                    gdbserver_handle.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            gdbserver_handle = null;
        }


        public bool Reset(Metadata metadata)
        {
            // Restarts by running DeviceInitialize again with the given metadata. ResetInitialize
            // always returns true, so the result is DeviceInitialize's.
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
            // Metadata must be stored first, because the emulator_path check and StartEmulator
            // both read the fields it fills.
            if (!StoreMetadata(metadata))
            {
                return false;
            }
            if (emulator_path == "")
            {
                return false;
            }
            if (StartEmulator() != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// These interface members do no work here and report success. SendRemoteCommand returns OK
        /// without sending anything.
        /// </summary>
        public bool DebugInitialize(Metadata metadata)
        {
            return true;
        }
        public bool ResetInitialize(Metadata metadata)
        {
            return true;
        }
        public bool SetDeviceStatus(Metadata metadata)
        {
            return true;
        }
        public bool GetDeviceStatus(ref Metadata metadata)
        {
            return true;
        }
        public EmulatorType GetDeviceType()
        {
            return EmulatorType.EMU_JLink;
        }
        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }






    }
}
