/*
 * Confirms a trusted network by resolving a hostname through the injected DNS wrapper and checking
 * whether any returned address equals the expected IP. Any exception, including cancellation, is
 * logged and turned into false.
 */
using System.Net;

namespace RenbeRel.Services.TrustNetworkDetector;

public partial class TrustNetworkDetector : ITrustNetworkDetector
{
    public async System.Threading.Tasks.Task<bool> CheckByDNS(string hostname, string ip, CancellationToken cancelToken)
    {
        // Ensure we don't block the calling thread
        await Task.Yield();

        this._logService.LogInfo($"CheckByDNS with url {hostname}");

        try
        {
            // Perform the DNS lookup
            IPHostEntry ipHostEntry = this.DnsWrapper.GetHostEntry(hostname);

            // Cancellation is only observed after the synchronous lookup has returned; the thrown
            // exception is caught below and reported as false.
            cancelToken.ThrowIfCancellationRequested();

            // Check if the IP address matches
            foreach (IPAddress address in ipHostEntry.AddressList)
            {
                cancelToken.ThrowIfCancellationRequested();

                if (address.ToString() == ip)
                {
                    cancelToken.ThrowIfCancellationRequested();
                    this._logService.LogInfo($"CheckByDNS done!");
                    return true;
                }
            }

            this._logService.LogInfo($"CheckByDNS done!");
        }
        catch (Exception e)
        {
            this._logService.LogError($"CheckByDNS {e.ToString()} Exception caught.");
        }

        return false;
    }
}
