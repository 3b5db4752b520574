using System;

namespace RenbeRel.Models
{
    /// <summary>
    /// Start and expiry of one application session, in UTC; an ExpireTime of DateTime.MaxValue
    /// means the session does not expire.
    /// </summary>
    public class ApplicationSession
    {
        public DateTime StartTime { get; set; }
        public DateTime ExpireTime { get; set; }
    }
}
