/*
 * Stands in for the Windows desktop host (user32, gdi32, kernel32, kernelbase, advapi32, wtsapi32,
 * winmm, wintrust) when Ralbenex Oracle runs under Mono off Windows. Win32Stand.targets builds it
 * as libwin32stand.so and maps those DLL names to it with <dllmap> entries in the assemblies'
 * .config files. Only the entry points the code P/Invokes are here.
 *
 * Behaviour: calls succeed and keep the little state callers read back (cursor position, hot
 * keys, stretch mode, prepared/queued audio buffers). The one desktop is named "Default" and has
 * no windows of its own; screen copies succeed and leave the target blank. There is one audio
 * input and one output device: output buffers complete as they are written, input buffers fill
 * with silence at the real 16 kHz rate. WinVerifyTrust answers "not signed". No window-session
 * messages are sent. Failures set errno to the Windows error code, which Mono hands to
 * Marshal.GetLastWin32Error for SetLastError imports.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef struct { int32_t x, y; } POINT;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_HOTKEY_NOT_REGISTERED 1419

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;

/* Handles given to Mono SafeHandles begin with a zero int, which Mono's own handle table reads as
 * "unused", so releasing them there is harmless. */
typedef struct { int32_t unused; int32_t kind; int32_t pid; } Handle;
enum { KindDesktop = 1, KindDc = 2, KindProcess = 3, KindToken = 4 };
static Handle desktop = { 0, KindDesktop, 0 }, screen_dc = { 0, KindDc, 0 };
static const uintptr_t DesktopWindow = 0x10010;

static void to_utf8(const WCHAR *s, char *out, size_t size)
{
	size_t o = 0;
	for (size_t i = 0; s && s[i] && o + 4 < size; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c <= 0xDBFF && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) { c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00); i++; }
		if (c < 0x80) out[o++] = (char)c;
		else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
		else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
	}
	out[o] = 0;
}
/* Writes UTF-8 text as UTF-16 (ASCII and Latin-1 paths are all this needs); returns the length. */
static size_t to_utf16(const char *s, WCHAR *out, size_t capacity)
{
	size_t n = 0;
	const unsigned char *p = (const unsigned char *)s;
	while (*p && n + 1 < capacity) {
		uint32_t c = *p++;
		if (c >= 0xC0 && c < 0xE0 && *p) c = ((c & 0x1F) << 6) | (*p++ & 0x3F);
		else if (c >= 0xE0 && c < 0xF0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
		out[n++] = (WCHAR)c;
	}
	if (capacity) out[n] = 0;
	return n;
}

/* ---- user32 ---- */
static POINT cursor;
typedef struct { uintptr_t window; int32_t id; uint32_t modifiers, key; } HotKey;
static HotKey hotkeys[64];
static int hotkey_count;

BOOL SetProcessDPIAware(void) { return 1; }
BOOL GetCursorPos(POINT *point)
{
	if (!point) { errno = ERROR_INVALID_PARAMETER; return 0; }
	pthread_mutex_lock(&gate); *point = cursor; pthread_mutex_unlock(&gate);
	return 1;
}
BOOL SetCursorPos(int32_t x, int32_t y)
{
	pthread_mutex_lock(&gate); cursor.x = x; cursor.y = y; pthread_mutex_unlock(&gate);
	return 1;
}
/* INPUT is 40 bytes on 64-bit Windows: a type, then the mouse/keyboard union. Every input is
 * delivered; relative mouse moves shift the cursor. */
typedef struct { DWORD type; int32_t pad; union { struct { int32_t dx, dy; DWORD data, flags, time; uintptr_t extra; } mouse; struct { uint16_t vk, scan; DWORD flags, time; uintptr_t extra; } key; } u; } INPUT;
uint32_t SendInput(uint32_t count, INPUT *inputs, int32_t size)
{
	if (size != (int32_t)sizeof(INPUT) || (count && !inputs)) { errno = ERROR_INVALID_PARAMETER; return 0; }
	pthread_mutex_lock(&gate);
	for (uint32_t i = 0; i < count; i++)
		if (inputs[i].type == 0 && (inputs[i].u.mouse.flags & 0x0001) && !(inputs[i].u.mouse.flags & 0x8000)) {
			cursor.x += inputs[i].u.mouse.dx; cursor.y += inputs[i].u.mouse.dy;
		}
	pthread_mutex_unlock(&gate);
	return count;
}
uintptr_t WindowFromPoint(POINT point) { (void)point; return DesktopWindow; }
uintptr_t GetForegroundWindow(void) { return DesktopWindow; }
uintptr_t GetAncestor(uintptr_t window, uint32_t flags) { (void)flags; return window; }
/* The desktop window belongs to no application: pid 1 stands for the system. */
DWORD GetWindowThreadProcessId(uintptr_t window, DWORD *pid)
{
	if (window != DesktopWindow) { if (pid) *pid = 0; errno = ERROR_INVALID_HANDLE; return 0; }
	if (pid) *pid = 1;
	return 1;
}
BOOL RegisterHotKey(uintptr_t window, int32_t id, uint32_t modifiers, uint32_t key)
{
	BOOL ok = 0;
	uint32_t mods = modifiers & 0x000F; /* MOD_NOREPEAT does not make a different key */
	pthread_mutex_lock(&gate);
	int i;
	for (i = 0; i < hotkey_count; i++)
		if ((hotkeys[i].modifiers == mods && hotkeys[i].key == key) || (hotkeys[i].window == window && hotkeys[i].id == id)) break;
	if (i < hotkey_count) errno = ERROR_HOTKEY_ALREADY_REGISTERED;
	else if (hotkey_count == 64) errno = ERROR_INVALID_PARAMETER;
	else { hotkeys[hotkey_count++] = (HotKey){ window, id, mods, key }; ok = 1; }
	pthread_mutex_unlock(&gate);
	return ok;
}
BOOL UnregisterHotKey(uintptr_t window, int32_t id)
{
	BOOL ok = 0;
	pthread_mutex_lock(&gate);
	for (int i = 0; i < hotkey_count; i++)
		if (hotkeys[i].window == window && hotkeys[i].id == id) { hotkeys[i] = hotkeys[--hotkey_count]; ok = 1; break; }
	pthread_mutex_unlock(&gate);
	if (!ok) errno = ERROR_HOTKEY_NOT_REGISTERED;
	return ok;
}
void *GetDC(uintptr_t window) { (void)window; return &screen_dc; }
int32_t ReleaseDC(uintptr_t window, void *dc) { (void)window; return dc == &screen_dc; }
void *OpenInputDesktop(DWORD flags, BOOL inherit, DWORD access) { (void)flags; (void)inherit; (void)access; return &desktop; }
BOOL CloseDesktop(void *handle) { return handle == &desktop; }
/* Index 2 (UOI_NAME) answers "Default", the interactive desktop's name. */
BOOL GetUserObjectInformationW(void *handle, int32_t index, WCHAR *value, DWORD bytes, DWORD *needed)
{
	static const char name[] = "Default";
	if (handle != &desktop || index != 2) { errno = ERROR_INVALID_PARAMETER; return 0; }
	DWORD want = (DWORD)(sizeof(name) * sizeof(WCHAR));
	if (needed) *needed = want;
	if (!value || bytes < want) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
	to_utf16(name, value, bytes / sizeof(WCHAR));
	return 1;
}
BOOL GetUserObjectInformation(void *h, int32_t i, WCHAR *v, DWORD b, DWORD *n) __attribute__((alias("GetUserObjectInformationW")));

/* ---- gdi32: copies succeed and leave the target as it was (blank) ---- */
static int32_t stretch_mode = 1;
BOOL BitBlt(void *target, int32_t x, int32_t y, int32_t w, int32_t h, void *source, int32_t sx, int32_t sy, DWORD op)
{ (void)x; (void)y; (void)sx; (void)sy; (void)op; return target && source && w > 0 && h > 0; }
BOOL StretchBlt(void *target, int32_t x, int32_t y, int32_t w, int32_t h, void *source, int32_t sx, int32_t sy, int32_t sw, int32_t sh, DWORD op)
{ (void)x; (void)y; (void)sx; (void)sy; (void)op; return target && source && w > 0 && h > 0 && sw > 0 && sh > 0; }
int32_t SetStretchBltMode(void *dc, int32_t mode)
{
	if (!dc || mode < 1 || mode > 4) return 0;
	pthread_mutex_lock(&gate); int32_t previous = stretch_mode; stretch_mode = mode; pthread_mutex_unlock(&gate);
	return previous;
}
BOOL SetBrushOrgEx(void *dc, int32_t x, int32_t y, POINT *previous)
{ (void)x; (void)y; if (previous) previous->x = previous->y = 0; return dc != NULL; }

/* ---- wtsapi32: registration succeeds; no session change is ever reported ---- */
BOOL WTSRegisterSessionNotification(uintptr_t window, DWORD flags) { (void)flags; return window != 0; }
BOOL WTSUnRegisterSessionNotification(uintptr_t window) { return window != 0; }

/* ---- wintrust: no file carries a trusted signature here ---- */
int32_t WinVerifyTrust(uintptr_t window, void *action, void *data)
{
	(void)window;
	if (!action || !data) return (int32_t)0x80070057; /* E_INVALIDARG */
	/* WINTRUST_DATA.dwStateAction (offset 48 on 64-bit) 2 closes a verification: always fine. */
	if (*(DWORD *)((char *)data + 48) == 2) return 0;
	return (int32_t)0x800B0100; /* TRUST_E_NOSIGNATURE */
}

/* ---- kernel32 / kernelbase / advapi32 ---- */
/* CreateFile opens the named file (a ":stream" suffix is kept as part of the name). The returned
 * descriptor is a real file, but Mono only accepts handles it opened itself in FileStream. */
intptr_t CreateFileW(const WCHAR *path, DWORD access, DWORD share, void *security, DWORD creation, DWORD flags, void *templ)
{
	(void)share; (void)security; (void)templ;
	char name[PATH_MAX * 2];
	to_utf8(path, name, sizeof(name));
	int mode = (access & 0x80000000u) && (access & 0x40000000u) ? O_RDWR : (access & 0x40000000u) ? O_WRONLY : O_RDONLY;
	switch (creation) {
	case 1: mode |= O_CREAT | O_EXCL; break;  /* CREATE_NEW */
	case 2: mode |= O_CREAT | O_TRUNC; break; /* CREATE_ALWAYS */
	case 4: mode |= O_CREAT; break;           /* OPEN_ALWAYS */
	case 5: mode |= O_TRUNC; break;           /* TRUNCATE_EXISTING */
	}
	if (flags & 0x00200000u) mode |= O_NOFOLLOW; /* FILE_FLAG_OPEN_REPARSE_POINT */
	int fd = open(name, mode | O_CLOEXEC, 0644);
	if (fd < 0) { errno = errno == ENOENT ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED; return -1; }
	return fd;
}
intptr_t CreateFile(const WCHAR *p, DWORD a, DWORD s, void *sec, DWORD c, DWORD f, void *t) __attribute__((alias("CreateFileW")));
typedef struct { DWORD attributes; uint64_t created, accessed, modified; DWORD volume, size_high, size_low, links, index_high, index_low; } __attribute__((packed, aligned(4))) FileIdentity;
static uint64_t filetime(struct timespec t) { return ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100; }
BOOL GetFileInformationByHandle(intptr_t fd, FileIdentity *info)
{
	struct stat st;
	if (!info || fstat((int)fd, &st) != 0) { errno = ERROR_INVALID_HANDLE; return 0; }
	info->attributes = S_ISDIR(st.st_mode) ? 0x10 : S_ISLNK(st.st_mode) ? 0x400 : 0x80;
	info->created = filetime(st.st_ctim); info->accessed = filetime(st.st_atim); info->modified = filetime(st.st_mtim);
	info->volume = (DWORD)st.st_dev; info->size_high = (DWORD)((uint64_t)st.st_size >> 32); info->size_low = (DWORD)st.st_size;
	info->links = (DWORD)st.st_nlink; info->index_high = (DWORD)((uint64_t)st.st_ino >> 32); info->index_low = (DWORD)st.st_ino;
	return 1;
}
/* Mono's FileStream handles are file descriptors, so the final path is the descriptor's link. */
DWORD GetFinalPathNameByHandleW(intptr_t fd, WCHAR *name, DWORD size, DWORD flags)
{
	(void)flags;
	char link[64], target[PATH_MAX];
	snprintf(link, sizeof(link), "/proc/self/fd/%d", (int)fd);
	ssize_t n = readlink(link, target, sizeof(target) - 1);
	if (n < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
	target[n] = 0;
	WCHAR wide[PATH_MAX];
	size_t length = to_utf16(target, wide, PATH_MAX);
	if (length >= size) return (DWORD)length + 1;
	memcpy(name, wide, (length + 1) * sizeof(WCHAR));
	return (DWORD)length;
}
DWORD GetFinalPathNameByHandle(intptr_t fd, WCHAR *n, DWORD s, DWORD f) __attribute__((alias("GetFinalPathNameByHandleW")));

static int alive(int pid)
{
	char path[64], state = 0;
	snprintf(path, sizeof(path), "/proc/%d/stat", pid);
	FILE *f = fopen(path, "r");
	if (!f) return 0;
	if (fscanf(f, "%*d (%*[^)]) %c", &state) != 1) state = 0;
	fclose(f);
	return state && state != 'Z' && state != 'X';
}
Handle *OpenProcess(DWORD access, BOOL inherit, int32_t pid)
{
	(void)access; (void)inherit;
	if (pid <= 0 || !alive(pid)) { errno = ERROR_INVALID_PARAMETER; return NULL; }
	Handle *h = calloc(1, sizeof(Handle));
	if (!h) { errno = ERROR_ACCESS_DENIED; return NULL; }
	h->kind = KindProcess; h->pid = pid;
	return h;
}
/* The image of a Mono process is the .exe it runs, not the runtime. */
BOOL QueryFullProcessImageNameW(Handle *h, DWORD flags, WCHAR *name, DWORD *size)
{
	(void)flags;
	if (!h || h->kind != KindProcess || !size) { errno = ERROR_INVALID_HANDLE; return 0; }
	char path[64], cmdline[8192], image[PATH_MAX] = "";
	snprintf(path, sizeof(path), "/proc/%d/cmdline", h->pid);
	FILE *f = fopen(path, "r");
	size_t n = f ? fread(cmdline, 1, sizeof(cmdline) - 1, f) : 0;
	if (f) fclose(f);
	cmdline[n] = 0;
	for (size_t i = 0; i < n; i += strlen(cmdline + i) + 1) {
		size_t len = strlen(cmdline + i);
		if (len > 4 && strcasecmp(cmdline + i + len - 4, ".exe") == 0) {
			if (cmdline[i] == '/') snprintf(image, sizeof(image), "%s", cmdline + i);
			else {
				char cwd[PATH_MAX / 2];
				snprintf(path, sizeof(path), "/proc/%d/cwd", h->pid);
				ssize_t c = readlink(path, cwd, sizeof(cwd) - 1);
				if (c < 0) break;
				cwd[c] = 0;
				snprintf(image, sizeof(image), "%s/%s", cwd, cmdline + i);
			}
			break;
		}
	}
	if (!image[0]) {
		snprintf(path, sizeof(path), "/proc/%d/exe", h->pid);
		ssize_t c = readlink(path, image, sizeof(image) - 1);
		if (c < 0) { errno = ERROR_ACCESS_DENIED; return 0; }
		image[c] = 0;
	}
	WCHAR wide[PATH_MAX];
	size_t length = to_utf16(image, wide, PATH_MAX);
	if (length + 1 > *size) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
	memcpy(name, wide, (length + 1) * sizeof(WCHAR));
	*size = (DWORD)length;
	return 1;
}
BOOL QueryFullProcessImageName(Handle *h, DWORD f, WCHAR *n, DWORD *s) __attribute__((alias("QueryFullProcessImageNameW")));
DWORD WaitForSingleObject(Handle *h, DWORD milliseconds)
{
	if (!h || h->kind != KindProcess) { errno = ERROR_INVALID_HANDLE; return 0xFFFFFFFFu; }
	for (DWORD waited = 0;; waited += 10) {
		if (!alive(h->pid)) return 0;           /* WAIT_OBJECT_0 */
		if (milliseconds != 0xFFFFFFFFu && waited >= milliseconds) return 0x102; /* WAIT_TIMEOUT */
		usleep(10000);
	}
}
BOOL TerminateProcess(Handle *h, DWORD code)
{
	(void)code;
	if (!h || h->kind != KindProcess || kill(h->pid, SIGKILL) != 0) { errno = ERROR_ACCESS_DENIED; return 0; }
	return 1;
}
BOOL CompareObjectHandles(Handle *a, Handle *b) { return a && b && a->kind == b->kind && a->pid == b->pid; }
BOOL OpenProcessToken(Handle *h, DWORD access, Handle **token)
{
	(void)access;
	if (!token) { errno = ERROR_INVALID_PARAMETER; return 0; }
	*token = NULL;
	if (!h || h->kind != KindProcess || !alive(h->pid)) { errno = ERROR_ACCESS_DENIED; return 0; }
	Handle *t = calloc(1, sizeof(Handle));
	if (!t) { errno = ERROR_ACCESS_DENIED; return 0; }
	t->kind = KindToken; t->pid = h->pid;
	*token = t;
	return 1;
}
/* TokenUser (1): the owner's uid as S-1-5-21-0-0-0-<uid>; TokenSessionId (12): 1 (the one
 * interactive session); TokenIntegrityLevel (25): medium, S-1-16-8192. */
BOOL GetTokenInformation(Handle *t, int32_t info, void *value, int32_t bytes, int32_t *needed)
{
	if (!t || t->kind != KindToken || !needed) { errno = ERROR_INVALID_HANDLE; return 0; }
	int32_t want = info == 12 ? 4 : (info == 1 || info == 25) ? 16 + 28 : -1;
	if (want < 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
	*needed = want;
	if (!value || bytes < want) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
	if (info == 12) { *(int32_t *)value = 1; return 1; }
	uint32_t uid = 0;
	char path[64], line[256];
	snprintf(path, sizeof(path), "/proc/%d/status", t->pid);
	FILE *f = fopen(path, "r");
	while (f && fgets(line, sizeof(line), f)) if (sscanf(line, "Uid: %u", &uid) == 1) break;
	if (f) fclose(f);
	memset(value, 0, (size_t)want);
	/* { PSID, attributes } followed by the SID: revision, count, 48-bit authority, sub-authorities */
	unsigned char *sid = (unsigned char *)value + 16;
	*(void **)value = sid;
	*(DWORD *)((char *)value + 8) = info == 25 ? 0x20 : 0;
	uint32_t user[5] = { 21, 0, 0, 0, uid }, level[1] = { 8192 };
	sid[0] = 1; sid[1] = info == 25 ? 1 : 5; sid[7] = info == 25 ? 16 : 5;
	memcpy(sid + 8, info == 25 ? level : user, sid[1] * 4u);
	return 1;
}

/* ---- winmm: one input and one output device, 16-bit PCM ---- */
typedef struct WaveHeader { char *data; DWORD length, recorded; uintptr_t user; DWORD flags, loops; struct WaveHeader *next; uintptr_t reserved; } WaveHeader;
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 16
#define WAVERR_STILLPLAYING 33
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define MMSYSERR_BADDEVICEID 2
typedef struct { int16_t tag, channels; uint32_t samples, bytes; uint16_t align, bits, extra; } __attribute__((packed)) WaveFormat;
typedef struct { int32_t unused; int input, started, closing; uint32_t bytes_per_second; WaveHeader *queue[16]; int queued; pthread_t worker; int has_worker; } WaveDevice;

static void take(WaveDevice *d, int i) { for (int j = i; j + 1 < d->queued; j++) d->queue[j] = d->queue[j + 1]; d->queued--; }
static void *record(void *arg)
{
	WaveDevice *d = arg;
	for (;;) {
		WaveHeader *h = NULL;
		pthread_mutex_lock(&gate);
		if (d->closing) { pthread_mutex_unlock(&gate); return NULL; }
		if (d->started && d->queued) h = d->queue[0];
		pthread_mutex_unlock(&gate);
		/* A buffer takes as long to fill as it holds audio; the microphone hears silence. */
		useconds_t wait = h ? (useconds_t)((uint64_t)h->length * 1000000ULL / (d->bytes_per_second ? d->bytes_per_second : 32000)) : 10000;
		usleep(wait);
		pthread_mutex_lock(&gate);
		if (h && d->queued && d->queue[0] == h && d->started && !d->closing) {
			memset(h->data, 0, h->length);
			h->recorded = h->length; h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE; take(d, 0);
		}
		pthread_mutex_unlock(&gate);
	}
}
static uint32_t wave_open(WaveDevice **handle, uint32_t device, WaveFormat *format, int input)
{
	if (!handle || !format) return MMSYSERR_INVALPARAM;
	if (device != 0 && device != 0xFFFFFFFFu) return MMSYSERR_BADDEVICEID;
	if (format->tag != 1 || format->bits != 16 || format->channels < 1) return 32; /* WAVERR_BADFORMAT */
	WaveDevice *d = calloc(1, sizeof(WaveDevice));
	if (!d) return 7; /* MMSYSERR_NOMEM */
	d->input = input; d->bytes_per_second = format->bytes;
	if (input) { if (pthread_create(&d->worker, NULL, record, d) != 0) { free(d); return 7; } d->has_worker = 1; }
	*handle = d;
	return 0;
}
static uint32_t wave_prepare(WaveDevice *d, WaveHeader *h, int size)
{
	if (!d) return MMSYSERR_INVALHANDLE;
	if (!h || size != (int)sizeof(WaveHeader) || !h->data) return MMSYSERR_INVALPARAM;
	pthread_mutex_lock(&gate); h->flags = (h->flags | WHDR_PREPARED) & ~WHDR_DONE; pthread_mutex_unlock(&gate);
	return 0;
}
static uint32_t wave_unprepare(WaveDevice *d, WaveHeader *h, int size)
{
	if (!d) return MMSYSERR_INVALHANDLE;
	if (!h || size != (int)sizeof(WaveHeader)) return MMSYSERR_INVALPARAM;
	uint32_t result = 0;
	pthread_mutex_lock(&gate);
	if (h->flags & WHDR_INQUEUE) result = WAVERR_STILLPLAYING; else h->flags &= ~WHDR_PREPARED;
	pthread_mutex_unlock(&gate);
	return result;
}
static uint32_t wave_queue(WaveDevice *d, WaveHeader *h, int size)
{
	if (!d) return MMSYSERR_INVALHANDLE;
	if (!h || size != (int)sizeof(WaveHeader)) return MMSYSERR_INVALPARAM;
	uint32_t result = 0;
	pthread_mutex_lock(&gate);
	if (!(h->flags & WHDR_PREPARED)) result = 34; /* WAVERR_UNPREPARED */
	else if (!d->input) h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE; /* played at once */
	else if (d->queued == 16) result = MMSYSERR_INVALPARAM;
	else { h->flags = (h->flags & ~WHDR_DONE) | WHDR_INQUEUE; h->recorded = 0; d->queue[d->queued++] = h; }
	pthread_mutex_unlock(&gate);
	return result;
}
static uint32_t wave_reset(WaveDevice *d)
{
	if (!d) return MMSYSERR_INVALHANDLE;
	pthread_mutex_lock(&gate);
	while (d->queued) { WaveHeader *h = d->queue[0]; h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE; take(d, 0); }
	d->started = 0;
	pthread_mutex_unlock(&gate);
	return 0;
}
static uint32_t wave_close(WaveDevice *d)
{
	if (!d) return MMSYSERR_INVALHANDLE;
	pthread_mutex_lock(&gate);
	if (d->queued) { pthread_mutex_unlock(&gate); return WAVERR_STILLPLAYING; }
	d->closing = 1;
	pthread_mutex_unlock(&gate);
	if (d->has_worker) pthread_join(d->worker, NULL);
	free(d);
	return 0;
}
uint32_t waveInGetNumDevs(void) { return 1; }
uint32_t waveOutGetNumDevs(void) { return 1; }
/* CALLBACK_EVENT handles are Mono wait handles that native code cannot signal; the capture
 * worker also wakes on its own timeout and reads the done flags. */
uint32_t waveInOpen(WaveDevice **h, uint32_t dev, WaveFormat *f, uintptr_t cb, uintptr_t inst, DWORD flags) { (void)cb; (void)inst; (void)flags; return wave_open(h, dev, f, 1); }
uint32_t waveOutOpen(WaveDevice **h, uint32_t dev, WaveFormat *f, uintptr_t cb, uintptr_t inst, DWORD flags) { (void)cb; (void)inst; (void)flags; return wave_open(h, dev, f, 0); }
uint32_t waveInPrepareHeader(WaveDevice *d, WaveHeader *h, int s) { return wave_prepare(d, h, s); }
uint32_t waveOutPrepareHeader(WaveDevice *d, WaveHeader *h, int s) { return wave_prepare(d, h, s); }
uint32_t waveInUnprepareHeader(WaveDevice *d, WaveHeader *h, int s) { return wave_unprepare(d, h, s); }
uint32_t waveOutUnprepareHeader(WaveDevice *d, WaveHeader *h, int s) { return wave_unprepare(d, h, s); }
uint32_t waveInAddBuffer(WaveDevice *d, WaveHeader *h, int s) { return wave_queue(d, h, s); }
uint32_t waveOutWrite(WaveDevice *d, WaveHeader *h, int s) { return wave_queue(d, h, s); }
uint32_t waveInStart(WaveDevice *d) { if (!d) return MMSYSERR_INVALHANDLE; pthread_mutex_lock(&gate); d->started = 1; pthread_mutex_unlock(&gate); return 0; }
uint32_t waveInStop(WaveDevice *d) { if (!d) return MMSYSERR_INVALHANDLE; pthread_mutex_lock(&gate); d->started = 0; pthread_mutex_unlock(&gate); return 0; }
uint32_t waveInReset(WaveDevice *d) { return wave_reset(d); }
uint32_t waveOutReset(WaveDevice *d) { return wave_reset(d); }
uint32_t waveInClose(WaveDevice *d) { return wave_close(d); }
uint32_t waveOutClose(WaveDevice *d) { return wave_close(d); }
