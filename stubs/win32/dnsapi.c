/* Stand-in for dnsapi.dll (see win32.targets). There is no resolver cache in front of the name
   lookups here (each lookup asks the system resolver afresh), so no name is ever in the cache:
   flushing an entry answers 0, "not cached". */
#include "win32.h"

EXPORT int DnsFlushResolverCacheEntry_A(const char *host_name)
{
    (void)host_name;
    return 0;
}
