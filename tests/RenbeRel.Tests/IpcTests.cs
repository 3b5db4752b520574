/*
 * Drives the service's UI channel from the UI's side: the constructor hands pipe names and its
 * public key to fake-ui.sh through environment variables, starts the IPC, derives the channel key
 * and sends "ready". A background Listen thread parses every incoming line into _received and
 * pulses its monitor. The test methods send commands with Send and block in WaitFor until a
 * matching message appears. Dispose stops the IPC before disposing the channel, which ends the
 * listener.
 */
using System.Text.Json.Nodes;
using RenbeRel.Models;
using RenbeRel.Services.IPC;
using RenbeRel.Services.Logging;
using RenbeRel.Services.RegistryUtils;

namespace RenbeRel.Tests
{
    /// <summary>
    /// Plays the UI through the shared channel: the service starts fake-ui.sh from its Path option as
    /// it starts the UI, and the script names the pipes this test created in the UI's role.
    /// </summary>
    [Collection("Service")]
    public sealed class IpcTests : IDisposable
    {
        private readonly ServiceFixture _service;
        private readonly IpcChannel _channel = new IpcChannel();
        /// <summary>
        /// Shared between the Listen thread and the test thread; every read and write holds its
        /// monitor, and Listen pulses it after each append.
        /// </summary>
        private readonly List<JsonObject> _received = new List<JsonObject>();
        /// <summary>
        /// Event-log mark taken just before "ready" is sent, so events published in answer to it
        /// are found after this point.
        /// </summary>
        private readonly int _readyMark;

        public IpcTests(ServiceFixture service)
        {
            _service = service;
            // Since 0 matches any ConfigUpdate already published, so construction only blocks
            // while the service still has none (up to 60 s).
            _service.Events.WaitFor<Configuration>(e => e.Action == "ConfigUpdate", 0, 60);

            var (write, read) = _channel.CreatePipes();
            string argumentFile = Path.GetTempFileName();
            // fake-ui.sh reads both variables: one names the file it writes to, the other carries
            // the prefixed JSON with this side's key and pipe names.
            Environment.SetEnvironmentVariable("FAKE_UI_ARGUMENT", argumentFile);
            Environment.SetEnvironmentVariable("FAKE_UI_PIPE_COMMAND", IpcChannel.PIPE_COMMAND_PREFIX +
                new JsonObject { ["pub"] = _channel.PublicKey, ["pipe_info"] = new JsonObject { ["write"] = write, ["read"] = read } }.ToJsonString());
            Service.Options.Path = Path.Combine(AppContext.BaseDirectory, "fake-ui.sh");
            IPC.GetInstance.Start();
            // If the 20 s wait runs out the assertion fails, but the WaitForConnection task is not
            // cancelled.
            Assert.True(Task.Run(_channel.WaitForConnection).Wait(TimeSpan.FromSeconds(20)), "the service did not connect to the pipes");
            // The argument file holds JSON whose "pub" is the service's public key; the key is
            // derived before any message is sent or read.
            _channel.DeriveKey((string)JsonNode.Parse(File.ReadAllText(argumentFile))["pub"]);
            File.Delete(argumentFile);
            // Background so a blocked Receive cannot keep the test process alive; started before
            // "ready" so its replies are collected.
            new Thread(Listen) { IsBackground = true }.Start();

            _readyMark = _service.Events.Mark();
            Send("ready", new JsonObject { ["info"] = new JsonObject { ["pub"] = _channel.PublicKey } });
        }

        public void Dispose()
        {
            // The IPC is stopped before the channel is disposed; the disposal then makes Receive
            // throw and Listen returns.
            IPC.GetInstance.Stop();
            Service.Options.Path = null;
            _channel.Dispose();
        }

        [Fact]
        public void ReadyReplaysTheStateWithItsSecretsHidden()
        {
            // Passing _readyMark means a RestartUI event from an earlier test's ready is not taken
            // for this one.
            _service.Events.WaitFor<Configuration>(e => e.Action == "RestartUI", _readyMark);

            var profile = Command("configuration")["params"]["ts"]["connection_profile"];
            Assert.Equal("#", (string)profile["pause_settings"]["pause_password"]);
            Assert.Equal("#", (string)profile["disable_settings"]["disable_password"]);
            Assert.Equal("#", (string)profile["signout_settings"]["signout_password"]);
            Assert.Equal("#", (string)Command("authentication")["params"]["Token"]);
            // Only waits until some Tunnel message has arrived; Command scans from index 0, so an
            // earlier one also counts.
            Command("Tunnel");
            // As in a normal start, the authentication comes before the configuration that the UI reads against it.
            lock (_received)
                Assert.True(_received.FindIndex(m => (string)m["command"] == "authentication") < _received.FindIndex(m => (string)m["command"] == "configuration"));
        }

        [Fact]
        public void PauseChecksItsPasswordAndResumeIsAnsweredOnceTheTunnelRuns()
        {
            // Since index 0 with 60 s, so a Connected status sent before this test started is
            // enough.
            WaitFor(m => IsTunnel(m, "Connected"), 0, 60);
            var wrong = Reply(Send("UICommandTunnel", new JsonObject { ["type"] = "pause", ["password"] = "wrong" }));
            Assert.Equal(401, (int)wrong["error"]["code"]);
            Assert.Equal("INVALID_PASSWORD", (string)wrong["error"]["message"]);

            var paused = Reply(Send("UICommandTunnel", new JsonObject { ["type"] = "pause", ["password"] = "pause-secret" }));
            Assert.Equal(0, (int)paused["error"]["code"]);
            // The pause end time must equal the profile's pause_timeout taken from the
            // configuration message.
            Assert.Equal((long)Command("configuration")["params"]["ts"]["connection_profile"]["pause_settings"]["pause_timeout"], (long)paused["result"]["pause_end_time"]);
            WaitFor(m => IsTunnel(m, "Paused"));

            // enable and pause_cancel are answered once, from the Tunnel event of the restarting tunnel.
            int mark = Mark();
            int eventMark = _service.Events.Mark();
            var resumed = Reply(Send("UICommandTunnel", new JsonObject { ["type"] = "pause_cancel", ["password"] = "" }));
            Assert.Equal(0, (int)resumed["error"]["code"]);
            // TakeWhile stops at the reply object itself (reference comparison), so a non-Paused
            // Tunnel message must come before the reply.
            lock (_received) Assert.Contains(_received.Skip(mark).TakeWhile(m => m != resumed), m => (string)m["command"] == "Tunnel" && !IsTunnel(m, "Paused"));
            WaitFor(m => IsTunnel(m, "Connected"), mark);
            // The reply's bookkeeping leaves the saved command that recovery reads as it was.
            _service.Events.WaitFor<UICommandTunnelMessage>(e => e.State.Params.Type == "response_sent" && e.State.Id == (string)resumed["id"], eventMark);
            Assert.Equal("pause_cancel", StateStore.GetInstance.UICommandTunnelMessageData.Params.Type);
        }

        [Fact]
        public void DownloadBuildsALogBundleFolder()
        {
            // The log-detail switch writes the value that the UI's DiagnosticsViewModel reads back.
            using var registry = ServiceFixture.OwnRegistry();
            // This reply is not awaited; the registry value is checked only after the later
            // download reply arrives.
            Send("Diagnostics", new JsonObject { ["type"] = "DisableLogDetail" });

            var reply = Reply(Send("Diagnostics", new JsonObject { ["type"] = "download" }));
            string folder = (string)reply["result"]["path_folder"];
            try
            {
                Assert.Equal(0, (int)reply["error"]["code"]);
                Assert.True(File.Exists(Path.Combine(folder, "SytevikSecurityClientLogs.zip")));
                Assert.Equal("0", new RegistryService().LoadFromRegistry(TamperProofingManager.SytevikClientRegistryInfo.REGISTRY_PATH, "IsGetLogDetails"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CopyingLogsIntoTheirOwnFolderKeepsThem()
        {
            string folder = Directory.CreateTempSubdirectory("renberel-logs-").FullName;
            try
            {
                File.WriteAllText(Path.Combine(folder, "boot.log"), "boot");
                // Source and destination are the same folder; the copy must report true and leave
                // boot.log's content unchanged.
                Assert.True(new ExecuteCommands(folder).ExecuteCopy(folder));
                Assert.Equal("boot", File.ReadAllText(Path.Combine(folder, "boot.log")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void PauseIsAnsweredBeforeTheFirstConfigurationEvent()
        {
            // A UIStateManager at its first start, that no event has reached yet.
            var ui = (UIStateManager)Activator.CreateInstance(typeof(UIStateManager), true);
            ui.StartProcessing();
            try
            {
                var message = new UICommandTunnelMessage(new UICommandTunnel { Type = "pause", Password = "wrong" }) { Id = Guid.NewGuid().ToString() };
                // Called directly with a null sender; the 401 is read from the pipe, through the
                // IPC that the constructor started.
                ui.HandleTunnelCommandMessage(null, new IPC.IPCMessageEventArgs<UICommandTunnelMessage> { Message = message });

                Assert.Equal(401, (int)Reply(message.Id)["error"]["code"]);
            }
            finally
            {
                ui.StopProcessing();
            }
        }

        [Fact]
        public void AppCommandIsAnsweredFromTheFlowData()
        {
            // An app id the flow data does not hold is still answered with error code 0.
            string id = Send("UICommandApp", new JsonObject { ["type"] = "extend mpa app session", ["id"] = "no-such-app" });

            Assert.Equal(0, (int)Reply(id)["error"]["code"]);
        }

        private string Send(string command, JsonObject parameters)
        {
            // A fresh GUID per message lets Reply pick out the answer to this exact request.
            string id = Guid.NewGuid().ToString();
            _channel.Send(new JsonObject { ["command"] = command, ["id"] = id, ["params"] = parameters }.ToJsonString());
            return id;
        }

        /// <summary>
        /// Replies carry no "command" member; messages from the service that start an exchange do.
        /// </summary>
        private JsonObject Reply(string id) => WaitFor(m => m["command"] == null && (string)m["id"] == id);

        /// <summary>
        /// Returns the first matching message since index 0, not the newest.
        /// </summary>
        private JsonObject Command(string command) => WaitFor(m => (string)m["command"] == command);

        private static bool IsTunnel(JsonObject message, string status) =>
            (string)message["command"] == "Tunnel" && (string)message["params"]["Info"]["status"] == status;

        private int Mark()
        {
            lock (_received) return _received.Count;
        }

        private JsonObject WaitFor(Func<JsonObject, bool> match, int since = 0, int seconds = 30)
        {
            JsonObject found = null;
            // The condition runs under the _received lock, so Skip reads the list safely and found
            // keeps the match.
            WaitUntil(() => (found = _received.Skip(since).FirstOrDefault(match)) != null, seconds);
            return found;
        }

        private void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_received)
            {
                // Each pass rechecks the whole condition, so a message that arrived before the
                // wait began is still found.
                while (!condition())
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("The service did not send the expected message");
                    // Monitor.Wait releases the lock while waiting and wakes on Listen's PulseAll
                    // or after at most 200 ms; with 150 ms left, it waits 150 ms.
                    Monitor.Wait(_received, TimeSpan.FromMilliseconds(Math.Min(200, left.TotalMilliseconds)));
                }
            }
        }

        private void Listen()
        {
            try
            {
                string line;
                // A null line means the channel has ended and the thread exits.
                while ((line = _channel.Receive()) != null)
                {
                    lock (_received)
                    {
                        // Each line must be a JSON object; AsObject throws for any other JSON
                        // value.
                        _received.Add(JsonNode.Parse(line).AsObject());
                        Monitor.PulseAll(_received);
                    }
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                // The test has closed the channel.
            }
        }
    }
}
