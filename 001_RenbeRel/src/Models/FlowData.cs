/*
 * Keeps per-application flow records in a concurrent dictionary and turns the IPv4 destinations
 * and DNS servers of active flows into one list of CIDR strings. GetAllConnectedIPs reads each
 * flow's DestinationDetails and DnsInfoInUse and expands short dash ranges into single addresses.
 */
using RenbeRel.Services.Logging;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Serialization;

namespace RenbeRel.Models
{
    public class FlowData
    {
        public const string RESTART = "RestartUI";
        /// <summary>
        /// Not serialized, so a copy made through JSON (Clone, the stored state) gets new ones.
        /// </summary>
        [JsonIgnore] public object globalLock { get; set; } = new object();
        /// <summary>
        /// Marked JsonIgnore like globalLock, so it is not written when the object is serialized.
        /// </summary>
        [JsonIgnore] public Dictionary<string, CommandResponse> commandResponses { get; set; } = new Dictionary<string, CommandResponse>();
        public ConcurrentDictionary<string, ApplicationFlowInfo> applicationFlowInfo { get; set; }
            = new ConcurrentDictionary<string, ApplicationFlowInfo>();

        public List<string> GetAllConnectedIPs()
        {
            var ips = new List<string>();
            // Works on a copied list of entries, so flows added or removed meanwhile don't change
            // this pass.
            foreach (var item in applicationFlowInfo.ToList())
            {
                ApplicationFlowInfo flow = item.Value;
                // Only connected or connecting flows add addresses; flows in other states, and
                // their DNS servers, are skipped.
                if (flow.FlowState == FlowState.connected || flow.FlowState == FlowState.connecting)
                {
                    foreach (DestinationDetails dest in flow.DestinationDetails)
                    {
                        // We should use PluggableTransport(PT)'s application id. Because, when PT is connected, we simply remove "Sytevik - Private Access"'s ApplicationFlowInfo from the list.
                        if (item.Value.ApplicationId != "B3F34B03-75D6-4ABB-8677-B15FE38DBB75")
                        {
                            if(TunnelManager.IsValidIPv4CidrOrIpv4(dest.destination))
                            {
                                var ip = dest.destination;
                                if (!ip.Contains('/'))
                                {
                                    ip += "/32";
                                }
                                ips.Add(ip);
                            }
                            else if(TunnelManager.IsValidIPv4Range(dest.destination))
                            {
                                //Support for IP range 
                                var range = dest.destination.Split('-');
                                System.Net.IPAddress start = IPAddress.Parse(range[0]);
                                System.Net.IPAddress end = IPAddress.Parse(range[1]);
                                byte[] startBytes = start.GetAddressBytes();
                                byte[] endBytes = end.GetAddressBytes();
                                System.Array.Reverse(startBytes);
                                System.Array.Reverse(endBytes);
                                uint startUint32Ip = System.BitConverter.ToUInt32(startBytes, 0);
                                uint endUint32Ip = System.BitConverter.ToUInt32(endBytes, 0);
                                if(endUint32Ip - startUint32Ip > 16)
                                {
                                    LogService.GetInstance.LogError("Range IP of App " + flow.ApplicationName + " too large.");
                                    continue;
                                }
                                for (var ip = startUint32Ip; ip <= endUint32Ip; ip++)
                                {
                                    // Reverses each number back to network byte order before
                                    // building the address.
                                    byte[] bytes = System.BitConverter.GetBytes(ip);
                                    System.Array.Reverse(bytes);
                                    var ipAddress = new System.Net.IPAddress(bytes);
                                    ips.Add(ipAddress + "/32");
                                }
                            }
                        }
                    }
                    // DNS servers are added even for the application id excluded above, with /32
                    // appended when no prefix is given.
                    if(flow.DnsInfoInUse?.servers != null)
                    {
                        foreach (var server in flow.DnsInfoInUse.servers)
                        {
                            var ip = server;
                            if (!ip.Contains('/'))
                            {
                                ip += "/32";
                            }
                            ips.Add(ip);
                        }
                    }
                }
            }
            // Removes duplicates from overlapping destinations or shared DNS servers; Distinct
            // keeps first-seen order.
            return ips.Distinct().ToList();
        }
    }
}
