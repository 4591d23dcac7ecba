/* Stand-in for Windows' kernel32.dll under Mono: LoadLibraryW, GetProcAddress and FreeLibrary on dlopen, dlsym and dlclose. */
#include <dlfcn.h>
#include <stdint.h>

void *LoadLibraryW(const uint16_t *name)
{
    char path[4096], *p = path;
    for (; *name && p < path + sizeof path - 4; name++) /* UTF-16 to UTF-8 */
        if (*name < 0x80)
            *p++ = *name;
        else if (*name < 0x800)
            *p++ = 0xC0 | *name >> 6, *p++ = 0x80 | (*name & 0x3F);
        else
            *p++ = 0xE0 | *name >> 12, *p++ = 0x80 | (*name >> 6 & 0x3F), *p++ = 0x80 | (*name & 0x3F);
    *p = 0;
    return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
