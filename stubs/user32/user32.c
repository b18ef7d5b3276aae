/* Stand-in for the parts of Windows' user32.dll that VoiceApp calls, for Mono on X11. It works on
 * the display WinForms uses ($DISPLAY):
 * - RegisterHotKey grabs the key on the root window; a thread turns a grabbed press into
 *   WM_HOTKEY, posted to the form as the "_SWF_PostMessageAtom" client message Mono's WinForms
 *   reads as a posted message.
 * - SetWindowsHookEx(WH_KEYBOARD_LL) watches every key with the RECORD extension, taking no key
 *   from other programs, and calls the hook with Windows' virtual-key codes.
 * - Focus is X input focus; a window's process is its _NET_WM_PID.
 * - SendInput fakes keys with XTEST; a Unicode key is typed by mapping its keysym onto a spare
 *   keycode. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/record.h>
#include <poll.h>
#include <pthread.h>
#include <semaphore.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

typedef intptr_t (*HookProc)(int code, intptr_t wParam, intptr_t lParam);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KeyboardEvent;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KeyboardInput;
typedef struct { int32_t type; KeyboardInput keyboard; } Input;
typedef struct { int used, id; Window target; KeyCode code; unsigned int modifiers; } HotKey;

/* Virtual-key codes and the keysyms they stand for; the first match wins in both directions. */
static const struct { unsigned int vk; KeySym sym; } keys[] = {
    { 0xA5, XK_Alt_R }, { 0xA3, XK_Control_R }, { 0xA4, XK_Alt_L }, { 0xA2, XK_Control_L },
    { 0x77, XK_F8 }, { 0x20, XK_space }, { 0x1B, XK_Escape }, { 0x0D, XK_Return },
    { 0x10, XK_Shift_L }, { 0x11, XK_Control_L }, { 0x12, XK_Alt_L },
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int failed;
static int (*previousHandler)(Display *, XErrorEvent *);
static HotKey hotKeys[16];
/* Unused keycodes that typed characters are mapped onto in turn, so a key still holds its
 * character while the target catches up with the mapping changes that followed it. */
static KeyCode spare[16];
static int spareCount, nextSpare;

static KeySym VkToKeySym(unsigned int vk)
{
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].vk == vk) return keys[i].sym;
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return vk;
    return NoSymbol;
}

static unsigned int KeySymToVk(KeySym sym)
{
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].sym == sym) return keys[i].vk;
    if (sym >= XK_a && sym <= XK_z) return 'A' + (sym - XK_a);
    if ((sym >= XK_A && sym <= XK_Z) || (sym >= XK_0 && sym <= XK_9)) return (unsigned int)sym;
    return 0xFF;
}

/* Between Catch and Release, errors on this library's connection only mark the call as failed; the
 * rest go to the handler that was there before, which is Mono's. */
static int OnError(Display *d, XErrorEvent *error)
{
    if (d == display) { failed = 1; return 0; }
    return previousHandler ? previousHandler(d, error) : 0;
}

static void Catch(void)
{
    failed = 0;
    previousHandler = XSetErrorHandler(OnError);
}

static int Release(void)
{
    XSync(display, False);
    XSetErrorHandler(previousHandler);
    return !failed;
}

static void PostHotKey(const HotKey *key)
{
    XEvent event = { 0 };
    event.xclient.type = ClientMessage;
    event.xclient.window = key->target;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)key->target;
    event.xclient.data.l[1] = 0x0312;
    event.xclient.data.l[2] = key->id;
    XSendEvent(display, key->target, False, NoEventMask, &event);
    XFlush(display);
}

static void *HotKeyLoop(void *unused)
{
    struct pollfd wait = { ConnectionNumber(display), POLLIN, 0 };
    for (;;) {
        pthread_mutex_lock(&lock);
        while (XPending(display)) {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type != KeyPress) continue;
            unsigned int modifiers = event.xkey.state & (ShiftMask | ControlMask | Mod1Mask);
            for (int i = 0; i < 16; i++)
                if (hotKeys[i].used && hotKeys[i].code == event.xkey.keycode && hotKeys[i].modifiers == modifiers)
                    PostHotKey(&hotKeys[i]);
        }
        pthread_mutex_unlock(&lock);
        /* Events read into Xlib's queue by another call are picked up at the next timeout. */
        poll(&wait, 1, 100);
    }
    return unused;
}

/* Opens the shared connection on first use; the caller holds the lock. */
static Display *Open(void)
{
    if (display) return display;
    display = XOpenDisplay(NULL);
    if (!display) return NULL;
    int low, high, perCode;
    XDisplayKeycodes(display, &low, &high);
    KeySym *map = XGetKeyboardMapping(display, low, high - low + 1, &perCode);
    for (int code = high; code >= low && spareCount < 16; code--) {
        int empty = 1;
        for (int i = 0; i < perCode; i++) if (map[(code - low) * perCode + i] != NoSymbol) empty = 0;
        if (empty) spare[spareCount++] = code;
    }
    XFree(map);
    pthread_t thread;
    pthread_create(&thread, NULL, HotKeyLoop, NULL);
    pthread_detach(thread);
    return display;
}

/* The keycodes borrowed for typing are left empty again when the program ends, so that the next
 * start finds them spare. */
__attribute__((destructor)) static void Close(void)
{
    pthread_mutex_lock(&lock);
    KeySym none = NoSymbol;
    for (int i = 0; display && i < spareCount; i++) XChangeKeyboardMapping(display, spare[i], 1, &none, 1);
    if (display) XSync(display, False);
    pthread_mutex_unlock(&lock);
}

static unsigned int XModifiers(unsigned int modifiers)
{
    return (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0);
}

int RegisterHotKey(Window window, int id, unsigned int modifiers, unsigned int vk)
{
    pthread_mutex_lock(&lock);
    int ok = 0;
    KeySym sym = VkToKeySym(vk);
    if (Open() && sym != NoSymbol) {
        KeyCode code = XKeysymToKeycode(display, sym);
        Catch();
        XGrabKey(display, code, XModifiers(modifiers), DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
        int grabbed = Release();
        for (int i = 0; i < 16 && grabbed && !ok; i++) {
            if (hotKeys[i].used) continue;
            hotKeys[i] = (HotKey){ 1, id, window, code, XModifiers(modifiers) };
            ok = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(Window window, int id)
{
    pthread_mutex_lock(&lock);
    int found = 0;
    for (int i = 0; i < 16; i++) {
        if (!hotKeys[i].used || hotKeys[i].target != window || hotKeys[i].id != id) continue;
        XUngrabKey(display, hotKeys[i].code, hotKeys[i].modifiers, DefaultRootWindow(display));
        XSync(display, False);
        hotKeys[i].used = 0;
        found = 1;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

/* The hook: a control connection and a data connection, as the RECORD extension requires. */
static struct { Display *control, *data; XRecordContext context; pthread_t thread; sem_t started; HookProc callback; KeySym *map; int low, perCode, alt; } hook;

static void OnRecord(XPointer unused, XRecordInterceptData *data)
{
    if (data->category == XRecordStartOfData) sem_post(&hook.started);
    if (data->category == XRecordFromServer && data->data) {
        int type = data->data[0] & 0x7f;
        KeyCode code = data->data[1];
        KeySym sym = hook.map[(code - hook.low) * hook.perCode];
        int isAlt = sym == XK_Alt_L || sym == XK_Alt_R;
        if (type == KeyPress && isAlt) hook.alt = 1;
        /* While Alt is down Windows sends the system variants of the key messages. */
        intptr_t message = (type == KeyPress ? 0x100 : 0x101) + (hook.alt ? 4 : 0);
        if (type == KeyRelease && isAlt) hook.alt = 0;
        KeyboardEvent event = { KeySymToVk(sym), code, type == KeyRelease ? 0x80 : 0, (uint32_t)data->server_time, 0 };
        hook.callback(0, message, (intptr_t)&event);
    }
    XRecordFreeData(data);
}

static void *RecordLoop(void *unused)
{
    XRecordEnableContext(hook.data, hook.context, OnRecord, NULL);
    /* Releases SetWindowsHookEx also when recording could not start. */
    sem_post(&hook.started);
    return unused;
}

void *SetWindowsHookEx(int kind, HookProc callback, void *module, unsigned int thread)
{
    if (kind != 13 || hook.callback) return NULL;
    hook.control = XOpenDisplay(NULL);
    hook.data = XOpenDisplay(NULL);
    int major, minor, high;
    if (!hook.control || !hook.data || !XRecordQueryVersion(hook.control, &major, &minor)) {
        if (hook.control) XCloseDisplay(hook.control);
        if (hook.data) XCloseDisplay(hook.data);
        return NULL;
    }
    XDisplayKeycodes(hook.control, &hook.low, &high);
    hook.map = XGetKeyboardMapping(hook.control, hook.low, high - hook.low + 1, &hook.perCode);
    XRecordRange *range = XRecordAllocRange();
    range->device_events.first = KeyPress;
    range->device_events.last = KeyRelease;
    XRecordClientSpec clients = XRecordAllClients;
    hook.context = XRecordCreateContext(hook.control, 0, &clients, 1, &range, 1);
    XFree(range);
    XSync(hook.control, False);
    hook.callback = callback;
    hook.alt = 0;
    /* Waits until recording runs: disabling a context that is not enabled yet would leave the
     * thread recording forever and UnhookWindowsHookEx waiting for it. */
    sem_init(&hook.started, 0, 0);
    pthread_create(&hook.thread, NULL, RecordLoop, NULL);
    sem_wait(&hook.started);
    return &hook;
}

int UnhookWindowsHookEx(void *handle)
{
    if (handle != &hook || !hook.callback) return 0;
    XRecordDisableContext(hook.control, hook.context);
    XSync(hook.control, False);
    pthread_join(hook.thread, NULL);
    XRecordFreeContext(hook.control, hook.context);
    XFree(hook.map);
    XCloseDisplay(hook.data);
    XCloseDisplay(hook.control);
    hook.callback = NULL;
    return 1;
}

intptr_t CallNextHookEx(void *handle, int code, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

Window GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock);
    Window focus = None;
    int revert;
    if (Open()) XGetInputFocus(display, &focus, &revert);
    pthread_mutex_unlock(&lock);
    return focus;
}

int SetForegroundWindow(Window window)
{
    pthread_mutex_lock(&lock);
    int ok = 0;
    if (Open()) {
        Catch();
        XRaiseWindow(display, window);
        XSetInputFocus(display, window, RevertToParent, CurrentTime);
        ok = Release();
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

unsigned int GetWindowThreadProcessId(Window window, unsigned int *processId)
{
    pthread_mutex_lock(&lock);
    *processId = 0;
    if (Open()) {
        Atom pidAtom = XInternAtom(display, "_NET_WM_PID", False);
        Catch();
        /* Toolkits often focus a child of the window that carries the property. */
        while (window != None && !*processId && !failed) {
            Atom type;
            int format;
            unsigned long count, after;
            unsigned char *value = NULL;
            if (XGetWindowProperty(display, window, pidAtom, 0, 1, False, XA_CARDINAL, &type, &format, &count, &after, &value) == Success && value) {
                if (count == 1) *processId = (unsigned int)*(unsigned long *)value;
                XFree(value);
            }
            Window root, parent, *children = NULL;
            unsigned int childCount;
            if (!XQueryTree(display, window, &root, &parent, &children, &childCount)) break;
            if (children) XFree(children);
            window = parent == root ? None : parent;
        }
        Release();
    }
    pthread_mutex_unlock(&lock);
    return *processId ? 1 : 0;
}

unsigned int SendInput(unsigned int count, const void *inputs, int size)
{
    pthread_mutex_lock(&lock);
    unsigned int sent = 0;
    if (Open()) {
        for (; sent < count; sent++) {
            const Input *input = (const Input *)((const char *)inputs + (size_t)sent * size);
            if (input->type != 1) break;
            int release = (input->keyboard.flags & 2) != 0;
            KeyCode code;
            if (input->keyboard.flags & 4) {
                unsigned int character = input->keyboard.scan;
                if (!spareCount) break;
                if (!release) {
                    KeySym sym = character < 0x100 ? character : 0x1000000 + character;
                    nextSpare = (nextSpare + 1) % spareCount;
                    XChangeKeyboardMapping(display, spare[nextSpare], 1, &sym, 1);
                    XSync(display, False);
                }
                code = spare[nextSpare];
            } else {
                KeySym sym = VkToKeySym(input->keyboard.vk);
                code = sym == NoSymbol ? 0 : XKeysymToKeycode(display, sym);
                if (!code) break;
            }
            XTestFakeKeyEvent(display, code, !release, CurrentTime);
            XSync(display, False);
            /* Typing speed: gives the target time to read each mapping change. */
            if (release && (input->keyboard.flags & 4)) usleep(10000);
        }
    }
    pthread_mutex_unlock(&lock);
    return sent;
}
