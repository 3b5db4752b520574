/* Stand-in for advapi32.dll (see win32.targets): the Credential Manager, the service control
   manager, well-known SIDs and ACLs.
   Credentials are kept in a file so that they outlive the process: $WIN32_STUB_CREDENTIALS, else
   $HOME/.win32stub/credentials (else /tmp/win32stub-<uid>/credentials). One line per credential,
   its fields in hex; only local-machine persistence (CRED_PERSIST_LOCAL_MACHINE) is kept here. */
#define _GNU_SOURCE
#include "win32.h"
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

/* ---- Credential Manager ---- */

#define CRED_TYPE_MAXIMUM 7
#define CRED_PERSIST_LOCAL_MACHINE 2
#define CRED_MAX_CREDENTIAL_BLOB_SIZE (5 * 512)

typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct {
    DWORD Flags, Type;
    WCHAR *TargetName, *Comment;
    FILETIME LastWritten;
    DWORD CredentialBlobSize;
    BYTE *CredentialBlob;
    DWORD Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

/* A stored credential: the strings are UTF-16 as given, NULL when absent. */
typedef struct {
    DWORD type, persist, flags, blob_size;
    ULONGLONG written;
    WCHAR *target, *comment, *alias, *user;
    BYTE *blob;
} stored_cred;

typedef struct {
    stored_cred *items;
    size_t count;
} cred_store;

static void credential_path(char *path, size_t size)
{
    const char *given = getenv("WIN32_STUB_CREDENTIALS"), *home = getenv("HOME");
    char dir[4096];
    if (given && *given)
    {
        snprintf(path, size, "%s", given);
        return;
    }
    if (home && *home)
        snprintf(dir, sizeof dir, "%s/.win32stub", home);
    else
        snprintf(dir, sizeof dir, "/tmp/win32stub-%u", (unsigned)getuid());
    mkdir(dir, 0700);
    snprintf(path, size, "%s/credentials", dir);
}

static void write_hex(FILE *f, const void *data, size_t size)
{
    if (!data)
        fputc('-', f);
    for (size_t i = 0; data && i < size; i++)
        fprintf(f, "%02x", ((const BYTE *)data)[i]);
    if (data && size == 0)
        fputc('.', f);
    fputc(' ', f);
}

/* Decodes one field; a string field gets its terminating zero. */
static void *read_hex(char **cursor, size_t *size)
{
    char *field = strsep(cursor, " \n");
    if (!field || *field == '-')
        return *size = 0, NULL;
    size_t n = *field == '.' ? 0 : strlen(field) / 2;
    BYTE *data = calloc(1, n + 2);
    for (size_t i = 0; data && i < n; i++)
        sscanf(field + 2 * i, "%2hhx", &data[i]);
    *size = n;
    return data;
}

static void free_cred(stored_cred *c)
{
    free(c->target), free(c->comment), free(c->alias), free(c->user), free(c->blob);
}

static void load_store(FILE *f, cred_store *store)
{
    char *line = NULL;
    size_t capacity = 0, size;
    while (getline(&line, &capacity, f) > 0)
    {
        stored_cred c = { 0 };
        char *cursor = line;
        unsigned long long written;
        if (sscanf(line, "%u %u %u %llx", &c.type, &c.persist, &c.flags, &written) != 4)
            continue;
        c.written = written;
        for (int skip = 0; skip < 4; skip++)
            strsep(&cursor, " ");
        c.target = read_hex(&cursor, &size);
        c.comment = read_hex(&cursor, &size);
        c.alias = read_hex(&cursor, &size);
        c.user = read_hex(&cursor, &size);
        c.blob = read_hex(&cursor, &size);
        c.blob_size = (DWORD)size;
        stored_cred *items = c.target ? realloc(store->items, (store->count + 1) * sizeof c) : NULL;
        if (!items)
        {
            free_cred(&c);
            continue;
        }
        store->items = items;
        store->items[store->count++] = c;
    }
    free(line);
}

static void save_store(FILE *f, const cred_store *store)
{
    rewind(f);
    if (ftruncate(fileno(f), 0) != 0)
        return;
    for (size_t i = 0; i < store->count; i++)
    {
        const stored_cred *c = &store->items[i];
        fprintf(f, "%u %u %u %llx ", c->type, c->persist, c->flags, (unsigned long long)c->written);
        write_hex(f, c->target, stub_wlen(c->target) * 2);
        write_hex(f, c->comment, stub_wlen(c->comment) * 2);
        write_hex(f, c->alias, stub_wlen(c->alias) * 2);
        write_hex(f, c->user, stub_wlen(c->user) * 2);
        write_hex(f, c->blob, c->blob_size);
        fputc('\n', f);
    }
    fflush(f);
}

/* One call on the store: what it is given and what it finds. */
typedef struct {
    const CREDENTIALW *given;
    const WCHAR *target;
    DWORD type;
    CREDENTIALW *found;
} cred_call;

typedef DWORD (*cred_change)(cred_store *store, cred_call *call, int *changed);

/* Runs the change on the stored credentials under an exclusive lock of the file, and writes them
   back when it reports a change (returns its error). */
static DWORD with_store(cred_change change, cred_call *call)
{
    char path[4200];
    credential_path(path, sizeof path);
    int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
    FILE *f = fd < 0 ? NULL : fdopen(fd, "r+");
    if (!f)
        return fd >= 0 ? close(fd) : 0, ERROR_NOT_ENOUGH_MEMORY;
    flock(fd, LOCK_EX);
    cred_store store = { 0 };
    int changed = 0;
    load_store(f, &store);
    DWORD error = change(&store, call, &changed);
    if (changed)
        save_store(f, &store);
    for (size_t i = 0; i < store.count; i++)
        free_cred(&store.items[i]);
    free(store.items);
    fclose(f);
    return error;
}

static stored_cred *find_cred(cred_store *store, const WCHAR *target, DWORD type)
{
    for (size_t i = 0; i < store->count; i++)
        if (store->items[i].type == type && stub_wequal_nocase(store->items[i].target, target))
            return &store->items[i];
    return NULL;
}

static DWORD write_cred(cred_store *store, cred_call *call, int *changed)
{
    const CREDENTIALW *given = call->given;
    stored_cred *old = find_cred(store, given->TargetName, given->Type);
    stored_cred c = { given->Type, given->Persist, given->Flags, given->CredentialBlobSize, stub_filetime_now(),
                      stub_wdup(given->TargetName), stub_wdup(given->Comment), stub_wdup(given->TargetAlias),
                      stub_wdup(given->UserName), malloc(given->CredentialBlobSize + 1) };
    if (c.blob && given->CredentialBlobSize)
        memcpy(c.blob, given->CredentialBlob, given->CredentialBlobSize);
    stored_cred *items = old ? store->items : realloc(store->items, (store->count + 1) * sizeof c);
    if (!items || !c.target || !c.blob)
        return free_cred(&c), ERROR_NOT_ENOUGH_MEMORY;
    store->items = items;
    if (old)
        free_cred(old);
    *(old ? old : &store->items[store->count++]) = c;
    *changed = 1;
    return 0;
}

/* No write flag (CRED_PRESERVE_CREDENTIAL_BLOB) applies here. */
EXPORT BOOL CredWriteW(const CREDENTIALW *credential, DWORD flags)
{
    (void)flags;
    if (!credential || !stub_wlen(credential->TargetName) || credential->Type == 0 || credential->Type >= CRED_TYPE_MAXIMUM ||
        credential->Persist != CRED_PERSIST_LOCAL_MACHINE || credential->CredentialBlobSize > CRED_MAX_CREDENTIAL_BLOB_SIZE)
        return stub_fail(ERROR_INVALID_PARAMETER);
    cred_call call = { .given = credential };
    DWORD error = with_store(write_cred, &call);
    return error ? stub_fail(error) : stub_ok();
}

/* The credential as one block (structure, strings, blob), freed with CredFree. */
static DWORD read_cred(cred_store *store, cred_call *call, int *changed)
{
    (void)changed;
    stored_cred *c = find_cred(store, call->target, call->type);
    if (!c)
        return ERROR_NOT_FOUND;
    const WCHAR *strings[4] = { c->target, c->comment, c->alias, c->user };
    size_t size = sizeof(CREDENTIALW) + c->blob_size + 1;
    for (int i = 0; i < 4; i++)
        size += strings[i] ? (stub_wlen(strings[i]) + 1) * 2 : 0;
    CREDENTIALW *out = calloc(1, size);
    if (!out)
        return ERROR_NOT_ENOUGH_MEMORY;
    BYTE *next = (BYTE *)(out + 1);
    WCHAR *copies[4] = { 0 };
    for (int i = 0; i < 4; i++)
        if (strings[i])
        {
            size_t bytes = (stub_wlen(strings[i]) + 1) * 2;
            copies[i] = memcpy(next, strings[i], bytes);
            next += bytes;
        }
    *out = (CREDENTIALW){ c->flags, c->type, copies[0], copies[1], { (DWORD)c->written, (DWORD)(c->written >> 32) },
                          c->blob_size, c->blob_size ? memcpy(next, c->blob, c->blob_size) : NULL, c->persist, 0, NULL, copies[2], copies[3] };
    call->found = out;
    return 0;
}

static DWORD delete_cred(cred_store *store, cred_call *call, int *changed)
{
    stored_cred *c = find_cred(store, call->target, call->type);
    if (!c)
        return ERROR_NOT_FOUND;
    free_cred(c);
    *c = store->items[--store->count];
    *changed = 1;
    return 0;
}

/* CredReadW and CredDeleteW: the credential of that target and type. */
static BOOL by_target(cred_change change, const WCHAR *target, DWORD type, CREDENTIALW **found)
{
    if (!stub_wlen(target) || type == 0 || type >= CRED_TYPE_MAXIMUM)
        return stub_fail(ERROR_INVALID_PARAMETER);
    cred_call call = { .target = target, .type = type };
    DWORD error = with_store(change, &call);
    if (found)
        *found = call.found;
    return error ? stub_fail(error) : stub_ok();
}

EXPORT BOOL CredReadW(const WCHAR *target, DWORD type, DWORD flags, CREDENTIALW **credential)
{
    (void)flags;
    *credential = NULL;
    return by_target(read_cred, target, type, credential);
}

EXPORT BOOL CredDeleteW(const WCHAR *target, DWORD type, DWORD flags)
{
    (void)flags;
    return by_target(delete_cred, target, type, NULL);
}

EXPORT void CredFree(void *buffer)
{
    free(buffer);
}

/* ---- service control manager: no service is installed here ---- */

EXPORT HANDLE OpenSCManagerW(const WCHAR *machine, const WCHAR *database, DWORD access)
{
    (void)machine, (void)database, (void)access;
    stub_object *manager = calloc(1, sizeof *manager);
    if (!manager)
        return stub_fail(ERROR_NOT_ENOUGH_MEMORY), NULL;
    HANDLE handle = stub_register(manager, K_SCM);
    stub_ok();
    return handle;
}

EXPORT HANDLE OpenServiceW(HANDLE manager, const WCHAR *name, DWORD access)
{
    (void)name, (void)access;
    stub_lock();
    int known = stub_find(manager, K_SCM) != NULL;
    stub_unlock();
    return stub_fail(known ? ERROR_SERVICE_DOES_NOT_EXIST : ERROR_INVALID_HANDLE), NULL;
}

EXPORT BOOL CloseServiceHandle(HANDLE handle)
{
    stub_lock();
    stub_object *manager = stub_find(handle, K_SCM);
    if (manager)
        stub_unregister(manager);
    stub_unlock();
    return manager ? stub_ok() : stub_fail(ERROR_INVALID_HANDLE);
}

/* ---- SIDs and ACLs ---- */

typedef struct { BYTE revision, count, authority[6]; DWORD sub[]; } SID;

static const struct { BYTE type, authority, count; DWORD sub[2]; } well_known[] = {
    { 0, 0, 1, { 0 } },   { 1, 1, 1, { 0 } },   { 2, 2, 1, { 0 } },   { 3, 3, 1, { 0 } },   { 4, 3, 1, { 1 } },
    { 7, 5, 0, { 0 } },   { 9, 5, 1, { 2 } },   { 10, 5, 1, { 3 } },  { 11, 5, 1, { 4 } },  { 12, 5, 1, { 6 } },
    { 13, 5, 1, { 7 } },  { 16, 5, 1, { 10 } }, { 17, 5, 1, { 11 } }, { 22, 5, 1, { 18 } }, { 23, 5, 1, { 19 } },
    { 24, 5, 1, { 20 } }, { 25, 5, 1, { 32 } }, { 26, 5, 2, { 32, 544 } }, { 27, 5, 2, { 32, 545 } }, { 28, 5, 2, { 32, 546 } },
};

/* The SIDs of WELL_KNOWN_SID_TYPE that need no domain: S-1-0-0 (null), S-1-1-0 (everyone), ...,
   S-1-5-18 (local system), S-1-5-32-544 (administrators), ... */
EXPORT BOOL CreateWellKnownSid(DWORD type, const SID *domain, SID *sid, DWORD *size)
{
    (void)domain;
    for (size_t i = 0; i < sizeof well_known / sizeof *well_known; i++)
    {
        if (well_known[i].type != type)
            continue;
        DWORD needed = 8 + 4 * well_known[i].count;
        if (!sid || *size < needed)
            return *size = needed, stub_fail(ERROR_INSUFFICIENT_BUFFER);
        memset(sid, 0, needed);
        sid->revision = 1;
        sid->count = well_known[i].count;
        sid->authority[5] = well_known[i].authority;
        memcpy(sid->sub, well_known[i].sub, 4 * well_known[i].count);
        *size = needed;
        return stub_ok();
    }
    return stub_fail(ERROR_INVALID_PARAMETER);
}

typedef struct {
    void *multiple;
    DWORD multiple_operation, form, type;
    void *name;
} TRUSTEE;

typedef struct {
    DWORD permissions, mode, inheritance;
    TRUSTEE trustee;
} EXPLICIT_ACCESS;

typedef struct { BYTE revision, sbz1; WORD size, count, sbz2; } ACL;
typedef struct { BYTE type, flags; WORD size; DWORD mask; SID sid; } ACE;

#define GRANT_ACCESS 1
#define SET_ACCESS 2
#define DENY_ACCESS 3
#define REVOKE_ACCESS 4
#define TRUSTEE_IS_SID 0
#define ACCESS_DENIED_ACE_TYPE 1

static DWORD sid_size(const SID *sid) { return 8 + 4 * sid->count; }

static ACE *next_ace(ACE *ace) { return (ACE *)((BYTE *)ace + ace->size); }

static ACL *append_ace(ACL *acl, BYTE type, BYTE flags, DWORD mask, const SID *sid)
{
    WORD size = (WORD)(8 + sid_size(sid));
    ACL *grown = realloc(acl, acl->size + size);
    if (!grown)
        return free(acl), NULL;
    ACE *ace = (ACE *)((BYTE *)grown + grown->size);
    ace->type = type, ace->flags = flags, ace->size = size, ace->mask = mask;
    memcpy(&ace->sid, sid, sid_size(sid));
    grown->size += size;
    grown->count++;
    return grown;
}

/* A new ACL: the old one's entries (less those of a trustee set or revoked here), then the given
   ones, denials first as in a canonical ACL. Trustees must be given by SID. */
EXPORT DWORD SetEntriesInAcl(DWORD count, const EXPLICIT_ACCESS *entries, ACL *old, ACL **result)
{
    *result = NULL;
    for (DWORD i = 0; i < count; i++)
        if (entries[i].trustee.form != TRUSTEE_IS_SID || !entries[i].trustee.name)
            return ERROR_NONE_MAPPED;
    ACL *acl = calloc(1, sizeof *acl);
    if (!acl)
        return ERROR_NOT_ENOUGH_MEMORY;
    *acl = (ACL){ 2, 0, sizeof *acl, 0, 0 };
    for (int pass = 0; pass < 2; pass++)
    {
        ACE *ace = old ? (ACE *)(old + 1) : NULL;
        for (WORD i = 0; acl && old && i < old->count; i++, ace = next_ace(ace))
        {
            int dropped = 0;
            for (DWORD j = 0; j < count; j++)
                dropped |= (entries[j].mode == SET_ACCESS || entries[j].mode == REVOKE_ACCESS) &&
                           memcmp(&ace->sid, entries[j].trustee.name, sid_size(&ace->sid)) == 0;
            if (!dropped && (ace->type == ACCESS_DENIED_ACE_TYPE) == (pass == 0))
                acl = append_ace(acl, ace->type, ace->flags, ace->mask, &ace->sid);
        }
        for (DWORD j = 0; acl && j < count; j++)
            if (entries[j].mode != REVOKE_ACCESS && (entries[j].mode == DENY_ACCESS) == (pass == 0))
                acl = append_ace(acl, entries[j].mode == DENY_ACCESS, (BYTE)entries[j].inheritance, entries[j].permissions, entries[j].trustee.name);
    }
    *result = acl;
    return acl ? ERROR_SUCCESS : ERROR_NOT_ENOUGH_MEMORY;
}
