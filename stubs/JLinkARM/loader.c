/*
 * Stand-in for the Windows kernel32 library loader (LoadLibrary, GetProcAddress, FreeLibrary), for
 * Mono on Linux. JLinkServer's JLINKDYNAMIC loads JLinkARM.dll through these three calls;
 * JLinkServer.dll.config maps its "kernel32" imports to this library (libjlinkloader.so).
 * A Windows library name that is not found is looked up the way Mono maps DllImport names: in the
 * same folder, "X.dll" becomes "libx.so" (JLinkARM.dll -> libjlinkarm.so). Backslashes in the path
 * are read as slashes.
 */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <ctype.h>
#include <strings.h>

void *LoadLibrary(const char *name)
{
    char path[4096], alt[4096];
    char *p, *base;
    size_t n;
    void *h;

    if (name == NULL)
        return NULL;
    snprintf(path, sizeof path, "%s", name);
    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    h = dlopen(path, RTLD_NOW);
    if (h != NULL)
        return h;

    base = strrchr(path, '/');
    base = base ? base + 1 : path;
    n = strlen(base);
    if (n > 4 && strcasecmp(base + n - 4, ".dll") == 0) {
        int dir = (int)(base - path);
        snprintf(alt, sizeof alt, "%.*slib%.*s.so", dir, path, (int)(n - 4), base);
        for (p = alt + dir; *p; p++)
            *p = (char)tolower((unsigned char)*p);
        h = dlopen(alt, RTLD_NOW);
    }
    return h;
}

void *GetProcAddress(void *module, const char *name)
{
    if (module == NULL || name == NULL)
        return NULL;
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    /* Windows returns nonzero on success; dlclose returns 0. */
    return module != NULL && dlclose(module) == 0;
}
