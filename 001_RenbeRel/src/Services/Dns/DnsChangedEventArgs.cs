/*
 * Passes an updated IPHostEntry to DNS-change handlers; it is set once by the constructor and read
 * through Updated.
 */
using System.Net;

namespace RenbeRel.Services.Dns
{
    public class DnsChangedEventArgs : EventArgs
    {
        private readonly IPHostEntry updated;

        public DnsChangedEventArgs(IPHostEntry updated)
        {
            this.updated = updated;
        }

        public IPHostEntry Updated
        {
            get { return updated; }
        }
    }
}
