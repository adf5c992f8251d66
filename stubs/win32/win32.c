/* Stand-in for the two Windows calls that ConsoleMain makes in debug mode, GetConsoleWindow
   (kernel32.dll) and SetForegroundWindow (user32.dll): there is no console window to bring to
   the front here. The build compiles this file under both library names. */
#include <stdint.h>

intptr_t GetConsoleWindow(void) { return 0; }

int SetForegroundWindow(intptr_t window) { return window != 0; }
