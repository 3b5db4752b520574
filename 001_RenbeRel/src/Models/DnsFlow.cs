namespace RenbeRel.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Groups applications sharing one flow with the provider key and filter ids created for it.
    /// </summary>
    public class DnsFlow
    {
        /// <summary>
        /// This will collect the application ids added to a single flow.
        /// For secure web gateway, this will collect the application ids of browsers.
        /// </summary>
        public List<string> ApplicationIds { get; set; }

        /// <summary>
        /// This will store the provider's id for group tracking purpose.
        /// For secure web gateway, this will be WFP external provider id.
        /// </summary>
        public Guid ProviderContextKey { get; set; }

        /// <summary>
        /// This will store the filters added by a flow for quick search when processing events.
        /// For secure web gateway, this will be WFP filters ids of this flow.
        /// </summary>
        public List<ulong> FilterIds { get; set; }
        /// <summary>
        /// Lists start empty so callers can add without null checks; ProviderContextKey stays
        /// Guid.Empty until set.
        /// </summary>
        public DnsFlow()
        {
            ApplicationIds = new List<string>();
            FilterIds = new List<ulong>();
        }
    }
}
