using System;
using System.Collections.Generic;

namespace RenbeRel.Models
{
    /// <summary>
    /// Everything registered for one application, kept so it can be removed later.
    /// </summary>
    public class ApplicationFilterInfo
    {
        /// <summary>
        /// Keys of wfp filters added for this application.
        /// </summary>
        public List<Guid> FilterKeys { get; set; } = new List<Guid>();

        /// <summary>
        /// This will store the provider's context ids for group tracking purpose.
        /// </summary>
        public List<Guid> ProviderContextIds { get; set; } = new List<Guid>();

        /// <summary>
        /// This will store applied firewall rule name
        /// </summary>
        public List<string> NrptNames { get; set; } = new List<string>();

        /// <summary>
        /// This will store the dns info Ids registered for this application
        /// </summary>
        public List<string> DnsInfoIds { get; set; } = new List<string>();
    }
}
