/* A stand-in for Windows, not Windows: the kernel32, rstrtmgr, advapi32 and user32 functions that
   src/DirectDuckFileWriter.cs calls, under its EntryPoint names and layouts, done with Linux's own means
   (/proc, signals, pidfiles), as ../shared/STANDIN.md describes. stubs/run builds it and runs a command
   with it. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef uint16_t WCHAR;

static void to_utf8(const WCHAR *s, char *out, size_t size) {
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10); c += *++s - 0xDC00; }
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

/* Writes s into out, at most size units with the terminating 0, and returns its length. */
static int to_utf16(const char *s, WCHAR *out, int size) {
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n + 2 < size) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) { out[n++] = 0xD800 + ((c - 0x10000) >> 10); out[n++] = 0xDC00 + (c & 0x3FF); }
        else out[n++] = c;
    }
    out[n] = 0;
    return n;
}

/* The ids under /proc; -1 when /proc can't be read. */
static int list_pids(int **ids) {
    DIR *d = opendir("/proc");
    if (!d) return -1;
    int n = 0, size = 256;
    *ids = malloc(size * sizeof **ids);
    for (struct dirent *e; (e = readdir(d));) {
        int id = atoi(e->d_name);
        if (id <= 0) continue;
        if (n == size) *ids = realloc(*ids, (size *= 2) * sizeof **ids);
        (*ids)[n++] = id;
    }
    closedir(d);
    return n;
}

typedef struct { int pid, ppid; char name[256]; unsigned long long start, utime, stime; } proc_t;

/* Reads /proc/PID/stat; 0 when the process has ended (gone or a zombie). */
static int read_proc(int pid, proc_t *p) {
    char path[64], buf[1024], *rest;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *open = strchr(buf, '('), *close = strrchr(buf, ')');
    if (!open || !close || close[1] != ' ' || close[2] == 'Z') return 0;
    memset(p, 0, sizeof *p);
    p->pid = pid;
    memcpy(p->name, open + 1, close - open - 1 < 255 ? close - open - 1 : 255);
    int field = 3;
    for (char *s = strtok_r(close + 2, " ", &rest); s; s = strtok_r(NULL, " ", &rest), field++) {
        if (field == 4) p->ppid = atoi(s);
        else if (field == 14) p->utime = strtoull(s, NULL, 10);
        else if (field == 15) p->stime = strtoull(s, NULL, 10);
        else if (field == 22) { p->start = strtoull(s, NULL, 10); break; }
    }
    return 1;
}

static long long ticks_to_filetime(unsigned long long ticks) { return (long long)(ticks * 10000000ULL / sysconf(_SC_CLK_TCK)); }

static long long created(const proc_t *p) {
    static long long boot = -1;
    if (boot < 0) {
        char line[256];
        FILE *f = fopen("/proc/stat", "r");
        while (f && fgets(line, sizeof line, f)) if (sscanf(line, "btime %lld", &boot) == 1) break;
        if (f) fclose(f);
    }
    return boot * 10000000LL + 116444736000000000LL + ticks_to_filetime(p->start);
}

/* Whether pid has the file, whose real path is given, open or mapped. */
static int holds(int pid, const char *real) {
    char path[64], entry[320], link[4096];
    int found = 0;
    snprintf(path, sizeof path, "/proc/%d/fd", pid);
    DIR *d = opendir(path);
    for (struct dirent *e; d && !found && (e = readdir(d));) {
        snprintf(entry, sizeof entry, "%s/%s", path, e->d_name);
        ssize_t n = readlink(entry, link, sizeof link - 1);
        if (n > 0) { link[n] = 0; found = !strcmp(link, real); }
    }
    if (d) closedir(d);
    snprintf(path, sizeof path, "/proc/%d/maps", pid);
    FILE *f = found ? NULL : fopen(path, "r");
    while (f && !found && fgets(link, sizeof link, f)) {
        char *name = strchr(link, '/');
        if (name) { name[strcspn(name, "\n")] = 0; found = !strcmp(name, real); }
    }
    if (f) fclose(f);
    return found;
}

/* kernel32 */

intptr_t CreateFileW(const WCHAR *file, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template) {
    char path[4096], real[4096];
    int *ids, n, busy = 0;
    to_utf8(file, path, sizeof path);
    if (realpath(path, real) && (n = list_pids(&ids)) >= 0) {
        for (int i = 0; i < n && !busy; i++) busy = holds(ids[i], real);
        free(ids);
    }
    if (busy) { errno = 32; return -1; }
    return open(path, O_WRONLY | O_CLOEXEC | (disposition == 4 ? O_CREAT : 0), 0666);
}

int SetFileInformationByHandle(intptr_t handle, int kind, int *data, uint32_t size) {
    char fd[64], path[4096];
    snprintf(fd, sizeof fd, "/proc/self/fd/%d", (int)handle);
    ssize_t n = readlink(fd, path, sizeof path - 1);
    if (n < 0) return 0;
    path[n] = 0;
    return kind != 4 || !*data || unlink(path) == 0;
}

typedef struct { uint32_t size, usage, id; void *heap; uint32_t module, threads, parent; int32_t priority; uint32_t flags; WCHAR executable[260]; } entry_t;
typedef struct { int count, next; proc_t *procs; } snapshot_t;

intptr_t CreateToolhelp32Snapshot(uint32_t flags, uint32_t id) {
    int *ids, n = list_pids(&ids);
    if (n < 0) return -1;
    snapshot_t *s = calloc(1, sizeof *s);
    s->procs = malloc((n + 1) * sizeof *s->procs);
    for (int i = 0; i < n; i++) s->count += read_proc(ids[i], &s->procs[s->count]);
    free(ids);
    return (intptr_t)s;
}

int Process32NextW(snapshot_t *s, entry_t *e) {
    if (s->next >= s->count) return 0;
    proc_t *p = &s->procs[s->next++];
    e->id = p->pid;
    e->parent = p->ppid;
    to_utf16(p->name, e->executable, 260);
    return 1;
}

int Process32FirstW(snapshot_t *s, entry_t *e) { s->next = 0; return Process32NextW(s, e); }

int CloseHandle(snapshot_t *s) { free(s->procs); free(s); return 1; }
