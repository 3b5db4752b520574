/* Stand-in for fwpuclnt.dll, the management API of the Windows Filtering Platform (see
   win32.targets; layouts of fwpmtypes.h/fwptypes.h). The engine lives in this process and keeps
   providers, sublayers, callouts, provider contexts and filters by key (filters, callouts and
   provider contexts also by id), with the engine's rules: a key is unique, a filter needs its
   sublayer, provider context, provider and callout, an object still referenced cannot be deleted,
   changes made inside a transaction are undone by its abort, and what a dynamic session added goes
   when that session closes. What the Get functions return is one allocation, freed with
   FwpmFreeMemory0. */
#include "win32.h"
#include <stdlib.h>
#include <string.h>

#define FWP_E_CALLOUT_NOT_FOUND 0x80320001u
#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_PROVIDER_NOT_FOUND 0x80320005u
#define FWP_E_PROVIDER_CONTEXT_NOT_FOUND 0x80320006u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_E_IN_USE 0x8032000Au
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define FWP_E_TXN_IN_PROGRESS 0x8032000Eu
#define ERROR_NOT_SUPPORTED 50

#define FWPM_SESSION_FLAG_DYNAMIC 0x1u
#define FWPM_FILTER_FLAG_HAS_PROVIDER_CONTEXT 0x4u
#define FWP_ACTION_FLAG_CALLOUT 0x4000u
#define FWPM_GENERAL_CONTEXT 8u

enum { FWP_UINT64 = 4, FWP_V4_ADDR_MASK = 0x100, FWP_RANGE_TYPE = 0x102 };

typedef struct { WCHAR *name, *description; } FWPM_DISPLAY_DATA0;
typedef struct { uint32_t size; uint8_t *data; } FWP_BYTE_BLOB;
typedef struct { uint32_t type; union { uint8_t uint8; uint16_t uint16; uint32_t uint32; void *pointer; } value; } FWP_VALUE0;
typedef struct { FWP_VALUE0 low, high; } FWP_RANGE0;
typedef struct { GUID fieldKey; uint32_t matchType; FWP_VALUE0 conditionValue; } FWPM_FILTER_CONDITION0;
typedef struct { uint32_t type; GUID calloutKey; } FWPM_ACTION0;

typedef struct {
    GUID filterKey;
    FWPM_DISPLAY_DATA0 displayData;
    uint32_t flags;
    GUID *providerKey;
    FWP_BYTE_BLOB providerData;
    GUID layerKey, subLayerKey;
    FWP_VALUE0 weight;
    uint32_t numFilterConditions;
    FWPM_FILTER_CONDITION0 *filterCondition;
    FWPM_ACTION0 action;
    union { uint64_t rawContext; GUID providerContextKey; } context;
    GUID *reserved;
    uint64_t filterId;
    FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;

typedef struct { GUID subLayerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey; FWP_BYTE_BLOB providerData; uint16_t weight; } FWPM_SUBLAYER0;
typedef struct { GUID providerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; FWP_BYTE_BLOB providerData; WCHAR *serviceName; } FWPM_PROVIDER0;
typedef struct { GUID calloutKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey; FWP_BYTE_BLOB providerData; GUID applicableLayer; uint32_t calloutId; } FWPM_CALLOUT0;
typedef struct { GUID providerContextKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey; FWP_BYTE_BLOB providerData; uint32_t type; FWP_BYTE_BLOB *dataBuffer; uint64_t providerContextId; } FWPM_PROVIDER_CONTEXT0;
typedef struct { GUID sessionKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; } FWPM_SESSION0_HEAD;

_Static_assert(sizeof(FWPM_FILTER0) == 200 && offsetof(FWPM_FILTER0, context) == 152 && offsetof(FWPM_FILTER0, filterId) == 176 &&
               sizeof(FWPM_SUBLAYER0) == 72 && sizeof(FWPM_PROVIDER0) == 64 && sizeof(FWPM_CALLOUT0) == 88 &&
               sizeof(FWPM_PROVIDER_CONTEXT0) == 88 && sizeof(FWPM_FILTER_CONDITION0) == 40, "fwpmtypes.h layouts");

int UuidCreate(GUID *uuid);

/* ---- one allocation made of linked blocks: the structure first, then what it points to ---- */

typedef struct block { struct block *next; uint64_t align; } block;

static void *arena_new(size_t size)
{
    block *b = calloc(1, sizeof *b + size);
    return b ? b + 1 : NULL;
}

static void *arena_add(void *root, const void *source, size_t size)
{
    block *head = (block *)root - 1, *b = source && size ? calloc(1, sizeof *b + size) : NULL;
    if (!b)
        return NULL;
    b->next = head->next;
    head->next = b;
    return memcpy(b + 1, source, size);
}

static void arena_free(void *root)
{
    for (block *b = root ? (block *)root - 1 : NULL, *next; b; b = next)
        next = b->next, free(b);
}

static WCHAR *copy_text(void *root, const WCHAR *text) { return text ? arena_add(root, text, (stub_wlen(text) + 1) * 2) : NULL; }
static GUID *copy_guid(void *root, const GUID *guid) { return arena_add(root, guid, sizeof *guid); }

static void copy_display(void *root, FWPM_DISPLAY_DATA0 *display)
{
    display->name = copy_text(root, display->name);
    display->description = copy_text(root, display->description);
}

static void copy_blob(void *root, FWP_BYTE_BLOB *blob)
{
    blob->data = arena_add(root, blob->data, blob->size);
}

/* The value with what its union points to copied along, for the types the service gives: UINT8
   to UINT64, V4_ADDR_MASK and RANGE. */
static void copy_value(void *root, FWP_VALUE0 *value)
{
    void *p = value->value.pointer;
    if (value->type == FWP_UINT64 || value->type == FWP_V4_ADDR_MASK)
        value->value.pointer = arena_add(root, p, 8);
    else if (value->type == FWP_RANGE_TYPE)
    {
        FWP_RANGE0 *range = value->value.pointer = arena_add(root, p, sizeof(FWP_RANGE0));
        if (range)
            copy_value(root, &range->low), copy_value(root, &range->high);
    }
}

enum { O_PROVIDER, O_SUBLAYER, O_CALLOUT, O_CONTEXT, O_FILTER };
static const size_t object_size[] = { sizeof(FWPM_PROVIDER0), sizeof(FWPM_SUBLAYER0), sizeof(FWPM_CALLOUT0),
                                      sizeof(FWPM_PROVIDER_CONTEXT0), sizeof(FWPM_FILTER0) };

/* A copy of one object in a single allocation; every structure starts with its key and display
   data, and those with a provider key and provider data keep them at the same places. */
static void *copy_object(int type, const void *source)
{
    void *root = arena_new(object_size[type]);
    if (!root)
        return NULL;
    memcpy(root, source, object_size[type]);
    copy_display(root, (FWPM_DISPLAY_DATA0 *)((GUID *)root + 1));
    if (type == O_PROVIDER)
    {
        FWPM_PROVIDER0 *provider = root;
        copy_blob(root, &provider->providerData);
        provider->serviceName = copy_text(root, provider->serviceName);
        return root;
    }
    FWPM_SUBLAYER0 *common = root; /* providerKey and providerData sit alike in the four others */
    common->providerKey = copy_guid(root, common->providerKey);
    copy_blob(root, &common->providerData);
    if (type == O_CONTEXT)
    {
        FWPM_PROVIDER_CONTEXT0 *context = root;
        if ((context->dataBuffer = arena_add(root, context->dataBuffer, sizeof(FWP_BYTE_BLOB))))
            copy_blob(root, context->dataBuffer);
    }
    if (type == O_FILTER)
    {
        FWPM_FILTER0 *filter = root;
        copy_value(root, &filter->weight);
        filter->filterCondition = arena_add(root, filter->filterCondition, filter->numFilterConditions * sizeof(FWPM_FILTER_CONDITION0));
        for (uint32_t i = 0; filter->filterCondition && i < filter->numFilterConditions; i++)
            copy_value(root, &filter->filterCondition[i].conditionValue);
        filter->reserved = NULL;
    }
    return root;
}

/* ---- the engine ---- */

typedef struct engine {
    stub_object obj;
    int dynamic, in_transaction;
} engine;

typedef struct wfp_object {
    struct wfp_object *next;
    int type;
    void *data;
    engine *owner, *added_by, *deleted_by; /* dynamic session; open transactions */
} wfp_object;

static wfp_object *store;
static uint64_t next_filter_id = 0x10000, next_context_id = 1;
static uint32_t next_callout_id = 0x100;

static const GUID *key_of(const wfp_object *o) { return (const GUID *)o->data; }
static int is_zero(const GUID *g) { static const GUID zero; return memcmp(g, &zero, sizeof zero) == 0; }
static int same(const GUID *a, const GUID *b) { return a && b && memcmp(a, b, sizeof *a) == 0; }

static wfp_object *by_key(int type, const GUID *key)
{
    for (wfp_object *o = store; o; o = o->next)
        if (o->type == type && !o->deleted_by && same(key_of(o), key))
            return o;
    return NULL;
}

static uint64_t id_of(const wfp_object *o)
{
    return o->type == O_FILTER ? ((FWPM_FILTER0 *)o->data)->filterId
         : o->type == O_CONTEXT ? ((FWPM_PROVIDER_CONTEXT0 *)o->data)->providerContextId
         : o->type == O_CALLOUT ? ((FWPM_CALLOUT0 *)o->data)->calloutId : 0;
}

static wfp_object *by_id(int type, uint64_t id)
{
    for (wfp_object *o = store; o; o = o->next)
        if (o->type == type && !o->deleted_by && id_of(o) == id)
            return o;
    return NULL;
}

/* Does `user` refer to `used`? */
static int refers(const wfp_object *user, const wfp_object *used)
{
    const GUID *key = key_of(used);
    if (used->type == O_PROVIDER)
        return user->type != O_PROVIDER && same(((FWPM_SUBLAYER0 *)user->data)->providerKey, key);
    if (user->type != O_FILTER)
        return 0;
    const FWPM_FILTER0 *f = user->data;
    return (used->type == O_SUBLAYER && same(&f->subLayerKey, key)) ||
           (used->type == O_CONTEXT && (f->flags & FWPM_FILTER_FLAG_HAS_PROVIDER_CONTEXT) && same(&f->context.providerContextKey, key)) ||
           (used->type == O_CALLOUT && (f->action.type & FWP_ACTION_FLAG_CALLOUT) && same(&f->action.calloutKey, key));
}

/* FWP_E_*_NOT_FOUND for the first object the new one refers to that does not exist. */
static DWORD missing_reference(int type, const void *data)
{
    const GUID *provider = type == O_PROVIDER ? NULL : ((const FWPM_SUBLAYER0 *)data)->providerKey;
    if (provider && !by_key(O_PROVIDER, provider))
        return FWP_E_PROVIDER_NOT_FOUND;
    if (type != O_FILTER)
        return 0;
    const FWPM_FILTER0 *f = data;
    if (!is_zero(&f->subLayerKey) && !by_key(O_SUBLAYER, &f->subLayerKey))
        return FWP_E_SUBLAYER_NOT_FOUND;
    if ((f->flags & FWPM_FILTER_FLAG_HAS_PROVIDER_CONTEXT) && !by_key(O_CONTEXT, &f->context.providerContextKey))
        return FWP_E_PROVIDER_CONTEXT_NOT_FOUND;
    if ((f->action.type & FWP_ACTION_FLAG_CALLOUT) && !by_key(O_CALLOUT, &f->action.calloutKey))
        return FWP_E_CALLOUT_NOT_FOUND;
    return 0;
}

static void destroy(wfp_object *o)
{
    for (wfp_object **link = &store; *link; link = &(*link)->next)
        if (*link == o)
        {
            *link = o->next;
            break;
        }
    arena_free(o->data);
    free(o);
}

/* The engine behind a handle, with the lock held; NULL (unlocked) otherwise. */
static engine *locked(HANDLE handle)
{
    stub_lock();
    engine *e = (engine *)stub_find(handle, K_ENGINE);
    if (!e)
        stub_unlock();
    return e;
}

/* Stores a copy of the object: its key generated when zero, its id assigned. */
static DWORD add(HANDLE handle, int type, const void *given, uint64_t *id)
{
    if (!given)
        return ERROR_INVALID_PARAMETER;
    if (type == O_CONTEXT && ((const FWPM_PROVIDER_CONTEXT0 *)given)->type != FWPM_GENERAL_CONTEXT)
        return ERROR_NOT_SUPPORTED;
    engine *e = locked(handle);
    if (!e)
        return ERROR_INVALID_HANDLE;
    void *data = copy_object(type, given);
    wfp_object *o = data ? calloc(1, sizeof *o) : NULL;
    DWORD error = !o ? ERROR_NOT_ENOUGH_MEMORY : by_key(type, (const GUID *)data) ? FWP_E_ALREADY_EXISTS : missing_reference(type, data);
    if (error)
    {
        arena_free(data);
        free(o);
        stub_unlock();
        return error;
    }
    if (is_zero(data))
        UuidCreate(data);
    if (type == O_FILTER)
        ((FWPM_FILTER0 *)data)->filterId = next_filter_id++;
    if (type == O_CONTEXT)
        ((FWPM_PROVIDER_CONTEXT0 *)data)->providerContextId = next_context_id++;
    if (type == O_CALLOUT)
        ((FWPM_CALLOUT0 *)data)->calloutId = next_callout_id++;
    *o = (wfp_object){ store, type, data, e->dynamic ? e : NULL, e->in_transaction ? e : NULL, NULL };
    store = o;
    if (id)
        *id = id_of(o);
    stub_unlock();
    return 0;
}

/* Deletes the object (found with the lock held), unless another still refers to it. */
static DWORD delete(engine *e, wfp_object *o, DWORD not_found)
{
    DWORD error = o ? 0 : not_found;
    for (wfp_object *user = store; o && user && !error; user = user->next)
        if (!user->deleted_by && refers(user, o))
            error = FWP_E_IN_USE;
    if (!error && e->in_transaction && o->added_by != e)
        o->deleted_by = e;
    else if (!error)
        destroy(o);
    stub_unlock();
    return error;
}

/* A copy for the caller, freed with FwpmFreeMemory0. */
static DWORD get(wfp_object *o, DWORD not_found, void **out)
{
    *out = o ? copy_object(o->type, o->data) : NULL;
    stub_unlock();
    return !o ? not_found : *out ? 0 : ERROR_NOT_ENOUGH_MEMORY;
}

#define BY_KEY(type, key, not_found, action) \
    engine *e = locked(handle); \
    return e ? action(by_key(type, key), not_found) : ERROR_INVALID_HANDLE

EXPORT DWORD FwpmEngineOpen0(const WCHAR *server, DWORD authn_service, void *auth_identity, const FWPM_SESSION0_HEAD *session, HANDLE *handle)
{
    (void)server, (void)authn_service, (void)auth_identity;
    engine *e = calloc(1, sizeof *e);
    *handle = NULL;
    if (!e)
        return ERROR_NOT_ENOUGH_MEMORY;
    e->dynamic = session && (session->flags & FWPM_SESSION_FLAG_DYNAMIC);
    *handle = stub_register(&e->obj, K_ENGINE);
    return 0;
}

static void end_transaction(engine *e, int commit)
{
    for (wfp_object *o = store, *next; o; o = next)
    {
        next = o->next;
        if ((commit && o->deleted_by == e) || (!commit && o->added_by == e))
            destroy(o);
        else if (o->added_by == e || o->deleted_by == e)
            o->added_by = o->deleted_by = NULL;
    }
    e->in_transaction = 0;
}

/* An open transaction is aborted; what a dynamic session added is deleted. */
EXPORT DWORD FwpmEngineClose0(HANDLE handle)
{
    engine *e = locked(handle);
    if (!e)
        return ERROR_INVALID_HANDLE;
    if (e->in_transaction)
        end_transaction(e, 0);
    for (wfp_object *o = store, *next; o; o = next)
    {
        next = o->next;
        if (o->owner == e)
            destroy(o);
    }
    stub_unregister(&e->obj);
    stub_unlock();
    return 0;
}

EXPORT DWORD FwpmTransactionBegin0(HANDLE handle, DWORD flags)
{
    (void)flags;
    engine *e = locked(handle);
    if (!e)
        return ERROR_INVALID_HANDLE;
    DWORD error = e->in_transaction ? FWP_E_TXN_IN_PROGRESS : 0;
    e->in_transaction = 1;
    stub_unlock();
    return error;
}

static DWORD finish(HANDLE handle, int commit)
{
    engine *e = locked(handle);
    if (!e)
        return ERROR_INVALID_HANDLE;
    DWORD error = e->in_transaction ? 0 : FWP_E_NO_TXN_IN_PROGRESS;
    if (!error)
        end_transaction(e, commit);
    stub_unlock();
    return error;
}

EXPORT DWORD FwpmTransactionCommit0(HANDLE handle) { return finish(handle, 1); }
EXPORT DWORD FwpmTransactionAbort0(HANDLE handle) { return finish(handle, 0); }

EXPORT DWORD FwpmProviderAdd0(HANDLE handle, const FWPM_PROVIDER0 *provider, void *sd)
{
    (void)sd;
    return add(handle, O_PROVIDER, provider, NULL);
}

EXPORT DWORD FwpmSubLayerAdd0(HANDLE handle, const FWPM_SUBLAYER0 *sublayer, void *sd)
{
    (void)sd;
    return add(handle, O_SUBLAYER, sublayer, NULL);
}

EXPORT DWORD FwpmCalloutAdd0(HANDLE handle, const FWPM_CALLOUT0 *callout, void *sd, uint32_t *id)
{
    (void)sd;
    uint64_t assigned = 0;
    DWORD error = add(handle, O_CALLOUT, callout, &assigned);
    if (id)
        *id = error ? 0 : (uint32_t)assigned;
    return error;
}

EXPORT DWORD FwpmProviderContextAdd0(HANDLE handle, const FWPM_PROVIDER_CONTEXT0 *context, void *sd, uint64_t *id)
{
    (void)sd;
    return add(handle, O_CONTEXT, context, id);
}

EXPORT DWORD FwpmFilterAdd0(HANDLE handle, const FWPM_FILTER0 *filter, void *sd, uint64_t *id)
{
    (void)sd;
    return add(handle, O_FILTER, filter, id);
}

#define DELETE(o, not_found) delete(e, o, not_found)
EXPORT DWORD FwpmProviderDeleteByKey0(HANDLE handle, const GUID *key) { BY_KEY(O_PROVIDER, key, FWP_E_PROVIDER_NOT_FOUND, DELETE); }
EXPORT DWORD FwpmSubLayerDeleteByKey0(HANDLE handle, const GUID *key) { BY_KEY(O_SUBLAYER, key, FWP_E_SUBLAYER_NOT_FOUND, DELETE); }
EXPORT DWORD FwpmProviderContextDeleteByKey0(HANDLE handle, const GUID *key) { BY_KEY(O_CONTEXT, key, FWP_E_PROVIDER_CONTEXT_NOT_FOUND, DELETE); }
EXPORT DWORD FwpmFilterDeleteByKey0(HANDLE handle, const GUID *key) { BY_KEY(O_FILTER, key, FWP_E_FILTER_NOT_FOUND, DELETE); }

EXPORT DWORD FwpmFilterDeleteById0(HANDLE handle, uint64_t id)
{
    engine *e = locked(handle);
    return e ? delete(e, by_id(O_FILTER, id), FWP_E_FILTER_NOT_FOUND) : ERROR_INVALID_HANDLE;
}

#define GET(o, not_found) get(o, not_found, (void **)out)
EXPORT DWORD FwpmProviderGetByKey0(HANDLE handle, const GUID *key, FWPM_PROVIDER0 **out) { BY_KEY(O_PROVIDER, key, FWP_E_PROVIDER_NOT_FOUND, GET); }
EXPORT DWORD FwpmSubLayerGetByKey0(HANDLE handle, const GUID *key, FWPM_SUBLAYER0 **out) { BY_KEY(O_SUBLAYER, key, FWP_E_SUBLAYER_NOT_FOUND, GET); }
EXPORT DWORD FwpmCalloutGetByKey0(HANDLE handle, const GUID *key, FWPM_CALLOUT0 **out) { BY_KEY(O_CALLOUT, key, FWP_E_CALLOUT_NOT_FOUND, GET); }
EXPORT DWORD FwpmProviderContextGetByKey0(HANDLE handle, const GUID *key, FWPM_PROVIDER_CONTEXT0 **out) { BY_KEY(O_CONTEXT, key, FWP_E_PROVIDER_CONTEXT_NOT_FOUND, GET); }
EXPORT DWORD FwpmFilterGetByKey0(HANDLE handle, const GUID *key, FWPM_FILTER0 **out) { BY_KEY(O_FILTER, key, FWP_E_FILTER_NOT_FOUND, GET); }

EXPORT DWORD FwpmFilterGetById0(HANDLE handle, uint64_t id, FWPM_FILTER0 **out)
{
    engine *e = locked(handle);
    return e ? get(by_id(O_FILTER, id), FWP_E_FILTER_NOT_FOUND, (void **)out) : ERROR_INVALID_HANDLE;
}

/* Nothing checks access here, so the filter's new security is not kept; the filter must exist. */
EXPORT DWORD FwpmFilterSetSecurityInfoByKey0(HANDLE handle, const GUID *key, DWORD security_info, const void *owner,
                                             const void *group, const void *dacl, const void *sacl)
{
    (void)security_info, (void)owner, (void)group, (void)dacl, (void)sacl;
    engine *e = locked(handle);
    if (!e)
        return ERROR_INVALID_HANDLE;
    DWORD error = by_key(O_FILTER, key) ? 0 : FWP_E_FILTER_NOT_FOUND;
    stub_unlock();
    return error;
}

EXPORT void FwpmFreeMemory0(void **p)
{
    if (p)
    {
        arena_free(*p);
        *p = NULL;
    }
}
