using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RenbeRel.Models;
using RenbeRel.Services.Dns;
using RenbeRel.Services.Flow;
using static RenbeRel.Tests.ServiceFixture;

namespace RenbeRel.Tests
{
    /// <summary>
    /// The jobs that rest on a logged-on user, each in a service of its own as the README starts
    /// it, against the tests' server, with a registry file that names the user and its Local
    /// AppData folder (and its credentials file) in a folder of the test.
    /// </summary>
    [Collection("Service")]
    public sealed class RegistryTests
    {
        private readonly ServiceFixture _service;

        public RegistryTests(ServiceFixture service) => _service = service;

        private sealed class UserService : IDisposable
        {
            private const string Sid = "S-1-5-21-1001";
            public readonly string Folder = Directory.CreateTempSubdirectory("renberel-user-").FullName;
            private Process _process;

            public UserService(string moreKeys = "") => File.WriteAllText(Path.Combine(Folder, "registry"), $"""
                [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI]
                "SelectedUserSID"="{Sid}"

                [HKEY_USERS\{Sid}\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders]
                "Local AppData"="{Folder}"
                {moreKeys}
                """);

            /// <summary>The client's folder in the user's Local AppData.</summary>
            public string UserFolder => Path.Combine(Folder, "SytevikSecurityClient");

            public string Log
            {
                get
                {
                    string path = Path.Combine(UserFolder, "Logs", "SytevikSecurityClient.log");
                    if (!File.Exists(path))
                        return "";
                    using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                    return reader.ReadToEnd();
                }
            }

            public void Start(string arguments)
            {
                var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "RenbeRel"), $"-c -n -p http://127.0.0.1:{Port} {arguments}")
                    { WorkingDirectory = Folder, RedirectStandardOutput = true };
                start.Environment["WIN32_STUB_REGISTRY"] = Path.Combine(Folder, "registry");
                start.Environment["WIN32_STUB_CREDENTIALS"] = Path.Combine(Folder, "credentials");
                _process = Process.Start(start);
                _process.OutputDataReceived += (_, _) => { };
                _process.BeginOutputReadLine();
            }

            /// <summary>Waits for the text in the user's log, after its first since characters.</summary>
            public void WaitForLog(string text, int since = 0) =>
                Until(() => Log.IndexOf(text, Math.Min(since, Log.Length), StringComparison.Ordinal) >= 0, 60);

            public void Stop()
            {
                if (_process is { HasExited: false })
                    _process.Kill();
                _process?.WaitForExit();
            }

            public void Dispose()
            {
                Stop();
                Directory.Delete(Folder, true);
            }
        }

        // State store and session resume: the state store is kept in the user's folder, with "#"
        // for the secrets that the secure storage holds; a restart restores it and resumes the
        // session it held.
        [Fact]
        public void RestartResumesTheStoredSession()
        {
            using var user = new UserService();
            user.Start($"-k {LoginToken}");
            user.WaitForLog("tunnel state=Connected");
            user.Stop();
            string store = File.ReadAllText(Path.Combine(user.UserFolder, "StateStore", "events.jsonl"));
            Assert.Contains("\"session_token\":\"#\"", store);
            Assert.Contains("\"pause_password\":\"#\"", store);

            int since = user.Log.Length;
            user.Start("");
            user.WaitForLog("Recover Session success = True", since);
            Assert.DoesNotContain("Start Register", user.Log[since..]);
        }

        // Policy file while signed out: the policy file given with -f is loaded at the start, and
        // its fail-closed tunnel outlasts the unauthenticated state that the start publishes.
        [Fact]
        public void PolicyFileBlocksWhileSignedOut()
        {
            using var user = new UserService();
            var config = _service.Policy["config"].DeepClone();
            config["ts"]["connection_profile"]["failure_mode"] = "closed";
            string policy = Path.Combine(user.Folder, "policy.json");
            File.WriteAllText(policy, config.ToJsonString());

            user.Start($"-f {policy}");
            user.WaitForLog("Policy file loads successfully");
            user.WaitForLog("action=STARTED, state=Connected");
            Thread.Sleep(3000);
            Assert.DoesNotContain("Action=STOPPED", user.Log);
        }

        // User log, logos and firewall posture: under a logged-on user the service logs in its
        // folder's Logs, caches the apps' logos in its Logo folder (which the UI's
        // ConvertToLogoIcon reads), and reports the firewall from the registry value.
        [Fact]
        public void LoggedOnUserGetsItsLogLogosAndFirewallPosture()
        {
            using var user = new UserService("""
                [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile]
                "EnableFirewall"=dword:00000001
                """);
            user.Start($"-k {LoginToken}");

            user.WaitForLog("Save logo icon successfully");
            Until(() => Directory.GetFiles(Path.Combine(user.UserFolder, "Logo"), "*.png").Length == _service.Policy["apps"].AsArray().Count, 10);
            user.WaitForLog("firewall is enabled");
        }

        // Lease recovery: a lease that ran out between polls is answered 422; the session is
        // recovered with the key pair from the secure storage, without a new registration.
        [Fact]
        public void ExpiredLeaseIsRecoveredWithTheStoredKeyPair()
        {
            var asFound = _service.Policy.DeepClone().AsObject();
            using var user = new UserService();
            try
            {
                _service.UpdatePolicy(p => p["ip_lease_seconds"] = 3);
                Thread.Sleep(2000); // the server reloads its policy file within a second
                user.Start($"-k {LoginToken} -s 5");
                user.WaitForLog("Poll Configuration failed with 422");
                int since = user.Log.IndexOf("Poll Configuration failed with 422");
                user.WaitForLog("Recover Session success = True", since);

                string log = user.Log;
                string registered = Regex.Match(log, @"StartPolling:Public key= (\S+)").Groups[1].Value;
                Assert.Equal(registered, Regex.Match(log[since..], @"Set key pair for configurationState (\S+)").Groups[1].Value);
                Assert.DoesNotContain("Start Register", log[since..]);
            }
            finally
            {
                _service.RestorePolicy(asFound);
            }
        }
    }

    /// <summary>NRPT rules of the apps' DNS domains, in a registry file of the test's own.</summary>
    [Collection("Service")]
    public sealed class NrptTests : IClassFixture<FlowPolicy>
    {
        private readonly ServiceFixture _service;

        public NrptTests(ServiceFixture service, FlowPolicy policy)
        {
            _service = service;
            _service.Events.WaitFor<TamperProof>(e => e.Action == "Start");
            policy.Apply(service);
        }

        // NRPT rules: connecting an app whose name lies in a dns_info domain writes an NRPT rule
        // for that domain under the NRPT key; disconnecting it removes the rule.
        [Fact]
        public void AppDomainHasAnNrptRuleWhileItsFlowLasts()
        {
            using var registry = OwnRegistry();
            WithAppAccess(() =>
            {
                var git = _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Git);
                var rule = Assert.Single(NrptHelpers.GetNrptRuleByNamespace(new List<string> { "localhost" }, false));
                Assert.Contains(rule, git.ApplicationFilterInfo.NrptNames);

                _service.AppCommand(UICommandApp.DISCONNECT, FlowPolicy.Git);
                Assert.Empty(NrptHelpers.GetNrptRuleByNamespace(new List<string> { "localhost" }, false));
            });
        }

        // An NRPT rule of the app's domain that is already there (left by an earlier flow) is
        // reused: the app takes the rule and its DNS flow gets the rule's servers.
        [Fact]
        public void ExistingNrptRuleOfTheAppDomainIsReused()
        {
            using var registry = OwnRegistry();
            string rule = Guid.NewGuid().ToString(), ruleServer = "100.127.255.254";
            NrptHelpers.WriteNRPTRule(rule, new List<string> { ruleServer }, new List<string> { "localhost" }, false);
            WithAppAccess(() =>
            {
                var git = _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Git);
                Assert.Contains(rule, git.ApplicationFilterInfo.NrptNames);
                Assert.Contains(FlowPolicy.DnsId, git.ApplicationFilterInfo.DnsInfoIds);
                Assert.Equal(new[] { ruleServer }, git.DnsInfoInUse.localDnsServers);
            });
        }

        // Of two rules of the app's domain, the first that can be reused is kept, though a later
        // one names a server that is in use for the gateway (the registry lists rules by name).
        [Fact]
        public void FirstReusableNrptRuleOfTheAppDomainIsKept()
        {
            using var registry = OwnRegistry();
            string rule = $"A-{Guid.NewGuid()}", ruleServer = "100.127.255.254";
            string gateway = _service.Policy["config"]["ts"]["wireguard"][0]["ip"].GetValue<string>();
            NrptHelpers.WriteNRPTRule(rule, new List<string> { ruleServer }, new List<string> { "localhost" }, false);
            NrptHelpers.WriteNRPTRule($"B-{Guid.NewGuid()}", new List<string> { gateway }, new List<string> { "localhost" }, false);
            WithAppAccess(() =>
            {
                var git = _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Git);
                Assert.Equal(new[] { ruleServer }, git.DnsInfoInUse.localDnsServers);
                Assert.Equal(2, NrptHelpers.GetNrptRuleByNamespace(new List<string> { "localhost" }, false).Count);
            });
        }

        // A rule of the app's domain with more servers than the DNS info has is not reused: the
        // app gets a rule of its own for the domain.
        [Fact]
        public void NrptRuleWithMoreServersThanTheDnsInfoIsNotReused()
        {
            using var registry = OwnRegistry();
            string rule = Guid.NewGuid().ToString();
            NrptHelpers.WriteNRPTRule(rule, new List<string> { "100.127.255.252", "100.127.255.253" }, new List<string> { "localhost" }, false);
            WithAppAccess(() =>
            {
                var git = _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Git);
                var own = Assert.Single(NrptHelpers.GetNrptRuleByNamespace(new List<string> { "localhost" }, false), r => r != rule);
                Assert.Contains(own, git.ApplicationFilterInfo.NrptNames);
            });
        }

        // Two apps that reuse the one rule of both their names start the policy watch once.
        [Fact]
        public void AppsReusingTheOnlyNrptRuleStartThePolicyWatchOnce()
        {
            using var registry = OwnRegistry();
            NrptHelpers.WriteNRPTRule(Guid.NewGuid().ToString(), new List<string> { "100.127.255.254" }, new List<string> { ".localhost", "localhost" }, false);
            WithAppAccess(() =>
            {
                long log = new FileInfo(BootLogPath).Length;
                _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Git);
                _service.AppCommand(UICommandApp.CONNECT, FlowPolicy.Docs);
                Assert.Single(Regex.Matches(BootLog(log), "Register NLA behavior in reg change"));
            });
        }

        // Stored flows of two apps that share a rule restore it with one start of the policy watch.
        [Fact]
        public void RestoredRuleOfTwoAppsStartsThePolicyWatchOnce()
        {
            using var registry = OwnRegistry();
            var flowData = new FlowData();
            foreach (string app in new[] { FlowPolicy.Git, FlowPolicy.Docs })
            {
                flowData.applicationFlowInfo[app] = new ApplicationFlowInfo { ApplicationId = app };
                flowData.applicationFlowInfo[app].ApplicationFilterInfo.NrptNames.Add("restored-rule");
            }
            long log = new FileInfo(BootLogPath).Length;
            DnsService.GetInstance.InitNRPTRulesFromApplicationFlowInfos(flowData);
            try
            {
                Until(() => BootLog(log).Contains("Registered for computer policy change notifications"), 10);
                Assert.Single(Regex.Matches(BootLog(log), "Register Gp reg exist"));
            }
            finally
            {
                foreach (var flow in flowData.applicationFlowInfo.Values)
                    DnsService.GetInstance.RemoveAllNrptRuleAdded(flow, flowData);
            }
        }

        private static string BootLogPath => Directory.GetFiles(Environment.CurrentDirectory, "SytevikSecurityClient-boot*.log").OrderBy(File.GetLastWriteTimeUtc).Last();

        /// <summary>The in-process service's boot log, from the given length on.</summary>
        private static string BootLog(long from)
        {
            using var stream = new FileStream(BootLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Seek(Math.Min(from, stream.Length), SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>Runs the test's steps with application access on, as the UI turns it on, and turns it off after.</summary>
        private void WithAppAccess(Action steps)
        {
            int mark = _service.Events.Mark();
            _service.AppCommand(UICommandApp.MPA_ENABLE, null);
            _service.Events.WaitFor<Authentication>(e => e.State.mpa_state_info.mpa_enable, mark);
            try
            {
                steps();
            }
            finally
            {
                _service.AppCommand(UICommandApp.MPA_DISABLE, null);
            }
        }
    }
}
