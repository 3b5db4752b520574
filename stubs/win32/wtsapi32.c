/* Stand-in for wtsapi32.dll (see win32.targets): the user of a session. Nobody is logged on
   here, so no session has a user token. */
#include "win32.h"

EXPORT BOOL WTSQueryUserToken(DWORD session_id, HANDLE *token)
{
    (void)session_id;
    *token = NULL;
    return stub_fail(ERROR_NO_TOKEN);
}
