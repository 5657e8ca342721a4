/*
 * Stand-in for OpenOCD's GDB server: the part of the OpenOCD stand-in (openocd\bin\openocd.exe, which
 * starts this beside it as "openocd-gdb <port> <board socket>") that serves GDB on 127.0.0.1:<port>,
 * one connection after another. The board is qemu-system-riscv32, its GDB stub on the abstract unix
 * socket <board socket>: each GDB connection is passed to it as it is, but OpenOCD's "monitor reset"
 * (which qemu's monitor does not have) becomes qemu's "system_reset", which resets the board as
 * OpenOCD's reset of the core does: the loader device resets the core to the reset vector 0, memory
 * is left as it was, and the core stays halted. GDB's detach is answered here, as OpenOCD leaves the
 * core halted where qemu's stub would run it.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

static char pkt[65536];
static size_t npkt;

/* A packet from GDB (from '$' to the checksum's last digit) to the board, "monitor reset" as qemu's; a detach answered. */
static void packet(int conn, int board)
{
    static const char reset[] = "$qRcmd,7265736574#", system_reset[] = "qRcmd,73797374656d5f7265736574";
    char out[64];
    unsigned sum = 0;
    size_t i;

    if (npkt == sizeof reset + 1 && memcmp(pkt, reset, sizeof reset - 1) == 0) {
        for (i = 0; system_reset[i]; i++)
            sum += (unsigned char)system_reset[i];
        write(board, out, (size_t)snprintf(out, sizeof out, "$%s#%02x", system_reset, sum & 0xff));
    } else if (pkt[1] == 'D' && (pkt[2] == '#' || pkt[2] == ';'))
        write(conn, "+$OK#9a", 7);
    else
        write(board, pkt, npkt);
    npkt = 0;
}

static void serve(int conn, const char *socket_name)
{
    struct sockaddr_un su;
    struct pollfd fds[2];
    char buf[4096];
    ssize_t n, i;
    int board = socket(AF_UNIX, SOCK_STREAM, 0), tries;

    memset(&su, 0, sizeof su);
    su.sun_family = AF_UNIX;
    strncpy(su.sun_path + 1, socket_name, sizeof su.sun_path - 2);
    /* The board may still be starting. */
    for (tries = 0; connect(board, (struct sockaddr *)&su, sizeof su.sun_family + 1 + strlen(socket_name)) != 0; tries++) {
        if (tries == 100) {
            close(board);
            return;
        }
        usleep(100000);
    }
    npkt = 0;
    fds[0].fd = conn;
    fds[1].fd = board;
    fds[0].events = fds[1].events = POLLIN;
    while (poll(fds, 2, -1) > 0) {
        if (fds[1].revents) {
            if ((n = read(board, buf, sizeof buf)) <= 0 || write(conn, buf, (size_t)n) != n)
                break;
        }
        if (fds[0].revents) {
            if ((n = read(conn, buf, sizeof buf)) <= 0)
                break;
            for (i = 0; i < n; i++) {
                if (npkt == 0 && buf[i] != '$') {
                    write(board, buf + i, 1);
                    continue;
                }
                pkt[npkt++] = buf[i];
                if ((npkt >= 3 && pkt[npkt - 3] == '#') || npkt == sizeof pkt)
                    packet(conn, board);
            }
        }
    }
    close(board);
}

int main(int argc, char **argv)
{
    struct sockaddr_in sa;
    int s, conn, one = 1;

    if (argc != 3) {
        printf("usage: openocd-gdb <port> <board socket>\n");
        return 1;
    }
    /* A connection's end on one side is seen as read's end, not as a signal. */
    signal(SIGPIPE, SIG_IGN);
    s = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    memset(&sa, 0, sizeof sa);
    sa.sin_family = AF_INET;
    sa.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    sa.sin_port = htons((unsigned short)atoi(argv[1]));
    if (bind(s, (struct sockaddr *)&sa, sizeof sa) != 0 || listen(s, 1) != 0) {
        printf("Error: cannot listen on port %s\n", argv[1]);
        return 1;
    }
    for (;;) {
        conn = accept(s, NULL, NULL);
        if (conn < 0) continue;
        serve(conn, argv[2]);
        close(conn);
    }
}
