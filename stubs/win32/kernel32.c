/*
 * Stand-in for kernel32.dll under Mono on Linux (not part of the product). Mono maps every
 * kernel32.dll import to the runtime process itself (dllmap to __Internal in /etc/mono/config), so
 * this library is loaded with LD_PRELOAD rather than found on LD_LIBRARY_PATH. It exports the
 * kernel32 entry points the service reaches on Linux.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <sys/socket.h>

/* No session is attached to a physical console on this machine. */
uint32_t WTSGetActiveConsoleSessionId(void)
{
    return 0xFFFFFFFFu;
}

/*
 * Under Mono a named pipe is a Unix socket and the pipe handle is its file descriptor, so the
 * client's process id comes from the socket's peer credentials. Returns 0 (FALSE) with errno set
 * on failure.
 */
int GetNamedPipeClientProcessId(intptr_t pipe, uint32_t *clientProcessId)
{
    struct ucred credentials;
    socklen_t length = sizeof credentials;
    if (clientProcessId == 0) {
        errno = EINVAL;
        return 0;
    }
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &credentials, &length) != 0)
        return 0;
    *clientProcessId = (uint32_t)credentials.pid;
    return 1;
}
