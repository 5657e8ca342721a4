/*
 * Drives a chip programmer through the DllCaller layer and keeps the working state that passes
 * between the UI dialogs and the device. The chosen chip selects a row of chip info strings, and
 * that row sets the buffer sizes, the default step switches and the window flags. The current
 * program image is kept in hexBuf, which is filled from a HEX file, the editor grid, a ROM read or
 * a project file. Most device operations follow one pattern: check that the device is open, push
 * settings with SetWorkState, start the operation, then block on a modal Waiting form whose
 * DialogResult reports the outcome, with CheckReturnState turning failure codes into messages.
 * Steps that need a file write hexBuf to tmp.hex and delete it afterwards, and the static
 * dialog_shown flag keeps the reconnect loop in ConnectThreadFunc from opening a connection dialog
 * while another modal dialog is up.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using System.Windows.Threading;
using System.Linq;
using System.Resources;

namespace ProgramUI
{
    /// <summary>
    /// Implements IModel for the programmer UI. It holds the selected chip, its info row
    /// infos_chip, the working image hexBuf, the serial-number settings and the configuration word,
    /// and exposes the actions the controller calls. SetController must run before any method that
    /// reports status or reads the window's chip flags.
    /// </summary>
    public class ModelDll : IModel
    {
        //Device type
        public string DeviceType = "ICD";

        //For HR10M
        private int setConfigTimes = 0;

        //连接进程
        delegate void DelegateShowConnect();
        /// <summary>
        /// Used to run work on the UI thread: delegateShowConnect runs ConnectDevice through
        /// Dispatcher.Invoke from the polling thread, and delegateDownloadTiming runs
        /// DownloadTimingForDelegate through BeginInvoke after a background connect. Both are
        /// created at the end of initModel.
        /// </summary>
        DelegateShowConnect delegateShowConnect;

        delegate void DelegateDownloadTiming();
        DelegateDownloadTiming delegateDownloadTiming;

        //回调函数
        private DllCaller.Delegate_OnNotifyMsg mOnDeviceNotifyMsgDelegate;
        /// <summary>
        /// controller and userinterface stay null until SetController. Most methods report through
        /// controller and read chip flags or the WaitForm slot from userinterface, so they depend
        /// on that call having been made.
        /// </summary>
        private Controller controller;
        private UserInterface userinterface;
        /// <summary>
        /// Created in initModel with this model. It supplies chip management, the device type and
        /// index, ROM and RAM sizes and timing file names. It is also the lock object shared by
        /// ConnectDevice and the polling thread.
        /// </summary>
        private ProgramConfig proConfig;
        private ChipManagement manage;
        /// <summary>
        /// Keys manage.GetChipInfo. Several methods also test it for the substring "187" to switch
        /// config, encryption and download behaviour.
        /// </summary>
        public string currentChip;
        private int instructionType;
        /// <summary>
        /// These three values are filled through out parameters by the program, check-space and
        /// verify calls. An address of -1 means no mismatch was found.
        /// </summary>
        private int iErrorState = 0;
        private int iErrorAddr = 0;
        private int iErrorData = 0;
        /// <summary>
        /// Chip memory layout for currentChip: ROM and EEPROM sizes and addresses, default fill and
        /// alignment strings, and the initial image. ResetInfo rebuilds it whenever the chip
        /// changes.
        /// </summary>
        public BufferData bufferData;
        /// <summary>
        /// Holds the last editor window. It is also created without being shown, just to save
        /// hexBuf as a HEX file, and it supplies the HEX part of the checksum.
        /// </summary>
        public Grid dataEditGrid;
        public AutoProgramConfig autoConfig;
        public SerialNumber serialNum;
        public DataFormat format;
        /// <summary>
        /// Settings from the SerialNumber dialog. iSerialAddr is doubled into a byte index wherever
        /// it is used, and iSerialLength counts serial bytes. iSerialInitData holds the next value
        /// to program, and iSerialIncrease is added after each successful program.
        /// </summary>
        bool isSetSequenceNum = false;
        int iSerialAddr = 0;
        int iSerialLength = 0;
        string iSerialInitDataStr = "";
        byte[] iSerialInitData;
        int iSerialIncrease = 0;
        /// <summary>
        /// Holds the serial value from before the last increment. SetSerData copies into it before
        /// advancing, so a verify after programming compares against the number that was just
        /// written.
        /// </summary>
        byte[] iSerialInitDataCopy;
        /// <summary>
        /// Mode passed to HRProProgramEx and HRProCheckRomEx. ChipProProgram sets it to 1 when a
        /// serial number is programmed and to 0 otherwise, and ProCheckRom reuses whatever value it
        /// left.
        /// </summary>
        public int iType = 0;
        /// <summary>
        /// Working image used for programming, verifying and export. It is replaced by the editor's
        /// fill array after each edit, ROM read or project load.
        /// </summary>
        byte[] hexBuf;
        /// <summary>
        /// Path passed to LoadHexFile and to new grids. readHexPath is the file the editor reports
        /// back and the one the program steps use; it is empty when the image exists only in
        /// hexBuf.
        /// </summary>
        string hex_path = "";
        /// <summary>
        /// Scratch HEX file beside the executable. It is written from hexBuf or from project XML
        /// whenever a device call needs a file path, and the program and verify paths delete it
        /// afterwards.
        /// </summary>
        string tmphexFile = Application.StartupPath + "\\tmp.hex";
        string readHexPath = "";
        /// <summary>
        /// Raw data returned by the HEX loader or by a ROM read. The grid is built from it, and the
        /// grid's fill array then becomes hexBuf.
        /// </summary>
        byte[] hex_fromDll;
        public ChipSelect chipselect;
        string[] infos_chip;
        /// <summary>
        /// Source flags for hexBuf: isReadFromRom is set after a ROM read, isFromBuffer after a
        /// buffer edit or project load, and neither after opening a HEX file. When either is set
        /// and readHexPath is empty, the program paths write hexBuf to tmphexFile and set
        /// isDeleteHex. isCompareWithRom makes verification write hexBuf out instead of using
        /// readHexPath.
        /// </summary>
        bool isReadFromRom = false;
        bool isFromBuffer = false;
        bool isCompareWithRom = false;
        bool isDeleteHex = false;
        /// <summary>
        /// Fill byte for addresses the HEX leaves empty, 0x00 or 0xFF as set by
        /// SetHexDefaultFillValue. It is sent as LoadConstMark before loads and downloads. hexAlign
        /// receives DefAlign when it is not empty.
        /// </summary>
        int hexDefaultValue = 0;
        int hexAlign = 0;
        //自动编程判断
        bool isClearRom = true;
        /// <summary>
        /// Auto-programming switches, together with isClearRom above. initModel and SetCurrentChip
        /// set chip defaults for them, and AutoProConfig replaces them with the user's choices.
        /// </summary>
        bool isCheckRom = true;
        bool isEncrypt = true;
        bool isProConfig = false;
        /// <summary>
        /// True when chip info field 25 is "1". Such a chip starts with isClearRom false, and
        /// AutoProgram skips the erase step for it.
        /// </summary>
        public bool isOtp = false;
        /// <summary>
        /// Results of the last erase, program, verify, encrypt and config steps. AutoProgram reads
        /// each flag right after its step to decide whether to go on.
        /// </summary>
        bool clear_OK = true;
        bool program_OK = true;
        bool check_OK = true;
        bool encrypt_OK = true;
        bool config_pro_OK = true;
        /// <summary>
        /// Configuration word as hex text, four characters per word, which is how GetConfigWord and
        /// GetUserID slice it. An empty value means not set, and several methods then fill in
        /// manage.GetDefaultConfig. SetCurrentChip clears it.
        /// </summary>
        string configWord = "";
        /// <summary>
        /// Parts of the HR10M checksum: the grid's HEX sum, the config-word byte sum and their
        /// total. GetAllDataSum formats the total.
        /// </summary>
        long hexAllDataCheckSum = 0;
        long configAllDAtaCheckSum = 0;
        long allDataCheckSum = 0;
        /// <summary>
        /// Raised while a modal dialog is open, and ConnectThreadFunc does not try to connect while
        /// it is true. Because it is static, every ModelDll instance shares it.
        /// </summary>
        public static bool dialog_shown = false;
        /// <summary>
        /// Gate for the polling loop; while it is false, ConnectThreadFunc only sleeps.
        /// </summary>
        public bool connect_flag = true;

        /// <summary>
        /// Passed to DllCaller.GetWorkState when ConnectDevice finishes a connect.
        /// </summary>
        public int firmware_version = 0x0102;

        /// <summary>
        /// Stores the given chip and instruction type, then calls initModel. initModel reassigns
        /// currentChip from the saved last chip or the first listed chip.
        /// </summary>
        public ModelDll(string currentChip, int instructionType)
        {
            this.currentChip = currentChip;
            this.instructionType = instructionType;

            initModel();
        }

        /// <summary>
        /// Takes a device type such as "HR10M"; the branching methods treat any other value as the
        /// ICD path. The DataFormat helper is created before initModel.
        /// </summary>
        public ModelDll(string device_type)
        {
            DeviceType = device_type;
            format = new DataFormat();
            initModel();

        }

        /// <summary>
        /// Chooses the chip and derives the model state from its info row. It falls back to the
        /// first entry of ChipArray when no chip was saved, when the placeholder "$defaultchip$"
        /// was saved, or when the saved name is no longer listed. hexBuf starts as a copy of
        /// bufferData.GetTotalInitArray, so later edits go to a separate array.
        /// </summary>
        public void initModel()
        {
            proConfig = new ProgramConfig(this);
            manage = proConfig.GetChipManagement();
            currentChip = manage.LoadLastChip();
            if (currentChip == null || currentChip == "$defaultchip$")
            { 
                currentChip=manage.ChipArray[0];
            }
            bool is_contain = (manage.ChipArray).Contains(currentChip);
            if (!is_contain)
            { 
                currentChip=manage.ChipArray[0];
            }
            proConfig.ChipName = currentChip;
            infos_chip = manage.GetChipInfo(currentChip);
            bufferData = new BufferData(currentChip, infos_chip);
            hexBuf = new byte[bufferData.GetTotalInitArray.Length];
            bufferData.GetTotalInitArray.CopyTo(hexBuf, 0);
            SetHexDefaultFillValue();
            // Config programming is on by default for "187" chips and for 32-bit chips (info field
            // 15 equal to "32"). Encryption is off by default only for "187" chips.
            if (currentChip.Contains("187") || (infos_chip[15] == "32"))
            {
                isProConfig = true;
            }
            else
            {
                isProConfig = false;
            }
            if (currentChip.Contains("187"))
            {
                isEncrypt = false;
            }
            else
            {
                isEncrypt = true;
            }
            //增加OTP芯片或者执行不同的功能
            if (infos_chip[25] == "1")
            {
                // Field 25 equal to "1" marks an OTP chip, so erasing is switched off in the
                // auto-programming defaults.
                isOtp = true;
                isClearRom = false;
            }
            else
            {
                isOtp = false;
            }

            // Created last, once proConfig and the chip state they rely on exist.
            delegateShowConnect = new DelegateShowConnect(ConnectDevice);
            delegateDownloadTiming = new DelegateDownloadTiming(DownloadTimingForDelegate);
        }

        /// <summary>
        /// Stores the controller and the main window, then copies chip flags onto the window.
        /// IsLargeChip is set when info field 0 is above 32768 ("65536" is large, "32768" is not),
        /// Is32Bit when field 15 is "32", and ExtraClear when field 27 is "1". ProProgram and
        /// ProCheckRom choose their path from IsLargeChip and Is32Bit, and SetCurrentChip repeats
        /// this derivation on chip changes.
        /// </summary>
        public void SetController(Controller controller, UserInterface userinterface)
        {
            this.controller = controller;
            this.userinterface = userinterface;

            if (Convert.ToInt32(infos_chip[0]) > 32768)
            {
                userinterface.IsLargeChip = true;
            }
            else 
            {
                userinterface.IsLargeChip = false;
            }
            if (infos_chip[15] == "32")
            {
                userinterface.Is32Bit = true;
            }
            else
            {
                userinterface.Is32Bit = false;
            }
            if (infos_chip[27] == "1")
            {
                userinterface.ExtraClear = true;
            }
            else { userinterface.ExtraClear = false; }
            userinterface.Chip = currentChip;
        }


        /// <summary>
        /// Parses DefAlign as a decimal number and uses 0xFF when it is empty. The download paths
        /// parse DefAlign themselves and send it only when it is not empty.
        /// </summary>
        public void GetHexAlign()
        {
            string align = bufferData.DefAlign;
            if (align == "")
            {
                hexAlign = 0xFF;
            }
            else
            {
                hexAlign = Convert.ToInt32(align);
            }
        }

        /// <summary>
        /// Only the exact text "0x00" gives 0. "0xFF", any other text and an empty value all give
        /// 0xFF. It must run after every bufferData rebuild, as initModel and SetCurrentChip do.
        /// </summary>
        public void SetHexDefaultFillValue()
        {
            string defValue = bufferData.DefaultValue;
            int val = 0;
            if (defValue == "0xFF")
            {
                val = 0xFF;
            }
            else if (defValue == "0x00")
            {
                val = 0x00;
            }
            else
            {
                val = 0xFF;
            }
            hexDefaultValue = val;
        }

        //------------------------------ 刷新界面 ------------------------------
        public void RefreshUIFunc()
        {
            // Refreshes the main window's buttons. SetCurrentChip calls it so the buttons match
            // the new chip flags.
            userinterface.RefreshToUIButton();
        }

        //------------------------------ HEX文件操作 ------------------------------
        public bool LoadHexFile(string loadFileName)
        {
            // Loads a HEX file into the DLL loader and copies its data into hex_fromDll. The fill
            // value and buffer length must be set before HEXLoadFile; the length covers ROM plus
            // EEPROM when the chip has EEPROM. Returns false on a non-Intel-HEX file (with a
            // message), on any other load status, or when the start address is above the end
            // address. A status of -23 from HEXGetInfo only shows a warning, and loading
            // continues.
            hex_path = loadFileName;
            DllCaller.HEXSetHexSate((int)LoadState.LoadConstMark, hexDefaultValue);
            int bufLen = 0;
            if (bufferData.EEPRomExist)
            {
                bufLen = bufferData.ChipRomTotalSize;
            }
            else
            {
                bufLen = bufferData.ChipRomSize;
            }
            DllCaller.HEXSetHexSate((int)LoadState.LoadBufferLen, bufLen);
            if (hex_path.Length < 0)
            {
                return false;
            }
            int iStatus = DllCaller.HEXLoadFile(hex_path);
            if (iStatus == (int)ErrorType.HEX_STAT_NOT_INTEL_HEX)
            {
                controller.DisplayUIInformation("无效的Hex格式");
                return false;
            }
            else if (iStatus != (int)ErrorType.RET_SUCCESS)
            {
                return false;
            }
            int addrEnd = 0;
            int addrStart = 0;
            int align = 0;
            int iFlag = 0;
            int nRet = DllCaller.HEXGetInfo(ref addrStart, ref addrEnd, ref align, ref iFlag);
            if (nRet == -23)
            {
                System.Windows.Forms.MessageBox.Show("HEX文件地址超出芯片范围，保存时文件将被破坏。", "提示");
            }
            if (addrStart > addrEnd)
            {
                return false;
            }
            // Sized at four bytes per unit of the align value from HEXGetInfo; OpenFile divides
            // the length back by four for the grid. For example, align 0x2000 gives 0x8000 bytes.
            hex_fromDll = new byte[align * 4];
            int resultDataLen = 0;
            DllCaller.HEXGetAllData(hex_fromDll, align * 4, ref resultDataLen);
            return true;
        }

        /// <summary>
        /// Opens a HEX file in a new modal editor grid, closing any previous grid first. When the
        /// grid closes, its fill array becomes hexBuf and its reported path becomes readHexPath. On
        /// HR10M it then shows the checksum and opens the config dialog once. Exceptions end in a
        /// message box, and finally clears dialog_shown so the reconnect loop can resume.
        /// </summary>
        public void OpenFile(string fileName)
        {
            try
            {
                controller.DisplayUIInformation("打开文件  " + fileName);
                if (!LoadHexFile(fileName))
                {
                    return;
                }
                if (hex_fromDll.Length <= 0)
                {
                    controller.DisplayUIInformation("Hex文件为空，或格式不正确");
                    return;
                }
                // Clearing both source flags marks the image as file-based, so the program steps
                // use readHexPath directly instead of writing a temporary file.
                dialog_shown = true;
                isReadFromRom = false;
                isFromBuffer = false;
                isCompareWithRom = false;
                isDeleteHex = false;

                int dataArrayLength = hex_fromDll.Length / 4;
                if (dataEditGrid == null)
                {
                    dataEditGrid = new Grid(bufferData, hex_fromDll, dataArrayLength, isReadFromRom, hex_path, isFromBuffer);
                    setConfigTimes++;
                }
                else
                {
                    dataEditGrid.Close();
                    dataEditGrid = null;
                    dataEditGrid = new Grid(bufferData, hex_fromDll, dataArrayLength, isReadFromRom, hex_path, isFromBuffer);
                    setConfigTimes++;
                }
                dataEditGrid.ShowInTaskbar = false;
                dataEditGrid.Owner = userinterface;
                dataEditGrid.SetUser(userinterface);
                dataEditGrid.ShowDialog();
                // Copied only after ShowDialog returns, so edits made in the grid are included.
                hexBuf = new byte[dataEditGrid.GetDataFillArray.Length];
                dataEditGrid.GetDataFillArray.CopyTo(hexBuf, 0);
                readHexPath = dataEditGrid.GetHexFilePath;
                controller.DiaplayCurrentHexFileName("当前Hex: " + readHexPath);

                if (DeviceType == "HR10M")
                {
                    dataEditGrid.CalulateHexDataSum();
                    string sumStr = GetAllDataSum();
                    controller.DisplayCheckSum(sumStr);
                }
                // Creating the grid raised setConfigTimes. On HR10M it is pinned to 1 for the
                // dialog and brought back to 0 afterwards.
                if (DeviceType == "HR10M" && setConfigTimes >= 1)
                {
                    if (setConfigTimes < 1)
                    {
                        return;
                    }
                    if (setConfigTimes >= 1)
                    {
                        setConfigTimes = 1;
                        OpenConfigDialog(false);
                        setConfigTimes--;
                    }                                    
                }
            }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message + "\n" + ex.Source); }
            finally
            {
                dialog_shown = false;
            }
        }

        //校验和计算
        public string GetAllDataSum()
        {
            //4位16进制字节相加
            hexAllDataCheckSum = dataEditGrid.GetHexCheckSum;
            // CalulateHexDataSum must have run first, as every caller does. The grid's HEX sum is
            // added to the config-word sum, and the total keeps its last four hex digits in upper
            // case. For example, 0x1A2B3C gives "1a2b3c", which is trimmed to "2B3C", and 0xAB is
            // padded to "00AB".
            configAllDAtaCheckSum = GetConfigCheckSum();
            allDataCheckSum = hexAllDataCheckSum + configAllDAtaCheckSum;

            //最后4位校验和
            string allCheckNumStr = "";
            try
            {
                allCheckNumStr = Convert.ToString(allDataCheckSum, 16);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("校验和计算出错。", "错误");
            }
            if (allCheckNumStr.Length > 4)
            {
                allCheckNumStr = allCheckNumStr.Substring(allCheckNumStr.Length - 4, 4);
            }
            else if (allCheckNumStr.Length < 4)
            {
                allCheckNumStr = allCheckNumStr.PadLeft(4, '0');
            }
            allCheckNumStr = "校验和: 0x" + allCheckNumStr.ToUpper();
            return allCheckNumStr;

        }

        /// <summary>
        /// Replaces hexBuf with a new copy of the grid's fill array after an editor session, so
        /// later programming uses the edited data.
        /// </summary>
        public void UpdateHex()
        {
            hexBuf = new byte[dataEditGrid.GetDataFillArray.Length];
            dataEditGrid.GetDataFillArray.CopyTo(hexBuf, 0);
        }

        /// <summary>
        /// Opens the editor on the current hexBuf rather than on a file, so isFromBuffer is set and
        /// hex_path is cleared. If the user saves, GetHexFilePath returns that path and programming
        /// uses it; otherwise programming writes hexBuf to the temporary file. On HR10M the
        /// checksum is shown and the config dialog opens once, as in OpenFile.
        /// </summary>
        public void EditHex()
        {
            dialog_shown = true;
            setConfigTimes = 0;
            
            isReadFromRom = false;
            isFromBuffer = true;
            isCompareWithRom = true;
            hex_path = "";
            dataEditGrid = new Grid(bufferData, hexBuf, hexBuf.Length, isReadFromRom, hex_path, isFromBuffer);
            dataEditGrid.ShowInTaskbar = false;
            dataEditGrid.Owner = userinterface;
            setConfigTimes++;
            dataEditGrid.SetUser(userinterface);

            dataEditGrid.ShowDialog();
            readHexPath = dataEditGrid.GetHexFilePath;
            // An empty path means the grid was not saved to a file, so the label names the buffer.
            if (readHexPath == "")
            {
                controller.DiaplayCurrentHexFileName("当前Hex: 缓冲区");
            }
            else
            {
                controller.DiaplayCurrentHexFileName("当前Hex:" + readHexPath);
            }
            UpdateHex();

            if (DeviceType == "HR10M")
            {
                dataEditGrid.CalulateHexDataSum();
                string sumStr = GetAllDataSum();
                controller.DisplayCheckSum(sumStr);
            }

            if (DeviceType == "HR10M")
            {
                if (setConfigTimes < 1)
                {
                    return;
                }
                if (setConfigTimes >= 1)
                {                  
                    setConfigTimes = 1;
                    OpenConfigDialog(false);
                    setConfigTimes--;
                }
            }           
            dialog_shown = false;
        }

        //------------------------------ 配置位对话框 ------------------------------
        //获取配置字信息
        public void GetConfigInfo(ref int addr, ref int checkOff, ref int more)
        {
            // Reads the config-word layout from chip info fields 21 to 23. Field 21 is a hex
            // address with or without a 0x or 0X prefix, and 0x8000 when empty; "0x2007" and
            // "2007" both give 0x2007. Field 22 is the decimal index of the checked word (default
            // 1), and field 23 is the decimal index of an extra word (default 0, meaning none).
            if (infos_chip[21] == "")
            {
                addr = 0x8000;
            }
            else if (infos_chip[21].Contains("0X") || infos_chip[21].Contains("0x"))
            {
                string addrStr = infos_chip[21].Substring(2);
                addr = Convert.ToInt32(addrStr, 16);
            }
            else
            {
                addr = Convert.ToInt32(infos_chip[21], 16);
            }
            if (infos_chip[22] == "")
            {
                checkOff = 1;
            }
            else
            {
                checkOff = Convert.ToInt32(infos_chip[22]);
            }
            if (infos_chip[23] == "")
            {
                more = 0;
            }
            else
            {
                more = Convert.ToInt32(infos_chip[23]);
            }
        }

        /// <summary>
        /// Shows the configuration dialog seeded with configWord, or with the chip default when
        /// that is empty, and stores the edited word back. HR10M uses Config, keeps its ConfigWord
        /// whatever the dialog returns, and refreshes the checksum. Other device types use
        /// Config_ICD and keep the word only on OK. OpenFile and EditHex pass fromWindow false.
        /// </summary>
        public void OpenConfigDialog(bool fromWindow)
        {
            try
            {
                dialog_shown = true;
                int addr = 0, checkOff = 0, more = 0;
                // The address and the two word indexes go to the dialog together with the ROM
                // size.
                GetConfigInfo(ref addr, ref checkOff, ref more);
                if (DeviceType == "HR10M")
                {
                    Config config = new Config(fromWindow, bufferData.ChipRomSize, addr, checkOff, more, this, "");
                    if (configWord == "")
                    {
                        configWord = manage.GetDefaultConfig(currentChip);
                    }
                    config.ShowInTaskbar = false;
                    //设置配置字并显示
                    config.SetChip(currentChip, manage, userinterface, configWord);
                    config.Text = currentChip;
                    config.MoveToCenter();
                    config.ShowDialog();
                    configWord = config.ConfigWord;
                    if (dataEditGrid != null && DeviceType == "HR10M")
                    {
                        dataEditGrid.CalulateHexDataSum();
                        string sumStr = GetAllDataSum();
                        controller.DisplayCheckSum(sumStr);
                    }

                    // Reads FromWindow back from the dialog rather than using the parameter. When
                    // it is false and the chip is small and 16-bit, AskAbout offers to download
                    // the HEX right away.
                    if (config.FromWindow == false)
                    {
                        if ((userinterface.IsLargeChip == false) && (userinterface.Is32Bit == false))
                        {
                            AskAbout ask = new AskAbout();
                            ask.ShowInTaskbar = false;
                            ask.Owner = userinterface;
                            ask.ShowDialog();
                            bool? result = ask.DialogResult;
                            // Only a dialog closed with a true result starts ProDownloadHexData.
                            if (result == true && result != null)
                            {
                                ProDownloadHexData();
                            }
                        }
                    }
                    else
                    {
                        dialog_shown = false;
                        return;
                    }
             
                }
                else
                {
                    Config_ICD config = new Config_ICD(fromWindow, bufferData.ChipRomSize, addr, checkOff, more, this, "");
                    if (configWord == "")
                    {
                        configWord = manage.GetDefaultConfig(currentChip);
                    }
                    config.ShowInTaskbar = false;
                    //设置配置字并显示
                    config.SetChip(currentChip, manage, userinterface, configWord);
                    config.Text = currentChip;
                    config.MoveToCenter();
                    if (config.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        configWord = config.ConfigWord;
                        if (dataEditGrid != null && DeviceType == "HR10M")
                        {
                            dataEditGrid.CalulateHexDataSum();
                            string sumStr = GetAllDataSum();
                            controller.DisplayCheckSum(sumStr);
                        }
                    }                
                }
                dialog_shown = false;
            }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message + "\n" + ex.Source); }
            finally
            {
                dialog_shown = false;
            }
        }

        //------------------------------ 设备连接 ------------------------------

        public void ConnectDevice()
        {
            // Shows ConnectSetting under the proConfig lock, which the polling thread also takes,
            // so this dialog and a background connect do not overlap. After a successful connect
            // it registers the notify callback, queries the work state, downloads chip info and
            // timing, switches HR10M to online programming and sends the chip type, in that order.
            // A cancelled dialog or a failed connect returns early, and any exception shows the
            // open-failure message.
            try
            {
                lock (proConfig)
                {
                    dialog_shown = true;
                    ConnectSetting cs = new ConnectSetting(proConfig, this);
                    cs.ShowInTaskbar = false;
                    cs.Owner = userinterface;
                    cs.ShowDialog();
                    bool? result = cs.DialogResult;
                    if (result == false)
                    {
                        dialog_shown = false;
                        return;
                    }
                    if (cs.connected)
                    {
                        controller.DisplayUIInformation("设备连接成功");
                        controller.DisplayStatusInfo("设备已连接");
                    }
                    else
                    {
                        controller.DisplayUIInformation("打开设备失败");
                        controller.DisplayStatusInfo("设备断开连接");
                        dialog_shown = false;
                        return;
                    }
                }
                GetNotifyCallback();
                int ferSize = 0;
                DllCaller.GetWorkState(firmware_version, out ferSize);
                DownloadChipInfoAndTiming();
                if (DeviceType == "HR10M")
                {
                    DllCaller.HROnlineProgram();
                }
                SelectChipType();
            }
            catch (Exception)
            {
                controller.DisplayUIInformation("打开设备失败");                                
            }
            finally
            {
                dialog_shown = false;
            }
        }                          

        /// <summary>
        /// Closes any open device, then opens the device of proConfig.DeviceType at the given
        /// index. A DLL status of 0 means success.
        /// </summary>
        public bool Connect(int index)
        {
            proConfig.CloseDevice();
            int nRet = DllCaller.OpenDeviceByIdx(proConfig.DeviceType, index);
            if (nRet == 0)
            {
                return true;
            }
            else
            {
                
                return false;
            }
        }

        /// <summary>
        /// Connect step that runs on the polling thread under the proConfig lock. On success it
        /// registers the notify callback and queues DownloadTimingForDelegate on the UI thread with
        /// BeginInvoke, because that step opens a modal Waiting form. On failure it returns without
        /// a message, and the status stays unconnected, so the loop tries again on its next pass.
        /// </summary>
        public void ConnectForThread()
        {
            bool bSuccess = Connect(proConfig.DeviceIndex);
            if (bSuccess)
            {
                controller.DisplayUIInformation("设备连接成功");
                controller.DisplayStatusInfo("设备已连接");
            }
            else
            {                
                return;
            }

            GetNotifyCallback();            

            userinterface.Dispatcher.BeginInvoke(delegateDownloadTiming);
        }

        /// <summary>
        /// UI-thread remainder of a background connect. It runs the same steps ConnectDevice runs
        /// after registering the callback, without the work-state query.
        /// </summary>
        public void DownloadTimingForDelegate()
        {
            DownloadChipInfoAndTiming();
            if (DeviceType == "HR10M")
            {
                DllCaller.HROnlineProgram();
            }
            SelectChipType();
        }

        /// <summary>
        /// 重置信息
        /// </summary>
        public void ResetInfo()
        {
            // Restores per-chip state to defaults: a new buffer and image for currentChip, cleared
            // serial settings, error values and source paths, and default step switches and flags.
            // infos_chip must already hold the new chip's row. SetCurrentChip clears configWord
            // itself and recomputes the chip-dependent switches after calling this.
            bufferData = new BufferData(currentChip, infos_chip);
            hexBuf = new byte[bufferData.GetTotalInitArray.Length];
            bufferData.GetTotalInitArray.CopyTo(hexBuf, 0);
            iErrorState = 0;
            iErrorAddr = 0;
            iErrorData = 0;
            isSetSequenceNum = false;
            iSerialAddr = 0;
            iSerialLength = 0;
            iSerialInitDataStr = "";
            iSerialIncrease = 0;
            iType = 0;
            readHexPath = "";
            hex_path = "";
            isReadFromRom = false;
            isFromBuffer = false;
            isCompareWithRom = false;
            isDeleteHex = false;
            isClearRom = true;
            isCheckRom = true;
            isEncrypt = true;
            isProConfig = false;
            isOtp = false;
            clear_OK = true;
            program_OK = true;
            check_OK = true;
            encrypt_OK = true;
            hexAllDataCheckSum = 0;
            configAllDAtaCheckSum = 0;
            allDataCheckSum = 0;
            // With the grid dropped, the next OpenFile or ROM read creates a new grid instead of
            // closing the old one.
            dataEditGrid = null;
        }

        /// <summary>
        /// Runs ChipSelect and, on a true result, switches the chip. If IsDeviceOpened returns 0
        /// (the device is open), it reloads timing, enables HR10M online programming and sends the
        /// chip type; any non-zero result counts as not connected.
        /// </summary>
        public void SelectChip()
        {
            dialog_shown = true;
            chipselect = new ChipSelect(this);
            chipselect.ShowInTaskbar = false;
            if (chipselect.ShowDialog() == true)
            {
                SetCurrentChip(chipselect.Curchip);
                if (DllCaller.IsDeviceOpened() != 0)
                {
                    controller.DisplayUIInformation("设备未连接");
                }
                else
                {
                    //重新加载程序时序，选择芯片信号
                    DownloadChipInfoAndTiming();
                    if (DeviceType == "HR10M") 
                    { 
                        DllCaller.HROnlineProgram(); 
                    }
                    SelectChipType();
                }
            }
            dialog_shown = false;
        }

        //设置当前芯片,和控件联系在一起,除了模式设置和EEPROM设置
        public void SetCurrentChip(string chip)
        {
            // Switches the whole model to another chip. The order matters: infos_chip must be
            // loaded before ResetInfo rebuilds bufferData from it, and the fill value and step
            // switches must be set after ResetInfo, which resets them. configWord is cleared so
            // the next user gets the new chip's default, and the window labels are reset,
            // including the HR10M checksum.
            currentChip = chip;
            configWord = "";
            infos_chip = manage.GetChipInfo(currentChip);
            proConfig.ChipName = currentChip;
            userinterface.Chip = currentChip;
            if (Convert.ToInt32(infos_chip[0]) > 32768)
            {
                userinterface.IsLargeChip = true;
            }
            else
            {
                userinterface.IsLargeChip = false;
            }
            if (infos_chip[15] == "32")
            {
                userinterface.Is32Bit = true;
            }
            else
            {
                userinterface.Is32Bit = false;
            }
            
            if (infos_chip[27] == "1")
            {
                userinterface.ExtraClear = true;
            }
            else
            {
                userinterface.ExtraClear = false;
            }
            ResetInfo();
            SetHexDefaultFillValue();
            // Reads userinterface.Is32Bit as set just above, so the test matches initModel's check
            // of field 15.
            if (currentChip.Contains("187") || (userinterface.Is32Bit))
            {
                isProConfig = true;
            }
            else
            {
                isProConfig = false;
            }
            if (currentChip.Contains("187"))
            {
                isEncrypt = false;
            }
            else
            {
                isEncrypt = true;
            }
            //增加OTP芯片或者执行不同的功能
            if (infos_chip[25] == "1")
            {
                isOtp = true;
                isClearRom = false;
            }
            else
            {
                isOtp = false;
            }
            RefreshUIFunc();
            controller.DiaplayCurrentHexFileName("当前Hex: None");
            if (DeviceType == "HR10M")
            {
                controller.DisplayCheckSum("校验和:0x0000");
            }
        }

        /// <summary>
        /// Sums bytes of selected words of the config word. Only HR10M reads the layout, so other
        /// device types keep checkOff and more at 0 and sum bytes 0 and 1. The word at index
        /// checkOff adds bytes checkOff*2 and checkOff*2+1, so checkOff 1 adds bytes 2 and 3; a
        /// positive more adds the two bytes of that word as well. An empty configWord is first
        /// replaced by the chip default, and that default is stored.
        /// </summary>
        public long GetConfigCheckSum()
        {
            long retCheckNum = 0;
            int addr = 0, checkOff = 0, more = 0;
            if (DeviceType == "HR10M")
            {
                GetConfigInfo(ref addr, ref checkOff, ref more);
            }
            //配置字为空生成默认配置字
            if (configWord == "")
            {
                configWord = manage.GetDefaultConfig(currentChip);
            }
            string readStr = configWord;

            byte[] config = format.GetByteArray(readStr);
            //Checksum
            //config取两个字
            int checkStrCount = 2;
            int checkPos = checkOff * 2;
            for (int i = 0; i < checkStrCount; i++)
            {
                retCheckNum += config[checkPos];
                checkPos++;
            }
            //More
            if (more > 0)
            {
                int morePos = more * 2;
                for (int i = 0; i < checkStrCount; i++)
                {
                    retCheckNum += config[morePos];
                    morePos++;
                }
            }
            return retCheckNum;
        }

        /// <summary>
        /// Sends the device the chip type, ROM size and RAM size that proConfig reports. It is
        /// called after each timing download.
        /// </summary>
        public void SelectChipType()
        {
            //选择芯片容量等级
            int nRomSize = proConfig.RomSize;
            int nRamSize = proConfig.RamSize;
            int nChipType = proConfig.ChipType;
            DllCaller.SelectChipTypeEx(nChipType, nRomSize, nRamSize);
        }

        //注册消息
        public void GetNotifyCallback()
        {
            // Registers userinterface.OnAsyncDeviceNotifyMsg as the device notify callback, and
            // does nothing before SetController. Keeping the delegate in a field keeps it
            // reachable for the garbage collector while this model lives, which matters if
            // DllCaller hands it to unmanaged code.
            if (userinterface == null)
            {
                return;
            }
            mOnDeviceNotifyMsgDelegate = new DllCaller.Delegate_OnNotifyMsg(userinterface.OnAsyncDeviceNotifyMsg);
            DllCaller.SetNotifyCallback(mOnDeviceNotifyMsgDelegate, (IntPtr)0);
        }

        /// <summary>
        /// Sends the chip info text and the timing file name for currentChip, then blocks on a
        /// modal Waiting form until the download ends; a true DialogResult means success. A
        /// user-stop status returns without a message, and other non-zero statuses report failure.
        /// A non-zero IsDeviceOpened result is treated as no device.
        /// </summary>
        public void DownloadChipInfoAndTiming()
        {
            if (DllCaller.IsDeviceOpened() != 0) { controller.DisplayUIInformation("设备未连接"); return; }
            //使用时序文件
            string strChipInfo = proConfig.GetDownloadChipInfo(currentChip);
            int lenChipInfo = strChipInfo.Length;
            string timingFileName = proConfig.GetTimingFileName(currentChip);
            int lenTimingName = timingFileName.Length;
            int nRet = DllCaller.DownloadChipInfoTextAndTimingFile(strChipInfo, timingFileName);
            if (nRet == 0)
            {
                userinterface.WaitForm = new Waiting("时序下载", true, 0);
                userinterface.WaitForm.ShowInTaskbar = false;
                userinterface.WaitForm.Owner = userinterface;
                userinterface.WaitForm.ShowDialog();
                // Reads the result and clears the WaitForm slot under a lock on the form object;
                // the other device operations follow the same pattern.
                lock (userinterface.WaitForm)
                {
                    bool? result = userinterface.WaitForm.DialogResult;
                    if (result == true && result != null)
                    {
                        controller.DisplayUIInformation("下载时序完成");
                    }
                    else
                    {
                        controller.DisplayUIInformation("下载时序失败");
                    }
                   userinterface.WaitForm = null;
                }

            }
            else
            {
                if(nRet == (int)ErrorType.RET_USER_STOP)
                {
                    return;
                }
                controller.DisplayUIInformation("下载时序失败");
                return;
            }
        }

        //序列号
        public void SetSerialNumber()
        {
            // Shows the serial dialog with the current settings, passing the EEPROM address halved
            // as a word address. On a true result it stores the new settings, strips a 0x or 0X
            // prefix from the start value ("0x0A0B" becomes "0A0B"), and parses that value into
            // both iSerialInitData and iSerialInitDataCopy. A cancelled dialog leaves everything
            // unchanged.
            dialog_shown = true;
            serialNum = new SerialNumber(isSetSequenceNum, iSerialAddr, iSerialLength, iSerialInitDataStr, iSerialIncrease, bufferData.ChipRomSize, bufferData.GetEEPRomSize, bufferData.GetEEPRomRealAddr / 2);
            serialNum.ShowInTaskbar = false;
            serialNum.Owner = userinterface;
            bool? result = serialNum.ShowDialog();
            if (result == true)
            {
                isSetSequenceNum = serialNum.IsSetSerial;
                iSerialAddr = serialNum.SerialtAddr;
                iSerialLength = serialNum.SerialLength;
                iSerialInitDataStr = serialNum.SerialDataStr;                                       //hex字节流
                if (iSerialInitDataStr.Length > 2 && iSerialInitDataStr.Substring(0, 2).ToUpper() == "0X")
                {
                    iSerialInitDataStr = iSerialInitDataStr.Substring(2, iSerialInitDataStr.Length-2);
                }
                iSerialInitData = format.GetByteArray(iSerialInitDataStr);                          //读写字节
                iSerialIncrease = serialNum.SerialIncrease;
                iSerialInitDataCopy = format.GetByteArray(iSerialInitDataStr);                     //读写字节copy
            }
            dialog_shown = false;
        }

        /// <summary>
        /// Adds iSerialIncrease to the serial number as a big-endian multi-byte value; it is called
        /// after each successful serial program. The current value is first copied to
        /// iSerialInitDataCopy for the next verify. A length mismatch between the serial and the
        /// increment only shows a message.
        /// </summary>
        public void SetSerData()
        {
            byte[] serData = iSerialInitData;
            
            // The increment becomes hex text padded to two digits per serial byte and is cut to
            // its last digits when longer. With two serial bytes, increment 0x1F gives "001F", and
            // 0x12345 gives "12345", which is cut to "2345".
            string incStr = Convert.ToString(iSerialIncrease, 16).PadLeft(serData.Length * 2, '0');
            if (incStr.Length > serData.Length * 2)
            {
                incStr = incStr.Substring(incStr.Length - serData.Length * 2, serData.Length * 2);
            }
            byte[] incVal = format.GetByteArray(incStr);
            if (serData.Length != incVal.Length)
            {
                controller.DisplayUIInformation("增量长度出错");
            }
            //执行序列号增加
            iSerialInitData.CopyTo(iSerialInitDataCopy, 0);
            // serData is the same array as iSerialInitData, so each sum is written back in place.
            // For each increment byte, starting from the last, its value is added at position i
            // and any carry moves toward index 0. For example, serial {0x00, 0xFF} plus incVal
            // {0x00, 0x01}: at i=1, 0xFF+1 wraps to 0x00, which is below the old byte, so the
            // carry is 1, and 0x00+1 gives 0x01; at i=0 nothing is added. The result is {0x01,
            // 0x00}.
            for (int i = serData.Length - 1; i >= 0; i--)
            {
                int j = i;
                int carry = incVal[i];
                while (j >= 0)
                {
                    byte data = (byte)(serData[j] + carry); 
                    if (data < serData[j])  
                    {
                        carry = 1;
                    }
                    else
                    {
                        carry = 0;
                    }
                    iSerialInitData[j] = data;
                    j--;
                }
            }
            // Keeps the text form in step, so the next SerialNumber dialog shows the advanced
            // value.
            iSerialInitDataStr = format.ConvertByteArrayToString(iSerialInitData);
        }

        //addr和len为序列号存储在芯片上的地址和序列号长度，len以字节为单位
        public byte[] GetSerialData(int addr, int len)
        {
            // Builds the bytes for len words starting at word address addr. Each even byte takes
            // the next serial byte, and each odd byte keeps hexBuf's byte at that position. For
            // example, addr 0x10 and len 2 give {serial[0], hexBuf[0x21], serial[1],
            // hexBuf[0x23]}. iSerialInitData needs at least len bytes, and hexBuf must cover the
            // range.
            byte[] data = new byte[len * 2];
            int hexPos = addr * 2;
            int serPos = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (i % 2 == 0)
                {
                    data[i] = iSerialInitData[serPos++];
                }
                else
                {
                    hexPos++;
                    data[i] = hexBuf[hexPos];
                    hexPos++;
                }
            }
            return data;
        }

        //------------------------------ 编程相关 ------------------------------
        //编程
        public void ProProgram()
        {
            // Chooses the program path. HR10M with a small 16-bit chip uses ChipProProgram, HR10M
            // with a large or 32-bit chip downloads the HEX through ChipDownloadHex, and other
            // device types use ICDProgram. Each path sets program_OK for AutoProgram.
            if (DeviceType == "HR10M")
            {
                if ((userinterface.IsLargeChip == false) && (userinterface.Is32Bit == false))
                {
                    ChipProProgram();
                }
                else
                {
                    ChipDownloadHex();
                }
            }
            else
            {
                ICDProgram();
            }
            
        }
        //芯片编程
        public void ChipProProgram()
        {
            // Starts programming with HRProProgramEx, which takes no file here. With a serial
            // number set, it sends the serial words first and uses mode 1; after a successful wait
            // the serial number advances for the next chip. On failure, the check-space query
            // separates a failure at a specific address from other error states.
            if (!proConfig.IsDeviceOpen())
            {
                controller.DisplayUIInformation("设备未连接");
                program_OK = false;
                return;
            }
            if (isSetSequenceNum)
            {
                iType = 1;
                // GetSerialData's result replaces the new array. The bytes go through
                // ConverseArray with width 2, are shown as hex in four-character groups, and are
                // then sent at byte address iSerialAddr*2.
                byte[] serData = new byte[iSerialLength * 2];
                serData = GetSerialData(iSerialAddr, iSerialLength);
                byte[] ser = new byte[serData.Length];
                serData.CopyTo(ser, 0);
                ser = format.ConverseArray(ser, 2);
                string serVal = format.ConvertByteArrayToString(ser);
                string[] serStr = format.GetStringArray(serVal, 4);
                string str = "序列号信息:";
                foreach (string s in serStr)
                {
                    str = str + s + "  ";
                }
                controller.DisplayUIInformation(str);
                DllCaller.HRProSerialNumber(iSerialAddr * 2, ser, ser.Length);
            }
            else
            {
                iType = 0;
            }
            
            // A non-zero start status fails at once with a generic message; otherwise the Waiting
            // form decides the result.
            if (DllCaller.HRProProgramEx(iType, out iErrorAddr, out iErrorData) == 0)
            {
                userinterface.WaitForm = new Waiting("编程", false, 20);
                userinterface.WaitForm.ShowInTaskbar = false;
                userinterface.WaitForm.Owner = userinterface;
                userinterface.WaitForm.ShowDialog();
                lock (userinterface.WaitForm)
                {
                    bool? result = userinterface.WaitForm.DialogResult;
                    if (result == true && result != null)
                    {
                        controller.DisplayUIInformation("编程完成");
                        program_OK = true;
                        if (isSetSequenceNum == true)
                        {
                            //执行序列号增加
                            SetSerData();
                        }
                    }
                    else
                    {
                        program_OK = false;
                        // On failure, the error state comes from the check-space query. The
                        // failing address is shown only for PROGRAM_WHILE_CHECKSPACE.
                        DllCaller.HRProGetCheckSpaceData32(out iErrorAddr, out iErrorData, out iErrorState);
                        if (iErrorState == (int)ErrorType.PROGRAM_WHILE_CHECKSPACE)
                        {
                            string errAdd = "0x" + Convert.ToString(iErrorAddr, 16).PadLeft(4, '0');                            
                            string str = "失败地址:" + errAdd;
                            controller.DisplayUIInformation("编程失败  " + str);
                        }
                        else
                        {
                            CheckReturnState("编程", iErrorState);
                        }
                    }
                    userinterface.WaitForm = null;
                }
            }
            else
            {
                program_OK = false;
                controller.DisplayUIInformation("编程失败");
            }
        }

        //获取用于写入FLASH的用户ID和序列号
        public byte[] Get196SerialDataArray(int add, int size)
        {
            // Returns a copy of hexBuf with the next serial number written into the even byte of
            // each word from word address add; odd bytes keep hexBuf's values. size serial bytes
            // are spread over size*2 positions, so add 0x10 and size 2 set bytes 0x20 and 0x22.
            // Returns null when there is no image.
            if (hexBuf == null)
            {
                return null;
            }
            byte[] serHexBuf = new byte[hexBuf.Length];
            hexBuf.CopyTo(serHexBuf, 0);
            int index = add * 2;
            int serIndex = 0;
            for (int i = 0; i < size * 2; i++)
            {
                if (i % 2 == 0)
                {
                    serHexBuf[index] = iSerialInitData[serIndex++];
                }
                index++;
            }
            return serHexBuf;
        }
        //获取为读取验证序列号的用户ID和序列号
        public byte[] GetVerifySerialDataArray(int add, int size)
        {
            // Same layout as Get196SerialDataArray, but the bytes come from iSerialInitDataCopy,
            // the value before SetSerData's last increment. A verify that runs after programming
            // therefore matches what was just written.
            if (hexBuf == null)
            {
                return null;
            }
            byte[] serHexBuf = new byte[hexBuf.Length];
            hexBuf.CopyTo(serHexBuf, 0);
            int index = add * 2;
            int serIndex = 0;
            for (int i = 0; i < size * 2; i++)
            {
                if (i % 2 == 0)
                {
                    serHexBuf[index] = iSerialInitDataCopy[serIndex++];
                }
                index++;
            }
            return serHexBuf;
        }

        /// <summary>
        /// Shows the serial words about to be programmed, formatted as in ChipProProgram, without
        /// sending anything to the device.
        /// </summary>
        public void ShowSerialInfo()
        {
            byte[] serData = new byte[iSerialLength * 2];
            serData = GetSerialData(iSerialAddr, iSerialLength);
            byte[] ser = new byte[serData.Length];
            serData.CopyTo(ser, 0);
            ser = format.ConverseArray(ser, 2);
            string serVal = format.ConvertByteArrayToString(ser);
            string[] serStr = format.GetStringArray(serVal, 4);
            string str = "序列号信息:";
            foreach (string s in serStr)
            {
                str = str + s + "  ";
            }
            controller.DisplayUIInformation(str);
        }


        /// <summary>
        /// Downloads a HEX file for large or 32-bit HR10M chips. The file is chosen in order: with
        /// a serial number, tmphexFile rebuilt from hexBuf with the serial inserted; with a buffer
        /// or ROM image and no saved path, hexBuf written to tmphexFile; otherwise readHexPath. The
        /// EEPROM address and length, alignment, fill value and buffer length are sent before the
        /// download. Afterwards the temporary file is deleted and readHexPath cleared, so the next
        /// run writes the file again.
        /// </summary>
        public void ChipDownloadHex()
        {
            if (!proConfig.IsDeviceOpen())
            {
                controller.DisplayUIInformation("设备未连接");
                program_OK = false;
                return;
            }
            if (isSetSequenceNum)
            {
                byte[] tmpBuffer = Get196SerialDataArray(iSerialAddr, iSerialLength);
                // tmpBuffer is null only when hexBuf is null.
                if (tmpBuffer == null)
                {
                    controller.DisplayUIInformation("找不到Hex文件");
                    program_OK = false;
                    return;
                }
                isDeleteHex = true;
                // This grid is only used to save tmpBuffer as HEX; it is closed right away and
                // never shown.
                dataEditGrid = new Grid(bufferData, tmpBuffer, tmpBuffer.Length, false, tmphexFile, true);
                dataEditGrid.SaveFile(tmphexFile, false);
                dataEditGrid.Close();
                ShowSerialInfo();

            }
            else if (isFromBuffer || isReadFromRom)
            {
                if (readHexPath == "")
                {
                    readHexPath = tmphexFile;
                    isDeleteHex = true;
                    dataEditGrid = new Grid(bufferData, hexBuf, hexBuf.Length, false, readHexPath, true);
                    dataEditGrid.SaveFile(readHexPath, false);
                    dataEditGrid.Close();
                }
                else
                {
                    isDeleteHex = false;
                }
            }
            else { isDeleteHex = false; }
            string filePath = "";
            if (isSetSequenceNum)
            {
                filePath = tmphexFile;
            }
            else
            {
                filePath = readHexPath;
            }
            // Catches an image opened from a file with an empty path, for example before any HEX
            // was loaded.
            if (filePath == null || filePath.Length == 0)
            {
                controller.DisplayUIInformation("找不到Hex文件");
                program_OK = false;
                return;
            }
            byte[] utf = null;
            int buflen = 0;
            if (bufferData.EEPRomExist)
            {
                // With EEPROM, the buffer covers ROM plus EEPROM, and the device is told where the
                // EEPROM data starts and how long it is.
                DllCaller.SetWorkState((int)LoadState.EEpromAddr, bufferData.GetEEPRomRealAddr);
                buflen = bufferData.ChipRomTotalSize;
                DllCaller.SetWorkState((int)LoadState.EEpromLength, bufferData.GetEEPRomSize);
            }
            else
            {
                buflen = bufferData.ChipRomSize;
            }
            string align = bufferData.DefAlign;
            if (align != "")
            {
                hexAlign = Convert.ToInt32(align);
                DllCaller.SetWorkState((int)LoadState.LoadAlign, hexAlign);
            }
            DllCaller.SetWorkState((int)LoadState.LoadConstMark, hexDefaultValue);
            DllCaller.SetWorkState((int)LoadState.LoadBufferLen, buflen);
            // The path is passed as UTF-16 bytes, with its length given in characters.
            utf = System.Text.Encoding.Default.GetBytes(filePath);
            byte[] pPath = System.Text.Encoding.Convert(System.Text.Encoding.Default, System.Text.Encoding.Unicode, utf);
            if (isDeleteHex == true)
            {
                if (isFromBuffer)
                {
                    controller.DiaplayCurrentHexFileName("当前Hex: 缓冲区");
                }
                else if (isReadFromRom)
                {
                    controller.DiaplayCurrentHexFileName("当前Hex: ROM");
                }
            }
            else
            {
                controller.DiaplayCurrentHexFileName("当前Hex: " + readHexPath);
            }
            
            // A non-zero start status goes straight to CheckReturnState without a Waiting form.
            int nRet = DllCaller.DownloadHexByFileW(pPath, filePath.Length);
            if (nRet == 0)
            {
                userinterface.WaitForm = new Waiting("编程", true, 0);
                userinterface.WaitForm.ShowInTaskbar = false;
                userinterface.WaitForm.Owner = userinterface;
                userinterface.WaitForm.ShowDialog();
                lock (userinterface.WaitForm)
                {
                    bool? result = userinterface.WaitForm.DialogResult;
                    if (result == true && result != null)
                    {
                        program_OK = true;
                        if (isSetSequenceNum == true)
                        {
                            //执行序列号增加
                            SetSerData();
                        }
                        controller.DisplayUIInformation("编程完成");
                    }
                    else
                    {
                        program_OK = false;
                        controller.DisplayUIInformation("编程失败");
                    }
                    userinterface.WaitForm = null;
                }
            }
            else
            {   program_OK = false;
                CheckReturnState("编程", nRet);
            }
            // In the serial case readHexPath was not changed, so only the file is deleted.
            if (isDeleteHex == true)
            {
                if (isSetSequenceNum == true)
                {
                    if (File.Exists(tmphexFile))
                    {
                        File.Delete(tmphexFile);
                    }
                }
                else
                {
                    if (File.Exists(tmphexFile))
                    { 
                        File.Delete(tmphexFile);
                    }
                    readHexPath = "";
                }
            }
        }

        /// <summary>
        /// Program path for non-HR10M devices. Chips whose name lacks "187" need the config word
        /// downloaded first and stop when none is set. File choice and cleanup follow
        /// ChipDownloadHex without the serial step. For "187" chips the EEPROM address and length
        /// are sent, but the buffer length stays the ROM size.
        /// </summary>
        public void ICDProgram()
        {
            if (!proConfig.IsDeviceOpen())
            {
                controller.DisplayUIInformation("设备未连接");
                program_OK = false;
                return;
            }
            if (!currentChip.Contains("187"))
            {
                int stat=0;
                if (!DownloadConfig(ref stat))
                {
                    program_OK = false;
                    return;
                }
            }
            if (isFromBuffer || isReadFromRom)
            {
                if (readHexPath == "")
                {
                    readHexPath = tmphexFile;
                    isDeleteHex = true;
                    dataEditGrid = new Grid(bufferData, hexBuf, hexBuf.Length, false, readHexPath, true);
                    dataEditGrid.SaveFile(readHexPath, false);
                    dataEditGrid.Close();
                }
                else
                {
                    isDeleteHex = false;
                }
            }
            else { isDeleteHex = false; }

            string filePath = readHexPath;
            if (filePath == null || filePath.Length == 0)
            {
                controller.DisplayUIInformation("找不到Hex文件");
                program_OK = false;
                return;
            }
            byte[] utf=null;
            int buflen = 0;
            if (currentChip.Contains("187"))
            {

                DllCaller.SetWorkState((int)LoadState.EEpromAddr, bufferData.GetEEPRomRealAddr);
                DllCaller.SetWorkState((int)LoadState.EEpromLength, bufferData.GetEEPRomSize);
                buflen = bufferData.ChipRomSize;
            }
            else if (bufferData.EEPRomExist)
            {
                buflen = bufferData.ChipRomTotalSize;
            }
            else
            {
                buflen = bufferData.ChipRomSize;
            }
            string align = bufferData.DefAlign;
            if (align != "")
            {
                hexAlign = Convert.ToInt32(align);
                DllCaller.SetWorkState((int)LoadState.LoadAlign, hexAlign);
            }
            DllCaller.SetWorkState((int)LoadState.LoadConstMark, hexDefaultValue);
            DllCaller.SetWorkState((int)LoadState.LoadBufferLen, buflen);
            utf = System.Text.Encoding.Default.GetBytes(filePath);
            byte[] pPath = System.Text.Encoding.Convert(System.Text.Encoding.Default, System.Text.Encoding.Unicode, utf);
            if (isDeleteHex == true)
            {
                if (isFromBuffer)
                {
                    controller.DiaplayCurrentHexFileName("当前Hex: 缓冲区");
                }
                else if (isReadFromRom)
                {
                    controller.DiaplayCurrentHexFileName("当前Hex: ROM");
                }
            }
            else
            {
                controller.DiaplayCurrentHexFileName("当前Hex: " + readHexPath);
            }

            int nRet = DllCaller.HRDProDownloadHexW(pPath, filePath.Length);
            if (nRet == 0)
            {
                userinterface.WaitForm = new Waiting("编程", true, 0);
                userinterface.WaitForm.ShowInTaskbar = false;
                // The Waiting form is made topmost here instead of being owned by the main window.
                userinterface.WaitForm.Topmost=true;
                userinterface.WaitForm.ShowDialog();
                lock (userinterface.WaitForm)
                {
                    bool? result = userinterface.WaitForm.DialogResult;
                    if (result == true && result != null)
                    {
                        program_OK = true;
                        controller.DisplayUIInformation("编程完成");
                    }
                    else
                    {
                        program_OK = false;
                        controller.DisplayUIInformation("编程失败");
                    }
                    userinterface.WaitForm = null;
                }
            }
            else
            {
                program_OK = false;
                CheckReturnState("编程", nRet);
            }
            if (isDeleteHex == true)
            {
                if (isSetSequenceNum == true)
                {
                    if (File.Exists(tmphexFile))
                    {
                        File.Delete(tmphexFile);
                    }
                }
                else
                {
                    if (File.Exists(tmphexFile))
                    {
                        File.Delete(tmphexFile);
                    }
                    readHexPath = "";
                }
            }
        }
        
        /// <summary>
        /// Downloads the current image as the user program through HRDProDownloadHex, which takes
        /// the path string directly. The HR10M config dialog calls it after the user agrees. The
        /// file choice follows the program paths, and tempPath keeps the path so the temporary file
        /// can still be deleted at the end.
        /// </summary>
        public void ProDownloadHexData()
        {
            if (DllCaller.IsDeviceOpened() != 0)
            { controller.DisplayUIInformation("设备未连接"); return; }

            if ((isFromBuffer == true) || isReadFromRom == true)
            {
                if (readHexPath == "")
                {
                    readHexPath = tmphexFile;
                    isDeleteHex = true;
                    dataEditGrid = new Grid(bufferData, hexBuf, hexBuf.Length, false, readHexPath, true);
                    dataEditGrid.SaveFile(readHexPath, false);
                    dataEditGrid.Close();
                }
                else
                {
                    isDeleteHex = false;
                }
            }
            else { isDeleteHex = false; }

            if (readHexPath == "" || readHexPath.Length == 0 || readHexPath == null)
            {
                controller.DisplayUIInformation("找不到Hex文件"); return;
            }
            int buflen = 0;
            if (bufferData.EEPRomExist)
            {
                DllCaller.SetWorkState((int)LoadState.EEpromAddr, bufferData.GetEEPRomRealAddr);
                buflen = bufferData.ChipRomTotalSize;
                DllCaller.SetWorkState((int)LoadState.EEpromLength, bufferData.GetEEPRomSize);
            }
            else
            {
                buflen = bufferData.ChipRomSize;
            }
            string align = bufferData.DefAlign;
            if (align != "")
            {
                hexAlign = Convert.ToInt32(align);
                DllCaller.SetWorkState((int)LoadState.LoadAlign, hexAlign);
            }
            DllCaller.SetWorkState((int)LoadState.LoadConstMark, hexDefaultValue);
            DllCaller.SetWorkState((int)LoadState.LoadBufferLen, buflen);
            string tempPath = readHexPath;
            int nRet = DllCaller.HRDProDownloadHex(tempPath);
            if (nRet == 0)
            {
                userinterface.WaitForm = new Waiting("用户程序下载", true, 0);
                userinterface.WaitForm.ShowInTaskbar = false;
                userinterface.WaitForm.Owner = userinterface;
                if (isDeleteHex == true)
                {
                    if (isFromBuffer)
                    {
                        controller.DiaplayCurrentHexFileName("当前Hex: 缓冲区");
                    }
                    else if (isReadFromRom)
                    {
                        controller.DiaplayCurrentHexFileName("当前Hex: ROM");
                    }
                }
                else
                {
                    controller.DiaplayCurrentHexFileName("当前Hex: " + readHexPath);
                }
                userinterface.WaitForm.ShowDialog();
                lock (userinterface.WaitForm)
                {
                    bool? result = userinterface.WaitForm.DialogResult;
                    if (result == true && result != null)
                    {
                        controller.DisplayUIInformation("用户程序下载完成");
                    }
                    else
                    {
                        controller.DisplayUIInformation("用户程序下载失败");
                    }
                    userinterface.WaitForm = null;
                }


            }
            else
            {
                CheckReturnState("用户程序下载", nRet);
            }
            if (isDeleteHex == true)
            {
                if (File.Exists(tempPath))
                { 
                    File.Delete(tempPath);
                }
                readHexPath = "";
            }
        }

        //清除所有
        public void ClearAll()
        {
            // Erases the whole chip and sets clear_OK, which AutoProgram checks before
            // programming. No Waiting form is shown for this step.
            if (!proConfig.IsDeviceOpen())
            {
                controller.DisplayUIInformation("设备未连接");
                clear_OK = false;
                return;
            }
            int nRet = DllCaller.HRDProClearAll();
            if (nRet == 0)
            {
                clear_OK = true;
                controller.DisplayUIInformation("擦除完成");
            }
            else
            {
                clear_OK = false;
                CheckReturnState("擦除", nRet);
            }

        }

        //清除指定区
        public void ClearArea(int index)
        {
            // Erases one numbered area, and the index appears in the messages. It does not change
            // clear_OK.
            if (!proConfig.IsDeviceOpen())
            {
                controller.DisplayUIInformation("设备未连接");
                return;
            }
            int nRet = DllCaller.HRDProClearArea(index);
            if (nRet == 0)
            {
                controller.DisplayUIInformation("擦除" + index.ToString() + "区完成");
            }
            else
            {
                CheckReturnState("擦除" + index.ToString() + "区", nRet);
            }
        }

        //查空
        public void ProCheckSpace()
        {
            // Starts a blank check, waits on a Waiting form, then queries the result instead of
            // reading the form's DialogResult. HR10M succeeds only with state RET_CHECKSPACE_SUC
            // and address -1, and reports address and data on CHECKSPACE_ERR. Other devices check
            // a status code first and take address -1 as blank. Values are shown as hex padded to
            // four digits, so 0x1F3 appears as "0x01F3".
            if (!proConfig.IsDeviceOpen())
            {
                controller.DisplayUIInformation("设备未连接");
                return;
            }
            int nRet = DllCaller.HRProCheckSpaceEx32();
            if (nRet == 0)
            {
                userinterface.WaitForm = new Waiting("查空", false, 5);
                userinterface.WaitForm.ShowInTaskbar = false;
                userinterface.WaitForm.Owner = userinterface;
                userinterface.WaitForm.ShowDialog();
                lock (userinterface.WaitForm)
                {
                    if (DeviceType == "HR10M")
                    {
                        DllCaller.HRProGetCheckSpaceData32(out iErrorAddr, out iErrorData, out iErrorState);
                        if (iErrorState == (int)ErrorType.RET_CHECKSPACE_SUC && iErrorAddr == -1)
                        {
                            controller.DisplayUIInformation("查空成功");
                        }
                        else if (iErrorState == (int)ErrorType.CHECKSPACE_ERR)
                        {
                            string errAdd = "0x" + Convert.ToString(iErrorAddr, 16).PadLeft(4, '0');
                            string errData = "0x" + Convert.ToString(iErrorData, 16).PadLeft(4, '0');
                            string str = "错误地址:" + errAdd + ", 芯片数据:" + errData;
                            controller.DisplayUIInformation("查空错误." + str);
                        }
                        else
                        {
                            CheckReturnState("查空", iErrorState);
                        }
                    }
                    else
                    {
                        int nRetTmp = DllCaller.HRDProGetCheckSpaceData(out iErrorAddr, out iErrorData);
                        if (nRetTmp == 0)
                        {
                            if (iErrorAddr == -1)
                            {
                                controller.DisplayUIInformation("查空成功");
                            }
                            else
                            {
                                string errAdd = "0x" + Convert.ToString(iErrorAddr, 16).PadLeft(4, '0');
                                string errData = "0x" + Convert.ToString(iErrorData, 16).PadLeft(4, '0');
                                string str = "错误地址:" + errAdd + ", 芯片数据:" + errData;
                                controller.DisplayUIInformation("查空错误." + str);
                            }
                        }
                        else
                        {
                            CheckReturnState("查空", nRetTmp);
                        }
                    }
                    userinterface.WaitForm = null;
                }
            }
            else
            {
                CheckReturnState("查空", nRet);
            }
        }

        //读取Rom
        public void ProReadRom()
        {
            // Reads the chip back; a chip with EEPROM reads both regions in one call.
            if (!proConfig.IsDeviceOpen())
            {
                controller.DisplayUIInformation("设备未连接");
                return;
            }
            if (bufferData.EEPRomExist)
            {
                ProReadAllRom();
            }
            else
            {
                ProReadHexData();
            }
        }
        /// <summary>
        /// 支持EEPROM的芯片读取rom
        /// </summary>
        public void ProReadAllRom()
        {
            // Reads ROM and EEPROM as two blocks, each a start and size pair: ROM from 0 for
            // ChipRomSize, and EEPROM from half its real address for its size. After the wait, the
            // DLL's image is fetched with the chip's default fill and mark values and shown in a
            // new editor grid. The grid's data then becomes hexBuf with isReadFromRom set, so the
            // program and verify steps write it to a temporary file.
            int startAddr = 0; 
            int size = bufferData.ChipRomSize;
            int eepRomStart = bufferData.GetEEPRomRealAddr / 2;
            int eepRomSize = bufferData.GetEEPRomSize;

            int[] arry = { startAddr, size, eepRomStart, eepRomSize };
            int nRet = DllCaller.HRDProReadRomBlock(arry, 2);

            if (nRet == 0)
            {
                userinterface.WaitForm = new Waiting("读取Rom", true, 0);
                userinterface.WaitForm.ShowInTaskbar = false;
                userinterface.WaitForm.Owner = userinterface;
                userinterface.WaitForm.ShowDialog();
                lock (userinterface.WaitForm)
                {
                    // Only a false result returns early; a null result is treated as done.
                    bool? result = userinterface.WaitForm.DialogResult;
                    if (result == false)
                    {
                        controller.DisplayUIInformation("读取Rom失败");
                        return;
                    }
                    else
                    {
                        controller.DisplayUIInformation("读取Rom完成");
                    }
                    userinterface.WaitForm = null;
                }
            }
            else
            {
                CheckReturnState("读取Rom", nRet);
                return;
            }

            // The variables are named the other way round from ProReadHexData, but the positions
            // match. The test returns when the first reported value exceeds the second, which is
            // the same condition used there.
            int nEndAdd = 0, nStartAdd = 0, nAlign = 0;
            int iFlag = 0;
            DllCaller.HRDProGetHexInfo(ref nEndAdd, ref nStartAdd, ref nAlign, ref iFlag);
            if (nEndAdd > nStartAdd)
            {
                return;
            }
            hex_fromDll = new byte[nAlign * 4];
            int iResultLen = 0;
            int backVal = bufferData.DefaultMarkInt;
            int FFVal = bufferData.DefaultValueInt;
            DllCaller.HRDProGetHexAllDataEx(hex_fromDll, nAlign * 4, ref iResultLen, FFVal, backVal);
            isReadFromRom = true;
            isFromBuffer = false;
            isCompareWithRom = true;
            hex_path = "";
            if (dataEditGrid == null)
            {
                dataEditGrid = new Grid(bufferData, hex_fromDll, iResultLen, isReadFromRom, hex_path, isFromBuffer);
            }
            else
            {
                dataEditGrid.Close();
                dataEditGrid = null;
                dataEditGrid = new Grid(bufferData, hex_fromDll, iResultLen, isReadFromRom, hex_path, isFromBuffer);
            }
            dataEditGrid.ShowInTaskbar = false;
            dataEditGrid.Owner = userinterface;
            dataEditGrid.SetUser(userinterface);
            dataEditGrid.ShowDialog();
            if (DeviceType == "HR10M")
            {
                dataEditGrid.CalulateHexDataSum();
                string sumStr = GetAllDataSum();
                controller.DisplayCheckSum(sumStr);
            }
            readHexPath = dataEditGrid.GetHexFilePath;
            if (readHexPath == "")
            {
                controller.DiaplayCurrentHexFileName("当前Hex: ROM");
            }
            else
            {
                controller.DiaplayCurrentHexFileName("当前Hex:" + readHexPath);
            }
            UpdateHex();
        }

        /// <summary>
        /// ROM-only version of ProReadAllRom. It reads ChipRomSize from address 0, then builds the
        /// grid and hexBuf the same way.
        /// </summary>
        public void ProReadHexData()
        {
            int size = bufferData.ChipRomSize;
            int nRet = DllCaller.HRDProReadRom(0, size, 0);
            if (nRet == 0)
            {
                userinterface.WaitForm = new Waiting("读取Rom", true, 0);
                userinterface.WaitForm.ShowInTaskbar = false;
                userinterface.WaitForm.Owner = userinterface;
                userinterface.WaitForm.ShowDialog();
                lock (userinterface.WaitForm)
                {
                    bool? result = userinterface.WaitForm.DialogResult;
                    if (result == false)
                    {
                        controller.DisplayUIInformation("读取Rom失败");
                        return;
                    }
                    else
                    {
                        controller.DisplayUIInformation("读取Rom完成");
                    }
                    userinterface.WaitForm = null;
                }
            }
            else
            {
                CheckReturnState("读取Rom", nRet);
                return;
            }

            int nEndAdd = 0, nStartAdd = 0, nAlign = 0;
            int iFlag = 0;
            DllCaller.HRDProGetHexInfo(ref nStartAdd, ref nEndAdd, ref nAlign, ref iFlag);
            if (nStartAdd > nEndAdd)
            {
                return;
            }
            hex_fromDll = new byte[nAlign * 4];
            int iResultLen = 0;
            int backVal = bufferData.DefaultMarkInt;
            int FFVal = bufferData.DefaultValueInt;
            DllCaller.HRDProGetHexAllDataEx(hex_fromDll, nAlign * 4, ref iResultLen, FFVal, backVal);
            isReadFromRom = true;
            isFromBuffer = false;
            isCompareWithRom = true;
            hex_path = "";
            if (dataEditGrid == null)
            {
                dataEditGrid = new Grid(bufferData, hex_fromDll, iResultLen, isReadFromRom, hex_path, isFromBuffer);
            }
            else
            {
                dataEditGrid.Close();
                dataEditGrid = null;
                dataEditGrid = new Grid(bufferData, hex_fromDll, iResultLen, isReadFromRom, hex_path, isFromBuffer);
            }
            dataEditGrid.ShowInTaskbar = false;
            dataEditGrid.Owner = userinterface;
            dataEditGrid.SetUser(userinterface);
            dataEditGrid.ShowDialog();
            if (DeviceType == "HR10M")
            {
                dataEditGrid.CalulateHexDataSum();
                string sumStr = GetAllDataSum();
                controller.DisplayCheckSum(sumStr);
            }
            readHexPath = dataEditGrid.GetHexFilePath;
            if (readHexPath == "")
            {
                controller.DiaplayCurrentHexFileName("当前Hex: ROM");
            }
            else
            {
                controller.DiaplayCurrentHexFileName("当前Hex:" + readHexPath);
            }
            UpdateHex();
        }

        //校验Rom
        public void ProCheckRom()
        {
            // Verifies the chip and sets check_OK for AutoProgram. Small 16-bit HR10M chips
            // compare on the device using the iType left by the last ChipProProgram. Large or
            // 32-bit HR10M chips use ProCheckRomEx, and other devices use ICDVerify.
            if (!proConfig.IsDeviceOpen())
            {
                controller.DisplayUIInformation("设备未连接");
                check_OK = false;
                return;
            }
            if (DeviceType == "HR10M")
            {
                if ((userinterface.IsLargeChip == false) && (userinterface.Is32Bit == false))
                {                
                    int nRet = DllCaller.HRProCheckRomEx(iType);
                    if (nRet == 0)
                    {
                        userinterface.WaitForm = new Waiting("校验", false, 10);
                        userinterface.WaitForm.ShowInTaskbar = false;
                        userinterface.WaitForm.Owner = userinterface;
                        userinterface.WaitForm.ShowDialog();
                        lock (userinterface.WaitForm)
                        {
                            DllCaller.HRProGetCheckSpaceData32(out iErrorAddr, out iErrorData, out iErrorState);
                            if (iErrorState == (int)ErrorType.RET_CHECKSPACE_SUC && iErrorAddr == -1)
                            {
                                check_OK = true;
                                controller.DisplayUIInformation("校验成功");
                            }
                            else
                            {
                                // State 131115 gets the message with the failing address and chip
                                // data. An address at or above the EEPROM's real address is
                                // labelled as EEPROM.
                                if (iErrorState == 131115)
                                {
                                    check_OK = false;
                                    string errAdd = "";
                                    string errData = "";
                                    string str;
                                    if (bufferData.EEPRomExist)
                                    {
                                        if (iErrorAddr >= bufferData.GetEEPRomRealAddr)
                                        {
                                            str = "EEPROM地址: ";
                                        }
                                        else
                                        {
                                            str = "错误地址:";
                                        }
                                    }
                                    else
                                    {
                                        str = "错误地址:";
                                    }
                                    errAdd = "0x" + Convert.ToString(iErrorAddr, 16).PadLeft(4, '0');
                                    errData = "0x" + Convert.ToString(iErrorData, 16).PadLeft(4, '0');
                                    str = str + errAdd + ", 芯片数据:" + errData;
                                    controller.DisplayUIInformation("校验错误  " + str);
                                    return;
                                }
                                else
                                {
                                    check_OK = false;
                                    CheckReturnState("校验", iErrorState);
                                }
                            }

                            userinterface.WaitForm = null;
                        }
                    }
                    else
                    {
                        check_OK = false;
                        CheckReturnState("校验", nRet);
                        return;
                    }
                }
                else
                {
                    ProCheckRomEx();
                }               
            }
            else
            {
                ICDVerify();
            }
            
        }

        #region 新的校验
        /// <summary>
        /// Verifies by loading a HEX into the DLL and reading the ROM against it. The file is
        /// tmphexFile with the pre-increment serial number when one is set, readHexPath for a
        /// file-based image, or tmphexFile written from hexBuf when isCompareWithRom is set. Only
        /// the ROM size is compared, and any exception counts as a failed verify.
        /// </summary>
        public void ProCheckRomEx()
        {
            try
            {
                int defaultValueToRead = bufferData.DefaultMarkInt;
                int defaultValueToStore = bufferData.DefaultValueInt;
                if (isSetSequenceNum)
                {
                    byte[] tmpBuffer = GetVerifySerialDataArray(iSerialAddr, iSerialLength);
                    if (tmpBuffer == null)
                    {
                        controller.DisplayUIInformation("找不到Hex文件");
                        check_OK = false;
                        return;
                    }
                    dataEditGrid = new Grid(bufferData, tmpBuffer, tmpBuffer.Length, false, tmphexFile, true);
                    dataEditGrid.SaveFile(tmphexFile, false);
                    dataEditGrid.Close();
                }
                else if (!isCompareWithRom)
                {
                    if (readHexPath == "")
                    {
                        controller.DisplayUIInformation("找不到Hex文件");
                        check_OK = false;
                        return;
                    }
                }
                else
                {
                    readHexPath = tmphexFile;
                    dataEditGrid = new Grid(bufferData, hexBuf, hexBuf.Length, false, readHexPath, true);
                    dataEditGrid.SaveFile(readHexPath, false);
                    dataEditGrid.Close();
                }

                string fileName = "";
                if (isSetSequenceNum == true)
                {
                    fileName = tmphexFile;
                }
                else
                {
                    fileName = readHexPath;
                }
                byte[] tmpFileName = Encoding.Default.GetBytes(fileName);
                byte[] tmpFilename = Encoding.Convert(Encoding.Default, Encoding.Unicode, tmpFileName);
                DllCaller.HRDProLoadHexFileW(tmpFilename, fileName.Length);
                int nRet = DllCaller.HRDProReadCheckRom(0, bufferData.ChipRomSize, 0, defaultValueToStore, defaultValueToRead);

                if (nRet == 0)
                {
                    userinterface.WaitForm = new Waiting("校验", true, 0);
                    userinterface.WaitForm.ShowInTaskbar = false;
                    userinterface.WaitForm.Owner = userinterface;
                    userinterface.WaitForm.ShowDialog();
                    lock (userinterface.WaitForm)
                    {
                        DllCaller.HRProGetCheckSpaceData32(out iErrorAddr, out iErrorData, out iErrorState);
                        // Address -1 means no mismatch; any other address is a failure whatever
                        // the state value.
                        if (iErrorAddr != -1)
                        {
                            check_OK = false;
                            string errAdd = "";
                            string errData = "";
                            string str = "";
                            if (bufferData.EEPRomExist)
                            {
                                // EEPROM addresses are shown relative to the region's start. With
                                // a real address of 0x4200 the word base is 0x2100, so a failure
                                // at 0x2105 is shown as EEPROM address 0x0005.
                                if (iErrorAddr >= bufferData.GetEEPRomRealAddr / 2)
                                {
                                    iErrorAddr -= bufferData.GetEEPRomRealAddr / 2;
                                    str = "EEPROM地址: ";
                                }
                            }

                            errAdd = "0x" + Convert.ToString(iErrorAddr, 16).PadLeft(4, '0');
                            errData = "0x" + Convert.ToString(iErrorData, 16).PadLeft(4, '0');
                            str = str + "错误地址:" + errAdd + ", 芯片数据:" + errData;
                            controller.DisplayUIInformation("校验错误  " + str);
                        }
                        else
                        {
                            check_OK = true;
                            controller.DisplayUIInformation("校验成功");
                        }

                        userinterface.WaitForm = null;
                    }
                }
                else
                {
                    check_OK = false;
                    CheckReturnState("校验", nRet);
                }
                // After a serial verify only the temporary file is removed. After a compare with
                // hexBuf, readHexPath pointed at that file and is cleared too.
                if (isSetSequenceNum == true)
                {
                    if (File.Exists(tmphexFile))
                    { File.Delete(tmphexFile); }
                }
                else if (isCompareWithRom == true)
                {
                    if (File.Exists(readHexPath))
                    {
                        File.Delete(readHexPath);
                    }
                    readHexPath = "";
                }
            }
            catch (Exception)
            { 
                check_OK = false;
                controller.DisplayUIInformation("校验失败");
                    
            }
        }

        /// <summary>
        /// Verify path for non-HR10M devices. It chooses the file like ProCheckRomEx, without the
        /// serial case. It checks the Waiting form's DialogResult first, then fetches the mismatch
        /// address with HRDProGetCheckSpaceData, whose non-zero status goes to CheckReturnState.
        /// </summary>
        public void ICDVerify()
        {
            try
            {
                int defaultValueToRead = bufferData.DefaultMarkInt;
                int defaultValueToStore = bufferData.DefaultValueInt;
                
                    if (!isCompareWithRom)
                    {
                        if (readHexPath == "")
                        {
                            controller.DisplayUIInformation("找不到Hex文件");
                            check_OK = false;
                            return;
                        }
                    }
                    else
                    {
                        // readHexPath is pointed at the temporary file and cleared again at the
                        // end, so a later program step writes a fresh copy.
                        readHexPath = tmphexFile;
                        dataEditGrid = new Grid(bufferData, hexBuf, hexBuf.Length, false, readHexPath, true);
                        dataEditGrid.SaveFile(readHexPath, false);
                        dataEditGrid.Close();
                    }

                    string fileName = readHexPath;
                    byte[] tmpFileName = Encoding.Default.GetBytes(fileName);
                    byte[] tmpFilename = Encoding.Convert(Encoding.Default, Encoding.Unicode, tmpFileName);
                    DllCaller.HRDProLoadHexFileW(tmpFilename, fileName.Length);
                    int nRet = DllCaller.HRDProReadCheckRom(0, bufferData.ChipRomSize, 0, defaultValueToStore, defaultValueToRead);

                    if (nRet == 0)
                    {
                        userinterface.WaitForm = new Waiting("校验", true, 0);
                        userinterface.WaitForm.ShowInTaskbar = false;
                        userinterface.WaitForm.Topmost = true;
                        userinterface.WaitForm.ShowDialog();
                        lock (userinterface.WaitForm)
                        {
                            bool? result = userinterface.WaitForm.DialogResult;
                            if (result == true && result != null)
                            {
                                int nRetTmp = DllCaller.HRDProGetCheckSpaceData(out iErrorAddr, out iErrorData);
                                if (nRetTmp == 0)
                                {
                                    if (iErrorAddr != -1)
                                    {
                                        check_OK = false;
                                        string errAdd = "";
                                        string errData = "";
                                        string str = "";
                                        if (bufferData.EEPRomExist)
                                        {
                                            if (iErrorAddr >= bufferData.GetEEPRomRealAddr / 2)
                                            {
                                                iErrorAddr -= bufferData.GetEEPRomRealAddr / 2;
                                                str = "EEPROM地址: ";
                                            }
                                        }

                                        errAdd = "0x" + Convert.ToString(iErrorAddr, 16).PadLeft(4, '0');
                                        errData = "0x" + Convert.ToString(iErrorData, 16).PadLeft(4, '0');
                                        str = str + "错误地址:" + errAdd + ", 芯片数据:" + errData;
                                        controller.DisplayUIInformation("校验错误:" + str);
                                    }
                                    else
                                    {
                                        check_OK = true;
                                        controller.DisplayUIInformation("校验成功");
                                    }
                                }
                                else
                                {
                                    check_OK = false;
                                    CheckReturnState("校验", nRetTmp);
                                }
                                
                            
                            }
                            else
                            {
                                check_OK = false;
                                controller.DisplayUIInformation("校验失败");
                            }
                            userinterface.WaitForm = null;
                        }
                    }
                    else
                    {
                        check_OK = false;
                        CheckReturnState("校验", nRet);
                    }
                    if (isCompareWithRom == true)
                    {
                        if (File.Exists(readHexPath)) 
                        { 
                            File.Delete(readHexPath); 
                        }
                        readHexPath = "";
                    }
                }
                catch (Exception)
                {
                    check_OK = false;
                    controller.DisplayUIInformation("校验失败");

                }
        }
        #endregion


        //芯片配置字编程
        public bool ProConfigProgram()
        {
            // Programs the configuration word and sets config_pro_OK. HR10M uses
            // HRProConfigProgram and shows the failing address on PROGRAM_CFGWORD_FAIL. Other
            // devices send the word as text with DownloadConfig, then program it with
            // HRDProDownloadConfig, and report through userinterface.UpdateToUI. A missing word
            // stops the step with a message.
            if (!proConfig.IsDeviceOpen())
            {
                controller.DisplayUIInformation("设备未连接");
                config_pro_OK = false;
                return false;
            }
            if (DeviceType == "HR10M")
            {
                int iErrorTmp = 0;
                int nRet = DllCaller.HRProConfigProgram(ref iErrorTmp);
                if (nRet == 0)
                {
                    controller.DisplayUIInformation("配置字编程成功");
                    config_pro_OK = true;
                    return true;
                }
                else if (nRet == (int)ErrorType.PROGRAM_CFGWORD_FAIL)
                {
                    string errAdd = "0x" + Convert.ToString(iErrorTmp, 16).PadLeft(4, '0');
                    string str = "失败地址:" + errAdd;
                    controller.DisplayUIInformation("配置字编程失败  " + str);
                    config_pro_OK = false;
                    return false;
                }
                else
                {
                    CheckReturnState("配置字编程", nRet);
                    config_pro_OK = false;
                    return false;
                }
            }
            else
            {
                if (configWord == "")
                {
                    userinterface.UpdateToUI("未设置配置字");
                    config_pro_OK = false;
                    return false;
                }
                int stat = 0;
                bool bRet = DownloadConfig(ref stat);
                if (bRet)
                {
                    int nRet = DllCaller.HRDProDownloadConfig();
                    if (nRet == 0)
                    {
                        userinterface.UpdateToUI("配置字编程成功");
                        config_pro_OK = true;
                        return true;
                    }
                    else
                    {
                        CheckReturnState("配置字编程", nRet);
                        config_pro_OK = false;
                        return false;
                    }
                }
                else
                {
                    // stat holds the DownloadConfig status, which is -1 when no word was set.
                    CheckReturnState("配置字编程", stat);
                    config_pro_OK = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends configWord as UTF-16 bytes with its length in characters. stat receives the DLL
        /// status, or -1 when the word is empty, and the method returns true only for status 0.
        /// </summary>
        public bool DownloadConfig(ref int stat)
        {
            if (configWord == "")
            {
                userinterface.UpdateToUI("未设置配置字");
                stat = -1;
                return false;
            }
            byte[] utf = System.Text.Encoding.Default.GetBytes(configWord);
            byte[] pWord = System.Text.Encoding.Convert(System.Text.Encoding.Default, System.Text.Encoding.Unicode, utf);
            stat = DllCaller.DownloadCfgByTextW(pWord, configWord.Length);
            if (stat == 0)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        //芯片加密
        public void EncryptChip()
        {
            // Runs the encrypt command and sets encrypt_OK. This is the last step of AutoProgram.
            if (!proConfig.IsDeviceOpen())
            {
                controller.DisplayUIInformation("设备未连接");
                encrypt_OK = false;
                return;
            }
            int nRet = DllCaller.HRDProEncrypt();
            if (nRet == 0)
            {
                encrypt_OK = true;
                controller.DisplayUIInformation("加密成功");
            }
            else
            {
                encrypt_OK = false;
                CheckReturnState("加密", nRet);
            }

        }

        /// <summary>
        /// Lets the user choose which auto-programming steps run. The dialog starts from the
        /// current switches; on a true result its four selections replace them, and a cancelled
        /// dialog keeps the old ones.
        /// </summary>
        public void AutoProConfig()
        {
            dialog_shown = true;
            bool chipOtpEnable = true;
            bool chipOtpConfigEnable = true;
            bool is32Bit = false;
            if (isOtp)
            {
                chipOtpEnable = false;
            }
            if (currentChip.Contains("187") || userinterface.Is32Bit == true)
            {
                is32Bit = true;
            }
            if (currentChip.Contains("187"))
            {
                chipOtpConfigEnable = false;
            }
            AutoProgramConfig config = new AutoProgramConfig(isClearRom, isCheckRom, isEncrypt, isProConfig, currentChip, isOtp);
            if (config.ShowDialog() == true)
            {
                isClearRom = config.IsClearRomSelected;
                isCheckRom = config.IsCheckRomSelected;
                isEncrypt = config.IsEncryptSelecteted;
                isProConfig = config.IsProConfigSelected;
            }
            dialog_shown = false;
            return;
        }

        //自动编程
        public void AutoProgram()
        {

            // Runs erase, program, verify, config and encrypt in that order, and stops at the
            // first step whose flag is false. A step that is switched off sets its flag to true so
            // the chain continues, and OTP chips skip erasing here. Each step method shows its own
            // messages, and encryption is last.
            if (!proConfig.IsDeviceOpen())
            {
                controller.DisplayUIInformation("设备未连接");
                return;
            }
            //清除
            if (isOtp == false)
            {
                if (isClearRom == true)
                {
                    ClearAll();
                }
                else
                {
                    clear_OK = true;
                }
            }
            else
            {
                clear_OK = true;
            }
            if (clear_OK == false)
            {
                return;
            }

            //编程
            ProProgram();
            if (program_OK == false)
            {
                return;
            }
            //校验
            if (isCheckRom == true)
            {
                ProCheckRom();
            }
            else
            {
                check_OK = true;
            }
            if (check_OK == false)
            {
                return;
            }

            //配置字

            if (isProConfig == true)
            {
                ProConfigProgram();
            }
            else
            {
                config_pro_OK = true;
            }
            if (config_pro_OK == false)
            {
                return;
            }
            //加密
            if (isEncrypt == true)
            {
                EncryptChip();
            }
        }

        //------------------------------ 一些无关紧要的 ------------------------------
        public void CheckReturnState(string opType, int iState)
        {
            // Turns a device status into a message. Known codes get their own text, and any other
            // code gives the operation name followed by the failure text, so opType only appears
            // in that default case. Code 131086 is matched as a plain number rather than through
            // ErrorType.
            switch (iState)
            {
                case (int)ErrorType.FAIL_INVALID_DEVICE:
                    controller.DisplayUIInformation("无效的设备");
                    return;
                case (int)ErrorType.GE_INVALID_HEX:
                    controller.DisplayUIInformation("无效的Hex文件格式");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_FRAME:
                    controller.DisplayUIInformation("帧头错误");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_FACTORY:
                    controller.DisplayUIInformation("设备型号错误");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_COMMAND:
                    controller.DisplayUIInformation("功能码不支持");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_CMD_CHKSUM:
                    controller.DisplayUIInformation("命令校验和错");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_BUSY:
                    controller.DisplayUIInformation("设备忙");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_CHIP_INFO_ERROR:
                    controller.DisplayUIInformation("芯片信息错误");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_TIMING_CHKSUM:
                    controller.DisplayUIInformation("时序代码校验和错误");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_PROCMD_TIMING_ADDR:
                    controller.DisplayUIInformation("时序下载或用户程序下载其地址错误");
                    return;                
                case 131086:
                    controller.DisplayUIInformation("配置字校验失败");
                    return;
                case (int)ErrorType.PEOGRAM_CODE_CHKSUM:
                    controller.DisplayUIInformation("用户代码校验和错误");
                    return;
                case (int)ErrorType.PROGRAM_CFGWORD_CHKSUM:
                    controller.DisplayUIInformation("配置字校验和错误");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_RUNTIME_ERROR:
                    controller.DisplayUIInformation("设备运行故障");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_SEAL:
                    controller.DisplayUIInformation("封装错误");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_SER_CHKSUM:
                    controller.DisplayUIInformation("序列号代码校验和错误");
                    return;
                case (int)ErrorType.RET_FLAG_POINT_TEST_ERROR:
                    controller.DisplayUIInformation("引脚检测错误");
                    return;
                case (int)ErrorType.RET_FLAG_PROCMD_CHIP_ID_ERR:
                    controller.DisplayUIInformation("芯片ID不匹配");
                    return;
                case (int)ErrorType.INVALID_ADDRESS:
                    controller.DisplayUIInformation("Hex文件中存在无效地址");
                    return;
                default:
                    controller.DisplayUIInformation(opType + "失败");
                    return;
            }
        }

        //------------------------------项目文件------------------------------

        //打开项目文件
        public void OpenProjectFile(string filename)
        {
            // Loads a project XML: the chip name (mapped through GetHR10MMatchedChip), the config
            // word from optionString, and the program data, which is written to tmphexFile. Other
            // elements are read and ignored. The file is accepted only when fileIdentify is
            // "IxbeRex", the marker GenerateXML writes. The model then switches to the chip,
            // reloads timing if a device is open, and turns the HEX into hexBuf through a grid
            // that is not displayed.
            XmlReader reader = XmlReader.Create(Path.GetFullPath(filename));
            string chipName = "";
            string configString = "";
            string hexString = "";
            string fileIdentify = "";
            try
            {
                while (reader.Read())
                {
                    if (((reader.NodeType == XmlNodeType.Element) && (reader.Name == "fileIdentify")))
                    {
                        fileIdentify = reader.ReadElementContentAsString();
                    }
                    else if (((reader.NodeType == XmlNodeType.Element) && (reader.Name == "projectName")))
                    {
                        string readString = reader.ReadElementContentAsString();
                    }
                    else if (((reader.NodeType == XmlNodeType.Element) && (reader.Name == "chip")))
                    {
                        chipName = reader.ReadElementContentAsString();
                        chipName = manage.GetHR10MMatchedChip(chipName);
                    }
                    else if (((reader.NodeType == XmlNodeType.Element) && (reader.Name == "option")))
                    {
                        string readString = reader.ReadElementContentAsString();
                    }
                    else if (((reader.NodeType == XmlNodeType.Element) && (reader.Name == "optionString")))
                    {
                        configString = reader.ReadElementContentAsString();
                    }

                    else if (((reader.NodeType == XmlNodeType.Element) && (reader.Name == "userID")))
                    {
                        string readString = reader.ReadElementContentAsString();
                    }
                    else if (((reader.NodeType == XmlNodeType.Element) && (reader.Name == "programData")))
                    {
                        hexString = reader.ReadElementContentAsString();
                        // Program data that does not start with an extended linear address record
                        // gets ":020000040000FA" put in front. That Intel HEX record sets the
                        // upper address bits to 0. Short text is caught by the length test before
                        // Substring runs.
                        if (hexString.Length < 10 || hexString.Substring(0,9) != ":02000004")
                        {
                            hexString = ":020000040000FA\n" + hexString;
                        }
                        File.WriteAllText(tmphexFile, hexString);
                    }
                }
                reader.Close();
            }
            catch
            {
                controller.DisplayUIInformation("项目文件格式错误");
                return;
            }
            if (fileIdentify != "IxbeRex")
            {
                controller.DisplayUIInformation("项目文件格式错误");
                return;
            }
            try
            {
                controller.DisplayUIInformation("载入项目数据：" + filename);
                // Get10MChipName returns the name unchanged.
                chipName = Get10MChipName(chipName);
                manage.CurrentChip = chipName;
                manage.SaveLastChip(chipName);
                // SetCurrentChip clears configWord, so the project's word is assigned only later.
                SetCurrentChip(chipName);
                if (DllCaller.IsDeviceOpened() != 0)
                {
                    controller.DisplayUIInformation("设备未连接");
                }
                else
                {
                    //重新加载程序时序，选择芯片信号
                    DownloadChipInfoAndTiming();
                    if (DeviceType == "HR10M")
                    {
                        DllCaller.HROnlineProgram();
                    }
                    SelectChipType();
                }

                setConfigTimes = 0;
                isReadFromRom = false;
                isFromBuffer = true;
                isCompareWithRom = true;
                // If the temporary HEX cannot be loaded, the image falls back to the chip's
                // initial array.
                if (LoadHexFile(tmphexFile))
                {
                    dataEditGrid = new Grid(bufferData, hex_fromDll, hex_fromDll.Length, true, hex_path, false);
                }
                else
                {
                    hexBuf = new byte[bufferData.GetTotalInitArray.Length];
                    bufferData.GetTotalInitArray.CopyTo(hexBuf, 0);
                    dataEditGrid = new Grid(bufferData, hexBuf, hexBuf.Length, false, hex_path, true);
                }
                hexBuf = new byte[dataEditGrid.GetDataFillArray.Length];
                dataEditGrid.GetDataFillArray.CopyTo(hexBuf, 0);
                dataEditGrid.Close();
                controller.DiaplayCurrentHexFileName("当前Hex: 缓冲区");
                // Assigned after SetCurrentChip so the project's word survives, and before the
                // checksum, which reads it.
                configWord = configString;

                if (DeviceType == "HR10M")
                {
                    dataEditGrid.CalulateHexDataSum();
                    string sumStr = GetAllDataSum();
                    controller.DisplayCheckSum(sumStr);
                }
            }
            catch
            {
                controller.DisplayUIInformation("不支持项目所选芯片，或项目数据错误");
                return;
            }
        }

        /// <summary>
        /// Reloads tmphexFile into hex_fromDll and reports an empty result; hexBuf is not changed.
        /// </summary>
        public void OpenProjectHex()
        {
            if (!LoadHexFile(tmphexFile))
            {
                return;
            }
            if (hex_fromDll.Length <= 0)
            {
                controller.DisplayUIInformation("Hex文件为空，或格式不正确");
            }
        }

        //导出项目文件
        public void ExportProjectFile(string filename)
        {
            // Saves the current chip, config word and image as a project XML. The chip name goes
            // through GetHR50SMatchedChip: a single match is used directly, no match keeps the
            // current name, and several matches ask the user with PackSelect, where cancelling
            // writes nothing. Any exception shows the save-failure message.
            try
            {
                if (configWord == "")
                {
                    configWord = manage.GetDefaultConfig(currentChip);
                }

                string[] allMatchedChipName = manage.GetHR50SMatchedChip(currentChip);
                string fnalMatchedChipName;
                if (allMatchedChipName.Length == 1)
                {
                    fnalMatchedChipName = allMatchedChipName[0];
                }
                else if (allMatchedChipName.Length == 0)
                {
                    fnalMatchedChipName = currentChip;
                }
                else
                {
                    PackSelect ps = new PackSelect(allMatchedChipName);
                    if (ps.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        fnalMatchedChipName = ps.current_chip;
                    }
                    else
                    {
                        return;
                    }
                }
                string proName = Path.GetFileNameWithoutExtension(filename);
                string fileString = GenerateXML(proName, fnalMatchedChipName);
                File.WriteAllText(filename, fileString);
                controller.DisplayUIInformation("项目保存成功");
            }
            catch
            {
                controller.DisplayUIInformation("项目保存失败");
            }
        }

        //生成XML文件字符串
        public string GenerateXML(string projectName, string chipname)
        {
            // Builds the project XML by string concatenation, escaping the project name with
            // SecurityElement.Escape. createDate, path and isAutoNum are written empty, and
            // userIdCheckSum is written as False. The element names match the ones OpenProjectFile
            // reads.
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
            xml += "<project>\n";
            xml += "\t<fileIdentify>IxbeRex</fileIdentify>\n";
            xml += "\t<fileVer>1</fileVer>\n";
            xml += "\t<createDate></createDate>\n";
            xml += "\t<projectName>" + System.Security.SecurityElement.Escape(projectName) + "</projectName>\n";
            xml += "\t<path></path>\n";
            xml += "\t<chip>" + chipname + "</chip>\n";
            xml += "\t<option>" + GetConfigWord() + "</option>\n";
            xml += "\t<optionString>" + GetConfigString() + "</optionString>\n";
            xml += "\t<userID>" + GetUserID() + "</userID>\n";         
            xml += "\t<isAutoNum></isAutoNum>\n";
            xml += "\t<userIdCheckSum>False</userIdCheckSum>\n";
            xml += "\t<programData>" + GetHexString() + "</programData>\n";
            xml += "</project>";
            return xml;
        }

        //获取Hex字符串
        public string GetHexString()
        {
            // Returns the HEX text of the current image. A buffer or ROM image without a saved
            // path is first written to tmphexFile, which becomes readHexPath. With no path at all,
            // the result is a minimal HEX of an extended linear address record and an end-of-file
            // record.
            if (isFromBuffer || isReadFromRom)
            {
                if (readHexPath == "")
                {
                    readHexPath = tmphexFile;
                    isDeleteHex = true;
                    dataEditGrid = new Grid(bufferData, hexBuf, hexBuf.Length, false, readHexPath, true);
                    dataEditGrid.SaveFile(readHexPath, false);
                    dataEditGrid.Close();
                }
            }
            string hexString;
            if (readHexPath== "")
                hexString = ":020000040000FA\n:00000001FF";
            else
                hexString = File.ReadAllText(readHexPath);
            return hexString;
        }

        //获取用户ID
        public string GetUserID()
        {
            // Extracts the user ID from configWord using chip info field 26, written as
            // "start;count" with an optional trailing ";1". When field 26 is empty it takes the
            // last nine characters. With the flag it takes count words, every second word from
            // start, so "3;2;1" gives characters 12-15 and 20-23; without the flag it takes count
            // consecutive words, so "3;2" gives characters 12-19.
            string userIdInfo = manage.GetChipInfo(currentChip)[26];
            if (userIdInfo == "")
            {
                return configWord.Substring(configWord.Length - 9);
            }
            string[] infos = userIdInfo.Split(';');
            if (infos.Length > 2 && infos[infos.Length - 1] == "1")
            {
                string retStr = "";
                for (int i = 0; i < int.Parse(infos[1]); i++)
                {
                    retStr += configWord.Substring((int.Parse(infos[0]) + i * 2) * 4, 4);
                }
                return retStr;
            }
            return configWord.Substring(int.Parse(infos[0]) * 4, int.Parse(infos[1]) * 4);
        }

        //获取配置字符串
        public string GetConfigString()
        {
            // Returns configWord, or RepeatConfig's form when field 26 has at least three parts
            // and ends in "1", the same layout GetUserID treats as every second word.
            string userIdInfo = manage.GetChipInfo(currentChip)[26];
            if (userIdInfo != "")
            {
                string[] infos = userIdInfo.Split(';');
                if (infos.Length > 2 && infos[infos.Length - 1] == "1")
                {
                    return RepeatConfig();
                }
            }
            return configWord;
        }

        //补全配置字符串
        public string RepeatConfig()
        {
            // Takes the first word of each eight-character pair and writes it twice, and drops any
            // trailing part shorter than eight characters. For example, "AAAABBBBCCCCDDDD" becomes
            // "AAAAAAAACCCCCCCC".
            string setStr = "";
            for (int i = 0; i < configWord.Length / 4 / 2; i++)
            {
                setStr = setStr + configWord.Substring(i * 8, 4) + configWord.Substring(i * 8, 4);
            }
            return setStr;
        }

        //获取配置字
        public string GetConfigWord()
        {
            // Returns the four-character word at index checkOff from GetConfigInfo, followed by
            // the word at index more when more is not zero. For example, checkOff 1 and more 3
            // give characters 4-7 and 12-15.
            int b = 0;
            int c = 0;
            int d = 0;
            GetConfigInfo(ref b, ref c, ref d);
            string getStr = configWord.Substring(c * 4, 4);
            if (d != 0)
            {
                getStr += configWord.Substring(d * 4, 4);
            }
            return getStr;
        }

        //获取芯片虚拟名
        public string Get50SChipName(string chipname)
        {
            
            // Returns the name unchanged; no mapping is applied.
            return chipname;
        }

        //获取10M虚拟名，阻值，光感
        public string Get10MChipName(string chipname)
        {          
            // Returns the name unchanged, as OpenProjectFile relies on.
            return chipname;
        }

        /// <summary>
        /// Splits text into four-character groups, each followed by a space, and drops a trailing
        /// group shorter than four characters. For example, "ABCDEF12XY" gives "ABCD EF12 ".
        /// </summary>
        public static string AddSpace(string text)
        {
            int groupCount = text.Length / 4;
            string setStr = "";
            for (int i = 0; i < groupCount; i++)
            {
                setStr = setStr + text.Substring(i * 4, 4) + " ";
            }
            return setStr;
        }

        /// <summary>
        /// Endless reconnect loop for a background thread, with one pass about every three seconds.
        /// It acts only when connect_flag is set, no modal dialog is open, and the status text is
        /// not the connected text. With no device index chosen it shows the connection dialog on
        /// the UI thread; otherwise it connects in the background under the proConfig lock, the
        /// same lock ConnectDevice holds.
        /// </summary>
        public void ConnectThreadFunc()
        {
            while (true)
            {
                Thread.Sleep(500);

                if (connect_flag && !dialog_shown && userinterface.GetStatusContent() != "设备已连接")
                {
                    if (proConfig.DeviceIndex < 0)
                    {
                        // Invoke blocks this thread until the dialog closes, so no other pass
                        // starts while it is open.
                        userinterface.Dispatcher.Invoke(delegateShowConnect);
                    }
                    else
                    {
                        lock (proConfig)
                        {
                            ConnectForThread();
                        }
                    }
                }

                Thread.Sleep(2500);
            }
        }
    }
}
