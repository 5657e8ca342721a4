/*
 * Runs a debug session against a hardware probe or a simulated chip. It opens the device, loads
 * the program's debug info, hex image and instruction set, and downloads them. It then serves
 * breakpoints, memory, registers, stepping, symbols and source-line lookups. The work is split
 * across three helpers: a device controller for chip access, a debug-info parser chosen by the
 * debug file's type, and a disassembler; this class checks run state, translates source lines to
 * PCs and orders the calls among them. GetDeviceInfo picks the controller, real or simulated, and
 * Initialize(metadata, callback) creates the debug-info object that line, symbol and breakpoint
 * calls need. Shared state lives in the controller's CurrentResource, and Close nulls all three
 * helpers.
 */
using CommunicationDLL;
using WeldeLia;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using IcdProc;
using System.Runtime.InteropServices;
using System.Threading;

namespace draleLia.iDebugger
{
    /// <summary>
    /// Memory, register, stack, stepping and symbol-evaluation calls refuse with S_RunStateError
    /// while the chip runs. Results come back as Debug_Constant status codes, with data passed
    /// through out parameters.
    /// </summary>
    public class DebugProcessControl : DebugTarget, IDebugProcess, IDeviceProcess
    {
        /// <summary>
        /// Shared instance whose Logger, VirtualStep and DeviceType the methods below reach through
        /// Instance. Building it at type load runs the constructor, so a device controller and a
        /// disassembler exist before any call.
        /// </summary>
        public static DebugProcessControl Instance = new DebugProcessControl();

        /// <summary>
        /// Win32 INI reader: copies the value of key in section of filePath into retVal, at most
        /// size characters, and falls back to def when the key is absent. Used only to find the
        /// instruction-set file.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key,
           string def, StringBuilder retVal, int size, string filePath);

        #region InnerField

        /// <summary>
        /// Set to true by GetDeviceInfo when the chip name selects simulation. Initialize then
        /// skips firmware setup and takes the download path without config word, EEPROM, read-back
        /// or main-address steps.
        /// </summary>
        public bool Simulate = false;

        /// <summary>
        /// Created by Initialize(metadata, callback) as DebugInfoEx or DebugInfo, depending on the
        /// debug file type. Every line, symbol, section and step-range lookup goes through it, so
        /// those calls need that Initialize first.
        /// </summary>
        private DebugInfo my_debug_object = null;
        /// <summary>
        /// Public and replaceable: GetDeviceInfo swaps in a simulation controller, and Close sets
        /// it to null.
        /// </summary>
        public DeviceController my_device_object = null;
        private Disassembly my_disassembly_object = null;
        /// <summary>
        /// Kept from the callback overload of Initialize and cleared by Close.
        /// </summary>
        public OnDebugCallback DebugCallback = null;
        public OnMemoryCallback MemoryCallback = null;

        /// <summary>
        /// Program image decoded from the hex file and sized to the chip's RomSize. GetConstValue
        /// indexes it either per byte or per two-byte word.
        /// </summary>
        private byte[] RomBuffer = null;

        /// <summary>
        /// Gains one "name:value" or failure line per GetSymbolInfo call. Terminate passes it to
        /// Utils.LogSymbolMessage, and nothing in this class clears it.
        /// </summary>
        public string SymbolString = null;
        public string TerminateString = null;
        #endregion


        public DebugProcessControl()
        {
            // Both helpers get a back reference to this object through SetDebugger.
            my_device_object = new DeviceController();
            my_device_object.SetDebugger(this);

            my_disassembly_object = new Disassembly();
            my_disassembly_object.SetDebugger(this);
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Reads the whole debug file and returns its type word. file_type is preset before any
        /// check, so every failure path still leaves it defined.
        /// </summary>
        public int GetDebugFileType(string debug_file, out int file_type)
        {
            file_type = 0; //硬件调试模式
            // A missing file gives S_FileNotExist before any open.
            if (!File.Exists(debug_file))
            {
                return Debug_Constant.S_FileNotExist;
            }
            FileStream file_stream = new FileStream(debug_file, FileMode.Open, FileAccess.Read);
            byte[] read_buffer = new byte[file_stream.Length];
            int length = file_stream.Read(read_buffer, 0, (int)file_stream.Length);
            file_stream.Close();

            // Files shorter than 28 bytes are rejected as malformed; only the first 8 bytes are
            // decoded below.
            if (length < 28)
            {
                return Debug_Constant.S_FileFormatError;
            }

            int offset = 0;

            //文件标志
            int header = BitConverter.ToInt32(read_buffer, offset);
            // The first four bytes, read by BitConverter in machine byte order, must equal this
            // marker; any other value is a format error.
            if (header != 0x12344321)
            {
                return Debug_Constant.S_FileFormatError;
            }
            offset += 4;

            //文件类型
            file_type = BitConverter.ToInt32(read_buffer, offset);
            // The type word at offset 4 is returned without a range check; Initialize gives type 3
            // a different parser.
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// First-stage setup. The metadata reaches the controller before the simulate check, so
        /// simulation keeps it too. On hardware, firmware update, timing update and chip selection
        /// then run in that order, and the first failure ends the sequence.
        /// </summary>
        public int Initialize(Metadata metadata)
        {
            Instance.Logger.LogDebugMessage(@"Metadatas:" + metadata.GetMetaArgs());
            int nFirmWare = 0;

            object tem;
            my_device_object.StoreMetadata(metadata);

            if (Simulate) return Debug_Constant.S_OK;

            //判断固件界面的升级固件方式  存在true 
            metadata.GetMetadata("PreUpdated", out tem);
            // A true PreUpdated value skips all three device steps. If tem comes back null, the
            // steps run.
            if (tem != null && (bool)tem)
            {
                return Debug_Constant.S_OK;
            }

            nFirmWare = my_device_object.UpdateFirmware();
            if (nFirmWare != Debug_Constant.S_OK)
            {
                // Close shuts the device and drops the controller, debug and disassembly objects,
                // so a failed step leaves this instance without a controller.
                Close();
                return nFirmWare;
            }

            nFirmWare = my_device_object.UpdateTiming();
            if (nFirmWare != Debug_Constant.S_OK)
            {
                Close();
                return nFirmWare;
            }

            nFirmWare = my_device_object.SelectChipType();
            if (nFirmWare != Debug_Constant.S_OK)
            {
                Close();
                return nFirmWare;
            }

            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Second-stage setup. It parses the debug file, prepares the disassembler and loads
        /// RomBuffer from the hex file. On hardware it then downloads and sets the main address,
        /// clears breakpoints, and starts the stop query. Each failure after the debug-file check
        /// closes the device and returns that step's code.
        /// </summary>
        public int Initialize(Metadata metadata, OnDebugCallback callback)
        {
            if (Simulate)
            {
                // In simulation the chip info is set first. A failure here returns S_Fail without
                // calling Close, unlike every later failure in this method.
                int ret = my_device_object.SetChipInfo();
                if (ret != Debug_Constant.S_OK)
                    return Debug_Constant.S_Fail;
            }


            DebugCallback = callback;
            int nFirmWare = 0;
            //提取debug选项        
            int dwFileType;
            object filePath;
            object tem;
            // IDBFile must be present, because its value's ToString gives the path; errors from
            // GetDebugFileType end setup.
            metadata.GetMetadata("IDBFile", out filePath);
            nFirmWare = GetDebugFileType(filePath.ToString(), out dwFileType);
            if (nFirmWare != Debug_Constant.S_OK)
            {
                Close();
                return nFirmWare;
            }

            #region 解析debug文件

            // Type 3 gets the DebugInfoEx parser and every other type the plain DebugInfo. Both
            // are given this debugger and the same metadata before parsing.
            if (dwFileType == 3)
            {
                my_debug_object = new DebugInfoEx();
            }
            else
            {
                my_debug_object = new DebugInfo();
            }

            my_debug_object.SetDebugger(this);
            my_debug_object.StoreMetadata(metadata);
            nFirmWare = my_debug_object.ParseDebugInfo();
            if (nFirmWare != Debug_Constant.S_OK)
            {
                Close();
                return nFirmWare;
            }
            #endregion

            // Processor, ProcessFile and HexFile are read with ToString, so each key must yield a
            // non-null value.
            metadata.GetMetadata("Processor", out tem);
            String processorName = tem.ToString();
            metadata.GetMetadata("ProcessFile", out tem);
            string process_file = tem.ToString();
            metadata.GetMetadata("HexFile", out tem);
            string hex_file = tem.ToString();
            StringBuilder sInsSetPath = new StringBuilder(255);
            // Looks up HdasmInstSet in the processor's section of the process file, using a
            // relative default when the key is absent. The result is resolved against the process
            // file's folder: a process file at dir\proc.ini and the value .\set.ini give
            // dir\.\set.ini.
            GetPrivateProfileString(processorName, "HdasmInstSet", ".\\hdasmInstSet_7p79.ini", sInsSetPath, 255, process_file);

            string hdasmInstSet = Path.Combine(Path.GetDirectoryName(process_file), sInsSetPath.ToString());
            // The ROM size from the controller's resource sizes both the disassembler's range and
            // RomBuffer.
            uint dwRomSize = (uint)my_device_object.CurrentResource.RomSize;
            my_disassembly_object.Initialize(hdasmInstSet, hex_file, dwRomSize, 0, 0, dwRomSize);

            if (Simulate) //如果为仿真模式就不走下面代码            
            {
                // Both branches fill RomBuffer from the hex text. Simulation then downloads only
                // the hex image, and only when SkipDownloadHex is off.
                RomBuffer = new byte[dwRomSize];
                Utils.LoadHex(File.ReadAllText(hex_file), ref RomBuffer);
                if (!my_device_object.CurrentResource.SkipDownloadHex)
                {
                    nFirmWare = my_device_object.DownloadHex();
                    if (nFirmWare != Debug_Constant.S_OK)
                    {
                        Close();
                        return nFirmWare;
                    }
                }
            }
            else
            {
                using (StreamReader sr = File.OpenText(hex_file))
                {
                    string hex_data = sr.ReadToEnd();
                    RomBuffer = new byte[dwRomSize];
                    Utils.LoadHex(hex_data, ref RomBuffer);
                }

                // With SkipDownloadHex set, the downloads, the read-back and the debug-enable
                // check are all skipped, but the main address is still set.
                if (!my_device_object.CurrentResource.SkipDownloadHex)
                {
                    // The device order is config word, hex image, EEPROM, optional read-back, then
                    // the debug-enable check. The first failure closes the device and returns its
                    // code.
                    nFirmWare = my_device_object.DownloadConfigWord();
                    if (nFirmWare != Debug_Constant.S_OK)
                    {
                        Close();
                        return nFirmWare;
                    }

                    nFirmWare = my_device_object.DownloadHex();
                    if (nFirmWare != Debug_Constant.S_OK)
                    {
                        Close();
                        return nFirmWare;
                    }

                    // EEPROM data is sent only when the chip reports a nonzero EEPROM size.
                    if (my_device_object.CurrentResource.EEPInfo.EEPSize > 0)
                    {
                        nFirmWare = my_device_object.DownloadEEPRom();
                        if (nFirmWare != Debug_Constant.S_OK)
                        {
                            Close();
                            return nFirmWare;
                        }
                    }

                    // Read-back verification runs only for these three device type values, and
                    // only when VerifyAfterDownload is on; SetMetadata can change that flag.
                    if (my_device_object.CurrentResource.CurrentDevice.Type == 1281 ||
                        my_device_object.CurrentResource.CurrentDevice.Type == Debug_Constant.D_ESLink2 ||
                        my_device_object.CurrentResource.CurrentDevice.Type == Debug_Constant.D_ESLink2Pro)
                    {
                        if (my_device_object.CurrentResource.VerifyAfterDownload)
                        {
                            nFirmWare = my_device_object.ReadAndCheck();

                            if (nFirmWare != Debug_Constant.S_OK)
                            {
                                Close();
                                return nFirmWare;
                            }
                        }
                    }

                    // A chip that reports debugging disabled ends setup with S_DebugDisabled after
                    // the download has already happened.
                    if (!my_device_object.IsDebugEnable())
                    {
                        Close();
                        return Debug_Constant.S_DebugDisabled;
                    }
                }

                // The main address comes from the parsed debug info, so parsing has to come before
                // this step.
                nFirmWare = my_device_object.SetMainAddresss(my_debug_object.GetMainAddress());
                if (nFirmWare != Debug_Constant.S_OK)
                {
                    Close();
                    return nFirmWare;
                }
            }
            Thread.Sleep(100);

            // Runs on both paths after the fixed pause; a failure here still closes the device.
            nFirmWare = my_device_object.ClearAllBreakpoints();
            if (nFirmWare != Debug_Constant.S_OK)
            {
                Close();
                return nFirmWare;
            }

            // Records the parsed debug file's type in the shared resource.
            my_device_object.CurrentResource.DebugType = my_debug_object.FileType;

            metadata.GetMetadata("MemoryCallback", out tem);
            // The as cast leaves MemoryCallback null when the value is absent or of another type,
            // and WriteMemory checks for that.
            MemoryCallback = tem as OnMemoryCallback;

            // Starting the stop query is the last step. Breakpoint edits made while the chip runs
            // suspend the query and restart it around their work.
            my_device_object.StartQueryStop();
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Looks up the code in Debug_Constant.E_ErrorMessageMap and falls back to "Unknown
        /// Message". The call returns S_OK in both cases.
        /// </summary>
        public int GetMessageInfo(int iMessageID, out string iMessageInfo)
        {
            if (Debug_Constant.E_ErrorMessageMap.ContainsKey(iMessageID))
            {
                iMessageInfo = Debug_Constant.E_ErrorMessageMap[iMessageID];
            }
            else
            {
                iMessageInfo = "Unknown Message";
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Same lookup and fallback as GetMessageInfo, over the same map.
        /// </summary>
        public int GetDeviceMessageInfo(int iMessageID, out string iMessageInfo)
        {
            if (Debug_Constant.E_ErrorMessageMap.ContainsKey(iMessageID))
            {
                iMessageInfo = Debug_Constant.E_ErrorMessageMap[iMessageID];
            }
            else
            {
                iMessageInfo = "Unknown Message";
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Applies only the keys that are present. A rejected condition breakpoint returns at once,
        /// leaving DebugInterrupt and VerifyAfterDownload unapplied.
        /// </summary>
        public int SetMetadata(Metadata metadata)
        {
            int retval;
            object tem;

            if (metadata.HasMetadata("ConditionBreakpoint"))
            {
                metadata.GetMetadata("ConditionBreakpoint", out tem);
                // The condition text is converted to bytes for the device. The text itself is
                // stored in the resource only after the device accepts it.
                byte[] value = Utils.ConvertToBytes(tem.ToString());

                retval = my_device_object.SetConditionBreakpoint(value);
                if (retval != Debug_Constant.S_OK)
                {
                    return retval;
                }
                my_device_object.CurrentResource.ConditionBreakpoint = tem.ToString();
            }

            if (metadata.HasMetadata("DebugInterrupt"))
            {
                metadata.GetMetadata("DebugInterrupt", out tem);
                // The value must be a boxed bool; any other type makes this cast throw, and the
                // same holds for VerifyAfterDownload below.
                my_device_object.CurrentResource.DebugInterrupt = (bool)tem;
            }

            if (metadata.HasMetadata("VerifyAfterDownload"))
            {
                metadata.GetMetadata("VerifyAfterDownload", out tem);
                my_device_object.CurrentResource.VerifyAfterDownload = (bool)tem;
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Refused while the chip runs. Otherwise each stack entry is copied into a new FrameInfo,
        /// so the caller gets detached frames, and an empty stack gives an empty array.
        /// </summary>
        public int GetStackInfo(out FrameInfo[] iFrameInfo)
        {
            // 芯片运行状态检查
            if (my_device_object.IsChipRunning())
            {
                Instance.Logger.LogError("my_device_object.IsChipRunning()", false);
                iFrameInfo = null;
                return Debug_Constant.S_RunStateError;
            }
            iFrameInfo = new FrameInfo[my_device_object.CurrentResource.StackInfo.Length];
            for (int i = 0; i < iFrameInfo.Length; i++)
            {
                iFrameInfo[i] = new FrameInfo();
                iFrameInfo[i].Address = my_device_object.CurrentResource.StackInfo[i].Address;
                iFrameInfo[i].Deep = my_device_object.CurrentResource.StackInfo[i].Deep;
                iFrameInfo[i].FileName = my_device_object.CurrentResource.StackInfo[i].FileName;
                iFrameInfo[i].Language = my_device_object.CurrentResource.StackInfo[i].Language;
                iFrameInfo[i].LineNo = my_device_object.CurrentResource.StackInfo[i].LineNo;
                iFrameInfo[i].Name = my_device_object.CurrentResource.StackInfo[i].Name;
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Only the frame's Address is used. It becomes the stack PC that symbol reads, writes and
        /// listings pass to the debug info as their scope.
        /// </summary>
        public int SetStackInfo(FrameInfo iFrameInfo)
        {
            my_device_object.CurrentResource.CurrnetStackPC = iFrameInfo.Address;
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Adds a breakpoint while holding the controller's callback lock, so it does not
        /// interleave with other code that takes the same lock.
        /// </summary>
        public int SetBreakpoint(BreakpointInfo iBreakpointInfo)
        {
            int nRetVal;
            BreakpointInfo target;
            lock (my_device_object.CallbackLockObject)
            {
                // 检查芯片运行状态
                if (my_device_object.IsChipRunning())
                {
                    // While the chip runs, adding is allowed only when the resource's
                    // CanSetBreakpointWhenRunning is set.
                    if (!my_device_object.CurrentResource.CanSetBreakpointWhenRunning)
                    {
                        return Debug_Constant.S_RunStateError;
                    }
                }

                // The pool-full check runs before matching, so with a full pool even an existing
                // breakpoint returns S_BreakpointPoolFull.
                if (my_device_object.IsBreakpointPoolFull())
                {
                    return Debug_Constant.S_BreakpointPoolFull;
                }
                // With create true, an unmatched request comes back as a new target that is not
                // yet in the pool. It is added only after the device accepts it.
                nRetVal = MatchBreakpoint(iBreakpointInfo, true, out target);
                if (nRetVal == Debug_Constant.S_NoMatchedPC)
                {
                    return Debug_Constant.S_NoMatchedPC;

                }
                if (nRetVal == Debug_Constant.S_BreakpointMatched)
                {
                    // A match found by address may belong to another line with the same PC; the
                    // existing entry is then relabeled with the requested file and line.
                    if (iBreakpointInfo.Type == BreakpointInfo.BreakpointType.CodeFileLine)
                    {
                        target.FileName = iBreakpointInfo.FileName;
                        target.LineNo = iBreakpointInfo.LineNo;
                    }
                    return Debug_Constant.S_OK;
                }

                // Running case: the stop query is suspended and the chip stopped before the device
                // is changed. Each exit from this branch restarts the query.
                if (my_device_object.IsChipRunning())
                {
                    my_device_object.StopQueryStop();
                    // The flag is raised before Stop and cleared on the way out of the success
                    // path.
                    my_device_object.CurrentResource.SetBreakpointWhenRuningFlag = true;
                    nRetVal = my_device_object.Stop();
                    if (nRetVal != Debug_Constant.S_OK)
                    {
                        my_device_object.StartQueryStop();
                        return nRetVal;
                    }

                    nRetVal = my_device_object.SetBreakpoint(target);
                    if (nRetVal != Debug_Constant.S_OK)
                    {
                        my_device_object.StartQueryStop();
                        return nRetVal;
                    }

                    my_device_object.CurrentResource.BreakpointPool.Add(target);

                    // 恢复运行
                    if (my_device_object.IsChipRunning() && my_device_object.CurrentResource.SetBreakpointWhenRuningFlag)
                    {
                        my_device_object.CurrentResource.SetBreakpointWhenRuningFlag = false;
                        nRetVal = my_device_object.Run(false);
                        if (nRetVal != Debug_Constant.S_OK)
                        {
                            my_device_object.StartQueryStop();
                            return nRetVal;
                        }
                    }

                    my_device_object.StartQueryStop();
                    my_device_object.CurrentResource.SetBreakpointWhenRuningFlag = false;
                    return Debug_Constant.S_OK;
                }

                // Stopped case: the device is set first and the pool is updated only on success,
                // so the pool holds only breakpoints the device accepted.
                nRetVal = my_device_object.SetBreakpoint(target);
                if (nRetVal != Debug_Constant.S_OK)
                {
                    return nRetVal;
                }

                my_device_object.CurrentResource.BreakpointPool.Add(target);
                return Debug_Constant.S_OK;
            }
        }

        /// <summary>
        /// Removes a breakpoint under the same lock and run-state rules as SetBreakpoint. With
        /// create false, an unmatched request returns S_BreakpointUnmatched and changes nothing.
        /// </summary>
        public int RemoveBreakpoint(BreakpointInfo iBreakpointInfo)
        {
            int nRetVal;
            BreakpointInfo target;

            // After Close the controller is null, so this returns S_Fail instead of locking on it.
            if (my_device_object == null) return Debug_Constant.S_Fail;

            lock (my_device_object.CallbackLockObject)
            {
                // 检查芯片运行状态
                if (my_device_object.IsChipRunning())
                {
                    if (!my_device_object.CurrentResource.CanSetBreakpointWhenRunning)
                    {
                        return Debug_Constant.S_RunStateError;
                    }
                }

                if (MatchBreakpoint(iBreakpointInfo, false, out target) == Debug_Constant.S_BreakpointMatched)
                {
                    if (my_device_object.IsChipRunning())
                    {
                        my_device_object.StopQueryStop();
                        my_device_object.CurrentResource.SetBreakpointWhenRuningFlag = true;
                        nRetVal = my_device_object.Stop();
                        if (nRetVal != Debug_Constant.S_OK)
                        {
                            my_device_object.StartQueryStop();
                            return nRetVal;
                        }

                        // In the running branch the pool entry is dropped before the device
                        // delete. The stopped branch below deletes on the device first.
                        my_device_object.CurrentResource.BreakpointPool.Remove(target);
                        nRetVal = my_device_object.DeleteBreakpoint(target);
                        if (nRetVal != Debug_Constant.S_OK)
                        {
                            my_device_object.StartQueryStop();
                            return nRetVal;
                        }

                        // 恢复运行
                        if (my_device_object.IsChipRunning() && my_device_object.CurrentResource.SetBreakpointWhenRuningFlag)
                        {
                            my_device_object.CurrentResource.SetBreakpointWhenRuningFlag = false;
                            nRetVal = my_device_object.Run(false);
                            if (nRetVal != Debug_Constant.S_OK)
                            {
                                my_device_object.StartQueryStop();
                                return nRetVal;
                            }
                        }
                        my_device_object.StartQueryStop();
                        my_device_object.CurrentResource.SetBreakpointWhenRuningFlag = false;
                        return Debug_Constant.S_OK;
                    }

                    // Stopped case: the pool entry is removed only after the device delete
                    // succeeds.
                    nRetVal = my_device_object.DeleteBreakpoint(target);
                    if (nRetVal != Debug_Constant.S_OK)
                    {
                        return nRetVal;
                    }

                    my_device_object.CurrentResource.BreakpointPool.Remove(target);
                    return Debug_Constant.S_OK;
                }
                return Debug_Constant.S_BreakpointUnmatched;
            }
        }

        public int MatchBreakpoint(BreakpointInfo source_breakpoint, bool create, out BreakpointInfo target)
        {
            if (null == my_device_object)
            {
                target = null;
                return Debug_Constant.S_Fail;
            }


            int retValue = Debug_Constant.S_OK;
            int address;

            if (source_breakpoint.Type == BreakpointInfo.BreakpointType.CodeFileLine)
            {
                //在文件中查找带创建断点位置是否存在断点                
                foreach (BreakpointInfo bp in my_device_object.CurrentResource.BreakpointPool)
                {
                    BreakpointInfo item = (BreakpointInfo)bp;
                    // File names compare case-insensitively. A hit here returns before any PC
                    // lookup, so a line already in the pool needs no debug info.
                    if (string.Compare(item.FileName, source_breakpoint.FileName, true) == 0 &&
                        item.LineNo == source_breakpoint.LineNo)
                    {
                        target = item;
                        return Debug_Constant.S_BreakpointMatched;
                    }
                }
                // Any lookup failure is reported as S_NoMatchedPC, with target set to null.
                retValue = my_debug_object.GetPCByFileAndLine(source_breakpoint.FileName, source_breakpoint.LineNo, out address);
                if (retValue != Debug_Constant.S_OK)
                {
                    target = null;
                    return Debug_Constant.S_NoMatchedPC;
                }
            }
            else
            {
                // Other breakpoint types use the request's Address directly.
                address = source_breakpoint.Address;
            }

            // Address pass: any pool entry at the resolved PC counts as a match, whatever its file
            // or line.
            foreach (BreakpointInfo tmp in my_device_object.CurrentResource.BreakpointPool)
            {
                BreakpointInfo item = (BreakpointInfo)tmp;
                if (item.Address == address)
                {
                    target = item;
                    return Debug_Constant.S_BreakpointMatched;
                }
            }

            // When create is false, target is null on S_BreakpointUnmatched; callers must check the return
            // value before using target.
            if (create)
            {
                //创建一个新断点
                target = new BreakpointInfo();
                target.Type = source_breakpoint.Type;
                target.FileName = source_breakpoint.FileName;
                // The new entry takes the resolved address, not the request's Address, so a
                // file-line breakpoint carries its PC. The caller adds it to the pool.
                target.Address = address;
                target.Condition = source_breakpoint.Condition;
                target.LineNo = source_breakpoint.LineNo;
            }
            else
            {
                target = null;
            }
            return Debug_Constant.S_BreakpointUnmatched;
        }

        /// <summary>
        /// Reads memory in chunks of up to 1024 bytes and returns one array keyed by the start
        /// address. For size 2500 the count is 2499/1024+1 = 3 chunks, of 1024, 1024 and 452 bytes.
        /// </summary>
        public int ReadMemory(uint address, int size, out Dictionary<uint, byte[]> buffer)
        {
            // 芯片运行状态检查
            if (my_device_object.IsChipRunning())
            {
                buffer = null;
                return Debug_Constant.S_RunStateError;
            }

            // 分块读取，每块1024
            byte[] data = new byte[size];
            int iandr = (size - 1) / 1024 + 1;
            for (int i = 0; i < iandr; i++)
            {
                byte[] data2;
                // uint addition wraps past 0xFFFFFFFF in the default unchecked context.
                uint readAddr = address + (uint)(i * 1024);
                int readSize = size - i * 1024;
                readSize = (readSize > 1024) ? 1024 : readSize;
                // uint plus int is computed as long, and the uint cast wraps it, so a smaller
                // result means the chunk crosses the top of the address space. Example: readAddr
                // 0xFFFFFF00 with 1024 bytes gives 0x2FF, which is below readAddr.
                if ((uint)(readAddr + readSize - 1) < readAddr) //地址越界，csp允许此行为
                {
                    // A crossing chunk is read in two parts: r1Siz bytes up to 0xFFFFFFFF, then
                    // the rest from address 0. For 0xFFFFFF00 and 1024 bytes, r1Siz is 256 and
                    // r2Siz is 768.
                    int r1Siz = (int)(0xFFFFFFFF - readAddr) + 1;
                    int retval = my_device_object.ReadMemory(readAddr, r1Siz, out data2);
                    if (retval != Debug_Constant.S_OK)
                    {
                        buffer = null;
                        return retval;
                    }
                    data2.CopyTo(data, i * 1024);
                    int r2Siz = readSize - r1Siz;
                    retval = my_device_object.ReadMemory(0, r2Siz, out data2);
                    if (retval != Debug_Constant.S_OK)
                    {
                        buffer = null;
                        return retval;
                    }
                    data2.CopyTo(data, i * 1024 + r1Siz);
                    continue;
                }
                else
                {
                    int retval = my_device_object.ReadMemory(readAddr, readSize, out data2);
                    if (retval != Debug_Constant.S_OK)
                    {
                        buffer = null;
                        return retval;
                    }
                    data2.CopyTo(data, i * 1024);
                }
            }

            // The result has a single entry keyed by the start address, even when the read wrapped
            // to 0.
            buffer = new Dictionary<uint, byte[]>();
            buffer.Add(address, data);
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Refused while running. ClearRamBuffer runs before the write, as it does on each path
        /// here that changes memory or resumes the chip.
        /// </summary>
        public int WriteMemory(uint address, byte[] buffer)
        {
            // 芯片运行状态检查
            if (my_device_object.IsChipRunning())
            {
                return Debug_Constant.S_RunStateError;
            }

            my_device_object.ClearRamBuffer();
            int nRetVal = my_device_object.WriteMemory(address, buffer);
            if (nRetVal != Debug_Constant.S_OK)
            {
                return nRetVal;
            }

            // MemoryCallback is set only by the callback Initialize, from the optional
            // MemoryCallback metadata.
            if (MemoryCallback != null)
            {
                MemoryCallback();
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// The uint cast reinterprets a negative address, so -1 becomes 0xFFFFFFFF. Unlike
        /// WriteMemory, no memory callback fires after the fill.
        /// </summary>
        public int FillMemory(int address, int size, byte value)
        {
            // 芯片运行状态检查
            if (my_device_object.IsChipRunning())
            {
                return Debug_Constant.S_RunStateError;
            }

            my_device_object.ClearRamBuffer();
            int nRetVal = my_device_object.FillMemory((uint)address, (int)size, value);
            if (nRetVal != Debug_Constant.S_OK)
            {
                return nRetVal;
            }

            return Debug_Constant.S_OK;
        }


        /// <summary>
        /// Serves registers from values cached in CurrentResource, not read from the chip here, and
        /// refuses while running. BitConverter gives each field's bytes in machine order, with the
        /// width set by the field's type.
        /// </summary>
        public int ReadRegisters(int address, out byte[] value)
        {
            // 芯片运行状态检查
            if (my_device_object.IsChipRunning())
            {
                value = null;
                return Debug_Constant.S_RunStateError;
            }

            switch (address)
            {
                case Debug_Constant.D_AReg:
                    value = BitConverter.GetBytes(my_device_object.CurrentResource.AReg);
                    break;

                case Debug_Constant.D_BReg:
                    value = BitConverter.GetBytes(my_device_object.CurrentResource.BReg);
                    break;

                case Debug_Constant.D_CurrentPC:
                    value = BitConverter.GetBytes(my_device_object.CurrentResource.CurrentPC);
                    break;

                case Debug_Constant.D_LastPC:
                    value = BitConverter.GetBytes(my_device_object.CurrentResource.LastPC);
                    break;
                case Debug_Constant.D_StopWatch:
                    value = BitConverter.GetBytes(my_device_object.CurrentResource.StopWatch);
                    break;

                // Any other register id yields four zero bytes with S_OK, so an unknown id is not
                // reported as an error.
                default:
                    byte[] temPC = new byte[4];
                    value = temPC;
                    break;
            }
            return Debug_Constant.S_OK;
        }

        public int WriteRegister(int address, byte[] value)
        {
            // Register writes always return S_NotImplement.
            return Debug_Constant.S_NotImplement;
        }

        public int GetDisassemblyStream(int address, int size, out DisassemblyInfo[] iDisassemblyInfo)
        {
            iDisassemblyInfo = null;
            // After Close the disassembler is null, so this returns S_Fail with a null array.
            if (my_disassembly_object != null)
            {
                return this.my_disassembly_object.GetDisassemblys(address, size, out   iDisassemblyInfo);
            }
            return Debug_Constant.S_Fail;
        }

        public int GetLineNumberByteAddress(int address, out LineNumber line_number)
        {
            return my_debug_object.GetLineNumberByPC(address, out line_number);
        }

        /// <summary>
        /// Resolves a PC to a line and then to a function name. A failure at either step returns
        /// that code with an empty LineInfo rather than null, unlike the other two overloads.
        /// </summary>
        public int GetLineInfo(int address, out LineInfo iLineInfo)
        {
            LineNumber line;
            string functionName;

            int retVal = my_debug_object.GetLineNumberByPC(address, out line);
            if (retVal != Debug_Constant.S_OK)
            {
                iLineInfo = new LineInfo();
                return retVal;
            }

            retVal = my_debug_object.GetFunctionNameByLineNumber(line, out functionName);
            if (retVal != Debug_Constant.S_OK)
            {
                iLineInfo = new LineInfo();
                return retVal;
            }

            iLineInfo = new LineInfo();
            iLineInfo.FileName = line.Filename;
            iLineInfo.LineNo = line.Line;
            iLineInfo.StartAddress = line.StartAddress;
            iLineInfo.FunctionName = functionName;

            return retVal;
        }


        public int GetLineInfo(string FileName, int LineNo, out LineInfo iLineInfo)
        {
            LineNumber line;
            Bucket bucket;

            int retVal = my_debug_object.GetLineNumberByFileAndLine(FileName, LineNo, out line);
            if (retVal != Debug_Constant.S_OK)
            {
                iLineInfo = null;
                return retVal;
            }

            iLineInfo = new LineInfo();
            iLineInfo.FileName = line.Filename;
            iLineInfo.LineNo = line.Line;
            iLineInfo.StartAddress = line.StartAddress;

            // A missing bucket does not fail the call: the function name is left empty and S_OK is
            // returned.
            retVal = my_debug_object.GetBucketByLineNumber(line, out bucket);
            if (retVal != Debug_Constant.S_OK)
            {
                iLineInfo.FunctionName = "";
            }
            else
            {
                iLineInfo.FunctionName = bucket.Function;
            }

            return Debug_Constant.S_OK;
        }


        public int GetLineInfo(string FunctionName, out LineInfo iLineInfo)
        {
            LineNumber line;

            int retVal = my_debug_object.GetLineNumberByFunctionName(FunctionName, out line);
            if (retVal != Debug_Constant.S_OK)
            {
                iLineInfo = null;
                return retVal;
            }

            iLineInfo = new LineInfo();
            // The function name in the result is the one passed in, not one read back from the
            // debug info.
            iLineInfo.FunctionName = FunctionName;
            iLineInfo.FileName = line.Filename;
            iLineInfo.LineNo = line.Line;
            iLineInfo.StartAddress = line.StartAddress;

            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Evaluates a symbol at the current stack PC and records the outcome in SymbolString.
        /// </summary>
        public int GetSymbolInfo(string SymbolName, out SymbolInfo iSymbolInfo)
        {
            // 芯片运行状态检查
            if (my_device_object.IsChipRunning())
            {
                iSymbolInfo = null;
                return Debug_Constant.S_RunStateError;
            }

            //由于在T10模式下 defaultPC不正确  计算可能会产生错误 所以隐藏运算不出来的局部变量
            int retVal = my_debug_object.GetInfoByExpression(my_device_object.CurrentResource.CurrnetStackPC, SymbolName, out iSymbolInfo);
            // When pcvalue.ini exists under the application's Extensions\Application folder and
            // the stack PC is 0, the result is dropped even if evaluation worked. retVal is still
            // returned unchanged.
            string filePath = Application.StartupPath + @"\Extensions\Application\pcvalue.ini";
            if (File.Exists(filePath))
            {
                if (my_device_object.CurrentResource.CurrnetStackPC == 0)
                {
                    iSymbolInfo = null;
                }
            }
            if (iSymbolInfo == null)
            {
                // SP3 is evaluated but never recorded. Other names add a line such as "count:5",
                // or the fixed failure text.
                if (SymbolName != "SP3")
                {
                    SymbolString = SymbolString + SymbolName + ":无法计算表达式" + "\r\n";
                }
            }
            else
            {
                if (SymbolName != "SP3")
                {
                    this.SymbolString = this.SymbolString + SymbolName + ":" + iSymbolInfo.Value + "\r\n";
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads constants from RomBuffer rather than the chip, so it has no run-state check. For
        /// file type 5 bytes map one to one; otherwise each constant byte is the low byte of a
        /// two-byte word.
        /// </summary>
        public int GetConstValue(uint address, int size, out Dictionary<uint, byte[]> buffer)
        {
            // RomBuffer is filled from the hex file in Initialize on both the simulate and
            // hardware paths.
            byte[] ret = new byte[size];
            for (int i = 0; i < size; i++)
            {
                if (my_debug_object.FileType == 5)
                {
                    ret[i] = RomBuffer[address + i];
                    continue;
                }
                else
                {
                    // Unless RETIA holds the ARCH_INCORRECT_RETIA value, each word's high byte
                    // must equal RETIA. The first mismatch returns ARCH_INCORRECT_RETIA with a
                    // null buffer. Example: address 0x10 and i 1 read byte 0x22 and check byte
                    // 0x23.
                    if (my_disassembly_object.RETIA != Debug_Constant.ARCH_INCORRECT_RETIA)
                    {
                        if (RomBuffer[2 * (address + i) + 1] != my_disassembly_object.RETIA)
                        {
                            buffer = null;
                            return Debug_Constant.ARCH_INCORRECT_RETIA;
                        }
                    }

                    ret[i] = RomBuffer[2 * (address + i)];
                }
            }
            buffer = new Dictionary<uint, byte[]>();
            buffer.Add(address, ret);
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Refused while running; writes the value through the debug info, scoped by the current
        /// stack PC.
        /// </summary>
        public int SetSymbolInfo(string SymbolName, string value, int radix)
        {
            // 芯片运行状态检查
            if (my_device_object.IsChipRunning())
            {
                return Debug_Constant.S_RunStateError;
            }

            my_device_object.ClearRamBuffer();
            int ret = my_debug_object.SetInfoByExpression(my_device_object.CurrentResource.CurrnetStackPC, SymbolName, value);
            return ret;
        }

        public int GetLocalSymbols(out List<SymbolInfo> symbols)
        {
            // These three listings pass the stack PC set by SetStackInfo as their scope and do not
            // check run state.
            int retVal = my_debug_object.GetLocalSymbols(my_device_object.CurrentResource.CurrnetStackPC, out symbols);
            return retVal;
        }
        public int GetGlobalSymbols(out List<SymbolInfo> symbols)
        {
            int retVal = my_debug_object.GetGlobalSymbols(my_device_object.CurrentResource.CurrnetStackPC, out symbols);
            return retVal;
        }

        public int GetGlobalStaticSymbols(out List<SymbolInfo> symbols)
        {
            int retVal = my_debug_object.GetGlobalStaticSymbols(my_device_object.CurrentResource.CurrnetStackPC, out symbols);
            return retVal;
        }

        /// <summary>
        /// Always returns S_OK. A PC outside any section gets its own hex text instead of a name:
        /// 0x1A3 becomes "1a3" before Utils.FixHexString is applied with width 8.
        /// </summary>
        public int GetSectionNameByPC(int pc, out  String section_name)
        {
            Section section;
            int retVal = my_debug_object.GetSectionByPC(pc, out section);
            // 如果PC对应汇编指令，不做处理，如果PC对应未知内容，填充内容的HEX字符串
            if (retVal == Debug_Constant.S_OK)
            {
                section_name = section.Name;
            }
            else
            {
                section_name = Utils.FixHexString(Convert.ToString(pc, 16), 8);
            }
            return Debug_Constant.S_OK;
        }

        internal int GetSectionByPC(int pc, out  Section section)
        {
            return my_debug_object.GetSectionByPC(pc, out section);
        }

        public bool IsPCHasLineNumber(int pc)
        {
            LineNumber ln;
            return my_debug_object.GetLineNumberByPC(pc, out ln) == Debug_Constant.S_OK;
        }
        /// <summary>
        /// Starts the search at the last stack entry. On return, stack_level tells how many entries
        /// were skipped before one with a line was found.
        /// </summary>
        internal int GetLastStackHasLineNumber(out int stack_level, out LineNumber line)
        {
            /*
             * 修复BUG:2619
             * 编译器默认生成AssertFail函数，此函数为写死的汇编，无法反编译，调堆栈时Stack不正确，致使修复BUG2619
             * 在Stack中取堆栈最后一栈，如果AssertFaile()函数调用是处于最后一栈所在的函数
             * 指令无法反编译，没有对应的Stack信息，会导致该函数中的局部变量监控无法找到
             * 从该函数识别，修复为从最后一栈向前遍历，遇到的第一个有LineNumber的栈
             * 来获取局部变量信息
             */
            stack_level = 0;
            int retn = GetStackLineNumber(ref stack_level, out    line);
            if (retn != Debug_Constant.S_OK)
            {
                return retn;
            }
            return Debug_Constant.S_OK;
        }

        //递归函数，遍历找到第一个含有LineNumber的栈
        internal int GetStackLineNumber(ref int stack_level, out LineNumber line)
        {
            int index = my_device_object.CurrentResource.StackInfo.Length - 1 - stack_level;
            if (index < 0)
            {
                line = null;
                return -1;
            }
            int pc = my_device_object.CurrentResource.StackInfo[index].Address;
            int retVal = my_debug_object.GetLineNumberByPC(pc, out line);
            //如果对应的PC没有LineNumber，那么递归寻找
            if (retVal != Debug_Constant.S_OK)
            {
                stack_level = stack_level + 1;
                // When a deeper entry has a line, line comes from that call and stack_level holds
                // that entry's offset from the end.
                retVal = GetStackLineNumber(ref stack_level, out line);
                if (retVal != Debug_Constant.S_OK)
                {
                    return retVal;
                }
            }
            return Debug_Constant.S_OK;
        }

        public int CommandString(string command, out string result)
        {
            // Commands are not supported: result is null and S_NotImplement is returned.
            result = null;
            return Debug_Constant.S_NotImplement;
        }

        /// <summary>
        /// Starts execution with Run(true) after ClearRamBuffer, and refuses if the chip is already
        /// running.
        /// </summary>
        public int Execute()
        {
            // 芯片运行状态检查
            if (my_device_object.IsChipRunning())
            {
                return Debug_Constant.S_RunStateError;
            }

            my_device_object.ClearRamBuffer();
            return my_device_object.Run(true);
        }


        public int CauseBreak()
        {
            // Sends AsyncStop with no run-state check.
            return my_device_object.AsyncStop();
        }

        public int Step(StepType type)
        {
            // A pending virtual step is finished instead of stepping: a running one resets the
            // chip, and a long one only refreshes the view. Either way the mode goes back to
            // None.
            if (Instance.VirtualStep == VirtualStepType.Reset)
            {
                Instance.VirtualStep = VirtualStepType.None;
                return Reset();
            }
            else if (Instance.VirtualStep == VirtualStepType.RefreshMemory)
            {
                Instance.VirtualStep = VirtualStepType.None;
                my_device_object.VirtualRefresh();
                return Debug_Constant.S_OK;
            }
            else
            {
                // The virtual-step checks above run before this run-state check, so a pending
                // Reset goes through even while the chip runs.
                int retVal;

                // 芯片运行状态检查
                if (my_device_object.IsChipRunning())
                {
                    return Debug_Constant.S_RunStateError;
                }

                my_device_object.ClearRamBuffer();

                int first_pc;
                int last_pc;

                switch (type)
                {
                    case StepType.StatementStepIn:
                        // Debug file type 2 makes statement steps act as instruction steps. Other
                        // types step across the current statement's PC range from GetCStepRange.
                        if (my_debug_object.FileType == 2)
                        {
                            return my_device_object.AsmStepIn();
                        }

                        retVal = my_debug_object.GetCStepRange(my_device_object.CurrentResource.CurrentPC, out first_pc, out last_pc);
                        if (retVal != Debug_Constant.S_OK)
                        {
                            return retVal;
                        }
                        // first_pc 0 means the PC is outside the debug info's line ranges. Both
                        // statement step in and over then call CStepIn(0, 0).
                        if (first_pc == 0) // pc不在iprobe，说明执行LIB
                        {
                            return my_device_object.CStepIn(0, 0);
                        }
                        else
                        {
                            return my_device_object.CStepIn(first_pc, last_pc);
                        }

                    case StepType.StatementStepOver:
                        if (my_debug_object.FileType == 2)
                        {
                            return my_device_object.AsmStepOver();
                        }

                        retVal = my_debug_object.GetCStepRange(my_device_object.CurrentResource.CurrentPC, out first_pc, out last_pc);
                        if (retVal != Debug_Constant.S_OK)
                        {
                            return retVal;
                        }
                        if (first_pc == 0) // 不在iprobe， 执行LIB
                        {
                            return my_device_object.CStepIn(0, 0);
                        }
                        else
                        {
                            return my_device_object.CStepOver(first_pc, last_pc);
                        }

                    // Instruction steps ignore the file type and the statement ranges.
                    case StepType.InstructionStepIn:
                        return my_device_object.AsmStepIn();

                    case StepType.InstructionStepOver:
                        return my_device_object.AsmStepOver();

                    // Both step-out kinds share one device call.
                    case StepType.InstructionStepOut:
                    case StepType.StatementStepOut:
                        return my_device_object.StepOut();

                    default:
                        return Debug_Constant.S_Fail;
                }

            }
        }

        /// <summary>
        /// Stops a running chip and ignores the result, writes the SymbolString log, then closes.
        /// Always returns S_OK.
        /// </summary>
        public int Terminate()
        {
            if (my_device_object != null && my_device_object.IsChipRunning())
            {
                my_device_object.Stop();
            }

            Utils.LogSymbolMessage(SymbolString);

            Close();
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// No run-state check; the result of AsyncReset is returned as is.
        /// </summary>
        public int Reset()
        {
            my_device_object.ClearRamBuffer();
            return my_device_object.AsyncReset();
        }

        /// <summary>
        /// Only checks that the line resolves. Matched and new both give S_OK; the created target
        /// is neither pooled nor sent to the device; any other outcome becomes S_Fail.
        /// </summary>
        public int GotoCursor(string file, int line)
        {
            BreakpointInfo source_breakpoint = new BreakpointInfo();
            source_breakpoint.FileName = file;
            source_breakpoint.LineNo = line;
            source_breakpoint.Type = BreakpointInfo.BreakpointType.CodeFileLine;
            BreakpointInfo target;
            int retVal = MatchBreakpoint(source_breakpoint, true, out target);
            if (retVal == Debug_Constant.S_BreakpointMatched)
            {
                return Debug_Constant.S_OK;
            }
            else if (retVal == Debug_Constant.S_BreakpointUnmatched)
            {
                return Debug_Constant.S_OK;
            }
            else
            {
                return Debug_Constant.S_Fail;
            }
        }

        public int SetVarFormat(VarFormat format)
        {
            // Passes the format straight to the debug info.
            return my_debug_object.SetVarFormat(format);
        }
        #region 打开模拟器

        /// <summary>
        /// Searches for probes with the current controller, then may swap in a simulation
        /// controller. Whichever controller ends up in place receives the chip name.
        /// </summary>
        public int GetDeviceInfo(Metadata metadata, out DeviceInfo[] iDeviceInfo)
        {
            object tem;
            // ChipName must be present, because its ToString is compared below.
            metadata.GetMetadata("ChipName", out tem);

            Instance.Logger.LogDebugMessage(@"my_device_object对象：" + my_device_object);
            iDeviceInfo = my_device_object.ResearchDevices();

            Instance.Logger.LogDebugMessage(@"iDebuger.GetDeviceInof:搜索设备完成");
            // ResearchDevices gives null when no probe is attached; that is reported below.
            if (iDeviceInfo != null)
            {
                Instance.Logger.LogDebugMessage(@"设备数量：" + iDeviceInfo.Length);
                foreach (DeviceInfo iDevice in iDeviceInfo)
                {
                    Instance.Logger.LogDebugMessage(iDevice.Name);
                }
            }

            // The swap comes after the probe search, so the device list came from the earlier
            // controller.
            if (tem.ToString() == "simulate" ||tem.ToString()== "ES7P85S")
            {
                Simulate = true;
                my_device_object = new DeviceController85S();
                my_device_object.SetDebugger(this);
            }

            my_device_object.StoreChipName(metadata);
            Instance.Logger.LogDebugMessage(@"iDebuger.GetDeviceInof:StoreChipName");

            // A null probe list gives S_NoValidDevice, even after switching to simulation.
            if (iDeviceInfo == null)
            {
                Instance.Logger.LogDebugMessage(@"iDebuger.GetDeviceInof:S_NoValidDevice");
                return Debug_Constant.S_NoValidDevice;
            }

            Instance.Logger.LogDebugMessage(@"iDebuger.GetDeviceInof:OK");
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Opens a probe. The two recognized device types use their fixed codes. Any other type is
        /// tried against each code in D_SupportDevices in order, and the first one that opens is
        /// kept in Instance.DeviceType.
        /// </summary>
        public int Open(DeviceInfo iDeviceInfo)
        {
            Instance.Logger.LogDebugMessage(@"Open Device:" + iDeviceInfo.Name);
            QUAVONIXDeviceType DeviceType = my_device_object.GetDeviceType(iDeviceInfo);
            Instance.Logger.LogDebugMessage(@"Device Type:" + DeviceType);

            int retVal;
            if (DeviceType == QUAVONIXDeviceType.ESSEMIDEVICE_ESLINK2PRO)
            {
                retVal = my_device_object.OpenDevice(iDeviceInfo, Debug_Constant.D_ESLink2Pro);
                if (retVal == Debug_Constant.S_OK)
                {
                    Instance.DeviceType = Debug_Constant.D_ESLink2Pro;
                    return Debug_Constant.S_OK;
                }
                else
                {
                    Instance.Logger.LogError(@"打开ESLinkII-Pro失败，错误码:" + retVal, false);
                    return retVal;
                }
            }
            else if (DeviceType == QUAVONIXDeviceType.ESSEMIDEVICE_ESLINK2)
            {
                retVal = my_device_object.OpenDevice(iDeviceInfo, Debug_Constant.D_ESLink2);
                if (retVal == Debug_Constant.S_OK)
                {
                    Instance.DeviceType = Debug_Constant.D_ESLink2;
                    return Debug_Constant.S_OK;
                }
                else
                {
                    Instance.Logger.LogError(@"打开ESLinkII失败，错误码:" + retVal, false);
                    return retVal;
                }
            }
            else
            {
                // 发送检查指令
                foreach (int i in Debug_Constant.D_SupportDevices)
                {
                    if (my_device_object.OpenDevice(iDeviceInfo, i) == Debug_Constant.S_OK)
                    {
                        Instance.DeviceType = i;
                        return Debug_Constant.S_OK;
                    }
                }

                Instance.Logger.LogError(@"打开设备失败", false);
                // After all codes fail, the device is closed and S_Fail returned. The
                // recognized-type branches instead return the OpenDevice code without closing.
                my_device_object.CloseDevice();

                return Debug_Constant.S_Fail;
            }
        }

        #endregion

        #region 关闭模拟器
        /// <summary>
        /// Closes the device if one exists, then drops the helpers and DebugCallback;
        /// MemoryCallback, RomBuffer and Simulate keep their values. If CloseDevice throws, the
        /// fields below keep their values too, the exception is logged when a logger exists, and
        /// S_OK is still returned.
        /// </summary>
        public int Close()
        {
            try
            {
                if (my_device_object != null)
                {
                    my_device_object.CloseDevice();
                }

                my_debug_object = null;
                my_device_object = null;
                my_disassembly_object = null;
                DebugCallback = null;

                return Debug_Constant.S_OK;
            }
            catch (Exception e)
            {
                if (Instance.Logger != null)
                {
                    Instance.Logger.LogException(e);
                }
                return Debug_Constant.S_OK;
            }
        }
        #endregion

    }
}
