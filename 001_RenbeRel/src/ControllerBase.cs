/*
 * Generic base for singleton controllers that receive pub/sub messages and handle them one at a
 * time on a background loop. Subscribe registers the instance's On... callbacks with the shared
 * PubSub, and each callback only writes the message into a channel created by StartProcessing, so
 * StartProcessing must run before any subscribed message arrives. HandleEvent drains that channel
 * and picks a virtual Handle... method by matching the message's TypeName against a model type's
 * Name. It awaits each handler before reading the next message. StopProcessing cancels the loop,
 * which then raises ControllerDead; subclasses override only the handlers they need.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using RenbeRel.Models;
using RenbeRel.Services.Logging;

namespace RenbeRel
{
    public abstract class ControllerBase<T> where T : class
    {
        /// <summary>
        /// Set anew by every StartProcessing; the On... callbacks write through whichever writer is
        /// current when they run.
        /// </summary>
        protected ChannelWriter<BasePubSubEventArgs> _notifyQueueWriter;
        protected ChannelReader<BasePubSubEventArgs> _notifyQueueReader;
        /// <summary>
        /// Cancelled and disposed by StopProcessing; its token is the one the current reader loop
        /// waits on.
        /// </summary>
        protected CancellationTokenSource _cancelTokenSource;
        private readonly ILogService _logService = LogService.GetInstance;
        /// <summary>
        /// Both events start with an empty delegate, so they can be raised with no subscribers and
        /// need no null check.
        /// </summary>
        public event EventHandler ControllerDead = delegate { };
        public event EventHandler ControllerReady = delegate { };

        protected ControllerBase()
        {
        }

        /// <summary>
        /// One Lazy per closed generic type, so each controller type T gets its own instance, built
        /// on the first GetInstance and returned on every later call. Lazy's default mode runs
        /// Create once even when several threads ask at the same time.
        /// </summary>
        private static readonly Lazy<T> _instance =
            new Lazy<T>(() => Create());

        public static T GetInstance
        {
            get
            {
                return _instance.Value;
            }
        }

        private static T Create()
        {
            // Passing true lets Activator call a non-public parameterless constructor, which is
            // how subclasses with private constructors such as ClientEventManager are built. The
            // as cast yields null if the object is not a T.
            return System.Activator.CreateInstance(typeof(T), true) as T;
        }

        /// <summary>
        /// Each call builds a fresh channel, token source and reader loop and replaces the fields;
        /// the restart argument is not read here.
        /// </summary>
        public virtual void StartProcessing(bool restart = false)
        {
            // Unbounded, so writers never wait for space and the backlog grows without limit while
            // a handler is slow.
            var channel = Channel.CreateUnbounded<BasePubSubEventArgs>();
            _notifyQueueWriter = channel.Writer;
            _notifyQueueReader = channel.Reader;
            _cancelTokenSource = new CancellationTokenSource();
            var token = _cancelTokenSource.Token;
            // The reader loop runs on the thread pool; StartProcessing returns before any message
            // is handled. It takes this start's reader and token, not the fields, which a later
            // start or stop may have changed by the time it runs.
            Task.Run(() => HandleEvent(channel.Reader, token));
        }

        /// <summary>
        /// Only stops the reader loop; removing PubSub subscriptions is left to overrides such as
        /// ClientEventManager.StopProcessing.
        /// </summary>
        public virtual void StopProcessing()
        {
            // The field is not cleared after Dispose, so a second StopProcessing calls Cancel on a
            // disposed source. That throws ObjectDisposedException, which is logged here instead
            // of propagated.
            try
            {
                _cancelTokenSource?.Cancel();
                _cancelTokenSource?.Dispose();
            }
            catch (ObjectDisposedException)
            {
                _logService.LogInfo("This cancellation token source already disposed");
            }
        }

        /// <summary>
        /// Default handlers complete at once, so a message whose handler a subclass does not
        /// override is read from the queue and discarded.
        /// </summary>
        protected virtual Task HandleConfigurationEvent(PubSubEventArgs<Configuration> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleTunnelEvent(PubSubEventArgs<Tunnel> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleAuthenticationEvent(PubSubEventArgs<Authentication> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleRegisterResponseEvent(PubSubEventArgs<RegisterResponse> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleUICommandTunnelEvent(PubSubEventArgs<UICommandTunnelMessage> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleUICommandAppEvent(PubSubEventArgs<UICommandAppMessage> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleUICommandLogoutEvent(PubSubEventArgs<UICommandLogoutMessage> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleUICommandLoginEvent(PubSubEventArgs<UICommandLoginMessage> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleProbeEvent(PubSubEventArgs<ProbeState> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleDeviceEvent(PubSubEventArgs<DeviceStatus> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleTamperProofEvent(PubSubEventArgs<TamperProof> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandlePostureEvent(PubSubEventArgs<Posture> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleClientEventLogs(PubSubEventArgs<EventLogs> e)
        {
            return Task.CompletedTask;
        }

        protected virtual Task HandleFlowDataEvent(PubSubEventArgs<FlowData> e)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Raised synchronously on the caller's thread; ClientEventManager calls it at the end of
        /// StartProcessing, after subscribing.
        /// </summary>
        public void PublishControllerReady()
        {
            this.ControllerReady(this, new EventArgs());
        }

        protected virtual async Task HandleEvent(ChannelReader<BasePubSubEventArgs> reader, CancellationToken token)
        {
            try
            {
                // WaitToReadAsync returns false only when the channel is completed, which ends the
                // loop normally. A cancelled token makes it throw OperationCanceledException,
                // which is caught below.
                while (await reader.WaitToReadAsync(token))
                {
                    // Checked once per wake-up, not per message. A cancellation during the inner
                    // loop is noticed only at the next WaitToReadAsync, which then throws.
                    if (token.IsCancellationRequested)
                    {
                        _logService.LogInfo("Process Messages Canceled");
                        return;
                    }

                    // Drains every queued message before waiting again. Each handler is awaited,
                    // so messages are handled strictly one at a time in arrival order. Matching
                    // uses the simple type Name string, and a TypeName that matches no branch is
                    // dropped without a log entry.
                    while (reader.TryRead(out var arg))
                    {
                        if (arg.TypeName == typeof(Configuration).Name)
                            await HandleConfigurationEvent(arg as PubSubEventArgs<Configuration>);
                        else if (arg.TypeName == typeof(Tunnel).Name)
                            await HandleTunnelEvent(arg as PubSubEventArgs<Tunnel>);
                        else if (arg.TypeName == typeof(Authentication).Name)
                            await HandleAuthenticationEvent(arg as PubSubEventArgs<Authentication>);
                        else if (arg.TypeName == typeof(RegisterResponse).Name)
                            await HandleRegisterResponseEvent(arg as PubSubEventArgs<RegisterResponse>);
                        else if (arg.TypeName == typeof(UICommandTunnelMessage).Name)
                            await HandleUICommandTunnelEvent(arg as PubSubEventArgs<UICommandTunnelMessage>);
                        else if (arg.TypeName == typeof(UICommandAppMessage).Name)
                            await HandleUICommandAppEvent(arg as PubSubEventArgs<UICommandAppMessage>);
                        else if (arg.TypeName == typeof(UICommandLogoutMessage).Name)
                            await HandleUICommandLogoutEvent(arg as PubSubEventArgs<UICommandLogoutMessage>);
                        else if (arg.TypeName == typeof(UICommandLoginMessage).Name)
                            await HandleUICommandLoginEvent(arg as PubSubEventArgs<UICommandLoginMessage>);
                        else if (arg.TypeName == typeof(ProbeState).Name)
                            await HandleProbeEvent(arg as PubSubEventArgs<ProbeState>);
                        else if (arg.TypeName == typeof(DeviceStatus).Name)
                            await HandleDeviceEvent(arg as PubSubEventArgs<DeviceStatus>);
                        else if (arg.TypeName == typeof(TamperProof).Name)
                            await HandleTamperProofEvent(arg as PubSubEventArgs<TamperProof>);
                        else if (arg.TypeName == typeof(Posture).Name)
                            await HandlePostureEvent(arg as PubSubEventArgs<Posture>);
                        else if (arg.TypeName == typeof(EventLogs).Name)
                            await HandleClientEventLogs(arg as PubSubEventArgs<EventLogs>);
                        else if (arg.TypeName == typeof(FlowData).Name)
                            await HandleFlowDataEvent(arg as PubSubEventArgs<FlowData>);
                    }
                }
            }
            catch (OperationCanceledException e)
            {
                // This is the usual way the loop ends after StopProcessing cancels the token while
                // it waits.
                _logService.LogError($"HandleEvent CanceledException {e.ToString()}");
            }
            catch (Exception e)
            {
                // Any exception from a handler ends the loop; no further messages from this
                // channel are handled until StartProcessing starts a new loop.
                _logService.LogError($"HandleEvent Exception {e.ToString()}");
            }
            finally
            {
                // Raised however the loop ends, whether by cancellation, channel completion or a
                // handler exception. The sender is the TypeName string, not the controller
                // instance.
                this.ControllerDead(this.TypeName, new EventArgs());
            }
        }

        /// <summary>
        /// Each branch wraps the matching On... callback in its notifier delegate type and
        /// registers it with PubSub for that model. An unlisted type is logged and returns false,
        /// and nothing is subscribed.
        /// </summary>
        public bool Subscribe(Type model)
        {
            if (model == typeof(Tunnel))
            {
                var e = new TunnelEventNotifier(OnTunnelEvent);
                PubSub.GetInstance.Subscribe(typeof(Tunnel), e);
            }
            else if (model == typeof(Configuration))
            {
                var e = new ConfigurationEventNotifier(OnConfigurationEvent);
                PubSub.GetInstance.Subscribe(typeof(Configuration), e);
            }
            else if (model == typeof(Authentication))
            {
                var e = new AuthenticationEventNotifier(OnAuthenticationEvent);
                PubSub.GetInstance.Subscribe(typeof(Authentication), e);
            }
            else if (model == typeof(RegisterResponse))
            {
                var e = new RegisterResponseEventNotifier(OnRegisterResponseEvent);
                PubSub.GetInstance.Subscribe(typeof(RegisterResponse), e);
            }
            else if (model == typeof(UICommandTunnelMessage))
            {
                var e = new UICommandTunnelEventNotifier(OnUICommandTunnelEvent);
                PubSub.GetInstance.Subscribe(typeof(UICommandTunnelMessage), e);
            }
            else if (model == typeof(UICommandAppMessage))
            {
                var e = new UICommandAppEventNotifier(OnUICommandAppEvent);
                PubSub.GetInstance.Subscribe(typeof(UICommandAppMessage), e);
            }
            else if (model == typeof(UICommandLogoutMessage))
            {
                var e = new UICommandLogoutEventNotifier(OnUICommandLogoutEvent);
                PubSub.GetInstance.Subscribe(typeof(UICommandLogoutMessage), e);
            }
            else if (model == typeof(UICommandLoginMessage))
            {
                var e = new UICommandLoginEventNotifier(OnUICommandLoginEvent);
                PubSub.GetInstance.Subscribe(typeof(UICommandLoginMessage), e);
            }
            else if (model == typeof(ProbeState))
            {
                var e = new ProbeEventNotifier(OnProbeEvent);
                PubSub.GetInstance.Subscribe(typeof(ProbeState), e);
            }
            else if (model == typeof(DeviceStatus))
            {
                var e = new DeviceEventNotifier(OnDeviceEvent);
                PubSub.GetInstance.Subscribe(typeof(DeviceStatus), e);
            }
            else if (model == typeof(TamperProof))
            {
                var e = new TamperEventNotifier(OnTamperEvent);
                PubSub.GetInstance.Subscribe(typeof(TamperProof), e);
            }
            else if (model == typeof(Posture))
            {
                var e = new PostureEventNotifier(OnPostureEvent);
                PubSub.GetInstance.Subscribe(typeof(Posture), e);
            }
            else if (model == typeof(EventLogs))
            {
                var e = new ClientEventLogsEventNotifier(OnClientEventLogsEvent);
                PubSub.GetInstance.Subscribe(typeof(EventLogs), e);
            }
            else if (model == typeof(FlowData))
            {
                var e = new FlowStateEventNotifier(OnFlowStateEvent);
                PubSub.GetInstance.Subscribe(typeof(FlowData), e);
            }
            else
            {
                _logService.LogInfo($"Subscribe: Unknown model type {model.Name}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a new notifier around the same callback and removes it by the type's Name,
        /// relying on PubSub to match it with the one Subscribe registered. In .NET, delegates over
        /// the same method and target compare equal. An unlisted type is logged and returns false.
        /// </summary>
        public bool UnSubscribe(Type model)
        {
            if (model == typeof(Tunnel))
            {
                var e = new TunnelEventNotifier(OnTunnelEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(Configuration))
            {
                var e = new ConfigurationEventNotifier(OnConfigurationEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(Authentication))
            {
                var e = new AuthenticationEventNotifier(OnAuthenticationEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(RegisterResponse))
            {
                var e = new RegisterResponseEventNotifier(OnRegisterResponseEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(UICommandTunnelMessage))
            {
                var e = new UICommandTunnelEventNotifier(OnUICommandTunnelEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(UICommandAppMessage))
            {
                var e = new UICommandAppEventNotifier(OnUICommandAppEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(UICommandLogoutMessage))
            {
                var e = new UICommandLogoutEventNotifier(OnUICommandLogoutEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(UICommandLoginMessage))
            {
                var e = new UICommandLoginEventNotifier(OnUICommandLoginEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(ProbeState))
            {
                var e = new ProbeEventNotifier(OnProbeEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(DeviceStatus))
            {
                var e = new DeviceEventNotifier(OnDeviceEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(TamperProof))
            {
                var e = new TamperEventNotifier(OnTamperEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(Posture))
            {
                var e = new PostureEventNotifier(OnPostureEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(EventLogs))
            {
                var e = new ClientEventLogsEventNotifier(OnClientEventLogsEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else if (model == typeof(FlowData))
            {
                var e = new FlowStateEventNotifier(OnFlowStateEvent);
                PubSub.GetInstance.Unsubscribe(model.Name, e);
            }
            else
            {
                _logService.LogInfo($"Unsubscribe: Unknown model type {model.Name}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both overloads forward to the shared PubSub and return its result; the generic one
        /// differs only in keeping the argument's static type.
        /// </summary>
        public bool Publish(BasePubSubEventArgs e)
        {
            return PubSub.GetInstance.Publish(e);
        }

        public bool Publish<TE>(TE e) where TE : BasePubSubEventArgs
        {
            return PubSub.GetInstance.Publish(e);
        }

        /// <summary>
        /// Each On... callback only queues the message, so the publisher does not wait for the
        /// handler to run. Being async void, it returns no task, so the caller cannot await or
        /// catch a failure from WriteAsync.
        /// </summary>
        public async void OnTunnelEvent(object sender, PubSubEventArgs<Tunnel> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnConfigurationEvent(object sender, PubSubEventArgs<Configuration> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnAuthenticationEvent(object sender, PubSubEventArgs<Authentication> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnRegisterResponseEvent(object sender, PubSubEventArgs<RegisterResponse> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnUICommandTunnelEvent(object sender, PubSubEventArgs<UICommandTunnelMessage> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnUICommandAppEvent(object sender, PubSubEventArgs<UICommandAppMessage> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnUICommandLogoutEvent(object sender, PubSubEventArgs<UICommandLogoutMessage> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnUICommandLoginEvent(object sender, PubSubEventArgs<UICommandLoginMessage> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnProbeEvent(object sender, PubSubEventArgs<ProbeState> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnDeviceEvent(object sender, PubSubEventArgs<DeviceStatus> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnTamperEvent(object sender, PubSubEventArgs<TamperProof> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnPostureEvent(object sender, PubSubEventArgs<Posture> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnClientEventLogsEvent(object sender, PubSubEventArgs<EventLogs> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        public async void OnFlowStateEvent(object sender, PubSubEventArgs<FlowData> e)
        {
            await _notifyQueueWriter.WriteAsync(e);
        }

        /// <summary>
        /// Simple name of T, also used as the sender when ControllerDead is raised.
        /// </summary>
        public string TypeName => typeof(T).Name;
    }
}
