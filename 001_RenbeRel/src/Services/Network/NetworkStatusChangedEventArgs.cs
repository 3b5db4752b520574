/*
 * Immutable event data holding the availability value NetworkService computed when it raised the
 * change.
 */
using System;

namespace RenbeRel.Services.Network
{
    public class NetworkStatusChangedEventArgs : EventArgs
    {
        readonly bool isAvailable;

        public NetworkStatusChangedEventArgs(bool isAvailable)
        {
            this.isAvailable = isAvailable;
        }
             
        public bool IsAvailable => isAvailable;
    }
}
