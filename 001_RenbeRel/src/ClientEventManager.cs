/*
 * Turns tunnel status changes into client event records and republishes the growing list.
 * StartProcessing creates an empty EventLogs, subscribes to Tunnel, RegisterResponse and EventLogs
 * messages, then signals ready. Messages then arrive through the base class's queue and reach the
 * overridden handlers one at a time. HandleTunnelEvent appends a ClientEvent under the log's lock
 * and publishes the same EventLogs object. The two flags suppress repeat paused or disabled
 * records until a Connected status or a registration response clears them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenbeRel.Models;
using RenbeRel.Services.Logging;


namespace RenbeRel
{
    public sealed class ClientEventManager : ControllerBase<ClientEventManager>
    {

        private readonly ILogService _logService = LogService.GetInstance;
        private EventLogs eventLogs { get; set; }

        // to make sure tunnel events being posted once
        private bool _isTunnelPaused = false;
        private bool _isTunnelDisabled = false;

        /// <summary>
        /// Values written to ClientEvent.type; HandleTunnelEvent writes PAUSED, DISABLED,
        /// SECURITY_ENABLED and TUNNEL_ERROR.
        /// </summary>
        public const string LOGOUT = "logout";
        public const string CLIENT_EVENT = "client_event";
        public const string TUNNEL_ERROR = "tunnel_error";
        public const string PAUSED = "paused";
        public const string DISABLED = "disabled";
        public const string SECURITY_ENABLED = "security_enabled";

        /// <summary>
        /// Non-public constructor; ControllerBase.Create builds the single instance through
        /// Activator with non-public access, so callers reach it through GetInstance.
        /// </summary>
        private ClientEventManager()
        {
        }

        private void Initialize()
        {
            // Runs on every StartProcessing, so a restart replaces the list and starts again with
            // no recorded events.
            eventLogs = new EventLogs(new List<ClientEvent>(), new object());
        }

        public override void StartProcessing(bool restart = false)
        {
            base.StartProcessing(restart);
            Initialize();

            Subscribe(typeof(Tunnel));
            Subscribe(typeof(RegisterResponse));
            // This class publishes EventLogs itself and also listens for them;
            // HandleClientEventLogs acts only on the "Event api not available" action, so "Update
            // client events" messages that reach it change nothing.
            Subscribe(typeof(EventLogs));

            PublishControllerReady();
        }

        public override void StopProcessing()
        {
            base.StopProcessing();
            UnSubscribe(typeof(Tunnel));
            UnSubscribe(typeof(RegisterResponse));
            UnSubscribe(typeof(EventLogs));
        }

        protected override Task HandleClientEventLogs(PubSubEventArgs<EventLogs> e)
        {
            // When the event endpoint is reported unavailable, the manager drops all three
            // subscriptions. No further client events are recorded until StartProcessing
            // subscribes again.
            if (e.Action.Equals("Event api not available"))
            {
                UnSubscribe(typeof(Tunnel));
                UnSubscribe(typeof(RegisterResponse));
                UnSubscribe(typeof(EventLogs)); 
            }

            return Task.CompletedTask;
        }

        protected override Task HandleRegisterResponseEvent(PubSubEventArgs<RegisterResponse> e)
        {
            // ready to accept an event related to tunnel paused and disable
            _isTunnelPaused = false;
            _isTunnelDisabled = false;

            return base.HandleRegisterResponseEvent(e);
        }

        protected override Task HandleTunnelEvent(PubSubEventArgs<Tunnel> e)
        {
            // WAKE and STATS actions return before logging or taking the lock; every other action
            // is classified by the tunnel status below.
            if (e.Action.Equals(@"WAKE") ||
                e.Action.Equals(@"STATS"))
                return Task.CompletedTask;

            _logService.LogInfo("Handle Tunnel Event");
            // Appending to the list and publishing it happen together under the lock object
            // carried by eventLogs, so other code locking that object never sees a half-made
            // update.
            lock (eventLogs.GlobalLock)
            {
                var clientEvent = new ClientEvent()
                {
                    uuid = Guid.NewGuid().ToString(),
                    timestamp = DateTime.Now.ConvertToUTCFormatRFC3339()
                };

                // Example: statuses Paused, Paused, Connected give one paused record, then nothing
                // for the repeat because the flag is set, then one security_enabled record that
                // also clears both flags.
                switch (e.State.Info.Status)
                {
                    case @"Paused":
                        if (_isTunnelPaused)
                            return Task.CompletedTask;
                        _isTunnelPaused = true;
                        clientEvent.type = PAUSED;
                        clientEvent.details = "User has just paused tunnel";
                        break;
                    case @"Disabled":
                        if (_isTunnelDisabled)
                            return Task.CompletedTask;
                        _isTunnelDisabled = true;
                        clientEvent.type = DISABLED;
                        clientEvent.details = "User has just disabled tunnel";
                        break;
                    case @"Connected":
                        // Connected records security_enabled only when it follows a recorded pause
                        // or disable; a Connected status with neither flag set is dropped.
                        if (_isTunnelDisabled || _isTunnelPaused)
                        {
                            _isTunnelDisabled = false;
                            _isTunnelPaused = false;
                            clientEvent.type = SECURITY_ENABLED;
                            clientEvent.details = "User has just enabled/resumed tunnel";
                        }
                        else
                        {
                            _isTunnelDisabled = false;
                            _isTunnelPaused = false;
                            return Task.CompletedTask;
                        }
                        break;
                    // Failed has no flag, so every failure status adds a new tunnel_error record
                    // built from the error code and message.
                    case @"Failed":
                        clientEvent.type = TUNNEL_ERROR;
                        clientEvent.details =
                            $"Tunnel started/updated failed with error code {e.State.Info.TunnelError.Code.ToString()} " +
                            $"and message {e.State.Info.TunnelError.Message}";
                        break;
                    // Any other status records nothing and publishes nothing.
                    default:
                        return Task.CompletedTask;
                }

                // The published args wrap the shared EventLogs instance, so receivers get the
                // whole list built so far, including this entry.
                eventLogs.ClientEvents.Add(clientEvent);
                var args = new PubSubEventArgs<EventLogs>(eventLogs, "Update client events");
                this.Publish(args);
            }
            return Task.CompletedTask;
        }
    }
}
