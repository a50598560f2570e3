/* Stand-in for Windows' kernel32.dll on Linux, built as libkernel32.so beside the exe (the exe's
   .config maps kernel32.dll to it for Mono). Threads and processes are Linux ones: CreateProcessW
   starts a .exe through the running mono and hands the child its desktop (STARTUPINFO.lpDesktop)
   in STANDIN_DESKTOP, which the user32 stand-in reads. The resource calls read the running exe's
   own PE resources. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdio.h>
#include <strings.h>
#include <sys/syscall.h>
#include <unistd.h>
#include "common.h"

extern char **environ;

DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }

typedef struct {
    DWORD cb; WCHAR *reserved, *desktop, *title;
    DWORD x, y, width, height, columns, rows, fill, flags;
    uint16_t show, reserved2; uint8_t *reserved3; HANDLE input, output, error;
} STARTUPINFOW;
typedef struct { HANDLE process, thread; DWORD process_id, thread_id; } PROCESS_INFORMATION;

/* Splits a command line the way CommandLineToArgvW does: 2n backslashes before a quote give n and
   the quote opens or closes, 2n+1 give n and a literal quote. */
static char **arguments(const char *line, int *count)
{
    char **list = calloc(strlen(line) / 2 + 2, sizeof *list);
    *count = 0;
    while (*line) {
        while (*line == ' ' || *line == '\t') line++;
        if (!*line) break;
        char *word = malloc(strlen(line) + 1), *at = word;
        int quoted = 0;
        while (*line && (quoted || (*line != ' ' && *line != '\t'))) {
            size_t slashes = 0;
            while (line[slashes] == '\\') slashes++;
            if (line[slashes] == '"') {
                for (size_t i = 0; i < slashes / 2; i++) *at++ = '\\';
                if (slashes % 2) *at++ = '"'; else quoted = !quoted;
                line += slashes + 1;
            } else if (slashes) { memset(at, '\\', slashes); at += slashes; line += slashes; }
            else *at++ = *line++;
        }
        *at = 0;
        list[(*count)++] = word;
    }
    return list;
}

BOOL CreateProcessW(const WCHAR *application, WCHAR *command, void *process_attributes, void *thread_attributes,
                    BOOL inherit, DWORD flags, void *environment, const WCHAR *directory, STARTUPINFOW *startup,
                    PROCESS_INFORMATION *information)
{
    int count, at = 0;
    char *line = utf8(command ? command : application), **words = arguments(line, &count);
    char *program = application ? utf8(application) : strdup(count ? words[0] : "");
    char *folder = directory ? utf8(directory) : NULL, *desktop = NULL, mono[4096] = "";
    size_t length = strlen(program), variables = 0;
    /* A .exe is a .NET program here: it runs on the mono this process runs on. */
    int managed = length > 4 && !strcasecmp(program + length - 4, ".exe");
    pid_t pid = -1;
    char **argv = calloc(count + 3, sizeof *argv), **envp;
    if (managed) argv[at++] = mono;
    argv[at++] = program;
    for (int i = 1; i < count; i++) argv[at++] = words[i];
    /* The child's environment: this one, with its desktop when STARTUPINFO names one. */
    while (environ[variables]) variables++;
    envp = calloc(variables + 2, sizeof *envp);
    at = 0;
    for (size_t i = 0; i < variables; i++)
        if (strncmp(environ[i], "STANDIN_DESKTOP=", 16)) envp[at++] = environ[i];
    if (startup && startup->desktop) {
        char *name = utf8(startup->desktop);
        if (asprintf(&desktop, "STANDIN_DESKTOP=%s", name) > 0) envp[at++] = desktop; else desktop = NULL;
        free(name);
    }
    if (access(program, F_OK) || (managed && readlink("/proc/self/exe", mono, sizeof mono - 1) < 0)) errno = ERROR_FILE_NOT_FOUND;
    else if ((pid = fork()) == 0) {
        if (!inherit) for (int descriptor = 3; descriptor < 1024; descriptor++) close(descriptor);
        if (!folder || !chdir(folder)) execve(argv[0], argv, envp);
        _exit(127);
    }
    for (int i = 0; i < count; i++) free(words[i]);
    free(line); free(words); free(argv); free(envp); free(desktop); free(folder); free(program);
    if (pid <= 0) return 0;
    Process *process = calloc(1, sizeof *process), *thread = calloc(1, sizeof *thread);
    process->magic = PROCESS_MAGIC; process->pid = pid;
    thread->magic = THREAD_MAGIC; thread->pid = pid;
    information->process = process; information->thread = thread;
    information->process_id = information->thread_id = pid;
    return 1;
}

static Process *process(HANDLE handle)
{
    Process *p = handle;
    if (p && p->magic == PROCESS_MAGIC) return p;
    errno = ERROR_INVALID_HANDLE;
    return NULL;
}

BOOL GetExitCodeProcess(HANDLE handle, DWORD *code)
{
    Process *p = process(handle);
    if (!p) return 0;
    *code = process_ended(p) ? p->code : STILL_ACTIVE;
    return 1;
}

BOOL TerminateProcess(HANDLE handle, DWORD code)
{
    Process *p = process(handle);
    if (!p || process_ended(p) || kill(p->pid, SIGKILL)) return 0;
    p->terminated = 1; p->code = code;
    return 1;
}

BOOL CloseHandle(HANDLE handle)
{
    Process *p = handle;
    if (!p || (p->magic != PROCESS_MAGIC && p->magic != THREAD_MAGIC)) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (p->magic == PROCESS_MAGIC) process_ended(p);
    p->magic = 0;
    free(p);
    return 1;
}

/* The running exe, read once like a mapped module: under mono it is the first .exe argument. */
static Pe self;
static void load_self(void)
{
    char line[8192] = "";
    FILE *file = fopen("/proc/self/cmdline", "rb");
    size_t length = file ? fread(line, 1, sizeof line - 1, file) : 0;
    if (file) fclose(file);
    for (size_t at = 0; at < length; at += strlen(line + at) + 1) {
        size_t n = strlen(line + at);
        if (n > 4 && !strcasecmp(line + at + n - 4, ".exe") && pe_load(line + at, &self)) return;
    }
}

/* Only integer ids (MAKEINTRESOURCE) are looked up; the module is always the exe. */
HANDLE FindResourceW(HANDLE module, const WCHAR *name, const WCHAR *type)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, load_self);
    if (!self.data || (uintptr_t)type > 0xFFFF) { errno = ERROR_RESOURCE_TYPE_NOT_FOUND; return NULL; }
    const uint8_t *resource = (uintptr_t)name > 0xFFFF ? NULL : pe_find(&self, (uintptr_t)type, (uintptr_t)name, 0);
    if (!resource) errno = ERROR_RESOURCE_NAME_NOT_FOUND;
    return (HANDLE)resource;
}

DWORD SizeofResource(HANDLE module, HANDLE resource)
{
    uint32_t size = 0;
    return resource && pe_data(&self, resource, &size) ? size : 0;
}

HANDLE LoadResource(HANDLE module, HANDLE resource)
{
    uint32_t size;
    return resource ? (HANDLE)pe_data(&self, resource, &size) : NULL;
}

HANDLE LockResource(HANDLE data) { return data; }
