/*
 * ptyshim: an LD_PRELOAD library (a stand-in for a real serial port's modem lines), not part of the project.
 * Mono opens a serial port only if the modem-line ioctls succeed, which a pseudo-terminal refuses:
 * where the real ioctl fails with ENOTTY for TIOCMGET / TIOCMSET / TIOCMBIS / TIOCMBIC, answer success
 * (TIOCMGET: no lines set).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!realIoctl)
    {
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }

    result = realIoctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
        {
            *(int *)arg = 0;
        }
        return 0;
    }
    return result;
}
