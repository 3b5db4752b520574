/*
 * Turns configured destination strings into EndPoint records for the driver, and reads the local
 * interface address and MTU from the device manager. CreateEndPointList and
 * CreateEndPointListForTsContext parse each destination as a single address, an "a-b" address
 * range or an "address/prefix" block, then its ports and its protocol, and skip any entry that
 * fails. CreateEndPointListForDnsContext builds UDP port 53 endpoints from plain server addresses.
 * Each endpoint address is read from the four address bytes with BitConverter.ToUInt32 and passed
 * through UlongByteSwap, while CreateBindAddress returns its address without that swap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RenbeRel.Services.Logging;
using System.Linq.Expressions;
using Vanara.PInvoke;
using static Vanara.PInvoke.FwpUClnt;
using System.Net;
using RenbeRel.Models;
using Microsoft.Win32.SafeHandles;

namespace RenbeRel.Services
{
    public partial class FlowService
    {

        /// <summary>Creates the end point list.</summary>
        /// <param name="destinationDetails">The destination details.</param>
        private List<EndPoint> CreateEndPointList(List<DestinationDetails> destinationDetails)
        {
            // Entries that fail to parse are left out, so the result can be shorter than the input
            // and may be empty; an empty input gives an empty list.
            List<EndPoint> data = new List<EndPoint>();

            foreach (var destinationData in destinationDetails)
            {
                EndPoint endPoint = new EndPoint();
                endPoint.flags = destinationData.flags;

                // Parse the IP address
                if (IPAddress.TryParse(destinationData.destination, out var ipadr))
                {
                    // A single address gets subnet 0x20 (32) and addressEnd 0, so it covers just
                    // one host.
                    endPoint.address = UlongByteSwap(BitConverter.ToUInt32(ipadr.GetAddressBytes()));
                    endPoint.addressEnd = 0;
                    endPoint.subnet = 0x20;
                }
                else
                {
                    if (destinationData.destination.Contains("-"))
                    {
                        var ipaddrs = destinationData.destination.Split("-");
                        var firstResult = IPAddress.TryParse(ipaddrs[0], out var ipstart);
                        var secondResult = IPAddress.TryParse(ipaddrs[1], out var ipendr);

                        if (firstResult && secondResult)
                        {
                            endPoint.address = UlongByteSwap(BitConverter.ToUInt32(ipstart.GetAddressBytes()));
                            endPoint.addressEnd = UlongByteSwap(BitConverter.ToUInt32(ipendr.GetAddressBytes()));
                            endPoint.subnet = 0x20;
                        }
                        else
                        {
                            _logService.LogError($"failed to convert destination = {destinationData.destination},{destinationData.protocol},{destinationData.ports}");
                            continue;
                        }
                    }
                    else if (destinationData.destination.Contains("/"))
                    {
                        var ipsubaddr = destinationData.destination.Split("/");
                        var firstResult = IPAddress.TryParse(ipsubaddr[0], out var ipadread);
                        var secondResult = int.TryParse(ipsubaddr[1], out var subParsing);

                        if (firstResult && secondResult)
                        {
                            endPoint.address = UlongByteSwap(BitConverter.ToUInt32(ipadread.GetAddressBytes()));
                            endPoint.subnet = (ushort)subParsing;
                            endPoint.addressEnd = 0;

                        }
                        else
                        {
                            // An unparsable prefix block is skipped, and unlike the other failure
                            // cases no log entry is written for it.
                            continue;
                        }

                    }
                    else
                    {
                        _logService.LogError($"failed to convert destination = {destinationData.destination},{destinationData.protocol},{destinationData.ports}");
                        continue;
                    }
                }

                // Parse the port range. No ports means every port, as in CreateAppFlowFilter.
                if (destinationData.ports == null)
                {
                    endPoint.port = 0;
                    endPoint.portEnd = 0;
                }
                else if (ushort.TryParse(destinationData.ports, out var singlePort))
                {
                    // A single port is stored with portEnd 0. For example, "443" gives port 443
                    // and portEnd 0.
                    endPoint.port = singlePort;
                    endPoint.portEnd = 0;
                }
                else
                {
                    if (destinationData.ports.Contains("-"))
                    {
                        // For example, "80-90" gives port 80 and portEnd 90. The parts after the
                        // second dash are ignored.
                        var ports = destinationData.ports.Split("-");
                        var firstResult = ushort.TryParse(ports[0], out var port);
                        var secondResult = ushort.TryParse(ports[1], out var portend);

                        if (firstResult && secondResult)
                        {
                            endPoint.port = port;
                            endPoint.portEnd = portend;
                        }
                        else
                        {
                            _logService.LogError($"failed to convert port = {destinationData.destination},{destinationData.protocol},{destinationData.ports}");
                            continue;
                        }
                    }
                    else
                    {
                        _logService.LogError($"failed to convert port = {destinationData.destination},{destinationData.protocol},{destinationData.ports}");
                        continue;
                    }
                }

                // Parse the protocol
                if (Enum.TryParse<PROTOCOL_TYPE>(destinationData.protocol, true, out var protocol))
                {
                    // If the protocol name doesn't match a PROTOCOL_TYPE member, ignoring case,
                    // the endpoint keeps the default protocol value and is still added.
                    endPoint.protocol = protocol;
                }

                data.Add(endPoint);
            }

            return data;
        }

        /// <summary>Creates the end point list for DNS context.</summary>
        /// <param name="localServers">The local servers.</param>
        private static List<EndPoint> CreateEndPointListForDnsContext(List<string> localServers)
        {
            List<EndPoint> data = new List<EndPoint>();
            // Server strings that don't parse as addresses are skipped silently. Every accepted
            // server becomes a /32 endpoint for UDP port 53.
            foreach (var localServer in localServers)
            {
                // Parse the IP address
                if (IPAddress.TryParse(localServer, out var ipadr))
                {
                    EndPoint endPoint = new EndPoint();
                    endPoint.address = UlongByteSwap(BitConverter.ToUInt32(ipadr.GetAddressBytes()));
                    endPoint.addressEnd = 0;

                    endPoint.port = 53;
                    endPoint.portEnd = 0;
                    endPoint.protocol = PROTOCOL_TYPE.UDP;
                    endPoint.subnet = 0x20;

                    data.Add(endPoint);
                }
            }

            return data;
        }

        /// <summary>Creates the end point list for ts context.</summary>
        /// <param name="destinationDetails">The destination details.</param>
        private List<EndPoint> CreateEndPointListForTsContext(List<DestinationDetails> destinationDetails, List<string> exemptedNetworks)
        {
            // Only single-port destinations are accepted here. A port range or a missing port is
            // logged and the entry skipped.
            List<EndPoint> data = new List<EndPoint>();

            foreach (var destinationData in destinationDetails)
            {
                EndPoint endPoint = new EndPoint();
                // This copy of the configured flags is overwritten with 1 before the endpoint is
                // added.
                endPoint.flags = destinationData.flags;

                // Parse the IP address, an address range or a prefix block, as in
                // CreateEndPointList; a destination in none of these forms is logged and skipped.
                if (IPAddress.TryParse(destinationData.destination, out var ipadr))
                {
                    // The destination forms handled here match those of CreateEndPointList, except
                    // that the prefix is parsed directly as ushort.
                    endPoint.address = UlongByteSwap(BitConverter.ToUInt32(ipadr.GetAddressBytes()));
                    endPoint.addressEnd = 0;
                    endPoint.subnet = 0x20;
                }
                else if (destinationData.destination.Contains("-") && IPAddress.TryParse(destinationData.destination.Split("-")[0], out var ipstart) &&
                    IPAddress.TryParse(destinationData.destination.Split("-")[1], out var ipendr))
                {
                    endPoint.address = UlongByteSwap(BitConverter.ToUInt32(ipstart.GetAddressBytes()));
                    endPoint.addressEnd = UlongByteSwap(BitConverter.ToUInt32(ipendr.GetAddressBytes()));
                    endPoint.subnet = 0x20;
                }
                else if (destinationData.destination.Contains("/") && IPAddress.TryParse(destinationData.destination.Split("/")[0], out var ipadread) &&
                    ushort.TryParse(destinationData.destination.Split("/")[1], out var subParsing))
                {
                    endPoint.address = UlongByteSwap(BitConverter.ToUInt32(ipadread.GetAddressBytes()));
                    endPoint.addressEnd = 0;
                    endPoint.subnet = subParsing;
                }
                else
                {
                    _logService.LogError($"failed to convert destination = {destinationData.destination},{destinationData.protocol},{destinationData.ports}");
                    continue;
                }

                // Parse the port range
                if (ushort.TryParse(destinationData.ports, out var singlePort))
                {
                    // ushort.TryParse returns false for null, so an entry with no port is rejected
                    // here, unlike in CreateEndPointList.
                    endPoint.port = singlePort;
                    endPoint.portEnd = 0;
                }
                else
                {
                    _logService.LogError($"failed to convert port = {destinationData.destination},{destinationData.protocol},{destinationData.ports}");
                    continue;
                }

                // Parse the protocol
                if (Enum.TryParse<PROTOCOL_TYPE>(destinationData.protocol, true, out var protocol))
                {
                    endPoint.protocol = protocol;
                }

                // Every destination endpoint from this method carries flag 1. The exempted
                // networks below carry flag 16, which keeps the two kinds apart in the one list.
                endPoint.flags = 1;
                data.Add(endPoint);
            }

            // Each exempted network is in "address/prefix" form, or a plain address, which is
            // taken as a single host (/32). Entries whose address doesn't parse are skipped.
            foreach (var network in exemptedNetworks)
            {
                var networkParts = network.Split("/");
                var isValidAddress = IPAddress.TryParse(networkParts[0], out var ipadread);
                if (isValidAddress)
                {
                    // Exempted entries cover every port (0, 0) with protocol IPv4. A prefix that
                    // short.Parse can't read throws, which ends the whole call rather than
                    // skipping the entry.
                    EndPoint endPoint = new EndPoint
                    {
                        address =
                            UlongByteSwap(BitConverter.ToUInt32(ipadread.GetAddressBytes()
                                )),
                        addressEnd = 0,
                        subnet = (ushort)(networkParts.Length > 1 ? short.Parse(networkParts[1]) : 0x20),
                        port = 0,
                        portEnd = 0,
                        protocol = PROTOCOL_TYPE.IPv4,
                        flags = 16
                    };

                    data.Add(endPoint);
                }
            }

            return data;
        }

        /// <summary>Creates the bind address.</summary>
        private static UInt32 CreateBindAddress()
        {
            // This returns 0 when the local interface address is missing or doesn't parse.
            if (IPAddress.TryParse(ControllerBase<DeviceManager>.GetInstance.LocalInterfaceAddress, out var ipadr))
            {
                // The bytes are read in machine order without UlongByteSwap, unlike the endpoint
                // addresses above.
                return BitConverter.ToUInt32(ipadr.GetAddressBytes());
            }

            return 0;
        }

        /// <summary>Gets the tunnel MTU.</summary>
        private static uint GetTunnelMtu()
        {

            // A nonpositive MTU is returned unchanged.
            var mtu = ControllerBase<DeviceManager>.GetInstance.LocalInterfaceMtu;

            if (mtu > 0)
            {
                // A positive MTU is reduced by both overhead constants, so the result is the
                // payload left after both encapsulations.
                mtu -= WIREGUARD_OVERHEAD + SYTEVIK_ENCAPSULATION_OVERHEAD;
            }

            return mtu;
        }
    }
}
