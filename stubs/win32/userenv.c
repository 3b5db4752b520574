/* Stand-in for userenv.dll (see win32.targets): environment blocks and group policy. There is no
   group policy here to apply, so a refresh only does what a refresh tells its listeners: it
   signals the events registered for that policy (machine or user) with RegisterGPNotification. */
#define _GNU_SOURCE
#include "win32.h"
#include <iconv.h>
#include <stdlib.h>
#include <string.h>

extern char **environ;

#define MAX_NOTIFICATIONS 16

static HANDLE notifications[2][MAX_NOTIFICATIONS]; /* [machine][...] */
static pthread_mutex_t notifications_lock = PTHREAD_MUTEX_INITIALIZER;

EXPORT BOOL RegisterGPNotification(HANDLE event, BOOL machine)
{
    BOOL done = FALSE;
    pthread_mutex_lock(&notifications_lock);
    for (int i = 0; i < MAX_NOTIFICATIONS && !done; i++)
        if (!notifications[machine != 0][i] || notifications[machine != 0][i] == event)
            notifications[machine != 0][i] = event, done = TRUE;
    pthread_mutex_unlock(&notifications_lock);
    return done ? stub_ok() : stub_fail(ERROR_NOT_ENOUGH_MEMORY);
}

/* Signals the registered events; one that was closed meanwhile is forgotten. */
EXPORT BOOL RefreshPolicyEx(BOOL machine, DWORD options)
{
    (void)options;
    pthread_mutex_lock(&notifications_lock);
    for (int i = 0; i < MAX_NOTIFICATIONS; i++)
        if (notifications[machine != 0][i] && !stub_event_set(notifications[machine != 0][i]))
            notifications[machine != 0][i] = NULL;
    pthread_mutex_unlock(&notifications_lock);
    return stub_ok();
}

/* The block is "name=value\0...\0\0" in UTF-16: this process's environment when inherit is set,
   else empty (no user profile adds variables here). */
EXPORT BOOL CreateEnvironmentBlock(WCHAR **environment, HANDLE token, BOOL inherit)
{
    (void)token;
    size_t capacity = 2 * sizeof(WCHAR);
    for (char **e = inherit ? environ : NULL; e && *e; e++)
        capacity += (strlen(*e) + 1) * sizeof(WCHAR) * 2;
    char *block = malloc(capacity), *out = block;
    size_t left = capacity - 2 * sizeof(WCHAR);
    iconv_t to_utf16 = iconv_open("UTF-16LE", "UTF-8");
    if (!block || to_utf16 == (iconv_t)-1)
        return free(block), stub_fail(ERROR_NOT_ENOUGH_MEMORY);
    for (char **e = inherit ? environ : NULL; e && *e; e++)
    {
        char *in = *e;
        size_t in_left = strlen(*e) + 1;
        iconv(to_utf16, &in, &in_left, &out, &left);
    }
    iconv_close(to_utf16);
    memset(out, 0, 2 * sizeof(WCHAR));
    *environment = (WCHAR *)block;
    return stub_ok();
}

EXPORT BOOL DestroyEnvironmentBlock(void *environment)
{
    free(environment);
    return TRUE;
}
