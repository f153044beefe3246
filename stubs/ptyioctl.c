/*
 * Stand-in for the modem-control lines of a UART, for Mono's SerialPort on a pseudo-terminal.
 * SerialPort.Open sets DTR and RTS (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC), which a pty refuses with
 * ENOTTY. Loaded with LD_PRELOAD, this answers those four requests with success where the real call
 * fails with ENOTTY (TIOCMGET then reports no line set); every other call goes through unchanged.
 *
 * Build: gcc -shared -fPIC -o stubs/libptyioctl.so stubs/ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
