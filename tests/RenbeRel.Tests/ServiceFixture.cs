using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using CommandLine;
using RenbeRel.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenbeRel.Tests
{
    /// <summary>
    /// The service as its README starts it: the stand-in server on a port of its own, then
    /// RenbeRel's console start (-c -n -k ... -p ...) in this process. The controllers are
    /// singletons, so one start serves every test of the collection.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>A free port, so that test runs side by side don't share a server.</summary>
        public static readonly int Port = FreePort();
        public const string LoginToken = "login-token-1";
        public const string OtherToken = "login-token-2";

        public static readonly string RepoRoot = FindRepoRoot();
        public string PolicyPath { get; }
        public JsonObject Policy { get; private set; }
        public EventRecorder Events => EventRecorder.GetInstance;

        /// <summary>What the stand-in server printed, a line each: the requests it answered.</summary>
        public List<string> ServerOutput { get; } = new List<string>();

        private readonly Process _server;

        public ServiceFixture()
        {
            var folder = Directory.CreateTempSubdirectory("renberel-tests-").FullName;
            // An empty registry of the run's own: no logged-on user, as before the registry stand-in.
            Environment.SetEnvironmentVariable("WIN32_STUB_REGISTRY", Path.Combine(folder, "registry"));
            var serverFolder = Path.Combine(RepoRoot, "stubs", "Server");
            Directory.CreateDirectory(Path.Combine(folder, "logos"));
            foreach (var logo in Directory.GetFiles(Path.Combine(serverFolder, "logos")))
                File.Copy(logo, Path.Combine(folder, "logos", Path.GetFileName(logo)));
            PolicyPath = Path.Combine(folder, "policy.json");
            Policy = JsonNode.Parse(File.ReadAllText(Path.Combine(serverFolder, "policy.json"))).AsObject();
            Policy["listen"] = $"http://127.0.0.1:{Port}";
            Policy["config"]["ts"]["probe_settings"]["port"] = FreeUdpPort(); // a README-started server may hold 9090
            File.WriteAllText(PolicyPath, Policy.ToJsonString());

            var serverDll = Directory.GetFiles(Path.Combine(serverFolder, "bin"), "Server.dll", SearchOption.AllDirectories).First();
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{serverDll}\" \"{PolicyPath}\"") { RedirectStandardOutput = true });
            _server.OutputDataReceived += (_, e) => { if (e.Data != null) lock (ServerOutput) ServerOutput.Add(e.Data); };
            _server.BeginOutputReadLine();
            WaitForPort(Port);

            var options = new Parser(with => with.IgnoreUnknownArguments = true)
                .ParseArguments<CommandLineOptions>(new[] { "-c", "-n", "-k", LoginToken, "-p", $"http://127.0.0.1:{Port}", "-s", "10" }).Value;
            _ = new Service(options);
            Events.Start();
            TamperProofingManager.GetInstance.StartTheManagers();
        }

        public static JsonObject Profile(JsonObject policy) => policy["config"]["ts"]["connection_profile"].AsObject();

        public static void Until(Func<bool> condition, int seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException($"Condition not met within {seconds} s");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Ends a controller's loop as a fault in its handler does: a TamperProof event without an
        /// action, put on that controller's queue alone. A StopProcessing call from a test would
        /// race with the restart that the loop's end starts, and could take the restarted
        /// controller's subscriptions or token source away.
        /// </summary>
        public static void Crash(Action<object, PubSubEventArgs<TamperProof>> onTamperEvent) =>
            onTamperEvent(null, new PubSubEventArgs<TamperProof>(new TamperProof(), null));

        /// <summary>A tunnel command as the UI sends it.</summary>
        public void TunnelCommand(string type, string id = null) =>
            Events.Publish(new PubSubEventArgs<UICommandTunnelMessage>(new UICommandTunnelMessage(new UICommandTunnel { Type = type }) { Id = id }, ""));

        /// <summary>
        /// An app command as UIStateManager passes the UI's on, and the app's flow in the FlowData
        /// that answers it (null when it has none).
        /// </summary>
        public ApplicationFlowInfo AppCommand(string type, string appId)
        {
            var message = new UICommandAppMessage(new UICommandApp(type, appId)) { Id = Guid.NewGuid().ToString() };
            int mark = Events.Mark();
            Events.Publish(new PubSubEventArgs<UICommandAppMessage>(message, ""));
            var answer = Events.WaitFor<FlowData>(e => { lock (e.State.globalLock) return e.State.commandResponses.ContainsKey(message.Id); }, mark, 30);
            return appId == null ? null : answer.State.applicationFlowInfo.GetValueOrDefault(appId);
        }

        /// <summary>Sign-in from the UI with a login token, up to the registration it starts.</summary>
        public RegisterResponse SignIn(string token, int seconds = 40)
        {
            int mark = Events.Mark();
            Events.Publish(new PubSubEventArgs<UICommandLoginMessage>(new UICommandLoginMessage(new UICommandLogin(token)), ""));
            return Events.WaitFor<RegisterResponse>(_ => true, mark, seconds).State;
        }

        /// <summary>
        /// A fresh session for LoginToken. Only a token other than the last registered one
        /// registers, so the way goes through OtherToken (which registers nothing when it was
        /// the last one).
        /// </summary>
        public RegisterResponse SignInAgain()
        {
            try
            {
                SignIn(OtherToken, 20);
            }
            catch (TimeoutException)
            {
            }
            return SignIn(LoginToken);
        }

        /// <summary>
        /// Gives the service a registry file of the caller's own, empty at first, until disposed.
        /// </summary>
        public static IDisposable OwnRegistry()
        {
            string before = Environment.GetEnvironmentVariable("WIN32_STUB_REGISTRY");
            Environment.SetEnvironmentVariable("WIN32_STUB_REGISTRY", Path.Combine(Directory.CreateTempSubdirectory("renberel-registry-").FullName, "registry"));
            return new Undo(() => Environment.SetEnvironmentVariable("WIN32_STUB_REGISTRY", before));
        }

        private sealed class Undo(Action undo) : IDisposable
        {
            public void Dispose() => undo();
        }

        /// <summary>Changes the policy the stand-in server serves; it reloads the file by itself.</summary>
        public void UpdatePolicy(Action<JsonObject> change)
        {
            change(Policy);
            File.WriteAllText(PolicyPath, Policy.ToJsonString());
        }

        /// <summary>Puts back a policy taken before a test changed it.</summary>
        public void RestorePolicy(JsonObject asFound) => UpdatePolicy(policy =>
        {
            policy.Clear();
            foreach (var (key, value) in asFound)
                policy[key] = value?.DeepClone();
        });

        public void Dispose()
        {
            try
            {
                TamperProofingManager.GetInstance.CleanUp();
                TunnelManager.GetInstance.Cleanup();
                FlowManager.GetInstance.Cleanup();
            }
            finally
            {
                _server.Kill();
                _server.WaitForExit();
            }
        }

        private static void WaitForPort(int port)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException) when (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static int FreeUdpPort()
        {
            using var socket = new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            return ((System.Net.IPEndPoint)socket.Client.LocalEndPoint).Port;
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "RenbeRel.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    [CollectionDefinition("Service")]
    public sealed class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
