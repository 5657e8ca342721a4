/*
 * Runs an emulator process as the debug server behind the IServer interface. DeviceInitialize
 * pulls paths and the is_qemu flag from metadata through StoreMetadata. StartEmulator then
 * launches the emulator on a TCP port for gdb and confirms it is ready: in is_qemu mode by a fixed
 * pause, otherwise through OnReceived on a separate thread, which scans standard output and
 * signals syn_cmd_event. Terminate kills the process, and Reset starts a new one from fresh
 * metadata. Several interface methods return fixed values without touching the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using WeldeLia;
using System.Windows.Forms;

namespace draleLia.iDebugger32
{
    internal class EmulatorManager : IServer
    {
        #region  Fields(6)

        private string dev_name = "";
        private string ELF_file = "";
        private string port = "";
        private string emulator_path = "";
        private StreamReader rd_stream = null;
        private Process gdbserver_handle = null;
        private Thread read_thread = null;
        /// <summary>
        /// Signalled by OnReceived when it reaches a verdict or the end of output; StartEmulator
        /// waits on it.
        /// </summary>
        private AutoResetEvent syn_cmd_event = null;
        /// <summary>
        /// Written by the reader thread and read by StartEmulator after the wait. It becomes true
        /// only when the emulator prints its listening line.
        /// </summary>
        private Boolean startup_ok = false;
        private Boolean is_qemu = false;
        private List<string> receive_buf = new List<string>();

        #endregion Fields

        #region  Implement Methods(12)

        private void memory_callback()
        {
        }

        #endregion Implement Methods

        #region  Self-Defined Methods(7)

        /// <summary>
        /// Store the metadata
        /// </summary>
        /// <param name="metadata">存储我们的全局变量（配置参数）</param>
        /// <returns>存储是否成功</returns>
        bool StoreMetadata(Metadata metadata)
        {
            // ElfFile and GDBServerPath must both be present, or the method returns false.
            // EmulatorPath is read only inside the GDBServerPath branch. isQEMU is optional and
            // keeps its previous value when absent, as does emulator_path.
            object obj = null;

            metadata.GetMetadata("ElfFile", out obj);
            if (null != obj)
            {
                ELF_file = (string)obj;
            }
            else
            {
                return false;
            }

            metadata.GetMetadata("GDBServerPath", out obj);
            if (null != obj)
            {
                string load_path = (string)obj;
                load_path = Path.GetDirectoryName(load_path);
                if (!load_path.EndsWith("\\"))
                {
                    load_path += "\\";
                }
                metadata.GetMetadata("EmulatorPath", out obj);
                if (null != obj)
                {
                    emulator_path = (string)obj;
                }
            }
            else
            {
                return false;
            }

            metadata.GetMetadata("isQEMU", out obj);
            if (null != obj)
            {
                is_qemu = (bool)obj;
            }

            return true;
        }

        /// <summary>
        /// 启动Emulator
        /// </summary>
        /// <returns>是否启动成功</returns>
        private int StartEmulator()
        {
            // Returns -1 for a missing emulator file or a failed port test, and IES_Failed for a
            // failed launch; DeviceInitialize treats anything but IES_Success as failure.
            // TestTcpPort fills port, which goes into the command line.
            if (!File.Exists(emulator_path))
                return -1;
            if (!SocketAgent.TestTcpPort(out port))
                return -1;

            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = emulator_path;
            // Example: ELF_file a.elf and port 3333 give -kernel "a.elf"  -gdb tcp::3333 -S. The
            // quotes keep a path containing spaces as one argument.
            gdbserver_handle.StartInfo.Arguments = "-kernel \"" + ELF_file + 
                "\"  -gdb tcp::" + port + " -S";
            if (is_qemu)
                gdbserver_handle.StartInfo.Arguments += " -bios none -nographic";
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(emulator_path);
            // UseShellExecute must be false for the standard stream redirection set next to be
            // allowed.
            gdbserver_handle.StartInfo.UseShellExecute = false;
            gdbserver_handle.StartInfo.RedirectStandardInput = true;
            gdbserver_handle.StartInfo.RedirectStandardOutput = true;
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.CreateNoWindow = true;
            // Cleared before launch so that a true left over from an earlier start cannot pass the
            // check below.
            startup_ok = false;
            try
            {
                bool started = gdbserver_handle.Start();
                if (started == false)
                {
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "Emulator启动失败[StartEmulator]");
                    return (int)IESReturn.IES_Failed;
                }
            }
            catch (Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Emulator启动失败[StartEmulator]");
                return (int)IESReturn.IES_Failed;
            }

            // In QEMU mode the output is only drained, not parsed; a fixed 1 s pause stands in for
            // the readiness check.
            if (is_qemu)
            {
                gdbserver_handle.BeginOutputReadLine();
                System.Threading.Thread.Sleep(1000);
            }
            else
            {
                // Reset drops any signal left by an earlier OnReceived run, which would otherwise
                // release WaitOne at once.
                syn_cmd_event.Reset();

                rd_stream = gdbserver_handle.StandardOutput;
                read_thread = new Thread(new ThreadStart(OnReceived));
                read_thread.Start();
                // If 5 s pass with no signal, startup_ok is still false from above and the start
                // is reported as failed.
                syn_cmd_event.WaitOne(5000); //等待5s  

                if (startup_ok == false)
                {
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "Emulator启动失败[StartEmulator]");
                    return (int)IESReturn.IES_Failed;
                }
            }

            return (int)IESReturn.IES_Success;
        }

        public bool IsAlive()
        {
            // Requires a started process, because gdbserver_handle is null before StartEmulator
            // and after Terminate.
            return !gdbserver_handle.HasExited;
        }

        private string ReadLine()
        {
            String line = rd_stream.ReadLine();
            return line;
        }

        /// <summary>
        /// Reads lines until one decides startup. End of output (a null line) or the failure line
        /// gives false, the listening line gives true, and every other line is skipped. The thread
        /// then stops reading and signals syn_cmd_event once.
        /// </summary>
        private void OnReceived()
        {
            while (true)
            {
                String line = "";
                line = ReadLine();
                if (line == null)
                {
                    startup_ok = false;
                    break;
                }
                if (line != null && line != "")
                {
                    // Matching is against the whole trimmed line, so any extra text on the same
                    // line prevents a match.
                    if (line.Trim() == "[emulator status: socket initialization failed]")
                    {
                        startup_ok = false;
                        break;
                    }
                    else if (line.Trim() == "[emulator status: socket is listening...]")
                    {
                        startup_ok = true;
                        break;
                    }
                }
            }
            syn_cmd_event.Set();
        }

        #endregion  Self-Defined Methods

        public EmulatorManager()
        {
            syn_cmd_event = new AutoResetEvent(false);
        }

        public void SetDeviceName(string name)
        {
            dev_name = name;
        }

        public string[] GetDeviceList()
        {
            // Returns one fixed entry, so a caller choosing among this server's devices gets a
            // single choice named Emulator.
            return new string[] { "Emulator" };
        }

        public string GetTcpPort()
        {
            // Holds the port filled in by StartEmulator; it stays empty until then.
            return port;
        }

        public void StopReadThread()
        {
        }

        public void Terminate()
        {
            try
            {
                if (gdbserver_handle != null)
                {
                    // WaitForExit follows Kill so the process is gone before the handle is
                    // cleared. Any exception from either call is shown in a message box, and the
                    // handle is set to null regardless.
                    gdbserver_handle.Kill();
                    gdbserver_handle.WaitForExit();
                }
            }
            catch (Exception ee)
            {
                MessageBox.Show(ee.Message);
            }
            gdbserver_handle = null;
        }

        /// <summary>
        /// 复位并初始化设备
        /// </summary>
        /// <param name="metadata">调试器元数据</param>
        /// <returns>复位并初始化是否成功</returns>
        public bool Reset(Metadata metadata)
        {
            // Only a running emulator is terminated first. DeviceInitialize then re-reads metadata
            // and starts a new one, and since ResetInitialize returns true, the result depends on
            // that restart.
            if (gdbserver_handle != null && !gdbserver_handle.HasExited)
            {
                Terminate();
            }
            bool dev_result = DeviceInitialize(metadata);
            if (!dev_result)
            {
                return false;
            }

            bool reset_result = ResetInitialize(metadata);
            if (!reset_result)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 设备初始化，启动Emulator
        /// </summary>
        /// <param name="metadata">调试器元数据</param>
        /// <returns>是否初始化成功</returns>
        public bool DeviceInitialize(Metadata metadata)
        {
            if (false == StoreMetadata(metadata))
            {
                return false;
            }
            // emulator_path is checked separately because StoreMetadata can succeed without an
            // EmulatorPath entry.
            if (emulator_path == "")
            {
                return false;
            }

            if (StartEmulator() != (int)IESReturn.IES_Success)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Debug 初始化
        /// </summary>
        /// <param name="metadata">调试器元数据</param>
        /// <returns>Debug 初始化是否成功</returns>
        public bool DebugInitialize(Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// Reset 初始化
        /// </summary>
        /// <param name="metadata">调试器元数据</param>
        /// <returns>Reset 初始化是否成功</returns>
        public bool ResetInitialize(Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// 设置Device状态
        /// </summary>
        /// <param name="metadata">调试器元数据</param>
        /// <returns>设置是否成功</returns>
        public bool SetDeviceStatus(Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// 获取Device状态
        /// </summary>
        /// <param name="metadata">调试器元数据</param>
        /// <returns>获取是否成功</returns>
        public bool GetDeviceStatus(ref Metadata metadata)
        {
            return true;
        }

        public EmulatorType GetDeviceType()
        {
            return EmulatorType.EMU_JLink;
        }

        /// <summary>
        /// 发送命令和数据到remote GDBServer
        /// </summary>
        /// <param name="cmd">命令字符串</param>
        /// <returns>应答字符串</returns>
        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }
    }
}
