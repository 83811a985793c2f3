/* Stand-in for kernel32's SetThreadExecutionState on Linux builds (dllmap in App.config): there is no sleep to hold off here. */
unsigned int SetThreadExecutionState(unsigned int flags) { return flags; }
