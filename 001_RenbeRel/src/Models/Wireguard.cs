/*
 * Holds a WireGuard public key, port, address and public address, and prints them as
 * comma-separated key=value pairs.
 */
namespace RenbeRel.Models
{
    public class Wireguard
    {
        public string public_key { get; set; }
        public int port { get; set; }
        public string ip { get; set; }
        public string public_ip { get; set; }

        public override string ToString()
        {
            return string.Format("public_ip={0},ip={1},port={2},public_key={3}" , public_ip ,ip, port, public_key);
        }
    }
}
