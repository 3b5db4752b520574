namespace RenbeRel.Models
{
    using System;

    /// <summary>
    /// System status of the device.
    /// </summary>
    public class DeviceStatus
    {
        /// <summary>
        /// NetworkStatus is created up front so readers can use it without a null check.
        /// </summary>
        public DeviceStatus()
        {
            this.NetworkStatus = new NetworkInfo();
        }

        public const string RESTART = "RestartUI";

        /// <summary>
        /// ActionChanged inside this object says which checker events produced the current values.
        /// </summary>
        public NetworkInfo NetworkStatus { get; set; }

        /// <summary>
        /// Flags for bitwise operations.
        /// One bit for each status checker refresh event.
        /// 0 - There is no action changed refered from the network status checker side.
        /// 1 - CaptivePortalChange
        /// 2 - TrustedNetworkChange
        /// 4 - NetworkStatusChange
        /// 16 - PowerModeChange
        /// 32 - InternetAvailableChange
        /// 64 - DefaultRouteChange
        /// 128 - MtuChange
        /// </summary>
        [Flags]
        public enum ActionChanged
        {
            None = 0,
            CaptivePortalChange = 1,
            TrustedNetworkChange = 2,
            NetworkStatusChange = 4,
            /// <summary>
            /// Value 8 is not assigned, so flags jump from 4 to 16; combined values like 36 mean
            /// NetworkStatusChange plus InternetAvailableChange.
            /// </summary>
            PowerModeChange = 16,
            InternetAvailableChange = 32,
            DefaultRouteChange = 64,
            MtuChange = 128,
        }

        public class NetworkInfo
        {
            public bool NetworkAvailable { get; set; }
            public bool IsCaptivePortal { get; set; }
            public bool IsTrustedNetwork { get; set; }
            public bool IsInternetAvailable { get; set; }
            public ActionChanged ActionChanged { get; set; }
        }
    }
}
