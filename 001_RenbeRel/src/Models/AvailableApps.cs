/*
 * Describes the applications offered to the user and how each one is reached, as nested classes
 * bound to JSON by System.Text.Json. An AppData entry carries an ApplicationAccess with optional
 * network, isolation or sts access. Network access lists DestinationDetails entries, whose value
 * equality lets them be compared or de-duplicated in sets and dictionaries. AvailableApp, LogoInfo
 * and ListAppIcons are smaller shapes for app listings and icon requests.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenbeRel.Models
{
    public class DestinationDetails
    {
        public String destination { get; set; }
        public String protocol { get; set; }
        public String ports { get; set; }
        public uint flags { get; set; }

        /// <summary>
        /// Two entries are equal when destination, protocol and ports match. Flags are ignored, so
        /// entries that differ only in flags count as the same destination.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;
            var other = (DestinationDetails)obj;
            return destination == other.destination && protocol == other.protocol && ports == other.ports;
        }
        /// <summary>
        /// Hashes the same three fields as Equals, so equal entries hash alike. A null field adds
        /// 0; for example, all-null fields give 17*23 = 391, then 8993, then 206839.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash * 23 + ((destination == null) ? 0 : destination.GetHashCode());
            hash = hash * 23 + ((ports == null) ? 0 : ports.GetHashCode());
            hash = hash * 23 + ((protocol == null) ? 0 : protocol.GetHashCode());
            return hash;
        }
    }

    public class AuthenticationTimeoutApplication
    {
        public Int32 timeout { get; set; }
        public Boolean no_timeout { get; set; }
    }

    public class NetworkAccess 
    {
        public List<DestinationDetails> destination_details { get; set; }
        public String initialization_mode { get; set; }
        public String launch_url {get;set; }
        public AuthenticationTimeoutApplication authentication_timeout {get;set;}
    }

    public class IsolationAccess
    {
        public String url { get; set; }
        public String raw_launch_url { get; set; }
    }

    public class ApplicationAccess
    {
        [JsonPropertyName("network_access")] public NetworkAccess? network_access { get; set;}
        [JsonPropertyName("isolation_access")] public IsolationAccess? isolation_access {get;set;}
        [JsonPropertyName("sts_access")] public NetworkAccess? sts_access { get;set;}
    }

    public class AppData
    {
        public String? id { get; set; }
        public String? name {get;set;}
        public String? description {get;set ;}
        public String? logo_hash {get;set;}
        public String? access_mode {get;set;}
        [JsonPropertyName("application_access")] public ApplicationAccess? application_access{get;set;}
        public DateTime CreationDate{get; set; }
        public DateTime RecentlyUsed{get; set; }
        public bool IsApplicable {get; set;} = true;
        public List<Postures>? postures { get; set; }

        /// <summary>
        /// Requires id, name, logo_hash, access_mode and application_access; description, postures
        /// and the two dates may be missing.
        /// </summary>
        public bool isValid()
        {
            if(id==null || name==null||logo_hash==null||access_mode==null||application_access==null)
            {
                return false;
            }
            return true;
        }

    }

    public class AvailableApp
    {
        public String? id {get;set;}
        public String? name { get;set;}
        public string? logo_hash { get;set;}
        public String? description { get;set;}
        /// <summary>
        /// Reads and writes the JSON key posture, in the singular, into this list.
        /// </summary>
        [JsonPropertyName("posture")]
        public List<Postures>? postures { get; set; }
    }
    
    public class LogoInfo
    {
        public String? id { get;set;}
        public Boolean logo_fetch_failed { get;set;}
        public String? logo_hash { get;set;}
        public String? logo { get;set;}
    }

    public class ListAppIcons
    {
        public List<String>? app_ids { get; set; }
    }
}
