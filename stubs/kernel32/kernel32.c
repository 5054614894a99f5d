/* Stand-in for the Windows console API in kernel32.dll, with only what the tray's Program.Main calls.
   Mono finds this library for "kernel32.dll" as libkernel32.so beside the exe. The process already has
   a terminal, so AllocConsole has nothing to do; GetStdHandle gives the matching file descriptor. */
#include <stdint.h>

int AllocConsole(void)
{
    return 1;
}

intptr_t GetStdHandle(int32_t nStdHandle)
{
    switch (nStdHandle)
    {
    case -10: return 0; /* STD_INPUT_HANDLE */
    case -11: return 1; /* STD_OUTPUT_HANDLE */
    case -12: return 2; /* STD_ERROR_HANDLE */
    default: return -1; /* INVALID_HANDLE_VALUE */
    }
}
