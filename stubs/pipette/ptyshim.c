/* Stand-in for a USB serial adapter's modem lines (LD_PRELOAD library for the program that opens
 * a stand-in pipette's pty, e.g. Mono's SerialPort).
 * A pseudo-terminal refuses the modem-line ioctls (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC), so Mono's
 * SerialPort cannot open one. Where the real call fails with ENOTTY or EINVAL, this answers as an
 * adapter would: the lines are held and every change succeeds. All other ioctls pass through.
 * Closing a pty slave drops the line as an adapter drops DTR on close: the speed goes to 0, which
 * the pipette (owning the master) sees with tcgetattr. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>
#include <unistd.h>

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

static volatile int closes[1024]; /* closes per descriptor number, for read() below */

static int is_pty_slave(int fd)
{
    struct stat st;
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int close(int fd)
{
    static int (*real_close)(int);
    struct termios t;
    if (!real_close)
        real_close = (int (*)(int))dlsym(RTLD_NEXT, "close");
    if (fd >= 0 && fd < 1024)
        closes[fd]++;
    if (!is_pty_slave(fd))
        return real_close(fd);
    /* A pty slave: drop the line after the descriptor is gone, so a read blocked on it ends when
     * the pipette answers. The number stays taken (by /dev/null): Mono's Close does not wake a read
     * waiting in poll() on another thread, and were the number given to the next open, that stale
     * read would take the new connection's bytes. */
    int line = dup(fd);
    int null = open("/dev/null", O_RDWR);
    int rc = null >= 0 && dup2(null, fd) == fd ? 0 : real_close(fd);
    if (null >= 0)
        real_close(null);
    if (line >= 0 && tcgetattr(line, &t) == 0)
    {
        cfsetospeed(&t, B0);
        cfsetispeed(&t, B0);
        tcsetattr(line, TCSANOW, &t);
    }
    if (line >= 0)
        real_close(line);
    return rc;
}

/* A pty slave whose pipette has gone (unplugged) reads end-of-file at once, which a serial port never
 * does: a reader that reads again straight away would spin (and starve a thread pool). Such a read
 * waits instead until the program closes the descriptor, and then fails as a removed port does. */
ssize_t read(int fd, void *buf, size_t count)
{
    static ssize_t (*real_read)(int, void *, size_t);
    if (!real_read)
        real_read = (ssize_t (*)(int, void *, size_t))dlsym(RTLD_NEXT, "read");
    struct pollfd hangup = { fd, POLLIN, 0 };
    ssize_t rc = real_read(fd, buf, count);
    if (rc != 0 || count == 0 || fd < 0 || fd >= 1024 || !is_pty_slave(fd) || poll(&hangup, 1, 0) != 1
        || !(hangup.revents & POLLHUP))
        return rc;
    int seen = closes[fd];
    while (closes[fd] == seen)
        usleep(100000);
    errno = EIO;
    return -1;
}
