/* Stand-in for Windows' winmm.dll under Mono on Linux: the timer resolution
 * calls EdgeLink makes. Linux timers need no such request, so both succeed. */
#include <stdint.h>

uint32_t timeBeginPeriod(uint32_t ms) { (void)ms; return 0; }
uint32_t timeEndPeriod(uint32_t ms) { (void)ms; return 0; }
