/* Stand-in for the Windows user32 functions that NavyConsole.Native imports, for Mono on Linux,
   where there is no user32. Built as libuser32.dll.so, which Mono finds on LD_LIBRARY_PATH.
   There are no Win32 windows here: nothing is found, no hotkey is registered, no message is posted. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

typedef int BOOL;
typedef uint16_t WCHAR;

static WCHAR **names;
static unsigned count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

/* One id per name, from 0xC000 up; the same name gives the same id. */
unsigned RegisterWindowMessageW(const WCHAR *name)
{
    if (!name || !*name) return 0;
    size_t size = (wlen(name) + 1) * sizeof(WCHAR);
    unsigned id = 0;
    pthread_mutex_lock(&lock);
    for (unsigned i = 0; i < count && !id; i++) if (memcmp(names[i], name, size) == 0) id = 0xC000 + i;
    if (!id && count < 0x4000) {
        WCHAR **grown = realloc(names, (count + 1) * sizeof *names);
        if (grown && (grown[count] = malloc(size))) { names = grown; memcpy(names[count], name, size); id = 0xC000 + count++; }
        else if (grown) names = grown;
    }
    pthread_mutex_unlock(&lock);
    return id;
}

void *FindWindowW(const WCHAR *class_name, const WCHAR *window_name) { (void)class_name; (void)window_name; return NULL; }
void *GetForegroundWindow(void) { return NULL; }
unsigned GetWindowThreadProcessId(void *window, unsigned *pid) { (void)window; if (pid) *pid = 0; return 0; }
BOOL RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { (void)window; (void)id; (void)modifiers; (void)key; return 0; }
BOOL UnregisterHotKey(void *window, int id) { (void)window; (void)id; return 0; }
BOOL PostMessage(void *window, unsigned msg, intptr_t w, intptr_t l) { (void)window; (void)msg; (void)w; (void)l; return 0; }
BOOL SetForegroundWindow(void *window) { (void)window; return 0; }
BOOL SetProcessDPIAware(void) { return 1; }
