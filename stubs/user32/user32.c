/*
 * Stand-in for the Windows desktop (user32.dll), built to libuser32.so beside the program so that
 * Mono loads it for "user32.dll". It exports exactly what NativeMethods imports, over a plain
 * model: the shell's Progman, SHELLDLL_DefView, SysListView32 and a WorkerW behind them exist and
 * the desktop is in front; parent, styles, placement, properties and visibility are remembered per
 * handle in this process; placement calls succeed and move nothing; registered messages get ids
 * that are the same in every process; no hook ever fires and no message reaches another window.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>

typedef intptr_t HWND;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef int (*ENUMPROC)(HWND, intptr_t);

enum { PROGMAN = 0x10010, DEFVIEW = 0x10020, LISTVIEW = 0x10030, WORKERW = 0x10040, SHELL_PROCESS = 4 };

typedef struct Prop { uint16_t *name; intptr_t value; struct Prop *next; } Prop;
typedef struct Window {
    HWND handle, parent;
    const char *cls;
    intptr_t style, exstyle;
    int visible, placed;
    RECT rect;
    Prop *props;
    struct Window *next;
} Window;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Window *windows, *shell_last;

static Window *add(HWND handle, HWND parent, const char *cls, int visible) {
    Window *w = calloc(1, sizeof *w);
    w->handle = handle; w->parent = parent; w->cls = cls; w->visible = visible;
    /* Shell windows keep their creation order, which is their z-order; others go after them. */
    if (shell_last) { w->next = shell_last->next; shell_last->next = w; } else { w->next = windows; windows = w; }
    if (cls[0]) shell_last = w;
    return w;
}

static void shell(void) {
    if (windows) return;
    add(PROGMAN, 0, "Progman", 1);
    add(DEFVIEW, PROGMAN, "SHELLDLL_DefView", 1);
    add(LISTVIEW, DEFVIEW, "SysListView32", 1);
    add(WORKERW, 0, "WorkerW", 1);
}

static Window *find(HWND handle) {
    shell();
    for (Window *w = windows; w; w = w->next) if (w->handle == handle) return w;
    return NULL;
}

/* Any other nonzero handle is one of the program's own windows, remembered from first touch. */
static Window *touch(HWND handle) {
    Window *w = find(handle);
    return w || !handle ? w : add(handle, 0, "", 0);
}

static int same(const uint16_t *a, const uint16_t *b) {
    while (*a && *a == *b) { a++; b++; }
    return *a == *b;
}

static int matches(const char *cls, const uint16_t *wanted) {
    if (!wanted) return 1;
    while (*cls && *wanted && *cls == *wanted) { cls++; wanted++; }
    return !*cls && !*wanted;
}

intptr_t GetWindowLongPtrW(HWND h, int index) {
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    intptr_t value = !w ? 0 : index == -16 ? w->style : index == -20 ? w->exstyle : 0;
    pthread_mutex_unlock(&lock);
    return value;
}

intptr_t SetWindowLongPtrW(HWND h, int index, intptr_t value) {
    pthread_mutex_lock(&lock);
    Window *w = touch(h);
    intptr_t old = 0;
    if (w && index == -16) { old = w->style; w->style = value; }
    if (w && index == -20) { old = w->exstyle; w->exstyle = value; }
    pthread_mutex_unlock(&lock);
    return old;
}

HWND SetParent(HWND child, HWND parent) {
    pthread_mutex_lock(&lock);
    Window *w = touch(child);
    HWND old = w ? w->parent : 0;
    if (w && (!parent || find(parent))) w->parent = parent;
    pthread_mutex_unlock(&lock);
    return old;
}

HWND GetParent(HWND h) {
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    HWND parent = w ? w->parent : 0;
    pthread_mutex_unlock(&lock);
    return parent;
}

/* The shell windows cover the screen from its origin, so client and screen points agree. */
int ScreenToClient(HWND h, POINT *point) { return h != 0; }

int SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, unsigned flags) {
    pthread_mutex_lock(&lock);
    Window *w = touch(h);
    if (w) {
        if (!(flags & 0x2)) { w->rect.right += x - w->rect.left; w->rect.bottom += y - w->rect.top; w->rect.left = x; w->rect.top = y; }
        if (!(flags & 0x1)) { w->rect.right = w->rect.left + cx; w->rect.bottom = w->rect.top + cy; }
        if (flags & 0x40) w->visible = 1;
        if (flags & 0x80) w->visible = 0;
        w->placed = 1;
    }
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

int ShowWindow(HWND h, int command) {
    pthread_mutex_lock(&lock);
    Window *w = touch(h);
    int was = w && w->visible;
    if (w) w->visible = command != 0;
    pthread_mutex_unlock(&lock);
    return was;
}

int IsWindow(HWND h) {
    pthread_mutex_lock(&lock);
    int known = find(h) != NULL;
    pthread_mutex_unlock(&lock);
    return known;
}

int IsWindowVisible(HWND h) {
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    int visible = w && w->visible;
    for (; visible && w->parent; w = find(w->parent)) if (!find(w->parent) || !find(w->parent)->visible) visible = 0;
    pthread_mutex_unlock(&lock);
    return visible;
}

int GetWindowRect(HWND h, RECT *rect) {
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    int known = w && w->placed;
    if (known) *rect = w->rect;
    pthread_mutex_unlock(&lock);
    return known;
}

HWND FindWindowExW(HWND parent, HWND after, const uint16_t *cls, const uint16_t *name) {
    pthread_mutex_lock(&lock);
    shell();
    Window *w = windows;
    if (after) { Window *a = find(after); w = a ? a->next : NULL; }
    HWND found = 0;
    for (; w && !found; w = w->next)
        if (w->parent == parent && w->cls[0] && matches(w->cls, cls) && (!name || !name[0])) found = w->handle;
    pthread_mutex_unlock(&lock);
    return found;
}

int SetPropW(HWND h, const uint16_t *name, intptr_t value) {
    pthread_mutex_lock(&lock);
    Window *w = touch(h);
    if (w) {
        Prop *p = w->props;
        while (p && !same(p->name, name)) p = p->next;
        if (!p) {
            size_t length = 0;
            while (name[length]) length++;
            p = calloc(1, sizeof *p);
            p->name = malloc((length + 1) * sizeof *name);
            memcpy(p->name, name, (length + 1) * sizeof *name);
            p->next = w->props; w->props = p;
        }
        p->value = value;
    }
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

intptr_t GetPropW(HWND h, const uint16_t *name) {
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    intptr_t value = 0;
    for (Prop *p = w ? w->props : NULL; p; p = p->next) if (same(p->name, name)) value = p->value;
    pthread_mutex_unlock(&lock);
    return value;
}

intptr_t RemovePropW(HWND h, const uint16_t *name) {
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    intptr_t value = 0;
    for (Prop **p = w ? &w->props : NULL; p && *p; p = &(*p)->next)
        if (same((*p)->name, name)) { Prop *gone = *p; value = gone->value; *p = gone->next; free(gone->name); free(gone); break; }
    pthread_mutex_unlock(&lock);
    return value;
}

/* The id is a hash of the name, so every process registers the same id for the same name. */
unsigned RegisterWindowMessageW(const uint16_t *name) {
    uint32_t hash = 2166136261u;
    for (; name && *name; name++) hash = (hash ^ *name) * 16777619u;
    return 0xC000 + hash % 0x4000;
}

int GetLayeredWindowAttributes(HWND h, uint32_t *key, uint8_t *alpha, uint32_t *flags) { return 0; }

HWND GetForegroundWindow(void) { return PROGMAN; }

HWND GetAncestor(HWND h, unsigned flags) {
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    while (w && w->parent && find(w->parent)) w = find(w->parent);
    HWND root = w ? w->handle : 0;
    pthread_mutex_unlock(&lock);
    return root;
}

unsigned GetWindowThreadProcessId(HWND h, uint32_t *process) {
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    if (process) *process = !w ? 0 : w->cls[0] ? SHELL_PROCESS : (uint32_t)getpid();
    pthread_mutex_unlock(&lock);
    return w ? 1 : 0;
}

int GetClassNameW(HWND h, uint16_t *name, int size) {
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    int length = 0;
    for (const char *c = w ? w->cls : ""; *c && length < size - 1; c++) name[length++] = (uint16_t)*c;
    if (size > 0) name[length] = 0;
    pthread_mutex_unlock(&lock);
    return length;
}

int EnumWindows(ENUMPROC callback, intptr_t parameter) {
    HWND top[256];
    int count = 0;
    pthread_mutex_lock(&lock);
    shell();
    for (Window *w = windows; w && count < 256; w = w->next) if (!w->parent) top[count++] = w->handle;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++) if (!callback(top[i], parameter)) break;
    return 1;
}

/* Progman answers its WorkerW request; no message reaches any other window. */
intptr_t SendMessageTimeoutW(HWND h, unsigned message, intptr_t w, intptr_t l, unsigned flags, unsigned timeout, intptr_t *result) {
    if (result) *result = 0;
    return h == PROGMAN && message == 0x052C;
}

int AllowSetForegroundWindow(int process) { return 1; }

static intptr_t hooks;
intptr_t SetWindowsHookExW(int id, void *procedure, intptr_t module, unsigned thread) { return procedure ? 0x20000 + ++hooks : 0; }
intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t w, intptr_t l) { return 0; }
int UnhookWindowsHookEx(intptr_t hook) { return hook != 0; }

/* The desktop is in front, so a point hits the icon list while it shows, else the shell view. */
HWND WindowFromPoint(POINT point) { return IsWindowVisible(LISTVIEW) ? LISTVIEW : DEFVIEW; }

short GetAsyncKeyState(int key) { return 0; }
