/*
 * Tracks whether the Windows firewall's public profile is turned on by reading its EnableFirewall
 * registry value, and keeps that state in one lazily created shared instance. The constructor
 * reads the value once and then starts a WMI watcher on that same value. Each change notification
 * rereads the registry and assigns the result to IsEnabled, whose setter raises
 * FirewallEnableChanged only when the stored state actually flips. Read failures are logged and
 * reported as disabled.
 */
using RenbeRel.Services.Logging;
using System;
using System.Management;
using Microsoft.Win32;

namespace RenbeRel.Services.PostureCheck
{
    /// <summary>
    /// Class represents an interface to get status of local firewall (Windows)
    /// </summary>
    public class Firewall
    {
        private static Firewall _instance = null;
        private static readonly object _instanceLock = new object();
        private bool _isEnabled;

        /// <summary>
        /// Provides an instance how allows accessing to firewall controller
        /// </summary>
        public static Firewall GetInstance
        {
            get
            {
                // The unlocked check lets callers skip the lock once the instance exists. The
                // second check inside the lock stops two racing threads from each building an
                // instance with its own watcher.
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new Firewall();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Gets or sets value indicating whether firewall is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }

            set
            {
                // A notification that rereads the same state, such as true then true again, raises
                // nothing.
                if (value != _isEnabled)
                {
                    _isEnabled = value;
                    OnFirewallEnableChanged(_isEnabled);
                }
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this is already set when the
        /// constructor's calls need to log.
        /// </summary>
        private readonly ILogService _logService = LogService.GetInstance;

        private Firewall()
        {
            // The field is set directly rather than through the setter, so the starting value
            // raises no event.
            _isEnabled = IsFirewallEnabled();
            SubcribeWindowsFirewallChangeEvent();
        }


        #region public events

        /// <summary>
        /// Event that occurs when [firewall enable changed].
        /// </summary>
        private event EventHandler<bool> _firewallEnableChanged;

        /// <summary>
        /// Occurs when [firewall enable changed].
        /// </summary>
        public event EventHandler<bool> FirewallEnableChanged
        {
            add
            {
                _firewallEnableChanged += value;
            }
            remove
            {
                _firewallEnableChanged -= value;
            }
        }

        private void OnFirewallEnableChanged(bool isEnabled)
        {
            _firewallEnableChanged?.Invoke(this, isEnabled);
        }

        #endregion


        #region private methods
        private void SubcribeWindowsFirewallChangeEvent()
        {
            try
            {
                // The query matches only the public profile's EnableFirewall value, the same one
                // IsFirewallEnabled reads, so changes to other profiles trigger no reread.
                // Backslashes are doubled because WQL string literals treat a single backslash as
                // an escape.
                var eventQuery = new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'AND KeyPath = '" +
                    @"SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\PublicProfile" +
                    "' AND ValueName='EnableFirewall'");

                var wmiWatcher = new ManagementEventWatcher(eventQuery);


                wmiWatcher.EventArrived += new EventArrivedEventHandler(Watcher_EventArrived);

                //Start listening for events
                wmiWatcher.Start();

            }
            catch (Exception e)
            {
                // If the watcher cannot be set up, IsEnabled keeps its initial value and never
                // updates.
                _logService.LogError("An error occurred while trying to receive an event: " + e.Message);

            }
        }

        private void Watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // The event carries no value, so the registry is read again, and the property setter
            // decides whether to notify.
            IsEnabled = IsFirewallEnabled();
        }

        private bool IsFirewallEnabled()
        {
            try
            {
                using var registryKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\PublicProfile");
                if (registryKey != null)
                {
                    // Convert.ToInt32 turns a missing value (null) into 0, so only a stored 1
                    // counts as enabled; 0, 2 or no value gives false.
                    return Convert.ToInt32(registryKey.GetValue("EnableFirewall")) == 1;
                }
            }
            catch (Exception e)
            {
                _logService.LogError("An error occurred while trying to get firewall status " + e.Message);
            }

            // Reached both when the key is absent and when reading it threw, and both report the
            // firewall as disabled.
            _logService.LogError(@"Cannot find registry path SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile");
            return false;
        }

        #endregion
    }
}
