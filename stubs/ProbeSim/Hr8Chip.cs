// Part of ProbeSim, the stand-in for the ICD / ES-Link / HR10M probes (see Program.cs).
// The 8-bit HR target chip and the probe's stores as iDebugger (012) drives them: program ROM
// (erased 0xFF), RAM and registers, EEPROM, the timing area, chip info, breakpoints, and the
// run state (PC, last PC, A, B, stopwatch). The chip executes one instruction word per step, the
// PC counting up through the downloaded program and wrapping at its end.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProbeSim
{
    class Hr8Chip : Chip
    {
        const int Space = 0x10000;
        readonly byte[] rom = Fill(Space, 0xFF);
        readonly byte[] ram = new byte[Space];
        readonly byte[] eeprom = Fill(Space, 0xFF);
        readonly byte[] timing = Fill(Space, 0xFF);
        uint timing_start, timing_end;
        byte[] chip_info = new byte[8];
        byte[] config_word = new byte[0];
        byte[] condition = new byte[0];
        uint voltage, operation, main_address;
        readonly List<Tuple<uint, uint>> lib_funcs = new List<Tuple<uint, uint>>();
        readonly HashSet<uint> breakpoints = new HashSet<uint>();
        readonly Stack<uint> call_stack = new Stack<uint>();

        string session;          // the download under way: the last download function seen
        uint session_sum;
        uint program_words = 1;  // PC wraps here: the end of the downloaded program, in words

        uint pc, last_pc, stopwatch;
        byte a, b;

        public Hr8Chip(uint type) : base(type) { }

        static byte[] Fill(int size, byte value)
        {
            return Enumerable.Repeat(value, size).ToArray();
        }

        Dictionary<string, object> State(uint status = OK)
        {
            Dictionary<string, object> v = Status(status);
            v["当前PC"] = pc;
            v["上一PC"] = last_pc;
            v["A寄存器"] = (uint)a;
            v["B寄存器"] = (uint)b;
            v["StopWatch"] = stopwatch;
            return v;
        }

        /// <summary>
        /// StepOne never reads the ROM. The PC only counts up and wraps at program_words, where a
        /// real chip would decode the instruction at the PC. So jumps and calls are never followed
        /// here, and nothing in this class ever pushes onto call_stack.
        /// </summary>
        protected override bool StepOne()
        {
            last_pc = pc;
            pc = (pc + 1) % program_words;
            stopwatch++;
            return breakpoints.Contains(pc);
        }

        protected override void OnStopped()
        {
            Push("上传芯片运行停止信息", State());
        }

        /// <summary>Runs until the PC leaves [begin, end] or meets a breakpoint, then reports the stop.</summary>
        void RunOutOf(uint begin, uint end, List<Action> after)
        {
            for (int n = 0; n < 1000000; ++n)
            {
                bool hit = StepOne();
                if (hit || pc < begin || pc > end)
                {
                    break;
                }
            }
            Dictionary<string, object> stop = State();
            after.Add(() => Push("上传芯片运行停止信息", stop));
        }

        void BeginSession(string function, byte[] image)
        {
            if (session != function)
            {
                session = function;
                session_sum = 0;
                if (image != null)
                {
                    for (int i = 0; i < image.Length; ++i) image[i] = 0xFF;
                }
            }
        }

        protected override Dictionary<string, object> HandleChip(string function, Request r, List<Action> after)
        {
            if (Running && function != "停止" && function != "复位" && function != "上传芯片运行停止信息"
                && !function.StartsWith("读") && function != "仿真电压读取")
            {
                return Status(Busy);
            }
            if (function != "时序下载开始" && function != "时序下载" && function != "用户程序下载" && function != "下载EEPROM数据"
                && !function.EndsWith("完毕"))
            {
                session = null; // any other command ends a download
            }
            Dictionary<string, object> v = Status(OK);
            switch (function)
            {
                case "时序下载开始":
                    BeginSession("时序下载", timing);
                    break;
                case "时序下载":
                    BeginSession("时序下载", timing);
                    timing_start = r.U("区间开始地址");
                    timing_end = r.U("区间结束地址");
                    StoreFrame(r, (addr, value) => timing[addr % Space] = value);
                    break;
                case "时序下载完毕":
                    uint timing_sum = 0;
                    for (uint i = timing_start; i <= timing_end && i < Space; ++i) timing_sum += timing[i];
                    v["时序校验和"] = timing_sum;
                    session = null;
                    break;
                case "用户程序下载":
                    BeginSession(function, rom);
                    session_sum += StoreFrame(r, (addr, value) => rom[addr % Space] = value);
                    program_words = Math.Max(program_words, (r.U("$下载数据起始地址") + (uint)r.B("$程序代码").Length + 1) / 2);
                    break;
                case "用户程序下载完毕":
                    if (session != "用户程序下载" || session_sum != r.U("$HEX文件校验和"))
                    {
                        v = Status(HexError);
                    }
                    session = null;
                    break;
                case "下载EEPROM数据":
                    BeginSession(function, null);
                    StoreFrame(r, (addr, value) => eeprom[addr % Space] = value);
                    break;
                case "读出":
                    {
                        // ROM words go out high byte first: each byte pair swapped.
                        uint address = r.U("$读出数据起始地址"), length = r.U("$程序代码长度");
                        byte[] data = new byte[length];
                        for (uint i = 0; i + 1 < length; i += 2)
                        {
                            data[i] = rom[(address + i + 1) % Space];
                            data[i + 1] = rom[(address + i) % Space];
                        }
                        v["读出长度"] = length;
                        v["读出地址"] = address;
                        v["读出数据"] = data;
                        break;
                    }
                case "读程序结束":
                    break;
                case "读芯片信息":
                    v["芯片信息"] = chip_info;
                    break;
                case "芯片信息下载":
                    chip_info = r.B("芯片信息").Take((int)r.U("芯片信息长度")).ToArray();
                    break;
                case "芯片型号选择":
                    if (chip_info.Length > 4) chip_info[4] = (byte)r.U("芯片型号");
                    break;
                case "操作设置":
                    operation = r.U("区域设置");
                    break;
                case "仿真电压设置":
                    voltage = r.U("电压");
                    break;
                case "仿真电压读取":
                    v["电压"] = voltage;
                    break;
                case "配置字下载":
                    config_word = r.B("配置字");
                    break;
                case "清除全部PC断点":
                    breakpoints.Clear();
                    break;
                case "设置PC断点":
                    breakpoints.Add(r.U("断点地址"));
                    break;
                case "清除PC断点":
                    if (!breakpoints.Remove(r.U("断点地址"))) v = Status(FunctionError);
                    break;
                case "设置条件断点":
                    condition = r.B("条件断点值");
                    break;
                case "发送main首地址":
                    main_address = r.U("Main函数首地址");
                    break;
                case "发送库函数PC地址段":
                    {
                        byte[] list = r.B("$库函数列表");
                        lib_funcs.Clear();
                        for (int i = 0; i + 8 <= list.Length && lib_funcs.Count < r.U("$库函数个数"); i += 8)
                        {
                            lib_funcs.Add(Tuple.Create(BigEndian(list, i), BigEndian(list, i + 4)));
                        }
                        break;
                    }
                case "读已用堆栈内容":
                    v["堆栈值"] = call_stack.SelectMany(ret => new[] { (byte)(ret >> 24), (byte)(ret >> 16), (byte)(ret >> 8), (byte)ret }).ToArray();
                    break;
                case "读寄存器段":
                    {
                        uint address = r.U("待读寄存器首地址"), count = r.U("待读寄存器数量");
                        v["待读寄存器数据"] = Enumerable.Range(0, (int)count).Select(i => ram[(address + i) % Space]).ToArray();
                        break;
                    }
                case "导入寄存器数据":
                    {
                        // Entries of three bytes: address high, address low, value; echoed as read back.
                        byte[] list = r.B("导入数据列表");
                        int count = Math.Min((int)r.U("导入数据数量"), list.Length / 3);
                        byte[] echo = new byte[count * 3];
                        for (int i = 0; i < count; ++i)
                        {
                            int address = (list[i * 3] << 8) | list[i * 3 + 1];
                            ram[address] = list[i * 3 + 2];
                            echo[i * 3] = list[i * 3];
                            echo[i * 3 + 1] = list[i * 3 + 1];
                            echo[i * 3 + 2] = ram[address];
                        }
                        v["导入数据列表"] = echo;
                        break;
                    }
                case "写寄存器数据":
                    for (uint i = 0; i < r.U("待写数据数量"); ++i) ram[(r.U("待写数据首地址") + i) % Space] = (byte)r.U("待写数据");
                    break;
                case "汇编单步":
                    StepOne();
                    return State();
                case "汇编步越":
                    RunOutOf(pc + 1, pc, after);
                    break;
                case "C单步":
                case "C步越":
                    RunOutOf(r.U("PC区间首地址"), r.U("PC区间末地址"), after);
                    break;
                case "步出":
                    if (call_stack.Count > 0)
                    {
                        last_pc = pc;
                        pc = call_stack.Pop();
                        stopwatch++;
                        Dictionary<string, object> stop = State();
                        after.Add(() => Push("上传芯片运行停止信息", stop));
                    }
                    else
                    {
                        RunOutOf(pc + 1, pc, after);
                    }
                    break;
                case "全速运行":
                    StartRunning();
                    break;
                case "停止":
                    HaltLocked();
                    return State();
                case "复位":
                    HaltLocked();
                    pc = last_pc = stopwatch = 0;
                    a = b = 0;
                    call_stack.Clear();
                    return State();
                case "上传芯片运行停止信息":
                    return null; // the host's acknowledgement of a stop report
                default:
                    return Status(CommandError);
            }
            return v;
        }

        static uint BigEndian(byte[] buf, int i)
        {
            return (uint)(buf[i] << 24 | buf[i + 1] << 16 | buf[i + 2] << 8 | buf[i + 3]);
        }
    }
}
