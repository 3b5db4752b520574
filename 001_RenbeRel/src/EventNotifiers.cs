/*
 * Declares one handler signature per message type; each takes the sender and a PubSubEventArgs
 * typed to the same model, so a controller only receives the messages it subscribed to.
 */
using RenbeRel.Models;

namespace RenbeRel
{
    // Handlers a controller registers with PubSub for each message type; PubSub calls them with
    // DynamicInvoke(pubSub, message), and each one queues the message on the controller's channel.
    public delegate void TunnelEventNotifier(object sender, PubSubEventArgs<Tunnel> e);
    /// <summary>
    /// Its Start action reaches FlowManager once controllers run, and FlowManager then publishes
    /// its first FlowData.
    /// </summary>
    public delegate void ConfigurationEventNotifier(object sender, PubSubEventArgs<Configuration> e);
    public delegate void AuthenticationEventNotifier(object sender, PubSubEventArgs<Authentication> e);
    public delegate void RegisterResponseEventNotifier(object sender, PubSubEventArgs<RegisterResponse> e);
    /// <summary>
    /// FlowManager ignores the RestartUI and STATS actions; other tunnel messages carry the primary
    /// gateway, whose address change sets the flows up again.
    /// </summary>
    public delegate void UICommandTunnelEventNotifier(object sender, PubSubEventArgs<UICommandTunnelMessage> e);
    /// <summary>
    /// FlowManager answers each of these with a command response in the FlowData it publishes.
    /// </summary>
    public delegate void UICommandAppEventNotifier(object sender, PubSubEventArgs<UICommandAppMessage> e);
    public delegate void UICommandLogoutEventNotifier(object sender, PubSubEventArgs<UICommandLogoutMessage> e);
    public delegate void UICommandLoginEventNotifier(object sender, PubSubEventArgs<UICommandLoginMessage> e);
    /// <summary>
    /// A failed prober is signalled by the FAILED action.
    /// </summary>
    public delegate void ProbeEventNotifier(object sender, PubSubEventArgs<ProbeState> e);
    public delegate void DeviceEventNotifier(object sender, PubSubEventArgs<DeviceStatus> e);
    public delegate void TamperEventNotifier(object sender, PubSubEventArgs<TamperProof> e);
    public delegate void PostureEventNotifier(object sender, PubSubEventArgs<Posture> e);
    public delegate void ClientEventLogsEventNotifier(object sender, PubSubEventArgs<EventLogs> e);
    public delegate void FlowStateEventNotifier(object sender, PubSubEventArgs<FlowData> e);
}
