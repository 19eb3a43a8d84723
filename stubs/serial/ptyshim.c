/*
 * Stand-in for a real USB serial port: an LD_PRELOAD library that lets Mono's SerialPort open
 * a pseudo-terminal (e.g. one end of a socat pty pair). On a pty it makes the modem-line and
 * serial-info ioctls succeed (TIOCGSERIAL reports a non-zero baud_base, so custom baud rates
 * work) and strips PARENB before the real tcsetattr. Other descriptors are left untouched.
 *
 * Build: gcc -shared -fPIC -o stubs/serial/ptyshim.so stubs/serial/ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <linux/serial.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

/* Unix98 pty slaves use majors 136..143. */
static int is_pty(int fd)
{
    struct stat st;
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    static int modem_lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
    va_list args;
    void *arg;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCGSERIAL || request == TIOCSSERIAL) && is_pty(fd))
    {
        if (request == TIOCMGET)
            *(int *)arg = modem_lines;
        else if (request == TIOCMSET)
            modem_lines = *(int *)arg;
        else if (request == TIOCGSERIAL)
        {
            struct serial_struct *serial = arg;
            memset(serial, 0, sizeof(*serial));
            serial->baud_base = 24000000;
        }
        return 0;
    }
    return real_ioctl(fd, request, arg);
}

int tcsetattr(int fd, int actions, const struct termios *termios)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios copy = *termios;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    if (is_pty(fd))
        copy.c_cflag &= ~PARENB;
    return real_tcsetattr(fd, actions, &copy);
}
