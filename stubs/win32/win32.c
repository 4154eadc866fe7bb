/*
 * Plain stand-in for the Windows host on Linux under Mono: the user32, kernel32 and oleaut32
 * members that the bridge and the stand-in control call, and no others. It is not Windows. Built
 * to libwin32.so beside the exe; the dllmap in mono.config, the exe's config off Windows, points
 * the bridge's DllImports here.
 *
 * Messages: one small queue for the whole process. PostMessage with no window queues a thread
 * message; the stand-in sees no window of another process, so a post to any window is reported
 * on stderr, one line naming the window and the message, and is not queued. SetTimer queues
 * WM_TIMER when a timer is due, and DispatchMessage calls its timer procedure.
 * MsgWaitForMultipleObjects cannot wait on Mono's wait handles: it waits up to its timeout and
 * wakes early when a message is posted or a timer falls due that no PeekMessage has seen yet.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct
{
    void *hwnd;
    uint32_t message;
    uintptr_t wParam;
    intptr_t lParam;
    uint32_t time;
    int32_t pt_x;
    int32_t pt_y;
} MSG;

typedef void (*TIMERPROC)(void *hwnd, uint32_t message, uintptr_t idEvent, uint32_t time);

#define WM_TIMER 0x0113
#define PM_REMOVE 1
#define WAIT_TIMEOUT 258
#define INFINITE 0xFFFFFFFFu
#define USER_TIMER_MINIMUM 10
#define QUEUE_SIZE 256
#define MAX_TIMERS 32

typedef struct
{
    uintptr_t id; /* 0 marks a free slot */
    void *hwnd;
    uint32_t elapse;
    uint64_t due;
    TIMERPROC proc;
    int announced; /* the wake for this due time was already given */
} TIMER;

static pthread_mutex_t queue_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t queue_cond;
static MSG queue[QUEUE_SIZE];
static int queue_head, queue_count;
static TIMER timers[MAX_TIMERS];
static uintptr_t next_timer_id = 1;
/* Set when something arrives that no PeekMessage or wait has seen yet. */
static int new_input;

/* The queue's condition measures its timed waits on the monotonic clock, as now_ms does. */
__attribute__((constructor)) static void init_queue_cond(void)
{
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&queue_cond, &attr);
    pthread_condattr_destroy(&attr);
}

static uint64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u;
}

/* Marks timers that have fallen due since their last wake as new input. Called under the lock. */
static void announce_due_timers(uint64_t now)
{
    for (int i = 0; i < MAX_TIMERS; i++)
    {
        if (timers[i].id != 0 && !timers[i].announced && now >= timers[i].due)
        {
            timers[i].announced = 1;
            new_input = 1;
        }
    }
}

static int in_filter(const MSG *m, void *hwnd, uint32_t min, uint32_t max)
{
    if (hwnd != NULL && m->hwnd != hwnd)
        return 0;
    return (min == 0 && max == 0) || (m->message >= min && m->message <= max);
}

int PostMessage(void *hwnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    if (hwnd != NULL)
    {
        fprintf(stderr, "win32 stand-in: PostMessage to window %lld, message 0x%04X\n",
            (long long)(intptr_t)hwnd, msg);
        fflush(stderr);
        return 1;
    }
    pthread_mutex_lock(&queue_lock);
    int ok = queue_count < QUEUE_SIZE;
    if (ok)
    {
        MSG *m = &queue[(queue_head + queue_count++) % QUEUE_SIZE];
        memset(m, 0, sizeof *m);
        m->message = msg;
        m->wParam = wParam;
        m->lParam = lParam;
        m->time = (uint32_t)now_ms();
        new_input = 1;
        pthread_cond_broadcast(&queue_cond);
    }
    pthread_mutex_unlock(&queue_lock);
    return ok;
}

/* Posted messages come first, in order, then WM_TIMER for a due timer, as on Windows. */
int PeekMessage(MSG *out, void *hwnd, uint32_t min, uint32_t max, uint32_t removeFlags)
{
    int found = 0;
    uint64_t now = now_ms();
    pthread_mutex_lock(&queue_lock);
    announce_due_timers(now);
    new_input = 0;
    for (int i = 0; i < queue_count && !found; i++)
    {
        int at = (queue_head + i) % QUEUE_SIZE;
        if (!in_filter(&queue[at], hwnd, min, max))
            continue;
        *out = queue[at];
        found = 1;
        if (removeFlags & PM_REMOVE)
        {
            for (int j = i; j + 1 < queue_count; j++)
                queue[(queue_head + j) % QUEUE_SIZE] = queue[(queue_head + j + 1) % QUEUE_SIZE];
            queue_count--;
        }
    }
    for (int i = 0; i < MAX_TIMERS && !found; i++)
    {
        TIMER *t = &timers[i];
        MSG m = { t->hwnd, WM_TIMER, t->id, (intptr_t)t->proc, (uint32_t)now, 0, 0 };
        if (t->id == 0 || now < t->due || !in_filter(&m, hwnd, min, max))
            continue;
        *out = m;
        found = 1;
        if (removeFlags & PM_REMOVE)
        {
            t->due = now + t->elapse;
            t->announced = 0;
        }
    }
    pthread_mutex_unlock(&queue_lock);
    if (!found)
        memset(out, 0, sizeof *out);
    return found;
}

/* No keyboard input reaches this queue, so there is never a character message to make. */
int TranslateMessage(const MSG *msg)
{
    (void)msg;
    return 0;
}

intptr_t DispatchMessage(const MSG *msg)
{
    if (msg->message == WM_TIMER && msg->lParam != 0)
        ((TIMERPROC)msg->lParam)(msg->hwnd, WM_TIMER, msg->wParam, (uint32_t)now_ms());
    return 0;
}

/* A timer of no window gets a new id; one of a window replaces that window's timer of that id. */
uintptr_t SetTimer(void *hwnd, uintptr_t idEvent, uint32_t elapse, TIMERPROC proc)
{
    uintptr_t id = 0;
    pthread_mutex_lock(&queue_lock);
    TIMER *slot = NULL;
    for (int i = 0; i < MAX_TIMERS; i++)
    {
        if (hwnd != NULL && timers[i].id == idEvent && timers[i].hwnd == hwnd)
        {
            slot = &timers[i];
            break;
        }
        if (slot == NULL && timers[i].id == 0)
            slot = &timers[i];
    }
    if (slot != NULL)
    {
        id = hwnd != NULL ? idEvent : next_timer_id++;
        slot->id = id;
        slot->hwnd = hwnd;
        slot->elapse = elapse < USER_TIMER_MINIMUM ? USER_TIMER_MINIMUM : elapse;
        slot->due = now_ms() + slot->elapse;
        slot->proc = proc;
        slot->announced = 0;
        pthread_cond_broadcast(&queue_cond);
    }
    pthread_mutex_unlock(&queue_lock);
    return id;
}

int KillTimer(void *hwnd, uintptr_t idEvent)
{
    int killed = 0;
    pthread_mutex_lock(&queue_lock);
    for (int i = 0; i < MAX_TIMERS; i++)
    {
        if (timers[i].id != 0 && timers[i].id == idEvent && timers[i].hwnd == hwnd)
        {
            timers[i].id = 0;
            killed = 1;
        }
    }
    pthread_mutex_unlock(&queue_lock);
    return killed;
}

/* The handles are Mono's and cannot be waited on here; only the queue and the timeout count.
   Returns WAIT_OBJECT_0 + nCount for new input, else WAIT_TIMEOUT. */
uint32_t MsgWaitForMultipleObjects(uint32_t nCount, const void *handles, int waitAll,
    uint32_t milliseconds, uint32_t wakeMask)
{
    (void)handles;
    (void)waitAll;
    (void)wakeMask;
    uint64_t end = milliseconds == INFINITE ? UINT64_MAX : now_ms() + milliseconds;
    uint32_t result = WAIT_TIMEOUT;
    pthread_mutex_lock(&queue_lock);
    for (;;)
    {
        uint64_t now = now_ms();
        announce_due_timers(now);
        if (new_input)
        {
            new_input = 0;
            result = nCount;
            break;
        }
        if (now >= end)
            break;
        uint64_t until = end;
        for (int i = 0; i < MAX_TIMERS; i++)
        {
            if (timers[i].id != 0 && !timers[i].announced && timers[i].due < until)
                until = timers[i].due;
        }
        struct timespec ts;
        clock_gettime(CLOCK_MONOTONIC, &ts);
        uint64_t wait = until - now > 60000 ? 60000 : until - now;
        ts.tv_sec += (time_t)(wait / 1000);
        ts.tv_nsec += (long)(wait % 1000) * 1000000L;
        if (ts.tv_nsec >= 1000000000L)
        {
            ts.tv_sec++;
            ts.tv_nsec -= 1000000000L;
        }
        pthread_cond_timedwait(&queue_cond, &queue_lock, &ts);
    }
    pthread_mutex_unlock(&queue_lock);
    return result;
}

/* The stand-in sees no window list of its own or of other processes, so any handle but zero is
   taken for a live window. */
int IsWindow(void *hwnd)
{
    return hwnd != NULL;
}

/* Windows are sized by the toolkit that owns them here; the call only says whether it names one. */
int MoveWindow(void *hwnd, int x, int y, int width, int height, int repaint)
{
    (void)x;
    (void)y;
    (void)width;
    (void)height;
    (void)repaint;
    return IsWindow(hwnd);
}

uint32_t GetCurrentProcessId(void)
{
    return (uint32_t)getpid();
}

/* Linux keeps no working-set quota for a process to trim. */
int SetProcessWorkingSetSize(void *process, intptr_t minimum, intptr_t maximum)
{
    (void)process;
    (void)minimum;
    (void)maximum;
    return 1;
}

/* Encodes the UTF-16 text as UTF-8 into a new malloc'ed string. */
static char *utf16_to_utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n] != 0)
        n++;
    char *out = malloc(n * 3 + 1);
    char *p = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = (char)c;
        else if (c < 0x800)
        {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* A shared library stands for the DLL; dependencies come from its own run path. */
void *LoadLibraryExW(const uint16_t *fileName, void *file, uint32_t flags)
{
    (void)file;
    (void)flags;
    if (fileName == NULL)
        return NULL;
    char *path = utf16_to_utf8(fileName);
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    return module;
}

void *GetProcAddress(void *module, const char *procName)
{
    return module != NULL ? dlsym(module, procName) : NULL;
}

int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}

/* Mono's BSTR: a malloc'ed block with the byte length in 4 bytes before the text. */
uint16_t *SysAllocString(const uint16_t *text)
{
    size_t n = 0;
    while (text != NULL && text[n] != 0)
        n++;
    uint32_t *block = malloc(4 + (n + 1) * 2);
    if (block == NULL)
        return NULL;
    block[0] = (uint32_t)(n * 2);
    uint16_t *bstr = (uint16_t *)(block + 1);
    if (n > 0)
        memcpy(bstr, text, n * 2);
    bstr[n] = 0;
    return bstr;
}

void SysFreeString(uint16_t *bstr)
{
    if (bstr != NULL)
        free((uint32_t *)bstr - 1);
}

/* Frees what the VARIANT owns (a BSTR, or a reference to an interface) and leaves it VT_EMPTY. */
int32_t VariantClear(void *var)
{
    if (var == NULL)
        return 0;
    uint16_t vt = *(uint16_t *)var;
    void *data = *(void **)((char *)var + 8);
    if (vt == 8)
        SysFreeString(data);
    else if ((vt == 9 || vt == 13) && data != NULL)
    {
        typedef uint32_t (*ReleaseFn)(void *self);
        ReleaseFn release = (ReleaseFn)(*(void ***)data)[2];
        release(data);
    }
    *(uint16_t *)var = 0;
    return 0;
}
