/*
 * Stand-in for a serial adapter's modem lines and serial settings, for Mono's
 * SerialPort on a pseudo-terminal (socat's pty pair), which has neither.
 *
 * An LD_PRELOAD library that wraps ioctl(): only where the kernel answers
 * ENOTTY to TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC, TIOCGSERIAL or
 * TIOCSSERIAL, it reports success (TIOCMGET: no line set; TIOCGSERIAL: a
 * zeroed serial_struct). Everything else goes to the real ioctl().
 *
 * gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	int ret;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);

	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	ret = real_ioctl(fd, request, arg);
	if (ret != -1 || errno != ENOTTY)
		return ret;

	switch (request) {
	case TIOCMGET:
		*(int *)arg = 0;
		return 0;
	case TIOCGSERIAL:
		memset(arg, 0, sizeof(struct serial_struct));
		return 0;
	case TIOCMSET:
	case TIOCMBIS:
	case TIOCMBIC:
	case TIOCSSERIAL:
		return 0;
	}
	return ret;
}
