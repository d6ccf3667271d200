/*
 * Stand-in for the two Windows timer calls of kernel32.dll that the program makes through
 * DllImport (HighResolutionClock and PacketSender): QueryPerformanceCounter and
 * QueryPerformanceFrequency. Built off Windows into libkernel32.so beside the exe, which the
 * App.config's dllmap points Mono at. The counter is CLOCK_MONOTONIC in nanoseconds, so its
 * frequency is 1,000,000,000 ticks a second.
 */
#include <stdint.h>
#include <time.h>

#define NANOSECONDS_PER_SECOND 1000000000LL

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;
    if (clock_gettime(CLOCK_MONOTONIC, &now) != 0)
        return 0;
    *count = (int64_t)now.tv_sec * NANOSECONDS_PER_SECOND + now.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = NANOSECONDS_PER_SECOND;
    return 1;
}
