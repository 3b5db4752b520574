/*
 * Picks the detection method named by the settings' mode and passes that method's detection fields
 * to the detector. A global NoTrust option or an unknown mode gives false without any check.
 */
namespace RenbeRel.Services.TrustNetworkDetector;

using RenbeRel.Models;
using RenbeRel.Wrapper;

public class TrustNetworkService
{
    private readonly ITrustNetworkDetector trustNetworkDetector;

    public TrustNetworkService(ITrustNetworkDetector trustNetworkDetector)
    {
        this.trustNetworkDetector = trustNetworkDetector;

        // A null argument falls back to a detector built on HttpService's shared HttpClient and a
        // new DnsWrapper.
        if (this.trustNetworkDetector is null)
        {
            this.trustNetworkDetector = new TrustNetworkDetector(HttpService.GetInstance.HttpClient, new DnsWrapper());
        }
    }

    public async Task<bool> IsConnectedToTrustNetwork(TrustedNetworkSettings trustedNetworkSettings, CancellationToken token)
    {
        // NoTrust is checked before the settings are read, so the settings argument is not touched
        // when it is set.
        if (Service.Options.NoTrust)
        {
            return false;
        }

        Detection detection = trustedNetworkSettings.detection;

        // Mode matching is exact and case-sensitive, so "HTTPS" falls to the default arm and
        // returns false.
        return trustedNetworkSettings.mode switch
        {
            "http" => await this.trustNetworkDetector.CheckByHTTP(detection.http.url, detection.http.validation_string, token),
            "https" => await this.trustNetworkDetector.CheckByHTTPS(detection.https.url, detection.https.validation_string, detection.https.verify_validation_string, token),
            "dns" => await this.trustNetworkDetector.CheckByDNS(detection.dns.hostname, detection.dns.ip, token),
            "ping" => await this.trustNetworkDetector.CheckByPing(detection.ping.hostname, token),
            _ => false,
        };
    }
}
