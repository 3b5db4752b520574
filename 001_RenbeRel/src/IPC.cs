/*
 * Runs the service's side of the UI channel. Start launches the UI executable with the channel's
 * public key and the command-line options, and a background thread in Serve reads the UI's
 * standard output until the UI names its pipes, then connects to them and reads messages.
 * HandleMessage turns each JSON message into one of the UICommand events or a log entry; for
 * "ready" it replays the StateStore's state through PubSub with action RestartUI. SendCommand and
 * SendResponse write to the current channel only after "ready". When the UI or its channel ends,
 * Serve disposes both and calls Start again after a delay, unless Stop has run or a newer channel
 * has taken over.
 */
using RenbeRel.Models;
using RenbeRel.Services.IPC;
using RenbeRel.Services.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenbeRel
{
    /// <summary>
    /// The service's end of the UI channel: starts the UI, connects to the pipes it names, turns
    /// the UI's commands into events and sends state and replies back.
    /// </summary>
    public class IPC
    {
        private readonly ILogService _logService = LogService.GetInstance;

        #region Singleton initialization
        private static readonly object _instanceLock = new object();
        private static IPC _instance = null;

        public static IPC GetInstance
        {
            get
            {
                // Double-checked locking: the unlocked test skips the lock once the instance
                // exists, and the ??= inside the lock keeps two first callers from each building
                // an IPC.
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
        /// Carries one deserialized UI message to the subscribers of the events below. Raise builds
        /// it on the Serve thread, so handlers run there, and a slow handler delays reading the
        /// next message.
        /// </summary>
        public class IPCMessageEventArgs<T> : EventArgs
        {
            public T Message { get; set; }
        }

        public event EventHandler<IPCMessageEventArgs<UICommandTunnelMessage>> UICommandTunnelMessageReceived;
        public event EventHandler<IPCMessageEventArgs<UICommandAppMessage>> UICommandAppMessageReceived;
        public event EventHandler<IPCMessageEventArgs<UICommandLogoutMessage>> UICommandLogoutMessageReceived;
        public event EventHandler<IPCMessageEventArgs<UICommandLoginMessage>> UICommandLoginMessageReceived;
        public event EventHandler<IPCMessageEventArgs<UICommandDiagnosticsMessage>> UICommandDiagnosticsMessageReceived;

        #region Private variables
        /// <summary>
        /// A UI that ends while the service runs is started again after this delay.
        /// </summary>
        private const int UI_RESTART_DELAY_MS = 5000;
        /// <summary>
        /// The channel of the UI currently served. Serve compares its own channel against this
        /// field to tell whether a newer Start has replaced it.
        /// </summary>
        private IpcChannel _channel;
        private Process _uiProcess;
        /// <summary>
        /// Set when the UI has sent "ready"; until then nothing is sent to it, and the state it
        /// missed is replayed with action RestartUI.
        /// </summary>
        private volatile bool _uiReady = false;
        /// <summary>
        /// Set by Stop and read by the Serve thread. It silences the error log and blocks the
        /// restart when the channel ends because the service is stopping.
        /// </summary>
        private volatile bool _stopping = false;
        #endregion

        #region Native methods (UI in the logged-on user's session)
        /// <summary>
        /// Win32 flag values. The environment block from CreateEnvironmentBlock is Unicode, and
        /// STARTF_USESTDHANDLES makes CreateProcessAsUser use the hStd handles of STARTUPINFO.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const int STARTF_USESTDHANDLES = 0x00000100;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
        [DllImport("userenv.dll")]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        #endregion

        private IPC() { }

        #region public methods
        /// <summary>
        /// Starts the UI from Options.Path (in console mode as the current user, as a service in the
        /// logged-on user's session) and serves its channel on a thread of its own. With nobody
        /// logged on, the UI is started at the next logon.
        /// </summary>
        public void Start()
        {
            // Cleared so that a Start after Stop, or a logon start, can restart the UI again when
            // it ends.
            _stopping = false;
            CommandLineOptions options = Service.Options;
            if (string.IsNullOrEmpty(options?.Path))
            {
                _logService.LogInfo("No UI path given, the UI is not started");
                return;
            }

            IpcChannel channel = new IpcChannel();
            // The first argument is a JSON object holding the channel's public key. The UI answers
            // with its own "pub" in the pipe command, which Serve passes to DeriveKey.
            List<string> arguments = new List<string> { new JsonObject { ["pub"] = channel.PublicKey }.ToJsonString() };
            if (!string.IsNullOrEmpty(options.AuthenticationServer)) arguments.AddRange(new[] { "-a", options.AuthenticationServer });
            if (!string.IsNullOrEmpty(options.TenantId)) arguments.AddRange(new[] { "-u", options.TenantId });
            if (options.IgnoreCertificateErrors) arguments.Add("-i");
            // The listen port is always passed, unlike the optional arguments above it.
            arguments.AddRange(new[] { "-l", options.ProxyListenPort.ToString() });
            // The long form keeps a value that starts with "--" from being read as an option.
            if (!string.IsNullOrEmpty(options.WebView2Cmdline)) arguments.Add($"--args={options.WebView2Cmdline}");
            if (options.EnableSso) arguments.Add("--sso");

            try
            {
                (Process process, StreamReader output) = options.Console ? StartProcess(options.Path, arguments) : StartProcessInUserSession(options.Path, arguments);
                // Only StartProcessInUserSession returns no process, when WTSQueryUserToken fails
                // for the active console session.
                if (process == null)
                {
                    _logService.LogInfo("No user logged on, start the UI at logon");
                    channel.Dispose();
                    // Removing before adding keeps a single handler when several starts fail in a
                    // row, so one logon starts only one UI.
                    Service.WindowsLogon -= Service_WindowsLogon;
                    Service.WindowsLogon += Service_WindowsLogon;
                    return;
                }
                _logService.LogInfo($"UI started, PID={process.Id}");
                // The channel is published only after the process exists, so Send never writes to
                // a channel without a UI.
                _channel = channel;
                _uiProcess = process;
                // A background thread does not keep the service process alive at exit.
                new Thread(() => Serve(channel, process, output)) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                _logService.LogError($"Start UI failed {ex}");
                channel.Dispose();
            }
        }

        /// <summary>
        /// Ends the UI and its channel; the UI is not started again.
        /// </summary>
        public void Stop()
        {
            // Set first, so the Serve thread sees it when Kill and Dispose break its read. It then
            // neither logs an error nor restarts the UI.
            _stopping = true;
            _uiReady = false;
            Service.WindowsLogon -= Service_WindowsLogon;
            try
            {
                // If Kill throws, the catch logs it and Dispose is skipped.
                _uiProcess?.Kill();
                _channel?.Dispose();
            }
            catch (Exception ex)
            {
                _logService.LogError($"Stop UI failed {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a command to the UI, serialized as its runtime type so its params are kept. Dropped
        /// until the UI is ready.
        /// </summary>
        public void SendCommand(IpcCommand command)
        {
            // Serialize<object> writes the command's runtime type, so members of a derived command
            // are kept. The command is logged only when it was actually sent.
            if (Send(JsonSerializer.Serialize<object>(command)) && !command.SuppressLogMessage)
            {
                _logService.LogInfo($"Sent IPC command {command.Command}");
            }
        }

        /// <summary>
        /// Sends the reply {"id","result","error"} to a UI command.
        /// </summary>
        public void SendResponse(object response)
        {
            Send(JsonSerializer.Serialize<object>(response));
        }

        public static T Deserialize<T>(JsonObject json)
        {
            return json.Deserialize<T>();
        }
        #endregion

        #region private methods
        private void Service_WindowsLogon(object sender, EventArgs e)
        {
            // Unhooked first, so this logon starts one UI. If nobody is logged on again, Start
            // hooks the event once more.
            Service.WindowsLogon -= Service_WindowsLogon;
            Start();
        }

        private bool Send(string message)
        {
            // Read once into a local, so a Start or Stop that changes _channel between the check
            // and the send cannot leave a null channel.
            IpcChannel channel = _channel;
            if (!_uiReady || channel == null)
            {
                return false;
            }
            try
            {
                channel.Send(message);
                return true;
            }
            catch (Exception ex)
            {
                _logService.LogError($"IPC send failed {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads the UI's PipeCommand line, connects to its pipes and handles its messages until the
        /// UI goes away; then starts it again unless the IPC was stopped.
        /// </summary>
        private void Serve(IpcChannel channel, Process process, StreamReader output)
        {
            try
            {
                string line;
                // Lines before the pipe command are only logged. A UI that never writes the prefix
                // keeps this loop reading until it exits.
                while ((line = output.ReadLine()) != null && !line.StartsWith(IpcChannel.PIPE_COMMAND_PREFIX))
                {
                    _logService.LogInfo($"UI output: {line}");
                }
                if (line == null)
                {
                    throw new IOException("UI ended before naming its pipes");
                }
                // Whatever else the UI writes is read and dropped, so it never blocks on a full pipe.
                _ = output.ReadToEndAsync();

                // The text after the prefix is JSON with pipe_info.write, pipe_info.read and pub.
                // A missing member makes the casts throw, which ends this UI as a failure.
                JsonObject pipeCommand = JsonNode.Parse(line.Substring(IpcChannel.PIPE_COMMAND_PREFIX.Length)).AsObject();
                channel.ConnectPipes((string)pipeCommand["pipe_info"]["write"], (string)pipeCommand["pipe_info"]["read"]);
                channel.DeriveKey((string)pipeCommand["pub"]);
                _logService.LogInfo("Connected to the UI pipes");

                // Receive returns null when the UI closes the channel. Each message is handled in
                // turn on this thread.
                while ((line = channel.Receive()) != null)
                {
                    HandleMessage(line);
                }
                _logService.LogInfo("UI closed the IPC channel");
            }
            catch (Exception ex) when (!_stopping)
            {
                // The second catch swallows errors during Stop, when a broken read is expected.
                _logService.LogError($"IPC with the UI failed {ex.Message}");
            }
            catch (Exception) { }

            // If a newer Start already owns _channel, clearing the flag would silence that UI, so
            // only the current channel's Serve does it.
            if (_channel == channel)
            {
                _uiReady = false;
            }
            try
            {
                channel.Dispose();
                // A UI that lost its channel is ended, or the next one would find it running and exit.
                process.Kill();
            }
            catch (Exception) { }

            // Checked before and after the sleep, because Stop or another Start can run during the
            // delay. Example: Stop 2 seconds into the 5000 ms wait sets _stopping, and no UI is
            // started.
            if (!_stopping && _channel == channel)
            {
                Thread.Sleep(UI_RESTART_DELAY_MS);
                if (!_stopping && _channel == channel)
                {
                    _logService.LogInfo("Restart the UI");
                    Start();
                }
            }
        }

        private void HandleMessage(string line)
        {
            string command = null;
            try
            {
                JsonObject message = JsonNode.Parse(line).AsObject();
                command = (string)message["command"];
                // "log" messages are never logged again here; for others, a missing
                // SuppressLogMessage counts as false.
                if (command != "log" && !((bool?)message["SuppressLogMessage"] ?? false))
                {
                    _logService.LogInfo($"Received IPC command {command},{(string)message["id"]}");
                }
                switch (command)
                {
                    case "ready":
                        // Set before the replay, because Send drops everything while _uiReady is
                        // false; otherwise the replayed state would never reach the UI.
                        _uiReady = true;
                        PublishCurrentState();
                        break;
                    case "log":
                        string text = (string)message["params"]?["message"];
                        // The type uses EventLogEntryType numbers. A missing type becomes 0, which
                        // matches no case, so the text is logged as information, as are
                        // Information and the audit types.
                        switch ((EventLogEntryType)((int?)message["params"]?["type"] ?? 0))
                        {
                            case EventLogEntryType.Error:
                                _logService.LogError(text, "UI");
                                break;
                            case EventLogEntryType.Warning:
                                _logService.LogWarning(text, "UI");
                                break;
                            default:
                                _logService.LogInfo(text, "UI");
                                break;
                        }
                        break;
                    case "UICommandTunnel":
                        Raise(UICommandTunnelMessageReceived, message);
                        break;
                    case "UICommandApp":
                        Raise(UICommandAppMessageReceived, message);
                        break;
                    case "UICommandLogout":
                        Raise(UICommandLogoutMessageReceived, message);
                        break;
                    case "UICommandLogin":
                        Raise(UICommandLoginMessageReceived, message);
                        break;
                    case "Diagnostics":
                        Raise(UICommandDiagnosticsMessageReceived, message);
                        break;
                    // Unknown commands are only logged; the channel stays open.
                    default:
                        _logService.LogWarning($"Unknown IPC command {command}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure (bad JSON, a failed deserialization, a throwing handler) is logged
                // here, and Serve goes on reading the next message.
                _logService.LogError($"Handle IPC command {command} failed {ex}");
            }
        }

        /// <summary>
        /// Replays the current state to a UI that has just become ready.
        /// </summary>
        private void PublishCurrentState()
        {
            // Each state is published again with action RestartUI; FlowManager's tunnel handler
            // returns at once on that action, so a replay does not set the flows up anew.
            StateStore stateStore = StateStore.GetInstance;
            // In the order of a normal start: the UI reads the configuration against the authentication.
            Replay(stateStore.AuthenticationData);
            Replay(stateStore.ConfigurationData);
            Replay(stateStore.TunnelData);
            Replay(stateStore.DeviceStatusData);
            Replay(stateStore.FlowStateData);
        }

        private static void Replay<T>(T state) where T : class
        {
            if (state != null)
            {
                // The state object is published as it is, not a copy.
                PubSub.GetInstance.Publish(new PubSubEventArgs<T>(state, "RestartUI"));
            }
        }

        private void Raise<T>(EventHandler<IPCMessageEventArgs<T>> handler, JsonObject message)
        {
            // The whole message object, with command and id, is deserialized into T, so T's
            // members must match the UI's JSON names.
            handler?.Invoke(this, new IPCMessageEventArgs<T> { Message = Deserialize<T>(message) });
        }

        private static (Process, StreamReader) StartProcess(string path, List<string> arguments)
        {
            // This overload fills ArgumentList, so the runtime quotes each argument; QuoteArgument
            // is needed only for the CreateProcessAsUser path.
            ProcessStartInfo startInfo = new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            Process process = Process.Start(startInfo);
            return (process, process.StandardOutput);
        }

        /// <summary>
        /// Starts the UI as the user of the active console session, its standard output on a pipe
        /// to this process. Returns no process when nobody is logged on.
        /// </summary>
        private (Process, StreamReader) StartProcessInUserSession(string path, List<string> arguments)
        {
            // The token is of whoever uses the physical console. A failure is taken as nobody
            // logged on, and Start waits for the next logon.
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out IntPtr token))
            {
                _logService.LogInfo($"WTSQueryUserToken failed {Marshal.GetLastWin32Error()}");
                return (null, null);
            }
            IntPtr environment = IntPtr.Zero;
            // The server end stays here for reading. The client end is inheritable, so the UI
            // started with inheritHandles true can write its standard output to it.
            AnonymousPipeServerStream output = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
            try
            {
                CreateEnvironmentBlock(out environment, token, false);
                StringBuilder commandLine = new StringBuilder(QuoteArgument(path));
                foreach (string argument in arguments)
                {
                    commandLine.Append(' ').Append(QuoteArgument(argument));
                }
                // winsta0\default puts the UI on the user's interactive desktop rather than the
                // service's. Only standard output is set; input and error stay zero.
                STARTUPINFO startupInfo = new STARTUPINFO
                {
                    cb = Marshal.SizeOf<STARTUPINFO>(),
                    lpDesktop = @"winsta0\default",
                    dwFlags = STARTF_USESTDHANDLES,
                    hStdOutput = output.ClientSafePipeHandle.DangerousGetHandle()
                };
                if (!CreateProcessAsUser(token, path, commandLine, IntPtr.Zero, IntPtr.Zero, true, CREATE_UNICODE_ENVIRONMENT, environment,
                    Path.GetDirectoryName(path), ref startupInfo, out PROCESS_INFORMATION processInformation))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                // The Process object is taken by id below, so the native handles are not needed
                // and are closed.
                CloseHandle(processInformation.hThread);
                CloseHandle(processInformation.hProcess);
                // Without closing this process's copy of the client end, the pipe would stay open
                // after the UI exits, and Serve's ReadLine would never return null.
                output.DisposeLocalCopyOfClientHandle();
                return (Process.GetProcessById(processInformation.dwProcessId), new StreamReader(output, new UTF8Encoding(false)));
            }
            catch
            {
                // On failure the pipe is released before the exception reaches Start, which logs
                // it and disposes the channel.
                output.Dispose();
                throw;
            }
            finally
            {
                // Runs on success and failure alike; the token and environment block belong to
                // this call only.
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Quotes one argument of a Windows command line, so the UI's parser gets it back unchanged.
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            // Follows Windows command-line parsing: backslashes before a quote are doubled and the
            // quote is escaped, and trailing backslashes are doubled because the closing quote
            // follows. Example: C:\dir\ becomes "C:\dir\\", and a\"b becomes "a\\\"b".
            return "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }
        #endregion
    }
}
