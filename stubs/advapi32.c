/*
 * Stand-in for advapi32.dll's SetServiceStatus, the Windows service control
 * manager's API, which Linux lacks. Not the real SCM: it accepts every status,
 * returns success and prints the dwCurrentState it was given to stderr.
 * Mono finds it as libadvapi32.so on LD_LIBRARY_PATH.
 */
#include <stdio.h>

/* The layout of MelroRex.ServiceStatus (MelroRex.cs). */
struct ServiceStatus {
    int dwServiceType;
    int dwCurrentState;
    int dwControlsAccepted;
    int dwWin32ExitCode;
    int dwServiceSpecificExitCode;
    int dwCheckPoint;
    int dwWaitHint;
};

int SetServiceStatus(void *handle, const struct ServiceStatus *status)
{
    (void)handle;
    fprintf(stderr, "SetServiceStatus: dwCurrentState %d\n", status->dwCurrentState);
    return 1;
}
