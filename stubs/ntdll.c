/* Stand-in for Windows' ntdll.dll under Mono: NtQueryInformationProcess, ProcessBasicInformation of the calling process. */
#include <stdint.h>
#include <unistd.h>

#define STATUS_INVALID_INFO_CLASS 0xC0000003

/* info: PROCESS_BASIC_INFORMATION, six pointer-sized fields; [4] UniqueProcessId, [5] InheritedFromUniqueProcessId */
int NtQueryInformationProcess(void *process, int infoClass, intptr_t info[6], unsigned length, unsigned *returnLength)
{
    if (infoClass != 0 || length < 6 * sizeof(intptr_t))
        return STATUS_INVALID_INFO_CLASS;
    info[0] = info[1] = info[2] = info[3] = 0;
    info[4] = getpid();
    info[5] = getppid();
    *returnLength = 6 * sizeof(intptr_t);
    return 0;
}
