/* Stand-in for Windows' user32.dll, which Mono doesn't have: each function that the program
   imports from it does nothing and reports success. Built into libuser32.so by the build. */
int SetForegroundWindow(void *window) { return 1; }
int SetProcessDpiAwarenessContext(void *context) { return 1; }
int SetProcessDPIAware(void) { return 1; }
