/* Stand-in for the engine's COM DLLs CalratraC.dll, CalratraProxyStub.dll and CalratraProxyStubLegacy.dll:
   DllRegisterServer records the registration in <its own path>.registered, DllUnregisterServer removes that record. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>

#define SELFREG_E_CLASS 0x80040201u

static void record_path(char *record, size_t size)
{
    Dl_info info;
    dladdr((void *)record_path, &info);
    snprintf(record, size, "%s.registered", info.dli_fname);
}

unsigned DllRegisterServer(void)
{
    char record[4096];
    FILE *file;
    record_path(record, sizeof record);
    return (file = fopen(record, "w")) && fclose(file) == 0 ? 0 : SELFREG_E_CLASS;
}

unsigned DllUnregisterServer(void)
{
    char record[4096];
    record_path(record, sizeof record);
    return remove(record) == 0 || errno == ENOENT ? 0 : SELFREG_E_CLASS;
}
