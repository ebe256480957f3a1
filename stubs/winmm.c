/* Stand-in for Windows' winmm.dll, built as libwinmm.so: only timeGetTime, which SceneClock.cs calls.
   Milliseconds from a monotonic clock, wrapping as a 32-bit count does. */
#include <time.h>

unsigned int timeGetTime(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (unsigned int)((unsigned long long)ts.tv_sec * 1000u + ts.tv_nsec / 1000000);
}
