using System.Text.Json.Nodes;
using RenbeRel.Models;
using RenbeRel.Services.Tunnel;
using static RenbeRel.Tests.ServiceFixture;

namespace RenbeRel.Tests
{
    /// <summary>
    /// The tunnel jobs through TunnelManager and ProbeManager as the service joins them: policies from
    /// the stand-in server, UI commands and other events on the bus, the adapter and routes in the
    /// win32 stand-in, probes answered by the stand-in server. Each test starts and ends with the
    /// tunnel connected, enabled and not paused, and leaves the policy file as it found it.
    /// </summary>
    [Collection("Service")]
    public sealed class TunnelTests : IDisposable
    {
        private readonly ServiceFixture _service;
        private readonly JsonObject _policy;

        public TunnelTests(ServiceFixture service)
        {
            _service = service;
            _policy = service.Policy.DeepClone().AsObject();
            UntilSettled();
        }

        public void Dispose()
        {
            if (Info.Status is "Paused" or "Disabled")
                _service.TunnelCommand(Info.Status == "Paused" ? "pause_cancel" : "enable");
            if (_service.Policy.ToJsonString() != _policy.ToJsonString())
            {
                int mark = _service.Events.Mark();
                RestorePolicy();
                _service.Events.WaitFor<Configuration>(e => e.Action == "ConfigUpdate", mark, 30);
            }
            Until(() => Info.Status == "Connected", 60);
        }

        private void RestorePolicy()
        {
            _service.RestorePolicy(_policy);
            Thread.Sleep(1500); // the server reloads its policy file every second
        }

        private static Tunnel.TunnelInfo Info => StateStore.GetInstance.TunnelData?.Info;
        /// <summary>Waits until the tunnel is connected and no change, such as a policy update
        /// still being applied, is under way.</summary>
        private void UntilSettled()
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                int mark = _service.Events.Mark();
                Thread.Sleep(1500);
                if (Info?.Status == "Connected" && Actions(mark).Count == 0)
                    return;
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException($"Tunnel still {Info?.Status} after 60 s");
            }
        }

        private void Await(string action, int since, int seconds = 20) => _service.Events.WaitFor<Tunnel>(e => e.Action == action, since, seconds);

        private List<string> Actions(int since) => _service.Events.Received<Tunnel>(since).Select(e => e.Action).Where(a => a != "STATS").ToList();

        // Applying a policy: status steps, update of the running adapter, probes, Connected.
        [Fact]
        public void PolicyChangeIsAppliedThroughTheStatusStepsToConnected()
        {
            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p => Profile(p)["routing"]["exempted_networks"] = new JsonArray("10.9.0.0/16", "localhost"));

            Await("PROBE_CONNECTED", mark, 60);
            Assert.Equal(new[] { "", "", "", "STARTED" }, Actions(mark).Take(4));
            Assert.Contains("10.9.0.0/16", Info.ExemptedNetworks);
            Assert.Contains("127.0.0.1/32", Info.ExemptedNetworks);
        }

        // Tunnel statistics: STATS every second while connected, with the tunnel's duration.
        [Fact]
        public void ConnectedTunnelPublishesStatsEverySecond()
        {
            int mark = _service.Events.Mark();
            Await("STATS", mark, 5);
            int duration = Info.Duration;

            Thread.Sleep(3000);
            Assert.InRange(_service.Events.Received<Tunnel>(mark).Count(e => e.Action == "STATS"), 3, 6);
            Assert.True(Info.Duration > duration);
        }

        // Pause and resume, with the reply to the UI: pause takes the default route off, also across a
        // failover; pause_cancel puts it back and keeps the reply for the UI until it is sent.
        [Fact]
        public void PauseAndResumeFromTheUI()
        {
            int mark = _service.Events.Mark();
            _service.TunnelCommand("pause");
            Await("PAUSED", mark);
            Assert.Equal("Paused", Info.Status);
            // The remaining time counts down each second from here, so the pause's own span is compared.
            Assert.Equal((long)Profile(_service.Policy)["pause_settings"]["pause_timeout"], (long)(Info.PauseDisableEndTime - Info.PauseDisableStartTime).TotalSeconds);
            Assert.DoesNotContain("0.0.0.0/0", TunnelService.GetConfigAsString());

            _service.TunnelCommand("failover");
            Await("STARTED", mark);
            Until(() => Info.Status == "Paused", 5);
            Assert.DoesNotContain("0.0.0.0/0", TunnelService.GetConfigAsString());

            mark = _service.Events.Mark();
            _service.TunnelCommand("pause_cancel", "resume-1");
            Await("STARTED", mark);
            Until(() => Info.Status == "Connected", 5);
            Assert.Contains("0.0.0.0/0", TunnelService.GetConfigAsString());
            Until(() => Info._commandResponses.ContainsKey("resume-1"), 5);

            _service.TunnelCommand("response_sent", "resume-1");
            Until(() => !Info._commandResponses.ContainsKey("resume-1"), 5);
        }

        // Pause and resume: a pause ends by itself (pause_cancel published by the manager) when its
        // time is up, and at once when a new policy no longer allows it.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PauseEndsByItself(bool timeUp)
        {
            if (timeUp)
            {
                _service.UpdatePolicy(p => Profile(p)["pause_settings"]["pause_timeout"] = 2);
                Until(() => StateStore.GetInstance.ConfigurationData?.ts?.connection_profile.pause_settings.pause_timeout == 2, 40);
            }
            int mark = _service.Events.Mark();
            _service.TunnelCommand("pause");
            Await("PAUSED", mark);
            if (!timeUp)
                _service.UpdatePolicy(p => Profile(p)["pause_settings"]["pause_allowed"] = false);

            _service.Events.WaitFor<UICommandTunnelMessage>(e => e.State.Params.Type == "pause_cancel", mark, 30);
            Until(() => Info.Status == "Connected", 10);
        }

        // A pause that an MPA-only policy ends resumes into no tunnel, as that profile has no app
        // connected: the tunnel stays disconnected. The tunnel is a full one, so that no steering
        // flow goes away with the new policy (the flows' change would disconnect it as well).
        [Fact]
        public void PauseEndedByAnMpaOnlyPolicyLeavesTheTunnelDisconnected()
        {
            _service.UpdatePolicy(p => Profile(p)["selective_traffic_steering"] = new JsonArray());
            Until(() => StateStore.GetInstance.ConfigurationData?.ts?.connection_profile.selective_traffic_steering.Count == 0, 40);
            UntilSettled();
            int mark = _service.Events.Mark();
            _service.TunnelCommand("pause");
            Await("PAUSED", mark);
            _service.UpdatePolicy(p => Profile(p)["profile_mode"] = "mpa");

            _service.Events.WaitFor<UICommandTunnelMessage>(e => e.State.Params.Type == "pause_cancel", mark, 30);
            Await("STOPPED", mark);
            Thread.Sleep(2000);
            Assert.Equal("Disconnected", Info.Status);
        }

        // Disable and enable: disable stops the adapter, pause is refused while disabled, enable
        // brings it back.
        [Fact]
        public void DisableAndEnableFromTheUI()
        {
            int mark = _service.Events.Mark();
            _service.TunnelCommand("disable");
            Await("STOPPED", mark);
            Assert.Equal("Disabled", Info.Status);
            Assert.False(TunnelService.IsTunnelInterfaceUp(out _));

            _service.TunnelCommand("pause");
            Thread.Sleep(500);
            Assert.DoesNotContain("PAUSED", Actions(mark));

            mark = _service.Events.Mark();
            _service.TunnelCommand("enable");
            Await("STARTED", mark);
            Until(() => Info.Status == "Connected", 5);
            Assert.True(TunnelService.IsTunnelInterfaceUp(out _));
        }

        // Failover: the first gateway stops answering its probes; the tunnel fails over to the second.
        // Here vpn_server resolves to one address, which selects one gateway; gateways whose public_ip it
        // does not resolve to are all selected by the code's fallback, on a tunnel state recovered anew.
        // The probes get a port of their own, which no other stand-in server on this machine answers.
        [Fact]
        public void FailsOverToTheSecondGatewayWhenTheFirstStopsAnswering()
        {
            int port = FreeUdpPort();
            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p =>
            {
                p["config"]["ts"]["probe_settings"]["port"] = port;
                foreach (var wg in p["config"]["ts"]["wireguard"].AsArray())
                    wg["public_ip"] = ((string)wg["ip"]).Replace("127.0.0.", "127.0.1.");
            });
            _service.Events.WaitFor<ProbeState>(e => e.Action == "ACTIVE" && e.State.Settings.port == port, mark, 30);
            CrashTunnelManager();
            Until(() => Info.Wireguard?.Count == 2 && Info.Status == "Connected", 40);

            mark = _service.Events.Mark();
            _service.UpdatePolicy(p => p["gateways_down"] = new JsonArray("127.0.0.2"));
            _service.Events.WaitFor<ProbeState>(e => e.Action == "INACTIVE", mark, 30);
            Await("FAILOVER", mark);
            Await("PROBE_CONNECTED", mark, 30);
            Assert.Equal("127.0.0.3", Info.Wireguard[Info.PrimaryTunnel].ip);
        }

        /// <summary>A command without parameters ends the manager's loop with an exception; it is
        /// restarted and told so.</summary>
        private void CrashTunnelManager()
        {
            int mark = _service.Events.Mark();
            _service.Events.Publish(new PubSubEventArgs<UICommandTunnelMessage>(new UICommandTunnelMessage(), ""));
            _service.Events.WaitFor<TamperProof>(e => e.Action == nameof(TunnelManager), mark);
        }

        // Fail-closed blocking tunnel and sign-out: signed out under a fail-closed policy, a blocking
        // tunnel to a stand-in peer holds all traffic, without touching the policy it came with;
        // signing out of it stops it.
        [Fact]
        public void FailClosedPolicyBlocksWhileSignedOut()
        {
            var policy = StateStore.GetInstance.ConfigurationData.Clone();
            policy.ts.connection_profile.failure_mode = "closed";
            string clientIp = policy.client_ip;
            int mark = _service.Events.Mark();
            SignOut();
            Await("STOPPED", mark);

            mark = _service.Events.Mark();
            _service.Events.Publish(new PubSubEventArgs<Configuration>(policy, "InitPolicy"));
            Await("STARTED", mark);
            Assert.Equal("Connected", Info.Status);
            Assert.Equal("127.0.0.1", Info.Wireguard.Single().public_ip);
            Assert.Contains("0.0.0.0/0", TunnelService.GetConfigAsString());
            Assert.Equal(2, policy.ts.wireguard.Count);
            Assert.Equal(clientIp, policy.client_ip);

            mark = _service.Events.Mark();
            _service.Events.Publish(new PubSubEventArgs<UICommandLogoutMessage>(new UICommandLogoutMessage(new UICommandLogout()), "sign out default tunnel"));
            Await("STOPPED", mark);
            Assert.True(Info.UserSignedOut);
            Assert.False(TunnelService.IsTunnelInterfaceUp(out _));

            SignInAgain();
            Assert.False(Info.UserSignedOut);
        }

        private void SignOut() =>
            _service.Events.Publish(new PubSubEventArgs<UICommandLogoutMessage>(new UICommandLogoutMessage(new UICommandLogout()), ""));

        private void SignInAgain()
        {
            _service.SignInAgain();
            Until(() => Info.Status == "Connected", 60);
        }

        // Recovery: a TunnelManager whose loop died is restarted and puts the tunnel back as it was.
        [Theory]
        [InlineData(null, "STARTED", "Connected")]
        [InlineData("pause", "PAUSED", "Paused")]
        [InlineData("disable", null, "Disabled")]
        public void RestartedTunnelManagerRecoversTheTunnel(string command, string action, string status)
        {
            if (command != null)
            {
                _service.TunnelCommand(command);
                Until(() => Info.Status == status, 40);
            }
            int mark = _service.Events.Mark();
            CrashTunnelManager();

            if (action != null)
                Await(action, mark);
            Until(() => Info.Status == status, 30);
        }

        // Network changes: losing the internet under a fail-open policy stops the tunnel; its return
        // starts it again.
        [Fact]
        public void InternetLossStopsAFailOpenTunnelAndItsReturnRestartsIt()
        {
            int mark = _service.Events.Mark();
            Device(DeviceStatus.ActionChanged.InternetAvailableChange, internet: false);
            Await("STOPPED", mark);
            Assert.Equal("Disconnected", Info.Status);

            Device(DeviceStatus.ActionChanged.InternetAvailableChange, internet: true);
            Until(() => Info.Status == "Connected", 40);
        }

        private void Device(DeviceStatus.ActionChanged change, bool internet) =>
            _service.Events.Publish(new PubSubEventArgs<DeviceStatus>(new DeviceStatus
            {
                NetworkStatus = new DeviceStatus.NetworkInfo { NetworkAvailable = true, IsInternetAvailable = internet, ActionChanged = change }
            }, ""));

        // A policy may leave the profile mode out: the tunnel still starts.
        [Fact]
        public void PolicyWithoutAProfileModeStartsTheTunnel()
        {
            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p => Profile(p)["profile_mode"] = null);
            Await("STARTED", mark, 30);
            Until(() => Info.Status == "Connected", 30);
        }

        // App flows: in the MPA-only profile the tunnel runs only while an app is connected, carrying its
        // destinations.
        [Fact]
        public void MpaOnlyTunnelFollowsTheConnectedApps()
        {
            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p => Profile(p)["profile_mode"] = "mpa");
            Await("STOPPED", mark, 30);
            Assert.Equal("Disconnected", Info.Status);
            Thread.Sleep(2000); // FlowManager has published its flows for the new policy

            Flow(FlowState.connected);
            Until(() => Info.Status == "Connected", 40);
            Assert.Contains("10.20.0.0/16", TunnelService.GetConfigAsString());

            mark = _service.Events.Mark();
            Flow(FlowState.disconnected);
            Await("STOPPED", mark);
        }

        private void Flow(FlowState state)
        {
            var flows = new FlowData();
            flows.applicationFlowInfo["app-wiki"] = new ApplicationFlowInfo
            {
                ApplicationId = "app-wiki", FlowState = state,
                DestinationDetails = new List<DestinationDetails> { new DestinationDetails { destination = "10.20.0.0/16" } }
            };
            _service.Events.Publish(new PubSubEventArgs<FlowData>(flows, ""));
        }

        // Exit cleanup: it takes the routes around the tunnel away; a failover sets them again.
        [Fact]
        public void CleanupRemovesTheAddedRoutes()
        {
            Assert.NotEmpty(TunnelService.GetAddedRoutes());
            TunnelManager.GetInstance.Cleanup();
            Assert.Empty(TunnelService.GetAddedRoutes());

            int mark = _service.Events.Mark();
            _service.TunnelCommand("failover");
            Await("STARTED", mark);
            Assert.NotEmpty(TunnelService.GetAddedRoutes());
        }

        // Carrier NAT bookkeeping: the policy's client address is held in the pool shared with the DNS
        // flows.
        [Fact]
        public void ClientAddressIsReservedInTheCarrierNatPool()
        {
            Assert.False(TunnelService.GetInstance.TryAllocateCnatAddress(Info.Ip, "192.0.2.7"));
        }

        // Allowed IPs of the apps: addresses, CIDR ranges and address ranges become allowed IPs; others
        // are left out.
        [Fact]
        public void ConnectedAppDestinationsBecomeRoutes()
        {
            var flows = new FlowData();
            flows.applicationFlowInfo["a"] = new ApplicationFlowInfo
            {
                ApplicationId = "a", FlowState = FlowState.connected,
                DestinationDetails = new[] { "10.1.2.3", "10.2.0.0/16", "10.3.0.1-10.3.0.2", "10.4.0.0/33", "wiki.corp.example", "10.5.0.1-x" }
                    .Select(d => new DestinationDetails { destination = d }).ToList()
            };

            Assert.Equal(new[] { "10.1.2.3/32", "10.2.0.0/16", "10.3.0.1/32", "10.3.0.2/32" }, flows.GetAllConnectedIPs());
        }

        // A new session after a sign-out registers a new key pair on the address the sign-out freed
        // (here the policy's only one), and its tunnel comes up.
        [Fact]
        public void NewSessionAfterSignOutBringsTheTunnelUp()
        {
            string clientIp = StateStore.GetInstance.ConfigurationData.client_ip;
            _service.UpdatePolicy(p => p["client_ip_range"] = new JsonObject { ["first"] = clientIp, ["last"] = clientIp });
            int mark = _service.Events.Mark(), serverMark;
            lock (_service.ServerOutput) serverMark = _service.ServerOutput.Count;
            SignOut();
            Await("STOPPED", mark, 30);
            // The user signs in again once the sign-out is done.
            Until(() => { lock (_service.ServerOutput) return _service.ServerOutput.Skip(serverMark).Any(line => line.StartsWith("POST /v1/logout")); }, 20);
            Thread.Sleep(1000);

            var registered = _service.SignIn(OtherToken);
            Assert.Equal(clientIp, registered.config.client_ip);
            Until(() => Info.Status == "Connected", 60);
            Assert.True(TunnelService.IsTunnelInterfaceUp(out _));

            RestorePolicy();
            _service.SignIn(LoginToken);
        }

        // A selective-traffic-steering tunnel keeps 0.0.0.0/0 in its peer's allowed IPs only (the
        // flow filters steer its ports); a full tunnel routes it as two halves.
        [Fact]
        public void OnlyAFullTunnelTakesTheDefaultRoute()
        {
            Assert.Contains("0.0.0.0/0", TunnelService.GetConfigAsString());
            Assert.DoesNotContain("0.0.0.0/1", TunnelRoutes());

            int mark = _service.Events.Mark();
            _service.UpdatePolicy(p => Profile(p)["selective_traffic_steering"] = new JsonArray());
            Await("STARTED", mark, 30);
            Assert.Contains("0.0.0.0/1", TunnelRoutes());
            Assert.Contains("128.0.0.0/1", TunnelRoutes());
        }

        private static List<string> TunnelRoutes()
        {
            var routes = (System.Collections.IDictionary)typeof(TunnelService).GetField("_tunnelRoutes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(TunnelService.GetInstance);
            return routes.Keys.Cast<string>().ToList();
        }
    }
}
