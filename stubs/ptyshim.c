/* Stand-in for the modem lines of a real serial cable (stubs/, not part of the program).
 * Loaded with LD_PRELOAD (see stubs/ptyrun): a pseudo-terminal has no modem lines, so its
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fail with ENOTTY and Mono's SerialPort.Open() gives up.
 * Here those calls succeed as on a cable with no lines raised; every other ioctl is untouched. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	int result;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY &&
	    (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return result;
}
