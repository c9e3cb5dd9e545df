/*
 * Stand-in for Windows' kernel32.dll under Mono: GlobalMemoryStatusEx, the one kernel32 function
 * AceCheck calls (MemCheck). It reads the machine's memory from /proc/meminfo. Built by
 * 003_AceCheck/AceCheck.csproj into libkernel32.so, which AceCheck.exe.config maps to with a dllmap.
 */
#include <stdio.h>
#include <string.h>

typedef struct {
    unsigned int Length;
    unsigned int MemoryLoad;
    unsigned long long TotalPhysical;
    unsigned long long AvailablePhysical;
    unsigned long long TotalPageFile;
    unsigned long long AvailablePageFile;
    unsigned long long TotalVirtual;
    unsigned long long AvailableVirtual;
    unsigned long long AvailableExtendedVirtual;
} MemoryStatusEx;

/* Returns non-zero on success, 0 when Length is wrong or /proc/meminfo can't be read, as Windows does. */
int GlobalMemoryStatusEx(MemoryStatusEx *stat)
{
    unsigned long long total = 0, available = 0, swapTotal = 0, swapFree = 0, kb;
    char line[256], name[64];
    FILE *f;

    if (stat == NULL || stat->Length != sizeof(MemoryStatusEx))
        return 0;
    f = fopen("/proc/meminfo", "r");
    if (f == NULL)
        return 0;
    while (fgets(line, sizeof line, f) != NULL) {
        if (sscanf(line, "%63s %llu", name, &kb) != 2)
            continue;
        if (strcmp(name, "MemTotal:") == 0) total = kb * 1024;
        else if (strcmp(name, "MemAvailable:") == 0) available = kb * 1024;
        else if (strcmp(name, "SwapTotal:") == 0) swapTotal = kb * 1024;
        else if (strcmp(name, "SwapFree:") == 0) swapFree = kb * 1024;
    }
    fclose(f);
    if (total == 0)
        return 0;

    /* The page file is the commit limit: physical memory plus swap. Virtual fields are not read. */
    stat->MemoryLoad = (unsigned int)(100 - available * 100 / total);
    stat->TotalPhysical = total;
    stat->AvailablePhysical = available;
    stat->TotalPageFile = total + swapTotal;
    stat->AvailablePageFile = available + swapFree;
    stat->TotalVirtual = 0;
    stat->AvailableVirtual = 0;
    stat->AvailableExtendedVirtual = 0;
    return 1;
}
