/*
 * Stand-in for the Windows multimedia timer calls of Winmm.dll that 006's DAPLinkServerManager
 * imports (timeBeginPeriod/timeEndPeriod: the system timer's resolution, raised to 1 ms for a
 * DAPLink session), for Mono on Linux, which finds it beside iDebugger32.dll as libWinmm.so.
 * Linux timers already run at that resolution: both calls succeed (TIMERR_NOERROR) for periods
 * from 1 ms, and refuse 0 (TIMERR_NOCANDO), as Winmm does.
 */
unsigned int timeBeginPeriod(unsigned int period)
{
    return period == 0 ? 97 : 0;
}

unsigned int timeEndPeriod(unsigned int period)
{
    return period == 0 ? 97 : 0;
}
