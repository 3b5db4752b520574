/*
 * Hosts an embedded WebView2 browser as a login window. It builds a browser environment that
 * routes traffic through a local proxy port, then loads the authentication URL. If a captive
 * portal is reported, it loads a connectivity-test page first. Responses and navigations to login
 * pages are checked for an element 'vpn_auth_token' whose text is the token. Finding it raises the
 * static AuthenticationSuccessHandler. A 30-second wait with no response, a missing token or a 5xx
 * login response raises AuthenticationFailedClosed. This window's handlers for those events store
 * ResultAuthentication and close with DialogResult true or false. navigatedUrls pairs each
 * navigation id with its URI and any certificate error, so a failed navigation can show a
 * localized error or certificate-warning page. UrlRequestCert carries the last rejected URI
 * between the certificate handler, the warning page and the login handlers.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using ObdeVio.Common;
using ObdeVio.Models;
using ObdeVio.UI.Dialogs;
using MelteRex.Properties.Languages;

namespace ObdeVio.UI
{
    public partial class WebViewWindow : Window, IDisposable
    {
        /// <summary>
        /// Source for the 30-second login timeout started in OnWebResourceRequested. A new one is
        /// created per login request. It is cancelled by the next response received, by the timeout
        /// task itself when it fires, and in Window_Closed.
        /// </summary>
        private CancellationTokenSource _WaitingForResponseCancelTokenSource;
        /// <summary>
        /// Token of the source above, cached so checks avoid the source. Before any login request
        /// this is default(CancellationToken), which never reports cancellation, so Window_Closed
        /// then reaches a null-conditional Cancel that does nothing.
        /// </summary>
        private CancellationToken _WaitingForResponseCancelToken;

        /// <summary>
        /// Holds the token after success, or the failure text passed to AuthenticationFailedClosed;
        /// both are written on the UI thread through the Dispatcher.
        /// </summary>
        public string ResultAuthentication { get; set; }
        /// <summary>
        /// URI whose certificate error was last left to the default action outside the
        /// authentication server. A second error for exactly this URI is answered with AlwaysAllow,
        /// and the warning page links to it. Any login response or login navigation resets it to
        /// empty.
        /// </summary>
        public string UrlRequestCert { get; set; }
        /// <summary>
        /// Once non-empty, OnNavigationCompleted skips reading the token again from a login page.
        /// </summary>
        public string AuthToken { get; set; }
        /// <summary>
        /// Static, so shared by every instance and raised with null as sender. The empty initial
        /// delegate lets AuthenticationSuccessHandler.Invoke run without a null check. Handlers may
        /// be called from a thread-pool thread (the timeout task) or from WebView event handlers.
        /// </summary>
        public static event EventHandler<string> AuthenticationSuccessHandler = delegate { };
        public static event EventHandler<string> AuthenticationFailedClosed = delegate { };

        private readonly string loginIdentification = "/login";
        private readonly string loginSAMLIdentification = "/saml";
        /// <summary>
        /// Matched at the end only when IsLoginRequest is called with checkSAMLExternal true.
        /// OnWebResourceResponseReceived also skips token reading for responses ending with it.
        /// </summary>
        private readonly string loginSAMLExternalIdentification = "saml_external";

        /// <summary>
        /// Base folder for the fixed-version browser runtime; InitializeAsync appends
        /// webview2Version to it.
        /// </summary>
        private readonly string uiFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sytevik Security\\Sytevik Security Client\\MelteRex");

        /// <summary>
        /// Runtime subfolder name. If no runtime is found there, CreateAsync throws
        /// WebView2RuntimeNotFoundException and the installed system runtime is used instead.
        /// </summary>
        private readonly string webview2Version = "Microsoft.WebView2.FixedVersionRuntime.124.0.2478.97.x64";

        /// <summary>
        /// Keyed by top-level NavigationId. Entries are added in OnNavigationStarting and updated
        /// by URI match in OnServerCertificateErrorDetected. They are removed in
        /// OnNavigationCompleted, which reads the stored certificate error.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, TrackedRequest> navigatedUrls = new ConcurrentDictionary<ulong, TrackedRequest>();
        /// <summary>
        /// Per-navigation record; ErrorStatus Unknown means no certificate error has been seen for
        /// that URI yet.
        /// </summary>
        private class TrackedRequest
        {
            public string RequestUri { get; set; }
            public CoreWebView2WebErrorStatus ErrorStatus { get; set; }
            public CoreWebView2Certificate ServerCertificate { get; set; }
        }

        /// <summary>
        /// Subscribes to DialogIsOpen.Activated so bringing that dialog forward activates this
        /// window instead. InitializeComponent must run before InitializeWebView because the
        /// WebView, Cover and border controls come from the XAML. Environment creation starts
        /// without being awaited.
        /// </summary>
        public WebViewWindow()
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
            MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;

            ViewProcessor.DialogIsOpen.Activated += DialogIsOpen_Activated;

            InitializeComponent();
            InitializeWebView();

            // The start runs on after the constructor returns, so its failure is logged when it ends.
            InitializeAsync().ContinueWith(task => Trace.TraceInformation($"InitialAsync Exception {task.Exception}"),
                TaskContinuationOptions.OnlyOnFaulted);

            // These three handlers, unlike the WebView ones, outlive the window unless Dispose
            // removes them, because the two events and the IPC instance are static or shared.
            StateChanged += MainWindowStateChangeRaised;
            AuthenticationSuccessHandler += WebViewWindow_ResponseAuthenticate;
            AuthenticationFailedClosed += WebViewWindow_AuthenticationFailedClosed;

            // Network route or captive-portal changes reported over IPC restart navigation in
            // HandleDeviceChange.
            IPC.GetInstance.DeviceChange += HandleDeviceChange;
            WebView.Focus();
            ViewProcessor.DialogIsOpen.Hide();
        }

        /// <summary>
        /// Hooks the WPF control events before InitializeAsync calls EnsureCoreWebView2Async, so
        /// the completion event and the first navigation are not missed.
        /// </summary>
        private void InitializeWebView()
        {
            try
            {
                WebView.CoreWebView2InitializationCompleted += OnCoreWebView2InitializationCompleted;
                WebView.NavigationStarting += OnNavigationStarting;
                WebView.NavigationCompleted += OnNavigationCompleted;
                WebView.SourceChanged += OnSourceChanged;
            }
            catch (Exception e)
            {
                Trace.TraceInformation($"InitializeWebView Exception {e}");
            }
        }
        /// <summary>
        /// Builds the browser command line and creates the core. Example with proxy port 8080:
        /// "--proxy-server=https=localhost:8080;http=localhost:8080
        /// --disable-features=msWebOOUI,msPdfOOUI,msSmartScreenProtection". The ignore-certificate
        /// flag and any extra configured arguments are then appended, each after a space.
        /// Exceptions other than the runtime-not-found case reach the constructor's OnlyOnFaulted
        /// continuation.
        /// </summary>
        private async Task InitializeAsync()
        {
            string proxyListenServer = "localhost:" + ViewProcessor.Options.ProxyListenPort.ToString();
            string additionalBrowserArguments = "--proxy-server=" + "https=" + proxyListenServer+ ";http=" + proxyListenServer;
            additionalBrowserArguments += " --disable-features=msWebOOUI,msPdfOOUI,msSmartScreenProtection";
            if (ViewProcessor.Options.IgnoreCertificateErrors) additionalBrowserArguments += " --ignore-certificate-errors";
            if (!string.IsNullOrEmpty(ViewProcessor.Options.WebView2Cmdline)) additionalBrowserArguments += " " + ViewProcessor.Options.WebView2Cmdline;

            Trace.TraceInformation($"InitializeAsync start with args {additionalBrowserArguments}, sso enabled {Constant.AuthenticationUrl.EnableSso}");
            var options = new CoreWebView2EnvironmentOptions()
            {
                AdditionalBrowserArguments = additionalBrowserArguments,
                AllowSingleSignOnUsingOSPrimaryAccount = Constant.AuthenticationUrl.EnableSso
            };
            // Environment setup tries the fixed-version runtime first. Passing an empty browser
            // folder in the fallback selects the installed runtime. Both attempts use the same
            // user-data folder and options.
            CoreWebView2Environment environment = null;
            try
            {
                environment = await CoreWebView2Environment.CreateAsync(Path.Combine(uiFolderPath, webview2Version), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SytevikSecurityClient\\WebView2\\UserData"), options);
            }
            catch(WebView2RuntimeNotFoundException ex)
            {
                Trace.TraceInformation($"CoreWebView2Environment.CreateAsync Exception {ex}, use system webview2");
                environment = await CoreWebView2Environment.CreateAsync("", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SytevikSecurityClient\\WebView2\\UserData"), options);
            }
            // Completing this raises CoreWebView2InitializationCompleted, where the core is
            // configured and the first page is loaded.
            await WebView.EnsureCoreWebView2Async(environment);
            Trace.TraceInformation($"InitializeAsync done");
        }
        /// <summary>
        /// Runs once the core exists. It clears browsing data, cookies and remembered certificate
        /// decisions so the login starts from an empty session. Next it hooks the core events, sets
        /// the browser settings and registers a "*" filter for all resource contexts, so
        /// OnWebResourceRequested sees every request. It then navigates to either the
        /// connectivity-test page or the authentication URL. Being async void, it catches its own
        /// exceptions and only logs them.
        /// </summary>
        private async void OnCoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            Trace.TraceInformation($"OnCoreWebView2InitializationCompleted isSuccess {e.IsSuccess}");
            try
            {
                if (e != null && e.IsSuccess)
                {
                    await WebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
                    WebView.CoreWebView2.FrameNavigationStarting += OnFrameNavigationStarting;
                    WebView.CoreWebView2.FrameNavigationCompleted += OnFrameNavigationCompleted;
                    WebView.CoreWebView2.WebResourceRequested += OnWebResourceRequested;
                    WebView.CoreWebView2.WebResourceResponseReceived += OnWebResourceResponseReceived;
                    WebView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                    WebView.CoreWebView2.WindowCloseRequested += OnWindowCloseRequested;
                    WebView.CoreWebView2.BasicAuthenticationRequested += OnBasicAuthenticationRequested;

                    // Replaces the whole user agent string with this fixed value for every
                    // request.
                    WebView.CoreWebView2.Settings.UserAgent = "sytevik-vpn-client";
                    WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                    WebView.CoreWebView2.Settings.AreDevToolsEnabled = true;
                    WebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                    WebView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                    WebView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
                    WebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                    WebView.CoreWebView2.CookieManager.DeleteAllCookies();
                    // Earlier AlwaysAllow decisions are forgotten before the certificate handler
                    // is attached, so UrlRequestCert must be set again in this session before any
                    // certificate is allowed.
                    await WebView.CoreWebView2.ClearServerCertificateErrorActionsAsync();
                    WebView.CoreWebView2.ServerCertificateErrorDetected += OnServerCertificateErrorDetected;
                    WebView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                    Trace.TraceInformation("OnCoreWebView2InitializationCompleted WebView2 version "+ WebView.CoreWebView2.Environment.BrowserVersionString);
                    // With a captive portal, the test page is loaded first. OnNavigationCompleted
                    // moves on to the authentication URL only when that page returns its expected
                    // text.
                    if (ViewProcessor.connectionViewModel.DeviceData.NetworkStatus.IsCaptivePortal)
                    {
                        WebView.CoreWebView2.Navigate("http://www.msftconnecttest.com/connecttest.txt");
                    }
                    else
                    {
                        WebView.CoreWebView2.Navigate(Constant.AuthenticationUrl.Authentication_Url);
                    }
                }
                else
                {
                    Trace.TraceInformation("OnCoreWebView2InitializationCompleted error " + e?.ToString());
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation("OnCoreWebView2InitializationCompleted Exception " + ex?.ToString());
            }
        }
        /// <summary>
        /// Setting Handled without supplying a new window means a request to open a window or popup
        /// opens nothing and the current page stays.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Trace.TraceInformation("OnNewWindowRequested open new window");
            e.Handled = true;
        }

        /// <summary>
        /// Called for every request because of the "*" filter. Each login request starts a new
        /// 30-second timer. Any later response cancels it in OnWebResourceResponseReceived, and
        /// Task.Delay then ends the task as cancelled. If 30 seconds pass first, the task cancels
        /// the source and raises AuthenticationFailedClosed from a thread-pool thread. That handler
        /// marshals to the UI thread before closing the window.
        /// </summary>
        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            Trace.TraceInformation("OnWebResourceRequested Uri=" + e.Request.Uri + " Auth URL=" + Constant.AuthenticationUrl.Authentication_Url);
            if (IsLoginRequest(e.Request.Uri, true))
            {
                _WaitingForResponseCancelTokenSource = new CancellationTokenSource();
                _WaitingForResponseCancelToken = _WaitingForResponseCancelTokenSource.Token;
                Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), _WaitingForResponseCancelToken);
                    if (!_WaitingForResponseCancelToken.IsCancellationRequested)
                    {
                        _WaitingForResponseCancelTokenSource.Cancel();
                        Trace.TraceInformation("AuthenticationFailedClosed: Authentication time out");
                        AuthenticationFailedClosed?.Invoke(null, "Authentication time out");
                        return;
                    }
                }, _WaitingForResponseCancelToken);

            }
        }
        /// <summary>
        /// Any response, login or not, first cancels a pending timeout. For login responses, a 200
        /// that does not end with saml_external triggers a token read. A status above 499 fails
        /// with the reason phrase and code, for example "Bad Gateway (502)". Other statuses such as
        /// 302 or 401 only clear UrlRequestCert.
        /// </summary>
        private async void OnWebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            if (_WaitingForResponseCancelTokenSource != null && !_WaitingForResponseCancelToken.IsCancellationRequested)
            {
                _WaitingForResponseCancelTokenSource.Cancel();
            }

            if (IsLoginRequest(e.Request.Uri, true))
            {
                Trace.TraceInformation($"OnWebResourceResponseReceived found login response, HttpStatusCode {e.Response.StatusCode}");
                if (e.Response.StatusCode == 200 && !e.Request.Uri.EndsWith(loginSAMLExternalIdentification))
                {
                    // Reads the token element's text. If the element is absent, the script throws,
                    // Succeeded is false, and this path only logs; OnNavigationCompleted can still
                    // try again.
                    string script = @"document.getElementById('vpn_auth_token').textContent;";
                    await WebView.ExecuteScriptAsync(script);
                    var res = await WebView.CoreWebView2.ExecuteScriptWithResultAsync(script);
                    if (res.Succeeded)
                    {
                        int kind = 0; string text = "";
                        // The second out value is 1 when the script result was a JavaScript
                        // string; only then is the text taken as the token.
                        res.TryGetResultAsString(out text, out kind);
                        if (kind == 1 && !string.IsNullOrEmpty(text))
                        {
                            Trace.TraceInformation("ExecuteScript success");
                            AuthToken = text;
                            // AuthToken is set before raising the event so that
                            // OnNavigationCompleted for the same page finds it non-empty and skips
                            // its own read.
                            AuthenticationSuccessHandler.Invoke(null, text);
                        }
                        else
                        {
                            Trace.TraceInformation("ExecuteScript failed");
                            AuthenticationFailedClosed?.Invoke(null, "no token");
                        }
                    }
                    else
                    {
                        Trace.TraceInformation($"ExecuteScript Failed {res.Exception}");
                    }
                }
                else if (e.Response.StatusCode > 499)
                {
                    Trace.TraceInformation(string.Format("AuthenticationFailedClosed: Login errors, HttpStatusCode {0}", e.Response.StatusCode));
                    AuthenticationFailedClosed?.Invoke(null, e.Response.ReasonPhrase + " (" + e.Response.StatusCode.ToString() + ")");
                }
                // Any login response clears the pending certificate URI, so an AlwaysAllow needs a
                // fresh rejection afterwards.
                UrlRequestCert = String.Empty;
            }
        }
        private void OnWindowCloseRequested(object sender, object e)
        {
            Trace.TraceInformation("OnWindowCloseRequested");
        }

        /// <summary>
        /// Each top-level navigation hides the WebView behind Cover until OnNavigationCompleted
        /// shows it again. The navigation is recorded with ErrorStatus Unknown. TryAdd fails only
        /// if the same NavigationId is already present, which is logged.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            WebView.Visibility = Visibility.Hidden;
            Cover.Visibility = Visibility.Visible;
            WebView.UpdateWindowPos();
            Trace.TraceInformation($"OnNavigationStarting Id={e.NavigationId}, Uri={e.Uri}");
            try
            {
                var req = new TrackedRequest()
                {
                    RequestUri = e.Uri,
                    ErrorStatus = CoreWebView2WebErrorStatus.Unknown,
                    ServerCertificate = null
                };
                if (!navigatedUrls.TryAdd(e.NavigationId, req))
                {
                    Trace.TraceError("OnNavigationStarting failed");
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"OnNavigationStarting Exception: {ex}");
            }
        }

        /// <summary>
        /// Removes the tracked entry for this navigation id. If none is found or its URI is empty,
        /// it returns with Cover still shown. A successful load may trigger a token read or a hop
        /// to the authentication URL, then reveals the WebView. A failed http(s) load that was not
        /// cancelled reveals the WebView and usually replaces it with a generated error or warning
        /// page.
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Trace.TraceInformation($"OnNavigationCompleted Id={e.NavigationId} IsSuccess={e.IsSuccess},Http Status={e.HttpStatusCode},Web Status={e.WebErrorStatus} ");
            try
            {
                TrackedRequest _request;
                if (!navigatedUrls.TryRemove(e.NavigationId, out _request))
                {
                    Trace.TraceError("OnNavigationComplete navigationUrls.TryRemove failed");
                    return;
                }
                if (string.IsNullOrEmpty(_request.RequestUri))
                {
                    return;
                }

                Trace.TraceInformation($"OnNavigationCompleted Id={e.NavigationId} uri={_request.RequestUri}");

                if (e.IsSuccess)
                {
                    string script;
                    // For the connectivity-test page, the body HTML containing the expected text
                    // means the network passes. The code then navigates to the authentication URL
                    // and returns, leaving Cover shown until that load completes. Any other body,
                    // such as a portal's sign-in page, falls through and is shown to the user.
                    if (_request.RequestUri.Equals("http://www.msftconnecttest.com/connecttest.txt"))
                    {
                        script = @"document.body.outerHTML;";
                        await WebView.ExecuteScriptAsync(script);
                        var res = await WebView.CoreWebView2.ExecuteScriptWithResultAsync(script);
                        if (res.Succeeded)
                        {
                            res.TryGetResultAsString(out string text, out int kind);
                            Trace.TraceInformation("OnNavigationCompleted " + text);
                            if (text.Contains("Microsoft Connect Test"))
                            {
                                WebView.CoreWebView2.Navigate(Constant.AuthenticationUrl.Authentication_Url);
                                return;
                            }
                        }
                    }
                    else if (IsLoginRequest(_request.RequestUri, false))
                    {
                        UrlRequestCert = String.Empty;
                        Trace.TraceInformation("OnNavigationCompleted found login response");
                        if (string.IsNullOrEmpty(AuthToken))
                        {
                            script = @"document.getElementById('vpn_auth_token').textContent;";
                            await WebView.ExecuteScriptAsync(script);
                            var res = await WebView.CoreWebView2.ExecuteScriptWithResultAsync(script);
                            if (res.Succeeded)
                            {
                                int kind = 0; string text = "";
                                res.TryGetResultAsString(out text, out kind);
                                if (kind == 1 && !string.IsNullOrEmpty(text))
                                {
                                    Trace.TraceInformation("ExecuteScript success");
                                    AuthToken = text;
                                    AuthenticationSuccessHandler.Invoke(null, text);
                                }
                                else
                                {
                                    Trace.TraceInformation("ExecuteScript failed");
                                    AuthenticationFailedClosed?.Invoke(null, "Failed to get token");
                                }
                            }
                            else
                            {
                                Trace.TraceInformation($"ExecuteScript Failed {res.Exception}");
                                AuthenticationFailedClosed?.Invoke(null, "Failed to get token");
                            }
                        }
                    }
                    WebView.Visibility = Visibility.Visible;
                    Cover.Visibility = Visibility.Hidden;
                    WebView.UpdateWindowPos();
                }
                else
                {
                    // Failures whose URI does not start with "http" and OperationCanceled failures
                    // show nothing new. OperationCanceled results from Stop() in
                    // HandleDeviceChange and from one navigation replacing another.
                    if (_request.RequestUri.StartsWith("http")
                        && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
                        )
                    {
                        WebView.Visibility = Visibility.Visible;
                        Cover.Visibility = Visibility.Hidden;
                        WebView.UpdateWindowPos();

                        // A credentials-required failure only reveals the WebView and returns
                        // without an error page.
                        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.ValidAuthenticationCredentialsRequired)
                        {
                            Trace.TraceInformation("OnNavigationCompleted prevent error ValidAuthenticationCredentialsRequired from showing because the authentication dialog has not been shown!!!");
                            return;
                        }
                        // A certificate error recorded by OnServerCertificateErrorDetected
                        // overrides the navigation's own status, so CertificateIsInvalid can
                        // select the warning page in WebViewWindow_LoadError.
                        if (_request.ErrorStatus != CoreWebView2WebErrorStatus.Unknown)
                        {
                            WebViewWindow_LoadError(_request.RequestUri, e.HttpStatusCode, _request.ErrorStatus);
                        }
                        else
                        {
                            WebViewWindow_LoadError(_request.RequestUri, e.HttpStatusCode, e.WebErrorStatus);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"OnNavigationComplete Exception: {ex}");
            }
        }
        /// <summary>
        /// Only logs frame navigations; frames are not tracked in navigatedUrls.
        /// </summary>
        private void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Trace.TraceInformation($"OnServerCertificateErrorDetected Id={e.NavigationId} Uri={e.Uri}, user={e.IsUserInitiated}");
        }

        private void OnFrameNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Trace.TraceInformation($"OnServerCertificateErrorDetected Id={e.NavigationId} Http Status={e.HttpStatusCode}, Web Status={e.WebErrorStatus}");
        }
        /// <summary>
        /// Logs the new source; it plays no part in the login flow.
        /// </summary>
        private void OnSourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            string source = WebView.Source.AbsoluteUri;
            Trace.TraceInformation($"OnSourceChanged Source={source} New Document={e.IsNewDocument} args={e} ");
        }

        /// <summary>
        /// Copies the error into every tracked navigation with exactly this URI. Then it decides
        /// the action. On the authentication server the certificate is never overridden. Elsewhere,
        /// the first error for a URI is refused and remembered in UrlRequestCert. The warning page
        /// links back to that URI, and a second error for the same URI is answered with
        /// AlwaysAllow.
        /// </summary>
        private void OnServerCertificateErrorDetected(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            Trace.TraceInformation("OnServerCertificateErrorDetected Uri="+e.RequestUri+", error="+e.ErrorStatus.ToString());
            foreach (var navigation in navigatedUrls)
            {
                if (e.RequestUri.Equals(navigation.Value.RequestUri))
                {
                    Trace.TraceInformation("OnServerCertificateErrorDetected saving cert error details");
                    navigation.Value.ErrorStatus = e.ErrorStatus;
                    navigation.Value.ServerCertificate = e.ServerCertificate;
                }
            }

            if (IsAuthenticationServerUri(e.RequestUri))
            {
                Trace.TraceInformation(string.Format("Reject certificate from url: {0}", e.RequestUri));
                e.Action = CoreWebView2ServerCertificateErrorAction.Default;
                return;
            }
            else
            {
                if (!string.IsNullOrEmpty(UrlRequestCert) && e.RequestUri.Equals(UrlRequestCert))
                {
                    Trace.TraceInformation(string.Format("Allow certificate from url: {0}", e.RequestUri));
                    e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                    return;
                }
                else
                {
                    UrlRequestCert = e.RequestUri;
                    e.Action = CoreWebView2ServerCertificateErrorAction.Default;
                }
            }
        }
        /// <summary>
        /// Takes a deferral so the request waits while the credentials dialog is open. Posting to
        /// the current SynchronizationContext lets this handler return before the modal dialog
        /// runs; disposing the deferral at the end of the using block completes the request.
        /// Leaving the dialog without OK cancels the authentication.
        /// </summary>
        private void OnBasicAuthenticationRequested(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs e)
        {
            var Deferral = e.GetDeferral();
            SynchronizationContext.Current.Post((_) =>
            {
                using (Deferral)
                {
                    AuthDialog authDialog = new AuthDialog();
                    authDialog.HostUrl.Text = e.Uri;
                    authDialog.Owner = this;
                    authDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    var clickedOK = false;
                    if (authDialog.ShowDialog() == true)
                    {
                        e.Response.UserName = authDialog.textBoxEmail.Text;
                        e.Response.Password = authDialog.passwordBox.Password;
                        clickedOK = true;
                    }
                    if (!clickedOK)
                    {
                        e.Cancel = true;
                    }
                }
            }, null);
        }
        private static bool IsAuthenticationServerUri(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri requestUri)
                || !Uri.TryCreate(Constant.AuthenticationUrl.Authentication_Url, UriKind.Absolute, out Uri authUri))
            {
                return false;
            }
            return Uri.Compare(requestUri, authUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
                && requestUri.AbsolutePath.StartsWith(authUri.AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }
        private bool IsLoginRequest(string uri, bool checkSAMLExternal = false)
        {
            Uri uriResult;
            if (Uri.TryCreate(uri, UriKind.Absolute, out uriResult) &&
               Constant.AuthenticationUrl.Authentication_Url.Contains(uriResult.Host))
            {
                if (uriResult.ToString().Contains(loginIdentification)
                    || uriResult.ToString().EndsWith(loginSAMLIdentification)
                    || (checkSAMLExternal && uriResult.ToString().EndsWith(loginSAMLExternalIdentification)))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Keeps this window in front whenever the shared dialog is activated.
        /// </summary>
        private void DialogIsOpen_Activated(object sender, EventArgs e)
        {
            Activate();
        }
        /// <summary>
        /// Reacts only when the DefaultRouteChange or CaptivePortalChange bit is set in
        /// ActionChanged. It stops the current load, which then completes as OperationCanceled and
        /// is ignored, and restarts at the test page or the authentication URL. Dispatcher.Invoke
        /// runs this on the UI thread and blocks the caller until the navigation has started.
        /// </summary>
        private void HandleDeviceChange(object sender, IPC.IPCEventArgs e)
        {
            if (e == null) return;
            DeviceStatus deviceStatus = IPC.Deserialize<DeviceStatus>(e.Json);
            Trace.TraceInformation($"HandleDeviceChange {deviceStatus.NetworkStatus.IsInternetAvailable}");
            if ((deviceStatus.NetworkStatus.ActionChanged & DeviceStatus.ActionChanged.DefaultRouteChange) != 0
                || (deviceStatus.NetworkStatus.ActionChanged & DeviceStatus.ActionChanged.CaptivePortalChange) != 0)
            {
                Trace.TraceInformation("HandleDeviceChange re-navigate auth url");
                if (deviceStatus.NetworkStatus.IsCaptivePortal)
                {
                    Dispatcher.Invoke(() =>
                    {
                        WebView.CoreWebView2.Stop();
                        WebView.CoreWebView2.Navigate("http://www.msftconnecttest.com/connecttest.txt");
                    });
                }
                else
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        WebView.CoreWebView2.Stop();
                        WebView.CoreWebView2.Navigate(Constant.AuthenticationUrl.Authentication_Url);
                    }));
                }
            }
        }

        /// <summary>
        /// Invoke is synchronous, so ResultAuthentication is set before the raiser continues. The
        /// window closes with DialogResult false only while visible; otherwise it only records the
        /// reason.
        /// </summary>
        private void WebViewWindow_AuthenticationFailedClosed(object sender, string e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                ResultAuthentication = e;
                Trace.TraceInformation("WebViewWindow_AuthenticationFailedClosed " + e);
                if (Visibility.Equals(Visibility.Visible))
                {
                    DialogResult = false;
                    Close();
                }
            }));
        }

        /// <summary>
        /// Renders a local page with NavigateToString instead of the browser's own error page. The
        /// CSS braces are doubled because string.Format treats single braces as placeholders.
        /// </summary>
        private void WebViewWindow_LoadError(string failedUri, int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus)
        {
            Trace.TraceInformation($"WebViewWindow_LoadError {httpStatusCode} - {webErrorStatus}");
            // Placeholders: {0} failed URI, used as the retry link, and {1} the error text. {2} to
            // {5} are title, description, error label and button text.
            string htmlErrorContent = @"
                <!DOCTYPE html>
                <html lang='en'>
                <head>
                    <meta charset='UTF-8'>
                    <title>Cannot load authentication site</title>
                    <style type='text/css'>
                    
                        html{{height:100%}}
                        body{{height:100%;padding:30px;background:#fff;color:#333;font-family:Gotham,'Helvetica Neue',Helvetica,Arial,sans-serif;font-size:14px;line-height:26px;text-align:center}}
                        h1{{margin:0 0 10px;font-size:24px;font-weight:700;line-height:28px}}
                        p{{margin:0 0 10px;font-size:14px;line-height:16px}}
                        a{{color:#3354BD;text-decoration:none}}
                        a:hover{{text-decoration:underline}}
                        .icon{{width:100px;max-width:80vw}}
                        .box{{max-width:480px;margin:20px auto;padding:20px;display:flex;flex-direction:column;align-items:center;justify-content:center;background:#f9f9f9;border:#ccc 1px solid;border-radius:4px}}
                        .button{{margin:10px 10px 0;padding:2px 30px;color:#333;border:#333 1px solid;border-radius:4px;font-size:14px;font-weight:500}}
                        .button:hover,.button:focus,.button:active{{background:#fff;color:#000;text-decoration:none}}
                        .button:focus,.button:active{{outline:none;box-shadow:rgba(0,0,0,.2) 0 0 1px 4px}}
                    </style>
                </head>
                <body>
                    <svg version='1.1' xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' x='0px' y='0px' viewBox='0 0 118 103' style='enable-background:new 0 0 118 103;' xml:space='preserve' fill='none' class='icon'>
                        <path class='st0' d='M55.7,33.8c-0.8,0-1.2,0.6-1.2,1.4l1.4,38.3c0,0.6,0.6,1,1.2,1h4.1c0.6,0,1.2-0.4,1.2-1l1.4-38.3
                            c0-0.8-0.4-1.4-1.2-1.4H55.7z M59.2,78.3c-3.1,0-5.5,2.5-5.5,5.5c0,3.1,2.3,5.5,5.5,5.5c2.9,0,5.5-2.3,5.5-5.5
                            C64.7,80.8,62.2,78.3,59.2,78.3z M114.1,88.4L67.3,7.2c-3.5-6.2-12.7-6.2-16.2,0L4.2,88.4c-3.5,6.2,1,14.1,8.2,14.1h93.8
                            C113.2,102.5,117.8,94.7,114.1,88.4z M106.1,96.2H12.4c-2.5,0-3.9-2.5-2.7-4.7l46.9-81.2c1.2-2,4.1-2,5.3,0l46.9,81.2
                            C110,93.7,108.5,96.2,106.1,96.2z' fill='#E07283'/>
                    </svg>
                    <div class='box'>
                        <h1>{2}</h1>
                        <p>{3}</p>
                        <p>{4}: {1}</p>
                        <a class='button' href='{0}'>{5}</a>
                    </div>                    
                    
                </body>
                </html>                
            ";
            // Placeholders: {0} host, {1} status, {2} the remembered certificate URI as link
            // target, {3} to {8} localized texts.
            string htmlWarningContent = @"
                <!DOCTYPE html>
                <html lang='en'>
                <head>
                    <meta charset='UTF-8'>
                    <title>Your connection is not private</title>
                    <style type='text/css'>
                    
                        html{{height:100%}}
                        body{{height:100%;padding:30px;background:#fff;color:#333;font-family:Gotham,'Helvetica Neue',Helvetica,Arial,sans-serif;font-size:14px;line-height:26px;text-align:center}}
                        h1{{margin:0 0 10px;font-size:24px;font-weight:700;line-height:28px}}
                        p{{margin:0 0 10px;font-size:14px;line-height:16px}}
                        a{{color:#3354BD;text-decoration:none}}
                        a:hover{{text-decoration:underline}}
                        .icon{{width:100px;max-width:80vw}}
                        .box{{max-width:480px;margin:20px auto;padding:20px;display:flex;flex-direction:column;align-items:center;justify-content:center;background:#f9f9f9;border:#ccc 1px solid;border-radius:4px}}
                        .button{{margin:10px 10px 0;padding:2px 30px;color:#333;border:#333 1px solid;border-radius:4px;font-size:14px;font-weight:500}}
                        .button:hover,.button:focus,.button:active{{background:#fff;color:#000;text-decoration:none}}
                        .button:focus,.button:active{{outline:none;box-shadow:rgba(0,0,0,.2) 0 0 1px 4px}}
                    </style>
                </head>
                <body>
                    <svg version='1.1' xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' x='0px' y='0px' viewBox='0 0 118 103' style='enable-background:new 0 0 118 103;' xml:space='preserve' fill='none' class='icon'>
                        <path class='st0' d='M55.7,33.8c-0.8,0-1.2,0.6-1.2,1.4l1.4,38.3c0,0.6,0.6,1,1.2,1h4.1c0.6,0,1.2-0.4,1.2-1l1.4-38.3
                            c0-0.8-0.4-1.4-1.2-1.4H55.7z M59.2,78.3c-3.1,0-5.5,2.5-5.5,5.5c0,3.1,2.3,5.5,5.5,5.5c2.9,0,5.5-2.3,5.5-5.5
                            C64.7,80.8,62.2,78.3,59.2,78.3z M114.1,88.4L67.3,7.2c-3.5-6.2-12.7-6.2-16.2,0L4.2,88.4c-3.5,6.2,1,14.1,8.2,14.1h93.8
                            C113.2,102.5,117.8,94.7,114.1,88.4z M106.1,96.2H12.4c-2.5,0-3.9-2.5-2.7-4.7l46.9-81.2c1.2-2,4.1-2,5.3,0l46.9,81.2
                            C110,93.7,108.5,96.2,106.1,96.2z' fill='#E07283'/>
                    </svg>
                    <div class='box'>
                        <h1>{3}</h1>
                        <p>{4} <strong>{0}</strong> ({5}).</p>
                        <p>{6}: {1}</p>
                        <a href='{2}'>{7} {0} ({8})</a>
                    </div>                    
                    
                </body>
                </html>                
            ";

            // The warning page builds its host and link from UrlRequestCert, not failedUri.
            // Clicking the link re-requests that URI, whose second certificate error
            // OnServerCertificateErrorDetected then allows.
            if (webErrorStatus == CoreWebView2WebErrorStatus.CertificateIsInvalid)
            {
                // Just show the cert error
                Trace.TraceInformation("WebViewWindow_LoadError load warning page");
                Uri uri = new Uri(UrlRequestCert);
                WebView.CoreWebView2.NavigateToString(string.Format(htmlWarningContent,
                    uri.Host, webErrorStatus.ToString(), UrlRequestCert,
                    MelteRex.Properties.Languages.Resources.WebView_WarningPage_title,
                    MelteRex.Properties.Languages.Resources.WebView_WarningPage_desc_1,
                    MelteRex.Properties.Languages.Resources.WebView_WarningPage_desc_2,
                    MelteRex.Properties.Languages.Resources.WebView_ErrorPage_error,
                    MelteRex.Properties.Languages.Resources.WebView_WarningPage_button_1,
                    MelteRex.Properties.Languages.Resources.WebView_WarningPage_button_2));
            }
            else
            {
                Trace.TraceInformation("WebViewWindow_LoadError load error page");
                // Combines both codes, for example 0 and HostNameNotResolved give "0
                // HostNameNotResolved".
                string error = $"{httpStatusCode} {webErrorStatus.ToString()}";
                WebView.CoreWebView2.NavigateToString(string.Format(htmlErrorContent,
                    failedUri, error,
                    MelteRex.Properties.Languages.Resources.WebView_ErrorPage_title,
                    MelteRex.Properties.Languages.Resources.WebView_ErrorPage_desc,
                    MelteRex.Properties.Languages.Resources.WebView_ErrorPage_error,
                    MelteRex.Properties.Languages.Resources.WebView_ErrorPage_button));
            }
        }

        /// <summary>
        /// Two nested BeginInvoke calls queue the work rather than running it in the raiser. The
        /// result is stored first, and the visibility check and Close run in a later dispatcher
        /// pass. The window closes with DialogResult true only while visible.
        /// </summary>
        private void WebViewWindow_ResponseAuthenticate(object sender, string e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ResultAuthentication = e;
                Trace.TraceInformation("WebViewWindow_ResponseAuthenticate");
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Trace.TraceInformation($"WebViewWindow_ResponseAuthenticate Visibility {Visibility}");
                    if (Visibility.Equals(Visibility.Visible))
                    {
                        DialogResult = true;
                        Close();
                    }
                }));
            }));
        }

        /// <summary>
        /// Enables all the caption commands bound in the XAML unconditionally.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_Executed_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_Executed_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_Executed_Close(object sender, ExecutedRoutedEventArgs e)
        {
            if (DialogResult != null) DialogResult = false;
            Close();
        }

        /// <summary>
        /// A 5-pixel border is used only when maximized, and only one of the Restore and Maximize
        /// buttons is visible at a time, matching the state.
        /// </summary>
        private void MainWindowStateChangeRaised(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                MainWindowBorder.BorderThickness = new Thickness(5);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                MainWindowBorder.BorderThickness = new Thickness(0);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Cancels a pending login timeout so it does not raise AuthenticationFailedClosed after
        /// closing, and unhooks the dialog activation. The static event and IPC handlers stay
        /// attached until Dispose.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Trace.TraceInformation("Webview window closed");
            if (!_WaitingForResponseCancelToken.IsCancellationRequested)
            {
                _WaitingForResponseCancelTokenSource?.Cancel();
            }
            ViewProcessor.DialogIsOpen.Activated -= DialogIsOpen_Activated;
        }

        /// <summary>
        /// Must be called to remove this instance from the static events and the IPC event. Until
        /// then, later raises still reach this window's handlers and keep it reachable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                AuthenticationSuccessHandler -= WebViewWindow_ResponseAuthenticate;
                AuthenticationFailedClosed -= WebViewWindow_AuthenticationFailedClosed;

                IPC.GetInstance.DeviceChange -= HandleDeviceChange;
            }
        }
    }
}
