using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using RenbeRel.Models;
using RenbeRel.Services;
using RenbeRel.Services.CaptivePortal;
using RenbeRel.Services.Network;
using RenbeRel.Services.TrustNetworkDetector;

namespace RenbeRel.Tests
{
    [Collection("Service")]
    public sealed class DeviceTests : IDisposable
    {
        private readonly ServiceFixture _service;
        private readonly LocalSite _site = new LocalSite();

        public DeviceTests(ServiceFixture service) => _service = service;

        public void Dispose() => _site.Dispose();

        /// <summary>Network status: a (re)started DeviceManager publishes its state, then only changes.</summary>
        [Fact]
        public void DeviceStatusIsPublishedAtStartThenOnlyOnChange()
        {
            _service.Events.WaitFor<TamperProof>(e => e.Action == "Start");
            int mark = _service.Events.Mark();

            ServiceFixture.Crash(DeviceManager.GetInstance.OnTamperEvent);

            var status = _service.Events.WaitFor<DeviceStatus>(_ => true, mark).State.NetworkStatus;
            Assert.Equal(NetworkService.GetInstance.IsNetworkAvailable(), status.NetworkAvailable);
            Assert.False(status.IsTrustedNetwork);
            // The check that follows the start finds nothing changed here, so nothing more is published.
            Thread.Sleep(3000);
            Assert.Single(_service.Events.Received<DeviceStatus>(mark));
        }

        /// <summary>
        /// Network status, trusted network and network change as the program joins them: the policy's
        /// trusted-network settings reach DeviceManager through a configuration update, and a network
        /// change re-checks the trusted URL. (The resume from sleep cannot be raised here:
        /// SystemEvents' types throw off Windows.)
        /// </summary>
        [Fact]
        public void TrustedNetworkFollowsItsUrlOnSettingsAndNetworkChange()
        {
            _service.Events.WaitFor<TamperProof>(e => e.Action == "Start");
            JsonNode TrustSettings(JsonObject policy) => policy["config"]["ts"]["connection_profile"]["trusted_network_settings"];
            var original = TrustSettings(_service.Policy).DeepClone();
            _site.Answer("/trust", 200, "corp-net");
            Service.Options.NoTrust = false;
            try
            {
                int mark = _service.Events.Mark();
                _service.UpdatePolicy(p => p["config"]["ts"]["connection_profile"]["trusted_network_settings"] = new JsonObject
                {
                    ["mode"] = "http",
                    ["detection"] = new JsonObject { ["http"] = new JsonObject { ["url"] = _site.Url + "trust", ["validation_string"] = "corp-net" } },
                });
                var trusted = _service.Events.WaitFor<DeviceStatus>(e => e.State.NetworkStatus.IsTrustedNetwork, mark, 40);
                Assert.Equal(DeviceStatus.ActionChanged.TrustedNetworkChange, trusted.State.NetworkStatus.ActionChanged);

                _site.Answer("/trust", 404, "");
                mark = _service.Events.Mark();
                // The system's address change, handed to NetworkService as NetworkChange would.
                typeof(NetworkService).GetMethod("DoNetworkAddressChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(NetworkService.GetInstance, new object[] { null, EventArgs.Empty });
                var untrusted = _service.Events.WaitFor<DeviceStatus>(e => !e.State.NetworkStatus.IsTrustedNetwork, mark);
                Assert.Equal(DeviceStatus.ActionChanged.TrustedNetworkChange, untrusted.State.NetworkStatus.ActionChanged);
            }
            finally
            {
                int mark = _service.Events.Mark();
                _service.UpdatePolicy(p => p["config"]["ts"]["connection_profile"]["trusted_network_settings"] = original);
                _service.Events.WaitFor<Configuration>(e => e.Action == Configuration.ACTION_CONFIG_UPDATE &&
                    e.State.ts.connection_profile.trusted_network_settings.mode == null, mark, 40);
                if (_service.Events.Received<DeviceStatus>().Last().State.NetworkStatus.IsTrustedNetwork)
                {
                    _service.Events.WaitFor<DeviceStatus>(e => !e.State.NetworkStatus.IsTrustedNetwork, mark);
                }
                Service.Options.NoTrust = true;
            }
        }

        /// <summary>Trusted network: each detection mode trusts only a network whose target answers
        /// as set; -n and a cancelled check (an http timeout included) give false without throwing.</summary>
        [Theory]
        [InlineData("http", "{site}trust", "corp-net", "{site}trust", "other-net")]
        [InlineData("https", "{site}trust", "corp-net", "{site}missing", "corp-net")]
        [InlineData("dns", "localhost", "127.0.0.1", "localhost", "127.0.0.9")]
        [InlineData("ping", "127.0.0.1", null, "", null)]
        public async Task TrustedNetworkModeTrustsOnlyAMatchingAnswer(string mode, string target, string check, string otherTarget, string otherCheck)
        {
            _site.Answer("/trust", 200, "welcome to corp-net");
            var trustService = new TrustNetworkService(null);
            var trusted = Trust(mode, target.Replace("{site}", _site.Url), check);
            Service.Options.NoTrust = false;
            try
            {
                Assert.True(await trustService.IsConnectedToTrustNetwork(trusted, CancellationToken.None));
                Assert.False(await trustService.IsConnectedToTrustNetwork(Trust(mode, otherTarget.Replace("{site}", _site.Url), otherCheck), CancellationToken.None));
                Assert.False(await trustService.IsConnectedToTrustNetwork(trusted, new CancellationToken(true)));
            }
            finally
            {
                Service.Options.NoTrust = true;
            }
            Assert.False(await trustService.IsConnectedToTrustNetwork(trusted, CancellationToken.None));
        }

        /// <summary>Captive portal: what one probe's answer says about a captive portal.</summary>
        [Theory]
        [InlineData(200, "Success", "Success", false)]
        [InlineData(200, "Please sign in", "Success", true)]
        [InlineData(302, "", "Success", true)]
        [InlineData(200, "Please sign in", "", true)]
        [InlineData(204, "", "", false)]
        [InlineData(504, "", "Success", null)]
        public async Task CaptivePortalProbeAnswer(int status, string body, string expected, bool? portal)
        {
            _site.Answer("/probe", status, body);
            Assert.Equal(portal, await Probe(TimeSpan.FromSeconds(5), ("probe", expected)));
        }

        /// <summary>Captive portal: over all probes an open answer wins, then a portal; a probe slower
        /// than the timeout is undecided, a refused one or a redirect from the authentication server is
        /// open.</summary>
        [Fact]
        public async Task CaptivePortalProbesOpenWinsAndSlowIsUndecided()
        {
            _site.Answer("/open", 200, "Success");
            _site.Answer("/portal", 302, "");
            _site.Answer("/slow", 200, "Success", 15000);
            // Far apart, so a loaded machine still answers the quick probes within the timeout.
            var timeout = TimeSpan.FromSeconds(5);

            Assert.False(await Probe(timeout, ("portal", "Success"), ("open", "Success")));
            Assert.True(await Probe(timeout, ("portal", "Success"), ("slow", "Success")));
            Assert.Null(await Probe(timeout, ("slow", "Success")));
            Assert.False(await Probe(timeout, ("http://127.0.0.1:9/", "Success")));

            Service.Options.AuthenticationServer = _site.Url + "portal";
            try
            {
                Assert.False(await Probe(timeout, ("portal", "Sytevik Security")));
            }
            finally
            {
                Service.Options.AuthenticationServer = null;
            }
        }

        /// <summary>Posture: a restarted PostureManager publishes the collected posture; a change of the
        /// ZTA file republishes it only while the configuration lists that check.</summary>
        [Fact]
        public void PostureIsCollectedAtStartAndRepublishedOnAConfiguredChange()
        {
            _service.Events.WaitFor<TamperProof>(e => e.Action == "Start");
            _service.Events.WaitFor<Posture>(_ => true); // the start's own, so that the one below is the restart's
            int mark = _service.Events.Mark();
            ServiceFixture.Crash(PostureManager.GetInstance.OnTamperEvent);
            var details = _service.Events.WaitFor<Posture>(_ => true, mark).State.posture_details;
            Assert.Equal("windows", details.os_details.os_type);

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CrowdStrike\\ZeroTrustAssessment");
            bool created = !Directory.Exists(folder);
            try
            {
                mark = _service.Events.Mark();
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "data.zta"), "score-1");
                _service.UpdatePolicy(p => p["config"]["posture_check"] = new JsonArray(new JsonObject { ["type"] = "crowdstrike_zta" }));
                _service.Events.WaitFor<Configuration>(e => e.Action == Configuration.ACTION_CONFIG_UPDATE && e.State.posture_check?.Count == 1, mark, 40);

                // PostureManager takes the configuration from a queue of its own, which on a loaded
                // machine may lag the recorder's: the file is written again until the change is published.
                for (int attempt = 1; ; attempt++)
                {
                    File.WriteAllText(Path.Combine(folder, "data.zta"), "score-2");
                    try
                    {
                        _service.Events.WaitFor<Posture>(e => e.State.posture_details.crowdstrike_zta.crowdstrike_zta_file == "score-2", mark, 4);
                        break;
                    }
                    catch (TimeoutException) when (attempt < 5) { }
                }
                Assert.DoesNotContain(_service.Events.Received<Posture>(mark), e => e.State.posture_details.crowdstrike_zta.crowdstrike_zta_file == "score-1");
            }
            finally
            {
                if (created)
                {
                    Directory.Delete(folder, true);
                }
                mark = _service.Events.Mark();
                _service.UpdatePolicy(p => p["config"].AsObject().Remove("posture_check"));
                _service.Events.WaitFor<Configuration>(e => e.Action == Configuration.ACTION_CONFIG_UPDATE && e.State.posture_check == null, mark, 40);
            }
        }

        private async Task<bool?> Probe(TimeSpan timeout, params (string Path, string Expected)[] probes)
        {
            var service = new CaptivePortalService(HttpService.GetInstance.HttpClientForCaptivePortal, HttpService.GetInstance.HttpProxySpcialClient);
            var list = probes.Select(p => Tuple.Create(p.Path.StartsWith("http") ? p.Path : _site.Url + p.Path, p.Expected)).ToList();
            return await service.IsCaptivePortal(list, timeout, CancellationToken.None);
        }

        /// <summary>Settings whose every detection names the same target; the mode picks one.</summary>
        private static TrustedNetworkSettings Trust(string mode, string target, string check) => new TrustedNetworkSettings
        {
            mode = mode,
            detection = new Detection
            {
                http = new Models.Http { url = target, validation_string = check },
                https = new Https { url = target, validation_string = check, verify_validation_string = true },
                dns = new Models.Dns { hostname = target, ip = check },
                ping = new Models.Ping { hostname = target },
            },
        };

        /// <summary>A web site on this machine: each path answers as set, any other with 404.</summary>
        private sealed class LocalSite : IDisposable
        {
            private readonly System.Net.HttpListener _listener = new System.Net.HttpListener();
            private readonly ConcurrentDictionary<string, (int Status, string Body, int DelayMs)> _answers = new();

            public string Url { get; }

            public LocalSite()
            {
                var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                free.Start();
                Url = $"http://127.0.0.1:{((System.Net.IPEndPoint)free.LocalEndpoint).Port}/";
                free.Stop();
                _listener.Prefixes.Add(Url);
                _listener.Start();
                _ = Task.Run(Serve);
            }

            public void Answer(string path, int status, string body, int delayMs = 0) => _answers[path] = (status, body, delayMs);

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(async () =>
                    {
                        var (status, body, delayMs) = _answers.GetValueOrDefault(context.Request.Url.AbsolutePath, (404, "", 0));
                        await Task.Delay(delayMs);
                        context.Response.StatusCode = status;
                        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                        context.Response.Close();
                    });
                }
            }

            public void Dispose() => _listener.Close();
        }
    }

    internal static class NoOutsideAddresses
    {
        /// <summary>
        /// DeviceManager probes fixed public addresses for captive portals. The HTTP stack's proxy
        /// setting points every request for a non-loopback address at a port of this machine where
        /// nothing listens, so those probes fail here at once and no test reaches outside.
        /// </summary>
        [ModuleInitializer]
        internal static void PointThemHere()
        {
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:9");
            Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
        }
    }
}
