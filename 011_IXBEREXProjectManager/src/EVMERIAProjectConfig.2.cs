/*
 * Prepares and starts debugging for one project configuration by collecting project properties and
 * chip-table fields into a Metadata bag that Utils.Instance.LaunchDebug consumes. DebugLaunch runs
 * CheckESBurner and then GenMetadata, which first calls SetDebugInfo to refill debug_config with
 * the chip, config word, output paths and memory ranges. When ESBurner.ini is missing, DebugLaunch
 * also runs UpdateDeviceTiming, whose updater reports through UpdateCallback into a progress form.
 * GenMetadata emits a link layout for HR32Bit and CPP projects and an ICD layout for every other
 * type. The same object also hands out the BuildableConfig used to build it.
 */
using System;
using WeldeLia;
using Compiler;
using System.Collections.Generic;
using Configuration;
using System.Windows.Forms;
using System.IO;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell.Interop;
using draleLia.iDebugEngine;
using Utils = draleLia.iDebugEngine.Utils;


namespace IXBEREX.ProjectManager
{
    public class EVMERIAProjectConfig : ProjectConfig
    {
        /// <summary>
        /// LinkDeviceType is the key into the per-device TimingFile, ChipInfo, FirmVersionDict and
        /// timing tables on the link path. It is also the DeviceType recorded after a link launch,
        /// and the two debugger types go into the DebuggerType metadata.
        /// </summary>
        private const int LinkDeviceType = 1538;
        private const int LinkDebuggerType = 32;
        private const int IcdDebuggerType = 8;
        /// <summary>
        /// These are the states UpdateCallback hands to the progress form; Done and Error are
        /// always reported together with 100.
        /// </summary>
        private const int UpdateStateDone = 197377;
        private const int UpdateStateError = -1;
        private const int UpdateStateDownloading = 197376;

        /// <summary>
        /// This is set by an as-cast of the constructor's project, so it is null for any other node
        /// type. Most methods here read project properties through it.
        /// </summary>
        public EVMERIAProjectNode projectNode;

        /// <summary>
        /// SetDebugInfo refills this on each GenMetadata call, and GenMetadata then copies its
        /// values into the metadata.
        /// </summary>
        DebugConfig debug_config;
        private ChipConfig chip_config;
        private BuildableConfig buildableCfg;

        draleLia.iDebugger.ProgressForm update_progress;
        private System.Threading.AutoResetEvent update_event = new System.Threading.AutoResetEvent(false);

        /// <summary>
        /// When true, the next GenMetadata call asks for no download (SkipDownloadHex 2) and
        /// disables the link config download. GenMetadata clears it again, so it affects one launch
        /// only.
        /// </summary>
        public bool NoDownload = false;

        public EVMERIAProjectConfig(ProjectNode project, string configName)
            : base(project, configName)
        {
            debug_config = new DebugConfig();
            chip_config = new ChipConfig();
            projectNode = project as EVMERIAProjectNode;
        }


        /// <summary>
        /// Library projects (EVMERIALib, ES32Lib) produce no executable image, so they report that
        /// they cannot be launched.
        /// </summary>
        public override int QueryDebugLaunch(uint flags, out int fCanLaunch)
        {
            if (projectNode.GetProjectProperty("ProjectType") == "EVMERIALib" || projectNode.GetProjectProperty("ProjectType") == "ES32Lib")
            {
                fCanLaunch = 0;
                return VSConstants.S_OK;
            }

            int ret = base.QueryDebugLaunch(flags, out fCanLaunch);

            return ret;
        }

        public override int DebugLaunch(uint grfLaunch)
        {
            // The steps run in order: set the current project, create a fresh logger, check the
            // burner, build the metadata, update timing if needed, and launch. S_FALSE is returned
            // only when the burner check or the timing update declines. Otherwise S_OK is returned
            // whatever LaunchDebug returns, and only the DeviceType bookkeeping depends on its
            // result.
            EvnoDex.EVMERIALanguageService.SetCurrentProject(projectNode.Url);

            Utils.Instance.Logger = new Log();
            Utils.Instance.Logger.LogDebugMessage("[DebugLaunch]");

            // Check burner
            if (!CheckESBurner())
            {
                Utils.Instance.Logger.LogDebugMessage("[ESBurner check error]");
                return VSConstants.S_FALSE;
            }

            Metadata metadata = GenMetadata(grfLaunch);
            // The timing update runs only when ESBurner.ini is absent from Extensions\Application
            // under the startup path.
            string burner_config = Application.StartupPath + "\\Extensions\\Application\\ESBurner.ini";
            if (!File.Exists(burner_config))
            {
                if (!UpdateDeviceTiming(metadata))
                    return VSConstants.S_FALSE;
            }

            Utils.Instance.Logger.LogDebugMessage("[metadata]");
            int retval = Utils.Instance.LaunchDebug(this.ProjectMgr.Package, metadata);
            if (retval == VSConstants.S_OK)
            {
                // Link-style projects record the fixed LinkDeviceType, while other types take the
                // device type Utils holds after the launch.
                if (projectNode.GetProjectProperty("ProjectType") == "HR32Bit" || projectNode.GetProjectProperty("ProjectType") == "CPP")
                {
                    debug_config.DeviceType = LinkDeviceType;
                }
                else
                {
                    debug_config.DeviceType = Utils.Instance.DeviceType;
                }
            }
            Utils.Instance.Logger.LogDebugMessage("[end]");
            return VSConstants.S_OK;
        }
        #region 更新（UPDATE CALLBACK）
        /// <summary>
        /// This is handed to the updater as its status callback and matches the task text by
        /// substring. The timing-update success text maps to Done, and the device-error and
        /// unsupported-chip texts map to Error, both at 100. Any other text is shown as Downloading
        /// with the reported percent and echoed to the console.
        /// </summary>
        void UpdateCallback(string task, int progress)
        {
            if (task.Contains("时序更新成功"))
            {
                update_progress.UpdateState(UpdateStateDone, 100);
            }
            else if (task.Contains("设备错误"))
            {
                update_progress.UpdateState(UpdateStateError, 100);
            }
            else if (task.Contains("不支持指定芯片"))
            {
                update_progress.UpdateState(UpdateStateError, 100);
            }
            else
            {
                update_progress.UpdateState(UpdateStateDownloading, progress);
                Console.WriteLine(string.Format(task + ":" + progress));
            }
        }

        /// <summary>
        /// Returns false only when the user cancels the device choice; every other path returns
        /// true, so a failed or skipped update does not stop the launch. The outcome is recorded
        /// instead in the PreUpdated metadata flag. S_Ready from the device list means the update
        /// is skipped as already done, and the listed failure codes or a null list skip it with
        /// PreUpdated false.
        /// </summary>
        bool UpdateDeviceTiming(Metadata metadata)
        {
            metadata.SetMetadata("UpdateCallback", new QUAVONIX.UpdateDevice.UpdateDevice.StatusCallback(this.UpdateCallback));
            int retval;
            string[] devices;
            retval = QUAVONIX.UpdateDevice.UpdateDevice.GetQUAVONIXDeviceList(metadata, out devices);
            if (retval == QUAVONIX.UpdateDevice.UpdateDevice.S_Ready)
            {
                metadata.SetMetadata("PreUpdated", true);
                return true;
            }
            else if (retval == QUAVONIX.UpdateDevice.UpdateDevice.S_NoBurner || retval == QUAVONIX.UpdateDevice.UpdateDevice.S_Fail || 
                retval == QUAVONIX.UpdateDevice.UpdateDevice.S_ErrorInfo || devices == null)
            {
                metadata.SetMetadata("PreUpdated", false);
                return true;
            }
            string string_device;
            // A single device is used without asking. With more than one, the user picks, and
            // cancelling that dialog aborts the launch.
            if (devices.Length == 1)
            {
                string_device = devices[0];
            }
            else
            {
                draleLia.iDebugger32.Devices device = new draleLia.iDebugger32.Devices();
                device.SetDevicesList(devices);
                if (device.ShowDialog() != DialogResult.OK)
                    return false;
                else
                    string_device = device.GetDeviceName();
            }
            metadata.SetMetadata("UpdateDevice", string_device);
            // The form is made before the update starts: the updater reports from its own thread at once.
            update_progress = new draleLia.iDebugger.ProgressForm("更新时序", false, null);
            retval = QUAVONIX.UpdateDevice.UpdateDevice.UpdateDeviceInfo(metadata);

            // S_Ready after UpdateDeviceInfo counts as already updated. Any result other than S_OK
            // records PreUpdated false, yet the launch still continues.
            if (retval == QUAVONIX.UpdateDevice.UpdateDevice.S_Ready)
            {
                metadata.SetMetadata("PreUpdated", true);
                return true;
            }
            else if (retval != QUAVONIX.UpdateDevice.UpdateDevice.S_OK)
            {
                metadata.SetMetadata("PreUpdated", false);
                return true;
            }

            // 显示更新提示
            if (update_progress.ShowDialog() == DialogResult.OK)
            {
                // An OK close of the progress dialog sets the flag true and waits one second
                // before returning. Closing it any other way sets the flag false, and both cases
                // continue the launch.
                metadata.SetMetadata("PreUpdated", true);
                System.Threading.Thread.Sleep(1000);
                return true;
            }
            else
            {
                metadata.SetMetadata("PreUpdated", false);
                return true;
            }
        }
        #endregion

        #region 检测烧录器（CHECK QUAVONIX BURNER）
        /// <summary>
        /// Returns false only when the matching burner mutex exists and the user cancels the
        /// prompt. HR32Bit and CPP projects test the first mutex name, and only when DebugTool is
        /// ESLink or HRLink; every other type tests the second name.
        /// </summary>
        bool CheckESBurner()
        {
            try
            {
                string wtf;
                if (projectNode.GetProjectProperty("ProjectType") == "HR32Bit" || projectNode.GetProjectProperty("ProjectType") == "CPP")
                {
                    wtf = "QuavonixBurnerHRLink";
                    string debug_tool = projectNode.GetProjectProperty("DebugTool");
                    if (debug_tool == null || (debug_tool != "ESLink" && debug_tool != "HRLink"))
                        return true;
                }
                else
                {
                    wtf = "QuavonixBurnerHR10M";
                }
                // OpenExisting throws when no mutex of that name exists, and the catch turns that,
                // like any other exception here, into true. The handle serves only as a presence
                // test.
                System.Threading.Mutex _txh = System.Threading.Mutex.OpenExisting(wtf);

                if (MessageBox.Show("ESBurner正在运行，可能对调试造成影响，是否继续", "", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    return true;
                else
                    return false;
            }
            catch
            {
                return true;
            }
        }
        #endregion

        #region 土办法（HELP）
        /// <summary>
        /// SetDebugInfo must run first, because almost every value below comes from debug_config
        /// and the chip-info and timing rows are looked up by the chip name it resolves. The keys
        /// set before the ProjectType branch are common to both layouts.
        /// </summary>
        public Metadata GenMetadata(uint grfLaunch)
        {
            SetDebugInfo();

            //用户项目管理窗口，用于刷新Register和Memory窗口
            ProjectManagerPackage package_root = this.ProjectMgr.Package as ProjectManagerPackage;


            //哎。。。为了多一个BreakPoint押的宝。。。
            if (!debug_config.DebugInterrupt)
            {
                // When interrupt debugging is off, MaxBreakpoints drops by one before it is copied
                // to MaxPoint or BreakpointCount below.
                debug_config.MaxBreakpoints -= 1;
            }

            Dictionary<int, string[]> timing_list = chip_config.GetChipTimingInfo(debug_config.ChipName);

            string[] chip_info_list = chip_config.GetChipInfo(debug_config.ChipName);

            //target file
            string target_file = Path.Combine(debug_config.StartUpPath, "iDebugTarget.exe");


            Metadata metadata = new Metadata();
            metadata.SetMetadata("ChipName", debug_config.ChipName);//!
            metadata.SetMetadata("grfLaunch", grfLaunch);
            metadata.SetMetadata("TargetFile", target_file);
            metadata.SetMetadata("RomSize", debug_config.RomSize);
            metadata.SetMetadata("HexFile", debug_config.HexFile);
            metadata.SetMetadata("DebugBit", chip_info_list[10]);
            metadata.SetMetadata("Processor", debug_config.Processor);

            //refresh the register and memory windows
            OnMemoryCallback callback = package_root.RefreshWindows;
            metadata.SetMetadata("MemoryCallback", callback);

            //erase sector or no erase or normal download
            string erase_option = projectNode.GetProjectProperty("EraseOption", false);
            // SkipDownloadHex is 2 when NoDownload is set or EraseOption is NoErase, 1 for
            // EraseSector, and 0 for anything else, including a missing option. NoDownload wins
            // over EraseSector.
            if (NoDownload || (erase_option != null && erase_option == "NoErase"))
            {
                metadata.SetMetadata("SkipDownloadHex", 2);
            }
            else if (erase_option != null && erase_option == "EraseSector")
            {
                metadata.SetMetadata("SkipDownloadHex", 1);
            }
            else
            {
                metadata.SetMetadata("SkipDownloadHex", 0);
            }

        #region link调试
            // HR32Bit and CPP projects get the link layout, which reads per-device tables under
            // LinkDeviceType. All other types take the ICD layout below.
            if (projectNode.GetProjectProperty("ProjectType") == "HR32Bit" || projectNode.GetProjectProperty("ProjectType") == "CPP")
            {
                metadata.SetMetadata("ISPTiming", chip_config.GetISPTiming(debug_config.ChipName));
                // An empty field 40 gives LostPower 0. Otherwise the field must parse as a decimal
                // int or int.Parse throws.
                if (chip_info_list[40] == "")
                    metadata.SetMetadata("LostPower", 0);
                else
                    metadata.SetMetadata("LostPower", int.Parse(chip_info_list[40]));


                string down_wtf = projectNode.GetProjectProperty("DownloadConfig");
                // Config download is disabled by NoDownload, by any chip name containing HR8P286,
                // by a DownloadConfig of "false", or by a field 44 of "0". Everything else enables
                // it.
                if (NoDownload || debug_config.ChipName.Contains("HR8P286") || (down_wtf != null && down_wtf == "false") || chip_info_list[44] == "0")
                    metadata.SetMetadata("JLinkDownloadConfig", false);
                else
                    metadata.SetMetadata("JLinkDownloadConfig", true);

                metadata.SetMetadata("FirmwareFile", debug_config.StartUpPath + "\\Configure\\Times\\LINKV2\\Update.hex");
                metadata.SetMetadata("DebuggerType", LinkDebuggerType);
                metadata.SetMetadata("TimingFile", debug_config.TimingFile[LinkDeviceType]);
                metadata.SetMetadata("ChipInfo", debug_config.ChipInfo[LinkDeviceType]);
                metadata.SetMetadata("FirmwareVer", debug_config.FirmVersionDict[LinkDeviceType]);
                metadata.SetMetadata("ElfFile", debug_config.ElfFile);

                string gdb_server = Path.Combine(debug_config.StartUpPath, @"Extensions\Application\LinkServer.exe");
                metadata.SetMetadata("GDBServerPath", gdb_server);
                metadata.SetMetadata("GDBPath", debug_config.GdbFile);

                metadata.SetMetadata("TimingIndex", timing_list[LinkDeviceType][2]);
                metadata.SetMetadata("TimingVer", timing_list[LinkDeviceType][3]);
                metadata.SetMetadata("RomStart", debug_config.RomStartAddress);

                // Fields 29 to 35 are hex strings. ConfigStartAddr and ConfigStart carry the same
                // parsed value of field 29.
                metadata.SetMetadata("ConfigStartAddr", Convert.ToUInt32(chip_info_list[29], 16));

                metadata.SetMetadata("ConfigStart", Convert.ToUInt32(chip_info_list[29], 16));
                metadata.SetMetadata("ConfigSize", Convert.ToUInt32(chip_info_list[30], 16));
                metadata.SetMetadata("EncryptAddress", Convert.ToUInt32(chip_info_list[32], 16));
                metadata.SetMetadata("EncryptWord", Convert.ToUInt32(chip_info_list[33], 16));
                metadata.SetMetadata("ChipIDAddress", Convert.ToUInt32(chip_info_list[34], 16));
                metadata.SetMetadata("ChipIDWord", Convert.ToUInt32(chip_info_list[35], 16));

                metadata.SetMetadata("MaxPoint", debug_config.MaxBreakpoints);
                metadata.SetMetadata("RamStart", debug_config.RamStartAddress);
                metadata.SetMetadata("RamSize", debug_config.UserRamSize);

                //默认从main调试
                metadata.SetMetadata("StopOnMain", true);

                metadata.SetMetadata("StartAddress", "__user_config");

                //处理保密配置
                string read_range = "[0x" + Convert.ToString((long)debug_config.RamStartAddress, 16) + ",0x" + Convert.ToString((long)debug_config.UserRamSize, 16) +"]";
                // read_range starts as "[start,size]" in lower-case hex without leading zeros, so
                // start 0x1000 and size 0x800 give "[0x1000,0x800]". A non-empty field 36 is
                // appended as written.
                if (chip_info_list[36] != "")
                    read_range += chip_info_list[36];
                metadata.SetMetadata("ReadableRam", read_range);

                // This key is set only when field 39 holds text.
                if (chip_info_list[39] != "")
                    metadata.SetMetadata("SepcialDebugEnable", chip_info_list[39]);

                
                // Field 38 is a word index into ChipConfig split into 4-digit words. The
                // complemented config is then byte-swapped per 32-bit group before it becomes
                // ConfigWord.
                int config_offset = int.Parse(chip_info_list[38]);             
                string complement_config = CalculateLinkConfigWord(debug_config.ChipConfig, chip_info_list[37], config_offset);
                var effectiveConfig = ChangeEndian(complement_config, 4);
                metadata.SetMetadata("ConfigWord", effectiveConfig);


                string debugTool = projectNode.GetProjectProperty("DebugTool");
                // A missing DebugTool or JLink, the DAPLink family, CKLink and OpenOCD also send
                // the chip's IAP name. Emulator sends the emulator path instead, and Simulate
                // sends nothing extra.
                if (debugTool == null || debugTool == "JLink")
                {
                    metadata.SetMetadata("DebugTool", "JLink");
                    Configuration.IAP iap = chip_config.GetIapInfo(debug_config.ChipName);
                    metadata.SetMetadata("IAP", iap.name);
                }
                else if (debugTool == "Emulator")
                {
                    metadata.SetMetadata("DebugTool", "Emulator");
                    string emu_compiler = Path.Combine(debug_config.StartUpPath, @"Extensions\Application\Emulator\Emulator.exe");
                    metadata.SetMetadata("EmulatorPath", emu_compiler);
                }
                else if (debugTool == "DAPLink" || debugTool == "ESLinkII" || debugTool == "ESLinkIIPro" || debugTool == "ESLinkII-OB")
                {
                    metadata.SetMetadata("DebugTool", "DAPLink");
                    Configuration.IAP iap = chip_config.GetIapInfo(debug_config.ChipName);
                    metadata.SetMetadata("IAP", iap.name);
                }
                else if (debugTool == "CKLink")
                {
                    metadata.SetMetadata("DebugTool", "CKLink");
                    Configuration.IAP iap = chip_config.GetIapInfo(debug_config.ChipName);
                    metadata.SetMetadata("IAP", iap.name);
                }
                else if (debugTool == "OpenOCD")
                {
                    metadata.SetMetadata("DebugTool", "OpenOCD");
                    Configuration.IAP iap = chip_config.GetIapInfo(debug_config.ChipName);
                    metadata.SetMetadata("IAP", iap.name);
                }
                else if (debugTool == "Simulate")
                {
                    metadata.SetMetadata("DebugTool", "Simulate");
                }
                else
                {
                    // Any other value, including ESLink and HRLink, is sent as ESLink.
                    metadata.SetMetadata("DebugTool", "ESLink");
                }

                //CSR registers
                if (debug_config.CSRMap != null && debug_config.CSRMap.Count > 0)
                {
                    metadata.SetMetadata("CSRList", debug_config.CSRMap);
                }
            }
            #endregion

        #region 传统调试
            else 
            {
                //ConfigWord
                metadata.SetMetadata("ConfigWord", debug_config.ChipConfig);

                //非ES32时，加载的Update.hex和初始化的Ram的值
                metadata.SetMetadata("FirmwareFile", debug_config.StartUpPath + "\\Configure\\Times\\ICD\\update.hex"); 
                metadata.SetMetadata("RamSize", (uint)debug_config.RamSize);
                //Debugger Type
                metadata.SetMetadata("DebuggerType", IcdDebuggerType);

                //timing file
                metadata.SetMetadata("TimingFile", debug_config.TimingFile);


                //加载ICD调试的3个时序
                Dictionary<int, Tuple<int, int>> timing_address = new Dictionary<int, Tuple<int, int>>();
                // Only timing entries whose field 4 contains ";" contribute. Its first two parts
                // are parsed as hex into a pair under the same key, so "100;200" gives (256, 512).
                foreach (KeyValuePair<int, string[]> timing in timing_list)
                {
                    if (timing.Value[4] != null && timing.Value[4].Contains(";"))
                    {
                        string[] timing_extends = timing.Value[4].Split(';');
                        Tuple<int, int> addrs = new Tuple<int, int>(Convert.ToInt32(timing_extends[0],16), Convert.ToInt32(timing_extends[1], 16));
                        timing_address.Add(timing.Key, addrs);
                    }
                }
                metadata.SetMetadata("TimingAddress", timing_address);
                
                
                //chip info
                metadata.SetMetadata("ChipInfo", debug_config.ChipInfo);
                metadata.SetMetadata("FirmVersion", debug_config.FirmVersionDict);

                //condition breakpoint
                metadata.SetMetadata("ConditionBreakpoint", debug_config.ConditionBreak);

                metadata.SetMetadata("DebugInterrupt", debug_config.DebugInterrupt);
                metadata.SetMetadata("VerifyAfterDownload", false);
                metadata.SetMetadata("EEPRomAddr", debug_config.EEPInfo.startaddr);
                metadata.SetMetadata("EEPRomSize", debug_config.EEPInfo.size);
                metadata.SetMetadata("EEPRomType", debug_config.EEPInfo.wordtype);
                metadata.SetMetadata("IDBFile", Path.ChangeExtension(debug_config.CoffFile, "idb"));
                metadata.SetMetadata("ProcessFile", debug_config.ProcessFile);
                metadata.SetMetadata("PtrLength", debug_config.PtrLenth);
                metadata.SetMetadata("OperationSetting", debug_config.OperateSetting);
                metadata.SetMetadata("BreakpointCount", debug_config.MaxBreakpoints);
                metadata.SetMetadata("SFRRange", debug_config.SFRRanges);
                metadata.SetMetadata("InstBits", chip_info_list[15]);
            }
            #endregion

            // Clearing the flag here limits a NoDownload request to the metadata built by this one
            // call.
            NoDownload = false;

            return metadata;
        }

        /// <summary>
        /// Reverses the byte order inside each group of len bytes (2*len hex digits) and drops any
        /// trailing partial group. With len 4, "EDCB1234" becomes "3412CBED".
        /// </summary>
        private string ChangeEndian(string source, int len)
        {
            string re = "";
            for (int i = 0; i < source.Length / len / 2; i++)
            {
                for (int j = len - 1; j >= 0; j--)
                    re += source.Substring( i * len * 2 + j * 2, 2);
            }
            return re;
        }

        /// <summary>
        /// Turns the 4-digit words of source into one 8-digit pair per odd index. Each pair is the
        /// complement of the odd word followed by that word, except at the index named first in
        /// encryptbit, where the preceding even word is kept instead. With no encryptbit, the words
        /// AAAA,1234,BBBB,5678 give "EDCB1234A9875678".
        /// </summary>
        private string CalculateLinkConfigWord(string source, string encryptbit, int config_offset)
        {
            string re = "";
            int begin = -1;
            if (encryptbit != "")
            {
                string[] encrypts = encryptbit.Split(';');
                begin = int.Parse(encrypts[0]);
            }

            string[] all_word = GetStringArray(source, 4);
            // The word two places after config_offset becomes the complement of the word at
            // config_offset. It reaches the output only when begin equals config_offset + 3, since
            // only the begin pair copies an even word, and config_offset + 2 must lie inside the
            // array.
            all_word[config_offset + 2] = GetComplement(all_word[config_offset]);
            
            for (int i = 1; i < all_word.Length; i += 2)
            {
                if (i == begin)
                {
                    re = re + all_word[i - 1] + all_word[i];
                }
                else
                {
                    re = re + GetComplement(all_word[i]) + all_word[i];
                }
            }
            return re;
        }

        /// <summary>
        /// Subtracting from 0xFFFF flips all 16 bits, and the short overload of Convert.ToString
        /// prints the 16-bit pattern. So "1234" gives "EDCB", padded to four upper-case digits.
        /// </summary>
        private string GetComplement(string word)
        {
            short word_num = Convert.ToInt16(word, 16);
            short com_num = (short)(Convert.ToUInt16("FFFF", 16) - word_num);
            return Convert.ToString(com_num, 16).PadLeft(4,'0').ToUpper();
        }

        /// <summary>
        /// Cuts str into chunks of len characters, with a shorter last chunk when the length is not
        /// a multiple of len. "ABCDEF" with 4 gives "ABCD" and "EF", and an empty string gives an
        /// empty array.
        /// </summary>
        private string[] GetStringArray(string str, int len)
        {
            int num = 0;
            if (str.Length % len == 0)
            {
                num = str.Length / len;
            }
            else
            {
                num = str.Length / len + 1;
            }
            string[] result = new string[num];
            for (int i = 0, sum = 0; i < num; sum += len, i++)
            {
                if (sum + len > str.Length)
                {
                    len = str.Length - sum;
                }
                result[i] = str.Substring(sum, len);
            }
            return result;
        }
        
        /// <summary>
        /// Besides refilling debug_config, this checks and selects the toolchain and marks this
        /// node as the package's DebuggingProjectNode. Unlike StartBuild, it ignores the result of
        /// CheckToolchains.
        /// </summary>
        private void SetDebugInfo()
        {
            EVMERIAProjectNode TargetNode = this.projectNode;
            TargetNode.CheckToolchains(true);

            ProjectManagerPackage package_root = this.projectNode.Package as ProjectManagerPackage;
            package_root.SetToolChain(TargetNode);

            package_root.DebuggingProjectNode = TargetNode;

            //ChipName
            string chip_name = TargetNode.GetProjectProperty("ChipType", false);
            // A missing chip type or the $defaultchip$ placeholder falls back to the first chip
            // GetUsefulChips lists for the project type. The config word falls back the same way
            // to that chip's default.
            if (chip_name == null || chip_name == "$defaultchip$")
                debug_config.ChipName = chip_config.GetUsefulChips(TargetNode.GetProjectProperty("ProjectType"))[0];
            else
                debug_config.ChipName = chip_name;

            //chip configword
            string chip_config_word = TargetNode.GetProjectProperty("ChipConfig", false); 
            if (chip_config_word == null || chip_config_word == "$defaultconfig$" || chip_config_word == "")
                debug_config.ChipConfig = chip_config.GetDefaultConfig(debug_config.ChipName);
            else
                debug_config.ChipConfig = chip_config_word;


            //condition break
            string condition_break = TargetNode.GetProjectProperty("ConditionBreak", false);
            if (condition_break == null || condition_break == "")
                debug_config.ConditionBreak = "";
            else
                debug_config.ConditionBreak = condition_break;

            //debug interrupt
            string debug_interrupt = TargetNode.GetProjectProperty("DebugInterrupt", false);
            // DebugInterrupt stays on unless the property holds text other than "true".
            // VerifyAfterDownload stays off unless the property holds text other than "false".
            if (debug_interrupt == null || debug_interrupt == "true")
                debug_config.DebugInterrupt = true;
            else
                debug_config.DebugInterrupt = false;


            string verify_after_download = TargetNode.GetProjectProperty("VerifyAfterDownload", false);
            if (verify_after_download == null || verify_after_download == "false")
                debug_config.VerifyAfterDownload = false;
            else
                debug_config.VerifyAfterDownload = true;

            string target_path = TargetNode.GetProjectProperty("TargetPath", false);
            string project_name = TargetNode.GetProjectProperty("Name", false);

            if (target_path == null)
                target_path = "";
            // The path rule matches BuildableConfig.GetDependFiles. EVMERIA projects use a .ccof
            // symbol file and all other types use .cof, from which the ICD layout later derives
            // the .idb name.
            if (target_path.Contains(":"))
            {
                debug_config.HexFile = Path.Combine(target_path, project_name + ".hex");
                if (TargetNode.GetProjectProperty("ProjectType") == "EVMERIA")
                    debug_config.CoffFile = Path.Combine(target_path, project_name + ".ccof");
                else
                    debug_config.CoffFile = Path.Combine(target_path, project_name + ".cof");
            }
            else
            {
                debug_config.HexFile = Path.Combine(TargetNode.ProjectFolder + "\\" + target_path, project_name + ".hex");
                if (TargetNode.GetProjectProperty("ProjectType") == "EVMERIA")
                    debug_config.CoffFile = Path.Combine(TargetNode.ProjectFolder + "\\" + target_path, project_name + ".ccof");
                else
                    debug_config.CoffFile = Path.Combine(TargetNode.ProjectFolder + "\\" + target_path, project_name + ".cof");
            }

            //set Gcc debug info
            if (TargetNode.GetProjectProperty("ProjectType") == "HR32Bit" || TargetNode.GetProjectProperty("ProjectType") == "CPP")
            {
                debug_config.ElfFile = Path.ChangeExtension(debug_config.HexFile, "elf");

                // Any non-empty ResetFunc value yields "main", not the value itself.
                string stop_on_main = TargetNode.GetProjectProperty("ResetFunc");
                if (stop_on_main == null || stop_on_main == "")
                    debug_config.ResetFunction = "";
                else
                    debug_config.ResetFunction = "main";

                string[] chipInfo = chip_config.GetChipInfo(debug_config.ChipName);
                string user_defined_rom = TargetNode.GetProjectProperty("UseUserLDFile");
                // A missing, empty or TRUE UseUserLDFile takes ROM from fields 31 and 0 and RAM
                // from the fixed start and debug_config.RamSize. Otherwise GCCRomSize, read as
                // hex, may override only the ROM size, and GCCRamSize, when set, overrides both
                // RAM start and size.
                if (user_defined_rom == null || user_defined_rom == "" || user_defined_rom.ToUpper() == "TRUE")
                {
                    debug_config.RomStartAddress = Convert.ToUInt32(chipInfo[31], 16);
                    // Field 0 is parsed as decimal and doubled, so "32768" gives a RomSize of
                    // 65536, while field 31 is parsed as hex.
                    debug_config.RomSize = Convert.ToInt32(chipInfo[0]) * 2;
                    debug_config.RamStartAddress = 536870912U;
                    debug_config.UserRamSize = (uint)debug_config.RamSize;
                }
                else
                {

                    string gcc_rom_size = TargetNode.GetProjectProperty("GCCRomSize");
                    string gcc_rom_address = TargetNode.GetProjectProperty("GCCRomAddress");
                    if (gcc_rom_size == null || gcc_rom_size == "")
                    {
                        //如果不指定大小，就取表格里的大小（默认和指定的size一致）
                        debug_config.RomStartAddress = Convert.ToUInt32(chipInfo[31], 16);
                        debug_config.RomSize = Convert.ToInt32(chipInfo[0]) * 2;
                    }
                    else
                    {
                        //如果指定了大小，起始位置仍取表格中的起始位置
                        debug_config.RomStartAddress = Convert.ToUInt32(chipInfo[31], 16);
                        debug_config.RomSize = Convert.ToInt32(gcc_rom_size, 16);
                    }

                    string gcc_ram_size = TargetNode.GetProjectProperty("GCCRamSize");
                    string gcc_ram_address = TargetNode.GetProjectProperty("GCCRamAddress");
                    if (gcc_ram_size == null || gcc_ram_size == "")
                    {
                        debug_config.RamStartAddress = 536870912U;
                        debug_config.UserRamSize = (uint)debug_config.RamSize;
                    }
                    else
                    {
                        // The RAM start is taken from GCCRamAddress only when GCCRamSize is set. A
                        // null address makes Convert.ToUInt32 return 0.
                        debug_config.RamStartAddress = Convert.ToUInt32(gcc_ram_address, 16);
                        debug_config.UserRamSize = Convert.ToUInt32(gcc_ram_size, 16);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The BuildableConfig is created on the first call and the same instance is returned
        /// afterwards. Passing this lets its proj_config cast succeed.
        /// </summary>
        public override int get_BuildableProjectCfg(out IVsBuildableProjectCfg pb)
        {
            if (buildableCfg == null)
                buildableCfg = new BuildableConfig(this);
            pb = buildableCfg;
            return VSConstants.S_OK;
        }

        public void ResetWindows()
        {
        }


        private static Guid debuggerID = new Guid("{B37525C5-D061-4FD0-A595-FE13288A93A5}");

        public int DownloadHex(uint grfLaunch)
        {
            return VSConstants.S_OK;
        }
    }

}
