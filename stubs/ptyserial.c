/*
 * Stand-in for a real serial line when the scale is a pseudo-terminal (socat).
 * Mono's SerialPort sets DTR/RTS with modem-control ioctls, which a pty refuses
 * ("Inappropriate ioctl for device"). Preloaded, this answers those four calls
 * with success when the terminal refuses them (TIOCMGET reads 0), so the real
 * SerialPort runs on the pty. Everything else goes to the real ioctl.
 *
 *   gcc -shared -fPIC -o ptyserial.so ptyserial.c -ldl
 *   LD_PRELOAD=$PWD/ptyserial.so mono DalriBex.Catering.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real(fd, request, arg);
    if (rc == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg) *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return rc;
}
