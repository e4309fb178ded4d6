/*
 * Stand-in for the Windows account logon and handle functions that UNCAccess imports from
 * advapi32.dll and kernel32.dll, for machines without Windows. A local account stands for the
 * Windows account: LogonUser returns its uid as the token, and Mono's WindowsIdentity impersonates
 * that uid by switching the process's effective user. stubs.targets builds this file into
 * libwin32stub.so, and CommonServices.dll.config maps both DLLs to it.
 */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_LOGON_FAILURE 1326

/* Password and domain are not checked, as Windows does not check them for logon type 9. */
int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    struct passwd *account = (user != NULL && *user != '\0') ? getpwnam(user) : NULL;
    if (account == NULL) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = (intptr_t)account->pw_uid;
    return 1;
}

int DuplicateToken(intptr_t existing, int level, intptr_t *duplicate)
{
    *duplicate = existing;
    return 1;
}

/* A uid holds nothing to free. */
int CloseHandle(intptr_t handle)
{
    return 1;
}

/* Allocates the text for the code into *buffer; returns 0 for a code without text. */
int FormatMessage(int flags, intptr_t *source, int code, int language, char **buffer, int size, intptr_t *arguments)
{
    const char *text;
    switch (code) {
    case 2: text = "No such file."; break;
    case 3: text = "No such folder."; break;
    case 5: text = "The account may not access this file or folder."; break;
    case 53: text = "The share was not reached."; break;
    case ERROR_LOGON_FAILURE: text = "The account could not be logged on."; break;
    default: return 0;
    }
    *buffer = strdup(text);
    return (int)strlen(text);
}
