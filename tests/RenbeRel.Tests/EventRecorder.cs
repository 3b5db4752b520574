/*
 * Keeps every event of the fourteen model types it subscribes to, so a test can block until the
 * event it expects has been published. Start joins the recorder to the bus and subscribes each
 * type; every Handle override sends its event to Record, which appends it under a lock on the list
 * and wakes any waiter. Mark returns the current count, and Received and WaitFor skip that many
 * events, so a test marks before it acts and then sees only what came after. WaitFor holds the
 * same lock while it scans, and gives it up inside Monitor.Wait so Record can add meanwhile.
 */
using System.Collections.Concurrent;
using RenbeRel.Models;

namespace RenbeRel.Tests
{
    /// <summary>
    /// A controller of the tests' own, joined to the event bus like the service's controllers:
    /// it keeps every event it receives so a test can wait for the one it expects.
    /// </summary>
    public sealed class EventRecorder : ControllerBase<EventRecorder>
    {
        /// <summary>
        /// Kept in arrival order and never cleared, so an index taken by Mark stays valid for the
        /// recorder's whole life; the list is also the monitor that Record pulses and WaitFor waits
        /// on.
        /// </summary>
        private readonly List<BasePubSubEventArgs> _events = new List<BasePubSubEventArgs>();

        private EventRecorder() { }

        public void Start()
        {
            StartProcessing();
            foreach (var model in new[] { typeof(Configuration), typeof(Tunnel), typeof(Authentication), typeof(RegisterResponse),
                typeof(UICommandTunnelMessage), typeof(UICommandAppMessage), typeof(UICommandLogoutMessage), typeof(UICommandLoginMessage),
                typeof(ProbeState), typeof(DeviceStatus), typeof(TamperProof), typeof(Posture), typeof(EventLogs), typeof(FlowData) })
            {
                // Each type listed here has a matching Handle override below that passes its
                // events to Record.
                Subscribe(model);
            }
        }

        /// <summary>The number of events received so far, to wait only for later ones.</summary>
        public int Mark()
        {
            // Read under the lock so the count agrees with a Record running on another thread.
            lock (_events) return _events.Count;
        }

        public List<PubSubEventArgs<T>> Received<T>(int since = 0)
        {
            // Returns a new list, so later events do not change what the caller holds; for
            // example, after 10 events Received<Posture>(10) gives only Posture events from the
            // eleventh on.
            lock (_events) return _events.Skip(since).OfType<PubSubEventArgs<T>>().ToList();
        }

        /// <summary>
        /// Gives the first match at or after since, in arrival order, not the newest; throws
        /// TimeoutException when none arrives within the given seconds.
        /// </summary>
        public PubSubEventArgs<T> WaitFor<T>(Func<PubSubEventArgs<T>, bool> match, int since = 0, int seconds = 20)
        {
            // The deadline is fixed once, so repeated wake-ups do not stretch the total wait
            // beyond the given seconds.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_events)
            {
                while (true)
                {
                    // Rescans from since on every wake-up, because the event that woke the waiter
                    // may be of another type or fail the match.
                    var found = _events.Skip(since).OfType<PubSubEventArgs<T>>().FirstOrDefault(match);
                    if (found != null)
                        return found;
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException($"No {typeof(T).Name} event matched within {seconds} s");
                    // Releases the lock while waiting and takes it back on a PulseAll or when the
                    // time left runs out; the loop then scans again and throws if the deadline has
                    // passed.
                    Monitor.Wait(_events, left);
                }
            }
        }

        private Task Record(BasePubSubEventArgs e)
        {
            lock (_events)
            {
                _events.Add(e);
                // PulseAll, not Pulse, because several waiters may be waiting for different types
                // and each must rescan.
                Monitor.PulseAll(_events);
            }
            // Recording finishes inside the call, so a completed task is returned.
            return Task.CompletedTask;
        }

        protected override Task HandleConfigurationEvent(PubSubEventArgs<Configuration> e) => Record(e);
        protected override Task HandleTunnelEvent(PubSubEventArgs<Tunnel> e) => Record(e);
        protected override Task HandleAuthenticationEvent(PubSubEventArgs<Authentication> e) => Record(e);
        protected override Task HandleRegisterResponseEvent(PubSubEventArgs<RegisterResponse> e) => Record(e);
        protected override Task HandleUICommandTunnelEvent(PubSubEventArgs<UICommandTunnelMessage> e) => Record(e);
        protected override Task HandleUICommandAppEvent(PubSubEventArgs<UICommandAppMessage> e) => Record(e);
        protected override Task HandleUICommandLogoutEvent(PubSubEventArgs<UICommandLogoutMessage> e) => Record(e);
        protected override Task HandleUICommandLoginEvent(PubSubEventArgs<UICommandLoginMessage> e) => Record(e);
        protected override Task HandleProbeEvent(PubSubEventArgs<ProbeState> e) => Record(e);
        protected override Task HandleDeviceEvent(PubSubEventArgs<DeviceStatus> e) => Record(e);
        protected override Task HandleTamperProofEvent(PubSubEventArgs<TamperProof> e) => Record(e);
        protected override Task HandlePostureEvent(PubSubEventArgs<Posture> e) => Record(e);
        protected override Task HandleClientEventLogs(PubSubEventArgs<EventLogs> e) => Record(e);
        protected override Task HandleFlowDataEvent(PubSubEventArgs<FlowData> e) => Record(e);
    }
}
