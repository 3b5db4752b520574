using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenbeRel.Services.CaptivePortal
{
    /// <summary>
    /// Decides from a list of web probes whether the current network sits behind a captive portal.
    /// </summary>
    public interface ICaptivePortalService
    {
        /// <summary>
        /// Each probe is (url, expected content). True means a portal, false no portal, null that
        /// no probe could decide.
        /// </summary>
        Task<bool?> IsCaptivePortal(List<Tuple<String, String>> listActiveWebProbe, TimeSpan timeOut, CancellationToken cancellationToken);
    }
}
