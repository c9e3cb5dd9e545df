/*
 * Stand-in for Windows' kernel32.dll under Mono: GlobalMemoryStatusEx, which AceCheck calls
 * (MemCheck), reading the machine's memory from /proc/meminfo; GetCurrentThread and GetThreadTimes,
 * which Lanralin's ThreadPerfCPU calls, from the calling thread's CPU clock. Built by
 * AceCheck.csproj and Lanralin.csproj into
 * libkernel32.so, which AceCheck.exe.config and Lanralin.dll.config map to with a dllmap.
 */
#include <stdio.h>
#include <string.h>
#include <time.h>

/* The pseudo handle that stands for the calling thread, as Windows gives it. */
void *GetCurrentThread(void)
{
    return (void *)(long)-2;
}

/* Times in 100 ns units; only the calling thread's pseudo handle is known. The thread's CPU time
   is all given as user time: Linux's thread clock does not split it. */
int GetThreadTimes(void *thread, long long *creation, long long *exit, long long *kernel, long long *user)
{
    struct timespec ts;

    if (thread != GetCurrentThread() || clock_gettime(CLOCK_THREAD_CPUTIME_ID, &ts) != 0)
        return 0;
    *creation = 0;
    *exit = 0;
    *kernel = 0;
    *user = (long long)ts.tv_sec * 10000000 + ts.tv_nsec / 100;
    return 1;
}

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
