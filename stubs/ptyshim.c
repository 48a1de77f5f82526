/* Stand-in helper, not part of the library: an LD_PRELOAD shim so Mono's SerialPort can open a
 * socat pseudo-terminal. Mono sets DTR/RTS through modem ioctls that a pty refuses with ENOTTY;
 * for TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC that fail so, this returns success (no signals).
 * A real serial driver drops unread input when the port closes, while a pty keeps it for the next
 * open; so close() on a terminal first discards its unread input. Every other call is passed on
 * unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...) = 0;
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET
        || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}

int close(int fd)
{
    static int (*real)(int) = 0;
    if (!real)
        real = (int (*)(int))dlsym(RTLD_NEXT, "close");
    if (isatty(fd))
        tcflush(fd, TCIFLUSH);
    return real(fd);
}
