/* Stand-in for Windows' kernel32.dll under Mono on Linux (a dllmap sends kernel32.dll here):
   only GlobalMemoryStatusEx, which TestRam calls, filled from /proc. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* Reads the "cle: N kB" line of a /proc file into *v, in bytes; *v is kept if the key is absent. */
static void lire(const char *fichier, const char *cle, uint64_t *v)
{
    char ligne[256];
    unsigned long long ko;
    size_t n = strlen(cle);
    FILE *f = fopen(fichier, "r");
    if (!f) return;
    while (fgets(ligne, sizeof ligne, f))
        if (!strncmp(ligne, cle, n) && ligne[n] == ':' && sscanf(ligne + n + 1, "%llu", &ko) == 1) {
            *v = (uint64_t)ko << 10;
            break;
        }
    fclose(f);
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    uint64_t total = 0, libre = 0, swap = 0, swap_libre = 0, utilise = 0;
    if (!m || m->dwLength != sizeof *m) return 0;
    lire("/proc/meminfo", "MemTotal", &total);
    /* MemAvailable counts reclaimable cache as free, as Windows does. */
    lire("/proc/meminfo", "MemAvailable", &libre);
    lire("/proc/meminfo", "SwapTotal", &swap);
    lire("/proc/meminfo", "SwapFree", &swap_libre);
    lire("/proc/self/status", "VmSize", &utilise);
    if (!total) return 0;
    /* User address space: 128 TB on 64-bit Linux, 3 GB on 32-bit. */
    uint64_t virt = sizeof(void *) == 8 ? (uint64_t)1 << 47 : (uint64_t)3 << 30;

    m->dwMemoryLoad = (uint32_t)(100 - (libre < total ? libre : total) * 100 / total);
    m->ullTotalPhys = total;
    m->ullAvailPhys = libre;
    /* Windows' page-file figures are the commit limit: memory plus swap. */
    m->ullTotalPageFile = total + swap;
    m->ullAvailPageFile = libre + swap_libre;
    m->ullTotalVirtual = virt;
    m->ullAvailVirtual = utilise < virt ? virt - utilise : 0;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}
