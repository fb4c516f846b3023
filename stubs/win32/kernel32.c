/* Stand-in for kernel32.dll: the USB serial port of the camera (CreateFile, ReadFile, WriteFile,
 * ClearCommError, ...) as a TCP connection to 127.0.0.1:PORT of the device in the bus folder,
 * and the event handles of the overlapped I/O. Reads and writes block and complete at once. */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>
#include "win32.h"

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
/* Event handles start here, far above any socket descriptor, so that closing one never closes a socket. */
#define EVENT_BASE 0x40000000
static intptr_t next_event = EVENT_BASE;

static int is_event(HANDLE h) { return (intptr_t)h >= EVENT_BASE; }

/* The port n when a device of the bus has it, else -1. */
static int com_port(int n)
{
    char names[MAX_DEVICES][256], vid[8], pid[8];
    int count = usb_list(names), port;
    for (int i = 0; i < count; i++)
        if (usb_read_device(names[i], &port, vid, pid) == 0 && port == n)
            return port;
    return -1;
}

/* path: "\\?\usb#vid_VID&pid_PID#ID#{guid}", or "COMn" (the WMI stand-in's name) for the device on port n */
HANDLE CreateFile(const char *path, unsigned access, unsigned share, void *security,
                  unsigned disposition, unsigned flags, HANDLE template_file)
{
    char id[256] = "", vid[8], pid[8];
    const char *p = strchr(path, '#');
    p = p ? strchr(p + 1, '#') : NULL;
    const char *end = p ? strchr(p + 1, '#') : NULL;
    int port = -1;
    if (strncmp(path, "COM", 3) == 0)
        port = com_port(atoi(path + 3));
    else if (end && end - p - 1 < (int)sizeof id) {
        memcpy(id, p + 1, end - p - 1);
        if (usb_read_device(id, &port, vid, pid) != 0)
            port = -1;
    }
    if (port < 0) {
        errno = 2; /* ERROR_FILE_NOT_FOUND */
        return INVALID_HANDLE_VALUE;
    }
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port) };
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
        if (fd >= 0)
            close(fd);
        errno = 2;
        return INVALID_HANDLE_VALUE;
    }
    return (HANDLE)(intptr_t)fd;
}

BOOL CloseHandle(HANDLE h)
{
    if (is_event(h))
        return 1;
    return close((int)(intptr_t)h) == 0;
}

BOOL ReadFile(HANDLE h, void *buffer, unsigned size, unsigned *read, void *overlapped)
{
    ssize_t n = recv((int)(intptr_t)h, buffer, size, 0);
    if (read)
        *read = n > 0 ? (unsigned)n : 0;
    return n >= 0;
}

BOOL WriteFile(HANDLE h, const void *buffer, unsigned size, unsigned *written, void *overlapped)
{
    unsigned done = 0;
    while (done < size) {
        ssize_t n = send((int)(intptr_t)h, (const char *)buffer + done, size - done, MSG_NOSIGNAL);
        if (n <= 0)
            break;
        done += (unsigned)n;
    }
    if (written)
        *written = done;
    return done == size;
}

typedef struct { unsigned bitfield, cbInQue, cbOutQue; } COMSTAT;

/* Reports the bytes waiting; FALSE once the handle is closed. */
BOOL ClearCommError(HANDLE h, unsigned *errors, COMSTAT *stat)
{
    int n = 0;
    if (is_event(h) || ioctl((int)(intptr_t)h, FIONREAD, &n) != 0)
        return 0;
    if (errors)
        *errors = 0;
    if (stat) {
        memset(stat, 0, sizeof *stat);
        stat->cbInQue = (unsigned)n;
    }
    return 1;
}

BOOL GetCommState(HANDLE h, void *dcb) { return 1; }
BOOL SetCommState(HANDLE h, const void *dcb) { return 1; }
BOOL CancelIoEx(HANDLE h, void *overlapped) { return 1; }
BOOL PurgeComm(HANDLE h, unsigned flags) { return 1; }
BOOL TransmitCommChar(HANDLE h, char c) { return 1; }

HANDLE CreateEvent(void *attributes, BOOL manual_reset, BOOL initial_state, const char *name)
{
    return (HANDLE)__sync_fetch_and_add(&next_event, 1);
}

BOOL SetEvent(HANDLE h) { return 1; }
BOOL ResetEvent(HANDLE h) { return 1; }

BOOL GetOverlappedResult(HANDLE h, void *overlapped, unsigned *transferred, BOOL wait)
{
    if (transferred)
        *transferred = 0;
    return 1;
}
