using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using CommandLine;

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

        public static readonly string RepoRoot = FindRepoRoot();
        public string PolicyPath { get; }
        public JsonObject Policy { get; private set; }
        public EventRecorder Events => EventRecorder.GetInstance;

        /// <summary>What the stand-in server printed, a line each: the requests and the events it took.</summary>
        public List<string> ServerOutput { get; } = new List<string>();

        private readonly Process _server;

        public ServiceFixture()
        {
            var folder = Directory.CreateTempSubdirectory("renberel-tests-").FullName;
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

        /// <summary>Changes the policy the stand-in server serves; it reloads the file by itself.</summary>
        public void UpdatePolicy(Action<JsonObject> change)
        {
            change(Policy);
            File.WriteAllText(PolicyPath, Policy.ToJsonString());
        }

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

        private static int FreeUdpPort()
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
