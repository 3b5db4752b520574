/*
 * Groups an id with lists of servers, domains and local DNS servers; none is initialized, so each
 * stays null until set.
 */
namespace RenbeRel.Models
{
    using System.Collections.Generic;

    public class DnsInfo
    {
        public string id { get; set; }
        public List<string> servers { get; set; }
        public List<string> domains { get; set; }
        public List<string> localDnsServers { get; set; }
    }
}
