/*
 * Stand-in for kernel32.dll's LoadLibraryEx, GetProcAddress and FreeLibrary, which PotatoDriver
 * calls. LoadLibraryEx takes a UTF-16 name; "nvapi64.dll" is mapped to the NVAPI stand-in
 * libnvapi64.so beside this library, and any other name is opened as given. A library that
 * cannot be opened gives NULL.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

void *LoadLibraryEx(const uint16_t *file, void *reserved, unsigned flags) {
    char name[512], self[1024], path[1536];
    size_t i;
    Dl_info info;
    for (i = 0; file[i] && i < sizeof name - 1; i++) name[i] = file[i] < 128 ? (char)file[i] : '?';
    name[i] = 0;
    if (strcasecmp(name, "nvapi64.dll") == 0 && dladdr((void *)LoadLibraryEx, &info)) {
        snprintf(self, sizeof self, "%s", info.dli_fname);
        snprintf(path, sizeof path, "%s/libnvapi64.so", dirname(self));
    } else snprintf(path, sizeof path, "%s", name);
    return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

int FreeLibrary(void *module) { return dlclose(module) == 0; }
