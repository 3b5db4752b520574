using System;

namespace MelteRex.Models;

/// <summary>
/// One application of the configuration, as the service sends it; appFlowInfo is filled in by the
/// UI from the service's flow messages.
/// </summary>
public class AppData
{
    public string id { get; set; }
    public string name { get; set; }
    public string logo_hash { get; set; }
    public string access_mode { get; set; }
    public ApplicationAccess application_access { get; set; }
    public DateTime CreationDate { get; set; }
    public DateTime RecentlyUsed { get; set; }
    /// <summary>
    /// Defaults to true, so apps arrive applicable unless the service clears it.
    /// </summary>
    public bool IsApplicable { get; set; } = true;
    /// <summary>
    /// The posture checks an app that is not applicable fails, as the catalog gives them.
    /// </summary>
    public List<ObdeVio.Models.Postures> postures { get; set; }
    /// <summary>
    /// Connection state of this app's flow; null until a flow message names the app.
    /// </summary>
    public ApplicationFlowInfo appFlowInfo { get; set; }
}
