/* Stand-in for Windows' user32.dll on Linux, built as libuser32.so beside the exe. On Linux the
   windows belong to Mono's System.Windows.Forms (its Hwnd table over X11), so the window calls
   read and change them there, through Mono's embedding API: styles from the CreateParams each
   window was made with, visibility, owner, text, topmost, bounds, messages (XplatUI.SendMessage)
   and the minimized/maximized state. With no window manager under Xvfb, ShowWindow does a window
   manager's part: it records the state where Mono reads it (its cached state and the form's own)
   and moves the window to the work area or out of sight and back; SendMessageW does the default
   window procedure's share of it (caption double-click, SC_MINIMIZE/MAXIMIZE/RESTORE). Desktops are
   names: the process runs on the desktop its parent gave it in STANDIN_DESKTOP (see kernel32.c),
   else on "Default", which is also the input desktop. No input is seen here (the last input is
   when the library was loaded), the DPI is 96, and icons are libgdiplus bitmaps (icons.c). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>
#include "common.h"

typedef void *HWND;
typedef BOOL (*WindowCallback)(HWND, intptr_t);
enum { GWL_EXSTYLE = -20, GWL_STYLE = -16, WS_MAXIMIZE = 0x01000000, WS_MINIMIZE = 0x20000000,
       WS_VISIBLE = 0x10000000, WS_CHILD = 0x40000000, WS_MAXIMIZEBOX = 0x10000, WS_EX_TOPMOST = 8,
       SWP_NOSIZE = 1, SWP_NOMOVE = 2, SWP_NOZORDER = 4 };
enum { WM_WINDOWPOSCHANGED = 0x47, WM_NCLBUTTONDBLCLK = 0xA3, WM_SYSCOMMAND = 0x112, HTCAPTION = 2,
       SC_MINIMIZE = 0xF020, SC_MAXIMIZE = 0xF030, SC_RESTORE = 0xF120 };
enum { NORMAL = 0, MINIMIZED = 1, MAXIMIZED = 2 };

/* ---- Mono's embedding API, found in the running mono. */
#define MONO_API(X) X(void *, image_loaded, (const char *)) X(void *, class_from_name, (void *, const char *, const char *)) \
    X(void *, class_get_method_from_name, (void *, const char *, int)) X(void *, class_get_field_from_name, (void *, const char *)) \
    X(void *, runtime_invoke, (void *, void *, void **, void **)) X(void, field_get_value, (void *, void *, void *)) \
    X(void, field_set_value, (void *, void *, void *)) X(void, field_static_get_value, (void *, void *, void *)) \
    X(void *, class_vtable, (void *, void *)) X(void *, domain_get, (void)) X(void *, object_get_class, (void *)) \
    X(void *, object_unbox, (void *)) X(void *, object_isinst, (void *, void *)) X(void *, array_new, (void *, void *, uintptr_t)) \
    X(char *, array_addr_with_size, (void *, int, uintptr_t)) X(void *, get_object_class, (void)) \
    X(const char *, class_get_name, (void *)) X(WCHAR *, string_chars, (void *)) X(int, string_length, (void *)) \
    X(void *, threads_enter_gc_unsafe_region, (void **)) X(void, threads_exit_gc_unsafe_region, (void *, void **))
#define DECLARE(type, name, parameters) static type (*mono_##name) parameters;
#define RESOLVE(type, name, parameters) mono_##name = dlsym(RTLD_DEFAULT, "mono_" #name);
MONO_API(DECLARE)
static void *forms, *hwnd_class, *xplat_class, *control_class, *form_class;
static pthread_once_t resolved = PTHREAD_ONCE_INIT;
static void resolve(void) { MONO_API(RESOLVE) }

/* Whether System.Windows.Forms is loaded, and so whether there are windows. */
static int mono(void)
{
    pthread_once(&resolved, resolve);
    if (!forms && mono_image_loaded && mono_threads_exit_gc_unsafe_region && (forms = mono_image_loaded("System.Windows.Forms"))) {
        hwnd_class = mono_class_from_name(forms, "System.Windows.Forms", "Hwnd");
        xplat_class = mono_class_from_name(forms, "System.Windows.Forms", "XplatUI");
        control_class = mono_class_from_name(forms, "System.Windows.Forms", "Control");
        form_class = mono_class_from_name(forms, "System.Windows.Forms", "Form");
    }
    return forms != NULL;
}
/* Native code called by P/Invoke runs GC-safe; managed objects are touched only inside these. */
#define ENTER void *stack_, *cookie_ = mono_threads_enter_gc_unsafe_region(&stack_)
#define LEAVE mono_threads_exit_gc_unsafe_region(cookie_, &stack_)

static void *invoke(void *type, const char *name, int count, void *self, void **arguments)
{
    void *error = NULL, *method = mono_class_get_method_from_name(type, name, count);
    void *result = method ? mono_runtime_invoke(method, self, arguments, &error) : NULL;
    return error ? NULL : result;
}
static void *window(HWND handle)
{
    void *arguments[] = { &handle };
    void *hwnd = handle ? invoke(hwnd_class, "ObjectFromHandle", 1, NULL, arguments) : NULL;
    if (!hwnd) errno = ERROR_INVALID_WINDOW_HANDLE;
    return hwnd;
}
static void get(void *hwnd, const char *field, void *value) { mono_field_get_value(hwnd, mono_class_get_field_from_name(hwnd_class, field), value); }
static int integer(void *boxed) { return boxed ? *(int *)mono_object_unbox(boxed) : -1; }
static void *control(HWND handle)
{
    void *arguments[] = { &handle };
    return invoke(control_class, "FromHandle", 1, NULL, arguments);
}
/* The bounds as WinForms sees them (a control's Bounds), else as Mono's Hwnd holds them. */
static void bounds(void *hwnd, HWND handle, int *out)
{
    void *owner = control(handle), *rectangle = owner ? invoke(control_class, "get_Bounds", 0, owner, NULL) : NULL;
    if (rectangle) memcpy(out, mono_object_unbox(rectangle), 4 * sizeof(int));
    else { get(hwnd, "x", &out[0]); get(hwnd, "y", &out[1]); get(hwnd, "width", &out[2]); get(hwnd, "height", &out[3]); }
}
/* The state as WinForms sees it: a Form through its WindowState (Mono keeps a tool window's state
   in the form itself), any other window through XplatUI. */
static int window_state(HWND handle)
{
    void *form = control(handle), *arguments[] = { &handle };
    form = form ? mono_object_isinst(form, form_class) : NULL;
    int state = integer(form ? invoke(form_class, "get_WindowState", 0, form, NULL) : invoke(xplat_class, "GetWindowState", 1, NULL, arguments));
    return state < 0 ? NORMAL : state;
}
/* What a window manager's notice would change: Mono's cached state, and the form's own. */
static void set_window_state(void *hwnd, HWND handle, int state)
{
    void *form = control(handle);
    mono_field_set_value(hwnd, mono_class_get_field_from_name(hwnd_class, "cached_window_state"), &state);
    if (form && mono_object_isinst(form, form_class)) mono_field_set_value(form, mono_class_get_field_from_name(form_class, "window_state"), &state);
}
static void place(HWND handle, const int *bounds)
{
    void *arguments[] = { &handle, (void *)&bounds[0], (void *)&bounds[1], (void *)&bounds[2], (void *)&bounds[3] };
    invoke(xplat_class, "SetWindowPos", 5, NULL, arguments);
}

/* What Windows keeps per window and Mono does not: the normal bounds while minimized or
   maximized, whether a minimized window goes back to maximized, and whether SetWindowPos has set
   its z-order band. */
typedef struct Placement { HWND handle; int normal[4], to_maximized, z_order_set; struct Placement *next; } Placement;
static Placement *placements;
static pthread_mutex_t placements_lock = PTHREAD_MUTEX_INITIALIZER;
static Placement *placement(HWND handle)
{
    pthread_mutex_lock(&placements_lock);
    Placement *p = placements;
    while (p && p->handle != handle) p = p->next;
    if (!p) { p = calloc(1, sizeof *p); p->handle = handle; p->next = placements; placements = p; }
    pthread_mutex_unlock(&placements_lock);
    return p;
}

/* The top-level windows, each once (Hwnd.windows holds a window under both its X windows). */
static int top_level(HWND *out, int room)
{
    int found = 0;
    void *table = NULL;
    mono_field_static_get_value(mono_class_vtable(mono_domain_get(), hwnd_class), mono_class_get_field_from_name(hwnd_class, "windows"), &table);
    void *values = table ? invoke(mono_object_get_class(table), "get_Values", 0, table, NULL) : NULL;
    int count = table ? integer(invoke(mono_object_get_class(table), "get_Count", 0, table, NULL)) : -1;
    if (!values || count <= 0) return 0;
    void *array = mono_array_new(mono_domain_get(), mono_get_object_class(), count), *arguments[] = { array, &(int){ 0 } };
    invoke(mono_object_get_class(values), "CopyTo", 2, values, arguments);
    for (int i = 0; i < count && found < room; i++) {
        void *hwnd = *(void **)mono_array_addr_with_size(array, sizeof(void *), i), *parent = NULL;
        HWND handle = NULL;
        uint8_t zombie = 1;
        int style = 0;
        if (!hwnd) continue;
        get(hwnd, "parent", &parent); get(hwnd, "zombie", &zombie); get(hwnd, "handle", &handle); get(hwnd, "initial_style", &style);
        /* Mono keeps some windows of its own with no parent but the child style: not top-level. */
        int seen = parent || zombie || !handle || (style & WS_CHILD);
        /* Windows destroys the windows a window owns along with it; Mono leaves them shown. */
        for (void *owner = hwnd; owner && !seen; ) {
            get(owner, "owner", &owner);
            if (owner) { get(owner, "zombie", &zombie); seen = zombie; }
        }
        for (int j = 0; j < found && !seen; j++) seen = out[j] == handle;
        if (!seen) out[found++] = handle;
    }
    return found;
}

BOOL EnumWindows(WindowCallback callback, intptr_t data)
{
    HWND handles[512];
    int count = 0;
    if (mono()) { ENTER; count = top_level(handles, 512); LEAVE; }
    for (int i = 0; i < count && callback(handles[i], data); i++) {}
    return 1;
}

DWORD GetWindowThreadProcessId(HWND handle, DWORD *process)
{
    int known = 0;
    if (mono()) { ENTER; known = window(handle) != NULL; LEAVE; }
    if (process) *process = known ? (DWORD)getpid() : 0;
    /* Mono runs the windows on the process's main thread, whose id is the pid. */
    return known ? (DWORD)getpid() : 0;
}

static BOOL flag(HWND handle, const char *field)
{
    uint8_t value = 0;
    if (mono()) { ENTER; void *hwnd = window(handle); if (hwnd) get(hwnd, field, &value); LEAVE; }
    return value;
}
BOOL IsWindowVisible(HWND handle) { return flag(handle, "visible"); }
BOOL IsWindowEnabled(HWND handle) { return flag(handle, "enabled"); }

HWND GetWindow(HWND handle, unsigned command)
{
    HWND owner = NULL;
    if (command != 4 || !mono()) return NULL; /* GW_OWNER */
    ENTER;
    void *hwnd = window(handle), *above = NULL;
    if (hwnd) get(hwnd, "owner", &above);
    if (above) get(above, "handle", &owner);
    LEAVE;
    return owner;
}

static BOOL has_state(HWND handle, int state)
{
    BOOL result = 0;
    if (mono()) { ENTER; result = window(handle) && window_state(handle) == state; LEAVE; }
    return result;
}
BOOL IsIconic(HWND handle) { return has_state(handle, MINIMIZED); }
BOOL IsZoomed(HWND handle) { return has_state(handle, MAXIMIZED); }

int GetWindowLongW(HWND handle, int index)
{
    int value = 0;
    if (!mono()) return 0;
    ENTER;
    void *hwnd = window(handle);
    if (hwnd && index == GWL_STYLE) {
        uint8_t visible;
        int state = window_state(handle);
        get(hwnd, "initial_style", &value); get(hwnd, "visible", &visible);
        value = (value & ~(WS_VISIBLE | WS_MINIMIZE | WS_MAXIMIZE)) | (visible ? WS_VISIBLE : 0)
              | (state == MINIMIZED ? WS_MINIMIZE : state == MAXIMIZED ? WS_MAXIMIZE : 0);
    } else if (hwnd && index == GWL_EXSTYLE) {
        uint8_t topmost;
        get(hwnd, "initial_ex_style", &value); get(hwnd, "topmost", &topmost);
        if (placement(handle)->z_order_set) value = (value & ~WS_EX_TOPMOST) | (topmost ? WS_EX_TOPMOST : 0);
    }
    LEAVE;
    return value;
}

BOOL SetWindowPos(HWND handle, HWND after, int x, int y, int width, int height, unsigned flags)
{
    if (!mono()) return 0;
    ENTER;
    void *hwnd = window(handle);
    if (hwnd && !(flags & SWP_NOZORDER) && ((intptr_t)after == -1 || (intptr_t)after == -2)) {
        /* HWND_TOPMOST or HWND_NOTOPMOST */
        uint8_t topmost = (intptr_t)after == -1;
        void *arguments[] = { &handle, &topmost };
        invoke(xplat_class, "SetTopmost", 2, NULL, arguments);
        placement(handle)->z_order_set = 1;
    }
    if (hwnd && (flags & (SWP_NOMOVE | SWP_NOSIZE)) != (SWP_NOMOVE | SWP_NOSIZE)) {
        int current[4], target[4] = { x, y, width, height };
        bounds(hwnd, handle, current);
        if (flags & SWP_NOMOVE) target[0] = current[0], target[1] = current[1];
        if (flags & SWP_NOSIZE) target[2] = current[2], target[3] = current[3];
        place(handle, target);
    }
    LEAVE;
    return hwnd != NULL;
}

intptr_t SendMessageW(HWND handle, unsigned message, intptr_t w, intptr_t l);
BOOL ShowWindow(HWND handle, int command)
{
    uint8_t visible = 0;
    if (!mono()) return 0;
    ENTER;
    void *hwnd = window(handle);
    if (hwnd) {
        Placement *p = placement(handle);
        int was = window_state(handle), next = was;
        get(hwnd, "visible", &visible);
        switch (command) {
        case 2: case 6: case 7: case 11: next = MINIMIZED; break;
        case 3: next = MAXIMIZED; break;
        case 1: case 4: next = NORMAL; break;
        /* SW_RESTORE brings a minimized window back to what it was before. */
        case 9: next = was == MINIMIZED && p->to_maximized ? MAXIMIZED : NORMAL; break;
        }
        if (next != was) {
            int before[4], after[4];
            bounds(hwnd, handle, before);
            if (was == NORMAL) memcpy(p->normal, before, sizeof before);
            if (next == MINIMIZED) p->to_maximized = was == MAXIMIZED;
            set_window_state(hwnd, handle, next);
            if (next == MAXIMIZED) {
                void *area = invoke(xplat_class, "get_WorkingArea", 0, NULL, NULL);
                if (area) place(handle, mono_object_unbox(area));
            }
            if (next == NORMAL) place(handle, p->normal);
            /* Windows keeps a minimized window at -32000, -32000, out of sight. */
            if (next == MINIMIZED) { int away[4] = { -32000, -32000, before[2], before[3] }; place(handle, away); }
            /* Windows tells the window of every change of state (a minimized window is moved off
               screen and back); Mono's SetWindowPos says nothing when the bounds stay. */
            bounds(hwnd, handle, after);
            if (!memcmp(before, after, sizeof before)) SendMessageW(handle, WM_WINDOWPOSCHANGED, 0, 0);
        }
    }
    LEAVE;
    return visible;
}

/* What a window procedure's own answer to a message would change: state, bounds, visibility. */
typedef struct { int state, bounds[4]; uint8_t visible; } Look;
static int look(HWND handle, Look *out)
{
    void *hwnd = window(handle);
    memset(out, 0, sizeof *out);
    if (hwnd) { out->state = window_state(handle); bounds(hwnd, handle, out->bounds); get(hwnd, "visible", &out->visible); }
    return hwnd != NULL;
}

/* The part of DefWindowProc that Windows does and Mono's X11 driver leaves to a window manager:
   a double-click on the caption asks the window (WM_SYSCOMMAND) to maximize or restore, and
   SC_MINIMIZE/SC_MAXIMIZE/SC_RESTORE show it so. */
static void default_procedure(HWND handle, unsigned message, intptr_t w, intptr_t l)
{
    if (message == WM_NCLBUTTONDBLCLK && w == HTCAPTION && (GetWindowLongW(handle, GWL_STYLE) & WS_MAXIMIZEBOX))
        SendMessageW(handle, WM_SYSCOMMAND, IsZoomed(handle) ? SC_RESTORE : SC_MAXIMIZE, l);
    if (message == WM_SYSCOMMAND) switch (w & 0xFFF0) {
    case SC_MINIMIZE: ShowWindow(handle, 6); break;
    case SC_MAXIMIZE: ShowWindow(handle, 3); break;
    case SC_RESTORE: ShowWindow(handle, 9); break;
    }
}

intptr_t SendMessageW(HWND handle, unsigned message, intptr_t w, intptr_t l)
{
    intptr_t result = 0;
    int watched = message == WM_NCLBUTTONDBLCLK || message == WM_SYSCOMMAND, unanswered = 0;
    Look before, after;
    if (!mono()) return 0;
    ENTER;
    watched = watched && look(handle, &before);
    void *arguments[] = { &handle, &message, &w, &l }, *boxed = invoke(xplat_class, "SendMessage", 4, NULL, arguments);
    if (boxed) result = *(intptr_t *)mono_object_unbox(boxed);
    /* Mono's default procedure is managed code that answers these with 0 and does nothing, and a
       window procedure that handles one itself also answers 0: the window procedure left the
       message to the default one when the window is still as it was. */
    if (watched) unanswered = look(handle, &after) && !memcmp(&before, &after, sizeof before);
    LEAVE;
    if (unanswered) default_procedure(handle, message, w, l);
    return result;
}

typedef struct { int left, top, right, bottom; } RECT;
BOOL GetWindowRect(HWND handle, RECT *rect)
{
    int b[4];
    void *hwnd = NULL;
    if (!mono()) return 0;
    ENTER;
    if ((hwnd = window(handle))) bounds(hwnd, handle, b);
    LEAVE;
    if (hwnd) { rect->left = b[0]; rect->top = b[1]; rect->right = b[0] + b[2]; rect->bottom = b[1] + b[3]; }
    return hwnd != NULL;
}

HWND GetForegroundWindow(void)
{
    HWND active = NULL;
    if (mono()) { ENTER; void *boxed = invoke(xplat_class, "GetActive", 0, NULL, NULL); if (boxed) active = *(HWND *)mono_object_unbox(boxed); LEAVE; }
    return active;
}

static int copy_text(WCHAR *buffer, int room, const WCHAR *text, int length)
{
    if (room <= 0) return 0;
    if (length > room - 1) length = room - 1;
    memcpy(buffer, text, 2 * length);
    buffer[length] = 0;
    return length;
}

int GetWindowTextW(HWND handle, WCHAR *buffer, int room)
{
    int length = 0;
    if (room > 0) buffer[0] = 0;
    if (!mono()) return 0;
    ENTER;
    /* get_Text is looked up where WinForms declares it (Form or Control): a class derived from them
       does not declare it again, and the lookup does not search base classes. */
    void *owner = control(handle), *text = owner ? invoke(mono_object_isinst(owner, form_class) ? form_class : control_class, "get_Text", 0, owner, NULL) : NULL;
    if (text) length = copy_text(buffer, room, mono_string_chars(text), mono_string_length(text));
    LEAVE;
    return length;
}

/* The class of a window here is the WinForms type that made it. */
int GetClassNameW(HWND handle, WCHAR *buffer, int room)
{
    int length = 0;
    if (!mono()) return 0;
    ENTER;
    void *owner = control(handle);
    if (owner) {
        WCHAR *name = utf16(mono_class_get_name(mono_object_get_class(owner)));
        length = copy_text(buffer, room, name, wide_length(name));
        free(name);
    } else errno = ERROR_INVALID_WINDOW_HANDLE;
    LEAVE;
    return length;
}

/* ---- Desktops. */
#define DESKTOP_MAGIC 0x6b736544u
typedef struct { uint32_t magic; WCHAR name[256]; } Desktop;
static Desktop own = { DESKTOP_MAGIC };
static void name_desktop(Desktop *desktop, const char *name)
{
    WCHAR *wide = utf16(name);
    copy_text(desktop->name, 256, wide, wide_length(wide));
    free(wide);
}
static void own_desktop(void) { const char *name = getenv("STANDIN_DESKTOP"); name_desktop(&own, name && *name ? name : "Default"); }
static Desktop *new_desktop(const char *name) { Desktop *d = calloc(1, sizeof *d); d->magic = DESKTOP_MAGIC; name_desktop(d, name); return d; }

/* Every thread runs on the desktop the process started on. */
HANDLE GetThreadDesktop(DWORD thread)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, own_desktop);
    return &own;
}

HANDLE OpenInputDesktop(DWORD flags, BOOL inherit, DWORD access) { return new_desktop("Default"); }

HANDLE CreateDesktopW(const WCHAR *name, const WCHAR *device, void *mode, DWORD flags, DWORD access, void *attributes)
{
    if (!name || !*name) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    char *text = utf8(name);
    Desktop *desktop = new_desktop(text);
    free(text);
    return desktop;
}

BOOL CloseDesktop(HANDLE handle)
{
    Desktop *desktop = handle;
    if (!desktop || desktop->magic != DESKTOP_MAGIC) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (desktop == &own) { errno = ERROR_BUSY; return 0; }
    desktop->magic = 0;
    free(desktop);
    return 1;
}

/* Only UOI_NAME (2); length and needed are in bytes. */
BOOL GetUserObjectInformationW(HANDLE handle, int index, WCHAR *information, DWORD length, DWORD *needed)
{
    Desktop *desktop = handle;
    if (!desktop || desktop->magic != DESKTOP_MAGIC) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (index != 2) { errno = ERROR_INVALID_PARAMETER; return 0; }
    DWORD size = 2 * (wide_length(desktop->name) + 1);
    if (needed) *needed = size;
    if (!information || length < size) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(information, desktop->name, size);
    return 1;
}

BOOL EnumDesktopWindows(HANDLE desktop, WindowCallback callback, intptr_t data)
{
    Desktop *mine = GetThreadDesktop(0), *d = desktop ? desktop : mine;
    if (d->magic != DESKTOP_MAGIC) { errno = ERROR_INVALID_HANDLE; return 0; }
    size_t i = 0;
    while (d->name[i] && d->name[i] == mine->name[i]) i++;
    /* The process's windows are on its own desktop; any other desktop shows none of them. */
    return d->name[i] == mine->name[i] ? EnumWindows(callback, data) : 1;
}

/* ---- Waiting: process handles (kernel32.c) are the waitable objects; with wake flags the wait
   also ends every 50 ms so the caller pumps its messages. */
#define WAIT_TIMEOUT 258
#define WAIT_FAILED 0xFFFFFFFFu
static uint64_t milliseconds(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000ull + t.tv_nsec / 1000000; }

DWORD MsgWaitForMultipleObjectsEx(DWORD count, HANDLE *handles, DWORD timeout, DWORD wake, DWORD flags)
{
    uint64_t start = milliseconds();
    for (DWORD i = 0; i < count; i++)
        if (!handles[i] || ((Process *)handles[i])->magic != PROCESS_MAGIC) { errno = ERROR_INVALID_HANDLE; return WAIT_FAILED; }
    for (;;) {
        for (DWORD i = 0; i < count; i++) if (process_ended(handles[i])) return i;
        uint64_t waited = milliseconds() - start;
        if (timeout != 0xFFFFFFFFu && waited >= timeout) return WAIT_TIMEOUT;
        if (wake && waited >= 50) return count;
        usleep(2000);
    }
}

/* ---- Input: none arrives here but the window's own. */
typedef struct { unsigned size; DWORD time; } LASTINPUTINFO;
static DWORD loaded;
__attribute__((constructor)) static void load(void) { loaded = (DWORD)milliseconds(); }
BOOL GetLastInputInfo(LASTINPUTINFO *info) { info->time = loaded; return 1; }
short GetAsyncKeyState(int key) { return 0; }

typedef struct { DWORD size, flags; HWND active, focus, capture, menu_owner, move_size, caret; RECT caret_rect; } GUITHREADINFO;
BOOL GetGUIThreadInfo(DWORD thread, GUITHREADINFO *info)
{
    DWORD size = info->size;
    memset(info, 0, sizeof *info);
    info->size = size;
    return 1;
}

BOOL ReleaseCapture(void) { return 1; }

/* The hook is taken; no foreground change is reported here. */
HANDLE SetWinEventHook(DWORD first, DWORD last, HANDLE module, void *callback, DWORD process, DWORD thread, DWORD flags)
{
    static intptr_t hooks;
    return (HANDLE)__atomic_add_fetch(&hooks, 1, __ATOMIC_SEQ_CST);
}

/* ---- Display settings. */
BOOL SetProcessDPIAware(void) { return 1; }
BOOL SetProcessDpiAwarenessContext(HANDLE context) { return 1; }
unsigned GetDpiForWindow(HWND handle) { return 96; }

/* Only SPI_GETCLIENTAREAANIMATION (0x1042): animations are on. */
BOOL SystemParametersInfoW(unsigned action, unsigned parameter, void *value, unsigned update)
{
    if (action != 0x1042 || !value) { errno = ERROR_INVALID_PARAMETER; return 0; }
    *(BOOL *)value = 1;
    return 1;
}

/* ---- Icons. */
HANDLE CreateIconFromResourceEx(const uint8_t *data, DWORD size, BOOL icon, DWORD version, int width, int height, unsigned flags)
{
    return icon_from_image(data, size);
}
BOOL DestroyIcon(HANDLE icon) { return icon_destroy(icon); }
