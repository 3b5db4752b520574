/*
 * Holds monitoring state for one host: its name, a concurrent map of IP addresses to DateTime
 * values, and change handlers; Changed adds to and removes from Notifiers, so assigning Notifiers
 * replaces them.
 */
using System.Collections.Concurrent;
using System.Net;

namespace RenbeRel.Services.Dns
{
    public class HostMonitorEntry
    {
        public string Host { get; set; }

        public event DnsChangedHandler Changed
        {
            add
            {
                Notifiers += value;
            }
            remove
            {
                Notifiers -= value;
            }
        }

        public DnsChangedHandler Notifiers { get; set; }

        public ConcurrentDictionary<IPAddress, DateTime> AddressCache { get; set; }
    }
}
