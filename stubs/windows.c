/* Stand-in for the Windows API that Native.cs calls (kernel32.dll and shell32.dll), so that
   Rebirth.exe runs under Mono. It keeps no real job object: the calls succeed and do nothing.
   Built as libshell32.so and loaded with LD_PRELOAD, which serves both DLL names. */
#include <stdint.h>

static int job;

void *CreateJobObject(void *attributes, const uint16_t *name) { return &job; }
int SetInformationJobObject(void *handle, int infoClass, void *information, unsigned size) { return 1; }
int AssignProcessToJobObject(void *handle, void *process) { return 1; }
int CloseHandle(void *handle) { return 1; }
int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id) { return 0; }
