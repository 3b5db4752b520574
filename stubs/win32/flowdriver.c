/* Stand-in for the flow driver that the service opens with CreateFile("\\.\MPAFilter") and talks to
   with DeviceIoControl (see kernel32.c for the I/O manager in front of it). It takes the session end
   of each application it is told about, and answers the pended reads of driver log lines: every
   request it handles gives a log line. No packet passes through it, so the pended reads of flow
   statistics get no answer. Requests still pending when the handle closes are cancelled. Layouts
   are the service's (FlowService.Types.cs). */
#define _GNU_SOURCE
#include "win32.h"
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define IOCTL(function) (0x220000u | ((function) << 2)) /* FILE_DEVICE_UNKNOWN, buffered, any access */
#define IOCTL_SESSION_EXPIRE_TIME IOCTL(0x800)
#define IOCTL_LOG_EVENT IOCTL(0x802)
#define IOCTL_STAT_EVENT IOCTL(0x803)
#define MAX_EVENT_MSG_LENGTH 2048
#define MAX_OPEN 8
#define MAX_QUEUED 64
#define DEVICE_NAME "MPAFilter"

typedef struct { GUID app; uint64_t session_time; } session_buffer;
typedef struct { uint32_t sequence, length; char text[MAX_EVENT_MSG_LENGTH]; } event_msg;
typedef struct { uint32_t local_address; uint16_t local_port; uint32_t remote_address; uint16_t remote_port; uint8_t protocol; } flow_tuple;
typedef struct { uint64_t dropped, discarded, error, sent, received, last_send_time; } packet_count;
typedef struct { uint32_t sequence; GUID app; flow_tuple tuple; packet_count count; } event_stat;
_Static_assert(sizeof(session_buffer) == 24 && sizeof(event_msg) == 2056 && sizeof(event_stat) == 88, "driver layouts");

typedef struct answer { struct answer *next; DWORD code; DWORD size; event_msg data; } answer;

static flow_device *open_devices[MAX_OPEN];
static answer *queued;
static uint32_t next_sequence = 1;

static void guid_text(const GUID *g, char text[37])
{
    snprintf(text, 37, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->Data1, g->Data2, g->Data3,
             g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
}

/* Writes the answer into the pended read and completes it; the sequence is the read's own. */
static void deliver(flow_request *read, answer *a)
{
    memcpy(read->out, &a->data, a->size);
    *(uint32_t *)read->out = read->sequence;
    stub_io_complete(read, a->size, 0);
}

/* Hands the answer to a read pended for it, or keeps it for the next such read. */
static void answer_read(answer *a)
{
    for (int i = 0; i < MAX_OPEN; i++)
        for (flow_request **r = open_devices[i] ? &open_devices[i]->pending : NULL; r && *r; r = &(*r)->next)
            if ((*r)->code == a->code)
            {
                flow_request *read = *r;
                *r = read->next;
                deliver(read, a);
                free(a);
                return;
            }
    int count = 0;
    answer **tail = &queued;
    for (; *tail; tail = &(*tail)->next)
        count++;
    if (count >= MAX_QUEUED)
    {
        answer *oldest = queued;
        queued = oldest->next;
        free(oldest);
        tail = &queued;
        while (*tail)
            tail = &(*tail)->next;
    }
    *tail = a;
}

static void log_line(const char *format, ...)
{
    answer *a = calloc(1, sizeof *a);
    if (!a)
        return;
    va_list args;
    va_start(args, format);
    int length = vsnprintf(a->data.text, MAX_EVENT_MSG_LENGTH, format, args);
    va_end(args);
    a->code = IOCTL_LOG_EVENT;
    a->size = sizeof(event_msg);
    a->data.length = length < MAX_EVENT_MSG_LENGTH ? (uint32_t)length : MAX_EVENT_MSG_LENGTH - 1;
    answer_read(a);
}

static DWORD set_session_end(flow_request *request)
{
    if (request->in_len < sizeof(session_buffer))
        return ERROR_INVALID_PARAMETER;
    const session_buffer *given = (const session_buffer *)request->in;
    char app[37];
    guid_text(&given->app, app);
    log_line("Session of app %s ends at %llu", app, (unsigned long long)given->session_time);
    if (request->out && request->out_len >= sizeof(session_buffer))
    {
        memcpy(request->out, given, sizeof *given);
        request->bytes = sizeof *given;
    }
    return 0;
}

/* A read of log lines or statistics: answered at once from what is kept, else pended. */
static DWORD read_events(flow_request *request, DWORD size)
{
    if (!request->out || request->out_len < size)
        return ERROR_INSUFFICIENT_BUFFER;
    request->sequence = request->in_len >= 4 ? *(const uint32_t *)request->in : next_sequence++;
    for (answer **a = &queued; *a; a = &(*a)->next)
        if ((*a)->code == request->code)
        {
            answer *found = *a;
            *a = found->next;
            memcpy(request->out, &found->data, found->size);
            *(uint32_t *)request->out = request->sequence;
            request->bytes = found->size;
            free(found);
            return 0;
        }
    request->next = request->device->pending;
    request->device->pending = request;
    return ERROR_IO_PENDING;
}

DWORD flowdrv_ioctl(flow_request *request)
{
    switch (request->code)
    {
    case IOCTL_SESSION_EXPIRE_TIME:
        return set_session_end(request);
    case IOCTL_LOG_EVENT:
        return read_events(request, sizeof(event_msg));
    case IOCTL_STAT_EVENT:
        return read_events(request, sizeof(event_stat));
    default:
        return ERROR_INVALID_FUNCTION;
    }
}

flow_device *flowdrv_open(const char *name, DWORD share, DWORD flags, DWORD *error)
{
    (void)flags;
    if (strcasecmp(name, DEVICE_NAME) != 0)
        return *error = ERROR_FILE_NOT_FOUND, NULL;
    int free_slot = -1;
    for (int i = 0; i < MAX_OPEN; i++)
    {
        if (open_devices[i] && (open_devices[i]->exclusive || share == 0))
            return *error = ERROR_SHARING_VIOLATION, NULL;
        if (!open_devices[i] && free_slot < 0)
            free_slot = i;
    }
    flow_device *device = free_slot < 0 ? NULL : calloc(1, sizeof *device);
    if (!device)
        return *error = ERROR_NOT_ENOUGH_MEMORY, NULL;
    device->exclusive = share == 0;
    open_devices[free_slot] = device;
    log_line("Device %s opened", name);
    return device;
}

void flowdrv_close(flow_device *device)
{
    for (int i = 0; i < MAX_OPEN; i++)
        if (open_devices[i] == device)
            open_devices[i] = NULL;
    while (device->pending)
    {
        flow_request *request = device->pending;
        device->pending = request->next;
        stub_io_complete(request, 0, ERROR_OPERATION_ABORTED);
    }
}
