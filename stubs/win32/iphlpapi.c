/* Stand-in for iphlpapi.dll (see win32.targets; layouts of netioapi.h): the IP forwarding table and
   unicast addresses. The table is this machine's (/proc/net/route, /proc/net/ipv6_route, read at
   each call) as the calls here have changed it: routes created here are kept and listed with it,
   system routes deleted here are left out until created again. Nothing is written to the kernel.
   Interfaces are this machine's (LUID: type and ifindex) and the stand-in WireGuard adapters. */
#define _GNU_SOURCE
#include "win32.h"
#include <net/if.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define AF_UNSPEC_W 0
#define AF_INET_W 2
#define AF_INET6_W 23
#define IF_TYPE_ETHERNET_CSMACD 6ull
#define IF_TYPE_SOFTWARE_LOOPBACK 24ull
#define MIB_IPPROTO_LOCAL 2
#define MIB_IPPROTO_NETMGMT 3
#define IP_ORIGIN_UNCHANGED 16
#define RTF_UP 0x1
#define RTF_REJECT 0x200

typedef struct { uint16_t family, port; uint32_t v4_or_flow; uint8_t v6[16]; uint32_t scope_id; } SOCKADDR_INET;
typedef struct { SOCKADDR_INET Prefix; uint8_t PrefixLength; } IP_ADDRESS_PREFIX;

typedef struct {
    uint64_t InterfaceLuid;
    uint32_t InterfaceIndex;
    IP_ADDRESS_PREFIX DestinationPrefix;
    SOCKADDR_INET NextHop;
    uint8_t SitePrefixLength;
    uint32_t ValidLifetime, PreferredLifetime, Metric;
    int32_t Protocol;
    uint8_t Loopback, AutoconfigureAddress, Publish, Immortal;
    uint32_t Age;
    int32_t Origin;
} MIB_IPFORWARD_ROW2;

typedef struct {
    SOCKADDR_INET Address;
    uint64_t InterfaceLuid;
    uint32_t InterfaceIndex;
    int32_t PrefixOrigin, SuffixOrigin;
    uint32_t ValidLifetime, PreferredLifetime;
    uint8_t OnLinkPrefixLength, SkipAsSource;
    int32_t DadState;
    uint32_t ScopeId;
    int64_t CreationTimeStamp;
} MIB_UNICASTIPADDRESS_ROW;

_Static_assert(sizeof(IP_ADDRESS_PREFIX) == 32 && sizeof(MIB_IPFORWARD_ROW2) == 104 && sizeof(MIB_UNICASTIPADDRESS_ROW) == 80 &&
               offsetof(MIB_IPFORWARD_ROW2, Metric) == 84, "netioapi.h layouts");

typedef struct { MIB_IPFORWARD_ROW2 *rows; size_t count; } route_list;

static route_list created, deleted;
static MIB_UNICASTIPADDRESS_ROW *addresses;
static size_t address_count;

/* ---- interfaces ---- */

static uint64_t system_luid(uint32_t index, const char *name)
{
    uint64_t type = strcmp(name, "lo") == 0 ? IF_TYPE_SOFTWARE_LOOPBACK : IF_TYPE_ETHERNET_CSMACD;
    return type << 48 | (uint64_t)(index & 0xFFFFFF) << 24;
}

/* Fills the index from the LUID, or the LUID from the index (lock held); 0 if no such interface. */
static int resolve_interface(uint64_t *luid, uint32_t *index)
{
    char name[IF_NAMESIZE];
    if (*luid)
    {
        uint32_t system_index = (uint32_t)(*luid >> 24) & 0xFFFFFF;
        if (wg_interface_index(*luid, index))
            return 1;
        if (!if_indextoname(system_index, name) || system_luid(system_index, name) != *luid)
            return 0;
        return *index = system_index, 1;
    }
    if (*index && wg_interface_luid(*index, luid))
        return 1;
    if (!*index || !if_indextoname(*index, name))
        return 0;
    return *luid = system_luid(*index, name), 1;
}

/* ---- the table ---- */

static size_t address_length(uint16_t family) { return family == AF_INET6_W ? 16 : 4; }
static const void *address_of(const SOCKADDR_INET *a) { return a->family == AF_INET6_W ? (const void *)a->v6 : (const void *)&a->v4_or_flow; }

/* The next hop's address bytes; zero for an on-link route (no next hop family). */
static void next_hop(const MIB_IPFORWARD_ROW2 *row, uint8_t hop[16])
{
    memset(hop, 0, 16);
    if (row->NextHop.family)
        memcpy(hop, address_of(&row->NextHop), address_length(row->NextHop.family));
}

/* Routes are told apart by destination, interface and next hop, as on Windows. */
static int same_route(const MIB_IPFORWARD_ROW2 *a, const MIB_IPFORWARD_ROW2 *b)
{
    const IP_ADDRESS_PREFIX *x = &a->DestinationPrefix, *y = &b->DestinationPrefix;
    uint8_t hop_a[16], hop_b[16];
    next_hop(a, hop_a);
    next_hop(b, hop_b);
    return x->Prefix.family == y->Prefix.family && x->PrefixLength == y->PrefixLength && a->InterfaceIndex == b->InterfaceIndex &&
           memcmp(address_of(&x->Prefix), address_of(&y->Prefix), address_length(x->Prefix.family)) == 0 &&
           memcmp(hop_a, hop_b, 16) == 0;
}

static MIB_IPFORWARD_ROW2 *find_route(route_list *list, const MIB_IPFORWARD_ROW2 *row)
{
    for (size_t i = 0; i < list->count; i++)
        if (same_route(&list->rows[i], row))
            return &list->rows[i];
    return NULL;
}

static int add_route(route_list *list, const MIB_IPFORWARD_ROW2 *row)
{
    MIB_IPFORWARD_ROW2 *rows = realloc(list->rows, (list->count + 1) * sizeof *rows);
    if (!rows)
        return 0;
    list->rows = rows;
    list->rows[list->count++] = *row;
    return 1;
}

static void drop_route(route_list *list, MIB_IPFORWARD_ROW2 *row)
{
    *row = list->rows[--list->count];
}

EXPORT void InitializeIpForwardEntry(MIB_IPFORWARD_ROW2 *row)
{
    memset(row, 0, sizeof *row);
    row->ValidLifetime = row->PreferredLifetime = INFINITE;
    row->Loopback = row->AutoconfigureAddress = row->Publish = row->Immortal = 1;
    row->SitePrefixLength = 0xFF;
    row->Metric = INFINITE;
    row->Protocol = -1;
}

static void system_row(MIB_IPFORWARD_ROW2 *row, const char *name, uint16_t family, uint32_t metric)
{
    InitializeIpForwardEntry(row);
    row->InterfaceIndex = if_nametoindex(name);
    row->InterfaceLuid = system_luid(row->InterfaceIndex, name);
    row->DestinationPrefix.Prefix.family = row->NextHop.family = family;
    row->SitePrefixLength = 0;
    row->Metric = metric;
    row->Protocol = MIB_IPPROTO_LOCAL;
    row->Publish = row->Immortal = 0;
}

static void read_ipv4(route_list *list)
{
    FILE *f = fopen("/proc/net/route", "r");
    char line[512], name[IF_NAMESIZE + 1];
    unsigned destination, gateway, flags, metric, mask;
    while (f && fgets(line, sizeof line, f))
    {
        if (sscanf(line, "%16s %x %x %x %*d %*d %u %x", name, &destination, &gateway, &flags, &metric, &mask) != 6 || !(flags & RTF_UP))
            continue;
        MIB_IPFORWARD_ROW2 row;
        system_row(&row, name, AF_INET_W, metric);
        row.DestinationPrefix.Prefix.v4_or_flow = destination; /* already in network byte order */
        row.DestinationPrefix.PrefixLength = (uint8_t)__builtin_popcount(mask);
        row.NextHop.v4_or_flow = gateway;
        add_route(list, &row);
    }
    if (f)
        fclose(f);
}

static void hex_bytes(const char *hex, uint8_t *out, size_t count)
{
    for (size_t i = 0; i < count; i++)
        sscanf(hex + 2 * i, "%2hhx", &out[i]);
}

static void read_ipv6(route_list *list)
{
    FILE *f = fopen("/proc/net/ipv6_route", "r");
    char line[512], destination[33], hop[33], name[IF_NAMESIZE + 1];
    unsigned length, metric, flags;
    while (f && fgets(line, sizeof line, f))
    {
        if (sscanf(line, "%32s %x %*s %*s %32s %x %*s %*s %x %16s", destination, &length, hop, &metric, &flags, name) != 6 ||
            !(flags & RTF_UP) || (flags & RTF_REJECT))
            continue;
        MIB_IPFORWARD_ROW2 row;
        system_row(&row, name, AF_INET6_W, metric);
        hex_bytes(destination, row.DestinationPrefix.Prefix.v6, 16);
        row.DestinationPrefix.PrefixLength = (uint8_t)length;
        hex_bytes(hop, row.NextHop.v6, 16);
        add_route(list, &row);
    }
    if (f)
        fclose(f);
}

/* The table of one family (AF_UNSPEC: both), lock held. */
static route_list current_table(uint16_t family)
{
    route_list table = { 0 };
    if (family != AF_INET6_W)
        read_ipv4(&table);
    if (family != AF_INET_W)
        read_ipv6(&table);
    for (size_t i = table.count; i-- > 0;)
        if (find_route(&deleted, &table.rows[i]))
            drop_route(&table, &table.rows[i]);
    for (size_t i = 0; i < created.count; i++)
        if (family == AF_UNSPEC_W || created.rows[i].DestinationPrefix.Prefix.family == family)
            add_route(&table, &created.rows[i]);
    return table;
}

/* MIB_IPFORWARD_TABLE2: the count, then the rows from offset 8; freed with FreeMibTable. */
EXPORT DWORD GetIpForwardTable2(uint16_t family, void **table)
{
    *table = NULL;
    if (family != AF_UNSPEC_W && family != AF_INET_W && family != AF_INET6_W)
        return ERROR_INVALID_PARAMETER;
    stub_lock();
    route_list rows = current_table(family);
    stub_unlock();
    uint8_t *block = rows.count ? malloc(8 + rows.count * sizeof(MIB_IPFORWARD_ROW2)) : NULL;
    if (block)
    {
        *(uint32_t *)block = (uint32_t)rows.count;
        memcpy(block + 8, rows.rows, rows.count * sizeof(MIB_IPFORWARD_ROW2));
        *table = block;
    }
    free(rows.rows);
    return block ? ERROR_SUCCESS : rows.count ? ERROR_NOT_ENOUGH_MEMORY : ERROR_NOT_FOUND;
}

EXPORT void FreeMibTable(void *memory)
{
    free(memory);
}

/* The row as the table would hold it (interface resolved), or an error (lock held). */
static DWORD checked_row(const MIB_IPFORWARD_ROW2 *given, MIB_IPFORWARD_ROW2 *row)
{
    *row = *given;
    uint16_t family = row->DestinationPrefix.Prefix.family;
    if ((family != AF_INET_W && family != AF_INET6_W) || row->DestinationPrefix.PrefixLength > address_length(family) * 8)
        return ERROR_INVALID_PARAMETER;
    if (!row->InterfaceLuid && !row->InterfaceIndex)
        return ERROR_INVALID_PARAMETER;
    return resolve_interface(&row->InterfaceLuid, &row->InterfaceIndex) ? 0 : ERROR_NOT_FOUND;
}

EXPORT DWORD CreateIpForwardEntry2(const MIB_IPFORWARD_ROW2 *given)
{
    MIB_IPFORWARD_ROW2 row;
    stub_lock();
    DWORD error = checked_row(given, &row);
    MIB_IPFORWARD_ROW2 *hidden = error ? NULL : find_route(&deleted, &row);
    route_list table = error || hidden ? (route_list){ 0 } : current_table(row.DestinationPrefix.Prefix.family);
    if (hidden)
        drop_route(&deleted, hidden);
    else if (!error && find_route(&table, &row))
        error = ERROR_OBJECT_ALREADY_EXISTS;
    else if (!error)
    {
        row.SitePrefixLength = row.SitePrefixLength == 0xFF ? 0 : row.SitePrefixLength;
        row.Protocol = row.Protocol < 0 ? MIB_IPPROTO_NETMGMT : row.Protocol;
        row.Metric = row.Metric == INFINITE ? 0 : row.Metric;
        error = add_route(&created, &row) ? 0 : ERROR_NOT_ENOUGH_MEMORY;
    }
    stub_unlock();
    free(table.rows);
    return error;
}

EXPORT DWORD DeleteIpForwardEntry2(const MIB_IPFORWARD_ROW2 *given)
{
    MIB_IPFORWARD_ROW2 row;
    stub_lock();
    DWORD error = checked_row(given, &row);
    MIB_IPFORWARD_ROW2 *mine = error ? NULL : find_route(&created, &row);
    route_list table = error || mine ? (route_list){ 0 } : current_table(row.DestinationPrefix.Prefix.family);
    MIB_IPFORWARD_ROW2 *system = table.count ? find_route(&table, &row) : NULL;
    if (mine)
        drop_route(&created, mine);
    else if (system)
        error = add_route(&deleted, system) ? 0 : ERROR_NOT_ENOUGH_MEMORY;
    else if (!error)
        error = ERROR_NOT_FOUND;
    stub_unlock();
    free(table.rows);
    return error;
}

/* ---- addresses and interfaces ---- */

EXPORT void InitializeUnicastIpAddressEntry(MIB_UNICASTIPADDRESS_ROW *row)
{
    memset(row, 0, sizeof *row);
    row->PrefixOrigin = row->SuffixOrigin = IP_ORIGIN_UNCHANGED;
    row->OnLinkPrefixLength = 0xFF;
    row->ValidLifetime = row->PreferredLifetime = INFINITE;
}

EXPORT DWORD CreateUnicastIpAddressEntry(const MIB_UNICASTIPADDRESS_ROW *given)
{
    MIB_UNICASTIPADDRESS_ROW row = *given;
    uint16_t family = row.Address.family;
    if (family != AF_INET_W && family != AF_INET6_W)
        return ERROR_INVALID_PARAMETER;
    stub_lock();
    DWORD error = resolve_interface(&row.InterfaceLuid, &row.InterfaceIndex) ? 0 : ERROR_NOT_FOUND;
    for (size_t i = 0; !error && i < address_count; i++)
        if (addresses[i].InterfaceLuid == row.InterfaceLuid && addresses[i].Address.family == family &&
            memcmp(address_of(&addresses[i].Address), address_of(&row.Address), address_length(family)) == 0)
            error = ERROR_OBJECT_ALREADY_EXISTS;
    MIB_UNICASTIPADDRESS_ROW *grown = error ? NULL : realloc(addresses, (address_count + 1) * sizeof *grown);
    if (grown)
    {
        row.CreationTimeStamp = (int64_t)stub_filetime_now();
        addresses = grown;
        addresses[address_count++] = row;
    }
    stub_unlock();
    return error ? error : grown ? ERROR_SUCCESS : ERROR_NOT_ENOUGH_MEMORY;
}

EXPORT DWORD ConvertInterfaceLuidToIndex(const uint64_t *luid, uint32_t *index)
{
    if (!luid || !index)
        return ERROR_INVALID_PARAMETER;
    uint64_t given = *luid;
    uint32_t found = 0;
    stub_lock();
    int known = given && resolve_interface(&given, &found);
    stub_unlock();
    *index = known ? found : 0;
    return known ? ERROR_SUCCESS : ERROR_FILE_NOT_FOUND;
}

/* An interface that goes away takes its routes and addresses with it (lock held). */
void ip_interface_removed(uint64_t luid)
{
    for (size_t i = created.count; i-- > 0;)
        if (created.rows[i].InterfaceLuid == luid)
            drop_route(&created, &created.rows[i]);
    for (size_t i = address_count; i-- > 0;)
        if (addresses[i].InterfaceLuid == luid)
            addresses[i] = addresses[--address_count];
}
