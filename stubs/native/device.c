/*
 * Stand-in for the phone's coredll.dll and aygshell.dll: a small library that Mono loads for
 * those names (as libcoredll.so and libaygshell.so). It does what the device does, over the device
 * state (DEVICE_STATE, default stubs/device.txt) and this machine's clock, and prints what it did
 * to the device's windows and keys. Each line it prints is also appended to DEVICE_LOG when set.
 * A tester presses a device key by writing its virtual-key code to keys.txt beside the state.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int (*HOOKPROC)(int code, intptr_t wParam, intptr_t lParam);

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
    int vkCode, scanCode, flags, time;
    intptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;

typedef struct {
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, Reserved1;
    uint32_t BatteryLifeTime, BatteryFullLifeTime;
    uint8_t Reserved2, BackupBatteryFlag, BackupBatteryLifePercent, Reserved3;
    uint32_t BackupBatteryLifeTime, BackupBatteryFullLifeTime;
} SYSTEM_POWER_STATUS_EX;

#define HKCU_ROOT 0x80000001u
#define TASKBAR ((void *) 0x7a5c)
#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101

static HOOKPROC hook;
static pthread_mutex_t hook_lock = PTHREAD_MUTEX_INITIALIZER;

static void say(const char *fmt, ...)
{
    char line[512];
    va_list args;
    va_start(args, fmt);
    vsnprintf(line, sizeof line, fmt, args);
    va_end(args);
    printf("[device] %s\n", line);
    fflush(stdout);
    const char *log = getenv("DEVICE_LOG");
    FILE *f = log ? fopen(log, "a") : NULL;
    if (f) {
        fprintf(f, "%s\n", line);
        fclose(f);
    }
}

static const char *state_path(void)
{
    const char *path = getenv("DEVICE_STATE");
    return path ? path : "stubs/device.txt";
}

/* The value of a state line, or NULL. With prefix set, tells whether any name starts with name. */
static int state_get(const char *name, int prefix, char *out, size_t size)
{
    FILE *f = fopen(state_path(), "r");
    char line[1024];
    int found = 0;
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        if (!eq)
            continue;
        *eq = 0;
        if (prefix ? strncasecmp(line, name, strlen(name)) == 0 : strcasecmp(line, name) == 0) {
            char *value = eq + 1;
            value[strcspn(value, "\r\n")] = 0;
            if (out)
                snprintf(out, size, "%s", value);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

static void narrow(const WCHAR *w, char *out, size_t size)
{
    size_t n = 0;
    while (w && *w && n + 1 < size)
        out[n++] = *w < 128 ? (char) *w++ : (w++, '?');
    out[n] = 0;
}

static const char *window_name(void *hwnd, char *buf, size_t size)
{
    if (hwnd == TASKBAR)
        return "the taskbar (HHTaskBar)";
    snprintf(buf, size, hwnd ? "window %p" : "no window", hwnd);
    return buf;
}

/* Passes one key event through the installed hook, as the device does. */
static void send_key(const char *from, int vk, int up)
{
    KBDLLHOOKSTRUCT key = {vk, 0, up ? 0x80 : 0, (int) time(NULL), 0};
    int result = 0;
    pthread_mutex_lock(&hook_lock);
    if (hook)
        result = hook(0, up ? WM_KEYUP : WM_KEYDOWN, (intptr_t) &key);
    pthread_mutex_unlock(&hook_lock);
    say("%s: key %d %s %s", from, vk, up ? "up" : "down",
        result ? "swallowed by the hook" : "reached the system");
}

typedef struct {
    int keys[64], count;
} KEYS;

/* Presses each key through the hook. It runs on a thread of its own that ends with the presses,
 * since Mono takes a thread that calls the hook for one of the program's and waits for it at exit. */
static void *press(void *arg)
{
    KEYS *keys = arg;
    for (int i = 0; i < keys->count; i++) {
        send_key("pressed", keys->keys[i], 0);
        send_key("pressed", keys->keys[i], 1);
    }
    return NULL;
}

/* Presses the keys a tester writes to keys.txt beside the state, then empties the file. */
static void *key_file(void *unused)
{
    char path[1024];
    const char *state = state_path();
    const char *slash = strrchr(state, '/');
    snprintf(path, sizeof path, "%.*skeys.txt", slash ? (int) (slash - state + 1) : 0, state);
    for (;;) {
        FILE *f = fopen(path, "r+");
        KEYS keys = {{0}, 0};
        pthread_t presser;
        if (f) {
            while (keys.count < 64 && fscanf(f, "%d", &keys.keys[keys.count]) == 1)
                keys.count++;
            if (keys.count && ftruncate(fileno(f), 0) != 0)
                keys.count = 0;
            fclose(f);
        }
        if (keys.count && pthread_create(&presser, NULL, press, &keys) == 0)
            pthread_join(presser, NULL);
        usleep(200000);
    }
    return unused;
}

void GetLocalTime(SYSTEMTIME *st)
{
    struct timeval tv;
    struct tm tm;
    gettimeofday(&tv, NULL);
    localtime_r(&tv.tv_sec, &tm);
    st->wYear = tm.tm_year + 1900;
    st->wMonth = tm.tm_mon + 1;
    st->wDayOfWeek = tm.tm_wday;
    st->wDay = tm.tm_mday;
    st->wHour = tm.tm_hour;
    st->wMinute = tm.tm_min;
    st->wSecond = tm.tm_sec;
    st->wMilliseconds = tv.tv_usec / 1000;
}

int GetSystemPowerStatusEx(SYSTEM_POWER_STATUS_EX *status, int update)
{
    char value[64] = "0";
    (void) update;
    state_get("BatteryLifePercent", 0, value, sizeof value);
    memset(status, 0, sizeof *status);
    status->BatteryLifePercent = (uint8_t) atoi(value);
    return 1;
}

/* Registry keys are state names such as HKCU\ControlPanel\Volume\Ringer=4294967295. */
int RegOpenKeyEx(uintptr_t root, const WCHAR *subKey, int options, int sam, char **result)
{
    char sub[512], path[600];
    (void) options;
    (void) sam;
    if ((uint32_t) root != HKCU_ROOT)
        return 2;
    narrow(subKey, sub, sizeof sub);
    snprintf(path, sizeof path, "HKCU%s%s\\", sub[0] == '\\' ? "" : "\\", sub);
    if (!state_get(path, 1, NULL, 0))
        return 2;
    *result = strdup(path);
    return 0;
}

int RegQueryValueEx(char *key, const WCHAR *valueName, void *reserved, int *type, uint8_t *data, int *size)
{
    char name[600], value[512], path[1200];
    int need, i, digits = 1;
    (void) reserved;
    narrow(valueName, name, sizeof name);
    snprintf(path, sizeof path, "%s%s", key, name);
    if (!state_get(path, 0, value, sizeof value))
        return 2;
    for (i = 0; value[i]; i++)
        digits = digits && isdigit((unsigned char) value[i]);
    *type = digits && value[0] ? 4 : 1;
    need = *type == 4 ? 4 : 2 * ((int) strlen(value) + 1);
    if (!data || *size < need) {
        *size = need;
        return data ? 234 : 0;
    }
    if (*type == 4) {
        uint32_t dword = (uint32_t) strtoul(value, NULL, 10);
        memcpy(data, &dword, 4);
    } else {
        for (i = 0; i <= (int) strlen(value); i++) {
            WCHAR c = (unsigned char) value[i];
            memcpy(data + 2 * i, &c, 2);
        }
    }
    *size = need;
    return 0;
}

int RegCloseKey(char *key)
{
    free(key);
    return 0;
}

int SetWindowsHookEx(int id, HOOKPROC proc, void *module, int thread)
{
    static int started;
    pthread_t reader;
    (void) module;
    (void) thread;
    pthread_mutex_lock(&hook_lock);
    hook = proc;
    pthread_mutex_unlock(&hook_lock);
    say("SetWindowsHookEx: keyboard hook %d installed", id);
    if (!started++)
        pthread_create(&reader, NULL, key_file, NULL);
    return 1;
}

int CallNextHookEx(int hook_id, int code, intptr_t wParam, intptr_t lParam)
{
    (void) hook_id;
    (void) code;
    (void) wParam;
    (void) lParam;
    return 0;
}

void keybd_event(uint8_t vk, uint8_t scan, int flags, int extra)
{
    (void) scan;
    (void) extra;
    send_key("keybd_event", vk, flags & 2);
}

void *FindWindow(const WCHAR *className, const WCHAR *windowName)
{
    char name[256];
    (void) windowName;
    narrow(className, name, sizeof name);
    return strcmp(name, "HHTaskBar") == 0 ? TASKBAR : NULL;
}

int ShowWindow(void *hwnd, int cmd)
{
    char buf[64];
    say("ShowWindow: %s %s", window_name(hwnd, buf, sizeof buf), cmd ? "shown" : "hidden");
    return 1;
}

int EnableWindow(void *hwnd, int enable)
{
    char buf[64];
    say("EnableWindow: %s %s", window_name(hwnd, buf, sizeof buf), enable ? "enabled" : "disabled");
    return 1;
}

int SHFullScreen(void *hwnd, int state)
{
    char buf[64];
    say("SHFullScreen: %s:%s%s%s%s%s%s", window_name(hwnd, buf, sizeof buf),
        state & 0x01 ? " show taskbar" : "", state & 0x02 ? " hide taskbar" : "",
        state & 0x04 ? " show SIP button" : "", state & 0x08 ? " hide SIP button" : "",
        state & 0x10 ? " show start icon" : "", state & 0x20 ? " hide start icon" : "");
    return 1;
}

void *SetCursor(void *cursor)
{
    say("SetCursor: %s", cursor ? "cursor set" : "cursor hidden");
    return NULL;
}
