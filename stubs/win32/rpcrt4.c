/* Stand-in for rpcrt4.dll (see win32.targets): UUID generation. */
#include "win32.h"

#define RPC_S_OK 0

/* A random (version 4, RFC 4122 variant) UUID. */
EXPORT int UuidCreate(GUID *uuid)
{
    stub_random(uuid, sizeof *uuid);
    uuid->Data3 = (uint16_t)((uuid->Data3 & 0x0FFF) | 0x4000);
    uuid->Data4[0] = (uint8_t)((uuid->Data4[0] & 0x3F) | 0x80);
    return RPC_S_OK;
}
