/* Stand-in for kernel32.dll (see win32.targets): console, ticks and the thread error code; the
   kernel objects (events, threads, I/O completion ports) and the I/O manager in front of the flow
   driver (CreateFile, overlapped DeviceIoControl completed through a port); the library's handle
   table. */
#define _GNU_SOURCE
#include "win32.h"
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <time.h>
#include <unistd.h>

#define CTRL_C_EVENT 0
#define CTRL_SHUTDOWN_EVENT 6
#define MAX_CTRL_HANDLERS 8

typedef BOOL (*ctrl_handler_t)(DWORD ctrl_type);

static ctrl_handler_t ctrl_handlers[MAX_CTRL_HANDLERS];
static int ctrl_handler_count;
static pthread_mutex_t ctrl_lock = PTHREAD_MUTEX_INITIALIZER;
static int ctrl_pipe[2] = {-1, -1};
static struct sigaction previous_int, previous_term;

/* .NET reads errno as the last error of a SetLastError import on Linux. */
void stub_set_last_error(DWORD error) { errno = (int)error; }

EXPORT BOOL AttachConsole(DWORD process_id)
{
    (void)process_id;
    return isatty(STDOUT_FILENO) ? TRUE : FALSE;
}

EXPORT ULONGLONG GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_BOOTTIME, &now);
    return (ULONGLONG)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

static void on_signal(int signo)
{
    unsigned char b = (unsigned char)signo;
    if (write(ctrl_pipe[1], &b, 1) < 0) { /* nothing to do in a signal handler */ }
}

/* Calls the handlers as Windows does for a console control event, newest first; when none
   handles it, the signal's previous action (the runtime's) ends the process. */
static void *ctrl_dispatch(void *unused)
{
    (void)unused;
    unsigned char signo;
    while (read(ctrl_pipe[0], &signo, 1) == 1)
    {
        DWORD type = signo == SIGINT ? CTRL_C_EVENT : CTRL_SHUTDOWN_EVENT;
        BOOL handled = FALSE;
        pthread_mutex_lock(&ctrl_lock);
        for (int i = ctrl_handler_count - 1; i >= 0 && !handled; i--)
            handled = ctrl_handlers[i](type);
        pthread_mutex_unlock(&ctrl_lock);
        if (!handled)
        {
            sigaction(SIGINT, &previous_int, NULL);
            sigaction(SIGTERM, &previous_term, NULL);
            if (signo == SIGTERM && previous_term.sa_handler == SIG_DFL)
                _exit(128 + SIGTERM);
            raise(signo);
        }
    }
    return NULL;
}

EXPORT BOOL SetConsoleCtrlHandler(ctrl_handler_t handler, BOOL add)
{
    pthread_mutex_lock(&ctrl_lock);
    if (ctrl_pipe[0] < 0)
    {
        pthread_t thread;
        struct sigaction action;
        memset(&action, 0, sizeof action);
        action.sa_handler = on_signal;
        if (pipe(ctrl_pipe) == 0 && pthread_create(&thread, NULL, ctrl_dispatch, NULL) == 0)
        {
            pthread_detach(thread);
            sigaction(SIGINT, &action, &previous_int);
            sigaction(SIGTERM, &action, &previous_term);
        }
    }
    if (add && handler && ctrl_handler_count < MAX_CTRL_HANDLERS)
        ctrl_handlers[ctrl_handler_count++] = handler;
    else if (!add)
        for (int i = 0; i < ctrl_handler_count; i++)
            if (ctrl_handlers[i] == handler)
            {
                memmove(&ctrl_handlers[i], &ctrl_handlers[i + 1], (ctrl_handler_count - i - 1) * sizeof *ctrl_handlers);
                ctrl_handler_count--;
                break;
            }
    pthread_mutex_unlock(&ctrl_lock);
    return TRUE;
}

/* ---- the handle table and the one lock ---- */

static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t table_changed;
static stub_object *objects;

__attribute__((constructor)) static void init_table(void)
{
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&table_changed, &attr);
}

void stub_lock(void) { pthread_mutex_lock(&table_lock); }
void stub_unlock(void) { pthread_mutex_unlock(&table_lock); }
void stub_broadcast(void) { pthread_cond_broadcast(&table_changed); }

ULONGLONG stub_now_ms(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (ULONGLONG)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

ULONGLONG stub_deadline(DWORD timeout_ms)
{
    return timeout_ms == INFINITE ? UINT64_MAX : stub_now_ms() + timeout_ms;
}

void stub_wait(ULONGLONG deadline_ms)
{
    if (deadline_ms == UINT64_MAX)
    {
        pthread_cond_wait(&table_changed, &table_lock);
        return;
    }
    struct timespec until = { (time_t)(deadline_ms / 1000), (long)(deadline_ms % 1000) * 1000000 };
    pthread_cond_timedwait(&table_changed, &table_lock, &until);
}

HANDLE stub_register(stub_object *object, int kind)
{
    object->kind = kind;
    object->refs = 1;
    stub_lock();
    object->next = objects;
    objects = object;
    stub_unlock();
    return object;
}

stub_object *stub_find(HANDLE handle, int kind)
{
    for (stub_object *o = objects; o; o = o->next)
        if (o == handle && (kind == 0 || o->kind == kind))
            return o;
    return NULL;
}

void stub_unregister(stub_object *object)
{
    for (stub_object **o = &objects; *o; o = &(*o)->next)
        if (*o == object)
        {
            *o = object->next;
            break;
        }
    object->closed = 1;
    stub_broadcast();
    stub_put(object);
}

void stub_put(stub_object *object)
{
    if (--object->refs == 0)
        free(object);
}

/* ---- small helpers shared by the DLLs ---- */

size_t stub_wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

WCHAR *stub_wdup(const WCHAR *s)
{
    if (!s)
        return NULL;
    size_t bytes = (stub_wlen(s) + 1) * sizeof(WCHAR);
    WCHAR *copy = malloc(bytes);
    return copy ? memcpy(copy, s, bytes) : NULL;
}

static WCHAR wfold(WCHAR c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

int stub_wequal_nocase(const WCHAR *a, const WCHAR *b)
{
    if (!a || !b)
        return a == b;
    while (*a && wfold(*a) == wfold(*b))
        a++, b++;
    return *a == *b;
}

void stub_random(void *buffer, size_t length)
{
    for (size_t done = 0; done < length;)
    {
        ssize_t got = getrandom((char *)buffer + done, length - done, 0);
        if (got > 0)
            done += (size_t)got;
    }
}

ULONGLONG stub_filetime_now(void)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    return ((ULONGLONG)now.tv_sec + 11644473600ull) * 10000000ull + (ULONGLONG)now.tv_nsec / 100;
}

/* ---- events ---- */

typedef struct {
    stub_object obj;
    int manual, signaled;
} event_object;

/* Names are not shared between processes here: every call makes a new event. */
EXPORT HANDLE CreateEvent(void *attributes, BOOL manual_reset, BOOL initial_state, const char *name)
{
    (void)attributes, (void)name;
    event_object *event = calloc(1, sizeof *event);
    if (!event)
        return stub_fail(ERROR_NOT_ENOUGH_MEMORY), NULL;
    event->manual = manual_reset;
    event->signaled = initial_state;
    HANDLE handle = stub_register(&event->obj, K_EVENT);
    stub_ok();
    return handle;
}

static BOOL event_signal(HANDLE handle, int signaled)
{
    stub_lock();
    event_object *event = (event_object *)stub_find(handle, K_EVENT);
    if (event)
    {
        event->signaled = signaled;
        stub_broadcast();
    }
    stub_unlock();
    return event ? stub_ok() : stub_fail(ERROR_INVALID_HANDLE);
}

BOOL stub_event_set(HANDLE event) { return event_signal(event, 1); }

EXPORT BOOL ResetEvent(HANDLE event) { return event_signal(event, 0); }

/* ---- threads ---- */

typedef DWORD (*thread_start_t)(void *parameter);

typedef struct {
    stub_object obj;
    thread_start_t start;
    void *parameter;
} thread_object;

static void *thread_main(void *argument)
{
    thread_object *thread = argument;
    thread->start(thread->parameter);
    stub_lock();
    stub_put(&thread->obj);
    stub_unlock();
    return NULL;
}

/* The thread runs at once; no creation flag (CREATE_SUSPENDED) applies here. */
EXPORT HANDLE CreateThread(void *attributes, DWORD stack_size, thread_start_t start, void *parameter, DWORD flags, uintptr_t *thread_id)
{
    (void)attributes, (void)stack_size, (void)flags;
    static uintptr_t next_id = 1;
    thread_object *thread = calloc(1, sizeof *thread);
    if (!thread || !start)
        return free(thread), stub_fail(thread ? ERROR_INVALID_PARAMETER : ERROR_NOT_ENOUGH_MEMORY), NULL;
    thread->start = start;
    thread->parameter = parameter;
    HANDLE handle = stub_register(&thread->obj, K_THREAD);
    pthread_t id;
    stub_lock();
    thread->obj.refs++; /* the running thread's */
    if (pthread_create(&id, NULL, thread_main, thread) != 0)
    {
        thread->obj.refs--;
        stub_unregister(&thread->obj);
        stub_unlock();
        return stub_fail(ERROR_NOT_ENOUGH_MEMORY), NULL;
    }
    pthread_detach(id);
    if (thread_id)
        *thread_id = __atomic_fetch_add(&next_id, 1, __ATOMIC_RELAXED);
    stub_unlock();
    stub_ok();
    return handle;
}

/* ---- waiting ---- */

#define WAIT_OBJECT_0 0u
#define WAIT_FAILED 0xFFFFFFFFu

static int is_signaled(event_object *event)
{
    if (event->signaled && !event->manual)
    {
        event->signaled = 0;
        return 1;
    }
    return event->signaled;
}

EXPORT DWORD WaitForSingleObject(HANDLE handle, DWORD milliseconds)
{
    stub_lock();
    event_object *event = (event_object *)stub_find(handle, K_EVENT);
    if (!event)
    {
        stub_unlock();
        stub_fail(ERROR_INVALID_HANDLE);
        return WAIT_FAILED;
    }
    ULONGLONG deadline = stub_deadline(milliseconds);
    event->obj.refs++;
    DWORD result;
    for (;;)
    {
        if (is_signaled(event))
        {
            result = WAIT_OBJECT_0;
            break;
        }
        if (event->obj.closed || stub_now_ms() >= deadline)
        {
            result = event->obj.closed ? WAIT_FAILED : WAIT_TIMEOUT;
            break;
        }
        stub_wait(deadline);
    }
    stub_put(&event->obj);
    stub_unlock();
    if (result == WAIT_FAILED)
        stub_set_last_error(ERROR_INVALID_HANDLE);
    return result;
}

/* ---- I/O completion ports ---- */

typedef struct packet {
    struct packet *next;
    DWORD bytes, error;
    ULONG_PTR key;
    OVERLAPPED *ovl;
} packet;

struct stub_port {
    stub_object obj;
    packet *head, *tail;
};

void stub_post_completion(struct stub_port *port, ULONG_PTR key, OVERLAPPED *ovl, DWORD bytes, DWORD error)
{
    packet *p = calloc(1, sizeof *p);
    if (!p || port->obj.closed)
        return free(p);
    *p = (packet){ NULL, bytes, error, key, ovl };
    if (port->tail)
        port->tail->next = p;
    else
        port->head = p;
    port->tail = p;
    stub_broadcast();
}

EXPORT HANDLE CreateIoCompletionPort(HANDLE file, HANDLE existing_port, ULONG_PTR key, DWORD threads)
{
    (void)threads;
    struct stub_port *port = NULL;
    if (!existing_port)
    {
        port = calloc(1, sizeof *port);
        if (!port)
            return stub_fail(ERROR_NOT_ENOUGH_MEMORY), NULL;
        stub_register(&port->obj, K_PORT);
    }
    stub_lock();
    port = port ? port : (struct stub_port *)stub_find(existing_port, K_PORT);
    flow_device *device = file == INVALID_HANDLE_VALUE ? NULL : (flow_device *)stub_find(file, K_DEVICE);
    DWORD error = !port || (file != INVALID_HANDLE_VALUE && !device) ? ERROR_INVALID_HANDLE
                : (device && device->port) || (!device && existing_port) ? ERROR_INVALID_PARAMETER : 0;
    if (!error && device)
    {
        device->port = port;
        device->key = key;
        port->obj.refs++;
    }
    if (error && port && !existing_port)
        stub_unregister(&port->obj);
    stub_unlock();
    return error ? (stub_fail(error), NULL) : (stub_ok(), (HANDLE)port);
}

EXPORT BOOL GetQueuedCompletionStatus(HANDLE handle, DWORD *bytes, ULONG_PTR *key, OVERLAPPED **ovl, DWORD milliseconds)
{
    stub_lock();
    struct stub_port *port = (struct stub_port *)stub_find(handle, K_PORT);
    if (!port)
    {
        stub_unlock();
        *ovl = NULL;
        return stub_fail(ERROR_INVALID_HANDLE);
    }
    ULONGLONG deadline = stub_deadline(milliseconds);
    port->obj.refs++;
    while (!port->head && !port->obj.closed && stub_now_ms() < deadline)
        stub_wait(deadline);
    packet *p = port->obj.closed ? NULL : port->head;
    DWORD error = p ? p->error : port->obj.closed ? ERROR_ABANDONED_WAIT_0 : WAIT_TIMEOUT;
    if (p && !(port->head = p->next))
        port->tail = NULL;
    stub_put(&port->obj);
    stub_unlock();
    *bytes = p ? p->bytes : 0;
    *key = p ? p->key : 0;
    *ovl = p ? p->ovl : NULL;
    free(p);
    return error ? stub_fail(error) : stub_ok();
}

static void close_port(struct stub_port *port)
{
    for (packet *p = port->head, *next; p; p = next)
        next = p->next, free(p);
    port->head = port->tail = NULL;
}

/* ---- the I/O manager in front of the flow driver ---- */

/* Only device names (\\.\name) open, and the one device here is the flow driver's, opened for
   overlapped I/O (FILE_FLAG_OVERLAPPED) as the service does. */
EXPORT HANDLE CreateFile(const char *name, DWORD access, DWORD share, void *attributes, DWORD disposition, DWORD flags, HANDLE template_file)
{
    (void)access, (void)attributes, (void)disposition, (void)template_file;
    if (!name || strncmp(name, "\\\\.\\", 4) != 0)
        return stub_fail(ERROR_FILE_NOT_FOUND), INVALID_HANDLE_VALUE;
    DWORD error = 0;
    stub_lock();
    flow_device *device = flowdrv_open(name + 4, share, flags, &error);
    stub_unlock();
    if (!device)
        return stub_fail(error), INVALID_HANDLE_VALUE;
    HANDLE handle = stub_register(&device->obj, K_DEVICE);
    stub_ok();
    return handle;
}

void stub_io_complete(flow_request *request, DWORD bytes, DWORD error)
{
    if (request->device->port)
        stub_post_completion(request->device->port, request->device->key, request->ovl, bytes, error);
    free(request->in);
    free(request);
}

/* Every request carries its OVERLAPPED and completes through the device's port. */
EXPORT BOOL DeviceIoControl(HANDLE handle, DWORD code, const void *in, DWORD in_len, void *out, DWORD out_len, DWORD *returned, OVERLAPPED *ovl)
{
    /* The input is copied: a pended request outlives the caller's buffer. */
    flow_request *request = calloc(1, sizeof *request);
    BYTE *input = in_len && in ? malloc(in_len) : NULL;
    if (!request || (in_len && in && !input))
        return free(request), free(input), stub_fail(ERROR_NOT_ENOUGH_MEMORY);
    if (input)
        memcpy(input, in, in_len);
    *request = (flow_request){ .code = code, .in = input, .in_len = input ? in_len : 0, .out = out, .out_len = out_len, .ovl = ovl };
    stub_lock();
    flow_device *device = (flow_device *)stub_find(handle, K_DEVICE);
    if (!device || !ovl)
    {
        stub_unlock();
        free(input);
        free(request);
        return stub_fail(device ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE);
    }
    request->device = device;
    DWORD result = flowdrv_ioctl(request);
    DWORD bytes = request->bytes;
    if (result == 0)
        stub_io_complete(request, bytes, 0); /* frees the request */
    if (result != 0 && result != ERROR_IO_PENDING)
    {
        free(request->in);
        free(request);
    }
    stub_unlock();
    if (returned)
        *returned = result ? 0 : bytes;
    return result ? stub_fail(result) : stub_ok();
}

/* Closes any kernel object. A device's pending requests are cancelled (completed with
   ERROR_OPERATION_ABORTED through its port); a port's waiters are released. */
EXPORT BOOL CloseHandle(HANDLE handle)
{
    stub_lock();
    stub_object *object = stub_find(handle, 0);
    if (!object || object->kind > K_PORT)
    {
        stub_unlock();
        return stub_fail(ERROR_INVALID_HANDLE);
    }
    if (object->kind == K_DEVICE)
    {
        flow_device *device = (flow_device *)object;
        flowdrv_close(device);
        if (device->port)
            stub_put(&device->port->obj);
        device->port = NULL;
    }
    if (object->kind == K_PORT)
        close_port((struct stub_port *)object);
    stub_unregister(object);
    stub_unlock();
    return stub_ok();
}

/* ---- sessions ---- */

/* No user is logged on here: there is no session attached to the console. */
EXPORT DWORD WTSGetActiveConsoleSessionId(void)
{
    return 0xFFFFFFFFu;
}

/* ---- system messages ---- */

#define FORMAT_MESSAGE_FROM_SYSTEM 0x1000u
#define ERROR_MR_MID_NOT_FOUND 317

/* The texts of the codes this library gives; others have no message here. */
static const struct { DWORD code; const char *text; } messages[] = {
    { ERROR_SUCCESS, "The operation completed successfully." },
    { ERROR_INVALID_FUNCTION, "Incorrect function." },
    { ERROR_FILE_NOT_FOUND, "The system cannot find the file specified." },
    { ERROR_INVALID_HANDLE, "The handle is invalid." },
    { ERROR_NOT_ENOUGH_MEMORY, "Not enough memory resources are available to process this command." },
    { ERROR_SHARING_VIOLATION, "The process cannot access the file because it is being used by another process." },
    { 50, "The request is not supported." },
    { ERROR_INVALID_PARAMETER, "The parameter is incorrect." },
    { ERROR_INSUFFICIENT_BUFFER, "The data area passed to a system call is too small." },
    { ERROR_ALREADY_EXISTS, "Cannot create a file when that file already exists." },
    { ERROR_MORE_DATA, "More data is available." },
    { WAIT_TIMEOUT, "The wait operation timed out." },
    { ERROR_OPERATION_ABORTED, "The I/O operation has been aborted because of either a thread exit or an application request." },
    { ERROR_IO_PENDING, "Overlapped I/O operation is in progress." },
    { ERROR_NO_TOKEN, "An attempt was made to reference a token that does not exist." },
    { ERROR_SERVICE_DOES_NOT_EXIST, "The specified service does not exist as an installed service." },
    { ERROR_NOT_FOUND, "Element not found." },
    { ERROR_NONE_MAPPED, "No mapping between account names and security IDs was done." },
    { ERROR_OBJECT_ALREADY_EXISTS, "The object already exists." },
    { 0x80320001u, "The callout does not exist." },
    { 0x80320003u, "The filter does not exist." },
    { 0x80320005u, "The provider does not exist." },
    { 0x80320006u, "The provider context does not exist." },
    { 0x80320007u, "The sublayer does not exist." },
    { 0x80320009u, "An object with that GUID or LUID already exists." },
    { 0x8032000Au, "The object is referenced by other objects so cannot be deleted." },
    { 0x8032000Du, "The call must be made from within an explicit transaction." },
    { 0x8032000Eu, "The call is not allowed from within an explicit transaction." },
};

/* FORMAT_MESSAGE_FROM_SYSTEM into a caller's buffer of `size` characters (UTF-8 here); inserts
   and other sources are not supported. */
EXPORT DWORD FormatMessage(DWORD flags, const void *source, DWORD id, DWORD language, char *buffer, DWORD size, void *arguments)
{
    (void)source, (void)language, (void)arguments;
    for (size_t i = 0; (flags & FORMAT_MESSAGE_FROM_SYSTEM) && i < sizeof messages / sizeof *messages; i++)
        if (messages[i].code == id)
        {
            size_t length = strlen(messages[i].text) + 2;
            if (!buffer || size <= length)
                return stub_fail(ERROR_INSUFFICIENT_BUFFER), 0;
            snprintf(buffer, size, "%s\r\n", messages[i].text);
            stub_ok();
            return (DWORD)length;
        }
    stub_set_last_error(ERROR_MR_MID_NOT_FOUND);
    return 0;
}
