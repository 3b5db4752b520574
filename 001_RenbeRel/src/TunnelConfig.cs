/*
 * Holds a tunnel's configuration as plain data: a named interface, its peers, a list of exempted
 * entries and a set of change flags. The interface private key and each peer public key are stored
 * as byte arrays but exposed as int arrays, one int per byte, through the two static converters,
 * which run on every get and set. Nested types also carry an endpoint, key pairs and traffic byte
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.AccessControl;

namespace RenbeRel
{
    public class TunnelConfig
    {
        public class Endpoint
        {
            public string Host { get; set; }
            public UInt16 Port { get; set; }
        }

        public class KeyPair
        {
            public KeyPair(byte[] pubKey, byte[] privKey)
            {
                this.PublicKey = pubKey;
                this.PrivateKey = privKey;
            }

            public byte[] PublicKey { get; set; }
            public byte[] PrivateKey { get; set; }
        }

        /// <summary>
        /// Nothing in this class checks key arrays against this length.
        /// </summary>
        public const int KeyLength = 32;

        public class Stats
        {
            public ulong RxBytes { get; set; }
            public ulong TxBytes { get; set; }
        }

        public class NetInterface
        {
            public byte[] _privateKey { get; set; }
            /// <summary>
            /// Each get builds a fresh int array, so writing into its elements leaves _privateKey
            /// unchanged; assign a whole array to store a new key.
            /// </summary>
            public int[] PrivateKey {
                get
                {
                    return ConvertByteToInt(_privateKey);
                }
                set
                {
                    _privateKey = IntToByte(value);
                }
            }
            public List<string> Addresses { get; set; } = new List<string>();
            public int ListenPort { get; set; }
            public List<string> DNS { get; set; } = new List<string>();
            public List<string> DNSSearch { get; set; } = new List<string>();
            public int MTU { get; set; }
            public bool TableOff { get; set; }
            public string PreUp { get; set; } = "";
            public string PostUp { get; set; } = "";
            public string PreDown { get; set; } = "";
            public string PostDown { get; set; } = "";

        }

        public class Peer
        {
            public byte[] _publicKey { get; set; }
            /// <summary>
            /// Same conversion as the interface key: elements of the returned array are copies, so
            /// edit by assigning a whole array.
            /// </summary>
            public int[] PublicKey
            {
                get
                {
                    return ConvertByteToInt(_publicKey);
                }
                set
                {
                    _publicKey = IntToByte(value);
                }
            }
            /// <summary>
            /// Unlike PublicKey, this key is kept directly as ints with no byte-backed field.
            /// </summary>
            public int[] PresharedKey { get; set; }
            public Endpoint Endpoint { get; set; }
            public int PersistentKeepalive { get; set; }
            public ulong RxBytes { get; set; }
            public ulong TxBytes { get; set; }
            public long LastHandshakeTime { get; set; }

            public List<string> AllowedIPs { get; set; } = new List<string>();
        }

        /// <summary>
        /// Widens each byte to an int in 0..255; null gives null and an empty array gives an empty
        /// array.
        /// </summary>
        public static int[] ConvertByteToInt(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            var ints = new int[bytes.Length];
            for (var i = 0; i < bytes.Length; i++)
                ints[i] = bytes[i];
            return ints;
        }

        /// <summary>
        /// The cast keeps only the low 8 bits, so 256 becomes 0 and -1 becomes 255; values are not
        /// range-checked.
        /// </summary>
        public static byte[] IntToByte(int[] ints)
        {
            if (ints == null)
            {
                return null;
            }
            var bytes = new byte[ints.Length];
            for (var i = 0; i < ints.Length; i++)
                bytes[i] = (byte)ints[i];
            return bytes;
        }

        /// <summary>
        /// Each value is a separate bit so they combine with OR, e.g. TunnelAdd | RouteChange is 2
        /// + 16 = 18.
        /// </summary>
        [Flags]
        public enum Changes
        {
            None = 0,
            Interface = 1 << 0,
            TunnelAdd = 1 << 1,
            TunnelRemove = 1 << 2,
            TunnelChange = 1 << 3,
            RouteChange = 1 << 4,
            TunnelReset = 1 << 5,
        }

        public string Name { get; set; }
        public bool IsStsTunnel { get; set; }
        public NetInterface Interface { get; set; } = new NetInterface();
        public List<Peer> Peers { get; set; } = new List<Peer>();
        public List<string> Exempted { get; set; } = new List<string>();
        /// <summary>
        /// Starts as None (0) until something assigns it.
        /// </summary>
        public Changes Changed { get; set; }
    }
}
