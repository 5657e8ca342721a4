/*
 * Stand-in for the Windows kernel32 profile (INI file) reader, for Mono on Linux.
 * The IDE's parts (010, 012, 013, 015, 018) read their .ini settings through
 * [DllImport("kernel32")] GetPrivateProfileString; Mono loads this library as libkernel32.so
 * from beside the assemblies. Windows paths (backslashes) are read as Linux paths. Section and
 * key names compare case-insensitively, as in Windows, and blanks around the asked-for key are
 * ignored as Windows ignores them; the value is copied as it stands after '=' with surrounding
 * blanks removed, and cut to fit the caller's buffer.
 * 013 also imports AllocConsole/FreeConsole (a console window for its log when its .ini asks for
 * one); a Mono process already writes to its terminal, so there is no window to open or close.
 */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static int copy_out(const char *value, char *ret, int size)
{
    int n = (int)strlen(value);
    if (size <= 0) return 0;
    if (n > size - 1) n = size - 1;
    memcpy(ret, value, n);
    ret[n] = 0;
    return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    char path[4096], line[4096], keybuf[1024], *p;
    int in_section = 0;
    FILE *f;

    snprintf(path, sizeof path, "%s", file ? file : "");
    for (p = path; *p; p++)
        if (*p == '\\') *p = '/';
    f = fopen(path, "r");
    if (f && section && key) {
        snprintf(keybuf, sizeof keybuf, "%s", key);
        key = trim(keybuf);
        while (fgets(line, sizeof line, f)) {
            char *s = trim(line), *eq;
            if (*s == '[') {
                char *end = strchr(s, ']');
                if (end) *end = 0;
                in_section = strcasecmp(trim(s + 1), section) == 0;
            } else if (in_section && *s != ';' && (eq = strchr(s, '=')) != NULL) {
                *eq = 0;
                if (strcasecmp(trim(s), key) == 0) {
                    fclose(f);
                    return copy_out(trim(eq + 1), ret, size);
                }
            }
        }
    }
    if (f) fclose(f);
    return copy_out(def ? def : "", ret, size);
}

int AllocConsole(void) { return 1; }
int FreeConsole(void) { return 1; }
