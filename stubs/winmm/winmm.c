/*
 * Stand-in for Windows' winmm.dll on non-Windows systems. T30AudioBridge calls
 * timeBeginPeriod/timeEndPeriod through DllImport("winmm.dll") to raise the timer resolution;
 * elsewhere there is nothing to raise, so both only report success (0, TIMERR_NOERROR).
 */
#define WINMM_API __attribute__((visibility("default")))

WINMM_API unsigned int timeBeginPeriod(unsigned int period)
{
    (void) period;
    return 0;
}

WINMM_API unsigned int timeEndPeriod(unsigned int period)
{
    (void) period;
    return 0;
}
