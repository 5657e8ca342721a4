/*
 * Stand-in for SEGGER's J-Link driver (JLinkARM.dll; libjlinkarm.so on Linux), together with one
 * J-Link probe on USB and the Cortex-M0 chip behind it. JLinkServer (020) calls it through its
 * JLINKARM P/Invoke class and, for the ISP pins, through JLINKDYNAMIC; JLinkServer.dll.config maps
 * JLinkARM.dll to this library. Only the calls those classes make are here, with the signatures
 * they declare (0 or a count is success, a negative value is an error, except where noted).
 *
 * The chip:
 *   flash  0x00000000, 128 KiB in 1 KiB sectors. The core and the debugger cannot write it; only
 *          the flash controller can, and programming only clears bits, so it must be erased first.
 *   RAM    0x20000000, 64 KiB.
 *   flash controller at 0x40000000: +0 ADDR, +4 DATA, +8 CMD (1 = program the word DATA at ADDR,
 *          2 = erase the sector holding ADDR, 3 = erase all), +12 STAT (0 = done, 1 = error).
 *   core   ARMv6-M Thumb interpreter (no exceptions). It halts on BKPT, on a breakpoint, on Halt,
 *          and on anything it cannot run (undefined instruction, bad address). While running, it
 *          advances a slice of instructions each time IsHalted is asked.
 *   ISP    while RESET is held low, a bit-banged serial port on TCK (clock) and TMS (data, MSB
 *          first, sampled on the rising edge): TMS falling while TCK is high starts a frame, TMS
 *          rising while TCK is high ends it. The first byte of a frame is the command (the codes of
 *          Configure/Times/IspTiming, see below). After a read command the chip drives TMS (the
 *          probe reads it back through GetHWStatus) with one bit per rising edge while the probe's
 *          TMS pin is an input (SWD_SetDirIn). The ISP reaches the flash above and a 16 KiB
 *          information area. Words go over the wire most significant byte first and are stored
 *          little-endian. Targets whose device name holds P131 or ES9P606 send two check bytes
 *          (XOR of each 8 data bytes) before every 16 bytes they read back.
 *
 * JLINKSTUB_* calls are the test's power switch and look into the chip; JLinkServer never calls
 * them.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <pthread.h>

typedef uint8_t U8;
typedef uint16_t U16;
typedef uint32_t U32;

#define FLASH_BASE 0x00000000u
#define FLASH_SIZE 0x20000u
#define SECTOR_SIZE 0x400u
#define RAM_BASE 0x20000000u
#define RAM_SIZE 0x10000u
#define FC_BASE 0x40000000u
#define INFO_SIZE 0x4000u
#define MAX_BPS 32
#define SLICE 100000

#define PROBE_SERIAL 59000001u
#define CONNECT_INFO_SIZE 264

/* ISP command codes (as in 020_JLinkServer/Configure/Times/IspTiming). */
static const U8 ISP_UNLOCK[4] = { 0xA5, 0x96, 0x69, 0x5A };
static const U8 ISP_MODE[2] = { 0x3C, 0xC3 };
#define ISP_CHECK 0xF0       /* read: 0x00 locked, 0xA5 unlocked, 0x5A ISP mode */
#define ISP_ERASECHECK 0xF1  /* read: 0x0F when the last erase succeeded */
#define ISP_AREASEL 0xD0     /* + 0x00 flash / 0x01 information area */
#define ISP_SETADDR 0xD1     /* + address, most significant byte first */
#define ISP_WRITEBUF 0xD2    /* + data */
#define ISP_PROGRAM 0xD3     /* + 0x50: program the buffer at the address */
#define ISP_READ 0xD4        /* read: data from the address on */
/* Erase commands 0xE1-0xE4 + area: 0x00 flash, 0x10-0x13 information areas 0-3. */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
#define LOCK pthread_mutex_lock(&lock)
#define UNLOCK pthread_mutex_unlock(&lock)

/* Probe and session */
static int probes = 1;
static int is_open, connected, tif = -1, soft_bps, downloading;
static U32 speed;
static char device[128];
static char log_file[1024];

/* Chip */
static U8 flash[FLASH_SIZE], ram[RAM_SIZE], info[INFO_SIZE];
static U32 fc_addr, fc_data, fc_stat;
static U32 r[16], xpsr, msp, psp, primask, basepri, faultmask, control;
static int halted = 1, resume_skip;
static struct { U32 addr; int handle; } bps[MAX_BPS];
static int bp_count, bp_next = 1;

/* ISP pins and serial port */
static int pin_tck = 1, pin_tms = 1, pin_reset = 1, dir_out = 1, chip_tms = 1;
static int isp_state, in_frame, fbits, area, erase_ok, out_bit = 8;
static U8 fbuf[64], wbuf[64], out_byte, chunk[18];
static int wlen, out_mode, chunk_len, chunk_pos;
static U32 isp_addr;

static void log_line(const char *fmt, ...)
{
    FILE *f;
    va_list ap;
    if (!log_file[0] || !(f = fopen(log_file, "a")))
        return;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

/* ---------------------------------------------------------------- memory */

static U8 *region(U32 addr, U32 n, int *is_flash)
{
    *is_flash = 0;
    if (addr >= FLASH_BASE && (uint64_t)addr + n <= (uint64_t)FLASH_BASE + FLASH_SIZE) {
        *is_flash = 1;
        return flash + (addr - FLASH_BASE);
    }
    if (addr >= RAM_BASE && (uint64_t)addr + n <= (uint64_t)RAM_BASE + RAM_SIZE)
        return ram + (addr - RAM_BASE);
    return NULL;
}

static void fc_command(U32 cmd)
{
    U32 a = fc_addr - FLASH_BASE;
    fc_stat = 1;
    if (cmd == 1 && (a & 3) == 0 && a < FLASH_SIZE) {
        U32 i;
        for (i = 0; i < 4; i++)
            flash[a + i] &= (U8)(fc_data >> (8 * i));
        fc_stat = 0;
    } else if (cmd == 2 && a < FLASH_SIZE) {
        memset(flash + (a & ~(SECTOR_SIZE - 1)), 0xFF, SECTOR_SIZE);
        fc_stat = 0;
    } else if (cmd == 3) {
        memset(flash, 0xFF, FLASH_SIZE);
        fc_stat = 0;
    }
}

/* Core load/store: size 1, 2 or 4, aligned. Returns 0, or -1 for a bad access. */
static int load(U32 addr, int size, U32 *v)
{
    int is_flash, i;
    U8 *p;
    if (addr & (size - 1))
        return -1;
    if (addr >= FC_BASE && addr < FC_BASE + 16 && size == 4) {
        U32 regs[4] = { fc_addr, fc_data, 0, fc_stat };
        *v = regs[(addr - FC_BASE) / 4];
        return 0;
    }
    if (!(p = region(addr, size, &is_flash)))
        return -1;
    *v = 0;
    for (i = size - 1; i >= 0; i--)
        *v = (*v << 8) | p[i];
    return 0;
}

static int store(U32 addr, int size, U32 v)
{
    int is_flash, i;
    U8 *p;
    if (addr & (size - 1))
        return -1;
    if (addr >= FC_BASE && addr < FC_BASE + 16 && size == 4) {
        switch ((addr - FC_BASE) / 4) {
        case 0: fc_addr = v; break;
        case 1: fc_data = v; break;
        case 2: fc_command(v); break;
        default: break;
        }
        return 0;
    }
    if (!(p = region(addr, size, &is_flash)) || is_flash)
        return -1;
    for (i = 0; i < size; i++)
        p[i] = (U8)(v >> (8 * i));
    return 0;
}

/* ---------------------------------------------------------------- registers */

enum { R_XPSR = 16, R_MSP, R_PSP, R_PRIMASK, R_BASEPRI, R_FAULTMASK, R_CONTROL, R_COUNT };

/* r[13] is the stack pointer in use: MSP, or PSP when CONTROL.SPSEL is set. */
static U32 get_reg(int i)
{
    switch (i) {
    case R_XPSR: return xpsr;
    case R_MSP: return (control & 2) ? msp : r[13];
    case R_PSP: return (control & 2) ? r[13] : psp;
    case R_PRIMASK: return primask;
    case R_BASEPRI: return basepri;
    case R_FAULTMASK: return faultmask;
    case R_CONTROL: return control << 24 | (faultmask & 0xFF) << 16 | (basepri & 0xFF) << 8 | (primask & 0xFF);
    default: return r[i];
    }
}

static void set_control(U32 c)
{
    c &= 3;
    if ((c ^ control) & 2) {            /* switch the banked stack pointer */
        if (control & 2) { psp = r[13]; r[13] = msp; }
        else { msp = r[13]; r[13] = psp; }
    }
    control = c;
}

static void set_reg(int i, U32 v)
{
    switch (i) {
    case R_XPSR: xpsr = v; break;
    case R_MSP: if (control & 2) msp = v & ~3u; else r[13] = v & ~3u; break;
    case R_PSP: if (control & 2) r[13] = v & ~3u; else psp = v & ~3u; break;
    case R_PRIMASK: primask = v & 1; break;
    case R_BASEPRI: basepri = v & 0xFF; break;
    case R_FAULTMASK: faultmask = v & 1; break;
    case R_CONTROL:
        primask = v & 1; basepri = (v >> 8) & 0xFF; faultmask = (v >> 16) & 1;
        set_control(v >> 24);
        break;
    case 13: r[13] = v & ~3u; break;
    case 15: r[15] = v & ~1u; break;
    default: r[i] = v; break;
    }
}

static void core_reset(void)
{
    U32 sp = 0, pc = 0;
    memset(r, 0, sizeof r);
    control = primask = basepri = faultmask = 0;
    load(FLASH_BASE, 4, &sp);
    load(FLASH_BASE + 4, 4, &pc);
    r[13] = msp = sp & ~3u;
    psp = 0;
    r[14] = 0xFFFFFFFFu;
    r[15] = pc & ~1u;
    xpsr = 0x01000000u;
    fc_addr = fc_data = fc_stat = 0;
    halted = 1;
}

/* ---------------------------------------------------------------- Thumb interpreter */

#define FN 0x80000000u
#define FZ 0x40000000u
#define FC 0x20000000u
#define FV 0x10000000u

static void set_nz(U32 v)
{
    xpsr = (xpsr & ~(FN | FZ)) | (v & FN) | (v ? 0 : FZ);
}

static void set_c(int c) { xpsr = c ? (xpsr | FC) : (xpsr & ~FC); }

static U32 add_c(U32 a, U32 b, int carry, int flags)
{
    uint64_t u = (uint64_t)a + b + carry;
    int64_t s = (int64_t)(int32_t)a + (int32_t)b + carry;
    U32 res = (U32)u;
    if (flags) {
        set_nz(res);
        set_c(u >> 32 != 0);
        xpsr = ((int64_t)(int32_t)res != s) ? (xpsr | FV) : (xpsr & ~FV);
    }
    return res;
}

static int cond_pass(int cond)
{
    int n = !!(xpsr & FN), z = !!(xpsr & FZ), c = !!(xpsr & FC), v = !!(xpsr & FV);
    switch (cond) {
    case 0: return z;
    case 1: return !z;
    case 2: return c;
    case 3: return !c;
    case 4: return n;
    case 5: return !n;
    case 6: return v;
    case 7: return !v;
    case 8: return c && !z;
    case 9: return !c || z;
    case 10: return n == v;
    case 11: return n != v;
    case 12: return !z && n == v;
    case 13: return z || n != v;
    default: return 1;
    }
}

static U32 sysreg(int sysm, int *ok)
{
    *ok = 1;
    if (sysm <= 7) return ((sysm & 1) ? xpsr & 0x1FF : 0) | (sysm < 4 ? xpsr & 0xF0000000u : 0);
    if (sysm == 8) return get_reg(R_MSP);
    if (sysm == 9) return get_reg(R_PSP);
    if (sysm == 16) return primask;
    if (sysm == 20) return control;
    *ok = 0;
    return 0;
}

/* Runs one instruction. Returns 0, 1 when it is a BKPT (PC stays on it), -1 when it cannot run. */
static int step1(void)
{
    U32 pc = r[15], op, v, a, b;
    int rd, rn, rm, i;

    if (load(pc, 2, &op))
        return -1;
    r[15] = pc + 2;
#define PCV (pc + 4)
    switch (op >> 12) {
    case 0x0: case 0x1:
        if ((op >> 11) == 3) {                     /* ADDS/SUBS register or imm3 */
            rd = op & 7; rn = (op >> 3) & 7; b = (op >> 6) & 7;
            if (!(op & 0x400)) b = r[b];
            r[rd] = (op & 0x200) ? add_c(r[rn], ~b, 1, 1) : add_c(r[rn], b, 0, 1);
        } else {                                   /* LSLS/LSRS/ASRS imm5 */
            int imm = (op >> 6) & 31, kind = (op >> 11) & 3;
            rd = op & 7; v = r[(op >> 3) & 7];
            if (kind == 0) {
                if (imm) { set_c((v >> (32 - imm)) & 1); v <<= imm; }
            } else {
                if (!imm) imm = 32;
                set_c(imm == 32 ? v >> 31 : (v >> (imm - 1)) & 1);
                if (kind == 1) v = imm == 32 ? 0 : v >> imm;
                else v = imm == 32 ? (U32)((int32_t)v >> 31) : (U32)((int32_t)v >> imm);
            }
            r[rd] = v; set_nz(v);
        }
        break;
    case 0x2: case 0x3:                            /* MOVS/CMP/ADDS/SUBS imm8 */
        rd = (op >> 8) & 7; b = op & 0xFF;
        switch ((op >> 11) & 3) {
        case 0: r[rd] = b; set_nz(b); break;
        case 1: add_c(r[rd], ~b, 1, 1); break;
        case 2: r[rd] = add_c(r[rd], b, 0, 1); break;
        case 3: r[rd] = add_c(r[rd], ~b, 1, 1); break;
        }
        break;
    case 0x4:
        if ((op >> 10) == 0x10) {                  /* data processing */
            rd = op & 7; a = r[rd]; b = r[(op >> 3) & 7];
            int sh = b & 0xFF;
            switch ((op >> 6) & 15) {
            case 0: v = a & b; r[rd] = v; set_nz(v); break;
            case 1: v = a ^ b; r[rd] = v; set_nz(v); break;
            case 2: if (sh) { set_c(sh <= 32 ? (a >> (32 - sh)) & 1 : 0); v = sh < 32 ? a << sh : 0; } else v = a;
                    r[rd] = v; set_nz(v); break;
            case 3: if (sh) { set_c(sh <= 32 ? (a >> (sh - 1)) & 1 : 0); v = sh < 32 ? a >> sh : 0; } else v = a;
                    r[rd] = v; set_nz(v); break;
            case 4: if (sh) { set_c(sh < 32 ? ((int32_t)a >> (sh - 1)) & 1 : a >> 31); v = (U32)((int32_t)a >> (sh < 32 ? sh : 31)); } else v = a;
                    r[rd] = v; set_nz(v); break;
            case 5: r[rd] = add_c(a, b, !!(xpsr & FC), 1); break;
            case 6: r[rd] = add_c(a, ~b, !!(xpsr & FC), 1); break;
            case 7: if (sh) { sh &= 31; v = sh ? (a >> sh) | (a << (32 - sh)) : a; set_c(v >> 31); } else v = a;
                    r[rd] = v; set_nz(v); break;
            case 8: set_nz(a & b); break;
            case 9: r[rd] = add_c(~b, 0, 1, 1); break;
            case 10: add_c(a, ~b, 1, 1); break;
            case 11: add_c(a, b, 0, 1); break;
            case 12: v = a | b; r[rd] = v; set_nz(v); break;
            case 13: v = a * b; r[rd] = v; set_nz(v); break;
            case 14: v = a & ~b; r[rd] = v; set_nz(v); break;
            case 15: v = ~b; r[rd] = v; set_nz(v); break;
            }
        } else if ((op >> 10) == 0x11) {           /* hi register ADD/CMP/MOV, BX/BLX */
            rd = (op & 7) | ((op >> 4) & 8); rm = (op >> 3) & 15;
            b = rm == 15 ? PCV : r[rm];
            a = rd == 15 ? PCV : r[rd];
            switch ((op >> 8) & 3) {
            case 0: set_reg(rd, a + b); break;
            case 1: add_c(a, ~b, 1, 1); break;
            case 2: set_reg(rd, b); break;
            case 3:
                if (!(b & 1)) { r[15] = pc; return -1; }   /* ARM state or exception return */
                if (op & 0x80) r[14] = (pc + 2) | 1;
                r[15] = b & ~1u;
                break;
            }
        } else {                                   /* LDR literal */
            rd = (op >> 8) & 7;
            if (load((PCV & ~3u) + (op & 0xFF) * 4, 4, &r[rd])) { r[15] = pc; return -1; }
        }
        break;
    case 0x5: {                                    /* load/store register offset */
        U32 addr = r[(op >> 3) & 7] + r[(op >> 6) & 7];
        int err = 0;
        rd = op & 7;
        switch ((op >> 9) & 7) {
        case 0: err = store(addr, 4, r[rd]); break;
        case 1: err = store(addr, 2, r[rd]); break;
        case 2: err = store(addr, 1, r[rd]); break;
        case 3: err = load(addr, 1, &v); if (!err) r[rd] = (U32)(int8_t)v; break;
        case 4: err = load(addr, 4, &r[rd]); break;
        case 5: err = load(addr, 2, &r[rd]); break;
        case 6: err = load(addr, 1, &r[rd]); break;
        case 7: err = load(addr, 2, &v); if (!err) r[rd] = (U32)(int16_t)v; break;
        }
        if (err) { r[15] = pc; return -1; }
        break;
    }
    case 0x6: case 0x7: case 0x8: case 0x9: {      /* load/store immediate offset, SP-relative */
        int size, ld = op & 0x800, err;
        U32 addr;
        rd = op & 7;
        if ((op >> 12) == 6) { size = 4; addr = r[(op >> 3) & 7] + ((op >> 6) & 31) * 4; }
        else if ((op >> 12) == 7) { size = 1; addr = r[(op >> 3) & 7] + ((op >> 6) & 31); }
        else if ((op >> 12) == 8) { size = 2; addr = r[(op >> 3) & 7] + ((op >> 6) & 31) * 2; }
        else { size = 4; rd = (op >> 8) & 7; addr = r[13] + (op & 0xFF) * 4; }
        err = ld ? load(addr, size, &r[rd]) : store(addr, size, r[rd]);
        if (err) { r[15] = pc; return -1; }
        break;
    }
    case 0xA:                                      /* ADR, ADD Rd, SP, #imm */
        rd = (op >> 8) & 7;
        r[rd] = ((op & 0x800) ? r[13] : (PCV & ~3u)) + (op & 0xFF) * 4;
        break;
    case 0xB:
        if ((op >> 8) == 0xB0) {                   /* ADD/SUB SP, #imm7 */
            r[13] += (op & 0x80) ? -((op & 0x7F) * 4) : (op & 0x7F) * 4;
        } else if ((op >> 8) == 0xB2) {            /* SXTH, SXTB, UXTH, UXTB */
            v = r[(op >> 3) & 7];
            switch ((op >> 6) & 3) {
            case 0: v = (U32)(int16_t)v; break;
            case 1: v = (U32)(int8_t)v; break;
            case 2: v &= 0xFFFF; break;
            case 3: v &= 0xFF; break;
            }
            r[op & 7] = v;
        } else if ((op >> 9) == 0x5A) {            /* PUSH */
            U32 sp = r[13];
            for (i = 0; i < 9; i++) if (op & (1 << i)) sp -= 4;
            a = sp;
            for (i = 0; i < 9; i++) {
                if (!(op & (1 << i))) continue;
                if (store(a, 4, i == 8 ? r[14] : r[i])) { r[15] = pc; return -1; }
                a += 4;
            }
            r[13] = sp;
        } else if ((op >> 9) == 0x5E) {            /* POP */
            U32 vals[9];
            a = r[13];
            for (i = 0; i < 9; i++) {
                if (!(op & (1 << i))) continue;
                if (load(a, 4, &vals[i])) { r[15] = pc; return -1; }
                a += 4;
            }
            for (i = 0; i < 8; i++) if (op & (1 << i)) r[i] = vals[i];
            r[13] = a;
            if (op & 0x100) {
                if (!(vals[8] & 1)) { r[15] = pc; return -1; }
                r[15] = vals[8] & ~1u;
            }
        } else if ((op & 0xFFEF) == 0xB662) {      /* CPSIE/CPSID i */
            primask = (op >> 4) & 1;
        } else if ((op >> 8) == 0xBA && ((op >> 6) & 3) != 2) {   /* REV, REV16, REVSH */
            v = r[(op >> 3) & 7];
            switch ((op >> 6) & 3) {
            case 0: v = v >> 24 | (v >> 8 & 0xFF00) | (v << 8 & 0xFF0000) | v << 24; break;
            case 1: v = (v >> 8 & 0x00FF00FF) | (v << 8 & 0xFF00FF00); break;
            case 3: v = (U32)(int16_t)((v >> 8 & 0xFF) | (v << 8 & 0xFF00)); break;
            }
            r[op & 7] = v;
        } else if ((op >> 8) == 0xBE) {            /* BKPT */
            r[15] = pc;
            return 1;
        } else if ((op >> 8) == 0xBF && !(op & 0xF)) {  /* NOP, YIELD, WFE, WFI, SEV */
        } else {
            r[15] = pc;
            return -1;
        }
        break;
    case 0xC: {                                    /* STMIA/LDMIA */
        rn = (op >> 8) & 7; a = r[rn];
        for (i = 0; i < 8; i++) {
            if (!(op & (1 << i))) continue;
            if ((op & 0x800) ? load(a, 4, &v) : store(a, 4, r[i])) { r[15] = pc; return -1; }
            if (op & 0x800) r[i] = v;
            a += 4;
        }
        if (!(op & 0x800) || !(op & (1 << rn))) r[rn] = a;
        break;
    }
    case 0xD:
        if (((op >> 8) & 15) >= 14) { r[15] = pc; return -1; }   /* UDF, SVC */
        if (cond_pass((op >> 8) & 15))
            r[15] = PCV + (U32)((int32_t)(int8_t)(op & 0xFF) * 2);
        break;
    case 0xE:
        if (op & 0x800) { r[15] = pc; return -1; }
        r[15] = PCV + (U32)(((int32_t)(op << 21) >> 21) * 2);     /* B */
        break;
    case 0xF: {                                    /* 32-bit: BL, MSR, MRS, barriers */
        U32 op2;
        int ok;
        if (load(pc + 2, 2, &op2)) { r[15] = pc; return -1; }
        r[15] = pc + 4;
        if (!(op & 0x800) && (op2 & 0xD000) == 0xD000) {
            U32 s = (op >> 10) & 1, j1 = (op2 >> 13) & 1, j2 = (op2 >> 11) & 1;
            U32 imm = s << 24 | (!(j1 ^ s)) << 23 | (!(j2 ^ s)) << 22 | (op & 0x3FF) << 12 | (op2 & 0x7FF) << 1;
            r[14] = (pc + 4) | 1;
            r[15] = pc + 4 + (U32)((int32_t)(imm << 7) >> 7);
        } else if ((op & 0xFFF0) == 0xF380 && (op2 & 0xFF00) == 0x8800) {
            v = r[op & 15];
            switch (op2 & 0xFF) {
            case 0: case 1: case 2: case 3: xpsr = (xpsr & 0x0FFFFFFF) | (v & 0xF0000000u); break;
            case 8: set_reg(R_MSP, v); break;
            case 9: set_reg(R_PSP, v); break;
            case 16: primask = v & 1; break;
            case 20: set_control(v); break;
            default: r[15] = pc; return -1;
            }
        } else if (op == 0xF3EF && (op2 & 0xF000) == 0x8000) {
            v = sysreg(op2 & 0xFF, &ok);
            if (!ok) { r[15] = pc; return -1; }
            r[(op2 >> 8) & 15] = v;
        } else if (op == 0xF3BF && (op2 & 0xFF00) == 0x8F00) {
        } else {
            r[15] = pc;
            return -1;
        }
        break;
    }
    }
    return 0;
#undef PCV
}

static int bp_at(U32 addr)
{
    int i;
    for (i = 0; i < bp_count; i++)
        if (bps[i].addr == addr)
            return 1;
    return 0;
}

/* Runs up to n instructions while the core runs; halts it on BKPT, breakpoint or fault. */
static void run(int n)
{
    while (!halted && n-- > 0) {
        if (!resume_skip && bp_at(r[15])) {
            halted = 1;
            break;
        }
        resume_skip = 0;
        if (step1() != 0)
            halted = 1;
    }
}

/* ---------------------------------------------------------------- ISP serial port */

static int tms_line(void) { return dir_out ? pin_tms : chip_tms; }

static U8 *isp_area(U32 addr, U32 n)
{
    if (area == 0)
        return (uint64_t)addr + n <= FLASH_SIZE ? flash + addr : NULL;
    return (uint64_t)addr + n <= INFO_SIZE ? info + addr : NULL;
}

static int ecc_part(void)
{
    return strstr(device, "P131") || strstr(device, "ES9P606");
}

/* Fills chunk with the next bytes a read command sends. */
static void isp_read_chunk(void)
{
    int words = ecc_part() ? 4 : 1, w, j, k = 0;
    U8 *p = isp_area(isp_addr, words * 4);
    if (ecc_part())
        k = 2;
    for (w = 0; w < words; w++)
        for (j = 3; j >= 0; j--)
            chunk[k++] = p ? p[w * 4 + j] : 0xFF;
    if (ecc_part()) {
        chunk[0] = chunk[1] = 0;
        for (j = 0; j < 8; j++) {
            chunk[0] ^= chunk[2 + j];
            chunk[1] ^= chunk[10 + j];
        }
    }
    chunk_len = k;
    chunk_pos = 0;
    isp_addr += words * 4;
}

static U8 isp_next_byte(void)
{
    if (out_mode == 1) {
        out_mode = 0;
        return out_byte;
    }
    if (out_mode == 2) {
        if (chunk_pos >= chunk_len)
            isp_read_chunk();
        return chunk[chunk_pos++];
    }
    return 0xFF;
}

/* A whole byte has come in: a read command makes the chip answer. */
static void isp_byte_in(int count)
{
    U8 op = fbuf[0];
    if (count != 1)
        return;
    if (op == ISP_CHECK) {
        out_byte = isp_state == 2 ? 0x5A : isp_state == 1 ? 0xA5 : 0x00;
        out_mode = 1;
    } else if (op == ISP_ERASECHECK && isp_state == 2) {
        out_byte = erase_ok ? 0x0F : 0x00;
        out_mode = 1;
    } else if (op == ISP_READ && isp_state == 2) {
        chunk_len = chunk_pos = 0;
        out_mode = 2;
    }
}

static void isp_erase(U8 which)
{
    static const U32 start[4] = { 0x0000, 0x2000, 0x0800, 0x1000 };
    erase_ok = 1;
    if (which == 0x00)
        memset(flash, 0xFF, FLASH_SIZE);
    else if (which >= 0x10 && which <= 0x13)
        memset(info + start[which - 0x10], 0xFF, 0x800);
    else
        erase_ok = 0;
}

/* A frame has ended: run a write command. */
static void isp_frame_end(void)
{
    int n = fbits / 8, i, j;
    U8 op = fbuf[0];
    if (n == 4 && !memcmp(fbuf, ISP_UNLOCK, 4)) {
        isp_state = 1;
        return;
    }
    if (n == 2 && !memcmp(fbuf, ISP_MODE, 2) && isp_state == 1) {
        isp_state = 2;
        return;
    }
    if (isp_state != 2 || n < 2)
        return;
    if (op >= 0xE1 && op <= 0xE4 && n == 2) {
        isp_erase(fbuf[1]);
    } else if (op == ISP_AREASEL && n == 2) {
        area = fbuf[1];
    } else if (op == ISP_SETADDR) {
        isp_addr = 0;
        for (i = 1; i < n; i++)
            isp_addr = isp_addr << 8 | fbuf[i];
    } else if (op == ISP_WRITEBUF) {
        wlen = n - 1;
        memcpy(wbuf, fbuf + 1, wlen);
    } else if (op == ISP_PROGRAM && n == 2 && fbuf[1] == 0x50) {
        U8 *p = isp_area(isp_addr, wlen & ~3);
        for (i = 0; p && i + 4 <= wlen; i += 4)
            for (j = 0; j < 4; j++)
                p[i + j] &= wbuf[i + 3 - j];
    }
}

static void set_tms(int v)
{
    if (dir_out && pin_reset == 0 && pin_tck && v != pin_tms) {
        if (!v) {                      /* start */
            in_frame = 1;
            fbits = 0;
            out_mode = 0;
            out_bit = 8;
        } else if (in_frame) {         /* stop */
            in_frame = 0;
            isp_frame_end();
        }
    }
    pin_tms = v;
}

static void set_tck(int v)
{
    if (v && !pin_tck && in_frame && pin_reset == 0) {
        if (dir_out) {
            if (fbits < (int)sizeof fbuf * 8) {
                U8 *b = &fbuf[fbits / 8];
                *b = (U8)(*b << 1 | (pin_tms & 1));
                fbits++;
                if (fbits % 8 == 0)
                    isp_byte_in(fbits / 8);
            }
        } else {
            if (out_bit >= 8) {
                out_byte = isp_next_byte();
                out_bit = 0;
            }
            chip_tms = (out_byte >> (7 - out_bit++)) & 1;
        }
    }
    pin_tck = v;
}

static void set_reset(int v)
{
    if (!v && pin_reset) {             /* held in reset: the ISP port starts locked */
        isp_state = 0;
        in_frame = 0;
        out_mode = 0;
    }
    pin_reset = v;
}

/* ---------------------------------------------------------------- JLINKARM API */

int JLINKARM_EMU_GetList(int host_ifs, U8 *infos, int max)
{
    int i;
    LOCK;
    if (!(host_ifs & 1)) {
        UNLOCK;
        return 0;
    }
    for (i = 0; i < probes && i < max; i++) {
        U8 *e = infos + i * CONNECT_INFO_SIZE;
        U32 sn = PROBE_SERIAL + i;
        memset(e, 0, CONNECT_INFO_SIZE);
        memcpy(e, &sn, 4);
        e[4] = 1;                                  /* connection: USB */
        strcpy((char *)e + 50, "J-Link");          /* product name */
    }
    i = probes;
    UNLOCK;
    return i;
}

int JLINKARM_EMU_SelectByUSBSN(U32 sn)
{
    int ok;
    LOCK;
    ok = sn >= PROBE_SERIAL && sn < PROBE_SERIAL + (U32)probes;
    UNLOCK;
    return ok ? (int)(sn - PROBE_SERIAL) : -1;
}

int JLINKARM_SelectUSB(int port)
{
    int ok;
    LOCK;
    ok = port >= 0 && port < probes;
    UNLOCK;
    return ok ? 0 : 0xFF;                          /* char: 0 = O.K. */
}

int JLINKARM_SelectIP(const char *host, int port)
{
    return -1;                                     /* this probe is on USB only */
}

int JLINKARM_OpenEx(void *log, void *error)
{
    int ret = -1;
    LOCK;
    if (probes > 0) {
        is_open = 1;
        ret = 0;
    }
    log_line("OpenEx -> %d", ret);
    UNLOCK;
    return ret;
}

const char *JLINKARM_Open(void)
{
    const char *ret = "No J-Link found";
    LOCK;
    if (probes > 0) {
        is_open = 1;
        ret = NULL;
    }
    UNLOCK;
    return ret;
}

int JLINKARM_IsOpen(void)
{
    int v;
    LOCK;
    v = is_open;
    UNLOCK;
    return v;
}

void JLINKARM_Close(void)
{
    LOCK;
    log_line("Close");
    is_open = connected = 0;
    tif = -1;
    UNLOCK;
}

void JLINKARM_SetLogFile(const char *name)
{
    LOCK;
    snprintf(log_file, sizeof log_file, "%s", name ? name : "");
    UNLOCK;
}

/* "device = NAME", "ProjectFile = PATH", "SetFlashRewriteBehavior = N", "ClrAllBPs". */
int JLINKARM_ExecCommand(const char *in, char *out, int size)
{
    char key[64] = "", value[1024] = "";
    const char *eq = strchr(in, '=');
    const char *err = NULL;
    int n;
    LOCK;
    n = (int)(eq ? eq - in : (long)strlen(in));
    while (n > 0 && isspace((unsigned char)in[n - 1])) n--;
    snprintf(key, sizeof key, "%.*s", n, in);
    if (eq) {
        eq++;
        while (isspace((unsigned char)*eq)) eq++;
        snprintf(value, sizeof value, "%s", eq);
        n = (int)strlen(value);
        while (n > 0 && isspace((unsigned char)value[n - 1])) value[--n] = 0;
    }
    if (!is_open)
        err = "J-Link is not open";
    else if (!strcasecmp(key, "device") && value[0])
        snprintf(device, sizeof device, "%s", value);
    else if (!strcasecmp(key, "ProjectFile")) {
        FILE *f = fopen(value, "r");
        if (f) fclose(f); else err = "Cannot open project file";
    } else if (!strcasecmp(key, "SetFlashRewriteBehavior") && value[0])
        ;
    else if (!strcasecmp(key, "ClrAllBPs"))
        bp_count = 0;
    else
        err = "Unknown command";
    if (out && size > 0)
        snprintf(out, size, "%s", err ? err : "");
    log_line("ExecCommand %s -> %s", in, err ? err : "O.K.");
    UNLOCK;
    return err ? -1 : 0;
}

void JLINKARM_EnableSoftBPs(unsigned char enable)
{
    LOCK;
    soft_bps = enable;
    UNLOCK;
}

void JLINKARM_ClrError(void) {}

int JLINKARM_TIF_Select(int interface)
{
    int ret = -1;
    LOCK;
    if (interface == 0 || interface == 1) {      /* JTAG, SWD */
        tif = interface;
        ret = 0;
    }
    UNLOCK;
    return ret;
}

void JLINKARM_SetSpeed(U32 khz)
{
    LOCK;
    speed = khz;
    UNLOCK;
}

int JLINKARM_Connect(void)
{
    int ret = -1;
    LOCK;
    if (is_open && tif >= 0) {
        connected = 1;
        ret = 0;
    }
    log_line("Connect -> %d", ret);
    UNLOCK;
    return ret;
}

int JLINKARM_Reset(void)
{
    int ret = -1;
    LOCK;
    if (is_open) {
        connected = 1;
        core_reset();
        ret = 0;
    }
    log_line("Reset -> %d", ret);
    UNLOCK;
    return ret;
}

int JLINKARM_Halt(void)
{
    int ret = 1;
    LOCK;
    if (connected) {
        halted = 1;
        ret = 0;
    }
    UNLOCK;
    return ret;                                    /* char: 0 = O.K. */
}

int JLINKARM_IsHalted(void)
{
    int ret = 0xFF;                                /* char -1: error */
    LOCK;
    if (connected) {
        run(SLICE);
        ret = halted;
    }
    UNLOCK;
    return ret;
}

void JLINKARM_GoEx(U32 max_emul_insts, U32 flags)
{
    LOCK;
    if (connected && halted) {
        halted = 0;
        resume_skip = 1;
    }
    UNLOCK;
}

int JLINKARM_Step(void)
{
    int ret = 1;
    LOCK;
    if (connected && halted)
        ret = step1() < 0;
    UNLOCK;
    return ret;                                    /* char: 0 = O.K. */
}

U32 JLINKARM_ReadReg(int index)
{
    U32 v = 0;
    LOCK;
    if (index >= 0 && index < R_COUNT)
        v = get_reg(index);
    UNLOCK;
    return v;
}

int JLINKARM_WriteReg(int index, U32 value)
{
    int ret = 1;
    LOCK;
    if (connected && index >= 0 && index < R_COUNT) {
        set_reg(index, value);
        ret = 0;
    }
    UNLOCK;
    return ret;                                    /* char: 0 = O.K. */
}

int JLINKARM_ReadMem(U32 addr, U32 n, U8 *data)
{
    U32 i, v;
    int ret = 0;
    LOCK;
    for (i = 0; i < n; i++) {
        if (!connected || load(addr + i, 1, &v)) {
            v = 0;
            ret = -1;
        }
        data[i] = (U8)v;
    }
    UNLOCK;
    return ret;
}

/* RAM only: flash is written by a flash algorithm through the flash controller. */
int JLINKARM_WriteMem(U32 addr, U32 n, const U8 *data)
{
    int is_flash, ret = -1;
    U8 *p;
    LOCK;
    if (n == 0)
        ret = 0;
    else if (connected && (p = region(addr, n, &is_flash)) && !is_flash) {
        memcpy(p, data, n);
        ret = (int)n;
    }
    UNLOCK;
    return ret;
}

void JLINKARM_BeginDownload(U32 flags)
{
    LOCK;
    downloading = 1;
    UNLOCK;
}

int JLINKARM_EndDownload(void)
{
    int ret;
    LOCK;
    ret = downloading ? 0 : -1;
    downloading = 0;
    UNLOCK;
    return ret;
}

int JLINKARM_SetBPEx(U32 addr, U32 type)
{
    int handle = 0;
    LOCK;
    if (connected && bp_count < MAX_BPS) {
        bps[bp_count].addr = addr & ~1u;
        bps[bp_count].handle = handle = bp_next++;
        bp_count++;
    }
    UNLOCK;
    return handle;                                 /* 0: no breakpoint set */
}

int JLINKARM_ClrBPEx(int handle)
{
    int i, ret = 1;
    LOCK;
    for (i = 0; i < bp_count; i++) {
        if (bps[i].handle == handle) {
            bps[i] = bps[--bp_count];
            ret = 0;
            break;
        }
    }
    UNLOCK;
    return ret;
}

/* ISP pins */

int JLINKARM_SWD_SetDirIn(void) { LOCK; dir_out = 0; UNLOCK; return 0; }
int JLINKARM_SWD_SetDirOut(void) { LOCK; dir_out = 1; UNLOCK; return 0; }
int JLINKARM_SetTCK(void) { LOCK; set_tck(1); UNLOCK; return 0; }
int JLINKARM_ClrTCK(void) { LOCK; set_tck(0); UNLOCK; return 0; }
void JLINKARM_SetTMS(void) { LOCK; set_tms(1); UNLOCK; }
void JLINKARM_ClrTMS(void) { LOCK; set_tms(0); UNLOCK; }
void JLINKARM_SetRESET(void) { LOCK; set_reset(1); UNLOCK; }
void JLINKARM_ClrRESET(void) { LOCK; set_reset(0); UNLOCK; }

int JLINKARM_GetHWStatus(U8 *stat)
{
    LOCK;
    stat[0] = 3300 & 0xFF;                         /* VTarget in mV */
    stat[1] = 3300 >> 8;
    stat[2] = (U8)pin_tck;
    stat[3] = 1;                                   /* TDI */
    stat[4] = 1;                                   /* TDO */
    stat[5] = (U8)tms_line();
    stat[6] = (U8)pin_reset;
    stat[7] = 1;                                   /* TRST */
    UNLOCK;
    return 0;
}

/* ---------------------------------------------------------------- for the tests */

/* Power-on: erased flash and information area, cleared RAM, no session, the given probe count. */
void JLINKSTUB_PowerOn(int probe_count)
{
    LOCK;
    probes = probe_count;
    is_open = connected = soft_bps = downloading = 0;
    tif = -1;
    speed = 0;
    device[0] = log_file[0] = 0;
    memset(flash, 0xFF, sizeof flash);
    memset(info, 0xFF, sizeof info);
    memset(ram, 0, sizeof ram);
    bp_count = 0;
    core_reset();
    halted = 0;                                    /* the chip runs from its reset vector */
    pin_tck = pin_tms = pin_reset = dir_out = chip_tms = 1;
    isp_state = in_frame = fbits = area = erase_ok = wlen = out_mode = 0;
    out_bit = 8;
    UNLOCK;
}

/* Copies from the ISP information area; returns -1 when out of range. */
int JLINKSTUB_ReadInfo(U32 addr, U8 *data, U32 n)
{
    int ret = -1;
    LOCK;
    if ((uint64_t)addr + n <= INFO_SIZE) {
        memcpy(data, info + addr, n);
        ret = 0;
    }
    UNLOCK;
    return ret;
}
