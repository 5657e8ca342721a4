/*
 * Stand-in for DAPServer.exe, the GDB server of the DAPLink (ES-Link II) probe, in the DAPServer
 * folder beside iDebugger32.dll. 006's DAPLinkServerManager starts it as
 *   cmd --command halt --target cortex_m      (waits for "Successfully halted device")
 *   cmd --command status --target cortex_m    (logs the first line)
 *   gdbserver --persist --target cortex_m --step-int --reset-break --port <port>
 * and checks that a process named DAPServer runs (so this is a program, not a script). The board
 * behind the probe is Debian's qemu-system-arm (a Cortex-M board, flash at 0 and RAM at
 * 0x20000000, as the Emulator's), whose flash holds flash.hex beside this program: what
 * FlashTool\flash_tool.exe last programmed. gdbserver runs it halted at reset with its GDB port on
 * <port>, for as long as this program runs; GDB may connect again after a disconnect.
 */
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    const char *command = NULL, *port = NULL;
    char dir[4096], image[4200], loader[4300], gdb[64];
    const char *slash = strrchr(argv[0], '/');
    int i, status;
    pid_t child;

    for (i = 1; i < argc; i++) {
        if (strcmp(argv[i], "--command") == 0 && i + 1 < argc) command = argv[++i];
        else if (strcmp(argv[i], "--port") == 0 && i + 1 < argc) port = argv[++i];
    }
    if (argc > 1 && strcmp(argv[1], "cmd") == 0 && command != NULL) {
        if (strcmp(command, "halt") == 0)
            printf("Successfully halted device\n");
        else if (strcmp(command, "status") == 0)
            printf("Core 0 status: Halted\n");
        else {
            printf("Unknown command: %s\n", command);
            return 1;
        }
        return 0;
    }
    if (argc < 2 || strcmp(argv[1], "gdbserver") != 0 || port == NULL) {
        printf("usage: DAPServer cmd --command halt|status | gdbserver --port <port>\n");
        return 1;
    }

    snprintf(dir, sizeof dir, "%.*s", slash ? (int)(slash - argv[0]) : 1, slash ? argv[0] : ".");
    snprintf(image, sizeof image, "%s/flash.hex", dir);
    snprintf(loader, sizeof loader, "loader,file=%s", image);
    snprintf(gdb, sizeof gdb, "tcp:127.0.0.1:%s", port);
    printf("GDB server listening on port %s\n", port);
    fflush(stdout);
    child = fork();
    if (child == 0) {
        char *args[] = { "qemu-system-arm", "-M", "lm3s6965evb", "-display", "none", "-monitor", "none", "-serial", "null",
            "-S", "-gdb", gdb, access(image, R_OK) == 0 ? "-device" : NULL, loader, NULL };
        /* The board goes when the probe's server is ended. */
        prctl(PR_SET_PDEATHSIG, SIGKILL);
        freopen("/dev/null", "r", stdin);
        execvp(args[0], args);
        perror("qemu-system-arm");
        _exit(127);
    }
    if (child < 0 || waitpid(child, &status, 0) < 0)
        return 1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
