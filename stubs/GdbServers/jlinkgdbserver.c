/*
 * Stand-in for SEGGER's J-Link GDB server (JLinkGDBServerCL.exe in the J-Link install folder that
 * HKCU\Software\SEGGER\J-Link InstallPath names). 006's JLinkServerManager starts it as
 *   -device <core> -if swd|jtag -speed auto|<kHz> -silent -ir -port <port>
 * and connects GDB to 127.0.0.1:<port>. As the real server runs on JLinkARM.dll, this one runs on the
 * J-Link driver beside it: libjlinkarm.so (stubs/JLinkARM, the probe and its Cortex-M0 chip, whose
 * flash only the flash controller writes: the IAP routines 006 downloads program it, and a BKPT
 * halts the core). It serves GDB's remote protocol on the port, one connection after another:
 * registers (r0-r15, xpsr, msp, psp, primask, basepri, faultmask, control: the driver's register
 * indices), memory, breakpoints (the driver's), continue, step, ^C, and "monitor reset" / "halt".
 */
#include <arpa/inet.h>
#include <dlfcn.h>
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef uint32_t U32;
typedef uint8_t U8;

static const char *(*jl_open)(void);
static int (*jl_exec)(const char *, char *, int);
static int (*jl_tif)(int);
static void (*jl_speed)(U32);
static int (*jl_connect)(void);
static int (*jl_reset)(void);
static int (*jl_halt)(void);
static int (*jl_is_halted)(void);
static void (*jl_go)(U32, U32);
static int (*jl_step)(void);
static U32 (*jl_read_reg)(int);
static int (*jl_write_reg)(int, U32);
static int (*jl_read_mem)(U32, U32, U8 *);
static int (*jl_write_mem)(U32, U32, const U8 *);
static int (*jl_set_bp)(U32, U32);
static int (*jl_clr_bp)(int);

#define NREGS 23
static const char *reg_names[NREGS] = {
    "r0", "r1", "r2", "r3", "r4", "r5", "r6", "r7", "r8", "r9", "r10", "r11", "r12", "sp", "lr", "pc",
    "xpsr", "msp", "psp", "primask", "basepri", "faultmask", "control"
};
static char target_xml[4096];

#define MAX_BPS 64
static struct { U32 addr; int type, handle; } bps[MAX_BPS];
static int nbps;

static int conn = -1;

static void *sym(void *lib, const char *name)
{
    void *p = dlsym(lib, name);
    if (p == NULL) {
        fprintf(stderr, "JLinkGDBServerCL: %s missing in the J-Link driver\n", name);
        exit(1);
    }
    return p;
}

static void load_driver(const char *argv0)
{
    char path[4096];
    const char *slash = strrchr(argv0, '/');
    void *lib;
    snprintf(path, sizeof path, "%.*slibjlinkarm.so", slash ? (int)(slash - argv0 + 1) : 0, argv0);
    lib = dlopen(path, RTLD_NOW);
    if (lib == NULL) {
        fprintf(stderr, "JLinkGDBServerCL: cannot load the J-Link driver: %s\n", dlerror());
        exit(1);
    }
    jl_open = sym(lib, "JLINKARM_Open");
    jl_exec = sym(lib, "JLINKARM_ExecCommand");
    jl_tif = sym(lib, "JLINKARM_TIF_Select");
    jl_speed = sym(lib, "JLINKARM_SetSpeed");
    jl_connect = sym(lib, "JLINKARM_Connect");
    jl_reset = sym(lib, "JLINKARM_Reset");
    jl_halt = sym(lib, "JLINKARM_Halt");
    jl_is_halted = sym(lib, "JLINKARM_IsHalted");
    jl_go = sym(lib, "JLINKARM_GoEx");
    jl_step = sym(lib, "JLINKARM_Step");
    jl_read_reg = sym(lib, "JLINKARM_ReadReg");
    jl_write_reg = sym(lib, "JLINKARM_WriteReg");
    jl_read_mem = sym(lib, "JLINKARM_ReadMem");
    jl_write_mem = sym(lib, "JLINKARM_WriteMem");
    jl_set_bp = sym(lib, "JLINKARM_SetBPEx");
    jl_clr_bp = sym(lib, "JLINKARM_ClrBPEx");
}

/* ---------------------------------------------------------------- packets */

static int hexval(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

static void put_hex32le(char *out, U32 v)
{
    int i;
    for (i = 0; i < 4; i++)
        sprintf(out + 2 * i, "%02x", (v >> (8 * i)) & 0xFF);
}

static U32 get_hex32le(const char *s)
{
    U32 v = 0;
    int i;
    for (i = 0; i < 4; i++)
        v |= (U32)(hexval(s[2 * i]) << 4 | hexval(s[2 * i + 1])) << (8 * i);
    return v;
}

static void send_raw(const char *s, size_t n)
{
    while (n > 0) {
        ssize_t w = write(conn, s, n);
        if (w <= 0) return;
        s += w;
        n -= (size_t)w;
    }
}

/* Sends one packet. GDB's acknowledgement is not waited for (a relay between may keep it); a '-'
 * that comes later asks for the packet again (get_packet). */
static char last[20000];

static void reply(const char *data)
{
    unsigned sum = 0;
    size_t n = strlen(data), i;
    for (i = 0; i < n; i++)
        sum += (unsigned char)data[i];
    snprintf(last, sizeof last, "$%s#%02x", data, sum & 0xFF);
    send_raw(last, strlen(last));
}

/* Reads the next packet into buf (without '$' and checksum); a lone ^C comes back as "\3". */
static int get_packet(char *buf, size_t size)
{
    char c;
    size_t n;
    for (;;) {
        if (read(conn, &c, 1) != 1) return -1;
        if (c == 3) { strcpy(buf, "\3"); return 0; }
        if (c == '-') send_raw(last, strlen(last));
        if (c != '$') continue;
        n = 0;
        for (;;) {
            if (read(conn, &c, 1) != 1) return -1;
            if (c == '#') break;
            if (n + 1 < size) buf[n++] = c;
        }
        buf[n] = 0;
        if (read(conn, &c, 1) != 1 || read(conn, &c, 1) != 1) return -1;
        send_raw("+", 1);
        return 0;
    }
}

/* ---------------------------------------------------------------- commands */

/* Runs the core until it halts (breakpoint, BKPT) or GDB sends ^C. */
static void run_until_halt(void)
{
    struct pollfd p = { conn, POLLIN, 0 };
    char c;
    jl_go(0, 0);
    for (;;) {
        int h = jl_is_halted();
        if (h > 0 && h != 0xFF) { reply("S05"); return; }
        if (h == 0xFF) { reply("S0b"); return; }
        if (poll(&p, 1, 0) > 0) {
            if (read(conn, &c, 1) != 1) { jl_halt(); return; }
            if (c == 3) { jl_halt(); reply("S02"); return; }
        }
    }
}

static void monitor(const char *hex)
{
    char cmd[256];
    size_t i, n = strlen(hex) / 2;
    if (n >= sizeof cmd) n = sizeof cmd - 1;
    for (i = 0; i < n; i++)
        cmd[i] = (char)(hexval(hex[2 * i]) << 4 | hexval(hex[2 * i + 1]));
    cmd[n] = 0;
    if (strncmp(cmd, "reset", 5) == 0)
        reply(jl_reset() == 0 ? "OK" : "E01");
    else if (strcmp(cmd, "halt") == 0)
        reply(jl_halt() == 0 ? "OK" : "E01");
    else
        reply("");
}

/* A breakpoint of GDB's (Z0 software, Z1 hardware: the driver's either way), kept per type and address. */
static void breakpoint(int insert, int type, U32 addr)
{
    int i;
    for (i = 0; i < nbps && (bps[i].addr != addr || bps[i].type != type); i++)
        ;
    if (insert) {
        int h;
        if (i < nbps) { reply("OK"); return; }
        if (nbps == MAX_BPS || (h = jl_set_bp(addr, 0)) <= 0) { reply("E01"); return; }
        bps[nbps].addr = addr;
        bps[nbps].type = type;
        bps[nbps++].handle = h;
        reply("OK");
    } else {
        if (i < nbps) {
            jl_clr_bp(bps[i].handle);
            bps[i] = bps[--nbps];
        }
        reply("OK");
    }
}

static void serve(void)
{
    static char pkt[20000], out[20000];
    U8 mem[8192];
    for (;;) {
        unsigned long a, l;
        unsigned i;
        if (get_packet(pkt, sizeof pkt) < 0)
            return;
        switch (pkt[0]) {
        case 3:
            jl_halt();
            reply("S02");
            break;
        case '?':
            reply("S05");
            break;
        case 'g':
            for (i = 0; i < NREGS; i++)
                put_hex32le(out + 8 * i, jl_read_reg((int)i));
            out[8 * NREGS] = 0;
            reply(out);
            break;
        case 'G':
            for (i = 0; i < NREGS && strlen(pkt + 1) >= 8 * (i + 1); i++)
                jl_write_reg((int)i, get_hex32le(pkt + 1 + 8 * i));
            reply("OK");
            break;
        case 'p':
            i = (unsigned)strtoul(pkt + 1, NULL, 16);
            if (i >= NREGS) { reply("E01"); break; }
            put_hex32le(out, jl_read_reg((int)i));
            reply(out);
            break;
        case 'P': {
            char *eq = strchr(pkt, '=');
            i = (unsigned)strtoul(pkt + 1, NULL, 16);
            reply(eq && i < NREGS && jl_write_reg((int)i, get_hex32le(eq + 1)) == 0 ? "OK" : "E01");
            break;
        }
        case 'm':
            if (sscanf(pkt + 1, "%lx,%lx", &a, &l) != 2 || l > sizeof mem || jl_read_mem((U32)a, (U32)l, mem) < 0) {
                reply("E01");
                break;
            }
            for (i = 0; i < l; i++)
                sprintf(out + 2 * i, "%02x", mem[i]);
            out[2 * l] = 0;
            reply(out);
            break;
        case 'M': {
            char *colon = strchr(pkt, ':');
            if (!colon || sscanf(pkt + 1, "%lx,%lx", &a, &l) != 2 || l > sizeof mem) { reply("E01"); break; }
            for (i = 0; i < l; i++)
                mem[i] = (U8)(hexval(colon[1 + 2 * i]) << 4 | hexval(colon[2 + 2 * i]));
            reply(jl_write_mem((U32)a, (U32)l, mem) < 0 ? "E01" : "OK");
            break;
        }
        case 'c':
            run_until_halt();
            break;
        case 's':
            reply(jl_step() == 0 ? "S05" : "E01");
            break;
        case 'Z':
        case 'z':
            if ((pkt[1] == '0' || pkt[1] == '1') && sscanf(pkt + 3, "%lx", &a) == 1)
                breakpoint(pkt[0] == 'Z', pkt[1] - '0', (U32)a);
            else
                reply("");
            break;
        case 'H':
            reply("OK");
            break;
        case 'D':
            reply("OK");
            return;
        case 'k':
            return;
        case 'q':
            if (strncmp(pkt, "qSupported", 10) == 0)
                reply("PacketSize=4000;qXfer:features:read+");
            else if (strncmp(pkt, "qXfer:features:read:target.xml:", 31) == 0) {
                size_t len = strlen(target_xml);
                sscanf(pkt + 31, "%lx,%lx", &a, &l);
                if (a >= len)
                    reply("l");
                else {
                    size_t n = len - a < l ? len - a : l;
                    out[0] = n < l ? 'l' : 'm';
                    memcpy(out + 1, target_xml + a, n);
                    out[n + 1] = 0;
                    reply(out);
                }
            } else if (strncmp(pkt, "qRcmd,", 6) == 0)
                monitor(pkt + 6);
            else if (strcmp(pkt, "qAttached") == 0)
                reply("1");
            else
                reply("");
            break;
        default:
            reply("");
            break;
        }
    }
}

int main(int argc, char **argv)
{
    const char *device = "Cortex-M0", *speed = "auto";
    int port = 2331, tif = 1, i, s, one = 1;
    char cmd[256];
    const char *err;
    struct sockaddr_in sa;
    size_t n;

    for (i = 1; i < argc; i++) {
        if (strcmp(argv[i], "-device") == 0 && i + 1 < argc) device = argv[++i];
        else if (strcmp(argv[i], "-if") == 0 && i + 1 < argc) tif = strcasecmp(argv[++i], "jtag") == 0 ? 0 : 1;
        else if (strcmp(argv[i], "-speed") == 0 && i + 1 < argc) speed = argv[++i];
        else if (strcmp(argv[i], "-port") == 0 && i + 1 < argc) port = atoi(argv[++i]);
    }

    n = (size_t)snprintf(target_xml, sizeof target_xml,
        "<?xml version=\"1.0\"?><!DOCTYPE target SYSTEM \"gdb-target.dtd\"><target><architecture>arm</architecture>"
        "<feature name=\"org.gnu.gdb.arm.m-profile\">");
    for (i = 0; i < NREGS; i++) {
        if (i == 17)
            n += (size_t)snprintf(target_xml + n, sizeof target_xml - n, "</feature><feature name=\"org.gnu.gdb.arm.m-system\">");
        n += (size_t)snprintf(target_xml + n, sizeof target_xml - n, "<reg name=\"%s\" bitsize=\"32\"%s/>", reg_names[i],
            i == 13 ? " type=\"data_ptr\"" : i == 14 || i == 15 ? " type=\"code_ptr\"" : "");
    }
    snprintf(target_xml + n, sizeof target_xml - n, "</feature></target>");

    load_driver(argv[0]);
    if ((err = jl_open()) != NULL) {
        printf("JLinkGDBServerCL: %s\n", err);
        return 1;
    }
    snprintf(cmd, sizeof cmd, "device = %s", device);
    jl_exec(cmd, NULL, 0);
    jl_tif(tif);
    if (strcmp(speed, "auto") != 0)
        jl_speed((U32)atoi(speed));
    if (jl_connect() != 0) {
        printf("JLinkGDBServerCL: cannot connect to the target (%s)\n", device);
        return 1;
    }
    jl_halt();

    s = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    memset(&sa, 0, sizeof sa);
    sa.sin_family = AF_INET;
    sa.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    sa.sin_port = htons((uint16_t)port);
    if (bind(s, (struct sockaddr *)&sa, sizeof sa) != 0 || listen(s, 1) != 0) {
        printf("JLinkGDBServerCL: cannot listen on port %d: %s\n", port, strerror(errno));
        return 1;
    }
    printf("JLinkGDBServerCL: %s connected, waiting for GDB on port %d\n", device, port);
    fflush(stdout);
    for (;;) {
        conn = accept(s, NULL, NULL);
        if (conn < 0) continue;
        serve();
        close(conn);
        conn = -1;
    }
}
