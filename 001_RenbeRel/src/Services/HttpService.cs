using System;
using System.Net;
using System.Net.Http;

namespace RenbeRel.Services
{
    /// <summary>
    /// The shared HTTP clients: direct ones, and ones that go through the proxy at ProxyUrl. The
    /// proxy clients are made anew whenever ProxyUrl changes, and ProxyClientChanged tells the
    /// users to pick them up.
    /// </summary>
    public class HttpService
    {
        private static readonly Lazy<HttpService> _instance = new Lazy<HttpService>(() => new HttpService());

        private string _proxyUrl;

        public static HttpService GetInstance => _instance.Value;

        /// <summary>
        /// Direct client.
        /// </summary>
        public HttpClient HttpClient { get; } = CreateClient(null, true);

        /// <summary>
        /// Direct client that does not follow redirects, so a portal's redirect can be seen.
        /// </summary>
        public HttpClient HttpClientForCaptivePortal { get; } = CreateClient(null, false);

        /// <summary>
        /// Client through the proxy, direct while no proxy is set.
        /// </summary>
        public HttpClient HttpProxyClient { get; private set; } = CreateClient(null, true);

        /// <summary>
        /// Client through the proxy that does not follow redirects.
        /// </summary>
        public HttpClient HttpProxySpcialClient { get; private set; } = CreateClient(null, false);

        public event EventHandler ProxyClientChanged;

        public string ProxyUrl
        {
            get
            {
                return _proxyUrl;
            }

            set
            {
                if (value == _proxyUrl)
                {
                    return;
                }

                _proxyUrl = value;
                HttpProxyClient = CreateClient(value, true);
                HttpProxySpcialClient = CreateClient(value, false);
                ProxyClientChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private HttpService()
        {
        }

        private static HttpClient CreateClient(string proxyUrl, bool allowAutoRedirect)
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = allowAutoRedirect };
            if (!string.IsNullOrEmpty(proxyUrl))
            {
                handler.Proxy = new WebProxy(proxyUrl);
                handler.UseProxy = true;
            }

            return new HttpClient(handler);
        }
    }
}
