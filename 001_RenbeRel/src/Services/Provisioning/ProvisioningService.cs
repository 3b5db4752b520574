/*
 * Wraps each provisioning endpoint as one call of Send, which builds the request and reads the
 * body into the caller's model. Send turns a non-2xx or bodiless answer into an ErrorResponse and
 * returns null when the request itself threw. Every method except GetConfiguration drops the ETag
 * that Send returns; GetConfiguration hands it back so the caller can pass it as ifNoneMatch next
 * time. The session calls send whatever SessionToken holds at the time.
 */
namespace RenbeRel.Services.Provisioning
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using RenbeRel.Models;
    using RenbeRel.Services.Logging;

    /// <summary>
    /// HTTP client of the provisioning server. Bootstrap and register carry the login token, every
    /// other call the session token, as a Bearer token. Bodies are the models' JSON.
    /// </summary>
    public class ProvisioningService : IProvisioningService
    {
        private readonly HttpClient _client;
        private readonly ILogService _logService = LogService.GetInstance;

        public ProvisioningService(HttpClient client, string baseUrl)
        {
            _client = client;
            BaseUrl = baseUrl;
        }

        public string SessionToken { get; set; }
        public string BaseUrl { get; set; }

        public async Task<Tuple<BootstrapResponse, ErrorResponse>> Bootstrap(string authToken, CancellationToken token)
        {
            var result = await Send<BootstrapResponse>(HttpMethod.Get, "/v1/bootstrap", authToken, null, null, token);
            // A 404 only says that no proxy is assigned, so the caller still gets a body object.
            return result == null ? null : Tuple.Create(result.Item1 ?? new BootstrapResponse(), result.Item2);
        }

        public async Task<Tuple<RegisterResponse, ErrorResponse>> Register(RegisterRequest registerRequest, string authToken, string apiVersion, CancellationToken token)
        {
            // apiVersion becomes the first path segment, so "v2" posts to /v2/register.
            var result = await Send<RegisterResponse>(HttpMethod.Post, $"/{apiVersion}/register", authToken, registerRequest, null, token);
            return result == null ? null : Tuple.Create(result.Item1, result.Item2);
        }

        public async Task<Tuple<Configuration, ErrorResponse, string>> GetConfiguration(string ifNoneMatch, string apiVersion, CancellationToken token)
        {
            return await Send<Configuration>(HttpMethod.Get, $"/{apiVersion}/config", SessionToken, null, ifNoneMatch, token);
        }

        public async Task<Tuple<IPRenewResponse, ErrorResponse>> RenewIpAddress(string clientIp, CancellationToken token)
        {
            // The anonymous object is serialized by its runtime type, so the body carries a single
            // client_ip member.
            var result = await Send<IPRenewResponse>(HttpMethod.Post, "/v1/ip/renew", SessionToken, new { client_ip = clientIp }, null, token);
            return result == null ? null : Tuple.Create(result.Item1, result.Item2);
        }

        public async Task<Tuple<IPRenewResponse, ErrorResponse>> AllocateIpAddress(CancellationToken token)
        {
            var result = await Send<IPRenewResponse>(HttpMethod.Post, "/v1/ip/allocate", SessionToken, null, null, token);
            return result == null ? null : Tuple.Create(result.Item1, result.Item2);
        }

        public async Task<ErrorResponse> CheckPosture(Posture posture, string apiVersion, CancellationToken token)
        {
            // Send<object> never reads a body, so only the ErrorResponse is of use; ?. turns a
            // failed request into a null result.
            return (await Send<object>(HttpMethod.Post, $"/{apiVersion}/posture", SessionToken, posture, null, token))?.Item2;
        }

        public async Task<ErrorResponse> Events(List<ClientEvent> clientEvents, string apiVersion, CancellationToken token)
        {
            var body = new ClientEvents { events = clientEvents };
            return (await Send<object>(HttpMethod.Post, $"/{apiVersion}/events", SessionToken, body, null, token))?.Item2;
        }

        public async Task<ErrorResponse> Logout(CancellationToken token)
        {
            return (await Send<object>(HttpMethod.Post, "/v1/logout", SessionToken, null, null, token))?.Item2;
        }

        public async Task<Tuple<List<AvailableApp>, ErrorResponse>> GetAvailableApps(CancellationToken token)
        {
            var result = await Send<List<AvailableApp>>(HttpMethod.Get, "/v2/apps", SessionToken, null, null, token);
            return result == null ? null : Tuple.Create(result.Item1, result.Item2);
        }

        public async Task<Tuple<List<LogoInfo>, ErrorResponse>> GetAppIcon(ListAppIcons listAppIcons, CancellationToken token)
        {
            var result = await Send<List<LogoInfo>>(HttpMethod.Post, "/v2/apps/icons", SessionToken, listAppIcons, null, token);
            return result == null ? null : Tuple.Create(result.Item1, result.Item2);
        }

        /// <summary>
        /// Sends one call and returns the body read as T, the error with the HTTP status, and the
        /// ETag. A non-2xx answer, or a 2xx without the body that T asks for (object asks for
        /// none), gets both a code and a message. Null when the request failed; a cancellation
        /// by the caller's token is thrown on.
        /// </summary>
        private async Task<Tuple<T, ErrorResponse, string>> Send<T>(HttpMethod method, string path, string bearerToken,
            object body, string ifNoneMatch, CancellationToken token) where T : class
        {
            try
            {
                // TrimEnd keeps a BaseUrl that ends in '/' from giving a double slash before the
                // path.
                using var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + path);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                if (!string.IsNullOrEmpty(ifNoneMatch))
                {
                    // TryAddWithoutValidation sends the stored ETag text as it is, without the
                    // header parser checking its quoting.
                    request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
                }
                if (body != null)
                {
                    // A null body sends no content at all, as for allocate and logout.
                    request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType()), Encoding.UTF8, "application/json");
                }

                using var response = await _client.SendAsync(request, token);
                // The body is read for every status, since an error answer may carry an
                // ErrorResponse.
                var content = await response.Content.ReadAsStringAsync(token);
                var etag = response.Headers.ETag?.ToString();
                var status = (int)response.StatusCode;

                T result = null;
                // A T of object marks calls whose success body is ignored. For any other T, a
                // malformed JSON body throws here and ends in the outer catch, so the call returns
                // null.
                if (response.IsSuccessStatusCode && typeof(T) != typeof(object) && !string.IsNullOrWhiteSpace(content))
                {
                    result = JsonSerializer.Deserialize<T>(content);
                }

                var error = new ErrorResponse();
                // Worked case: a 304 answer to If-None-Match with an empty body is not a success
                // status. Deserialize throws JsonException on the empty text, so code becomes
                // "NotModified", message becomes the reason phrase, and httpErrorCode becomes 304.
                // For a non-object T, a 200 whose body is blank or "null" also lands here, with
                // code "OK".
                if (!response.IsSuccessStatusCode || (typeof(T) != typeof(object) && result == null))
                {
                    try
                    {
                        error = JsonSerializer.Deserialize<ErrorResponse>(content) ?? error;
                    }
                    catch (JsonException)
                    {
                        // A body that is no ErrorResponse leaves code and message to the status.
                    }
                    error.code = string.IsNullOrEmpty(error.code) ? response.StatusCode.ToString() : error.code;
                    error.message = string.IsNullOrEmpty(error.message) ? (response.ReasonPhrase ?? response.StatusCode.ToString()) : error.message;
                    _logService.LogInfo($"{method} {path} answered {status}: {error.code} {error.message}");
                }
                // On success the ErrorResponse is otherwise fresh, so the status is the only field
                // Send sets there.
                error.httpErrorCode = status;

                return Tuple.Create(result, error, etag);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only the caller's own cancellation is passed on. An HttpClient timeout throws
                // OperationCanceledException with the token untouched, falls to the next catch and
                // returns null.
                throw;
            }
            catch (Exception ex)
            {
                _logService.LogError($"{method} {path} failed: {ex.Message}");
                // Null is kept for failures with no HTTP answer to read, such as a refused
                // connection or an unparsable success body.
                return null;
            }
        }
    }
}
