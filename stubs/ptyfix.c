/*
 * LD_PRELOAD shim for Mono 6.8's SerialPort on a pseudo-terminal. SerialPort.Open sets DTR and RTS
 * with ioctl TIOCMGET and TIOCMSET, which a pseudo-terminal refuses with ENOTTY on Linux 5.13 and
 * later, and Mono 6.8 only lets EINVAL pass. On a terminal that refuses them, those two requests
 * succeed here (TIOCMGET reading 0); every other call goes through unchanged.
 *
 *   gcc -shared -fPIC -o stubs/ptyfix.so stubs/ptyfix.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET) && isatty(fd)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
