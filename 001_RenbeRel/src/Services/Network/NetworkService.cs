/*
 * Keeps one cached network availability flag for the process and raises AvailabilityChanged with
 * it. The flag is computed at construction. After that, only system NetworkChange callbacks
 * refresh it, and those are hooked only while at least one handler is registered. With no
 * subscribers, IsAvailable keeps its last value.
 */
using System;
using System.Net.NetworkInformation;
using RenbeRel.Services.Logging;

namespace RenbeRel.Services.Network
{
    public class NetworkService : INetworkService
    {
        static NetworkService _instance = null;
        bool isAvailable;
        NetworkStatusChangedHandler handler;
        static readonly object _instanceLock = new object();
        readonly ILogService _logService = LogService.GetInstance;

        NetworkService()
        {           
            isAvailable = IsNetworkAvailable();
        }
        public static NetworkService GetInstance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new NetworkService();
                        }
                    }
                }
                return _instance;
            }
        }
        public bool IsAvailable => isAvailable;

        /// <summary>
        /// The first add hooks both system events, and the last remove unhooks them. Synchronized
        /// locks the instance, so adds and removes cannot interleave. Unhooking works with freshly
        /// built delegates because delegates compare equal by target and method.
        /// </summary>
        public event NetworkStatusChangedHandler AvailabilityChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                if (handler == null)
                {
                    NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(DoNetworkAvailabilityChanged);
                    NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(DoNetworkAddressChanged);
                }
                handler += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                handler -= value;
                if (handler == null)
                {
                    NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(DoNetworkAvailabilityChanged);
                    NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(DoNetworkAddressChanged);
                }
            }
        }
        /// <summary>
        /// Requires the system flag plus at least one interface that is up and is neither tunnel
        /// nor loopback. A machine with only loopback and tunnel adapters up therefore counts as
        /// offline.
        /// </summary>
        public bool IsNetworkAvailable()
        {
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if ((n.OperationalStatus == OperationalStatus.Up)
                        && (n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                        && (n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Address changes carry no availability flag, so the interfaces are rescanned. Handlers
        /// receive the recomputed value even when it has not changed.
        /// </summary>
        private void DoNetworkAddressChanged(object sender, EventArgs e)
        {
            isAvailable = IsNetworkAvailable();
            handler?.Invoke(sender, new NetworkStatusChangedEventArgs(isAvailable));
        }

        private void DoNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // This path takes the system's own flag, caches it and passes it to handlers.
            isAvailable = e.IsAvailable;
            handler?.Invoke(sender, new NetworkStatusChangedEventArgs(isAvailable));
        }
    }
}
