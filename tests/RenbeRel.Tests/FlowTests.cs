/*
 * Tests FlowService and the service's flow handling by sending app commands and policy updates
 * through ServiceFixture, then reading the Windows Filtering Platform engine directly to see which
 * callouts, filters and provider contexts exist. FlowPolicy installs the test apps and DNS infos
 * once for the class and restores the saved ones when the class is done; each FlowTests
 * constructor waits for the service's start before applying it. Tests that turn application access
 * on rely on Dispose turning it off again and waiting until only the traffic steering app has a
 * flow. The driver's and the DNS monitor's work is checked by polling the newest boot log from a
 * length taken before the action.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using RenbeRel.Models;
using RenbeRel.Services;
using RenbeRel.Services.Tunnel;
using Vanara.InteropServices;
using Vanara.PInvoke;

namespace RenbeRel.Tests
{
    /// <summary>
    /// The apps and DNS info these tests connect, in the stand-in server's policy for the whole
    /// class; the policy's own come back when the class is done.
    /// </summary>
    public sealed class FlowPolicy : IDisposable
    {
        /// <summary>
        /// Ids of the apps and DNS infos the policy below defines; tests send commands and look up
        /// flows by these strings.
        /// </summary>
        public const string Wiki = "0b5e7a52-3f7e-4f0e-9a43-6a1d2c9e8f01", Mail = "1d6f3a90-2c4b-4e7d-8f15-9b0a7c6e5d02",
            Chat = "2e7a4b81-3d5c-4f6e-9a26-8c1b0d7f6e03", Wide = "3f8b5c72-4e6d-4a7f-8b37-7d2c1e0a9f04",
            Git = "7c1d9e20-5b6a-4e8f-8c3d-2f4a6b8e0d12", Docs = "8d2eaf31-6c7b-4f90-9d4e-3a5b7c9f1e13",
            Intra = "9e3fb042-7d8c-4a01-8e5f-4b6c8d0a2f14", DnsId = "6f1c2a55-8d1e-4c3b-9a57-0c2b1e4d7a10",
            CorpDnsId = "5a0d3b66-9e2f-4d4c-8b68-1d3c2f5e8b11";

        /// <summary>
        /// Null until Apply first runs; every test's constructor calls Apply, and this guard makes
        /// only the first call change the policy and lets Dispose skip restoring when it never
        /// changed.
        /// </summary>
        private ServiceFixture _service;
        /// <summary>
        /// The policy's own values, null when absent, written back by Dispose.
        /// </summary>
        private JsonNode _applications, _dnsInfo;

        public void Apply(ServiceFixture service)
        {
            if (_service != null)
                return;
            _service = service;
            // DeepClone detaches the copies from the policy tree, since System.Text.Json refuses
            // to add a node that still has a parent and the originals are replaced below.
            var config = service.Policy["config"];
            (_applications, _dnsInfo) = (config["applications"]?.DeepClone(), config["dns_info"]?.DeepClone());
            // Marked before the update so the wait below ignores configurations published earlier.
            int mark = service.Events.Mark();
            service.UpdatePolicy(p =>
            {
                // Both DNS infos name the same server; the first answers for localhost names, the
                // second for corp.example names.
                p["config"]["dns_info"] = JsonNode.Parse($$"""[{"id":"{{DnsId}}","servers":["127.0.0.53"],"domains":["localhost"]},{"id":"{{CorpDnsId}}","servers":["127.0.0.53"],"domains":["corp.example"]}]""");
                // Mail connects whenever access goes on; its session never ends (timeout 0), so
                // AuthenticationManager times only the apps a test connects.
                p["config"]["applications"] = new JsonArray(
                    App(Wiki, "on_demand", """{"destination":"10.20.0.5","protocol":"TCP","ports":"443"},{"destination":"10.20.1.0/24","protocol":"UDP","ports":"5000-5010"},{"destination":"10.0.2.1-10.0.2.4","protocol":"TCP","ports":null}"""),
                    App(Mail, "always_on", """{"destination":"10.30.0.7","protocol":"TCP","ports":"993"}""", 0),
                    App(Chat, "on_demand", """{"destination":"10.40.0.9","protocol":"UDP","ports":"5060"}""", 3),
                    App(Wide, "on_demand", """{"destination":"10.50.0.1-10.50.0.200","protocol":"TCP","ports":"443"}"""),
                    App(Git, "on_demand", """{"destination":"localhost","protocol":"TCP","ports":"22"}"""),
                    App(Docs, "on_demand", """{"destination":"localhost","protocol":"TCP","ports":"80"}"""),
                    App(Intra, "on_demand", """{"destination":"git.corp.example","protocol":"TCP","ports":"443"}"""));
            });
            // Waits for a configuration carrying the Docs app, so the new policy has reached the
            // service before any test runs.
            service.Events.WaitFor<Configuration>(e => e.State?.applications?.Any(a => a.id == Docs) == true, mark, 30);
        }

        public void Dispose()
        {
            if (_service == null)
                return;
            int mark = _service.Events.Mark();
            // Puts both saved nodes back in one update.
            _service.UpdatePolicy(p => (p["config"]["applications"], p["config"]["dns_info"]) = (_applications, _dnsInfo));
            // The policy is restored once a configuration without the Docs app arrives.
            _service.Events.WaitFor<Configuration>(e => e.State?.applications?.Any(a => a.id == Docs) == false, mark, 30);
        }

        /// <summary>
        /// Builds one network-access app; the name takes the id's first four characters, so the
        /// Wiki app is named "App 0b5e", and the timeout defaults to 600.
        /// </summary>
        private static JsonNode App(string id, string mode, string destinations, int timeout = 600) => JsonNode.Parse($$"""
            {"id":"{{id}}","name":"App {{id[..4]}}","access_mode":"network","application_access":{"network_access":{
             "destination_details":[{{destinations}}],"initialization_mode":"{{mode}}","authentication_timeout":{"timeout":{{timeout}},"no_timeout":false} } } }
            """);
    }

    [Collection("Service")]
    public class FlowTests : IClassFixture<FlowPolicy>, IDisposable
    {
        private const string StsApp = "B3F34B03-75D6-4ABB-8677-B15FE38DBB75";
        private readonly ServiceFixture _service;

        public FlowTests(ServiceFixture service, FlowPolicy policy)
        {
            _service = service;
            // The policy is applied only after the service has started, so its update lands on
            // running managers.
            _service.Events.WaitFor<TamperProof>(e => e.Action == "Start");
            policy.Apply(service);
        }

        /// <summary>Application access goes off again, which takes out every app flow left.</summary>
        public void Dispose() => Access(false);

        [Fact]
        public void PlatformHoldsItsSublayerProviderAndCallouts()
        {
            // FlowManager's start brought the engine objects up in one transaction.
            Assert.Equal(Win32Error.ERROR_SUCCESS, FwpUClnt.FwpmSubLayerGetByKey0(Engine, FlowService.SUBLAYER_KEY, out _));
            // Provider and callouts are looked up by their fixed keys; any status other than
            // success fails the test.
            Assert.Equal(Win32Error.ERROR_SUCCESS, FwpUClnt.FwpmProviderGetByKey0(Engine, FlowService.PROVIDER_KEY, out _));
            // Each of these four callout keys has to be held by the engine.
            foreach (var callout in new[] { FlowService.MPA_FLOW_ALE_AUTH_CONNECT_CALLOUT_V4,
                FlowService.TS_FLOW_ALE_AUTH_CONNECT_CALLOUT_V4, FlowService.MPA_TRANSPORT_ENCAPS_CALLOUT_V4, FlowService.MPA_PACKET_DE_ENCAPS_CALLOUT_V4 })
                Assert.Equal(Win32Error.ERROR_SUCCESS, FwpUClnt.FwpmCalloutGetByKey0(Engine, callout, out _));
        }

        [Fact]
        public void DnsDatagramCalloutIsAddedAtItsOwnLayer()
        {
            // Its key is its own, so the auth-connect callout added first does not stand in for it.
            Assert.Equal(Win32Error.ERROR_SUCCESS, FwpUClnt.FwpmCalloutGetByKey0(Engine, FlowService.DNS_FLOW_DATAGRAM_DATA_CALLOUT_V4, out var callout));
            // Disposing the handle returns the engine's memory once the layer has been read.
            using (callout)
                Assert.Equal(FwpUClnt.FWPM_LAYER_DATAGRAM_DATA_V4, callout.Value.Value.applicableLayer);
        }

        [Fact]
        public void ConnectSetsUpTheAppFlowAndDisconnectTakesItOut()
        {
            Access(true);
            int mark = _service.Events.Mark();
            var wiki = _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Wiki);
            Assert.Equal(FlowState.connected, wiki.FlowState);

            // Three destinations (the range, with its 0 octet and no ports, among them) on two layers.
            var filters = wiki.ApplicationFilterInfo.FilterKeys.ToList();
            Assert.Equal(6, filters.Count);
            // Each key resolves to a filter that the engine holds.
            Assert.All(filters, key => Assert.NotNull(Filter(key)));
            // The shared encapsulation filter lists the app's host, compared as the big-endian
            // number that Address yields.
            Assert.Contains(Address("10.20.0.5"), Filter(FlowService.MPA_TRANSPORT_ENCAPS_FILTER_V4));

            // The context carries the app, the tenant of the registration and the client address.
            var contextKey = wiki.ApplicationFilterInfo.ProviderContextIds.Single();
            var context = Context(contextKey);
            // Context layout as read here: bytes 4 to 19 hold the app's GUID, bytes 24 to 31 the
            // tenant id, bytes 48 to 51 the client IPv4 address in reversed order.
            Assert.Equal(new Guid(FlowPolicy.Wiki), new Guid(context.AsSpan(4, 16)));
            // BitConverter reads the tenant in the machine's byte order, little-endian on the
            // platforms .NET normally runs on.
            Assert.Equal(_service.Events.Received<RegisterResponse>().Last().State.tenant_id, BitConverter.ToUInt64(context, 24));
            var clientIp = _service.Events.Received<Configuration>().Last(e => e.State?.client_ip != null).State.client_ip;
            Assert.Equal(IPAddress.Parse(clientIp).GetAddressBytes().Reverse(), context.AsSpan(48, 4).ToArray());

            // The tunnel takes the app's addresses.
            _service.Events.WaitFor<Tunnel>(e => e.Action == "UPDATE_TUNNEL_CONFIG" && TunnelService.GetConfigAsString().Contains("10.0.2.4/32"), mark);

            mark = _service.Events.Mark();
            wiki = _service.AppCommand(UICommandApp.DISCONNECT, FlowPolicy.Wiki);
            Assert.Equal(FlowState.disconnected, wiki.FlowState);
            // After the disconnect no filter key of the app resolves any more.
            Assert.All(filters, key => Assert.Null(Filter(key)));
            // The app's provider context is deleted as well.
            Assert.Null(Context(contextKey));
            // The shared filter may be gone altogether, read as null, so an empty list stands for
            // it.
            Assert.DoesNotContain(Address("10.20.0.5"), Filter(FlowService.MPA_TRANSPORT_ENCAPS_FILTER_V4) ?? new List<uint>());
            _service.Events.WaitFor<Tunnel>(e => e.Action == "UPDATE_TUNNEL_CONFIG" && !TunnelService.GetConfigAsString().Contains("10.0.2.4/32"), mark);
        }

        [Fact]
        public void CommandsWithoutAFlowToSetUpAreStillAnswered()
        {
            // Application access is off: the connect is answered and sets nothing up.
            var wiki = _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Wiki);
            // With access off the command is answered, but AppCommand gives no flow info.
            Assert.Null(wiki);

            // A range wider than the driver takes: the engine's transaction is undone, nothing stays.
            Access(true);
            // Wide's range spans 200 addresses.
            var wide = _service.AppCommand(UICommandApp.LAUNCH, FlowPolicy.Wide);
            // The flow ends in error and keeps no filter keys.
            Assert.Equal(FlowState.error, wide.FlowState);
            Assert.Empty(wide.ApplicationFilterInfo.FilterKeys);
            // The range's first address is not left in the shared filter.
            Assert.DoesNotContain(Address("10.50.0.1"), Filter(FlowService.MPA_TRANSPORT_ENCAPS_FILTER_V4) ?? new List<uint>());
        }

        [Fact]
        public void AccessOnConnectsAlwaysOnAppsAndAccessOffDropsTheFlows()
        {
            // Marked before access goes on, because the always-on app may connect while Access
            // still runs.
            int mark = _service.Events.Mark();
            Access(true);
            // Mail's flow is taken from the first FlowData event that shows it connected.
            var mail = _service.Events.WaitFor<FlowData>(e => State(e.State, FlowPolicy.Mail) == FlowState.connected, mark).State.applicationFlowInfo[FlowPolicy.Mail];
            var filters = mail.ApplicationFilterInfo.FilterKeys.ToList();
            Assert.All(filters, key => Assert.NotNull(Filter(key)));

            mark = _service.Events.Mark();
            Access(false);
            // Turning access off publishes a restart, which no longer lists Mail.
            var restart = _service.Events.WaitFor<FlowData>(e => e.Action == FlowData.RESTART, mark);
            Assert.False(restart.State.applicationFlowInfo.ContainsKey(FlowPolicy.Mail));
            // Mail's filters are deleted from the engine.
            Assert.All(filters, key => Assert.Null(Filter(key)));
        }

        [Fact]
        public void SessionIsExtendedWhileConnectedAndAnExpiredOneStaysExpired()
        {
            Access(true);
            // Marked before the connect so the session's later expiry is found among the events
            // that follow it.
            int mark = _service.Events.Mark();
            var connected = _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Chat);
            Assert.Equal(FlowState.connected, connected.FlowState);
            var firstEnd = connected.ApplicationSession.ExpireTime;

            // Log length taken before the extend, so only lines written afterwards can satisfy the
            // wait for the driver's log.
            long log = LogLength();
            var chat = _service.AppCommand(UICommandApp.MPA_APP_EXTEND_SESSION, FlowPolicy.Chat);
            Assert.Equal(FlowState.connected, chat.FlowState);
            // Extending moves the end later; the driver's log line gives that end in whole seconds
            // since the Unix epoch.
            Assert.True(chat.ApplicationSession.ExpireTime > firstEnd);
            // The new end went to the driver, whose log line came back on the event channel.
            WaitForLog($"Driver Log: Session of app {FlowPolicy.Chat} ends at {(ulong)(chat.ApplicationSession.ExpireTime - DateTime.UnixEpoch).TotalSeconds}", log);

            // Its 3 s session runs out: AuthenticationManager asks to extend it, the flow turns
            // expired, and only a new sign-in renews it.
            var expired = _service.Events.WaitFor<Authentication>(e => e.Action == Authentication.MPA_EXTEND_SESSION_FOR_ALL_APPS, mark, 30).State;
            // The extend request names Chat and asks for a new sign-in.
            Assert.Equal(FlowPolicy.Chat, expired.mpa_state_info.app_id);
            Assert.Equal(MpaInformation.MPA_REAUTHENTICATE, expired.mpa_state_info.mpa_state);
            _service.Events.WaitFor<FlowData>(e => State(e.State, FlowPolicy.Chat) == FlowState.expired, mark, 30);
            // Asking again cannot revive the expired flow.
            Assert.Equal(FlowState.expired, _service.AppCommand(UICommandApp.MPA_APP_EXTEND_SESSION, FlowPolicy.Chat).FlowState);
        }

        [Fact]
        public void TrafficSteeringFlowFollowsTheSteeringApp()
        {
            // No mark, so the connect published at the service's start also counts.
            var sts = _service.Events.WaitFor<FlowData>(e => State(e.State, StsApp) == FlowState.connected).State.applicationFlowInfo[StsApp];
            var filters = sts.ApplicationFilterInfo.FilterKeys.ToList();
            // Five filters for each distinct destination; Distinct counts a repeated destination
            // only once.
            Assert.Equal(5 * sts.DestinationDetails.Distinct().Count(), filters.Count);
            Assert.All(filters, key => Assert.NotNull(Filter(key)));

            var profile = _service.Policy["config"]["ts"]["connection_profile"];
            // Copied because the steering node is replaced below and written back in finally.
            var steering = profile["selective_traffic_steering"].DeepClone();
            int mark = _service.Events.Mark();
            try
            {
                // An exempted network written with its mask reaches the flow in the form it reads.
                long log = LogLength();
                // The network is given with a dotted mask; the flow reconnecting shows the value
                // was accepted.
                _service.UpdatePolicy(p => profile["routing"]["exempted_networks"] = new JsonArray("192.168.77.0/255.255.255.0"));
                WaitForLog("Traffic steering flow connected", log);
                // So does a plain address, a single host.
                log = LogLength();
                _service.UpdatePolicy(p => profile["routing"]["exempted_networks"] = new JsonArray("192.168.77.5"));
                WaitForLog("Traffic steering flow connected", log);
                _service.UpdatePolicy(p => profile["routing"]["exempted_networks"] = new JsonArray());

                // An empty steering list removes the steering flow from FlowData.
                _service.UpdatePolicy(p => profile["selective_traffic_steering"] = new JsonArray());
                _service.Events.WaitFor<FlowData>(e => State(e.State, StsApp) == null, mark, 30);
                // Its filters leave the engine.
                Assert.All(filters, key => Assert.Null(Filter(key)));
            }
            finally
            {
                mark = _service.Events.Mark();
                // Steering and exempted networks are restored together, and the wait below holds
                // until the flow is connected again.
                _service.UpdatePolicy(p => (profile["selective_traffic_steering"], profile["routing"]["exempted_networks"]) = (steering, new JsonArray()));
                _service.Events.WaitFor<FlowData>(e => State(e.State, StsApp) == FlowState.connected, mark, 30);
            }
        }

        [Fact]
        public void DnsFlowIsSharedByItsAppsAndGoesWithTheLast()
        {
            Access(true);
            long log = LogLength();
            var git = _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Git);
            // Git's localhost destination falls under the first DNS info.
            Assert.Contains(FlowPolicy.DnsId, git.ApplicationFilterInfo.DnsInfoIds);
            // The name resolved into the filters; DNS to the CGNAT local server goes to the driver.
            Assert.Contains(Address("127.0.0.1"), Filter(git.ApplicationFilterInfo.FilterKeys[0]));
            // The flow uses exactly one local DNS server, whose address the shared filter must
            // carry.
            var localServer = Address(git.DnsInfoInUse.localDnsServers.Single());
            Assert.Contains(localServer, Filter(FlowService.MPA_TRANSPORT_ENCAPS_FILTER_V4));
            WaitForLog("Starting the poll timer", log);

            var docs = _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Docs);
            Assert.Equal(FlowState.connected, docs.FlowState);
            // Docs joins the same DNS info as Git.
            Assert.Contains(FlowPolicy.DnsId, docs.ApplicationFilterInfo.DnsInfoIds);

            _service.AppCommand(UICommandApp.DISCONNECT, FlowPolicy.Git);
            // Git's disconnect keeps the DNS server in the filter while Docs still uses it.
            Assert.Contains(localServer, Filter(FlowService.MPA_TRANSPORT_ENCAPS_FILTER_V4));
            log = LogLength();
            _service.AppCommand(UICommandApp.DISCONNECT, FlowPolicy.Docs);
            // After the last app leaves, the server is dropped from the filter or the filter is
            // gone.
            Assert.DoesNotContain(localServer, Filter(FlowService.MPA_TRANSPORT_ENCAPS_FILTER_V4) ?? new List<uint>());
            WaitForLog("Stopping the poll timer", log);
        }

        [Fact]
        public void NameOnlyThePolicyDnsServersKnowGetsItsDnsFlow()
        {
            Access(true);
            var intra = _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Intra);
            // Intra's name lies under corp.example, so the flow joins the second DNS info.
            Assert.Contains(FlowPolicy.CorpDnsId, intra.ApplicationFilterInfo.DnsInfoIds);
        }

        [Fact]
        public void AppJoinsTheDnsFlowOfANameItGainsWhileEveryDnsInfoHasAFlow()
        {
            Access(true);
            _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Intra);
            var git = _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Git);
            // Git's localhost name does not take it into the corp DNS info.
            Assert.DoesNotContain(FlowPolicy.CorpDnsId, git.ApplicationFilterInfo.DnsInfoIds);

            // Both DNS infos have a flow now, and Git is in one: its new corp name takes it into the other.
            var app = _service.Policy["config"]["applications"].AsArray().First(a => (string)a["id"] == FlowPolicy.Git);
            // The live array of Git's destinations, added to and removed from in place.
            var destinations = app["application_access"]["network_access"]["destination_details"].AsArray();
            int mark = _service.Events.Mark();
            try
            {
                _service.UpdatePolicy(p => destinations.Add(JsonNode.Parse("""{"destination":"git.corp.example","protocol":"TCP","ports":"443"}""")));
                _service.Events.WaitFor<FlowData>(e => e.State.applicationFlowInfo.GetValueOrDefault(FlowPolicy.Git)?.ApplicationFilterInfo.DnsInfoIds.Contains(FlowPolicy.CorpDnsId) == true, mark, 30);
            }
            finally
            {
                mark = _service.Events.Mark();
                // Git had one destination and the added one was appended, so it sits at index 1.
                _service.UpdatePolicy(p => destinations.RemoveAt(1));
                // The restore is done once Git's configuration is back to one destination.
                _service.Events.WaitFor<Configuration>(e => e.State?.applications?.FirstOrDefault(a => a.id == FlowPolicy.Git)?.application_access.network_access.destination_details.Count == 1, mark, 30);
            }
        }

        [Fact]
        public void DnsInfoWithoutServersIsPassedOver()
        {
            var dnsInfos = new List<DnsInfo> { new DnsInfo { id = "no-servers", domains = new List<string> { "corp.example" } },
                new DnsInfo { id = FlowPolicy.CorpDnsId, domains = new List<string> { "corp.example" }, servers = new List<string> { "127.0.0.53" } } };
            // The first entry matches the domain and comes first but has no servers, so the lookup
            // returns the second; Item2 is the DNS info.
            Assert.Equal(FlowPolicy.CorpDnsId, FlowService.FindDnsInfoForHost("git.corp.example", dnsInfos).Item2?.id);
        }

        [Fact]
        public void ExitCleanupTakesTheFlowsOutBeforeTheEngineObjects()
        {
            // A second service, as the README starts it, with credentials of its own.
            var folder = Directory.CreateTempSubdirectory("renberel-flow-exit-").FullName;
            // Runs its own service against the fixture's server port, in a temporary working
            // folder where its boot log is written.
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "RenbeRel"),
                $"-c -n -k login-token-2 -p http://127.0.0.1:{ServiceFixture.Port} -s 10") { WorkingDirectory = folder, RedirectStandardOutput = true };
            // Credentials go into the temporary folder, apart from those of the service the
            // fixture runs.
            start.Environment["WIN32_STUB_CREDENTIALS"] = Path.Combine(folder, "credentials");
            using var service = Process.Start(start);
            service.OutputDataReceived += (_, _) => { };
            // Standard output is redirected and read continuously, so the child does not stall on
            // a full pipe.
            service.BeginOutputReadLine();
            var log = Path.Combine(folder, "SytevikSecurityClient-boot.log");
            try
            {
                // The log is new, so the search starts at offset 0.
                WaitForLog("Traffic steering flow connected", 0, log);
                // Sends SIGTERM so the service runs its exit handling, unlike Process.Kill.
                Process.Start("kill", $"-TERM {service.Id}").WaitForExit();
                Assert.True(service.WaitForExit(30000));
            }
            finally
            {
                // The child is killed only if it is still running after the graceful wait.
                if (!service.HasExited)
                    service.Kill();
            }
            var text = ReadLog(log, 0);
            Assert.Contains("Close device!", text);
            // Filter deletions have to appear after the flow cleanup begins in the log.
            Assert.Contains("Delete Filter", text[text.IndexOf("Clean up the flows")..]);
            // Neither the sublayer nor the provider fails to be deleted, as they would if flows
            // still used them.
            Assert.DoesNotContain("Delete sublayer failed", text);
            Assert.DoesNotContain("Delete provider failed", text);
        }

        #region helpers
        /// <summary>Application access on or off, as the UI's command does, and the flows it changes.</summary>
        private void Access(bool on)
        {
            // Marked so the wait below needs an Authentication published after the command.
            int mark = _service.Events.Mark();
            _service.AppCommand(on ? UICommandApp.MPA_ENABLE : UICommandApp.MPA_DISABLE, null);
            _service.Events.WaitFor<Authentication>(e => e.State.mpa_state_info.mpa_enable == on, mark);
            if (!on)
                _service.Events.WaitFor<FlowData>(e => e.State.applicationFlowInfo.Keys.All(id => id == StsApp));
        }

        /// <summary>
        /// Null when the event holds no flow for the app.
        /// </summary>
        private static FlowState? State(FlowData flowData, string appId) => flowData.applicationFlowInfo.GetValueOrDefault(appId)?.FlowState;

        private static uint Address(string ip) => BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(ip).GetAddressBytes());
        #endregion

        #region the stand-in engine, read as a filtering-engine client
        /// <summary>
        /// Opened once for the class and used by every engine lookup in these tests.
        /// </summary>
        private static readonly FwpUClnt.SafeHFWPENG Engine = OpenEngine();

        private static FwpUClnt.SafeHFWPENG OpenEngine()
        {
            // Opens with a default session; a failure throws at once, so no test runs against an
            // engine that did not open.
            FwpUClnt.FwpmEngineOpen0(null, Rpc.RPC_C_AUTHN.RPC_C_AUTHN_WINNT, IntPtr.Zero,
                SafeCoTaskMemHandle.CreateFromStructure(new FwpUClnt.FWPM_SESSION0()), out var engine).ThrowIfFailed();
            return engine;
        }

        [DllImport("fwpuclnt.dll")]
        private static extern Win32Error FwpmFilterGetByKey0(FwpUClnt.HFWPENG engine, in Guid key, out IntPtr filter);

        [DllImport("fwpuclnt.dll")]
        private static extern Win32Error FwpmProviderContextGetByKey0(FwpUClnt.HFWPENG engine, in Guid key, out IntPtr context);

        [DllImport("fwpuclnt.dll")]
        private static extern void FwpmFreeMemory0(ref IntPtr memory);

        /// <summary>The exact remote addresses a filter matches, or null when the engine holds no such filter.</summary>
        private static List<uint> Filter(Guid key)
        {
            // Any failure, such as a deleted filter, reads as null rather than as an error.
            if (FwpmFilterGetByKey0(Engine, key, out var memory) != Win32Error.ERROR_SUCCESS)
                return null;
            try
            {
                var filter = Marshal.PtrToStructure<FwpUClnt.FWPM_FILTER0>(memory);
                // Walks the condition array one struct size apart and keeps only single IPv4
                // remote addresses; ranges and masked subnets are left out.
                return Enumerable.Range(0, (int)filter.numFilterConditions)
                    .Select(i => Marshal.PtrToStructure<FwpUClnt.FWPM_FILTER_CONDITION0>(filter.filterConditions + i * Marshal.SizeOf<FwpUClnt.FWPM_FILTER_CONDITION0>()))
                    .Where(c => c.fieldKey == FwpUClnt.FWPM_CONDITION_IP_REMOTE_ADDRESS && c.conditionValue.type == FwpUClnt.FWP_DATA_TYPE.UINT32)
                    .Select(c => c.conditionValue.value.uint32).ToList();
            }
            finally
            {
                // The engine allocated the filter, so its memory is freed after the values have
                // been copied.
                FwpmFreeMemory0(ref memory);
            }
        }

        /// <summary>The data a provider context hands the driver, or null when the engine holds none.</summary>
        private static byte[] Context(Guid key)
        {
            if (FwpmProviderContextGetByKey0(Engine, key, out var memory) != Win32Error.ERROR_SUCCESS)
                return null;
            try
            {
                // The provider context points at a byte blob whose bytes are copied into managed
                // memory.
                var blob = Marshal.PtrToStructure<FwpUClnt.FWP_BYTE_BLOB>(Marshal.PtrToStructure<FwpUClnt.FWPM_PROVIDER_CONTEXT0>(memory).dataBuffer);
                var data = new byte[blob.size];
                Marshal.Copy(blob.data, data, 0, data.Length);
                return data;
            }
            finally
            {
                FwpmFreeMemory0(ref memory);
            }
        }
        #endregion

        #region the boot log, where the driver's and the DNS monitor's work shows
        /// <summary>
        /// The newest boot log in the working directory, chosen by last write time.
        /// </summary>
        private static string BootLog => Directory.GetFiles(Environment.CurrentDirectory, "SytevikSecurityClient-boot*.log").OrderBy(File.GetLastWriteTimeUtc).Last();

        /// <summary>
        /// Used as an offset, so later reads see only what was written after this point.
        /// </summary>
        private static long LogLength() => new FileInfo(BootLog).Length;

        private static string ReadLog(string path, long from)
        {
            // Shared for writing and deleting, so the log can be read while the service keeps
            // writing it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // An offset past the end, as after a switch to a shorter log, reads from the end and
            // yields nothing.
            stream.Seek(Math.Min(from, stream.Length), SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }

        private static void WaitForLog(string text, long from, string path = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // The path is looked up on each pass, so a log that appears or is replaced during the
            // wait is picked up.
            while (!(File.Exists(path ?? BootLog) && ReadLog(path ?? BootLog, from).Contains(text)))
            {
                // Fails the test with the missing text once 30 seconds have passed; otherwise
                // polls every 200 ms.
                Assert.True(DateTime.UtcNow < deadline, $"The log did not show \"{text}\"");
                Thread.Sleep(200);
            }
        }
        #endregion
    }
}
