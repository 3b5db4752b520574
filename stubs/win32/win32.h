/* Stand-in for the Windows system DLLs (see win32.targets): shared declarations. */
#ifndef WIN32_STUB_H
#define WIN32_STUB_H

#include <stdint.h>
#include <stddef.h>
#include <pthread.h>

typedef int32_t BOOL;
typedef uint8_t BYTE;
typedef uint16_t WORD;
typedef uint32_t DWORD;
typedef uint64_t ULONGLONG;
typedef uintptr_t ULONG_PTR;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define INFINITE 0xFFFFFFFFu
#define EXPORT __attribute__((visibility("default")))

#define ERROR_SUCCESS 0
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_SHARING_VIOLATION 32
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define ERROR_MORE_DATA 234
#define WAIT_TIMEOUT 258
#define ERROR_ABANDONED_WAIT_0 735
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_PENDING 997
#define ERROR_NO_TOKEN 1008
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_NOT_FOUND 1168
#define ERROR_NONE_MAPPED 1332
#define ERROR_OBJECT_ALREADY_EXISTS 5010

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

/* Every object the library hands out as a handle, kept in one table so that a stale or foreign
   value is refused with ERROR_INVALID_HANDLE. One lock guards the table and every object's state;
   `stub_changed` is broadcast whenever something a waiter may wait for changes. */
enum stub_kind { K_EVENT = 1, K_THREAD, K_DEVICE, K_PORT, K_SCM, K_ENGINE, K_ADAPTER };

typedef struct stub_object {
    int kind;
    int refs;   /* the handle's, and one per waiter or user that must outlive a close */
    int closed;
    struct stub_object *next;
} stub_object;

void stub_lock(void);
void stub_unlock(void);
void stub_wait(ULONGLONG deadline_ms); /* with the lock held; INFINITE-like deadline = UINT64_MAX */
void stub_broadcast(void);
ULONGLONG stub_now_ms(void);
ULONGLONG stub_deadline(DWORD timeout_ms);
HANDLE stub_register(stub_object *object, int kind);
stub_object *stub_find(HANDLE handle, int kind); /* with the lock held */
void stub_unregister(stub_object *object);      /* with the lock held: closes the handle */
void stub_put(stub_object *object);             /* with the lock held: drops a reference */

/* Sets the thread's last error (errno, which .NET reads for SetLastError imports). */
void stub_set_last_error(DWORD error);
static inline BOOL stub_fail(DWORD error) { stub_set_last_error(error); return FALSE; }
static inline BOOL stub_ok(void) { stub_set_last_error(0); return TRUE; }

/* UTF-16 strings as Windows passes them. */
size_t stub_wlen(const WCHAR *s);
WCHAR *stub_wdup(const WCHAR *s);
int stub_wequal_nocase(const WCHAR *a, const WCHAR *b);
void stub_random(void *buffer, size_t length);
ULONGLONG stub_filetime_now(void); /* 100 ns units since 1601 */

/* kernel32.c: completion of an I/O request, seen by the device's port. */
typedef struct {
    ULONG_PTR Internal, InternalHigh;
    DWORD Offset, OffsetHigh;
    HANDLE hEvent;
} OVERLAPPED;
struct stub_port;
void stub_post_completion(struct stub_port *port, ULONG_PTR key, OVERLAPPED *ovl, DWORD bytes, DWORD error);
BOOL stub_event_set(HANDLE event);

/* flowdriver.c: the flow driver behind CreateFile("\\.\...") / DeviceIoControl. */
typedef struct flow_device {
    stub_object obj;
    int exclusive;
    struct stub_port *port;
    ULONG_PTR key;
    struct flow_request *pending;
} flow_device;
typedef struct flow_request {
    struct flow_request *next;
    flow_device *device;
    DWORD code;
    uint32_t sequence;
    BYTE *in;
    DWORD in_len;
    void *out;
    DWORD out_len;
    OVERLAPPED *ovl;
    DWORD bytes;
} flow_request;
flow_device *flowdrv_open(const char *name, DWORD share, DWORD flags, DWORD *error);
/* Runs the request (lock held): returns 0 with *bytes when done, ERROR_IO_PENDING when it waits,
   or an error code. */
DWORD flowdrv_ioctl(flow_request *request);
void flowdrv_close(flow_device *device);   /* lock held: cancels what is pending */
/* kernel32.c, lock held: the request is done; tells the device's port. */
void stub_io_complete(flow_request *request, DWORD bytes, DWORD error);

/* wireguard.c / iphlpapi.c: interfaces of the stand-in adapters and the routes through them. */
int wg_interface_index(uint64_t luid, uint32_t *index);
int wg_interface_luid(uint32_t index, uint64_t *luid);
void ip_interface_removed(uint64_t luid);

#endif
