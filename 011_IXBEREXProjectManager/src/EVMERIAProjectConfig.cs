/*
 * Supplies a Visual Studio project configuration that starts hardware debugging and hands out the
 * build configuration. DebugLaunch binds the language service to this project and asks the user
 * whether to continue when a burner program holds its mutex. It then builds a metadata bag with
 * GenMetadata, lets UpdateDeviceTiming add timing-update results to that same bag, and passes the
 * bag to the debug engine. GenMetadata first runs SetDebugInfo, which fills the shared
 * debug_config from project properties and chip tables, then writes either the HR32Bit/CPP key set
 * or the other key set. NoDownload is a one-shot switch that GenMetadata clears after use.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

using IXBEREX.EvnoDex;

namespace IXBEREX.ProjectManager
{
    public class EVMERIAProjectConfig : Microsoft.VisualStudio.Project.ProjectConfig
    {
        /// <summary>
        /// Set by an 'as' cast in the constructor, so it is null for other node types; every method
        /// here dereferences it.
        /// </summary>
        public EVMERIAProjectNode projectNode;
        /// <summary>
        /// One instance per configuration, refilled by SetDebugInfo on each GenMetadata call;
        /// GenMetadata also changes MaxBreakpoints on it in place.
        /// </summary>
        private Configuration.DebugConfig debug_config;
        private Configuration.ChipConfig chip_config;

        private BuildableConfig buildableCfg;

        /// <summary>
        /// When true, the next GenMetadata sets SkipDownloadHex to 2 and JLinkDownloadConfig to
        /// false, then resets it to false.
        /// </summary>
        public bool NoDownload = false;

        /// <summary>
        /// Created in UpdateDeviceTiming just before UpdateDeviceInfo; UpdateCallback writes
        /// progress into it, so the callback needs it to exist first.
        /// </summary>
        private draleLia.iDebugger.ProgressForm update_progress;//升级进度条
        private System.Threading.AutoResetEvent update_event = new System.Threading.AutoResetEvent(false);
        public EVMERIAProjectConfig(Microsoft.VisualStudio.Project.ProjectNode project, string configName)
            : base(project, configName)
        {
            debug_config = new Configuration.DebugConfig();
            chip_config = new Configuration.ChipConfig();
            projectNode = project as EVMERIAProjectNode;
        }

        public override int QueryDebugLaunch(uint flags, out int fCanLaunch)
        {
            // Static library projects answer "cannot launch" with S_OK rather than an error, so
            // the command is just disabled.
            if (projectNode.GetProjectProperty("ProjectType") == "EVMERIALib" || projectNode.GetProjectProperty("ProjectType") == "ES32Lib")//静态库项目，不启用启动调试功能
            {
                fCanLaunch = 0;
                return VSConstants.S_OK;
            }

            return base.QueryDebugLaunch(flags, out fCanLaunch);
        }

        //调试执行
        public override int DebugLaunch(uint grfLaunch)
        {
            // seal the compiler; all debugging API must called after this
            EvnoDex.EVMERIALanguageService.SetCurrentProject(projectNode.Url);

            //step1: 启动调试进程，给iDebugTarget传参数，
            
            #region 预换芯片时序
            if (!CheckESBurner())//提醒用户关闭ESBurner
            {
                // S_FALSE stops the launch quietly when the user declines to continue while the
                // burner mutex exists.
                return VSConstants.S_FALSE;
            }

            // GenMetadata runs before the timing update because UpdateDeviceTiming adds
            // UpdateCallback, UpdateDevice and PreUpdated to this same object, which LaunchDebug
            // then receives.
            WeldeLia.Metadata metadata = GenMetadata(grfLaunch);
            if (!UpdateDeviceTiming(metadata))//预更芯片时序
            {
                // Only a cancelled device selection returns false here; every other timing outcome
                // lets the launch continue.
                return VSConstants.S_FALSE;
            }
            #endregion

            int ret = draleLia.iDebugEngine.Utils.Instance.LaunchDebug(ProjectMgr.Package, metadata);
            if (ret == VSConstants.S_OK)
            {
                // HR32Bit and CPP projects record a fixed device type; the other types take
                // whatever the debug engine detected.
                if (projectNode.GetProjectProperty("ProjectType") == "HR32Bit" || projectNode.GetProjectProperty("ProjectType") == "CPP")
                {
                    debug_config.DeviceType = WeldeLia.DEVICE_TYPE_FOR_USER.Target_HR32Bit;
                }
                else
                {
                    debug_config.DeviceType = draleLia.iDebugEngine.Utils.Instance.DeviceType;
                }
            }

            // S_OK is returned whatever LaunchDebug gave; DeviceType is updated only when the
            // launch returned S_OK.
            return VSConstants.S_OK;
        }

        #region 预换芯片时序
        /// <summary>
        /// Matched by substring of the task text, in this order. Only the success text gives
        /// 0x30301, the two error texts give -1, and any other text passes its progress through.
        /// update_progress is made before UpdateDeviceInfo starts the update.
        /// </summary>
        private void UpdateCallback(string task, int progress)
        {
            if (task.Contains("时序更新成功"))
            {
                update_progress.UpdateState(0x30301, 100);
            }
            else if (task.Contains("设备错误"))
            {
                update_progress.UpdateState(-1, 100);
            }
            else if (task.Contains("不支持指定芯片"))
            {
                update_progress.UpdateState(-1, 100);
            }
            else
            {
                update_progress.UpdateState(0x30300, progress);
                Console.WriteLine(task + ":" + progress);
            }
        }

        /// <summary>
        /// Returns false only when the user closes the device selection dialog without OK; every
        /// other path returns true after recording PreUpdated as true or false.
        /// </summary>
        private bool UpdateDeviceTiming(WeldeLia.Metadata metadata)
        {
            // The callback is registered before any query, so the updater can report through
            // UpdateCallback as soon as it starts.
            metadata.SetMetadata("UpdateCallback", new QUAVONIX.UpdateDevice.UpdateDevice.StatusCallback(UpdateCallback));

            #region 1.预先询问
            int ret;
            string[] devices;
            ret = QUAVONIX.UpdateDevice.UpdateDevice.GetQUAVONIXDeviceList(metadata, out devices);
            // S_Ready means the timing is already current. No burner, failure, error info or a
            // null list record PreUpdated false and still allow the launch. Any other code goes on
            // to device selection.
            if (ret == QUAVONIX.UpdateDevice.UpdateDevice.S_Ready)
            {
                metadata.SetMetadata("PreUpdated", true);
                return true;
            }
            else if (ret == QUAVONIX.UpdateDevice.UpdateDevice.S_NoBurner || ret == QUAVONIX.UpdateDevice.UpdateDevice.S_Fail || ret == QUAVONIX.UpdateDevice.UpdateDevice.S_ErrorInfo || devices == null)
            {
                metadata.SetMetadata("PreUpdated", false);
                return true;
            }
            #endregion

            #region 2.设备选择
            string dev_name;
            // Exactly one device is used without asking; any other count, including zero, opens
            // the selection dialog.
            if (devices.Length == 1)
            {
                dev_name = devices[0];
            }
            else
            {
                draleLia.iDebugger32.Devices dlg = new draleLia.iDebugger32.Devices();
                dlg.SetDevicesList(devices);
                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }

                dev_name = dlg.GetDeviceName();
            }
            #endregion 2.设备选择

            #region 3.芯片时序预更
            metadata.SetMetadata("UpdateDevice", dev_name);
            // The form is made before the update starts: the updater reports from its own thread at once.
            update_progress = new draleLia.iDebugger.ProgressForm("更新时序", false, null);
            ret = QUAVONIX.UpdateDevice.UpdateDevice.UpdateDeviceInfo(metadata);
            // S_Ready from the update means nothing had to change. S_OK means the update is
            // running and the progress form is shown modally, and only an OK close counts as
            // pre-updated.
            if (ret == QUAVONIX.UpdateDevice.UpdateDevice.S_Ready)
            {
                metadata.SetMetadata("PreUpdated", true);
                return true;
            }
            if (ret == QUAVONIX.UpdateDevice.UpdateDevice.S_OK)
            {
                if (update_progress.ShowDialog() == DialogResult.OK)
                {
                    metadata.SetMetadata("PreUpdated", true);
                    System.Threading.Thread.Sleep(1000);
                    return true;
                }
            }
            // Any other result, or a progress form not closed with OK, records PreUpdated false,
            // but the method still returns true.
            metadata.SetMetadata("PreUpdated", false);
            #endregion 3.芯片时序预更

            return true;
        }

        private bool CheckESBurner()//检测ESBurner是否存在
        {
            try
            {
                string mutexName;
                // HR32Bit and CPP projects check their burner mutex only when DebugTool is ESLink
                // or HRLink; any other tool, or none, skips the check.
                if (projectNode.GetProjectProperty("ProjectType") == "HR32Bit" || projectNode.GetProjectProperty("ProjectType") == "CPP")
                {
                    mutexName = "QuavonixBurnerHRLink";

                    //HRLINK连接方式，不处理
                    string factoryPgmPort = projectNode.GetProjectProperty("DebugTool");
                    if (factoryPgmPort == null || (factoryPgmPort != "ESLink" && factoryPgmPort != "HRLink"))
                    {
                        return true;
                    }
                }
                else
                {
                    mutexName = "QuavonixBurnerHR10M";
                }
                // OpenExisting throws when no such mutex exists, and the catch below turns that,
                // or any other exception, into true.
                System.Threading.Mutex.OpenExisting(mutexName);
                if (System.Windows.Forms.MessageBox.Show("ESBurner正在运行，可能对调试造成影响，是否继续", "", System.Windows.Forms.MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return true;
            }
        }
        #endregion

        /// <summary>
        /// 生成调试进程配置文件
        /// </summary>
        #region generate metadata
        public WeldeLia.Metadata GenMetadata(uint grfLaunch)
        {
            // Must run first: it sets ChipName, ChipConfig, file paths and ROM/RAM values that
            // every lookup below reads, and it also sets the toolchain and DebuggingProjectNode.
            SetDebugInfo(); //解析项目配置，设置调试信息
            ProjectManagerPackage vsPackage = ProjectMgr.Package as ProjectManagerPackage;

            if (!debug_config.DebugInterrupt)//不使用断点，需多留出一个有效断点用于连续运行
            {
                // Example: MaxBreakpoints 4 becomes 3, and that reduced value is what MaxPoint or
                // BreakpointCount receives below.
                debug_config.MaxBreakpoints--;
            }
            // time_info is keyed by device type as int; the HR32Bit branch reads fields [2] and
            // [3] of its entry, and the other branch reads field [4] of each entry.
            Dictionary<int, string[]> time_info = chip_config.GetChipTimingInfo(debug_config.ChipName);
            string[] chip_config_info = chip_config.GetChipInfo(debug_config.ChipName);

            string targetFileName = System.IO.Path.Combine(debug_config.StartUpPath, "iDebugTarget.exe");
            WeldeLia.Metadata metadata = new WeldeLia.Metadata();
            metadata.SetMetadata("ChipName", debug_config.ChipName);
            metadata.SetMetadata("grfLaunch", grfLaunch);
            metadata.SetMetadata("TargetFile", targetFileName);
            metadata.SetMetadata("RomSize", debug_config.RomSize);
            metadata.SetMetadata("HexFile", debug_config.HexFile);
            metadata.SetMetadata("DebugBit", chip_config_info[10]);
            metadata.SetMetadata("Processor", debug_config.Processor);
            WeldeLia.OnMemoryCallback call_back = new WeldeLia.OnMemoryCallback(vsPackage.RefreshWindows);
            metadata.SetMetadata("MemoryCallback",call_back);

            #region 是否擦出/下载程序到FLASH,默认是擦出并下载
            string is_erase = projectNode.GetProjectProperty("EraseOption", false);
            // NoDownload or EraseOption "NoErase" gives 2, "EraseSector" gives 1, and a missing or
            // any other value gives 0, which means full erase and download.
            if (NoDownload || (is_erase != null && is_erase == "NoErase"))//不擦出，不下载程序
            {
                metadata.SetMetadata("SkipDownloadHex", 2);
            }
            else if (is_erase != null && is_erase == "EraseSector")//刷出用到的扇区
            {
                metadata.SetMetadata("SkipDownloadHex", 1);
            }
            else//全片擦出，并下载
            {
                metadata.SetMetadata("SkipDownloadHex", 0);
            }
            #endregion

            if (projectNode.GetProjectProperty("ProjectType") == "HR32Bit" || projectNode.GetProjectProperty("ProjectType") == "CPP")//HR32Bit
            {
                metadata.SetMetadata("ISPTiming", chip_config.GetISPTiming(debug_config.ChipName));
                
                #region 是否有溢出功能
                // An empty field [40] sends LostPower 0; otherwise the field must parse as an
                // integer.
                if (chip_config_info[40] == "")
                {
                    metadata.SetMetadata("LostPower", 0);
                }
                else
                {
                    metadata.SetMetadata("LostPower", Int32.Parse((chip_config_info[40])));
                }
                #endregion

                //判断是否需要下载配置字
                string is_download = projectNode.GetProjectProperty("DownloadConfig");
                // The configuration word is not downloaded if any of four conditions holds:
                // NoDownload is set, the chip name contains HR8P286, DownloadConfig is "false", or
                // chip field [44] is "0".
                if (NoDownload || debug_config.ChipName.Contains("HR8P286") || (is_download != null && is_download == "false") || chip_config_info[44]=="0")
                {
                    metadata.SetMetadata("JLinkDownloadConfig", false);
                }
                else
                {
                    metadata.SetMetadata("JLinkDownloadConfig", true);
                }

                metadata.SetMetadata("FirmwareFile", debug_config.StartUpPath + @"\Configure\Times\LINKV2\Update.hex");//新增Link Server参数
                metadata.SetMetadata("DebuggerType", 32);//新增Link Server参数
                // TimingFile, ChipInfo and FirmVersionDict are indexed by device type, and only
                // the HR32Bit entry is passed in this branch.
                metadata.SetMetadata("TimingFile", debug_config.TimingFile[(int)WeldeLia.DEVICE_TYPE_FOR_USER.Target_HR32Bit]);//新增Link Server参数
                metadata.SetMetadata("ChipInfo", debug_config.ChipInfo[(int)WeldeLia.DEVICE_TYPE_FOR_USER.Target_HR32Bit]);//新增Link Server参数
                metadata.SetMetadata("FirmwareVer", debug_config.FirmVersionDict[(int)WeldeLia.DEVICE_TYPE_FOR_USER.Target_HR32Bit]);//新增Link Server参数
                metadata.SetMetadata("ElfFile", debug_config.ElfFile);//新增Link Server参数
                string temp = System.IO.Path.Combine(debug_config.StartUpPath, @"Extensions\Application\LinkServer.exe");
                metadata.SetMetadata("GDBServerPath",temp);
                metadata.SetMetadata("GDBPath", debug_config.GdbFile);
                metadata.SetMetadata("TimingIndex", time_info[(int)WeldeLia.DEVICE_TYPE_FOR_USER.Target_HR32Bit][2]);//新增Link Server参数
                metadata.SetMetadata("TimingVer", time_info[(int)WeldeLia.DEVICE_TYPE_FOR_USER.Target_HR32Bit][3]);//新增Link Server参数
                metadata.SetMetadata("RomStart", debug_config.RomStartAddress);//新增Link Server参数
                #region 配置字的起始地址,JLink用到的参数
                metadata.SetMetadata("ConfigStartAddr", Convert.ToUInt32(chip_config_info[29], 16));
                #endregion
                #region　配置字的起始地址,ESLink和EmalationBox用到的参数
                // The same field [29] address is sent under two keys: ConfigStartAddr and
                // ConfigStart.
                metadata.SetMetadata("ConfigStart", Convert.ToUInt32(chip_config_info[29], 16));
                #endregion
                metadata.SetMetadata("ConfigSize", Convert.ToUInt32(chip_config_info[30], 16)); //新增Link Server参数
                metadata.SetMetadata("EncryptAddress", Convert.ToUInt32(chip_config_info[32], 16)); //新增Link Server参数
                metadata.SetMetadata("EncryptWord", Convert.ToUInt32(chip_config_info[33], 16)); //新增Link Server参数
                metadata.SetMetadata("ChipIDAddress", Convert.ToUInt32(chip_config_info[34], 16));
                metadata.SetMetadata("ChipIDWord", Convert.ToUInt32(chip_config_info[35], 16));
                metadata.SetMetadata("MaxPoint", debug_config.MaxBreakpoints); //新增Link Server参数
                metadata.SetMetadata("RamStart", debug_config.RamStartAddress); //新增Link Server参数
                metadata.SetMetadata("RamSize", debug_config.UserRamSize);//新增Link Server参数
                // Convert.ToString with base 16 gives lowercase digits. Example: RAM at 0x20000000
                // with size 0x2000 gives "[0x20000000,0x2000]", and a non-empty field [36] is
                // appended unchanged.
                string readable_ram = "[0x"+Convert.ToString((long)debug_config.RamStartAddress,16) + ",0x"+Convert.ToString((long)debug_config.UserRamSize,16)+"]";
                if (chip_config_info[36] != "")
                {
                    readable_ram = readable_ram + chip_config_info[36];
                }
                metadata.SetMetadata("ReadableRam", readable_ram);//新增Link Server参数
                if (chip_config_info[39] != "")
                {
                    metadata.SetMetadata("SepcialDebugEnable", chip_config_info[39]);
                }
                int config_offset = Int32.Parse(chip_config_info[38]);

                #region 获取写Link配置字的数据
                // First the config word is rebuilt into word/complement pairs, and then
                // ChangeEndian with len 4 reverses the four bytes inside each 8-digit group.
                string source_word = CalculateLinkConfigWord(debug_config.ChipConfig, chip_config_info[37], config_offset);//算出标准格式
                #endregion
                
                string config_word = ChangeEndian(source_word, 4);//变换字序，以配置字为单位，将低位放到高位;
                metadata.SetMetadata("ConfigWord", config_word); //新增Link Server参数

                #region 调试工具是JLink还是Emulator
                string debug_tool = projectNode.GetProjectProperty("DebugTool");
                // A missing DebugTool or "JLink" gives JLink. Emulator gets an executable path.
                // DAPLink and ESLinkII both report "DAPLink". Those three and CKLink and OpenOCD
                // add the chip's IAP name, and any other value falls back to ESLink without IAP.
                if (debug_tool == null || debug_tool == "JLink")
                {
                    metadata.SetMetadata("DebugTool", "JLink");

                    #region 获取IAP型号
                    Configuration.IAP iap_info = chip_config.GetIapInfo(debug_config.ChipName);
                    metadata.SetMetadata("IAP", iap_info.name);
                    #endregion
                }
                else if (debug_tool == "Emulator")
                {
                    metadata.SetMetadata("DebugTool", "Emulator");
                    string emu_path = System.IO.Path.Combine(debug_config.StartUpPath, @"Extensions\Application\Emulator\Emulator.exe");
                    metadata.SetMetadata("EmulatorPath", emu_path);
                }
                else if (debug_tool == "DAPLink" || debug_tool == "ESLinkII")
                {
                    metadata.SetMetadata("DebugTool", "DAPLink");
                    Configuration.IAP iap_info = chip_config.GetIapInfo(debug_config.ChipName);
                    metadata.SetMetadata("IAP", iap_info.name);
                }
                else if (debug_tool == "CKLink")
                {
                    metadata.SetMetadata("DebugTool", "CKLink");
                    Configuration.IAP iap_info = chip_config.GetIapInfo(debug_config.ChipName);
                    metadata.SetMetadata("IAP", iap_info.name);
                }
                else if (debug_tool == "OpenOCD")
                {
                    metadata.SetMetadata("DebugTool", "OpenOCD");
                    Configuration.IAP iap_info = chip_config.GetIapInfo(debug_config.ChipName);
                    metadata.SetMetadata("IAP", iap_info.name);
                }
                else
                    metadata.SetMetadata("DebugTool", "ESLink");

                #endregion 调试工具是JLink还是Emulator

                if (debug_config.CSRMap != null && debug_config.CSRMap.Count > 0)
                {
                    metadata.SetMetadata("CSRList", debug_config.CSRMap);
                }
            }
            else //HR4.0 IVM,ES32
            {
                #region HR4.0 不必向PDebug传参数
                // Unlike the HR32Bit branch, the raw ChipConfig string and the whole TimingFile
                // array are passed unchanged here.
                metadata.SetMetadata("ConfigWord", debug_config.ChipConfig);
                metadata.SetMetadata("FirmwareFile", debug_config.StartUpPath + @"\Configure\Times\ICD\update.hex");
                metadata.SetMetadata("RamSize", (uint)debug_config.RamSize);
                metadata.SetMetadata("DebuggerType", 8);//老版本的ICD
                metadata.SetMetadata("TimingFile", debug_config.TimingFile);
                Dictionary<int, Tuple<int, int>> TimingAddress = new Dictionary<int, Tuple<int, int>>();
                foreach (KeyValuePair<int, string[]> kv in time_info)
                {
                    // Field [4] must be "start;end" in hex, so "100;1FF" becomes (256, 511);
                    // entries that are null or have no ';' are left out.
                    if (kv.Value[4] != null && kv.Value[4].Contains(";"))
                    {
                        string[] r = kv.Value[4].Split(';');
                        Tuple<int, int> v = new Tuple<int, int>(Convert.ToInt32(r[0], 16), Convert.ToInt32(r[1], 16));
                        TimingAddress.Add(kv.Key, v);
                    }
                }
                metadata.SetMetadata("TimingAddress", TimingAddress);
                metadata.SetMetadata("ChipInfo", debug_config.ChipInfo);
                metadata.SetMetadata("FirmVersion", debug_config.FirmVersionDict);
                metadata.SetMetadata("ConditionBreakpoint", debug_config.ConditionBreak);
                metadata.SetMetadata("DebugInterrupt", debug_config.DebugInterrupt);
                metadata.SetMetadata("VerifyAfterDownload", false);
                metadata.SetMetadata("EEPRomAddr", debug_config.EEPInfo.startaddr);
                metadata.SetMetadata("EEPRomSize", debug_config.EEPInfo.size);
                metadata.SetMetadata("EEPRomType", debug_config.EEPInfo.wordtype);
                metadata.SetMetadata("IDBFile", System.IO.Path.ChangeExtension(debug_config.CoffFile, "idb"));
                metadata.SetMetadata("ProcessFile", debug_config.ProcessFile);
                metadata.SetMetadata("PtrLength", debug_config.PtrLenth);
                metadata.SetMetadata("OperationSetting", debug_config.OperateSetting);
                metadata.SetMetadata("BreakpointCount", debug_config.MaxBreakpoints);
                metadata.SetMetadata("SFRRange", debug_config.SFRRanges);
                metadata.SetMetadata("InstBits",chip_config_info[15]);
                #endregion
            }

            // Clearing here makes NoDownload apply to exactly one generated metadata.
            NoDownload = false;

            return metadata;
        }

        /// <summary>
        /// Works on hex text, two characters per byte, and reverses byte order within each group of
        /// len bytes. With len 4, "11223344AABBCCDD" becomes "44332211DDCCBBAA"; because of integer
        /// division, characters after the last full group are not copied.
        /// </summary>
        string ChangeEndian(string source, int len)
        {
            string dest = "";
            for (int i = 0; i < source.Length / (len * 2); i++)
            {
                for (int j = len - 1 ; j >=0; j--)
                {
                    dest += source.Substring(i * len * 2 + j * 2, 2); 
                }
            }
            return dest;
        }

        /// <summary>
        /// Splits the hex string into 4-digit words and overwrites word config_offset+2 with the
        /// complement of word config_offset, so that index must exist. Each odd word i then becomes
        /// complement(i)+word(i), except that i == encrypt_bit keeps words i-1 and i as they are.
        /// </summary>
        string CalculateLinkConfigWord(string source,string encryptbit,int config_offset)
        {
            string dest = "";
            // -1 never equals an odd index, so an empty encryptbit field means every pair is
            // complemented.
            int encrypt_bit = -1;
            if (encryptbit != "")
            {
                string[] encryptbits = encryptbit.Split(';');
                encrypt_bit = int.Parse(encryptbits[0]);
            }
            string[] rawData = GetStringArray(source, 4);
            rawData[config_offset+2] = GetComplement(rawData[config_offset]);
            // Even words are dropped except at the encrypt position; for example, ["1234","00FF"]
            // gives "FF0000FF". With an odd word count, the last word has no pair and is skipped.
            for (int i = 1; i < rawData.Length; i=i+2)
            {
                if (i == encrypt_bit)
                {
                    dest += (rawData[i - 1] + rawData[i]);
                }
                else
                {
                    dest += (GetComplement(rawData[i])+rawData[i]);
                }
            }
            return dest;
        }

        string GetComplement(string word)
        {
            // The value is bitwise inverted and kept at 16 bits: "00FF" is 255, 65535-255 wraps to
            // -256 as Int16, and ToString base 16 gives "ff00", upper-cased to "FF00".
            Int16 val = Convert.ToInt16(word, 16);
            Int16 val2 = (Int16)(0xffff - val);
            string word_complement = Convert.ToString(val2, 16).PadLeft(4, '0');
            return word_complement.ToUpper();//可以不用大写
        }

        /// <summary>
        /// Cuts str into len-sized pieces, with a shorter last piece. For example, "ABCDEF" with
        /// len 4 gives ["ABCD","EF"]; len is reduced only for that final piece.
        /// </summary>
        string[] GetStringArray(string str, int len)
        {
            int count = 0;
            if (str.Length % len == 0)
            {
                count = str.Length / len;
            }
            else
            {
                count = str.Length / len + 1;
            }
            string[] strArray = new string[count];

            int index = 0;
            for (int i = 0; i < count; i++)
            {
                if (index + len > str.Length)
                {
                    len = str.Length - index;
                }
                strArray[i] = str.Substring(index, len);
                index = index + len; 
            }
            return strArray;
        }
        #endregion
       //解析项目配置，设置调试信息
        private void SetDebugInfo()
        {
            EVMERIAProjectNode project = projectNode;
            // Here the toolchain check result is not used, so debugging continues even when the
            // check fails, unlike StartBuild.
            project.CheckToolchains(true); //检查并设置默认的工具链
            ProjectManagerPackage vsPackage = projectNode.Package as ProjectManagerPackage;
            vsPackage.SetToolChain(project);   //必须，以便兼容旧版
            vsPackage.DebuggingProjectNode = project;   //设置全局值，编译完成事件中用
            //step1.1: 从MSbuild项目文件中获取选择的需要调试的芯片、芯片配置字和条件断点
            string chip_type=project.GetProjectProperty("ChipType",false);
            // A missing or "$defaultchip$" chip type takes the first chip GetUsefulChips lists for
            // this project type; an empty list would throw here.
            if (chip_type == null || chip_type == "$defaultchip$")
            {
                debug_config.ChipName = chip_config.GetUsefulChips(project.GetProjectProperty("ProjectType"))[0];
            }
            else
            {
                debug_config.ChipName = chip_type;
            }
            string chip_config_info = project.GetProjectProperty("ChipConfig",false);
            // A missing, empty or "$defaultconfig$" value falls back to the chip's default
            // configuration string.
            if (chip_config_info == null || chip_config_info == "$defaultconfig$" || chip_config_info=="")//配置字设置为缺省使用芯片默认配置字
            {
                debug_config.ChipConfig = chip_config.GetDefaultConfig(debug_config.ChipName);
            }
            else
            {
                debug_config.ChipConfig = chip_config_info;
            }
            string condition_break = project.GetProjectProperty("ConditionBreak",false);
            if (condition_break == null || condition_break == "")//缺省不设条件断点
            {
                debug_config.ConditionBreak = "";
            }
            else
            {
                debug_config.ConditionBreak = condition_break;
            }
            string debug_interrupt = project.GetProjectProperty("DebugInterrupt",false);//设置是否使用断点，缺省使用断点调试
            // Only a missing value or "true" enables interrupts, so any other text disables them;
            // for VerifyAfterDownload it is the reverse, where only missing or "false" disables
            // it.
            if (debug_interrupt == null || debug_interrupt == "true")
            {
                debug_config.DebugInterrupt = true;
            }
            else
            {
                debug_config.DebugInterrupt = false;
            }
            string isverify = project.GetProjectProperty("VerifyAfterDownload",false);                 //设置是否在启动调试后，对比数据
            if (isverify == null||isverify=="false")
            {
                debug_config.VerifyAfterDownload = false;
            }
            else
            {
                debug_config.VerifyAfterDownload = true;
            }
            //HRCC缺省路径为$(OutDir),HR32Bit缺省路径为$(OutputPath)
            string target_path = project.GetProjectProperty("TargetPath",false);
            string project_name=project.GetProjectProperty("Name",false);
            if (target_path == null)
            {
                target_path = "";
            }
                   
            // A ':' marks an absolute path. Otherwise the path is relative to ProjectFolder:
            // TargetPath "Debug", name "App" and folder C:\P give C:\P\Debug\App.hex.
            if (target_path.Contains(":"))
            {
                //可以是绝对路径
                debug_config.HexFile = System.IO.Path.Combine(target_path, project_name + ".hex");//输出hex文件全名

                // Only EVMERIA projects use .ccof; every other type gets .cof.
                if (project.GetProjectProperty("ProjectType") == "EVMERIA")
                {
                    // EVMERIA projects read their debug information from .ccof, and every other
                    // type reads it from .cof; the IDB file in GenMetadata is derived from this
                    // path.
                    debug_config.CoffFile = System.IO.Path.Combine(target_path, project_name + ".ccof");
                }
                else
                {
                    debug_config.CoffFile = System.IO.Path.Combine(target_path, project_name + ".cof");
                }
            }
            else
            {
                debug_config.HexFile = System.IO.Path.Combine(project.ProjectFolder + "\\" + target_path, project_name + ".hex");//输出hex文件全名

                if (project.GetProjectProperty("ProjectType") == "EVMERIA")
                {
                    debug_config.CoffFile = System.IO.Path.Combine(project.ProjectFolder + "\\" + target_path, project_name + ".ccof");
                }
                else 
                {
                    debug_config.CoffFile = System.IO.Path.Combine(project.ProjectFolder + "\\" + target_path, project_name + ".cof");
                }
            }

            #region 根据不同产品，取得不同的ROM/RAM大小，为方便HR32统一处理
            if (project.GetProjectProperty("ProjectType") == "HR32Bit" || project.GetProjectProperty("ProjectType") == "CPP")
            {
                // The ELF file lies beside the hex file and has the same name.
                debug_config.ElfFile = System.IO.Path.ChangeExtension(debug_config.HexFile, "elf");

                string reset_func = project.GetProjectProperty("ResetFunc");
                // Any non-empty ResetFunc means stop at main after reset, whatever the property's
                // text is.
                if (reset_func == null || reset_func == "")
                {
                    debug_config.ResetFunction = "";
                }
                else
                {
                    debug_config.ResetFunction = "main";//调试工具复位后，PC定位到main函数
                }
                string[] chip_info=chip_config.GetChipInfo(debug_config.ChipName);
                string use_ldfile = project.GetProjectProperty("UseUserLDFile");
                // A missing or empty UseUserLDFile, or "true" in any case, takes ROM and RAM from
                // the chip table. ROM size is field [0] times 2, and RAM starts at 0x20000000.
                if (use_ldfile == null || use_ldfile=="" || use_ldfile.ToUpper()=="TRUE")
                {
                    debug_config.RomStartAddress=Convert.ToUInt32(chip_info[31],16);
                    debug_config.RomSize = Convert.ToInt32(chip_info[0])*2;
                    debug_config.RamStartAddress = 0x20000000;
                    debug_config.UserRamSize = (uint)debug_config.RamSize;
                }
                else
                {
                    string str_rom_size = project.GetProjectProperty("GCCRomSize");
                    string str_rom_addr = project.GetProjectProperty("GCCRomAddress");
                    if (str_rom_size == null || str_rom_size == "")
                    {
                        // RomStartAddress comes from chip field [31] in all three branches, and
                        // only the ROM size can come from GCCRomSize.
                        debug_config.RomStartAddress = Convert.ToUInt32(chip_info[31], 16);
                        debug_config.RomSize = Convert.ToInt32(chip_info[0]) * 2;
                    }
                    else
                    {
                        debug_config.RomStartAddress = Convert.ToUInt32(chip_info[31], 16);
                        // GCCRomSize is read as hex, so "8000" gives 32768.
                        debug_config.RomSize = Convert.ToInt32(str_rom_size, 16);
                    }

                    string str_ram_size = project.GetProjectProperty("GCCRamSize");
                    string str_ram_addr = project.GetProjectProperty("GCCRamAddress");
                    if (str_ram_size == null || str_ram_size == "")
                    {
                        debug_config.RamStartAddress = 0x20000000;
                        debug_config.UserRamSize = (uint)debug_config.RamSize;
                    }
                    else
                    {
                        // A custom RAM start is used only together with a non-empty GCCRamSize;
                        // both are read as hex.
                        debug_config.RamStartAddress = Convert.ToUInt32(str_ram_addr,16);
                        debug_config.UserRamSize = Convert.ToUInt32(str_ram_size, 16);
                    }
                }   
            }
            #endregion
        }
        /// <summary>
        /// Creates the buildable project configuration.
        /// </summary>
        public override int get_BuildableProjectCfg(out IVsBuildableProjectCfg pb)
        {
            // Created once and reused, so build state such as the cancel flag stays with this
            // configuration.
            if (buildableCfg == null)
            {
                buildableCfg = new BuildableConfig(this);
            }
            pb = buildableCfg;

            return VSConstants.S_OK;
        }
         
        public void ResetWindows()
        {       
        }

        public int DownloadHex(uint grfLaunch)
        {
            return VSConstants.S_OK;
        }

            private static Guid debuggerID = new Guid("{B37525C5-D061-4FD0-A595-FE13288A93A5}");

    }
}
