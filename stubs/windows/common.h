/* Shared by the native stand-ins for the Windows DLLs the widget imports (user32.c, kernel32.c,
   shell32.c, dwmapi.c) and their helpers (icons.c, resources.c): Win32 types, error codes, UTF-16
   text, process handles, PE resources and icons. */
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>
#include <sys/wait.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef int32_t HRESULT;

/* Win32 error codes, handed to Marshal.GetLastWin32Error through errno as Mono does. */
enum { ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6, ERROR_INVALID_DATA = 13,
       ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122, ERROR_MOD_NOT_FOUND = 126,
       ERROR_BUSY = 170, ERROR_RESOURCE_TYPE_NOT_FOUND = 1813, ERROR_RESOURCE_NAME_NOT_FOUND = 1814,
       ERROR_INVALID_WINDOW_HANDLE = 1400 };
#define STILL_ACTIVE 259

/* Little-endian fields of Windows file formats. */
static inline uint32_t u16(const uint8_t *p) { return p[0] | p[1] << 8; }
static inline uint32_t u32(const uint8_t *p) { return u16(p) | u16(p + 2) << 16; }

/* UTF-16 text: its length in characters, and a malloc'd copy. */
static inline size_t wide_length(const WCHAR *text) { size_t n = 0; while (text[n]) n++; return n; }
static inline WCHAR *wide_copy(const WCHAR *text) { size_t size = 2 * (wide_length(text) + 1); return memcpy(malloc(size), text, size); }

/* UTF-16 (what Windows passes) to UTF-8 (what Linux takes), and back; both return malloc'd text. */
static inline char *utf8(const WCHAR *text)
{
    size_t n = wide_length(text), at = 0;
    char *out = malloc(3 * n + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) out[at++] = c;
        else if (c < 0x800) { out[at++] = 0xC0 | c >> 6; out[at++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[at++] = 0xE0 | c >> 12; out[at++] = 0x80 | (c >> 6 & 63); out[at++] = 0x80 | (c & 63); }
        else { out[at++] = 0xF0 | c >> 18; out[at++] = 0x80 | (c >> 12 & 63); out[at++] = 0x80 | (c >> 6 & 63); out[at++] = 0x80 | (c & 63); }
    }
    out[at] = 0;
    return out;
}
static inline WCHAR *utf16(const char *text)
{
    const unsigned char *s = (const unsigned char *)text;
    WCHAR *out = malloc(2 * (strlen(text) + 1));
    size_t at = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 63);
        if (c >= 0x10000) { out[at++] = 0xD800 + ((c - 0x10000) >> 10); c = 0xDC00 + (c & 0x3FF); }
        out[at++] = c;
    }
    out[at] = 0;
    return out;
}

/* A process handle from CreateProcessW; MsgWaitForMultipleObjectsEx waits on it. */
#define PROCESS_MAGIC 0x636f7250u
#define THREAD_MAGIC 0x64726854u
typedef struct { uint32_t magic; pid_t pid; int ended, terminated; DWORD code; } Process;

/* Collects the exit status once the child has ended; returns whether it has. */
static inline int process_ended(Process *process)
{
    int status;
    if (!process->ended && waitpid(process->pid, &status, WNOHANG) == process->pid) {
        process->ended = 1;
        if (!process->terminated)
            process->code = WIFEXITED(status) ? (DWORD)WEXITSTATUS(status) : 128u + WTERMSIG(status);
    }
    return process->ended;
}

/* resources.c: a PE file read whole, and its resources by type and integer id (or by position
   when id is -1), the way FindResource and LoadResource see a loaded module. */
typedef struct { uint8_t *data; size_t size; const uint8_t *sections; unsigned count; uint32_t root; } Pe;
#define INTERNAL __attribute__((visibility("hidden")))
INTERNAL int pe_load(const char *path, Pe *pe);
INTERNAL const uint8_t *pe_find(const Pe *pe, unsigned type, long id, unsigned index);
INTERNAL const uint8_t *pe_data(const Pe *pe, const uint8_t *resource, uint32_t *size);

/* icons.c: an icon handle is a libgdiplus GpBitmap, which Mono's Icon.FromHandle takes. */
INTERNAL HANDLE icon_from_image(const uint8_t *image, uint32_t size);
INTERNAL BOOL icon_destroy(HANDLE icon);
