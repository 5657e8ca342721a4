/*
 * Drives a debug probe through the JLINKARM native library, and a separate ISP controller, to list
 * probes, open and configure a debug session, program flash from a file, and write and verify a
 * chip's configuration-word area. A session is opened with InitDebugSession, used through
 * DownloadFlash or Reset, and ended with Close, which also closes any socket listener started by
 * StartListener. Results are integer status codes from Constants; failures are logged through
 * Logger, and caught exceptions become int.MinValue. DownloadConfig runs its work on a worker
 * thread while a modal progress dialog blocks the caller, and the two share the chip name, config
 * word, loader result and progress object held in fields. Both download paths report to the
 * optional progress bar given to SetProgressBar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Threading;

namespace JLinkServer
{
    public class JLinkController
    {
        /// <summary>
        /// Byte size of one probe record in the list that EMU_GetList fills; QueryEmulators steps
        /// through the native buffer in strides of this size.
        /// </summary>
        private const int EMU_CONNECT_INFO_SIZE = 264;
        /// <summary>
        /// Most probe records QueryEmulators asks for, so its native buffer is 264 * 4 = 1056
        /// bytes.
        /// </summary>
        private const int MAX_EMULATORS = 4;
        /// <summary>
        /// Status that InitDebugSession returns when the ProjectFile command fails.
        /// </summary>
        private const int ERROR_SETTINGS_FILE = -2147483643;

        /// <summary>
        /// A single ISP controller is kept for the object's lifetime, so chip name and SpecialReset
        /// set by one DownloadConfig call stay in place until the next call.
        /// </summary>
        private IspController isp_controller = new IspController();
        /// <summary>
        /// Optional shared progress sink; when null, DownloadConfig builds its own ProgressForm.
        /// </summary>
        private IProgressBar progress_bar = null;
        /// <summary>
        /// Progress object for the running DownloadConfig, read and updated by the worker thread.
        /// </summary>
        private IProgressBar download_config_pf;

        /// <summary>
        /// Copied from DownloadConfig's arguments so the worker thread, which takes no parameters,
        /// can read them.
        /// </summary>
        private string chip_name;
        private string config_word;
        /// <summary>
        /// Holds iResult, the status the worker writes and DownloadConfig returns after the dialog
        /// closes.
        /// </summary>
        private LoadFile download_config_loader;


        /// <summary>
        /// Default no-op callbacks passed to OpenEx; callers can assign their own before
        /// InitDebugSession to receive library messages.
        /// </summary>
        public JLINKARM.Log LogOut = (sbyte[] message) => {  };
        public JLINKARM.Log LogError = (sbyte[] message) => {  };
        public JLINKARM.Log2 JLINKARMLOG = (string message) => { };

        /// <summary>
        /// Turns on library logging only when a log file already sits beside the assembly, so
        /// logging is enabled by creating that file; for example, Server.dll pairs with Server.log.
        /// </summary>
        private void TurnOnLog()
        {
            string file = System.IO.Path.ChangeExtension(System.Reflection.Assembly.GetExecutingAssembly().Location, ".log");
            if (!System.IO.File.Exists(file)) return;
            JLINKARM.SetLogFile(file);
        }

        #region J-Link API
        /// <summary>
        /// Lists USB probes as "ProductName:SerialNumber" strings. Returns SUCCEED only when at
        /// least one probe is found; zero or a negative count leaves Emulators null and returns
        /// ERROR_QUERY_EMULATORS.
        /// </summary>
        public int QueryEmulators(out string[] Emulators)
        {
            Emulators = null;
            try
            {
                IntPtr p = Marshal.AllocHGlobal(EMU_CONNECT_INFO_SIZE * MAX_EMULATORS);
                int number = JLINKARM.EMU_GetList((int)Constants.BUS.USB, p, MAX_EMULATORS);
                if (number > 0)
                {
                    Emulators = new string[number];
                    for (int i = 0; i < number; i++)
                    {
                        byte[] Buf = new byte[EMU_CONNECT_INFO_SIZE];
                        IntPtr Ptr;
                        // The record address is computed with the pointer width of the running
                        // process, 64-bit or 32-bit.
                        if (IntPtr.Size == 8)
                        {
                            // Record i starts i * 264 bytes into the buffer; for i = 2 that is
                            // offset 528.
                            Ptr = new IntPtr(p.ToInt64() + (i * EMU_CONNECT_INFO_SIZE));
                        }
                        else
                        {
                            Ptr = new IntPtr(p.ToInt32() + (i * EMU_CONNECT_INFO_SIZE));
                        }
                        Marshal.Copy(Ptr, Buf, 0, EMU_CONNECT_INFO_SIZE);
                        // Each record starts with a 4-byte serial number, and a 32-byte
                        // product-name field sits at offset 50.
                        uint SerialNumber = BitConverter.ToUInt32(Buf, 0);
                        string ProductName = Encoding.Default.GetString(Buf, 50, 32);
                        // Every NUL character is stripped, so the padding after the name does not
                        // end up in the formatted string.
                        while (ProductName.Contains('\0'))
                            ProductName = ProductName.Remove(ProductName.IndexOf('\0'), 1);
                        Emulators[i] = string.Format("{0}:{1}", ProductName, SerialNumber);
                    }
                    return Constants.SUCCEED;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
            return Constants.ERROR_QUERY_EMULATORS;
        }
        /// <summary>
        /// Opens and configures a session in a fixed order: pick the host interface, open the
        /// library, apply the settings file and device, set flash rewrite behavior, enable soft
        /// breakpoints, select the target interface and speed, then optionally connect and halt.
        /// Each failing step logs and returns its own error code, and later steps are skipped.
        /// </summary>
        public int InitDebugSession(Constants.InitParas Paras, bool connect = true)
        {
            try
            {
                int Value;
                TurnOnLog();
                // Host selection happens only when the HOSTIF field is set, and it must come
                // before OpenEx so the library opens the chosen probe.
                if ((Paras.Field & Constants.INIT_FIELD.HOSTIF) != 0)
                {
                    if (Paras.HostIF == (uint)Constants.BUS.TCPIP)
                    {
                        Value = JLINKARM.SelectIP(Paras.Host, 0);
                        if (!Constants.Succeed(Value))
                        {
                            Logger.LogError(Constants.ERROR_SELECT_IF, Value);
                            return Constants.ERROR_SELECT_IF;
                        }
                    }
                    else
                    {
                        // For USB, a given serial number picks that probe; without one,
                        // SelectUSB(0) is used.
                        if ((Paras.Field & Constants.INIT_FIELD.SERIALNO) != 0)
                        {
                            Value = JLINKARM.EMU_SelectByUSBSN(Paras.SerialNo);
                            if (!Constants.Succeed(Value))
                            {
                                Logger.LogError(Constants.ERROR_SERIAL, Value);
                                return Constants.ERROR_SERIAL;
                            }
                        }
                        else
                        {
                            Value = JLINKARM.SelectUSB(0);
                            if (!Constants.Succeed(Value))
                            {
                                Logger.LogError(Constants.ERROR_SERIAL, Value);
                                return Constants.ERROR_SERIAL;
                            }
                        }
                    }
                }

                Value = JLINKARM.OpenEx(LogOut, LogError);
                if (!Constants.Succeed(Value))
                {
                    Logger.LogError(Constants.ERROR_OPEN, Value);
                    return Constants.ERROR_OPEN;
                }
                if ((Paras.Field & Constants.INIT_FIELD.SETTINGSFILE) != 0)
                {
                    // Library commands are sent as text; any reply text written into the
                    // 255-character buffer is logged, with trailing NULs trimmed, when the command
                    // fails.
                    string strcmd = string.Format("ProjectFile = {0}", Paras.SettingsFile);
                    int length = 255;
                    char[] buffer = new char[length];
                    Value = JLINKARM.ExecCommand(strcmd, buffer, length);
                    if (!Constants.Succeed(Value))
                    {
                        Logger.LogError(ERROR_SETTINGS_FILE, new string(buffer).TrimEnd('\0'), Value);
                        return ERROR_SETTINGS_FILE;
                    }
                }
                if ((Paras.Field & Constants.INIT_FIELD.DEVICE) != 0)
                {
                    string strcmd = string.Format("device = {0}", Paras.Device);
                    int length = 255;
                    char[] buffer = new char[length];
                    Value = JLINKARM.ExecCommand(strcmd, buffer, length);
                    if (!Constants.Succeed(Value))
                    {
                        Logger.LogError(Constants.ERROR_CONFIG, new string(buffer).TrimEnd('\0'), Value);
                        return Constants.ERROR_CONFIG;
                    }
                }
                // Always sent, whatever fields are set, so every session gets this flash rewrite
                // setting.
                string str = "SetFlashRewriteBehavior = 1";
                int len = 255;
                char[] buf = new char[len];
                Value = JLINKARM.ExecCommand(str, buf, len);
                if (!Constants.Succeed(Value))
                {
                    Logger.LogError(Constants.ERROR_CONFIG, new string(buf).TrimEnd('\0'), Value);
                    return Constants.ERROR_CONFIG;
                }
                JLINKARM.EnableSoftBPs('\x01');

                // Clears any pending library error before the target interface is chosen and the
                // speed and connect steps run.
                JLINKARM.ClrError();
                JLINKARM.TIF_Select((int)Paras.TargetIF);
                if ((Paras.Field & Constants.INIT_FIELD.SPEED) != 0)
                {
                    JLINKARM.SetSpeed(Paras.Speed);
                    if (!Constants.Succeed(Value))
                    {
                        Logger.LogError(Constants.ERROR_SPEED, Value);
                        return Constants.ERROR_SPEED;
                    }
                }
                //connect to hardware
                if (connect)
                {
                    Value = JLINKARM.Connect();
                    if (!Constants.Succeed(Value))
                    {
                        Logger.LogError(Constants.ERROR_CONNECT, Value);
                        return Constants.ERROR_CONNECT;
                    }
                    //halt
                    Value = JLINKARM.IsHalted();
                    if (!Constants.Succeed(Value))
                    {
                        Logger.LogError(Constants.ERROR_HALT_GET, Value);
                        return Constants.ERROR_HALT_GET;
                    }
                    // A zero from IsHalted means the core is running, so it is halted here; if it
                    // was already halted, IsHalted's result becomes the return value.
                    if (Value == 0)
                    {
                        Value = JLINKARM.Halt();
                        if (Value != 0)
                        {
                            Logger.LogError(Constants.ERROR_HALT, Value);
                            return Constants.ERROR_HALT;
                        }
                    }
                }
                return Value;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
            return int.MinValue;
        }

        /// <summary>
        /// Programs a file through an already opened session: it checks that the file exists,
        /// resets the target, and wraps the LoadFile transfer between BeginDownload and
        /// EndDownload. A user cancel is reported as ERROR_CANCEL_DOWNLOAD, separately from other
        /// transfer failures.
        /// </summary>
        public int DownloadFlash(string FileName, string IapFile, uint RomSize, uint EraseType = 0)
        {
            try
            {
                if (!File.Exists(FileName))
                {
                    Logger.LogError(Constants.ERROR_FIND_FILE, int.MinValue);
                    return Constants.ERROR_FIND_FILE;
                }
                int Value;
                Value = JLINKARM.Reset();
                if (!Constants.Succeed(Value))
                {
                    Logger.LogError(Constants.ERROR_REST, Value);
                    return Constants.ERROR_REST;
                }
                JLINKARM.BeginDownload(0);
                // The uint erase type is cast straight to LoadFile.EraseType, so callers must pass
                // a value that enum defines; 0 is the default.
                Value = DownloadFile(FileName, IapFile, RomSize, (LoadFile.EraseType)EraseType);
                if (Value == Constants.ERROR_CANCEL_DOWNLOAD)
                {
                    Logger.LogError(Constants.ERROR_CANCEL_DOWNLOAD, Value);
                    return Constants.ERROR_CANCEL_DOWNLOAD;
                }
                if (!Constants.Succeed(Value))
                {
                    Logger.LogError(Constants.ERROR_DOWNLOAD_FILE, Value);
                    return Constants.ERROR_DOWNLOAD_FILE;
                }
                Value = JLINKARM.EndDownload();
                if (!Constants.Succeed(Value))
                {
                    Logger.LogError(Constants.ERROR_END_DOWNLOAD, Value);
                    return Constants.ERROR_END_DOWNLOAD;
                }
                return Constants.SUCCEED;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
            return int.MinValue;
        }

        /// <summary>
        /// Builds a LoadFile with the current progress bar and returns the status from its Show
        /// call; exceptions become int.MinValue.
        /// </summary>
        private int DownloadFile(string FileName, string IapFile, uint rom_size, LoadFile.EraseType erase_type)
        {
            try
            {
                LoadFile file = new LoadFile(FileName, IapFile, rom_size, erase_type, progress_bar);
                return file.Show();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
            return int.MinValue;
        }

        /// <summary>
        /// Affects later DownloadFile and DownloadConfig calls; passing null makes DownloadConfig
        /// use its own ProgressForm again.
        /// </summary>
        public void SetProgressBar(IProgressBar bar)
        {
            progress_bar = bar;
        }

        public int Reset()
        {
            int Value;
            Value = JLINKARM.Reset();
            if (!Constants.Succeed(Value))
            {
                Logger.LogError(Constants.ERROR_REST, Value);
                return Constants.ERROR_REST;
            }
            return Constants.SUCCEED;
        }

        /// <summary>
        /// Closes the listener first, then, only when the library reports a connection is open,
        /// clears all breakpoints before closing. If clearing fails, ERROR_CLOSE is returned and
        /// JLINKARM.Close is not called; with no open connection the result is SUCCEED.
        /// </summary>
        public int Close()
        {
            if (Server != null)
            {
                Server.Close();
            }
            int ret = JLINKARM.IsOpen();
            if (ret == 1)
            {
                string strcmd = "ClrAllBPs";
                int length = 255;
                char[] buffer = new char[length];
                ret = JLINKARM.ExecCommand(strcmd, buffer, length);
                if (!Constants.Succeed(ret))
                {
                    Logger.LogError(Constants.ERROR_CLOSE, new string(buffer).TrimEnd('\0'), ret);
                    return Constants.ERROR_CLOSE;
                }
                JLINKARM.Close();
            }
            return Constants.SUCCEED;
        }

        /// <summary>
        /// Only the exact, case-sensitive strings "vbreak+" and "vbreak-" are accepted; they set or
        /// clear ServerMachine.VBreakFlag. Anything else returns "FAIL" and changes nothing.
        /// </summary>
        public string SendRemoteCommand(string cmd)
        {
            if (cmd == "vbreak+")
            {
                ServerMachine.VBreakFlag = true;
                return "OK";
            }
            else if (cmd == "vbreak-")
            {
                ServerMachine.VBreakFlag = false;
                return "OK";
            }
            else
            {
                return "FAIL";
            }
        }
        /// <summary>
        /// Holds the listener started last, which Close shuts down.
        /// </summary>
        private SocketFork Server = null;

        public void StartListener(int port)
        {
            Server = new SocketFork(port);
            Server.Start();
        }
        #endregion

        /// <summary>
        /// 下载用户Flash的配置字区域，用于设置芯片某些功能，如看门狗等功能，掉电是否仍有效
        /// </summary>
        /// <param name="chip_name">芯片名称，使用地址和芯片对应的提示</param>
        /// <param name="config_word">配置字数据</param>
        /// <param name="lostpower">掉电仍有效标志，0：普通下载；非0：掉电有效下载</param>
        /// <returns>0：下载成功；非0：下载失败</returns>
        public int DownloadConfig(string chip_name, string config_word, int lostpower)
        {
            // Stored in fields because the worker thread started below reads them.
            this.chip_name = chip_name;
            this.isp_controller.SetChipName(chip_name);
            this.config_word = config_word;

            // Only exactly 1 turns SpecialReset on; every other value, 2 included, turns it off.
            if (lostpower == 1)
            {
                isp_controller.SpecialReset = true;
            }
            else
            {
                isp_controller.SpecialReset = false;
            }

            Thread download_config_thread = new Thread(DownloadConfigProcess);
            download_config_loader = new LoadFile();
            if (progress_bar != null)
            {
                download_config_pf = progress_bar;
            }
            else
            {
                download_config_pf = new ProgressForm(download_config_loader);
            }
            // The worker must start before ShowDialog, because ShowDialog blocks this thread until
            // the dialog is closed; the worker drives the dialog through UpdateState.
            download_config_thread.Start();
            download_config_pf.ShowDialog();
            // When iResult holds the cancel code, the worker may still be running, so it is
            // aborted and the ISP connection is closed here.
            if (download_config_loader.iResult == Constants.ERROR_CANCEL_DOWNLOAD)//cancel
            {
                download_config_thread.Abort();
                isp_controller.CloseConnection();
            }

            return download_config_loader.iResult;
        }

        /// <summary>
        /// Worker body: parses the hex config word, resets and unlocks the chip, erases with a
        /// method chosen from the chip name, then writes and reads back the config area. Every exit
        /// writes iResult before its final UpdateState call, except the cancel returns, which exit
        /// without writing iResult or closing the connection.
        /// </summary>
        private void DownloadConfigProcess()
        {
            byte[] config_array;
            try
            {
                // Util.GetBytes gets the hex text and half its length as the byte count; for
                // example, "A1B2C3D4" gives a count of 4. Bad hex throws FormatException, which
                // ends the worker with int.MinValue before any chip access.
                config_array = Util.GetBytes(config_word, config_word.Length / 2);
            }
            catch (FormatException)
            {
                download_config_loader.iResult = int.MinValue;
                download_config_pf.UpdateState("Error", 0);
                return;
            }

            int retstate = isp_controller.ResetAndUnlock();
            if (retstate != 0)
            {
                CloseAndRehand();
                download_config_loader.iResult = retstate;
                download_config_pf.UpdateState("Error", 0);
                return;
            }
            // Chip names are matched case-insensitively by substring, so the first matching marker
            // decides the erase method.
            if (chip_name.ToUpper().Contains("ES8P508"))
            {
                retstate = isp_controller.EraseType2();
            }
            else if (chip_name.ToUpper().Contains("P131") || chip_name.ToUpper().Contains("ES9P606"))
            {
                retstate = isp_controller.Erase2();
            }
            else
            {
                retstate = isp_controller.EraseAll();
            }
            if (retstate != 0)
            {
                CloseAndRehand();
                download_config_loader.iResult = retstate;
                download_config_pf.UpdateState("Error", 0);
                return;
            }

            // Block path: the hex text is split into 16-byte blocks (32 characters). Each block is
            // written at 0x2000 + i * 16 and then read back for checking. Trailing characters
            // short of a full block are ignored; 70 characters give 2 blocks.
            if (chip_name.ToUpper().Contains("P131") || chip_name.ToUpper().Contains("ES9P606"))
            {
                byte[] config_bytes = new byte[config_word.Length / 2];
                int Size = 16;
                for (int i = 0; i < config_word.Length / (Size * 2); i++)
                {
                    if (download_config_pf.State == "Cancel")
                    {
                        return;
                    }
                    byte[] send_bytes = new byte[Size];
                    // The offsets reverse the whole block: "00112233445566778899AABBCCDDEEFF" is
                    // sent as FF EE DD CC BB AA 99 88 77 66 55 44 33 22 11 00. The same reversed
                    // bytes go into config_bytes for the later check.
                    for (int j = 0; j < Size / 4; j++)
                    {
                        send_bytes[j * 4] = Convert.ToByte(config_word.Substring(i * Size * 2 + 6 + (Size / 4 - 1 - j) * 8, 2), 16);
                        config_bytes[i * Size + j * 4 + 0] = send_bytes[j * 4];

                        send_bytes[j * 4 + 1] = Convert.ToByte(config_word.Substring(i * Size * 2 + 4 + (Size / 4 - 1 - j) * 8, 2), 16);
                        config_bytes[i * Size + j * 4 + 1] = send_bytes[j * 4 + 1];

                        send_bytes[j * 4 + 2] = Convert.ToByte(config_word.Substring(i * Size * 2 + 2 + (Size / 4 - 1 - j) * 8, 2), 16);
                        config_bytes[i * Size + j * 4 + 2] = send_bytes[j * 4 + 2];

                        send_bytes[j * 4 + 3] = Convert.ToByte(config_word.Substring(i * Size * 2 + 0 + (Size / 4 - 1 - j) * 8, 2), 16);
                        config_bytes[i * Size + j * 4 + 3] = send_bytes[j * 4 + 3];
                    }
                    retstate = isp_controller.DownloadConfigWordArray((uint)0x2000 + (uint)i * (uint)Size, send_bytes);
                    if (retstate != 0)
                    {
                        CloseAndRehand();
                        download_config_loader.iResult = retstate;
                        download_config_pf.UpdateState("Error", 0);
                        return;
                    }
                    // The write pass fills the first half of the bar: with 2 blocks, i = 0 gives
                    // 100 / 3 / 2 = 16 and i = 1 gives 33.
                    download_config_pf.UpdateState("下载配置字", (i + 1) * 100 / (config_word.Length / (Size * 2) + 1) / 2);
                }
                for (int i = 0; i < config_word.Length / 32; i++)
                {
                    if (download_config_pf.State == "Cancel")
                    {
                        return;
                    }
                    uint address = (uint)0x2000 + (uint)i * 16;
                    // The read-back array has 18 bytes; the block data is compared from index 2
                    // on, so ret_arr[2..17] must equal the 16 bytes written.
                    byte[] ret_arr = new byte[18];
                    retstate = isp_controller.UploadConfigWordECC(address, ref ret_arr);
                    if (retstate != 0)
                    {
                        CloseAndRehand();
                        download_config_loader.iResult = retstate;
                        download_config_pf.UpdateState("Error", 0);
                        return;
                    }
                    for (int j = 0; j < 16; j++)
                    {
                        if (config_bytes[i * 16 + j] != ret_arr[j + 2])
                        {
                            CloseAndRehand();
                            download_config_loader.iResult = int.MinValue;
                            download_config_pf.UpdateState("Error", 0);
                            return;
                        }
                    }
                    // The verify pass fills the second half, starting at 50; with 2 blocks it
                    // reaches 83, and the Complete state at the end sets 100.
                    download_config_pf.UpdateState("下载配置字", 50 + (i + 1) * 100 / (config_word.Length / 32 + 1) / 2);
                }
            }
            else
            {
                // Word path: the parsed bytes go out as 4-byte words at byte address i * 4, so a
                // 10-byte array writes 2 words and drops the last 2 bytes.
                for (int i = 0; i < (config_array.Length / 4); i++)
                {
                    if (download_config_pf.State == "Cancel")
                    {
                        return;
                    }

                    byte[] send_bytes = new byte[4];
                    Array.Copy(config_array, i * 4, send_bytes, 0, 4);
                    retstate = isp_controller.DownloadConfigWord((uint)(i * 4), send_bytes);
                    if (retstate != 0)
                    {
                        CloseAndRehand();
                        download_config_loader.iResult = retstate;
                        download_config_pf.UpdateState("Error", 0);
                        return;
                    }
                    download_config_pf.UpdateState("下载配置字", (i + 1) * 100 / (config_array.Length / 4 + 1) / 2);
                }
                // For this chip family, six fixed 4-byte values are then written at addresses 0,
                // 4, 0xfc, 65536, 65540 and 65544. Each write runs only if every earlier one
                // returned 0, and the first failure is what gets reported.
                if (chip_name.ToUpper().Contains("ES8P508"))
                {
                    uint address = 0;
                    byte[] arry;
                    arry = new byte[] { 0, 0, 0, 32 };
                    retstate = isp_controller.WriteFlash(address, arry);
                    arry = new byte[] { 0xfd, 0, 0, 0 };
                    if (retstate == 0) retstate = isp_controller.WriteFlash(address + 4, arry);
                    arry = new byte[] { 0xfe, 0xe7, 0xfe, 0xe7 };
                    if (retstate == 0) retstate = isp_controller.WriteFlash(0xfc, arry);
                    arry = new byte[] { 0, 0, 0, 32 };
                    if (retstate == 0) retstate = isp_controller.WriteFlash(65536, arry);
                    arry = new byte[] { 0xfd, 0, 0, 0 };
                    if (retstate == 0) retstate = isp_controller.WriteFlash(65540, arry);
                    arry = new byte[] { 0xfe, 0xe7, 0xfe, 0xe7 };
                    if (retstate == 0) retstate = isp_controller.WriteFlash(65544, arry);
                    if (retstate != 0)
                    {
                        CloseAndRehand();
                        download_config_loader.iResult = retstate;
                        download_config_pf.UpdateState("Error", 0);
                        return;
                    }
                }
                // Reads every word back and compares it byte by byte; any mismatch ends with
                // int.MinValue rather than an ISP status.
                for (int i = 0; i < (config_array.Length / 4); i++)
                {
                    if (download_config_pf.State == "Cancel")
                    {
                        return;
                    }
                    byte[] ret_arr = new byte[4];
                    retstate = isp_controller.UploadConfigWord((uint)(i * 4), ref ret_arr);
                    if (retstate != 0)
                    {
                        CloseAndRehand();
                        download_config_loader.iResult = retstate;
                        download_config_pf.UpdateState("Error", 0);
                        return;
                    }
                    for (int j = 0; j < 4; j++)
                    {
                        if (ret_arr[j] != config_array[i * 4 + j])
                        {
                            CloseAndRehand();
                            download_config_loader.iResult = int.MinValue;
                            download_config_pf.UpdateState("Error", 0);
                            return;
                        }
                    }
                    download_config_pf.UpdateState("下载配置字", 50 + (i + 1) * 100 / (config_array.Length / 4 + 1) / 2);
                }
            }
            // Success also goes through CloseAndRehand, so the chip is reset and the ISP
            // connection closed before Complete is reported.
            CloseAndRehand();
            download_config_loader.iResult = 0;
            download_config_pf.UpdateState("Complete", 100);

        }

        /// <summary>
        /// Resets the chip through the ISP controller, then closes the connection. It always
        /// returns 0, and callers ignore the result.
        /// </summary>
        private int CloseAndRehand()
        {
            isp_controller.Reset();
            isp_controller.CloseConnection();

            return 0;
        }
    }
}
