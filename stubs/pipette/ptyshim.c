/* Stand-in for a USB serial adapter's modem lines (LD_PRELOAD library).
 * A pseudo-terminal refuses the modem-line ioctls (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC), so Mono's
 * SerialPort cannot open one. Where the real call fails with ENOTTY or EINVAL, this answers as an
 * adapter would: the lines are held and every change succeeds. All other ioctls pass through.
 * Closing a pty: Mono's SerialPort.Close does not wake a read still waiting in poll() on another thread;
 * if the descriptor number were freed, the next open would get it and that stale read would take the
 * new connection's bytes. So a pty descriptor is pointed at /dev/null instead of being freed. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <string.h>
#include <unistd.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && (errno == ENOTTY || errno == EINVAL))
    {
        switch (request)
        {
        case TIOCMGET: *(int *)arg = lines; return 0;
        case TIOCMSET: lines = *(int *)arg; return 0;
        case TIOCMBIS: lines |= *(int *)arg; return 0;
        case TIOCMBIC: lines &= ~*(int *)arg; return 0;
        }
    }
    return rc;
}

int close(int fd)
{
    static int (*real_close)(int);
    if (!real_close)
        real_close = (int (*)(int))dlsym(RTLD_NEXT, "close");
    char *name = isatty(fd) ? ttyname(fd) : NULL;
    if (name && strncmp(name, "/dev/pts/", 9) == 0)
    {
        int null = open("/dev/null", O_RDWR);
        if (null >= 0 && dup2(null, fd) == fd)
            return real_close(null);
    }
    return real_close(fd);
}
