/*
 * Fetches the URL with the shared client and decides trust from the response. A successful status
 * is required, and the body check is then optional. Every exception, including cancellation and
 * HTTP errors, becomes false.
 */
namespace RenbeRel.Services.TrustNetworkDetector;

using System.Net.Http;

public partial class TrustNetworkDetector : ITrustNetworkDetector
{
    public async Task<bool> CheckByHTTPS(string url, string validationString, bool verifyValidationString, CancellationToken cancelToken)
    {
        this._logService.LogInfo($"CheckByHTTPS with url {url}");

        try
        {
            using HttpResponseMessage response = await HttpClient.GetAsync(url, cancelToken);

            // A non-success status throws HttpRequestException here, which the catch below turns
            // into false.
            response.EnsureSuccessStatusCode();

            string htmlString = await response.Content.ReadAsStringAsync(cancelToken);

            cancelToken.ThrowIfCancellationRequested();

            // No validation requested
            if (!verifyValidationString)
            {
                // Reaching this point means the status was successful, so that alone counts as
                // trusted. The body was still downloaded but is ignored.
                this._logService.LogInfo($"CheckByHTTPS with url {url} with result true !");
                return true;
            }

            // validation without validation string is invalid
            if (string.IsNullOrEmpty(validationString))
            {
                // Unlike CheckByHTTP, an empty or null string is rejected here instead of matching
                // every body.
                this._logService.LogError($"CheckByHTTPS invalid validation string");
                return false;
            }

            // validation to do!
            bool result = htmlString.Contains(validationString);

            // This logs the validation string itself next to the result.
            this._logService.LogInfo($"CheckByHTTPS with url {url} and validation string {validationString} => result {result} !");

            return result;
        }
        catch (Exception httpEx)
        {
            this._logService.LogError($"Exception {httpEx.ToString()}");

            return false;
        }
    }
}
