using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using ObdeVio.Common;
using ObdeVio.Models;
using RenbeRel.Services.IPC;

namespace ObdeVio
{
    /// <summary>
    /// The UI's end of the service channel: sends commands, matches the service's replies to them by
    /// id and raises an event for each state the service pushes.
    /// </summary>
    public class IPC
    {
        #region Singleton initialization
        private static readonly object _instanceLock = new object();
        private static IPC _instance = null;

        public static IPC GetInstance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        _instance ??= new IPC();
                    }
                }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// Json is the params of the service's command.
        /// </summary>
        public class IPCEventArgs : EventArgs
        {
            public JsonObject Json { get; set; }
        }

        /// <summary>
        /// The result and the error of the service's reply.
        /// </summary>
        public class IpcResponseEventArgs : EventArgs
        {
            public JsonObject Result { get; set; }
            public JsonObject Error { get; set; }
        }

        public event EventHandler<IPCEventArgs> ConfigurationChange;
        public event EventHandler<IPCEventArgs> AuthenticationChange;
        public event EventHandler<IPCEventArgs> DeviceChange;
        public event EventHandler<IPCEventArgs> TunnelChange;
        public event EventHandler<IPCEventArgs> FlowChange;
        public event EventHandler<IPCEventArgs> MessageChange;

        /// <summary>
        /// True once "ready" has gone to the service; log lines are held back until then.
        /// </summary>
        public bool Ready { get; private set; }

        private IpcChannel _channel;
        /// <summary>
        /// Callbacks waiting for the reply with their command's id.
        /// </summary>
        private readonly ConcurrentDictionary<string, EventHandler<IpcResponseEventArgs>> _responsePending = new ConcurrentDictionary<string, EventHandler<IpcResponseEventArgs>>();
        /// <summary>
        /// The last params of each state command; a push equal to it raises no event.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>();

        private IPC() { }

        #region public methods
        /// <summary>
        /// Pipe mode: the service's public key comes in InitialData (a PipeCommand); the UI creates
        /// both pipes, names them and its own key on standard output, and serves the channel.
        /// </summary>
        public void StartIPC(CommandLineOptions options)
        {
            try
            {
                PipeCommand service = JsonSerializer.Deserialize<PipeCommand>(options.InitialData);
                IpcChannel channel = new IpcChannel();
                (string write, string read) = channel.CreatePipes();
                PipeCommand pipeCommand = new PipeCommand { Pub = channel.PublicKey };
                pipeCommand.Info.WritePipe = write;
                pipeCommand.Info.ReadPipe = read;
                StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
                output.WriteLine(IpcChannel.PIPE_COMMAND_PREFIX + JsonSerializer.Serialize(pipeCommand));
                output.Flush();
                channel.WaitForConnection();
                channel.DeriveKey(service.Pub);
                Serve(channel, channel.PublicKey);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"{Constant.SpecialLoggingString.LOG_FROM_WRITER} IPC failed {ex}");
            }
        }

        /// <summary>
        /// Standalone mode: plain messages on standard input and output.
        /// </summary>
        public void StartConsoleIPC(CommandLineOptions options)
        {
            try
            {
                Serve(new IpcChannel(Console.OpenStandardInput(), Console.OpenStandardOutput()), null);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"{Constant.SpecialLoggingString.LOG_FROM_WRITER} IPC failed {ex}");
            }
        }

        public void SendCommand(IpcCommand command)
        {
            SendCommand(command, null);
        }

        /// <summary>
        /// Gives the command an id when it has none; the handler runs on the UI thread when the reply
        /// with that id arrives.
        /// </summary>
        public void SendCommand(IpcCommand command, EventHandler<IpcResponseEventArgs> responseHandler)
        {
            if (string.IsNullOrEmpty(command.Id))
            {
                command.Id = Guid.NewGuid().ToString();
            }
            if (responseHandler != null)
            {
                _responsePending[command.Id] = responseHandler;
            }
            try
            {
                _channel?.Send(JsonSerializer.Serialize<object>(command));
            }
            catch (Exception ex)
            {
                Trace.TraceError($"{Constant.SpecialLoggingString.LOG_FROM_WRITER} IPC send failed {ex.Message}");
            }
        }

        public void ResetCache()
        {
            _cache.Clear();
        }

        /// <summary>
        /// Drops the callbacks still waiting, e.g. for commands the service never answers.
        /// </summary>
        public void ResetResponsePending()
        {
            _responsePending.Clear();
        }

        public static T Deserialize<T>(JsonObject json)
        {
            return json.Deserialize<T>();
        }
        #endregion

        #region private methods
        /// <summary>
        /// Sends "ready", then handles the service's messages until it closes the channel, when the
        /// UI shuts down.
        /// </summary>
        private void Serve(IpcChannel channel, string publicKey)
        {
            _channel = channel;
            Models.Ready ready = new Models.Ready();
            ready.parameters.Info.Pub = publicKey;
            SendCommand(ready);
            Ready = true;

            try
            {
                string line;
                while ((line = channel.Receive()) != null)
                {
                    try
                    {
                        HandleMessage(JsonNode.Parse(line).AsObject());
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"{Constant.SpecialLoggingString.LOG_FROM_WRITER} IPC message failed {ex}");
                    }
                }
            }
            finally
            {
                Ready = false;
                _channel = null;
                channel.Dispose();
                Application.Current?.Dispatcher.Invoke(() => Application.Current.Shutdown());
            }
        }

        private void HandleMessage(JsonObject message)
        {
            string command = (string)message["command"];
            if (command == null)
            {
                if (_responsePending.TryRemove((string)message["id"] ?? "", out EventHandler<IpcResponseEventArgs> responseHandler))
                {
                    IpcResponseEventArgs response = new IpcResponseEventArgs { Result = message["result"] as JsonObject, Error = message["error"] as JsonObject ?? new JsonObject() };
                    Application.Current.Dispatcher.Invoke(() => responseHandler(this, response));
                }
                return;
            }

            JsonObject parameters = message["params"] as JsonObject;
            EventHandler<IPCEventArgs> handler = command switch
            {
                "configuration" => ConfigurationChange,
                "authentication" => AuthenticationChange,
                "device" => DeviceChange,
                "Tunnel" => TunnelChange,
                "flow" => FlowChange,
                "message" => MessageChange,
                _ => null
            };
            if (command != "message")
            {
                string json = parameters?.ToJsonString();
                if (_cache.TryGetValue(command, out string cached) && cached == json)
                {
                    return;
                }
                _cache[command] = json;
            }
            handler?.Invoke(this, new IPCEventArgs { Json = parameters });
        }
        #endregion
    }
}
