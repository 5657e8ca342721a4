// Part of ProbeSim, the stand-in for the ICD / ES-Link / HR10M probes (see Program.cs).
// The ES-Link ARM probe (type 0x701) that LinkServer (021) drives, with a Cortex-M target behind
// SWD: the SW-DP (IDCODE, CTRL/STAT power-up handshake, SELECT), the MEM-AP (CSW, TAR, DRW, IDR),
// memory (flash erased to 0xFF below 0x20000000), DHCSR halt/step, the FPB comparators as
// breakpoints, core registers r0-r15 and xPSR, the probe's power and speed settings, its timing
// area, chip info and firmware. Running moves the PC one Thumb halfword per step through the
// downloaded code, wrapping at its end, until an enabled FPB comparator matches.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProbeSim
{
    class CortexMChip : Chip
    {
        const uint IdCode = 0x0BB11477, ApIdr = 0x04770021;
        const uint DHCSR = 0xE000EDF0, FP_CTRL = 0xE0002000, FP_COMP0 = 0xE0002008;
        const uint Flash = 0x20000000;

        readonly Dictionary<uint, byte> memory = new Dictionary<uint, byte>();
        readonly uint[] regs = new uint[17];
        readonly byte[] timing = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
        uint timing_sum;
        readonly Dictionary<string, object> chip_info = new Dictionary<string, object>();
        readonly uint chip_id, voltage;
        uint dp_ctrl, dp_select, ap_csw, ap_tar;
        uint power = 1, default_power = 1, speed = 2, default_speed = 2;
        uint code_end = 0;
        bool halted = true, debug_enabled;

        public CortexMChip(uint type, uint chip_id, uint voltage) : base(type)
        {
            this.chip_id = chip_id;
            this.voltage = voltage;
            regs[16] = 0x01000000;
        }

        byte Read8(uint address)
        {
            return memory.TryGetValue(address, out byte b) ? b : address < Flash ? (byte)0xFF : (byte)0;
        }

        uint Read32(uint address)
        {
            if (address == DHCSR)
            {
                // S_REGRDY always, S_HALT when halted, and the control bits as written.
                return (debug_enabled ? 1u : 0) | (halted ? 2u : 0) | 0x10000 | (halted ? 0x20000u : 0);
            }
            return (uint)(Read8(address) | Read8(address + 1) << 8 | Read8(address + 2) << 16 | Read8(address + 3) << 24);
        }

        void Write8(uint address, byte value)
        {
            memory[address] = value;
            if (address < Flash && address + 1 > code_end)
            {
                code_end = address + 1;
            }
        }

        void Write32(uint address, uint value)
        {
            if (address == DHCSR)
            {
                if ((value >> 16) == 0xA05F)
                {
                    debug_enabled = (value & 1) != 0;
                    if ((value & 2) != 0)
                    {
                        HaltLocked();
                        halted = true;
                    }
                    else if (debug_enabled && halted)
                    {
                        Resume();
                    }
                }
                return;
            }
            for (int i = 0; i < 4; ++i) Write8(address + (uint)i, (byte)(value >> (8 * i)));
        }

        void Resume()
        {
            halted = false;
            StartRunning();
        }

        bool AtBreakpoint()
        {
            if ((Read32(FP_CTRL) & 1) == 0)
            {
                return false;
            }
            for (uint i = 0; i < 8; ++i)
            {
                uint comp = Read32(FP_COMP0 + 4 * i);
                if ((comp & 1) != 0 && ((comp & 0x1FFFFFFC) | ((comp >> 30) == 2 ? 2u : 0)) == regs[15])
                {
                    return true;
                }
            }
            return false;
        }

        protected override bool StepOne()
        {
            regs[15] += 2;
            if (regs[15] >= Math.Max(code_end, 2))
            {
                regs[15] = Read32(4) & ~1u;
            }
            return AtBreakpoint();
        }

        protected override void OnStopped()
        {
            halted = true;
        }

        void Reset()
        {
            HaltLocked();
            Array.Clear(regs, 0, regs.Length);
            regs[13] = Read32(0);
            regs[15] = Read32(4) & ~1u;
            regs[16] = 0x01000000;
        }

        protected override Dictionary<string, object> HandleChip(string function, Request r, List<Action> after)
        {
            Dictionary<string, object> v = Status(OK);
            switch (function)
            {
                case "读设备状态":
                    v["设备电压值"] = 3300u;
                    v["系统板电压值"] = voltage;
                    v["当前Power值"] = power;
                    v["默认Power值"] = default_power;
                    v["当前速度"] = speed;
                    v["默认速度"] = default_speed;
                    break;
                case "设置Power状态":
                    power = r.U("Power值");
                    if (r.U("状态") != 0) default_power = power;
                    break;
                case "设置运行速度":
                    speed = r.U("速度值");
                    if (r.U("状态") != 0) default_speed = speed;
                    break;
                case "读芯片ID":
                    v["芯片IDW"] = chip_id;
                    break;
                case "读芯片信息":
                    foreach (var kv in chip_info) v[kv.Key] = kv.Value;
                    v["时序校验"] = timing_sum;
                    break;
                case "下载芯片信息":
                    foreach (var kv in r.Numbers) chip_info[kv.Key] = kv.Value;
                    break;
                case "时序下载开始":
                    for (int i = 0; i < timing.Length; ++i) timing[i] = 0xFF;
                    break;
                case "时序下载":
                    StoreFrame(r, (addr, value) => timing[addr & 0xFFFF] = value);
                    break;
                case "时序下载结束":
                    timing_sum = (uint)timing.Sum(x => (long)x);
                    v["时序校验和"] = timing_sum;
                    break;
                case "读固件版本":
                    v["固件版本"] = firmware_version;
                    break;
                case "Bootloader开始":
                case "发送新固件":
                    break;
                case "Bootloader结束":
                    firmware_version = r.U("固件版本");
                    break;
                case "擦除":
                    foreach (uint address in memory.Keys.Where(x => x < Flash).ToList()) memory.Remove(address);
                    code_end = 0;
                    break;
                case "配置字下载":
                case "调试配置字下载":
                    {
                        byte[] data = r.B("配置字数据");
                        for (int i = 0; i < Math.Min(data.Length, (int)r.U("配置字长度")); ++i) Write8(r.U("起始地址") + (uint)i, data[i]);
                        break;
                    }
                case "配置字编程":
                case "进入Debug模式":
                case "复位序列":
                case "设备类切换":
                    break;
                case "调试程序下载":
                    StoreFrame(r, Write8);
                    break;
                case "读DP寄存器":
                    {
                        uint index = r.U("寄存器偏移地址");
                        // CTRL/STAT: each power-up request (bits 30, 28) is acknowledged in the bit above it.
                        v["寄存器内容"] = index == 0 ? IdCode : index == 1 ? dp_ctrl | (dp_ctrl & 0x50000000) << 1 : index == 2 ? dp_select : 0u;
                        break;
                    }
                case "写DP寄存器":
                    if (r.U("寄存器偏移地址") == 1) dp_ctrl = r.U("寄存器内容");
                    else if (r.U("寄存器偏移地址") == 2) dp_select = r.U("寄存器内容");
                    break;
                case "读AP寄存器":
                    v["寄存器内容"] = ApRead(((dp_select >> 4) & 0xF) << 4 | r.U("寄存器偏移地址") << 2);
                    break;
                case "写AP寄存器":
                    ApWrite(((dp_select >> 4) & 0xF) << 4 | r.U("寄存器偏移地址") << 2, r.U("寄存器内容"));
                    break;
                case "读Memory内容":
                    {
                        uint start = r.U("起始地址"), length = r.U("读取长度");
                        byte[] data = new byte[length];
                        for (uint i = 0; i < length; i += 4)
                        {
                            byte[] word = BitConverter.GetBytes(Read32(start + i));
                            Array.Copy(word, 0, data, i, Math.Min(4, length - i));
                        }
                        v["数据"] = data;
                        break;
                    }
                case "写Memory内容":
                    {
                        uint start = r.U("起始地址");
                        byte[] data = r.B("数据").Take((int)r.U("写入长度")).ToArray();
                        if (data.Length == 4) Write32(start, BitConverter.ToUInt32(data, 0));
                        else for (int i = 0; i < data.Length; ++i) Write8(start + (uint)i, data[i]);
                        break;
                    }
                case "读全部寄存器":
                    v["寄存器内容"] = regs.SelectMany(BitConverter.GetBytes).ToArray();
                    break;
                case "写寄存器":
                    if (r.U("寄存器地址") < regs.Length) regs[r.U("寄存器地址")] = r.U("寄存器数据"); else v = Status(FunctionError);
                    break;
                case "复位":
                    Reset();
                    break;
                case "全速运行":
                    Resume();
                    break;
                case "停止":
                    HaltLocked();
                    halted = true;
                    break;
                case "单步":
                    if (!Running) StepOne();
                    v["停止状态"] = 1u;
                    break;
                case "查询是否停止":
                    v["停止状态"] = Running ? 0u : 1u;
                    break;
                default:
                    return Status(CommandError);
            }
            return v;
        }

        uint ApRead(uint address)
        {
            switch (address)
            {
                case 0x00: return ap_csw;
                case 0x04: return ap_tar;
                case 0x0C: return Read32(ap_tar);
                case 0xFC: return ApIdr;
                default: return 0;
            }
        }

        void ApWrite(uint address, uint value)
        {
            switch (address)
            {
                case 0x00: ap_csw = value; break;
                case 0x04: ap_tar = value; break;
                case 0x0C: Write32(ap_tar, value); break;
            }
        }
    }
}
