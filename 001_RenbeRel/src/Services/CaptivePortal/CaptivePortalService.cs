/*
 * Detects captive portals by fetching probe URLs and checking each reply. The single-URL method
 * returns true for a portal and false for no portal or for most failures. It returns null when the
 * answer is unknown, as with a gateway timeout or its own timeout. The list method runs one
 * single-URL check per probe in parallel, waits for all of them and combines the answers,
 * favouring any probe that found no portal.
 */
using RenbeRel.Services.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RenbeRel.Services.CaptivePortal
{
    public class CaptivePortalService: ICaptivePortalService
    {
        private const int MAX_CONTENT_TO_LOG = 1024;

        private readonly HttpClient _httpClient;
        private readonly HttpClient _httpClientProxy;
        private readonly ILogService _logService = LogService.GetInstance;

        /// <summary>
        /// The proxy client is used only for the authentication server URL, and the other client
        /// for every other probe.
        /// </summary>
        public CaptivePortalService(HttpClient httpClient, HttpClient httpClientProxy)
        {
            _httpClient = httpClient;
            _httpClientProxy = httpClientProxy;
        }

        public async Task<bool?> IsCaptivePortal(String url, String validationString, TimeSpan timeOut, CancellationToken cancellationToken)
        {
            // The timeout source and the caller's token are linked, so either one cancels the
            // request. The catch filters below inspect each source to tell which one fired.
            var innerCancellationTokenSource = new CancellationTokenSource(timeOut);
            var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, innerCancellationTokenSource.Token);

            _logService.LogInfo(String.Format("Check captive portal network with url: {0} and validationString: {1}!", url, validationString));

            try
            {
                // This throws OperationCanceledException, which is not a TaskCanceledException, so
                // a cancellation caught here goes to the general catch and yields false.
                linkedCancellationTokenSource.Token.ThrowIfCancellationRequested();
                var statusCode = HttpStatusCode.Unused;
                var content = string.Empty;

                if(url.Equals(Service.Options.AuthenticationServer))
                {
                    // Clearing default headers changes the proxy client for every later request
                    // made through it; the User-Agent is set on this request only.
                    _httpClientProxy.DefaultRequestHeaders.Clear();
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Add("User-Agent", "sytevik-vpn-client");
                    using var newResponse = await _httpClientProxy.SendAsync(request, linkedCancellationTokenSource.Token);
                    content = await newResponse.Content.ReadAsStringAsync(linkedCancellationTokenSource.Token);
                    linkedCancellationTokenSource.Token.ThrowIfCancellationRequested();
                    statusCode = newResponse.StatusCode;
                }
                else
                {
                    using var response = await _httpClient.GetAsync(url, linkedCancellationTokenSource.Token);
                    linkedCancellationTokenSource.Token.ThrowIfCancellationRequested();

                    content = await response.Content.ReadAsStringAsync(linkedCancellationTokenSource.Token);
                    statusCode = response.StatusCode;
                }

                _logService.LogInfo(String.Format("Captive portal check http status code {0} for url {1}",statusCode.ToString(),url));

                if (statusCode == HttpStatusCode.GatewayTimeout) return null;

                // Redirects (302, 303, 307) mean a portal for ordinary probes. For the
                // authentication server they fall through, and because the status is not 200 the
                // next check returns false.
                if (statusCode == HttpStatusCode.Found || 
                    statusCode == HttpStatusCode.RedirectMethod || 
                    statusCode == HttpStatusCode.RedirectKeepVerb)
                {
                    //ignore http redirects if host is sytevik authentication servers
                    if(!url.Equals(Service.Options.AuthenticationServer))
                    {
                        return true;
                    }
                }

                if (statusCode != HttpStatusCode.OK || String.IsNullOrEmpty(content)) return false;

                _logService.LogInfo(String.Format("Check captive portal network with url {0} content={1}", url, content.Substring(0, Math.Min(content.Length, MAX_CONTENT_TO_LOG))));

                // An empty validation string means the probe expects an empty body, so any content
                // signals a portal.
                if (validationString == String.Empty && !String.IsNullOrEmpty(content))
                {
                    _logService.LogInfo("Expected empty string, in captive portal network");
                    return true;
                }

                // Otherwise a body that lacks the validation string is treated as a portal page; a
                // body that contains it gives false.
                var contained = content.Contains(validationString);

                _logService.LogInfo(String.Format("Check captive portal network with url {0} result {1}!", url, contained));
                return !contained;
            }
            catch (TaskCanceledException e) when (innerCancellationTokenSource.IsCancellationRequested)
            {
                // Reached when this method's own timeout fired. Nothing is returned here, so
                // control falls to the final return null and a timeout reads as unknown.
                _logService.LogError(String.Format("Check captive portal network with url {0}. Timed out : {1}!", url, e.Message));
            }
            catch (TaskCanceledException e) when (cancellationToken.IsCancellationRequested)
            {
                // Caller cancellation yields false. If the timeout also fired, the earlier filter
                // matches first and the result is null.
                _logService.LogError(String.Format("Check captive portal network with url {0}. Canceled : {1}!", url, e.Message));
                return false;
            }
            catch (Exception e)
            {
                _logService.LogError(String.Format("Check captive portal network with url {0}. Exception caught {1}!", url, e.Message));
                return false;
            }
            finally
            {
                innerCancellationTokenSource.Dispose();
                linkedCancellationTokenSource.Dispose();
            }
            return null;
        }

        public async Task<bool?> IsCaptivePortal(List<Tuple<String, String>> listActiveWebProbe, TimeSpan timeOut, CancellationToken cancellationToken)
        {

            var listOfIsCaptivePortalTask = new List<Task<bool?>>();

            foreach (var host in listActiveWebProbe)
            {
                var task = Task.Run(() => IsCaptivePortal(host.Item1, host.Item2, timeOut, cancellationToken));
                listOfIsCaptivePortalTask.Add(task);
            }

            var tasks = listOfIsCaptivePortalTask.ToArray();
            // Blocks the calling thread until every probe finishes; cancelling the token makes
            // WaitAll throw instead of returning.
            Task.WaitAll(tasks, cancellationToken);
            _logService.LogInfo("All tasks have completed.");

            // A false from any probe wins, then a true, else null. For example, [null, true,
            // false] gives false, [null, true] gives true, and an empty list gives null.
            var noPortalResult = listOfIsCaptivePortalTask.Select(t => t.Result).FirstOrDefault(r => r.HasValue && r.Value == false);
            if (noPortalResult != null) return noPortalResult;
            return listOfIsCaptivePortalTask.Select(t => t.Result).FirstOrDefault(r => r.HasValue && r.Value == true);
        }

    }
}
