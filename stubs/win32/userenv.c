/* Stand-in for userenv.dll (see win32.targets): group policy. There is no group policy here to
   apply, so a refresh only does what a refresh tells its listeners: it signals the events
   registered for that policy (machine or user) with RegisterGPNotification. */
#include "win32.h"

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
