/*
 * Stand-in for Windows' window messaging (user32.dll, kernel32.dll) and for the client window
 * that MakeDiffs reports to. Not a part of Windows: built by the build into libuser32.so and
 * libkernel32.so beside MakeDiffs.exe, where Mono finds them for user32.dll and kernel32.dll.
 *
 * RegisterWindowMessage gives each name one id from 0xC000 up. SendMessage and PostMessage to a
 * non-zero window are received by the stand-in client, which prints one line per message on
 * standard output and flushes it at once: the window, the message's registered name (or its
 * number), wParam and lParam; for WM_COPYDATA, dwData and the UTF-16 text that lpData holds, as
 * UTF-8. A message to window 0 goes nowhere and gives 0, as on Windows.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WM_COPYDATA 0x004A
#define FIRST_REGISTERED 0xC000
#define MAX_REGISTERED 256

typedef struct
{
	intptr_t dwData;
	uint32_t cbData;
	const uint16_t *lpData;
} COPYDATASTRUCT;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char *names[MAX_REGISTERED];
static int count;

static void put_utf8(FILE *out, uint32_t c)
{
	if (c == '\r' || c == '\n')
		fputc(' ', out);
	else if (c < 0x80)
		fputc((int)c, out);
	else if (c < 0x800)
		fprintf(out, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
	else if (c < 0x10000)
		fprintf(out, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
	else
		fprintf(out, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F),
			0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
}

/* The UTF-16 text up to its terminating zero or cbData bytes, whichever comes first. */
static void put_text(FILE *out, const uint16_t *text, uint32_t bytes)
{
	uint32_t n = bytes / 2, i;
	for (i = 0; text != NULL && i < n && text[i] != 0; i++)
	{
		uint32_t c = text[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
		put_utf8(out, c);
	}
}

int RegisterWindowMessage(const uint16_t *name)
{
	char buf[256];
	int i, id = 0;
	for (i = 0; name[i] != 0 && i < 255; i++)
		buf[i] = (char)name[i];
	buf[i] = 0;
	pthread_mutex_lock(&lock);
	for (i = 0; i < count && id == 0; i++)
		if (strcmp(names[i], buf) == 0)
			id = FIRST_REGISTERED + i;
	if (id == 0 && count < MAX_REGISTERED)
	{
		names[count] = strdup(buf);
		id = FIRST_REGISTERED + count++;
	}
	pthread_mutex_unlock(&lock);
	return id;
}

static void receive(intptr_t window, int msg, intptr_t wParam, intptr_t lParam)
{
	pthread_mutex_lock(&lock);
	printf("hwnd=%ld msg=", (long)window);
	if (msg >= FIRST_REGISTERED && msg < FIRST_REGISTERED + count)
		printf("%s", names[msg - FIRST_REGISTERED]);
	else if (msg == WM_COPYDATA)
		printf("WM_COPYDATA");
	else
		printf("%d", msg);
	if (msg == WM_COPYDATA && lParam != 0)
	{
		const COPYDATASTRUCT *data = (const COPYDATASTRUCT *)lParam;
		printf(" wParam=%ld dwData=%ld text=", (long)wParam, (long)data->dwData);
		put_text(stdout, data->lpData, data->cbData);
		printf("\n");
	}
	else
		printf(" wParam=%ld lParam=%ld\n", (long)wParam, (long)lParam);
	fflush(stdout);
	pthread_mutex_unlock(&lock);
}

intptr_t SendMessage(intptr_t window, int msg, intptr_t wParam, intptr_t lParam)
{
	if (window == 0)
		return 0;
	receive(window, msg, wParam, lParam);
	return 1;
}

int PostMessage(intptr_t window, int msg, intptr_t wParam, intptr_t lParam)
{
	if (window == 0)
		return 0;
	receive(window, msg, wParam, lParam);
	return 1;
}

int GetCurrentProcessId(void)
{
	return (int)getpid();
}
