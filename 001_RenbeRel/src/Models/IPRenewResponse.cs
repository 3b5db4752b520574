namespace RenbeRel.Models
{
    /// <summary>
    /// Answer of the IP renew and allocate calls.
    /// </summary>
    public class IPRenewResponse
    {
        public string client_ip { get; set; }
        public DateTime client_ip_expiry { get; set; }
    }
}
