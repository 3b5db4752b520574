/* Stand-in for wireguard.dll, the C API of the WireGuard NT driver (see win32.targets; layouts of
   wireguard.h). Adapters live in this process: each keeps its configuration (private key, listen
   port, peers with their endpoints, keys and allowed IPs) and its state, and goes away when the
   handle that created it closes, with its routes and addresses (iphlpapi.c).
   No packet passes through a stand-in adapter, so its peers' counters and last handshake stay 0. */
#define _GNU_SOURCE
#include "win32.h"
#include <stdlib.h>
#include <string.h>

#define KEY_LENGTH 32
#define IF_TYPE_PROP_VIRTUAL 53ull
#define FIRST_INDEX 1000

#define INTERFACE_HAS_PRIVATE_KEY (1u << 1)
#define INTERFACE_HAS_LISTEN_PORT (1u << 2)
#define INTERFACE_REPLACE_PEERS (1u << 3)
#define PEER_HAS_PUBLIC_KEY (1u << 0)
#define PEER_HAS_PRESHARED_KEY (1u << 1)
#define PEER_HAS_PERSISTENT_KEEPALIVE (1u << 2)
#define PEER_HAS_ENDPOINT (1u << 3)
#define PEER_REPLACE_ALLOWED_IPS (1u << 5)
#define PEER_REMOVE (1u << 6)
#define PEER_UPDATE (1u << 7)

typedef struct { uint16_t family, port; uint32_t v4_or_flow; uint8_t v6[16]; uint32_t scope_id; } SOCKADDR_INET;

typedef struct __attribute__((aligned(8))) {
    DWORD Flags;
    WORD ListenPort;
    BYTE PrivateKey[KEY_LENGTH], PublicKey[KEY_LENGTH];
    DWORD PeersCount;
} WIREGUARD_INTERFACE;

typedef struct __attribute__((aligned(8))) {
    DWORD Flags, Reserved;
    BYTE PublicKey[KEY_LENGTH], PresharedKey[KEY_LENGTH];
    WORD PersistentKeepalive;
    SOCKADDR_INET Endpoint;
    ULONGLONG TxBytes, RxBytes, LastHandshake;
    DWORD AllowedIPsCount;
} WIREGUARD_PEER;

typedef struct __attribute__((aligned(8))) {
    BYTE Address[16];
    WORD AddressFamily;
    BYTE Cidr;
} WIREGUARD_ALLOWED_IP;

_Static_assert(sizeof(SOCKADDR_INET) == 28 && sizeof(WIREGUARD_INTERFACE) == 80 && sizeof(WIREGUARD_PEER) == 136 &&
               sizeof(WIREGUARD_ALLOWED_IP) == 24 && offsetof(WIREGUARD_PEER, Endpoint) == 76, "wireguard.h layouts");

typedef struct {
    WIREGUARD_PEER config; /* Flags say which of its fields are set */
    WIREGUARD_ALLOWED_IP *allowed;
} peer;

typedef struct adapter {
    struct adapter *next;
    WCHAR *name;
    uint64_t luid;
    uint32_t index;
    int up, refs;
    DWORD flags;
    WORD listen_port;
    BYTE private_key[KEY_LENGTH];
    peer *peers;
    DWORD peer_count;
} adapter;

typedef struct {
    stub_object obj;
    adapter *adapter;
    int creator;
} adapter_handle;

static adapter *adapters;
static uint32_t adapters_made;

/* ---- adapters ---- */

static adapter *find_adapter(const WCHAR *name)
{
    for (adapter *a = adapters; a; a = a->next)
        if (stub_wequal_nocase(a->name, name))
            return a;
    return NULL;
}

static HANDLE new_handle(adapter *a, int creator)
{
    adapter_handle *h = calloc(1, sizeof *h);
    if (!h)
        return stub_fail(ERROR_NOT_ENOUGH_MEMORY), NULL;
    h->adapter = a;
    h->creator = creator;
    a->refs++;
    stub_unlock();
    HANDLE handle = stub_register(&h->obj, K_ADAPTER);
    stub_lock();
    return handle;
}

EXPORT HANDLE WireGuardCreateAdapter(const WCHAR *name, const WCHAR *tunnel_type, const GUID *requested_guid)
{
    (void)tunnel_type, (void)requested_guid;
    if (!stub_wlen(name))
        return stub_fail(ERROR_INVALID_PARAMETER), NULL;
    stub_lock();
    adapter *a = find_adapter(name) ? NULL : calloc(1, sizeof *a);
    HANDLE handle = NULL;
    if (a && (a->name = stub_wdup(name)))
    {
        uint32_t n = ++adapters_made;
        a->luid = IF_TYPE_PROP_VIRTUAL << 48 | (uint64_t)n << 24;
        a->index = FIRST_INDEX + n;
        stub_random(&a->listen_port, sizeof a->listen_port);
        a->listen_port |= 0xC000; /* an ephemeral port until one is set */
        a->next = adapters;
        adapters = a;
        handle = new_handle(a, 1);
    }
    else
        free(a);
    stub_unlock();
    return handle ? (stub_ok(), handle) : (stub_fail(a ? ERROR_NOT_ENOUGH_MEMORY : ERROR_ALREADY_EXISTS), NULL);
}

EXPORT HANDLE WireGuardOpenAdapter(const WCHAR *name)
{
    stub_lock();
    adapter *a = find_adapter(name);
    HANDLE handle = a ? new_handle(a, 0) : NULL;
    stub_unlock();
    return handle ? (stub_ok(), handle) : (stub_fail(ERROR_FILE_NOT_FOUND), NULL);
}

static void release(adapter *a)
{
    if (--a->refs > 0)
        return;
    for (DWORD i = 0; i < a->peer_count; i++)
        free(a->peers[i].allowed);
    free(a->peers);
    free(a->name);
    free(a);
}

/* The handle that created the adapter removes it, as the driver does. */
EXPORT void WireGuardCloseAdapter(HANDLE handle)
{
    stub_lock();
    adapter_handle *h = (adapter_handle *)stub_find(handle, K_ADAPTER);
    adapter *a = h ? h->adapter : NULL;
    if (h && h->creator)
    {
        for (adapter **link = &adapters; *link; link = &(*link)->next)
            if (*link == a)
            {
                *link = a->next;
                break;
            }
        ip_interface_removed(a->luid);
    }
    if (h)
    {
        stub_unregister(&h->obj);
        release(a);
    }
    stub_unlock();
}

/* The adapter behind a handle, with the lock held; NULL (unlocked, error set) otherwise. */
static adapter *locked(HANDLE handle)
{
    stub_lock();
    adapter_handle *h = (adapter_handle *)stub_find(handle, K_ADAPTER);
    if (h && find_adapter(h->adapter->name) == h->adapter)
        return h->adapter;
    stub_unlock();
    stub_fail(h ? ERROR_FILE_NOT_FOUND : ERROR_INVALID_HANDLE);
    return NULL;
}

EXPORT void WireGuardGetAdapterLUID(HANDLE handle, uint64_t *luid)
{
    adapter *a = locked(handle);
    *luid = a ? a->luid : 0;
    if (a)
        stub_unlock();
}

EXPORT BOOL WireGuardSetAdapterState(HANDLE handle, int state)
{
    adapter *a = locked(handle);
    if (!a)
        return FALSE;
    a->up = state != 0;
    stub_unlock();
    return stub_ok();
}

EXPORT BOOL WireGuardGetAdapterState(HANDLE handle, int *state)
{
    adapter *a = locked(handle);
    if (!a)
        return FALSE;
    *state = a->up;
    stub_unlock();
    return stub_ok();
}

/* ---- configuration ---- */

static peer *find_peer(adapter *a, const BYTE key[KEY_LENGTH])
{
    for (DWORD i = 0; i < a->peer_count; i++)
        if (memcmp(a->peers[i].config.PublicKey, key, KEY_LENGTH) == 0)
            return &a->peers[i];
    return NULL;
}

static void remove_peer(adapter *a, peer *p)
{
    free(p->allowed);
    memmove(p, p + 1, (size_t)(a->peers + a->peer_count - (p + 1)) * sizeof *p);
    a->peer_count--;
}

/* Applies one WIREGUARD_PEER and its allowed IPs. */
static DWORD apply_peer(adapter *a, const WIREGUARD_PEER *given, const WIREGUARD_ALLOWED_IP *allowed)
{
    peer *p = find_peer(a, given->PublicKey);
    if (given->Flags & PEER_REMOVE)
        return p ? (remove_peer(a, p), 0) : 0;
    if (!p && (given->Flags & PEER_UPDATE))
        return 0;
    if (!p)
    {
        peer *grown = realloc(a->peers, (a->peer_count + 1) * sizeof *grown);
        if (!grown)
            return ERROR_NOT_ENOUGH_MEMORY;
        a->peers = grown;
        p = memset(&a->peers[a->peer_count++], 0, sizeof *p);
        memcpy(p->config.PublicKey, given->PublicKey, KEY_LENGTH);
    }
    p->config.Flags |= given->Flags & (PEER_HAS_PUBLIC_KEY | PEER_HAS_PRESHARED_KEY | PEER_HAS_PERSISTENT_KEEPALIVE | PEER_HAS_ENDPOINT);
    if (given->Flags & PEER_HAS_PRESHARED_KEY)
        memcpy(p->config.PresharedKey, given->PresharedKey, KEY_LENGTH);
    if (given->Flags & PEER_HAS_PERSISTENT_KEEPALIVE)
        p->config.PersistentKeepalive = given->PersistentKeepalive;
    if (given->Flags & PEER_HAS_ENDPOINT)
        p->config.Endpoint = given->Endpoint;
    DWORD kept = (given->Flags & PEER_REPLACE_ALLOWED_IPS) ? 0 : p->config.AllowedIPsCount;
    WIREGUARD_ALLOWED_IP *list = realloc(p->allowed, (kept + given->AllowedIPsCount + 1) * sizeof *list);
    if (!list)
        return ERROR_NOT_ENOUGH_MEMORY;
    memcpy(list + kept, allowed, given->AllowedIPsCount * sizeof *list);
    p->allowed = list;
    p->config.AllowedIPsCount = kept + given->AllowedIPsCount;
    return 0;
}

/* Walks the blob: WIREGUARD_INTERFACE, then each peer followed by its allowed IPs. With no adapter
   it only checks that everything lies within the blob. */
static DWORD walk(adapter *a, const BYTE *config, DWORD bytes)
{
    if (!config || bytes < sizeof(WIREGUARD_INTERFACE))
        return ERROR_INVALID_PARAMETER;
    const WIREGUARD_INTERFACE *iface = (const WIREGUARD_INTERFACE *)config;
    if (a && (iface->Flags & INTERFACE_HAS_PRIVATE_KEY))
        memcpy(a->private_key, iface->PrivateKey, KEY_LENGTH), a->flags |= INTERFACE_HAS_PRIVATE_KEY;
    if (a && (iface->Flags & INTERFACE_HAS_LISTEN_PORT) && iface->ListenPort)
        a->listen_port = iface->ListenPort;
    while (a && (iface->Flags & INTERFACE_REPLACE_PEERS) && a->peer_count)
        remove_peer(a, &a->peers[a->peer_count - 1]);
    size_t at = sizeof *iface;
    for (DWORD i = 0; i < iface->PeersCount; i++)
    {
        const WIREGUARD_PEER *given = (const WIREGUARD_PEER *)(config + at);
        if (bytes - at < sizeof *given || (bytes - at - sizeof *given) / sizeof(WIREGUARD_ALLOWED_IP) < given->AllowedIPsCount ||
            !(given->Flags & PEER_HAS_PUBLIC_KEY))
            return ERROR_INVALID_PARAMETER;
        DWORD error = a ? apply_peer(a, given, (const WIREGUARD_ALLOWED_IP *)(given + 1)) : 0;
        if (error)
            return error;
        at += sizeof *given + given->AllowedIPsCount * sizeof(WIREGUARD_ALLOWED_IP);
    }
    return 0;
}

EXPORT BOOL WireGuardSetConfiguration(HANDLE handle, const BYTE *config, DWORD bytes)
{
    adapter *a = locked(handle);
    if (!a)
        return FALSE;
    DWORD error = walk(NULL, config, bytes);
    error = error ? error : walk(a, config, bytes);
    stub_unlock();
    return error ? stub_fail(error) : stub_ok();
}

/* Fills the blob as SetConfiguration takes it; ERROR_MORE_DATA and the size needed when it does not fit. */
EXPORT BOOL WireGuardGetConfiguration(HANDLE handle, BYTE *config, DWORD *bytes)
{
    adapter *a = locked(handle);
    if (!a)
        return FALSE;
    size_t needed = sizeof(WIREGUARD_INTERFACE);
    for (DWORD i = 0; i < a->peer_count; i++)
        needed += sizeof(WIREGUARD_PEER) + a->peers[i].config.AllowedIPsCount * sizeof(WIREGUARD_ALLOWED_IP);
    if (!config || *bytes < needed)
    {
        *bytes = (DWORD)needed;
        stub_unlock();
        return stub_fail(ERROR_MORE_DATA);
    }
    WIREGUARD_INTERFACE *iface = memset(config, 0, needed);
    iface->Flags = a->flags | INTERFACE_HAS_LISTEN_PORT;
    iface->ListenPort = a->listen_port;
    memcpy(iface->PrivateKey, a->private_key, KEY_LENGTH);
    iface->PeersCount = a->peer_count;
    BYTE *next = config + sizeof *iface;
    for (DWORD i = 0; i < a->peer_count; i++)
    {
        const peer *p = &a->peers[i];
        memcpy(next, &p->config, sizeof p->config);
        memcpy(next + sizeof p->config, p->allowed, p->config.AllowedIPsCount * sizeof(WIREGUARD_ALLOWED_IP));
        next += sizeof p->config + p->config.AllowedIPsCount * sizeof(WIREGUARD_ALLOWED_IP);
    }
    *bytes = (DWORD)needed;
    stub_unlock();
    return stub_ok();
}

/* ---- for iphlpapi.c (lock held) ---- */

int wg_interface_index(uint64_t luid, uint32_t *index)
{
    for (adapter *a = adapters; a; a = a->next)
        if (a->luid == luid)
            return *index = a->index, 1;
    return 0;
}

int wg_interface_luid(uint32_t index, uint64_t *luid)
{
    for (adapter *a = adapters; a; a = a->next)
        if (a->index == index)
            return *luid = a->luid, 1;
    return 0;
}
