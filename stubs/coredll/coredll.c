/*
 * Stand-in for the device's OS libraries coredll.dll, aygshell.dll and gx.dll (Windows CE /
 * Windows Mobile), built for Linux as libcoredll.so and mapped for Mono by the <dllmap> entries in
 * Welreto/app.config. It exports only the entry points the client calls, each doing on this
 * machine what the device does. Strings arrive as UTF-8: Mono marshals the client's declarations
 * (no CharSet, or CharSet.Auto) that way off Windows.
 * Build: gcc -shared -fPIC -O2 -o libcoredll.so coredll.c -lcrypto -lpthread
 */
#define _GNU_SOURCE
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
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

struct handle {
	int type;
	int refs;
	/* events */
	char *name;
	int manual, signalled, waiters, pulses;
	unsigned gen;
	pthread_cond_t cond;
	struct handle *next;
	/* processes */
	pid_t pid;
	/* hashes */
	EVP_MD_CTX *md;
	unsigned char digest[16];
	int done;
};

/* One lock guards all events and the list of named ones, so a name is shared by every caller in
 * this process. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct handle *named;

static struct handle *new_handle(int type)
{
	struct handle *h = calloc(1, sizeof *h);
	if (h == NULL) {
		set_error(ERROR_NOT_ENOUGH_MEMORY);
		return NULL;
	}
	h->type = type;
	h->refs = 1;
	return h;
}

static int valid(struct handle *h, int type)
{
	if (h != NULL && h->type == type)
		return 1;
	set_error(ERROR_INVALID_HANDLE);
	return 0;
}

void *CreateEvent(void *attributes, BOOL manualReset, BOOL initialState, const char *name)
{
	struct handle *h;
	pthread_condattr_t ca;

	pthread_mutex_lock(&lock);
	if (name != NULL && *name) {
		for (h = named; h != NULL; h = h->next) {
			if (strcmp(h->name, name) == 0) {
				h->refs++;
				pthread_mutex_unlock(&lock);
				set_error(ERROR_ALREADY_EXISTS);
				return h;
			}
		}
	}
	h = new_handle(H_EVENT);
	if (h != NULL) {
		h->manual = manualReset != 0;
		h->signalled = initialState != 0;
		pthread_condattr_init(&ca);
		pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
		pthread_cond_init(&h->cond, &ca);
		pthread_condattr_destroy(&ca);
		if (name != NULL && *name) {
			h->name = strdup(name);
			h->next = named;
			named = h;
		}
		set_error(0);
	}
	pthread_mutex_unlock(&lock);
	return h;
}

/* EVENT_PULSE 1 releases the waiting threads (one for an auto-reset event) and leaves the event
 * reset; EVENT_RESET 2; EVENT_SET 3 (an auto-reset event then releases one waiter). */
BOOL EventModify(void *handle, DWORD function)
{
	struct handle *h = handle;
	BOOL ok = TRUE;

	pthread_mutex_lock(&lock);
	if (!valid(h, H_EVENT)) {
		pthread_mutex_unlock(&lock);
		return FALSE;
	}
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
	pthread_mutex_unlock(&lock);
	return ok;
}

static DWORD wait_event(struct handle *h, DWORD ms)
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
			pthread_cond_wait(&h->cond, &lock);
		else
			rc = pthread_cond_timedwait(&h->cond, &lock, &until);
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

/* A process handle is signalled once the process has ended. */
static DWORD wait_process(struct handle *h, DWORD ms)
{
	struct timespec step = { 0, 10000000L };
	DWORD waited = 0;

	while (kill(h->pid, 0) == 0 || errno == EPERM) {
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
	pthread_mutex_lock(&lock);
	if (!valid(h, H_EVENT))
		ret = WAIT_FAILED;
	else
		ret = wait_event(h, ms);
	pthread_mutex_unlock(&lock);
	return ret;
}

BOOL CloseHandle(void *handle)
{
	struct handle *h = handle, **p;

	pthread_mutex_lock(&lock);
	if (h == NULL || (h->type != H_EVENT && h->type != H_PROCESS)) {
		pthread_mutex_unlock(&lock);
		set_error(ERROR_INVALID_HANDLE);
		return FALSE;
	}
	if (--h->refs == 0) {
		for (p = &named; *p != NULL; p = &(*p)->next) {
			if (*p == h) {
				*p = h->next;
				break;
			}
		}
		if (h->type == H_EVENT)
			pthread_cond_destroy(&h->cond);
		h->type = 0;
		free(h->name);
		free(h);
	}
	pthread_mutex_unlock(&lock);
	return TRUE;
}

/* ---------------------------------------------------------------- processes */

typedef struct {
	void *hProcess;
	void *hThread;
	DWORD dwProcessId;
	DWORD dwThreadId;
} PROCESS_INFORMATION;

/* What the client starts (the browser, the upgrader, the CAB installer) does not exist on this
 * machine: the command line is reported and the call succeeds, giving the handle of a process
 * that has already ended. */
BOOL CreateProcess(const char *image, const char *cmdLine, void *pa, void *ta, BOOL inherit, DWORD flags,
	void *env, void *curDir, void *startInfo, PROCESS_INFORMATION *pi)
{
	struct handle *h;

	fprintf(stderr, "coredll CreateProcess: %s %s\n", image ? image : "", cmdLine ? cmdLine : "");
	h = new_handle(H_EVENT);
	if (h == NULL)
		return FALSE;
	h->manual = 1;
	h->signalled = 1;
	pthread_cond_init(&h->cond, NULL);
	if (pi != NULL) {
		pi->hProcess = h;
		pi->hThread = NULL;
		pi->dwProcessId = 0;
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

/* The device's special folders live under $WELRETO_DEVICE_ROOT (else ~/.welreto-device). */
BOOL SHGetSpecialFolderPath(int owner, char *path, int folder, BOOL create)
{
	const char *name, *root = getenv("WELRETO_DEVICE_ROOT"), *home = getenv("HOME");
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
	if (root != NULL && *root)
		snprintf(buf, sizeof buf, "%s/%s", root, name);
	else
		snprintf(buf, sizeof buf, "%s/.welreto-device/%s", home ? home : "/tmp", name);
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
