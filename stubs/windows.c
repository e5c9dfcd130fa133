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
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (n + (c >= 0x10000) + 1 >= size) break;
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

/* Process handles: .NET's Process.Handle names no pid on Linux, but Process.GetProcessById probes the pid with
   kill(pid, 0) on the calling thread; GetProcessTimes and IsProcessCritical work on the last one probed. */
static __thread int probed;

int kill(pid_t pid, int sig) {
    if (sig == 0) probed = pid;
    return syscall(SYS_kill, pid, sig);
}

int GetProcessTimes(void *process, long long *creation, long long *exited, long long *kernel, long long *user) {
    proc_t p;
    if (!read_proc(probed, &p)) { errno = ESRCH; return 0; }
    *creation = created(&p);
    *exited = 0;
    *kernel = ticks_to_filetime(p.stime);
    *user = ticks_to_filetime(p.utime);
    return 1;
}

int IsProcessCritical(void *process, int *critical) {
    proc_t p;
    if (!read_proc(probed, &p)) { errno = ESRCH; return 0; }
    *critical = probed == 1;
    return 1;
}

/* advapi32: a service NAME is the process whose pid /run/NAME.pid holds. */

static int pidfile_pid(const char *pidfile) {
    int pid = 0;
    proc_t p;
    FILE *f = fopen(pidfile, "r");
    if (f) { if (fscanf(f, "%d", &pid) != 1) pid = 0; fclose(f); }
    return pid > 0 && read_proc(pid, &p) ? pid : 0;
}

/* The name of the service whose process pid is, or 0. */
static int service_of(int pid, char *name, size_t size) {
    DIR *d = opendir("/run");
    char path[512];
    int found = 0;
    for (struct dirent *e; d && !found && (e = readdir(d));) {
        size_t n = strlen(e->d_name);
        if (n <= 4 || strcmp(e->d_name + n - 4, ".pid")) continue;
        snprintf(path, sizeof path, "/run/%s", e->d_name);
        if ((found = pidfile_pid(path) == pid)) snprintf(name, size, "%.*s", (int)n - 4, e->d_name);
    }
    if (d) closedir(d);
    return found;
}

static char manager;

void *OpenSCManager(WCHAR *machine, WCHAR *database, uint32_t access) { return &manager; }

void *OpenService(void *scm, WCHAR *name, uint32_t rights) {
    char service[1024], path[1100];
    to_utf8(name, service, sizeof service);
    snprintf(path, sizeof path, "/run/%s.pid", service);
    if (access(path, F_OK)) { errno = 1060; return NULL; }
    return strdup(path);
}

typedef struct { uint32_t type, state, controls, exit, specific, checkpoint, wait, pid, flags; } status_t;

int QueryServiceStatusEx(char *service, int level, status_t *status, int size, int *needed) {
    int pid = pidfile_pid(service);
    *status = (status_t){ .type = 0x10, .state = pid ? 4 : 1, .controls = 1, .pid = pid };
    *needed = 36;
    return 1;
}

int ControlService(char *service, uint32_t control, status_t *status) {
    int pid = pidfile_pid(service);
    if (!pid) { errno = 1062; return 0; }
    syscall(SYS_kill, pid, SIGTERM);
    *status = (status_t){ .type = 0x10, .state = 3, .controls = 1, .pid = pid };
    return 1;
}

int CloseServiceHandle(void *handle) { if (handle != &manager) free(handle); return 1; }

/* user32: every process has one window, its pid, holding one progress bar, its pid with bit 30 set. */

#define BAR ((intptr_t)1 << 30)
typedef int (*visitor_t)(intptr_t window, intptr_t parameter);

int EnumWindows(visitor_t visit, intptr_t parameter) {
    int *ids, n = list_pids(&ids);
    proc_t p;
    for (int i = 0; i < n; i++) if (read_proc(ids[i], &p) && !visit(ids[i], parameter)) break;
    if (n >= 0) free(ids);
    return 1;
}

int EnumChildWindows(intptr_t window, visitor_t visit, intptr_t parameter) { visit(window | BAR, parameter); return 1; }

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *pid) { return *pid = window & ~BAR; }

int GetClassNameW(intptr_t window, WCHAR *name, int size) { return to_utf16(window & BAR ? "msctls_progress32" : "#32770", name, size); }

intptr_t SendMessageTimeoutW(intptr_t bar, uint32_t message, intptr_t first, intptr_t second, uint32_t flags, uint32_t timeout, intptr_t *result) {
    if (!bar) { errno = 1400; return 0; }
    if (message == 0x406) fprintf(stderr, "progress bar of PID %ld: range %ld-%ld\n", (long)(bar & ~BAR), (long)first, (long)second);
    if (message == 0x402) fprintf(stderr, "progress bar of PID %ld: %ld%%\n", (long)(bar & ~BAR), (long)first);
    *result = 0;
    return 1;
}

/* rstrtmgr */

typedef struct { int pid; uint32_t low, high; } unique_t;
typedef struct { unique_t process; WCHAR name[256], service[64]; int type; uint32_t status, session; int restartable; } info_t;
typedef struct { int used, nfiles, napps; char **files; unique_t *apps; } session_t;
static session_t sessions[64];

static long long started(const unique_t *u) { return (long long)u->high << 32 | u->low; }

/* Whether the process still runs with the creation time that u gives. */
static int runs(const unique_t *u) { proc_t p; return read_proc(u->pid, &p) && created(&p) == started(u); }

static void add(unique_t **list, int *n, unique_t u) {
    for (int i = 0; i < *n; i++) if ((*list)[i].pid == u.pid && started(&(*list)[i]) == started(&u)) return;
    *list = realloc(*list, (*n + 1) * sizeof **list);
    (*list)[(*n)++] = u;
}

/* The session's affected processes: the holders of its files, then its registered processes, each once. */
static int affected(session_t *s, unique_t **list) {
    int *ids, n = list_pids(&ids), count = 0;
    char (*real)[4096] = calloc(s->nfiles + 1, sizeof *real);
    proc_t p;
    *list = NULL;
    for (int f = 0; f < s->nfiles; f++) if (!realpath(s->files[f], real[f])) real[f][0] = 0;
    for (int i = 0; i < n; i++) {
        if (!read_proc(ids[i], &p)) continue;
        for (int f = 0; f < s->nfiles; f++) {
            if (!real[f][0] || !holds(ids[i], real[f])) continue;
            long long c = created(&p);
            add(list, &count, (unique_t){ p.pid, (uint32_t)c, (uint32_t)(c >> 32) });
            break;
        }
    }
    if (n >= 0) free(ids);
    free(real);
    for (int i = 0; i < s->napps; i++) add(list, &count, s->apps[i]);
    return count;
}

static session_t *find(uint32_t session) { return session < 64 && sessions[session].used ? &sessions[session] : NULL; }

int RmStartSession(uint32_t *session, int flags, WCHAR *key) {
    char text[33];
    for (uint32_t i = 0; i < 64; i++) {
        if (sessions[i].used) continue;
        sessions[i] = (session_t){ .used = 1 };
        *session = i;
        snprintf(text, sizeof text, "%032x", i);
        to_utf16(text, key, 33);
        return 0;
    }
    return 353;
}

int RmRegisterResources(uint32_t session, uint32_t nfiles, WCHAR **files, uint32_t napps, unique_t *apps, uint32_t nservices, WCHAR **services) {
    session_t *s = find(session);
    char path[4096];
    if (!s) return 87;
    s->files = realloc(s->files, (s->nfiles + nfiles) * sizeof *s->files);
    for (uint32_t i = 0; i < nfiles; i++) { to_utf8(files[i], path, sizeof path); s->files[s->nfiles++] = strdup(path); }
    for (uint32_t i = 0; i < napps; i++) add(&s->apps, &s->napps, apps[i]);
    return 0;
}

int RmGetList(uint32_t session, uint32_t *needed, uint32_t *count, info_t *list, uint32_t *reasons) {
    session_t *s = find(session);
    unique_t *found;
    proc_t p;
    if (!s) return 87;
    int n = affected(s, &found);
    *needed = n;
    *reasons = 0;
    if (*count < (uint32_t)n) { free(found); return 234; }
    for (int i = 0; i < n; i++) {
        info_t *e = &list[i];
        memset(e, 0, sizeof *e);
        e->process = found[i];
        int running = read_proc(found[i].pid, &p) && created(&p) == started(&found[i]);
        char service[64];
        int is_service = service_of(found[i].pid, service, sizeof service);
        if (running) to_utf16(p.name, e->name, 256);
        if (is_service) to_utf16(service, e->service, 64);
        e->type = found[i].pid == 1 ? 1000 : is_service ? 3 : 1;
        e->status = running ? 1 : 2;
        e->session = getsid(found[i].pid);
        if (running && e->session != (uint32_t)getsid(0)) *reasons |= 2;
        if (found[i].pid == 1) *reasons |= 4;
    }
    *count = n;
    free(found);
    return 0;
}

/* Whether any of the n processes still runs, after waiting up to a second for them to end. */
static int any_runs(unique_t *list, int n) {
    for (int wait = 0; wait <= 20; wait++) {
        int running = 0;
        for (int i = 0; i < n; i++) running |= runs(&list[i]);
        if (!running) return 0;
        usleep(50000);
    }
    return 1;
}

/* Sends sig to each of the n processes that still runs, pid 1 and services aside. */
static void stop(unique_t *list, int n, int sig) {
    char service[64];
    for (int i = 0; i < n; i++) if (list[i].pid != 1 && !service_of(list[i].pid, service, sizeof service) && runs(&list[i])) syscall(SYS_kill, list[i].pid, sig);
}

int RmShutdown(uint32_t session, uint32_t flags, void *callback) {
    session_t *s = find(session);
    unique_t *found;
    if (!s) return 87;
    int n = affected(s, &found);
    stop(found, n, SIGTERM);
    int running = any_runs(found, n);
    if (running && (flags & 1)) { stop(found, n, SIGKILL); running = any_runs(found, n); }
    free(found);
    return running ? 351 : 0;
}

int RmEndSession(uint32_t session) {
    session_t *s = find(session);
    if (!s) return 87;
    for (int i = 0; i < s->nfiles; i++) free(s->files[i]);
    free(s->files);
    free(s->apps);
    s->used = 0;
    return 0;
}
