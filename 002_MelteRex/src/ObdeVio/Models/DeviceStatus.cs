/*
 * Holds network state flags for the device, together with an ActionChanged bit set that records
 * which aspects changed.
 */
using System;

namespace ObdeVio.Models;

public class DeviceStatus
{
    public DeviceStatus()
    {
        // The constructor creates NetworkInfo so that NetworkStatus is not null after
        // construction.
        NetworkStatus = new NetworkInfo();
    }
    
    public NetworkInfo NetworkStatus { get; set; }

    public class NetworkInfo
    {
        public bool NetworkAvailable { get; set; }
        public bool IsCaptivePortal { get; set; }
        public bool IsTrustedNetwork { get; set; }
        public bool IsInternetAvailable { get; set; }
        public ActionChanged ActionChanged { get; set; }
    }
    
    /// <summary>
    /// Values are powers of two so they can be combined; CaptivePortalChange and
    /// NetworkStatusChange together give 5. Value 8 is not assigned.
    /// </summary>
    [Flags]
    public enum ActionChanged
    {
        None = 0,
        CaptivePortalChange = 1,
        TrustedNetworkChange = 2,
        NetworkStatusChange = 4,
        PowerModeChange = 16,
        InternetAvailableChange = 32,
        DefaultRouteChange = 64,
        MtuChange = 128
    }
}
