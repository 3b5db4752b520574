using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RenbeRel.Models
{
    public class ApplicationFlowInfo
    {
        /// <summary>
        /// Application name of this flow.
        /// </summary>
        public string? ApplicationName { get; set; }

        /// <summary>
        /// Application id of this flow.
        /// </summary>
        public string? ApplicationId { get; set; }

        /// <summary>
        /// Application index of this flow.
        /// </summary>
        public int ApplicationIndex { get; set; }

        /// <summary>
        /// This will tell if the flow is connected or disconnected.
        /// If flow is disconnected, then the rules will get deactivated.
        /// </summary>
        public FlowState FlowState { get; set; }

        /// <summary>
        /// Track last recently used flow.
        /// </summary>
        public DateTime RecentlyUsed { get; set; }

        public DnsInfo? DnsInfoInUse { get; set; }
        public DateTime CreationDate { get; set; } = DateTime.UtcNow;
        public bool IsApplicable { get; set; } = true;
        public ApplicationSession ApplicationSession { get; set; } = new ApplicationSession();
        public ApplicationStats ApplicationStats { get; set; } = new ApplicationStats();
        public List<DestinationDetails> DestinationDetails { get; set; } = new List<DestinationDetails>();
        public ApplicationFilterInfo ApplicationFilterInfo { get; set; } = new ApplicationFilterInfo();

        /// <summary>
        /// Compares as an unordered set by destination; both lists are sorted in place, so callers
        /// see their order change.
        /// </summary>
        public bool IsDestinationChanged(List<DestinationDetails> newDestinationDetails)
        {
            // Differing counts mean a change without checking contents.
            if(DestinationDetails.Count != newDestinationDetails.Count)
            {
                return true;
            }

            // Sorting both by destination, then protocol and ports, lines up matching entries,
            // also where a destination is listed more than once.
            Comparison<DestinationDetails> order = (x, y) => x.destination != y.destination ? x.destination.CompareTo(y.destination)
                : x.protocol != y.protocol ? string.Compare(x.protocol, y.protocol) : string.Compare(x.ports, y.ports);
            DestinationDetails.Sort(order);
            newDestinationDetails.Sort(order);

            for(int i=0; i<DestinationDetails.Count; i++)
            {
                // ports is compared with !=, so for a string it is an exact text match; "80,443"
                // and "443,80" count as different.
                if(DestinationDetails[i].destination != newDestinationDetails[i].destination
                    || DestinationDetails[i].protocol != newDestinationDetails[i].protocol
                    || DestinationDetails[i].ports != newDestinationDetails[i].ports) 
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Kind of change found when a flow is compared or updated.
        /// </summary>
        public enum Changes
        {
            None = 0,
            Changed = 1,
            FlowUpdate = 2,
            FlowAdd = 3,
            FlowRemove = 4,
        }
    }
}
