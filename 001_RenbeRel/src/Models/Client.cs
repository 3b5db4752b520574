/*
 * Plain JSON shapes for the bootstrap reply and for client events, which are grouped as a list in
 * ClientEvents.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenbeRel.Models
{
    public class BootstrapResponse
    {
        public String? proxy { get; set; }
        public UInt64 tenant_id { get; set; }
    }

    public class ClientEvent
    {
        public ClientEvent()
        {

        }
        /// <summary>
        /// Leaves uuid null, so an event built here has no identifier until one is assigned.
        /// </summary>
        public ClientEvent(String type,String details,String timestamp)
        {
            uuid = null;
            this.type = type;
            this.details = details;
            this.timestamp = timestamp;
        }
        public String? uuid { get;set;}
        public String? type { get; set; }
        public String? details { get; set; }
        public String? timestamp {get;set;}

        
    }

    public class ClientEvents
    {
        public List<ClientEvent>? events { get; set; }
    }
}
