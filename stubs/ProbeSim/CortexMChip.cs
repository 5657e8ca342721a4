// Part of ProbeSim, the stand-in for the ICD / ES-Link / HR10M probes (see Program.cs).
// The ES-Link ARM probe (type 0x701) that LinkServer (021) drives, with a Cortex-M target behind
// SWD: the SW-DP (IDCODE, CTRL/STAT power-up handshake, SELECT), the MEM-AP (CSW, TAR, DRW, IDR),
// memory (flash erased to 0xFF below 0x20000000), DHCSR halt/step, the FPB comparators as
// breakpoints, core registers r0-r15 and xPSR, the probe's power and speed settings, its timing
// area, chip info and firmware. Running executes the downloaded Thumb code (the ARMv6-M subset of
// stubs/JLinkARM's core: the core cannot write the flash) until an enabled FPB comparator matches
// or an instruction it cannot run (BKPT, SVC, MSR/MRS, a bad access), where the PC stays.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProbeSim
{
    /// <summary>
    /// Plays a debug probe with an ARMv6-M core behind SWD. HandleChip runs under the base class's
    /// lock and answers each probe function from the port, memory and register state held here.
    /// Resume hands Execute, through StepOne, to the base class's run thread, and OnStopped sets
    /// halted once a breakpoint or an instruction that cannot run ends the run.
    /// </summary>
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
            // DHCSR is the only debug register that acts here. DCRSR, DCRDR, DEMCR and the rest of
            // the system space are plain bytes, so a core register cannot be moved through DCRSR
            // and DCRDR as on a real core. S_SLEEP, S_LOCKUP, S_RETIRE_ST and S_RESET_ST always
            // read 0.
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
        }

        void Write32(uint address, uint value)
        {
            if (address == DHCSR)
            {
                if ((value >> 16) == 0xA05F)
                {
                    debug_enabled = (value & 1) != 0;
                    // Unlike an ARMv6-M core, C_HALT halts here even when C_DEBUGEN is clear.
                    // C_STEP is never read, so a write that leaves C_HALT clear resumes free
                    // running, where a real core would step one instruction.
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
            // Unlike a real FPB, bit 0 of FP_CTRL enables the comparators here without the KEY
            // bit. FP_CTRL reads back only what was written, so its NUM_CODE field gives no
            // comparator count, and eight comparators are checked regardless.
            if ((Read32(FP_CTRL) & 1) == 0)
            {
                return false;
            }
            for (uint i = 0; i < 8; ++i)
            {
                uint comp = Read32(FP_COMP0 + 4 * i);
                // A REPLACE field of 3, which on a real FPB matches both halfwords of the word,
                // matches only the lower halfword here.
                if ((comp & 1) != 0 && ((comp & 0x1FFFFFFC) | ((comp >> 30) == 2 ? 2u : 0)) == regs[15])
                {
                    return true;
                }
            }
            return false;
        }

        protected override bool StepOne()
        {
            return !Execute() || AtBreakpoint();
        }

        const uint FN = 0x80000000, FZ = 0x40000000, FC = 0x20000000, FV = 0x10000000;

        bool Load(uint address, int size, out uint v)
        {
            v = 0;
            for (int i = size - 1; i >= 0; --i) v = v << 8 | Read8(address + (uint)i);
            return (address & (size - 1)) == 0;
        }

        bool Store(uint address, int size, uint v)
        {
            if ((address & (size - 1)) != 0 || address < Flash) return false;
            for (int i = 0; i < size; ++i) memory[address + (uint)i] = (byte)(v >> (8 * i));
            return true;
        }

        void SetNZ(uint v) { regs[16] = (regs[16] & ~(FN | FZ)) | (v & FN) | (v == 0 ? FZ : 0); }

        void SetC(bool c) { regs[16] = c ? regs[16] | FC : regs[16] & ~FC; }

        uint Carry { get { return (regs[16] & FC) != 0 ? 1u : 0; } }

        uint AddC(uint a, uint b, uint carry, bool flags = true)
        {
            ulong u = (ulong)a + b + carry;
            long signed = (long)(int)a + (int)b + carry;
            if (flags)
            {
                SetNZ((uint)u);
                SetC(u >> 32 != 0);
                regs[16] = (int)(uint)u != signed ? regs[16] | FV : regs[16] & ~FV;
            }
            return (uint)u;
        }

        bool CondPass(uint cond)
        {
            bool n = (regs[16] & FN) != 0, z = (regs[16] & FZ) != 0, c = (regs[16] & FC) != 0, v = (regs[16] & FV) != 0;
            switch (cond)
            {
                case 0: return z; case 1: return !z; case 2: return c; case 3: return !c;
                case 4: return n; case 5: return !n; case 6: return v; case 7: return !v;
                case 8: return c && !z; case 9: return !c || z; case 10: return n == v; case 11: return n != v;
                case 12: return !z && n == v; case 13: return z || n != v; default: return true;
            }
        }

        void SetReg(uint i, uint v) { regs[i] = i == 13 ? v & ~3u : i == 15 ? v & ~1u : v; }

        /// <summary>Runs one instruction; false when it cannot, and the PC stays on it.</summary>
        bool Execute()
        {
            uint[] r = regs;
            uint pc = r[15], pcv = pc + 4, op, v = 0, a, b, rd;
            int sh;
            bool ok = Load(pc, 2, out op);
            r[15] = pc + 2;
            switch (ok ? op >> 12 : 16)
            {
                case 0x0: case 0x1:
                    rd = op & 7;
                    if (op >> 11 == 3)                                  // ADDS/SUBS register or imm3
                    {
                        b = op >> 6 & 7;
                        if ((op & 0x400) == 0) b = r[b];
                        r[rd] = (op & 0x200) != 0 ? AddC(r[op >> 3 & 7], ~b, 1) : AddC(r[op >> 3 & 7], b, 0);
                        break;
                    }
                    sh = (int)(op >> 6 & 31);                           // LSLS/LSRS/ASRS imm5
                    v = r[op >> 3 & 7];
                    if (op >> 11 == 0)
                    {
                        if (sh != 0) { SetC((v >> (32 - sh) & 1) != 0); v <<= sh; }
                    }
                    else
                    {
                        if (sh == 0) sh = 32;
                        SetC(((sh == 32 ? v >> 31 : v >> (sh - 1)) & 1) != 0);
                        v = op >> 11 == 1 ? (sh == 32 ? 0 : v >> sh) : (uint)((int)v >> (sh == 32 ? 31 : sh));
                    }
                    r[rd] = v; SetNZ(v);
                    break;
                case 0x2: case 0x3:                                     // MOVS/CMP/ADDS/SUBS imm8
                    rd = op >> 8 & 7; b = op & 0xFF;
                    switch (op >> 11 & 3)
                    {
                        case 0: r[rd] = b; SetNZ(b); break;
                        case 1: AddC(r[rd], ~b, 1); break;
                        case 2: r[rd] = AddC(r[rd], b, 0); break;
                        case 3: r[rd] = AddC(r[rd], ~b, 1); break;
                    }
                    break;
                case 0x4:
                    if (op >> 10 == 0x10)                               // data processing
                    {
                        rd = op & 7; a = r[rd]; b = r[op >> 3 & 7]; sh = (int)(b & 0xFF);
                        switch (op >> 6 & 15)
                        {
                            case 0: v = a & b; break;
                            case 1: v = a ^ b; break;
                            case 2: v = a; if (sh != 0) { SetC(sh <= 32 && (a >> (32 - sh) & 1) != 0); v = sh < 32 ? a << sh : 0; } break;
                            case 3: v = a; if (sh != 0) { SetC(sh <= 32 && (a >> (sh - 1) & 1) != 0); v = sh < 32 ? a >> sh : 0; } break;
                            case 4: v = a; if (sh != 0) { SetC(sh < 32 ? ((int)a >> (sh - 1) & 1) != 0 : a >> 31 != 0); v = (uint)((int)a >> (sh < 32 ? sh : 31)); } break;
                            case 5: r[rd] = AddC(a, b, Carry); break;
                            case 6: r[rd] = AddC(a, ~b, Carry); break;
                            case 7: v = a; if (sh != 0) { sh &= 31; v = sh != 0 ? a >> sh | a << (32 - sh) : a; SetC(v >> 31 != 0); } break;
                            case 8: SetNZ(a & b); break;
                            case 9: r[rd] = AddC(~b, 0, 1); break;
                            case 10: AddC(a, ~b, 1); break;
                            case 11: AddC(a, b, 0); break;
                            case 12: v = a | b; break;
                            case 13: v = a * b; break;
                            case 14: v = a & ~b; break;
                            case 15: v = ~b; break;
                        }
                        if ((0xF09F >> (int)(op >> 6 & 15) & 1) != 0) { r[rd] = v; SetNZ(v); }
                    }
                    else if (op >> 10 == 0x11)                          // hi register ADD/CMP/MOV, BX/BLX
                    {
                        rd = (op & 7) | (op >> 4 & 8);
                        b = (op >> 3 & 15) == 15 ? pcv : r[op >> 3 & 15];
                        a = rd == 15 ? pcv : r[rd];
                        switch (op >> 8 & 3)
                        {
                            case 0: SetReg(rd, a + b); break;
                            case 1: AddC(a, ~b, 1); break;
                            case 2: SetReg(rd, b); break;
                            case 3:
                                if ((b & 1) == 0) { ok = false; break; }
                                if ((op & 0x80) != 0) r[14] = (pc + 2) | 1;
                                r[15] = b & ~1u;
                                break;
                        }
                    }
                    else                                                // LDR literal
                    {
                        ok = Load((pcv & ~3u) + (op & 0xFF) * 4, 4, out v);
                        if (ok) r[op >> 8 & 7] = v;
                    }
                    break;
                case 0x5:                                               // load/store register offset
                    {
                        uint address = r[op >> 3 & 7] + r[op >> 6 & 7];
                        rd = op & 7;
                        switch (op >> 9 & 7)
                        {
                            case 0: ok = Store(address, 4, r[rd]); break;
                            case 1: ok = Store(address, 2, r[rd]); break;
                            case 2: ok = Store(address, 1, r[rd]); break;
                            case 3: ok = Load(address, 1, out v); v = (uint)(sbyte)v; break;
                            case 4: ok = Load(address, 4, out v); break;
                            case 5: ok = Load(address, 2, out v); break;
                            case 6: ok = Load(address, 1, out v); break;
                            case 7: ok = Load(address, 2, out v); v = (uint)(short)v; break;
                        }
                        if (ok && (op >> 9 & 7) >= 3) r[rd] = v;
                        break;
                    }
                case 0x6: case 0x7: case 0x8: case 0x9:                 // load/store immediate offset, SP-relative
                    {
                        int size = op >> 12 == 7 ? 1 : op >> 12 == 8 ? 2 : 4;
                        uint address = op >> 12 == 9 ? r[13] + (op & 0xFF) * 4 : r[op >> 3 & 7] + (op >> 6 & 31) * (uint)size;
                        rd = op >> 12 == 9 ? op >> 8 & 7 : op & 7;
                        if ((op & 0x800) == 0) ok = Store(address, size, r[rd]);
                        else if (ok = Load(address, size, out v)) r[rd] = v;
                        break;
                    }
                case 0xA:                                               // ADR, ADD Rd, SP, #imm
                    r[op >> 8 & 7] = ((op & 0x800) != 0 ? r[13] : pcv & ~3u) + (op & 0xFF) * 4;
                    break;
                case 0xB:
                    if (op >> 8 == 0xB0)                                // ADD/SUB SP, #imm7
                    {
                        r[13] = (op & 0x80) != 0 ? r[13] - (op & 0x7F) * 4 : r[13] + (op & 0x7F) * 4;
                    }
                    else if (op >> 8 == 0xB2)                           // SXTH, SXTB, UXTH, UXTB
                    {
                        v = r[op >> 3 & 7];
                        uint[] ext = { (uint)(short)v, (uint)(sbyte)v, v & 0xFFFF, v & 0xFF };
                        r[op & 7] = ext[op >> 6 & 3];
                    }
                    else if (op >> 9 == 0x5A)                           // PUSH
                    {
                        uint sp = r[13];
                        for (int i = 0; i < 9; i++) if ((op & (1 << i)) != 0) sp -= 4;
                        a = sp;
                        for (int i = 0; i < 9 && ok; i++)
                        {
                            if ((op & (1 << i)) == 0) continue;
                            ok = Store(a, 4, i == 8 ? r[14] : r[i]);
                            a += 4;
                        }
                        if (ok) r[13] = sp;
                    }
                    else if (op >> 9 == 0x5E)                           // POP
                    {
                        uint[] values = new uint[9];
                        a = r[13];
                        for (int i = 0; i < 9 && ok; i++)
                        {
                            if ((op & (1 << i)) == 0) continue;
                            ok = Load(a, 4, out values[i]);
                            a += 4;
                        }
                        ok = ok && ((op & 0x100) == 0 || (values[8] & 1) != 0);
                        if (!ok) break;
                        for (int i = 0; i < 8; i++) if ((op & (1 << i)) != 0) r[i] = values[i];
                        r[13] = a;
                        if ((op & 0x100) != 0) r[15] = values[8] & ~1u;
                    }
                    else if (op >> 8 == 0xBA && (op >> 6 & 3) != 2)     // REV, REV16, REVSH
                    {
                        v = r[op >> 3 & 7];
                        switch (op >> 6 & 3)
                        {
                            case 0: v = v >> 24 | (v >> 8 & 0xFF00) | (v << 8 & 0xFF0000) | v << 24; break;
                            case 1: v = (v >> 8 & 0x00FF00FF) | (v << 8 & 0xFF00FF00); break;
                            case 3: v = (uint)(short)((v >> 8 & 0xFF) | (v << 8 & 0xFF00)); break;
                        }
                        r[op & 7] = v;
                    }
                    else                                                // CPSIE/CPSID and hints run as NOPs; BKPT and the rest stop
                    {
                        // CPSID and CPSIE change nothing, as no PRIMASK or interrupt is modeled.
                        ok = (op & 0xFFEF) == 0xB662 || (op >> 8 == 0xBF && (op & 0xF) == 0);
                    }
                    break;
                case 0xC:                                               // STMIA/LDMIA
                    {
                        uint rn = op >> 8 & 7;
                        a = r[rn];
                        for (int i = 0; i < 8 && ok; i++)
                        {
                            if ((op & (1 << i)) == 0) continue;
                            if ((op & 0x800) != 0) { if (ok = Load(a, 4, out v)) r[i] = v; }
                            else ok = Store(a, 4, r[i]);
                            a += 4;
                        }
                        if (ok && ((op & 0x800) == 0 || (op & (1 << (int)rn)) == 0)) r[rn] = a;
                        break;
                    }
                case 0xD:                                               // B<cond>; UDF and SVC stop
                    ok = (op >> 8 & 15) < 14;
                    if (ok && CondPass(op >> 8 & 15)) r[15] = pcv + (uint)((sbyte)(op & 0xFF) * 2);
                    break;
                case 0xE:                                               // B
                    ok = (op & 0x800) == 0;
                    r[15] = pcv + (uint)(((int)(op << 21) >> 21) * 2);
                    break;
                case 0xF:                                               // 32-bit: BL and the barriers
                    {
                        uint op2;
                        ok = Load(pc + 2, 2, out op2);
                        r[15] = pc + 4;
                        if (ok && (op & 0x800) == 0 && (op2 & 0xD000) == 0xD000)
                        {
                            uint s = op >> 10 & 1, j1 = op2 >> 13 & 1, j2 = op2 >> 11 & 1;
                            uint imm = s << 24 | (~(j1 ^ s) & 1) << 23 | (~(j2 ^ s) & 1) << 22 | (op & 0x3FF) << 12 | (op2 & 0x7FF) << 1;
                            r[14] = (pc + 4) | 1;
                            r[15] = pc + 4 + (uint)((int)(imm << 7) >> 7);
                        }
                        else ok = ok && op == 0xF3BF && (op2 & 0xFF00) == 0x8F00;
                        break;
                    }
                default:
                    ok = false;
                    break;
            }
            // Where a real core would take an exception (a HardFault for a bad access, for a BX or
            // POP to an even address, or an SVCall), none is taken here: the chip only stops with
            // the PC on the instruction.
            if (!ok) r[15] = pc;
            return ok;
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
                    Console.WriteLine("firmware 0x" + firmware_version.ToString("X4"));
                    Console.Out.Flush();
                    break;
                case "擦除":
                    foreach (uint address in memory.Keys.Where(x => x < Flash).ToList()) memory.Remove(address);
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
                        // Index 3, RDBUFF on a real SW-DP, which returns the result of the last AP
                        // read, always reads 0 here.
                        uint index = r.U("寄存器偏移地址");
                        // CTRL/STAT: each power-up request (bits 30, 28) is acknowledged in the bit above it.
                        v["寄存器内容"] = index == 0 ? IdCode : index == 1 ? dp_ctrl | (dp_ctrl & 0x50000000) << 1 : index == 2 ? dp_select : 0u;
                        break;
                    }
                case "写DP寄存器":
                    // A write to index 0, ABORT on a real DP, is ignored, as no sticky error flags
                    // are kept.
                    if (r.U("寄存器偏移地址") == 1) dp_ctrl = r.U("寄存器内容");
                    else if (r.U("寄存器偏移地址") == 2) dp_select = r.U("寄存器内容");
                    break;
                case "读AP寄存器":
                    // Only the APBANKSEL bits of SELECT are used. APSEL is ignored, so every
                    // access port number reaches this one MEM-AP.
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
                // CSW is stored but never applied: every DRW access moves a whole word at TAR, and
                // TAR never auto-increments, unlike a real MEM-AP with AddrInc set.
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
