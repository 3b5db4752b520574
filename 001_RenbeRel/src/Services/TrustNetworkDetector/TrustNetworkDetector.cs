/*
 * Holds the state shared by the check methods: the HTTP client for the HTTP and HTTPS checks, the
 * DNS wrapper for the DNS check, and the logger.
 */
namespace RenbeRel.Services.TrustNetworkDetector;

using RenbeRel.Services.Logging;
using RenbeRel.Wrapper;

public sealed partial class TrustNetworkDetector : ITrustNetworkDetector
{
    public HttpClient HttpClient { get; set; }
    public IDnsWrapper DnsWrapper { get; set; }

    private readonly ILogService _logService = LogService.GetInstance;

    public TrustNetworkDetector(HttpClient httpClient, IDnsWrapper dnsWrapper)
    {
        this.HttpClient = httpClient;
        this.DnsWrapper = dnsWrapper;
    }
}
