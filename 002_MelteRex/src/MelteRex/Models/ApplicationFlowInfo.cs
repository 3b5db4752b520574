using System;

namespace MelteRex.Models;

/// <summary>
/// State of one application's flow, as the service reports it in its flow messages.
/// </summary>
public class ApplicationFlowInfo
{
    public string ApplicationId { get; set; }
    /// <summary>
    /// This will tell if the flow is connected or disconnected.
    /// </summary>
    public FlowState FlowState { get; set; }
    /// <summary>
    /// Track last recently used flow.
    /// </summary>
    public DateTime RecentlyUsed { get; set; }
    public ApplicationSession ApplicationSession { get; set; } = new ApplicationSession();
}
