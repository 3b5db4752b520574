using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using RenbeRel.Models;
using static RenbeRel.Tests.ServiceFixture;

namespace RenbeRel.Tests
{
    /// <summary>
    /// Provisioning and authentication through AuthenticationManager, ProvisioningManager and
    /// ClientEventManager as the service joins them, against the stand-in server's policy, and the
    /// statuses the jobs rest on (401, 403, 404, 413, 422). Each test starts signed in with
    /// login-token-1 on a live session and leaves the policy file as it found it.
    /// </summary>
    [Collection("Service")]
    public sealed class ProvisioningTests : IDisposable
    {
        private const string StsAppId = "B3F34B03-75D6-4ABB-8677-B15FE38DBB75";
        private static readonly HttpClient Http = new HttpClient();
        private readonly ServiceFixture _service;
        private readonly JsonObject _policy;

        public ProvisioningTests(ServiceFixture service)
        {
            _service = service;
            _policy = service.Policy.DeepClone().AsObject();
            // A sign-in while the start's registration runs would cancel it (reported as a
            // session error), so that one is awaited first.
            _service.Events.WaitFor<RegisterResponse>(_ => true, 0, 60);
            var auth = StateStore.GetInstance.AuthenticationData;
            var session = StateStore.GetInstance.RegisterResponseData;
            if (auth?.State != Authentication.AUTHENTICATION_STATE_AUTHENTICATED || auth.Token != ServiceFixture.LoginToken ||
                session?.user_id != "user-1" || ServerStatus(session.session_token) is not (HttpStatusCode.OK or HttpStatusCode.NotModified))
                _service.SignInAgain();
        }

        public void Dispose()
        {
            if (_service.Policy.ToJsonString() != _policy.ToJsonString())
                RestorePolicy();
        }

        #region helpers

        private void RestorePolicy() => _service.RestorePolicy(_policy);

        /// <summary>The server's answer to a config poll with this session token.</summary>
        private static HttpStatusCode ServerStatus(string sessionToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{ServiceFixture.Port}/v2/config");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            return Http.Send(request).StatusCode;
        }

        /// <summary>Changes the policy and waits until the server has reloaded it.</summary>
        private void ServerPolicy(Action<JsonObject> change)
        {
            _service.UpdatePolicy(change);
            Thread.Sleep(2000); // the server reloads its policy file within a second
        }

        private void RestorePolicyAndSignInAgain()
        {
            RestorePolicy();
            Thread.Sleep(2000); // the server reloads its policy file within a second
            _service.SignInAgain();
        }

        private PubSubEventArgs<Configuration> WaitForConfigUpdate(Func<Configuration, bool> match, int since) =>
            _service.Events.WaitFor<Configuration>(e => e.Action == Configuration.ACTION_CONFIG_UPDATE && match(e.State), since, 30);

        private PubSubEventArgs<Authentication> WaitForAuthentication(Func<Authentication, bool> match, int since) =>
            _service.Events.WaitFor<Authentication>(e => match(e.State), since, 30);

        private static string TunnelStatus => StateStore.GetInstance.TunnelData?.Info?.Status;

        private static void UntilTunnelConnected() => Until(() => TunnelStatus == "Connected", 90);

        /// <summary>Pauses the connected tunnel; again when a policy update was being applied.</summary>
        private void Pause()
        {
            for (int attempt = 1; ; attempt++)
            {
                UntilTunnelConnected();
                _service.TunnelCommand("pause");
                try
                {
                    Until(() => TunnelStatus == "Paused", 5);
                    return;
                }
                catch (TimeoutException) when (attempt < 3)
                {
                }
            }
        }

        /// <summary>Resumes the paused tunnel; the event it makes is sent with all still pending.</summary>
        private void ResumeAndSendEvents()
        {
            int resumed = _service.Events.Mark();
            _service.TunnelCommand("pause_cancel");
            _service.Events.WaitFor<EventLogs>(e => e.Action == EventLogs.CLIENT_EVENTS_UPDATE, resumed);
            Until(() => PendingEvents(resumed).Count == 0, 20);
            UntilTunnelConnected();
        }

        /// <summary>The client events not yet sent, from the list ClientEventManager shares.</summary>
        private List<ClientEvent> PendingEvents(int since)
        {
            var events = _service.Events.Received<EventLogs>(since).LastOrDefault()?.State;
            if (events == null)
                return new List<ClientEvent>();
            lock (events.GlobalLock)
                return events.ClientEvents.ToList();
        }
        #endregion

        // Session at start: a restarted AuthenticationManager keeps the session and re-arms its timer.
        [Fact]
        public void RestartedAuthenticationManagerExtendsTheCurrentSession()
        {
            int mark = _service.Events.Mark();
            Crash(AuthenticationManager.GetInstance.OnTamperEvent);
            _service.Events.WaitFor<TamperProof>(e => e.Action == nameof(AuthenticationManager), mark);

            var auth = _service.Events.WaitFor<Authentication>(e => e.Action == Authentication.EXTEND_SESSION, mark);
            Assert.Equal(Authentication.AUTHENTICATION_STATE_AUTHENTICATED, auth.State.State);
        }

        // Registration: sign-in with a new token registers it (bootstrap 404, register); the key pair
        // that another user's session holds is refused with 422 and registration retries with a new one.
        [Fact]
        public void SignInRegistersTheNewTokenWithANewKeyAfter422()
        {
            var before = StateStore.GetInstance.RegisterResponseData;
            int mark = _service.Events.Mark();

            var other = _service.SignIn(ServiceFixture.OtherToken);
            Assert.Equal("user-2", other.user_id);
            Assert.Equal(ServiceFixture.OtherToken, StateStore.GetInstance.AuthenticationData.Token);
            Assert.Contains(_service.Events.Received<Configuration>(mark), e => e.Action == Configuration.ACTION_GET_CONFIG);
            Assert.NotEqual(before.config._keyPair.PublicKey, other.config._keyPair.PublicKey);
            Assert.NotNull(other.config.client_ip);

            Assert.Equal("user-1", _service.SignIn(ServiceFixture.LoginToken).user_id);
        }

        // Polling: the poll brings a changed configuration (200), then answers 304 to its ETag.
        [Fact]
        public void PollDeliversAChangedConfigurationThenNotModified()
        {
            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p => p["config"]["polling_interval"] = 29);
            var update = WaitForConfigUpdate(c => c.polling_interval == 29, mark).State;
            Assert.False(string.IsNullOrEmpty(update.IfNoneMatchEtag));

            int after = _service.Events.Mark();
            Thread.Sleep(11000); // longer than the -s 10 poll interval
            Assert.All(_service.Events.Received<Configuration>(after).Where(e => e.Action == Configuration.ACTION_CONFIG_UPDATE),
                e => Assert.Same(update, e.State));
        }

        // Address lease: the address is renewed before its lease runs out.
        [Fact]
        public void ClientAddressIsRenewedBeforeTheLeaseEnds()
        {
            ServerPolicy(p => p["ip_lease_seconds"] = 15);
            var registered = _service.SignInAgain().config;
            int mark = _service.Events.Mark();

            var renewed = WaitForConfigUpdate(c => c.client_ip_expiry > registered.client_ip_expiry.AddSeconds(5), mark).State;
            Assert.Equal(registered.client_ip, renewed.client_ip);
        }

        // Posture check: a posture the device reports is uploaded, and the configuration polled right
        // after carries the server's judgement of it.
        [Fact]
        public void PostureIsUploadedAndJudgedAgainstThePolicy()
        {
            var device = _service.Events.Received<Posture>().Last().State;
            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p => p["config"]["posture_check"] = new JsonArray(new JsonObject { ["type"] = "firewall" }));
            WaitForConfigUpdate(c => c.posture_status?.posture_check_failed == true, mark);

            mark = _service.Events.Mark();
            var firewallOn = new Posture { posture_details = new Posture.PostureDetails { firewall = new Posture.Firewall { enabled = true } } };
            _service.Events.Publish(new PubSubEventArgs<Posture>(firewallOn, ""));
            WaitForConfigUpdate(c => c.posture_status?.posture_check_failed == false, mark);
            _service.Events.Publish(new PubSubEventArgs<Posture>(device, ""));
        }

        // App catalog: apps of the catalog that the policy does not name are added as not applicable,
        // with the hash of their logo.
        [Fact]
        public void CatalogAppsAreMergedIntoTheConfiguration()
        {
            var config = _service.Events.Received<Configuration>().Last(e => e.Action == Configuration.ACTION_CONFIG_UPDATE).State;
            var wiki = config.applications.Single(a => a.name == "Wiki");
            Assert.False(wiki.IsApplicable);
            Assert.NotNull(wiki.logo_hash);
        }

        // Traffic steering: the traffic-steering app follows the policy's steering ports.
        [Fact]
        public void TrafficSteeringAppFollowsThePolicyPorts()
        {
            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p => Profile(p)["selective_traffic_steering"] = new JsonArray());
            WaitForConfigUpdate(c => c.ts.connection_profile.selective_traffic_steering.Count == 0 && c.applications.All(a => a.id != StsAppId), mark);

            mark = _service.Events.Mark();
            RestorePolicy();
            var sts = WaitForConfigUpdate(c => c.applications.Any(a => a.id == StsAppId), mark).State.applications.Single(a => a.id == StsAppId);
            Assert.Contains(new DestinationDetails { protocol = "TCP", ports = "443", destination = "0.0.0.0/0" }, sts.application_access.sts_access.destination_details);
        }

        // Traffic steering: the registry's STS ports steer also under a policy without a steering list.
        [Fact]
        public void RegistryStsPortsSteerWithoutAPolicySteeringList()
        {
            using var registry = OwnRegistry();
            File.WriteAllText(Environment.GetEnvironmentVariable("WIN32_STUB_REGISTRY"), """
                [HKEY_LOCAL_MACHINE\SOFTWARE\Sytevik Security\Sytevik Security Client\Settings\STS]
                "Ports"="8443"
                """);
            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p => Profile(p)["selective_traffic_steering"] = null);

            var sts = WaitForConfigUpdate(c => c.ts.connection_profile.selective_traffic_steering == null, mark).State.applications.Single(a => a.id == StsAppId);
            Assert.Contains(new DestinationDetails { protocol = "TCP", ports = "8443", destination = "0.0.0.0/0" }, sts.application_access.sts_access.destination_details);
        }

        // Routes of the apps: a connected app whose DNS info names no servers still gives its routes.
        [Fact]
        public void ConnectedAppWithDnsInfoWithoutServersGivesItsRoutes()
        {
            var flows = new FlowData();
            flows.applicationFlowInfo["a"] = new ApplicationFlowInfo
            {
                ApplicationId = "a", FlowState = FlowState.connected, DnsInfoInUse = new DnsInfo { id = "dns-1" },
                DestinationDetails = new List<DestinationDetails> { new DestinationDetails { destination = "10.1.2.3" } }
            };

            Assert.Equal(new[] { "10.1.2.3/32" }, flows.GetAllConnectedIPs());
        }

        // Client events and 413: pause and resume make client events; a server that takes none (413
        // down to a batch of 0) keeps them pending, one that takes one per request gets them one by one.
        [Fact]
        public void PauseAndResumeEventsAreSentInBatchesTheServerTakes()
        {
            ServerPolicy(p => p["max_events_per_request"] = 0);
            int mark = _service.Events.Mark();
            Pause();
            Until(() => PendingEvents(mark).Any(e => e.type == ClientEventManager.PAUSED), 20);
            Thread.Sleep(1000);
            Assert.Contains(PendingEvents(mark), e => e.type == ClientEventManager.PAUSED);

            ServerPolicy(p => p["max_events_per_request"] = 1);
            ResumeAndSendEvents();
        }

        // 404: with the event route gone, the events are dropped and ClientEventManager is told to
        // stop; once restarted, it records and sends again.
        [Fact]
        public void EventsStopWhenTheServerHasNoEventRoute()
        {
            ServerPolicy(p => p["events_enabled"] = false);
            int mark = _service.Events.Mark();
            Pause();
            _service.Events.WaitFor<EventLogs>(e => e.Action == EventLogs.EVENT_API_NOT_AVAILABLE, mark);

            ServerPolicy(p => p["events_enabled"] = true);
            ClientEventManager.GetInstance.OnTunnelEvent(null, new PubSubEventArgs<Tunnel>(null, "unreadable")); // its handler reads the state: the loop ends as in Crash
            _service.Events.WaitFor<TamperProof>(e => e.Action == nameof(ClientEventManager), mark);
            ResumeAndSendEvents();
        }

        // Sign-out: it ends the session on the server and signs the user out.
        [Fact]
        public void SignOutEndsTheServerSession()
        {
            var session = StateStore.GetInstance.RegisterResponseData.session_token;
            int mark = _service.Events.Mark();
            _service.Events.Publish(new PubSubEventArgs<UICommandLogoutMessage>(new UICommandLogoutMessage(new UICommandLogout()), ""));

            WaitForAuthentication(a => a.State == Authentication.AUTHENTICATION_STATE_UNAUTHENTICATED && a.Token == "", mark);
            Until(() => ServerStatus(session) == HttpStatusCode.Unauthorized, 10);
            _service.SignInAgain();
        }

        // Session expiry: the policy's session length warns before the end and ends the session when
        // it is up.
        [Fact]
        public void SessionLengthWarnsThenEndsTheSession()
        {
            double registered = StateStore.GetInstance.AuthenticationData.lastAuthetincationTime;
            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p => Profile(p)["reauthentication"]["timeout"] = (int)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds - (int)registered + 100);
            WaitForAuthentication(a => a.State == Authentication.AUTHENTICATION_STATE_REAUTHENTICATE && a.Timeout is > 10 and <= 100, mark);

            mark = _service.Events.Mark();
            _service.UpdatePolicy(p => Profile(p)["reauthentication"]["timeout"] = 1);
            WaitForAuthentication(a => a.State == Authentication.AUTHENTICATION_STATE_REAUTHENTICATE && a.Timeout == 0, mark);
            RestorePolicyAndSignInAgain();
        }

        // Session error and 401: a poll the server refuses (the user left the policy) is a session
        // error, which asks the user to sign in again.
        [Fact]
        public void RefusedSessionAsksForReauthentication()
        {
            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p => p["users"] = new JsonArray(p["users"].AsArray().Where(u => (string)u["user_id"] != "user-1").Select(u => u.DeepClone()).ToArray()));

            _service.Events.WaitFor<Configuration>(e => e.Action == Configuration.ACTION_SESSION_ERROR && e.State.Status == "InvalidToken", mark, 30);
            WaitForAuthentication(a => a.State == Authentication.AUTHENTICATION_STATE_REAUTHENTICATE && a.Timeout == 0, mark);
            RestorePolicyAndSignInAgain();
        }

        // 403: a user whose access is forbidden is told so, and the tunnel stops on it.
        [Fact]
        public void ForbiddenAccessStopsTheTunnel()
        {
            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p => p["users"][0]["access_forbidden"] = true);

            _service.Events.WaitFor<Configuration>(e => e.Action == Configuration.ACTION_ACCESS_FORBIDDEN && e.State.Status == "AccessForbidden", mark, 30);
            _service.Events.WaitFor<Tunnel>(e => e.Action == "STOPPED", mark);
            RestorePolicyAndSignInAgain();
        }
    }
}
