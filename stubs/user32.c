/*
 * Stand-in for Windows' user32.dll, for running the program under Mono on Linux: it exports
 * only the entry points that ducapi.Win32.User32 imports. Built as libuser32.so beside
 * DUC40.exe, where Mono finds it by name.
 *  - RegisterWindowMessageW: the same string gives the same number in every process.
 *  - BroadcastSystemMessage: answers success and delivers nothing.
 *  - SystemParametersInfoW(SPI_GETSCREENSAVERRUNNING): no screen saver runs.
 *  - GetLastInputInfo: the last input is now (a second ago, so that it never lies ahead of
 *    Mono's own tick count, which runs a few milliseconds behind this clock).
 */
#include <stdint.h>
#include <time.h>

#define SPI_GETSCREENSAVERRUNNING 0x0072

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

static uint32_t tick_count(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

uint32_t RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    for (; name && *name; name++)
        hash = (hash ^ *name) * 16777619u;
    return 0xC000 + hash % 0x4000;
}

int32_t BroadcastSystemMessage(uint32_t flags, uint32_t *targets, uint32_t msg, void *wparam, void *lparam)
{
    return 1;
}

int32_t SystemParametersInfoW(uint32_t action, uint32_t param, int32_t *value, uint32_t winini)
{
    if (action != SPI_GETSCREENSAVERRUNNING || !value)
        return 0;
    *value = 0;
    return 1;
}

int32_t GetLastInputInfo(LASTINPUTINFO *info)
{
    if (!info)
        return 0;
    info->dwTime = tick_count() - 1000;
    return 1;
}
