/* Stand-in for the kernel32.dll console calls of the agent's ManagedProcess, built as libkernel32.so
   and reached through the dllmap in the agent's config. No process has a Windows console here,
   so none can be attached, freed or sent Ctrl-C: those calls fail as Windows' do without a
   console, and the agent goes on to the tree kill. BOOL is a 32-bit int. */
int AttachConsole(unsigned int pid) { return 0; }
int FreeConsole(void) { return 0; }
int GenerateConsoleCtrlEvent(unsigned int event, unsigned int group) { return 0; }

/* With no console no Ctrl-C event ever arrives, so adding or removing a handler (or the
   ignore flag, for a null one) always succeeds and changes nothing. */
int SetConsoleCtrlHandler(void *handler, int add) { return 1; }
