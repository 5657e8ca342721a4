/*
 * Drives flash programming of a target through a separately launched GDB server process.
 * DebugInitialize reads settings from metadata, finds the server executable through the registry,
 * starts it on a free TCP port, connects a DeviceController to it and resets the target. Unless
 * erase_type is 2, a background thread then steps a state machine: it loads the user hex, copies
 * the IAP routines into target RAM, and runs each routine by setting registers, resuming the core,
 * waiting on syn_cmd_event and checking that R0 is 0. The progress window shown by DownloadHex
 * blocks the caller until it closes, and most other IServer members return fixed answers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net.Sockets;
using JLinkServer;
using draleLia.iDebugger32.MICmd;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// Holds all programming state in instance fields, so one instance runs one download at a time.
    /// The worker thread and the dialog thread share programming_state, progress_frm and
    /// syn_cmd_event.
    /// </summary>
    class JLinkServerManager : IServer
    {
        /// <summary>
        /// Created fresh in DebugInitialize and terminated there once the download ends. Every IAP
        /// routine below sends through it, so it must exist before the worker thread starts.
        /// </summary>
        DeviceController my_gdb = null;		//GDBServer操作类
        string dev_name = "";				//设备名
        string hex_filename = "";			//Hex文件路径
        /// <summary>
        /// Signalled by stopped_callback and waited on after every exec-continue. Because it is an
        /// AutoResetEvent, each Set releases exactly one WaitOne. A signal that arrives before the
        /// wait is kept until that wait consumes it.
        /// </summary>
        AutoResetEvent syn_cmd_event = new AutoResetEvent(false);	//命令执行是否完成事件
        /// <summary>
        /// Filled in steps: StoreMetadata sets filename, download_iap loads the map addresses and
        /// sectors, and every routine call later computes its entry points from ram_start and the
        /// offsets stored here.
        /// </summary>
        IAPInfo iap_info = new IAPInfo();	//IAP信息
        ChipMemoryInfo mem_info = new ChipMemoryInfo();		//存储器信息
        /// <summary>
        /// Cached after the first successful registry lookup, so DebugInitialize only queries the
        /// registry while this is still empty.
        /// </summary>
        string jlink_path = "";		//JLinkGDBServer可执行文件所在的路径
        /// <summary>
        /// Set by StartJLinkServer from SocketAgent.TestTcpPort. It is passed both to the server's
        /// -port argument and to the target-remote command, so the two always match.
        /// </summary>
        string port = "";			//通讯时使用到的Socket端口号
        JLinkServer.IProgressBar progress_frm = null;	//进度条显示窗口
        /// <summary>
        /// Current step of DownloadHexThread, from 0 (load hex) to 7 (done). DownloadHex resets it
        /// to 0 before each new thread.
        /// </summary>
        int programming_state = 0;			//下载状态机
        Process gdbserver_handle = null;	//JLinkGDBServerServer进程的句柄
        /// <summary>
        /// Read from the "SkipDownloadHex" metadata entry. A value of 0 selects EraseAll, any other
        /// value selects per-sector erase, and a value of 2 makes DebugInitialize skip the download
        /// entirely.
        /// </summary>
        int erase_type;	//烧写时擦除的方式，分全部擦除和区域擦除两种
        HexFile user_hex = null;	//HexFile对象
        /// <summary>
        /// Optional. When present, DownloadHex reports progress through a ProgressBar bound to this
        /// callback instead of a ProgressForm.
        /// </summary>
        OnProgressCallback progress_callback = null;

        //获取JLink路径，通过查询注册表获取
        private bool get_Jlink_path()	
        {
            // Reads the InstallPath value under the current user's hive. Registry.GetValue returns
            // null when the key or the value is absent, which takes the false branch.
            object val = Registry.GetValue("HKEY_CURRENT_USER\\Software\\SEGGER\\J-Link", "InstallPath", null);
            if (val != null)
            {
                jlink_path = (string)val;
                // Adds a backslash only when one is missing, so "C:\Tools" and "C:\Tools\" both
                // become "C:\Tools\JLinkGDBServerCL.exe".
                if (!jlink_path.EndsWith("\\"))
                    jlink_path += "\\";
                jlink_path += "JLinkGDBServerCL.exe";
                return true;
            }
            else
            {
                // Clears the path on failure so a later DebugInitialize call queries the registry
                // again.
                jlink_path = "";
                return false;
            }
        }

        //下载IAP程序操作
        private int download_iap()
        {
            //加载IAP文件
            if (iap_info.filename == "" || !File.Exists(iap_info.filename))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "IAP program is invalid");
                return -1;
            }
            // LoadFromMap must succeed before any address below is used, because ram_start,
            // iap_end_addr and the routine offsets all come from it.
            if (!iap_info.LoadFromMap())
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Load IAP program address failed");
                return -1;
            }
            //加载IAP数据
            HexFile iap_hex = new HexFile();
            iap_hex.load_hex(iap_info.filename, 64*1024, 255, 0, 64*1024, 1024);
            iap_hex.fill_jlink_buf();
            // Records the sector table in iap_info.sectors. State 3 of DownloadHexThread later
            // passes it to get_jlink_data_sectors for per-sector erase.
            iap_info.LoadSectors(iap_hex);
            
            //每帧128字节，可变的大小128，256，512，1024字节
            bool more_frame = true;
            while (more_frame)
            {
                uint start_addr = 0;
                byte percent = 0;
                // more_frame is updated by reference and ends the loop. A null buffer only skips
                // that round, while more_frame still decides whether the loop continues.
                byte[] tmp_buf = iap_hex.get_jlink_frame_data(ref start_addr, ref percent, ref more_frame, false);
                if (tmp_buf != null)
                {
                    Command cmd = null;
                    CmdPara cmd_para = new CmdPara();
                    string str_byte_array = "";
                    foreach (byte tmp_byte in tmp_buf)
                        str_byte_array += Convert.ToString(tmp_byte, 16).PadLeft(2, '0');

                    // Frame addresses are relative to the image. Each one is written at ram_start
                    // + 0x10 + start_addr, so with ram_start 0x20000000 and start_addr 0x40 the
                    // target address is "0x20000050".
                    cmd_para.Add((uint)CmdSpecPara.CMD_PARA_1, "0x" + Convert.ToString((long)(iap_info.ram_start + 0x10 + start_addr), 16));
                    cmd_para.Add((uint)CmdSpecPara.CMD_PARA_17, str_byte_array);
                    cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, cmd_para);

                    if (my_gdb.SynSend(cmd) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                        return -1;
                    }
                }
            }

            // Second pass: GetGDBCmd receives the image base (ram_start + 0x10) and ram_start, and
            // returns parts that carry their own absolute addresses. Those addresses are written
            // as they are, without adding the offset.
            HexFile.Part[] part_bufs = iap_hex.GetGDBCmd(iap_info.ram_start + 0x10, iap_info.ram_start);
            foreach (HexFile.Part p in part_bufs)
            {
                Command cmd = null;
                CmdPara cmd_para = new CmdPara();
                string str_byte_array = "";
                foreach (byte tmp_byte in p.buf)
                    str_byte_array += Convert.ToString(tmp_byte, 16).PadLeft(2, '0');

                cmd_para.Add((uint)CmdSpecPara.CMD_PARA_1, "0x" + Convert.ToString((long)p.address, 16));
                cmd_para.Add((uint)CmdSpecPara.CMD_PARA_17, str_byte_array);
                cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, cmd_para);

                if (my_gdb.SynSend(cmd) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                    return -1;
                }
            }
            return 0;
        }

        //回调函数，用来通知命令行话已完成
        private void stopped_callback(int iMsgID, int[] iParam)
        {
            syn_cmd_event.Set();
        }

        private void memory_callback()
        {
        }

        /// <summary>
        /// Copies the required settings out of the metadata. Returns false if HexFile, RomSize or
        /// IAP is missing, or if the IAP file or its matching .map file does not exist.
        /// ProgressCallback is optional.
        /// </summary>
        private bool StoreMetadata(WeldeLia.Metadata metadata)
        {
            object value = null;

            metadata.GetMetadata("HexFile", out value);			//获得Hex文件路径
            if (value != null)
                hex_filename = (string)value;
            else
                return false;
            value = null;

            metadata.GetMetadata("RomSize", out value);			//获得芯片ROM大小
            // The boxed value is unboxed as int first and then converted, so metadata must store
            // RomSize as an int. A boxed uint here would throw InvalidCastException.
            if (value != null)
                mem_info.rom_size = (uint)(int)value;
            else
                return false;
            value = null;

            metadata.GetMetadata("SkipDownloadHex", out value);
            // Unlike the other entries, this one is unboxed without a null check.
            erase_type = (int)value;
            value = null;

            metadata.GetMetadata("IAP", out value);				//获得IAP文件所在路径
            if (value != null)
            {
                iap_info.filename = (string)value;
                // Path.ChangeExtension swaps only the extension, so "iap.hex" requires "iap.map"
                // in the same folder. LoadFromMap later reads routine addresses from that file.
                if (!File.Exists(iap_info.filename) || !File.Exists(Path.ChangeExtension(iap_info.filename, ".map")))
                    return false;
            }
            else
                return false;

            metadata.GetMetadata("ProgressCallback", out value);
            if (value != null)
                progress_callback = value as OnProgressCallback;

            return true;
        }

        //运行IAP程序初始化
        private int RunInit()
        {
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$r0 = 0x1"));
            if (my_gdb.SynSend(cmd) != 0)	//设置寄存器R0=1,IAP_Init(Mode = 1)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            cmd_para.Clear();

            // The stack is placed 512 bytes above iap_end_addr. For example, iap_end_addr
            // 0x20001000 gives "$sp = 0x20001200". The same value is used by every routine except
            // DownloadFrame.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$sp = 0x" + Convert.ToString((long)(iap_info.iap_end_addr + 512), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置堆栈指针
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            cmd_para.Clear();

            // Routine entry points are map offsets relative to the image base ram_start + 0x10,
            // the same base download_iap used when writing the image.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$pc = 0x" + Convert.ToString((long)(iap_info.ram_start + 0x10 + iap_info.iap_init), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置PC指针，指向IAP_Init
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            cmd_para.Clear();

            // LR is set to ram_start + 1 before each routine call, so every routine returns to the
            // same address.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$lr = 0x" + Convert.ToString((long)(iap_info.ram_start + 1), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置LR指针
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd) != 0)	//开始运行程序
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunInit]");
                return -1;
            }
            // Waits with no timeout. If the target never stops, the worker thread stays blocked
            // here and the progress dialog never receives an update.
            syn_cmd_event.WaitOne(-1, true);	//等待程序运行完成

            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)	//查看寄存器的值
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }

            // Reads the register dump from the same command object after SynSend has returned
            // success. It relies on an info-reg command carrying an MIInfoReg.
            MI.MIInfoReg reg = (MI.MIInfoReg)cmd.my_mi_info;
            uint val = reg.GetR0Value();

            if (val != 0)	//R0=0, IAP_Init正确执行
                return -1;

            return 0;
        }

        //运行IAP程序进行全擦除操作
        private int EraseAll()
        {
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$r0 = 0x1"));
            if (my_gdb.SynSend(cmd) != 0)	//设置R0=1, IAP_Erase(Mode = 1, Sector_Addr = 0, Num = 0xFFF);
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$sp = 0x" + Convert.ToString((long)(iap_info.iap_end_addr + 512), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置堆栈指针
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$pc = 0x" + Convert.ToString((long)(iap_info.ram_start + 0x10 + iap_info.iap_erase), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置PC指针,指向IAP_Erase
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$lr = 0x" + Convert.ToString((long)(iap_info.ram_start + 1), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置LR指针
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd) != 0)	//开始运行程序
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunErase]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);	//等待程序运行完成

            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)	//读取寄存器的值
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunErase]");
                return -1;
            }

            MI.MIInfoReg reg = (MI.MIInfoReg)cmd.my_mi_info;
            uint val = reg.GetR0Value();

            if (val != 0)	//R0=0, IAP_Erase正确执行
                return -1;

            return 0;
        }

        //运行IAP程序进行单个Sector的擦除操作
        private int EraseSector(uint address)
        {
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            // The sector address is passed directly in R0. For example, 0x8000 becomes "$r0 =
            // 0x8000".
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$r0 = 0x" + Convert.ToString((long)address, 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置R0为Sector地址
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$sp = 0x" + Convert.ToString((long)(iap_info.iap_end_addr + 512), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置堆栈指针
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            cmd_para.Clear();

            uint IAP_EraseSec_addr = iap_info.ram_start + 0x10 + iap_info.iap_erase_sector;	//IAP_EraseSec的入口地址在RAM中的位置
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$pc = 0x" + Convert.ToString((long)IAP_EraseSec_addr, 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置PC指针,指向IAP_EraseSec
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$lr = 0x" + Convert.ToString((long)(iap_info.ram_start + 1), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置LR指针
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd) != 0)	//开始运行程序
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[EraseSector]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);	//等待程序运行完成
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)	//读取寄存器的值
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[EraseSector]");
                return -1;
            }
            MI.MIInfoReg reg = (MI.MIInfoReg)cmd.my_mi_info;
            uint val = reg.GetR0Value();

            if (val != 0)	//R0应为0
                return -1;

            return 0;

        }

        //运行退出编程状态操作
        private int RunUninit()
        {
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            // The space before "=" is missing here, unlike the other register commands; the string
            // is passed on unchanged to the command generator.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$r0 =0x1"));
            if (my_gdb.SynSend(cmd) != 0)	//设置R0=1, IAP_Uninit(Mode = 1);
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$sp = 0x" + Convert.ToString((long)(iap_info.iap_end_addr + 512), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置堆栈指针
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$pc = 0x" + Convert.ToString((long)(iap_info.ram_start + 0x10 + iap_info.iap_uninit), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置PC指针,指向IAP_Uninit
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$lr = 0x" + Convert.ToString((long)(iap_info.ram_start + 1), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置LR指针
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd) != 0)	//开始运行程序
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);	//等待程序运行完成
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)	//读取寄存器的值
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunUninit]");
                return -1;
            }
            MI.MIInfoReg reg = (MI.MIInfoReg)cmd.my_mi_info;
            uint val = reg.GetR0Value();

            if (val != 0)
                return -1;

            return 0;
        }

        //加载用户程序
        private int LoadHexFile()
        {
            user_hex = new HexFile();
            if (!user_hex.load_hex(hex_filename, mem_info.rom_size, 255, 0, mem_info.rom_size, 1024))
                return -1;
            user_hex.fill_jlink_buf();
            return 0;
        }

        //下载用户程序
        private int RunDownload()
        {
            bool more_frame = true;

            while (more_frame)
            {
                uint start_addr = 0;	//帧起始地址
                byte percent = 0;		//进度百分比
                byte[] tmp_buf = user_hex.get_jlink_frame_data(ref start_addr, ref percent, ref more_frame,false);//获取一帧数据
                if (tmp_buf != null)
                {
                    if (DownloadFrame(tmp_buf,start_addr) != 0)
                        return -1;

                    // The percent comes from get_jlink_frame_data for the frame just written, so
                    // the bar advances only after that frame has been programmed.
                    progress_frm.UpdateState("正在下载用户程序", (int)percent);
                }
            }
            return 0;
        }

        //执行软件复位操作
        private int RunReset()
        {
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            cmd = CmdGen.Create(CmdKind.CK_monitor, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_19, "reset"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                return -1;
            }
            return 0;
        }

        //下载一帧数据
        private int DownloadFrame(byte[] buf,uint start_addr)
        {
            if (buf == null || buf.Length == 0)
                return 0;
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            string str_byte_array = "";
            foreach (byte tmp_byte in buf)
            {
                // Builds uppercase hex here, so bytes 0x0A and 0xFF become "0AFF". download_iap
                // builds lowercase strings for the same command.
                str_byte_array += Convert.ToString(tmp_byte, 16).PadLeft(2, '0').ToUpper();
            }

            if (str_byte_array == "")
                return 0;

            //先装载数据到RAM中
            cmd_para.Clear();
            // The RAM staging buffer is always iap_end_addr, so each frame overwrites the previous
            // one. This works only because every frame finishes programming before the next write.
            cmd_para.Add((uint)CmdSpecPara.CMD_PARA_1, "0x" + Convert.ToString((long)iap_info.iap_end_addr, 16)).
                Add((uint)CmdSpecPara.CMD_PARA_17, str_byte_array);
            
            if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, cmd_para)) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[WriteMemory]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$lr = 0x" + Convert.ToString((long)(iap_info.ram_start + 1), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置LR指针
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }


            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$r0 = 0x" + Convert.ToString((long)start_addr, 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置R0值 Start Addr
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            // The length is formatted without a cast. A 1024-byte frame gives "$r1 = 0x400".
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$r1 = 0x" + Convert.ToString(buf.Length, 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置R1值 Length
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$r2 = 0x" + Convert.ToString((long)(iap_info.iap_end_addr), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置R2值 End Addr
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            // The stack sits 512 bytes above the end of the staged frame rather than above
            // iap_end_addr, so the buffer and the stack do not overlap. For example, 0x20001000 +
            // 1024 + 512 gives 0x20001600.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$sp = 0x" + Convert.ToString((long)(iap_info.iap_end_addr + buf.Length + 512), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置堆栈指针值
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_18, "$pc = 0x" + Convert.ToString((long)(iap_info.ram_start + 0x10 + iap_info.iap_program_page), 16)));
            if (my_gdb.SynSend(cmd) != 0)	//设置PC指针指向IAP_ProgramPage
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd) != 0)	//开始运行程序
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);	//等待程序运行完成

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)	//读取寄存器值
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }

            MI.MIInfoReg reg = (MI.MIInfoReg)cmd.my_mi_info;
            uint val = reg.GetR0Value();

            if (val != 0)
                return -1;

            return 0;
        }

        //下载Hex文件方法
        private void DownloadHexThread()
        {
            progress_frm.UpdateState("初始化", 0);
            while (true)
            {
                // Each case either returns or sets the next state and breaks, so the loop runs
                // each step once. Case 7 is the only successful exit.
                switch (programming_state)
                {
                    case 0:		//加载HEX文件
                    {
                        if (LoadHexFile() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 加载Hex文件失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("加载Hex文件完成", 100);
                        programming_state = 1;
                        break;
                    }
                    case 1:		//下载IAP程序
                    {
                        if (download_iap() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载IAP失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("下载IAP完成", 100);
                        programming_state = 2;
                        break;
                    }
                    case 2:		//进入编程状态
                    {
                        if (RunInit() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 进入编程状态失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("进入编程状态完成", 100);
                        programming_state = 3;
                        break;
                    }
                    case 3:		//擦除芯片
                    {
                        // Erase type 0 wipes the whole chip with one routine call. Any other value
                        // erases only the sectors that overlap the user hex, so flash outside
                        // those sectors keeps its contents.
                        if (erase_type == 0)
                        {
                            if (EraseAll() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("芯片擦除完成", 100);
                            programming_state = 4;
                        }
                        else
                        {
                            //获取当前hex需要擦除的Sector
                            List<Tuple<uint, uint>> sectors_tuple = user_hex.get_jlink_data_sectors(iap_info.sectors);
                            //draleLia只擦除需要下载Hex对应的整页
                            foreach (Tuple<uint, uint> tuple in sectors_tuple)
                            {
                                if (EraseSector(tuple.Item1) != 0)
                                {
                                    ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                                    progress_frm.UpdateState("error", 0);
                                    return;
                                }
                            }
                            progress_frm.UpdateState("芯片擦除完成", 100);
                            programming_state = 4;
                        }
                        break;
                    }
                    case 4:		//下载程序
                    {
                        if (RunDownload() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载程序失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("下载程序完成", 100);
                        programming_state = 5;
                        break;
                    }
                    case 5:		//退出编程状态
                    {
                        if (RunUninit() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 退出编程状态失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("退出编程状态完成", 100);
                        programming_state = 6;
                        break;
                    }
                    case 6:		//执行软件复位
                    {
                        if (RunReset() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片复位失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("芯片复位完成", 100);
                        programming_state = 7;
                        break;
                    }
                    case 7:		//完成
                    {
                        progress_frm.UpdateState("done", 100);
                        return;
                    }
                }
            }
        }

        //下载Hex文件函数
        private bool DownloadHex()
        {
            if (progress_callback == null)
                progress_frm = new ProgressForm("JLink GDB Server 初始化", false);
            else
            {
                progress_frm = new ProgressBar("JLink GDB Server 初始化", false);
                (progress_frm as ProgressBar).SetCallback(progress_callback);
            }
            programming_state = 0;
            // The thread is marked as a background thread so that it cannot keep the process alive
            // if the dialog returns while the thread is still blocked.
            Thread thread = new Thread(DownloadHexThread);
            thread.IsBackground = true;
            thread.Start();
            // ShowDialog blocks until the window closes. The worker never closes it directly; it
            // only posts states such as "done" or "error" through UpdateState.
            if (progress_frm.ShowDialog() == DialogResult.OK)	//显示进度条
            {
                return true;
            }
            else if (progress_frm is ProgressForm && (progress_frm as ProgressForm).DialogResult == DialogResult.Cancel)
            {
                //User Cancel
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "用户取消初始化");
                return false;
            }
            else
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "初始化出错");
                return false;
            }
        }

        //启动JLink GDB Server，并且获取可用的TCP端口号
        private int StartJLinkServer()
        {
            if (!File.Exists(jlink_path))
                return -1;

            // The chosen port is stored in the port field, which DebugInitialize later uses for
            // the target-remote command.
            if (!SocketAgent.TestTcpPort(out port))
                return -1;

            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = jlink_path;
            gdbserver_handle.StartInfo.Arguments = "-device Cortex-M0 -if swd -speed auto -silent -ir -port " + port;
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(jlink_path);
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.CreateNoWindow = true;
            try
            {
                gdbserver_handle.Start();
            }
            catch (Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "JLink Server启动失败[StartJLinkServer]");
                return -1;
            }
            // Waits 100 ms after start so the server has a moment before the caller connects.
            // There is no check that the server is actually listening.
            Thread.Sleep(100);
            return 0;
        }
        #region IServer 成员

        /// <summary>
        /// Always reports true; the server process state is not checked.
        /// </summary>
        public bool IsAlive()
        {
            return true;
        }

        public void SetDeviceName(string name)
        {
            dev_name = name;
        }

        /// <summary>
        /// Always returns exactly one fixed entry.
        /// </summary>
        public string[] GetDeviceList()
        {
            string[] devs = new string[1];
            devs[0] = "JLink Server";
            return devs;
        }

        public string GetTcpPort()
        {
            return port;
        }

        public void StopReadThread()
        {
        }

        /// <summary>
        /// Kills the server process and waits for it to exit. Any exception, such as the process
        /// having already exited, is ignored. The handle is then cleared, so calling this again
        /// does nothing.
        /// </summary>
        public void Terminate()
        {
            try
            {
                if (gdbserver_handle != null)	//杀死JLink Server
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
        /// Runs DeviceInitialize and then ResetInitialize, stopping at the first false. Both
        /// currently return true.
        /// </summary>
        public bool Reset(WeldeLia.Metadata metadata)
        {
            if (!DeviceInitialize(metadata))
                return false;
            if (!ResetInitialize(metadata))
                return false;
            return true;
        }

        public bool DeviceInitialize(WeldeLia.Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// Full setup and programming sequence: store metadata, locate and start the server,
        /// connect the controller with stopped_callback, attach to the port, reset, and download
        /// unless erase_type is 2. The controller is terminated at the end, but the server process
        /// keeps running until Terminate.
        /// </summary>
        public bool DebugInitialize(WeldeLia.Metadata metadata)
        {
            if (!StoreMetadata(metadata))
                return false;

            // Short-circuit evaluation means the registry is read only when no path is cached yet.
            if (jlink_path == "" && !get_Jlink_path())
                return false;

            if (StartJLinkServer() != 0)
                return false;

            my_gdb = new DeviceController();
            if (my_gdb.JLinkInitialize(stopped_callback, metadata) != 0)
                return false;


            Command cmd = null;
            CmdPara cmd_para = new CmdPara();

            // Attaches GDB to the server on the same port passed to the server's command line.
            cmd = CmdGen.Create(CmdKind.CK_target_remote, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_16, port));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[Initialize]");
                return false;
            }
            cmd_para.Clear();

            cmd = CmdGen.Create(CmdKind.CK_monitor, cmd_para.Add((uint)CmdSpecPara.CMD_PARA_19, "reset"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                return false;
            }

            // A value of 2 skips the whole download. The controller is still terminated and the
            // call returns true.
            if (erase_type != 2)
            {
                if (!DownloadHex())
                    return false;
            }
            // Only reached on the success path; the early returns above leave my_gdb running.
            my_gdb.Terminate();
            return true;
        }

        public bool ResetInitialize(WeldeLia.Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// Stub that accepts any metadata and reports success.
        /// </summary>
        public bool SetDeviceStatus(WeldeLia.Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// Leaves metadata untouched and reports success.
        /// </summary>
        public bool GetDeviceStatus(ref WeldeLia.Metadata metadata)
        {
            return true;
        }

        public EmulatorType GetDeviceType()
        {
            return EmulatorType.EMU_JLink;
        }

        /// <summary>
        /// Does not forward the command anywhere and always answers "OK".
        /// </summary>
        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }
        #endregion
    }
}
