/*
 * Stand-in for the Win32 calls of PC負荷ナビ (kernel32.dll, ntdll.dll, user32.dll) on Linux.
 * Mono loads it through PcLoadNavigator.exe.config (dllmap). Each entry point does its
 * Windows work from /proc: processes, times, memory, i/o, command lines, job objects.
 * SetForegroundWindow is a plain stand-in for the window manager.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HANDLE;
typedef struct { uint32_t low, high; } FILETIME;

#define INVALID_HANDLE ((HANDLE)(intptr_t)-1)
#define KILL_ON_JOB_CLOSE 0x2000u
#define EPOCH_DIFF 11644473600ULL /* seconds from 1601-01-01 to 1970-01-01 */

enum kind { K_PROCESS, K_JOB, K_SNAPSHOT };

struct proc_entry { uint32_t pid, ppid; char name[260]; };

struct handle {
    enum kind kind;
    int pid;                         /* K_PROCESS */
    unsigned long long start;        /* K_PROCESS: starttime, to see pid reuse */
    uint32_t flags;                  /* K_JOB */
    int count, cap;                  /* K_JOB: assigned pids, K_SNAPSHOT: entries */
    int *pids;
    unsigned long long *starts;
    struct proc_entry *entries;
    int next;
};

/* live handles, so that a foreign handle is never dereferenced */
static struct handle **live;
static int live_count, live_cap;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static struct handle *new_handle(enum kind kind)
{
    struct handle *h = calloc(1, sizeof *h);
    if (!h) return NULL;
    h->kind = kind;
    pthread_mutex_lock(&lock);
    if (live_count == live_cap) {
        int cap = live_cap ? live_cap * 2 : 64;
        struct handle **grown = realloc(live, cap * sizeof *grown);
        if (!grown) { pthread_mutex_unlock(&lock); free(h); return NULL; }
        live = grown;
        live_cap = cap;
    }
    live[live_count++] = h;
    pthread_mutex_unlock(&lock);
    return h;
}

static struct handle *find(HANDLE p, enum kind kind)
{
    struct handle *found = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < live_count; i++)
        if (live[i] == p && live[i]->kind == kind) found = live[i];
    pthread_mutex_unlock(&lock);
    return found;
}

static int read_file(const char *path, char *buf, size_t size)
{
    int fd = open(path, O_RDONLY);
    if (fd < 0) return -1;
    size_t total = 0;
    ssize_t n;
    while (total < size - 1 && (n = read(fd, buf + total, size - 1 - total)) > 0) total += n;
    close(fd);
    buf[total] = 0;
    return (int)total;
}

/* the number that follows key in a /proc text, or 0 */
static unsigned long long number_after(const char *buf, const char *key)
{
    const char *p = strstr(buf, key);
    return p ? strtoull(p + strlen(key), NULL, 10) : 0;
}

/* /proc/<pid>/stat: fields after the name, numbered as in proc(5) */
static int stat_fields(int pid, unsigned long long *out, int first, int last)
{
    char path[64], buf[4096];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if (read_file(path, buf, sizeof buf) <= 0) return 0;
    char *p = strrchr(buf, ')');
    if (!p) return 0;
    p += 2;
    for (int field = 3; field <= last && *p; field++) {
        if (field >= first) out[field - first] = strtoull(p, NULL, 10);
        while (*p && *p != ' ') p++;
        while (*p == ' ') p++;
    }
    return 1;
}

static unsigned long long start_of(int pid)
{
    unsigned long long v[1] = {0};
    return stat_fields(pid, v, 22, 22) ? v[0] : 0;
}

/* seconds since 1970 at boot; it does not change, so it is read once */
static unsigned long long boot_time(void)
{
    static unsigned long long btime;
    char buf[8192];
    if (btime || read_file("/proc/stat", buf, sizeof buf) <= 0) return btime;
    btime = number_after(buf, "\nbtime ");
    return btime;
}

static void set_ft(FILETIME *ft, unsigned long long v)
{
    if (!ft) return;
    ft->low = (uint32_t)v;
    ft->high = (uint32_t)(v >> 32);
}

static unsigned long long ticks_to_100ns(unsigned long long ticks)
{
    return ticks * (10000000ULL / (unsigned long long)sysconf(_SC_CLK_TCK));
}

/* UTF-8 to UTF-16; returns the number of units written (without the terminating 0) */
static int to_utf16(const char *s, uint16_t *out, int cap)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n < cap - 1) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n >= cap - 2) break;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | (c >> 10));
            out[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            out[n++] = (uint16_t)c;
        }
    }
    out[n] = 0;
    return n;
}

static int exe_path(int pid, char *buf, size_t size)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t n = readlink(link, buf, size - 1);
    if (n <= 0) return 0;
    buf[n] = 0;
    return 1;
}

static struct handle *process(HANDLE h)
{
    struct handle *p = find(h, K_PROCESS);
    if (!p || start_of(p->pid) != p->start) return NULL;   /* gone, or the pid was reused */
    return p;
}

/* ---------------- kernel32.dll ---------------- */

uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }

BOOL AttachConsole(int pid)
{
    (void)pid;
    return fcntl(1, F_GETFD) != -1;
}

HANDLE OpenProcess(uint32_t access, BOOL inherit, int pid)
{
    (void)access; (void)inherit;
    unsigned long long start = start_of(pid);
    if (pid <= 0 || !start) return NULL;
    struct handle *h = new_handle(K_PROCESS);
    if (!h) return NULL;
    h->pid = pid;
    h->start = start;
    return h;
}

static void kill_job(struct handle *h)
{
    if (!(h->flags & KILL_ON_JOB_CLOSE)) return;
    for (int i = 0; i < h->count; i++)
        if (start_of(h->pids[i]) == h->starts[i]) kill(h->pids[i], SIGKILL);
}

BOOL CloseHandle(HANDLE p)
{
    struct handle *h = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < live_count; i++)
        if (live[i] == p) { h = live[i]; live[i] = live[--live_count]; break; }
    pthread_mutex_unlock(&lock);
    if (!h) return 0;
    if (h->kind == K_JOB) kill_job(h);
    free(h->pids);
    free(h->starts);
    free(h->entries);
    free(h);
    return 1;
}

BOOL GetProcessTimes(HANDLE p, FILETIME *creation, FILETIME *exit_time, FILETIME *kernel, FILETIME *user)
{
    struct handle *h = process(p);
    unsigned long long v[22 - 14 + 1];
    if (!h || !stat_fields(h->pid, v, 14, 22)) return 0;
    unsigned long long hz = (unsigned long long)sysconf(_SC_CLK_TCK);
    unsigned long long start = v[22 - 14];
    set_ft(creation, (boot_time() + EPOCH_DIFF + start / hz) * 10000000ULL + ticks_to_100ns(start % hz));
    set_ft(exit_time, 0);
    set_ft(user, ticks_to_100ns(v[0]));
    set_ft(kernel, ticks_to_100ns(v[1]));
    return 1;
}

BOOL QueryFullProcessImageNameW(HANDLE p, uint32_t flags, uint16_t *name, uint32_t *size)
{
    (void)flags;
    struct handle *h = process(p);
    char path[4096];
    if (!h || !size || !exe_path(h->pid, path, sizeof path)) return 0;
    if (strlen(path) + 1 > *size) return 0;
    *size = (uint32_t)to_utf16(path, name, (int)*size);
    return 1;
}

BOOL ProcessIdToSessionId(int pid, uint32_t *session)
{
    char path[64];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (!session || stat(path, &st) != 0) return 0;
    *session = (uint32_t)st.st_uid;   /* one session per user */
    return 1;
}

BOOL TerminateProcess(HANDLE p, uint32_t code)
{
    (void)code;
    struct handle *h = process(p);
    return h && kill(h->pid, SIGKILL) == 0;
}

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t total_phys, avail_phys, total_page, avail_page, total_virtual, avail_virtual, avail_ext;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char buf[8192];
    if (!m || read_file("/proc/meminfo", buf, sizeof buf) <= 0) return 0;
    m->total_phys = number_after(buf, "MemTotal:") * 1024;
    m->avail_phys = number_after(buf, "MemAvailable:") * 1024;
    m->total_page = m->total_phys + number_after(buf, "SwapTotal:") * 1024;
    m->avail_page = m->avail_phys + number_after(buf, "SwapFree:") * 1024;
    m->dwMemoryLoad = m->total_phys ? (uint32_t)((m->total_phys - m->avail_phys) * 100 / m->total_phys) : 0;
    return m->total_phys > 0;
}

/* Windows counts the idle time inside the kernel time */
BOOL GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    char buf[8192];
    unsigned long long v[8] = {0};
    if (read_file("/proc/stat", buf, sizeof buf) <= 0 || strncmp(buf, "cpu ", 4) != 0) return 0;
    sscanf(buf + 4, "%llu %llu %llu %llu %llu %llu %llu %llu", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]);
    unsigned long long idle_ticks = v[3] + v[4];
    set_ft(idle, ticks_to_100ns(idle_ticks));
    set_ft(kernel, ticks_to_100ns(v[2] + v[5] + v[6] + v[7] + idle_ticks));
    set_ft(user, ticks_to_100ns(v[0] + v[1]));
    return 1;
}

typedef struct { uint64_t read_ops, write_ops, other_ops, read_bytes, write_bytes, other_bytes; } IO_COUNTERS;

BOOL GetProcessIoCounters(HANDLE p, IO_COUNTERS *io)
{
    struct handle *h = process(p);
    char path[64], buf[1024];
    if (!h || !io) return 0;
    snprintf(path, sizeof path, "/proc/%d/io", h->pid);
    if (read_file(path, buf, sizeof buf) <= 0) return 0;
    memset(io, 0, sizeof *io);
    io->read_bytes = number_after(buf, "rchar: ");
    io->write_bytes = number_after(buf, "wchar: ");
    io->read_ops = number_after(buf, "syscr: ");
    io->write_ops = number_after(buf, "syscw: ");
    return 1;
}

BOOL K32EnumProcesses(uint32_t *pids, uint32_t size, uint32_t *returned)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    uint32_t n = 0, max = size / 4;
    if (!d) return 0;
    while ((e = readdir(d)) != NULL && n < max) {
        char *end;
        long pid = strtol(e->d_name, &end, 10);
        if (*end == 0 && pid > 0) pids[n++] = (uint32_t)pid;
    }
    closedir(d);
    *returned = n * 4;
    return 1;
}

typedef struct {
    uint32_t cb, page_faults;
    size_t peak_ws, ws, quota_peak_paged, quota_paged, quota_peak_nonpaged, quota_nonpaged, pagefile, peak_pagefile, private_usage;
} PROCESS_MEMORY_COUNTERS_EX;

BOOL K32GetProcessMemoryInfo(HANDLE p, PROCESS_MEMORY_COUNTERS_EX *m, uint32_t cb)
{
    struct handle *h = process(p);
    char path[64], buf[8192];
    if (!h || !m || cb < sizeof *m) return 0;
    snprintf(path, sizeof path, "/proc/%d/status", h->pid);
    if (read_file(path, buf, sizeof buf) <= 0) return 0;
    memset(m, 0, sizeof *m);
    m->cb = sizeof *m;
    m->ws = number_after(buf, "VmRSS:") * 1024;
    m->peak_ws = number_after(buf, "VmHWM:") * 1024;
    m->private_usage = number_after(buf, "RssAnon:") * 1024;
    m->pagefile = m->private_usage;
    return 1;
}

HANDLE CreateJobObjectW(void *attributes, const uint16_t *name)
{
    (void)attributes; (void)name;
    return new_handle(K_JOB);
}

BOOL SetInformationJobObject(HANDLE job, int info_class, void *info, uint32_t length)
{
    struct handle *h = find(job, K_JOB);
    if (!h || info_class != 9 || length < 20) return 0;   /* JobObjectExtendedLimitInformation */
    memcpy(&h->flags, (char *)info + 16, 4);             /* BasicLimitInformation.LimitFlags */
    return 1;
}

/* The caller's process handle is Mono's own, not one of ours: then the process is
   the newest child of this process, the one the caller has just started. */
static int newest_child(void)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    int best = 0;
    unsigned long long best_start = 0, v[22 - 4 + 1];
    if (!d) return 0;
    while ((e = readdir(d)) != NULL) {
        int pid = atoi(e->d_name);
        if (pid > 0 && stat_fields(pid, v, 4, 22) && (int)v[0] == getpid() && v[22 - 4] >= best_start) {
            best = pid;
            best_start = v[22 - 4];
        }
    }
    closedir(d);
    return best;
}

BOOL AssignProcessToJobObject(HANDLE job, HANDLE p)
{
    struct handle *h = find(job, K_JOB);
    struct handle *proc = process(p);
    int pid = proc ? proc->pid : newest_child();
    if (!h || pid <= 0) return 0;
    if (h->count == h->cap) {
        h->cap = h->cap ? h->cap * 2 : 4;
        h->pids = realloc(h->pids, h->cap * sizeof *h->pids);
        h->starts = realloc(h->starts, h->cap * sizeof *h->starts);
        if (!h->pids || !h->starts) return 0;
    }
    h->pids[h->count] = pid;
    h->starts[h->count++] = start_of(pid);
    return 1;
}

typedef struct {
    uint32_t size, usage, pid;
    uintptr_t heap;
    uint32_t module, threads, ppid;
    int32_t pri;
    uint32_t flags;
    uint16_t exe[260];
} PROCESSENTRY32W;

HANDLE CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void)flags; (void)pid;
    struct handle *h = new_handle(K_SNAPSHOT);
    DIR *d = opendir("/proc");
    struct dirent *e;
    if (!h) return INVALID_HANDLE;
    if (!d) { CloseHandle(h); return INVALID_HANDLE; }
    while ((e = readdir(d)) != NULL) {
        int id = atoi(e->d_name);
        unsigned long long v[1];
        char path[4096], buf[4096];
        if (id <= 0 || !stat_fields(id, v, 4, 4)) continue;
        if (h->count == h->cap) {
            h->cap = h->cap ? h->cap * 2 : 256;
            struct proc_entry *grown = realloc(h->entries, h->cap * sizeof *grown);
            if (!grown) break;
            h->entries = grown;
        }
        struct proc_entry *pe = &h->entries[h->count++];
        pe->pid = (uint32_t)id;
        pe->ppid = (uint32_t)v[0];
        const char *name = "";
        if (exe_path(id, path, sizeof path)) {
            name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
        } else {
            snprintf(path, sizeof path, "/proc/%d/comm", id);
            if (read_file(path, buf, sizeof buf) > 0) { buf[strcspn(buf, "\n")] = 0; name = buf; }
        }
        strncpy(pe->name, name, sizeof pe->name - 1);
        pe->name[sizeof pe->name - 1] = 0;
    }
    closedir(d);
    return h;
}

static BOOL snapshot_entry(HANDLE snap, PROCESSENTRY32W *out, int first)
{
    struct handle *h = find(snap, K_SNAPSHOT);
    if (!h || !out || out->size < sizeof *out) return 0;
    if (first) h->next = 0;
    if (h->next >= h->count) return 0;
    struct proc_entry *pe = &h->entries[h->next++];
    uint32_t size = out->size;
    memset(out, 0, sizeof *out);
    out->size = size;
    out->pid = pe->pid;
    out->ppid = pe->ppid;
    to_utf16(pe->name, out->exe, 260);
    return 1;
}

BOOL Process32FirstW(HANDLE snap, PROCESSENTRY32W *e) { return snapshot_entry(snap, e, 1); }
BOOL Process32NextW(HANDLE snap, PROCESSENTRY32W *e) { return snapshot_entry(snap, e, 0); }

/* ---------------- ntdll.dll ---------------- */

#define STATUS_INFO_LENGTH_MISMATCH ((int32_t)0xC0000004)
#define STATUS_INVALID_INFO_CLASS ((int32_t)0xC0000003)
#define STATUS_ACCESS_DENIED ((int32_t)0xC0000022)

typedef struct { uint16_t length, max_length; uint16_t *buffer; } UNICODE_STRING;

/* one Windows-style command line: arguments with spaces or quotes are quoted */
static char *command_line(int pid)
{
    char path[64];
    static const size_t cap = 65536;
    char *raw = malloc(cap), *out = malloc(cap * 2 + 2);
    size_t o = 0;
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    int n = raw && out ? read_file(path, raw, cap) : -1;
    if (n <= 0) { free(raw); free(out); return NULL; }
    for (int i = 0; i < n; i += (int)strlen(raw + i) + 1) {
        const char *arg = raw + i;
        int quote = *arg == 0 || strpbrk(arg, " \t\"") != NULL;
        if (o) out[o++] = ' ';
        if (quote) out[o++] = '"';
        for (const char *c = arg; *c; c++) {
            if (*c == '"') out[o++] = '\\';
            out[o++] = *c;
        }
        if (quote) out[o++] = '"';
    }
    out[o] = 0;
    free(raw);
    return out;
}

int32_t NtQueryInformationProcess(HANDLE p, int info_class, void *info, uint32_t length, uint32_t *returned)
{
    if (info_class != 60) return STATUS_INVALID_INFO_CLASS;   /* ProcessCommandLineInformation */
    struct handle *h = process(p);
    char *text = h ? command_line(h->pid) : NULL;
    if (!text) return STATUS_ACCESS_DENIED;
    size_t units = strlen(text) + 1;
    uint16_t *wide = malloc(units * sizeof *wide);
    int n = wide ? to_utf16(text, wide, units < 32767 ? (int)units : 32767) : 0;
    free(text);
    uint32_t need = (uint32_t)(sizeof(UNICODE_STRING) + (n + 1) * 2);
    if (returned) *returned = need;
    if (!wide || length < need) { free(wide); return STATUS_INFO_LENGTH_MISMATCH; }
    UNICODE_STRING *s = info;
    s->buffer = (uint16_t *)(s + 1);
    memcpy(s->buffer, wide, (n + 1) * 2);
    s->length = (uint16_t)(n * 2);
    s->max_length = (uint16_t)((n + 1) * 2);
    free(wide);
    return 0;
}

/* ---------------- user32.dll ---------------- */

BOOL SetForegroundWindow(HANDLE window) { return window != NULL; }
