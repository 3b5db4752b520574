namespace RenbeRel.Services.TrustNetworkDetector;

/// <summary>
/// One check per trusted network detection mode; each returns true when the network answers as
/// the trusted network would.
/// </summary>
public interface ITrustNetworkDetector
{
    Task<bool> CheckByHTTP(string url, string validationString, CancellationToken cancelToken);

    Task<bool> CheckByHTTPS(string url, string validationString, bool verifyValidationString, CancellationToken cancelToken);

    Task<bool> CheckByDNS(string hostname, string ip, CancellationToken cancelToken);

    Task<bool> CheckByPing(string hostname, CancellationToken cancelToken);
}
