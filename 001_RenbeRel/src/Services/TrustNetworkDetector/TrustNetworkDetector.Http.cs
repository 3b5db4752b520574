/*
 * Treats the network as trusted when a plain GET on the URL succeeds and the body contains the
 * validation string; failures and exceptions yield false.
 */
namespace RenbeRel.Services.TrustNetworkDetector;


public partial class TrustNetworkDetector : ITrustNetworkDetector
{
    public async Task<bool> CheckByHTTP(string url, string validationString, CancellationToken cancelToken)
    {
        this._logService.LogInfo($"CheckByHTTP with url {url}");

        try
        {
            cancelToken.ThrowIfCancellationRequested();

            using HttpResponseMessage response = await HttpClient.GetAsync(url, cancelToken);
            // A non-success status returns false without any log entry.
            if (response.IsSuccessStatusCode)
            {
                cancelToken.ThrowIfCancellationRequested();

                // Contains is ordinal and case-sensitive; an empty validation string matches any
                // body, while null throws and ends in the catch as false.
                bool result = (await response.Content.ReadAsStringAsync()).Contains(validationString);

                this._logService.LogInfo($"CheckByHTTP with url {url} with result {result} !");

                return result;
            }
            else
            {
                return false;
            }
        }
        catch (Exception e)
        {
            this._logService.LogError($"CheckByHTTP with url {url}. Exception caught {e.ToString()}.");

            return false;
        }
    }
}
