/*
 * Stand-in for the device's OS libraries coredll.dll, aygshell.dll and gx.dll (Windows CE /
 * Windows Mobile), built for Linux as libcoredll.so and mapped for Mono by the <dllmap> entries in
 * Welreto/app.config. It exports only the entry points the client calls, each doing on this
 * machine what the device does. Strings arrive as UTF-8: Mono marshals the client's declarations
 * (no CharSet, or CharSet.Auto) that way off Windows.
 * Build: gcc -shared -fPIC -O2 -o libcoredll.so coredll.c -lcrypto -lpthread
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <sys/utsname.h>
#include <time.h>
#include <unistd.h>
#include <openssl/evp.h>

typedef int BOOL;
typedef uint32_t DWORD;
#define TRUE 1
#define FALSE 0

#define WAIT_OBJECT_0 0x0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define NTE_BAD_ALGID 0x80090008u

/* The calling thread's last error, read by GetLastError; errno carries it to Mono's
 * Marshal.GetLastWin32Error for declarations with SetLastError. */
static __thread DWORD last_error;

static void set_error(DWORD err)
{
	last_error = err;
	errno = (int)err;
}

DWORD GetLastError(void)
{
	return last_error;
}

DWORD FormatMessage(DWORD flags, const char *source, DWORD id, DWORD lang, char *buf, DWORD size, char **args)
{
	const char *text;
	int n;

	switch (id) {
	case ERROR_FILE_NOT_FOUND: text = "The system cannot find the file specified."; break;
	case ERROR_INVALID_HANDLE: text = "The handle is invalid."; break;
	case ERROR_NOT_ENOUGH_MEMORY: text = "Not enough storage is available to process this command."; break;
	case ERROR_INVALID_PARAMETER: text = "The parameter is incorrect."; break;
	case ERROR_INSUFFICIENT_BUFFER: text = "The data area passed to a system call is too small."; break;
	case NTE_BAD_ALGID: text = "Invalid algorithm specified."; break;
	default: text = "Unknown error.";
	}
	if (buf == NULL || size == 0)
		return 0;
	n = snprintf(buf, size, "%s", text);
	return n < 0 ? 0 : ((DWORD)n < size ? (DWORD)n : size - 1);
}

/* ---------------------------------------------------------------- handles */

enum { H_EVENT = 0x45564e54, H_PROCESS, H_PROV, H_HASH };

/* An event's state: in the handle itself, or for a named event in a file shared by every process
 * that opens the name (process-shared lock and condition). */
struct event {
	pthread_mutex_t lock;
	pthread_cond_t cond;
	int manual, signalled, waiters, pulses;
	unsigned gen;
};

struct handle {
	int type;
	/* events */
	struct event *ev, own;
	int fd;
	/* processes */
	pid_t pid;
	/* hashes */
	EVP_MD_CTX *md;
	unsigned char digest[16];
	int done;
};

static struct handle *new_handle(int type)
{
	struct handle *h = calloc(1, sizeof *h);
	if (h == NULL) {
		set_error(ERROR_NOT_ENOUGH_MEMORY);
		return NULL;
	}
	h->type = type;
	h->fd = -1;
	return h;
}

static int valid(struct handle *h, int type)
{
	if (h != NULL && h->type == type)
		return 1;
	set_error(ERROR_INVALID_HANDLE);
	return 0;
}

static void init_event(struct event *e, BOOL manualReset, BOOL initialState)
{
	pthread_mutexattr_t ma;
	pthread_condattr_t ca;

	pthread_mutexattr_init(&ma);
	pthread_mutexattr_setpshared(&ma, PTHREAD_PROCESS_SHARED);
	pthread_mutex_init(&e->lock, &ma);
	pthread_mutexattr_destroy(&ma);
	pthread_condattr_init(&ca);
	pthread_condattr_setpshared(&ca, PTHREAD_PROCESS_SHARED);
	pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
	pthread_cond_init(&e->cond, &ca);
	pthread_condattr_destroy(&ca);
	e->manual = manualReset != 0;
	e->signalled = initialState != 0;
}

static void device_path(char *buf, size_t size, const char *name);
static int mkdirs(char *path);

/* A named event is the file events/<name> in the device folder, mapped by each process that opens
 * it. Each handle holds a shared lock on its file; as on the device, the event lives while a handle
 * is open: whoever finds no other holder (under the folder's lock) starts it afresh. */
static struct event *open_named(struct handle *h, const char *name, BOOL manualReset, BOOL initialState)
{
	char dir[PATH_MAX], path[PATH_MAX + 256], *p;
	struct event *e;
	int guard, fresh;

	device_path(dir, sizeof dir, "events");
	mkdirs(dir);
	snprintf(path, sizeof path, "%s/.lock", dir);
	guard = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
	snprintf(path, sizeof path, "%s/%s", dir, name);
	for (p = path + strlen(dir) + 1; *p; p++)
		if (*p == '/')
			*p = '_';
	h->fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
	if (guard < 0 || h->fd < 0 || flock(guard, LOCK_EX) != 0) {
		if (guard >= 0)
			close(guard);
		return NULL;
	}
	fresh = flock(h->fd, LOCK_EX | LOCK_NB) == 0;
	if (fresh)
		fresh = ftruncate(h->fd, 0) == 0 && ftruncate(h->fd, sizeof *e) == 0 ? 1 : -1;
	e = fresh < 0 ? MAP_FAILED : mmap(NULL, sizeof *e, PROT_READ | PROT_WRITE, MAP_SHARED, h->fd, 0);
	if (e != MAP_FAILED && fresh)
		init_event(e, manualReset, initialState);
	flock(h->fd, LOCK_SH);
	close(guard);
	set_error(fresh ? 0 : ERROR_ALREADY_EXISTS);
	return e == MAP_FAILED ? NULL : e;
}

void *CreateEvent(void *attributes, BOOL manualReset, BOOL initialState, const char *name)
{
	struct handle *h = new_handle(H_EVENT);

	if (h == NULL)
		return NULL;
	if (name == NULL || !*name) {
		h->ev = &h->own;
		init_event(h->ev, manualReset, initialState);
		set_error(0);
	} else if ((h->ev = open_named(h, name, manualReset, initialState)) == NULL) {
		if (h->fd >= 0)
			close(h->fd);
		free(h);
		set_error(ERROR_INVALID_PARAMETER);
		return NULL;
	}
	return h;
}

/* EVENT_PULSE 1 releases the waiting threads (one for an auto-reset event) and leaves the event
 * reset; EVENT_RESET 2; EVENT_SET 3 (an auto-reset event then releases one waiter). */
BOOL EventModify(void *handle, DWORD function)
{
	struct event *h;
	BOOL ok = TRUE;

	if (!valid(handle, H_EVENT))
		return FALSE;
	h = ((struct handle *)handle)->ev;
	pthread_mutex_lock(&h->lock);
	switch (function) {
	case 1:
		h->signalled = 0;
		if (h->manual) {
			h->gen++;
			pthread_cond_broadcast(&h->cond);
		} else if (h->waiters > h->pulses) {
			h->pulses++;
			pthread_cond_signal(&h->cond);
		}
		break;
	case 2:
		h->signalled = 0;
		break;
	case 3:
		h->signalled = 1;
		if (h->manual)
			pthread_cond_broadcast(&h->cond);
		else
			pthread_cond_signal(&h->cond);
		break;
	default:
		set_error(ERROR_INVALID_PARAMETER);
		ok = FALSE;
	}
	pthread_mutex_unlock(&h->lock);
	return ok;
}

static DWORD wait_event(struct event *h, DWORD ms)
{
	struct timespec until;
	unsigned gen = h->gen;
	int rc = 0;

	clock_gettime(CLOCK_MONOTONIC, &until);
	until.tv_sec += ms / 1000;
	until.tv_nsec += (long)(ms % 1000) * 1000000L;
	if (until.tv_nsec >= 1000000000L) {
		until.tv_sec++;
		until.tv_nsec -= 1000000000L;
	}
	h->waiters++;
	while (!h->signalled && gen == h->gen && h->pulses == 0 && rc != ETIMEDOUT) {
		if (ms == INFINITE)
			pthread_cond_wait(&h->cond, &h->lock);
		else
			rc = pthread_cond_timedwait(&h->cond, &h->lock, &until);
	}
	h->waiters--;
	if (h->signalled) {
		if (!h->manual)
			h->signalled = 0;
		return WAIT_OBJECT_0;
	}
	if (gen != h->gen)
		return WAIT_OBJECT_0;
	if (h->pulses > 0) {
		h->pulses--;
		return WAIT_OBJECT_0;
	}
	return WAIT_TIMEOUT;
}

/* A process handle is signalled once the process has ended (a child started here is reaped). */
static DWORD wait_process(struct handle *h, DWORD ms)
{
	struct timespec step = { 0, 10000000L };
	DWORD waited = 0;

	while (waitpid(h->pid, NULL, WNOHANG) != h->pid && (kill(h->pid, 0) == 0 || errno == EPERM)) {
		if (ms != INFINITE && waited >= ms)
			return WAIT_TIMEOUT;
		nanosleep(&step, NULL);
		waited += 10;
	}
	return WAIT_OBJECT_0;
}

DWORD WaitForSingleObject(void *handle, DWORD ms)
{
	struct handle *h = handle;
	DWORD ret;

	if (h != NULL && h->type == H_PROCESS)
		return wait_process(h, ms);
	if (!valid(h, H_EVENT))
		return WAIT_FAILED;
	pthread_mutex_lock(&h->ev->lock);
	ret = wait_event(h->ev, ms);
	pthread_mutex_unlock(&h->ev->lock);
	return ret;
}

BOOL CloseHandle(void *handle)
{
	struct handle *h = handle;

	if (h == NULL || (h->type != H_EVENT && h->type != H_PROCESS)) {
		set_error(ERROR_INVALID_HANDLE);
		return FALSE;
	}
	if (h->fd >= 0) {
		munmap(h->ev, sizeof *h->ev);
		close(h->fd);
	}
	h->type = 0;
	free(h);
	return TRUE;
}

/* ---------------------------------------------------------------- processes */

typedef struct {
	void *hProcess;
	void *hThread;
	DWORD dwProcessId;
	DWORD dwThreadId;
} PROCESS_INFORMATION;

/* A program that is on this machine (the upgrader, the client) is started under mono with this
 * process's environment, the device path taken as a path here or in the device folder; this
 * library's folder leads LD_LIBRARY_PATH, as the device's own libraries are found by every
 * program. The arguments are split at spaces outside double quotes. What is not here (the browser,
 * the CAB installer) is reported and the call succeeds, giving the handle of a process that has
 * already ended. */
BOOL CreateProcess(const char *image, const char *cmdLine, void *pa, void *ta, BOOL inherit, DWORD flags,
	void *env, void *curDir, void *startInfo, PROCESS_INFORMATION *pi)
{
	char path[PATH_MAX], mapped[PATH_MAX], args[8192], libs[PATH_MAX * 2], *argv[64], *p, *q;
	const char *old = getenv("LD_LIBRARY_PATH");
	struct stat st;
	struct handle *h;
	Dl_info self;
	int argc = 2, quoted;
	size_t len;
	pid_t pid = 0;

	snprintf(path, sizeof path, "%s", image ? image : "");
	for (p = path; *p; p++)
		if (*p == '\\')
			*p = '/';
	if (stat(path, &st) != 0 && path[0] == '/') {
		device_path(mapped, sizeof mapped, path + 1);
		snprintf(path, sizeof path, "%s", mapped);
	}
	len = strlen(path);
	if (stat(path, &st) != 0 || len < 4 || strcasecmp(path + len - 4, ".exe") != 0) {
		fprintf(stderr, "coredll CreateProcess: %s %s\n", image ? image : "", cmdLine ? cmdLine : "");
		h = new_handle(H_EVENT);
		if (h == NULL)
			return FALSE;
		h->ev = &h->own;
		init_event(h->ev, TRUE, TRUE);
	} else {
		argv[0] = "mono";
		argv[1] = path;
		snprintf(args, sizeof args, "%s", cmdLine ? cmdLine : "");
		for (p = args; argc < 63; argc++) {
			while (*p == ' ')
				p++;
			if (!*p)
				break;
			for (argv[argc] = q = p, quoted = 0; *p && (quoted || *p != ' '); p++)
				if (*p == '"')
					quoted = !quoted;
				else
					*q++ = *p;
			if (*p)
				p++;
			*q = 0;
		}
		argv[argc] = NULL;
		dladdr((void *)CreateProcess, &self);
		snprintf(libs, sizeof libs, "%s", self.dli_fname);
		if ((p = strrchr(libs, '/')) != NULL)
			snprintf(p, sizeof libs - (p - libs), "%s%s", old && *old ? ":" : "", old && *old ? old : "");
		h = new_handle(H_PROCESS);
		if (h == NULL || (pid = fork()) < 0) {
			free(h);
			set_error(ERROR_NOT_ENOUGH_MEMORY);
			return FALSE;
		}
		if (pid == 0) {
			close_range(3, ~0u, 0);
			setenv("LD_LIBRARY_PATH", libs, 1);
			execvp("mono", argv);
			_exit(127);
		}
		h->pid = pid;
	}
	if (pi != NULL) {
		pi->hProcess = h;
		pi->hThread = NULL;
		pi->dwProcessId = (DWORD)pid;
		pi->dwThreadId = 0;
	}
	set_error(0);
	return TRUE;
}

void *OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
	struct handle *h;

	if (kill((pid_t)pid, 0) != 0 && errno != EPERM) {
		set_error(ERROR_INVALID_PARAMETER);
		return NULL;
	}
	h = new_handle(H_PROCESS);
	if (h != NULL)
		h->pid = (pid_t)pid;
	return h;
}

BOOL TerminateProcess(void *handle, DWORD exitCode)
{
	struct handle *h = handle;

	if (!valid(h, H_PROCESS))
		return FALSE;
	return kill(h->pid, SIGTERM) == 0;
}

DWORD GetCurrentProcessId(void)
{
	return (DWORD)getpid();
}

/* The running program: under Mono the first argument naming an .exe, else the binary itself. */
DWORD GetModuleFileName(void *module, char *buf, int size)
{
	char cmd[8192], path[PATH_MAX], *arg, *found = NULL;
	ssize_t n = 0;
	size_t len;
	FILE *f = fopen("/proc/self/cmdline", "rb");

	if (f != NULL) {
		n = (ssize_t)fread(cmd, 1, sizeof cmd - 1, f);
		fclose(f);
	}
	cmd[n > 0 ? n : 0] = 0;
	for (arg = cmd; arg < cmd + n; arg += strlen(arg) + 1) {
		len = strlen(arg);
		if (len > 4 && strcasecmp(arg + len - 4, ".exe") == 0) {
			found = arg;
			break;
		}
	}
	if (found == NULL || realpath(found, path) == NULL) {
		n = readlink("/proc/self/exe", path, sizeof path - 1);
		if (n < 0)
			return 0;
		path[n] = 0;
	}
	len = strlen(path);
	if (buf == NULL || size <= 0 || len >= (size_t)size) {
		set_error(ERROR_INSUFFICIENT_BUFFER);
		return 0;
	}
	memcpy(buf, path, len + 1);
	return (DWORD)len;
}

typedef struct {
	uint16_t wProcessorArchitecture;
	uint16_t wReserved;
	DWORD dwPageSize;
	int32_t lpMinimumApplicationAddress;
	int32_t lpMaximumApplicationAddress;
	DWORD dwActiveProcessorMask;
	DWORD dwNumberOfProcessors;
	DWORD dwProcessorType;
	DWORD dwAllocationGranularity;
	uint16_t wProcessorLevel;
	uint16_t wProcessorRevision;
} SYSTEM_INFO;

void GetSystemInfo(SYSTEM_INFO *si)
{
	struct utsname u;
	long cpus = sysconf(_SC_NPROCESSORS_ONLN);

	memset(si, 0, sizeof *si);
	uname(&u);
	/* PROCESSOR_ARCHITECTURE_INTEL 0, _ARM 5, _AMD64 9 */
	si->wProcessorArchitecture = strncmp(u.machine, "arm", 3) == 0 || strncmp(u.machine, "aarch64", 7) == 0 ? 5
		: strcmp(u.machine, "x86_64") == 0 ? 9 : 0;
	si->dwPageSize = (DWORD)sysconf(_SC_PAGESIZE);
	si->lpMinimumApplicationAddress = 0x10000;
	si->lpMaximumApplicationAddress = 0x7FFEFFFF;
	si->dwNumberOfProcessors = cpus > 0 ? (DWORD)cpus : 1;
	si->dwActiveProcessorMask = si->dwNumberOfProcessors >= 32 ? 0xFFFFFFFFu : (1u << si->dwNumberOfProcessors) - 1;
	si->dwAllocationGranularity = 0x10000;
}

/* ---------------------------------------------------------------- memory and clock */

typedef struct {
	DWORD dwLength;
	DWORD dwMemoryLoad;
	DWORD dwTotalPhys;
	DWORD dwAvailPhys;
	DWORD dwTotalPageFile;
	DWORD dwAvailPageFile;
	DWORD dwTotalVirtual;
	DWORD dwAvailVirtual;
} MEMORYSTATUS;

/* A device reports 32-bit values no larger than 2 GB: the client parses them as int. */
static DWORD clamp(unsigned long long bytes)
{
	return bytes > INT32_MAX ? INT32_MAX : (DWORD)bytes;
}

static unsigned long long meminfo(const char *file, const char *key)
{
	char line[256];
	unsigned long long kb = 0;
	size_t len = strlen(key);
	FILE *f = fopen(file, "r");

	if (f == NULL)
		return 0;
	while (fgets(line, sizeof line, f) != NULL) {
		if (strncmp(line, key, len) == 0 && line[len] == ':') {
			kb = strtoull(line + len + 1, NULL, 10);
			break;
		}
	}
	fclose(f);
	return kb * 1024;
}

void GlobalMemoryStatus(MEMORYSTATUS *ms)
{
	unsigned long long total = meminfo("/proc/meminfo", "MemTotal");
	unsigned long long avail = meminfo("/proc/meminfo", "MemAvailable");
	unsigned long long used = meminfo("/proc/self/status", "VmSize");

	ms->dwLength = sizeof *ms;
	ms->dwMemoryLoad = total ? (DWORD)((total - avail) * 100 / total) : 0;
	ms->dwTotalPhys = clamp(total);
	ms->dwAvailPhys = clamp(avail);
	ms->dwTotalPageFile = clamp(meminfo("/proc/meminfo", "SwapTotal"));
	ms->dwAvailPageFile = clamp(meminfo("/proc/meminfo", "SwapFree"));
	ms->dwTotalVirtual = INT32_MAX;
	ms->dwAvailVirtual = used < INT32_MAX ? (DWORD)(INT32_MAX - used) : 0;
}

/* The monotonic clock counted in microseconds. */
BOOL QueryPerformanceCounter(long long *count)
{
	struct timespec t;

	clock_gettime(CLOCK_MONOTONIC, &t);
	*count = (long long)t.tv_sec * 1000000LL + t.tv_nsec / 1000;
	return TRUE;
}

BOOL QueryPerformanceFrequency(long long *frequency)
{
	*frequency = 1000000LL;
	return TRUE;
}

/* ---------------------------------------------------------------- shell and system */

static int mkdirs(char *path)
{
	char *p;

	for (p = path + 1; *p; p++) {
		if (*p == '/') {
			*p = 0;
			if (mkdir(path, 0755) != 0 && errno != EEXIST)
				return -1;
			*p = '/';
		}
	}
	return mkdir(path, 0755) != 0 && errno != EEXIST ? -1 : 0;
}

/* The device's folders (the special folders, the named events) live under $WELRETO_DEVICE_ROOT
 * (else ~/.welreto-device). */
static void device_path(char *buf, size_t size, const char *name)
{
	const char *root = getenv("WELRETO_DEVICE_ROOT"), *home = getenv("HOME");

	if (root != NULL && *root)
		snprintf(buf, size, "%s/%s", root, name);
	else
		snprintf(buf, size, "%s/.welreto-device/%s", home ? home : "/tmp", name);
}

BOOL SHGetSpecialFolderPath(int owner, char *path, int folder, BOOL create)
{
	const char *name;
	char buf[PATH_MAX];
	struct stat st;

	switch (folder) {
	case 0x05: name = "My Documents"; break;	/* CSIDL_PERSONAL */
	case 0x0b: name = "Windows/Start Menu"; break;	/* CSIDL_STARTMENU */
	case 0x24: name = "Windows"; break;		/* CSIDL_WINDOWS */
	case 0x26: name = "Program Files"; break;	/* CSIDL_PROGRAM_FILES */
	default:
		set_error(ERROR_INVALID_PARAMETER);
		return FALSE;
	}
	device_path(buf, sizeof buf, name);
	if (create ? mkdirs(buf) != 0 : stat(buf, &st) != 0) {
		set_error(ERROR_FILE_NOT_FOUND);
		return FALSE;
	}
	/* The caller's buffer holds MAX_PATH (260) characters. */
	if (strlen(buf) >= 260) {
		set_error(ERROR_INSUFFICIENT_BUFFER);
		return FALSE;
	}
	strcpy(path, buf);
	return TRUE;
}

/* SPI_GETPLATFORMTYPE 0x101, SPI_GETOEMINFO 0x102, SPI_GETPLATFORMMANUFACTURER 0x106: this
 * machine answers as a Pocket PC. */
BOOL SystemParametersInfo(DWORD action, DWORD param, char *out, DWORD winIni)
{
	struct utsname u;
	char text[256];

	switch (action) {
	case 0x101:
		snprintf(text, sizeof text, "PocketPC");
		break;
	case 0x102:
		uname(&u);
		snprintf(text, sizeof text, "Welreto device stand-in (%s %s)", u.sysname, u.machine);
		break;
	case 0x106:
		snprintf(text, sizeof text, "Welreto device stand-in");
		break;
	default:
		set_error(ERROR_INVALID_PARAMETER);
		return FALSE;
	}
	if (out == NULL || param == 0) {
		set_error(ERROR_INSUFFICIENT_BUFFER);
		return FALSE;
	}
	snprintf(out, param, "%s", text);
	return TRUE;
}

/* SND_FILENAME | SND_ASYNC: this machine has no sound path for the device; the file is reported. */
BOOL PlaySound(const char *sound, void *module, DWORD flags)
{
	struct stat st;

	fprintf(stderr, "coredll PlaySound: %s\n", sound ? sound : "(stop)");
	if (sound != NULL && stat(sound, &st) != 0) {
		set_error(ERROR_FILE_NOT_FOUND);
		return FALSE;
	}
	return TRUE;
}

/* ---------------------------------------------------------------- notifications and power */

typedef struct {
	short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
	DWORD dwSize, dwType, dwEvent;
	const char *lpszApplication, *lpszArguments;
	SYSTEMTIME stStartTime, stEndTime;
} CE_NOTIFICATION_TRIGGER;

/* A timed start of a device application (the wake-up program): nothing of it is on this machine,
 * so the request is reported and a notification handle is answered. */
void *CeSetUserNotificationEx(void *notification, CE_NOTIFICATION_TRIGGER *trigger, void *user)
{
	static int scheduled;
	const SYSTEMTIME *t = &trigger->stStartTime;

	fprintf(stderr, "coredll CeSetUserNotificationEx: %s %s at %04d-%02d-%02d %02d:%02d\n",
		trigger->lpszApplication ? trigger->lpszApplication : "",
		trigger->lpszArguments ? trigger->lpszArguments : "", t->wYear, t->wMonth, t->wDay, t->wHour, t->wMinute);
	return notification ? notification : &scheduled;
}

BOOL CeClearUserNotification(void *notification)
{
	return notification != NULL;
}

/* Unattended mode and the idle timer: this machine does not suspend. */
BOOL PowerPolicyNotify(DWORD message, DWORD data)
{
	return TRUE;
}

void SystemIdleTimerReset(void)
{
}

/* ---------------------------------------------------------------- windows and input */

/* Windows Forms under Mono keeps its own windows; these calls are accepted and change nothing
 * there. */
static void *capture;

void *GetCapture(void)
{
	return capture;
}

void *SetCapture(void *hwnd)
{
	void *previous = capture;
	capture = hwnd;
	return previous;
}

BOOL MoveWindow(void *hwnd, int x, int y, int w, int h, BOOL repaint)
{
	return TRUE;
}

void *GetWindow(void *hwnd, int cmd)
{
	return NULL;
}

int SendMessage(void *hwnd, int msg, void *wParam, int lParam)
{
	return 0;
}

BOOL SipShowIM(DWORD flags)
{
	return TRUE;
}

BOOL SHFullScreen(void *hwnd, DWORD state)
{
	return TRUE;
}

void keybd_event(unsigned char vk, unsigned char scan, DWORD flags, DWORD extra)
{
}

/* gx.dll exports GXOpenInput and GXCloseInput by ordinal only (#9, #3). */
int GXOpenInput(void)
{
	return 1;
}

int GXCloseInput(void)
{
	return 1;
}

__asm__(".globl \"#9\"\n\t.set \"#9\", GXOpenInput\n\t.globl \"#3\"\n\t.set \"#3\", GXCloseInput");

/* ---------------------------------------------------------------- MD5 through libcrypto */

#define CALG_MD5 0x8003u
#define HP_HASHVAL 2u

BOOL CryptAcquireContext(void **prov, const char *container, const char *provider, DWORD type, DWORD flags)
{
	struct handle *h = new_handle(H_PROV);

	if (h == NULL)
		return FALSE;
	*prov = h;
	return TRUE;
}

BOOL CryptReleaseContext(void *prov, DWORD flags)
{
	if (!valid(prov, H_PROV))
		return FALSE;
	((struct handle *)prov)->type = 0;
	free(prov);
	return TRUE;
}

BOOL CryptCreateHash(void *prov, DWORD algid, void *key, DWORD flags, void **hash)
{
	struct handle *h;

	if (!valid(prov, H_PROV))
		return FALSE;
	if (algid != CALG_MD5) {
		set_error(NTE_BAD_ALGID);
		return FALSE;
	}
	h = new_handle(H_HASH);
	if (h == NULL)
		return FALSE;
	h->md = EVP_MD_CTX_new();
	if (h->md == NULL || !EVP_DigestInit_ex(h->md, EVP_md5(), NULL)) {
		EVP_MD_CTX_free(h->md);
		free(h);
		set_error(ERROR_NOT_ENOUGH_MEMORY);
		return FALSE;
	}
	*hash = h;
	return TRUE;
}

BOOL CryptHashData(void *hash, const unsigned char *data, DWORD len, DWORD flags)
{
	struct handle *h = hash;

	if (!valid(h, H_HASH))
		return FALSE;
	if (h->done) {
		set_error(ERROR_INVALID_PARAMETER);
		return FALSE;
	}
	return EVP_DigestUpdate(h->md, data, len) ? TRUE : FALSE;
}

BOOL CryptGetHashParam(void *hash, DWORD param, unsigned char *data, DWORD *len, DWORD flags)
{
	struct handle *h = hash;

	if (!valid(h, H_HASH))
		return FALSE;
	if (param != HP_HASHVAL) {
		set_error(ERROR_INVALID_PARAMETER);
		return FALSE;
	}
	if (!h->done) {
		EVP_DigestFinal_ex(h->md, h->digest, NULL);
		h->done = 1;
	}
	if (data == NULL) {
		*len = 16;
		return TRUE;
	}
	if (*len < 16) {
		*len = 16;
		set_error(ERROR_INSUFFICIENT_BUFFER);
		return FALSE;
	}
	memcpy(data, h->digest, 16);
	*len = 16;
	return TRUE;
}

BOOL CryptDestroyHash(void *hash)
{
	struct handle *h = hash;

	if (!valid(h, H_HASH))
		return FALSE;
	EVP_MD_CTX_free(h->md);
	h->type = 0;
	free(h);
	return TRUE;
}
