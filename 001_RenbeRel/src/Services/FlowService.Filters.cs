/*
 * Builds Windows Filtering Platform filter structures, through the Vanara bindings, that send
 * matching IPv4 traffic to callouts in a shared sublayer under one provider key. The static
 * builders match a single application destination by remote address, remote port and IP protocol,
 * and the traffic-steering variant only renames that filter. The instance builders read service
 * state: the outbound encapsulation filter collects every distinct destination in
 * _encapsConditionState, and the inbound de-encapsulation filter lists each entry of
 * _privateVpnAddresses. A separate builder makes a DNS filter for port 53 towards given servers.
 * None of them opens an engine session or adds a filter; each only returns the filled struct.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vanara.Extensions;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.FwpUClnt;
using static Vanara.PInvoke.Rpc;
using static Vanara.PInvoke.Ws2_32;
using RenbeRel.Models;

namespace RenbeRel.Services
{
    public partial class FlowService
    {
        /// <summary>
        /// Returns a callout filter for one destination of an application. It holds up to three
        /// conditions with different field keys, which WFP combines with AND, so a packet must
        /// match every condition present. A bad address range, subnet or port range throws
        /// ArgumentException, and a range wider than 16 throws ArgumentOutOfRangeException. A
        /// single address or port that cannot be parsed throws from the Parse call.
        /// CreateTsFlowFilter reuses this method unchanged apart from the name.
        /// </summary>
        private static FWPM_FILTER0 CreateAppFlowFilter(ApplicationFlowInfo flowInfo, System.Guid layer, System.Guid callout, System.Guid providerContextId, Models.DestinationDetails destination)
        {
            // The weight is a pointer to UInt64.MaxValue, the highest weight a filter can have
            // within the sublayer. The HAS_PROVIDER_CONTEXT flag is what lets the
            // providerContextKey set just below reach the callout.
            var filter = new FWPM_FILTER0
            {
                layerKey = layer,
                displayData = new FWPM_DISPLAY_DATA0
                {
                    name = "MPA Filter " + flowInfo.ApplicationName
                },
                action = new FWPM_ACTION0
                {
                    type = FWP_ACTION_TYPE.CALLOUT_UNKNOWN,
                    calloutKey = callout
                },
                subLayerKey = SUBLAYER_KEY,
                weight = new FWP_VALUE0
                {
                    type = FWP_DATA_TYPE.UINT64,
                    value = new FWP_VALUE0.Union { uint64 = InteropExtensions.MarshalToPtr(UInt64.MaxValue, Marshal.AllocCoTaskMem, out _) }
                },
                flags = FWPM_FILTER_FLAG.FWPM_FILTER_FLAG_HAS_PROVIDER_CONTEXT,
                providerKey = InteropExtensions.MarshalToPtr(PROVIDER_KEY, Marshal.AllocCoTaskMem, out _)
            };
            filter.context.providerContextKey = providerContextId;

            // Scratch array sized by NUM_KIND_FILTER_CONDITIONS. At most three slots are written,
            // in the order address, port, protocol, and count always points at the next free slot.
            // The array is trimmed to count before it is marshaled.
            FWPM_FILTER_CONDITION0[] filterConditions = new FWPM_FILTER_CONDITION0[NUM_KIND_FILTER_CONDITIONS];
            var count = 0;
            // The address condition is added only for these four protocol names, compared
            // case-sensitively against the enum names. The form is chosen in order: any '-' means
            // a range, otherwise any '/' means a subnet, otherwise a single address.
            if (destination.protocol.Equals(PROTOCOL_TYPE.TCP.ToString()) ||
                destination.protocol.Equals(PROTOCOL_TYPE.UDP.ToString()) ||
                destination.protocol.Equals(PROTOCOL_TYPE.UDPLite.ToString()) ||
                destination.protocol.Equals(PROTOCOL_TYPE.ICMP.ToString()))
            {
                if (destination.destination.Contains('-'))
                {
                    // Only the form "start-end" with exactly two parts is accepted. A value such
                    // as "a-b-c" splits into three parts and throws below.
                    var ipAddressRange = destination.destination.Split('-');
                    if (ipAddressRange.Length == 2)
                    {
                        var isValidStart = IPAddress.TryParse(ipAddressRange[0], out var startAddress);
                        var isValidEnd = IPAddress.TryParse(ipAddressRange[1], out var endAddress);

                        if (isValidStart && isValidEnd)
                        {
                            var start = startAddress.GetAddressBytes();
                            var end = endAddress.GetAddressBytes();
                            Array.Reverse(start);
                            Array.Reverse(end);
                            UInt32 nStart = BitConverter.ToUInt32(start, 0);
                            UInt32 nEnd = BitConverter.ToUInt32(end, 0);

                            // Maximum range limitation
                            if (nEnd - nStart > 16)
                            {
                                throw new ArgumentOutOfRangeException($"The IP range of {flowInfo.ApplicationName} exceeds the allowed limit. {nStart} - {nEnd}");
                            }

                            // FWP_MATCH_RANGE takes a RANGE_TYPE value whose union member is a
                            // pointer. The range struct is therefore copied into CoTaskMem memory,
                            // and the condition keeps only that pointer.
                            var ipRange = new FWP_RANGE0
                            {
                                valueLow = new FWP_VALUE0
                                {
                                    type = FWP_DATA_TYPE.UINT32,
                                    value = new FWP_VALUE0.Union { uint32 = nStart }
                                },
                                valueHigh = new FWP_VALUE0
                                {
                                    type = FWP_DATA_TYPE.UINT32,
                                    value = new FWP_VALUE0.Union { uint32 = nEnd }
                                }
                            };

                            filterConditions[count].fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS;
                            filterConditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_RANGE;
                            filterConditions[count].conditionValue = new FWP_CONDITION_VALUE0
                            {
                                type = FWP_DATA_TYPE.RANGE_TYPE,
                                value = new FWP_CONDITION_VALUE0.Union
                                {
                                    rangeValue = InteropExtensions.MarshalToPtr(ipRange, Marshal.AllocCoTaskMem, out _)
                                }
                            };

                        }
                        else
                        {
                            throw new ArgumentException($"The IP range of {flowInfo.ApplicationName} is invalid {ipAddressRange[0]} - {ipAddressRange[1]}");
                        }
                    }
                    else
                    {
                        throw new ArgumentException($"The IP range of {flowInfo.ApplicationName} is invalid {destination.destination}");
                    }
                }
                else if (destination.destination.Contains('/'))
                {
                    // split[1] always exists because the string contains '/'. Any text after a
                    // second '/' is ignored.
                    var split = destination.destination.Split('/');
                    var isValidBaseAddress = IPAddress.TryParse(split[0], out var baseAddress);
                    var isValidMaskBit = Int32.TryParse(split[1], out var maskBit);

                    // Worked values: a prefix of 24 gives uint.MaxValue >> 24 = 0x000000FF, which
                    // inverts to 0xFFFFFF00. A prefix of 0 gives a mask of 0, and 32 or more gives
                    // all ones. The mask is computed before the validity check, but a failed parse
                    // leaves maskBit at 0 and the branch throws anyway.
                    uint mask = maskBit >= 32 ? uint.MaxValue : ~(uint.MaxValue >> maskBit);
                    if (isValidBaseAddress && isValidMaskBit)
                    {
                        filterConditions[count].fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS;
                        filterConditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL;
                        // The V4_ADDR_MASK union member is a pointer. The address-and-mask struct
                        // is therefore copied into HGlobal memory before it is referenced.
                        var fwpV4AddrAndMask = new FWP_V4_ADDR_AND_MASK
                        {
                            addr = new IN_ADDR(UlongByteSwap(BitConverter.ToUInt32(baseAddress.GetAddressBytes(), 0))),
                            mask = new IN_ADDR(mask)
                        };

                        IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(fwpV4AddrAndMask));
                        Marshal.StructureToPtr(fwpV4AddrAndMask, ptr, false);

                        filterConditions[count].conditionValue = new FWP_CONDITION_VALUE0
                        {
                            type = FWP_DATA_TYPE.V4_ADDR_MASK,
                            value = new FWP_CONDITION_VALUE0.Union
                            {
                                v4AddrMask = ptr,
                            }
                        };
                    }
                    else
                    {
                        throw new ArgumentException($"The subnet of {flowInfo.ApplicationName} is invalid {destination.destination}");
                    }
                }
                else
                {
                    // A single address goes through IPAddress.Parse, so invalid text throws
                    // FormatException here. The range and subnet branches throw ArgumentException
                    // instead.
                    var ipAddress = IPAddress.Parse(destination.destination);

                    filterConditions[count].fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS;
                    filterConditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL;

                    filterConditions[count].conditionValue = new FWP_CONDITION_VALUE0
                    {
                        type = FWP_DATA_TYPE.UINT32,
                        value = new FWP_CONDITION_VALUE0.Union
                        {
                            uint32 = UlongByteSwap(BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0))
                        }
                    };
                }

                // Every address branch either fills exactly one slot or throws, so count grows by
                // exactly one here.
                count++;
            }

            // A port condition needs a non-null ports string as well as one of the same four
            // protocol names. A '-' in the string selects a range; otherwise the whole string is
            // read as one port.
            if (destination.ports != null && (destination.protocol.Equals(PROTOCOL_TYPE.TCP.ToString()) ||
                destination.protocol.Equals(PROTOCOL_TYPE.UDP.ToString()) ||
                destination.protocol.Equals(PROTOCOL_TYPE.UDPLite.ToString()) ||
                destination.protocol.Equals(PROTOCOL_TYPE.ICMP.ToString())))
            {
                if (destination.ports.Contains('-'))
                {
                    var protRange = destination.ports.Split('-');
                    if (protRange.Length == 2)
                    {
                        var isValidStartPort = Int32.TryParse(protRange[0], out var startPort);
                        var isValidEndPort = Int32.TryParse(protRange[1], out var endPort);

                        // Both ends must parse and lie in 0..65535, so the ushort casts below
                        // cannot truncate. For example, "1000-2000" gives a low bound of 1000 and
                        // a high bound of 2000, while "70000-70010" throws.
                        if (isValidStartPort && startPort <= 65535 && startPort >= 0 &&
                            isValidEndPort && endPort <= 65535 && endPort >= 0)
                        {
                            var portRange = new FWP_RANGE0
                            {
                                valueLow = new FWP_VALUE0
                                {
                                    type = FWP_DATA_TYPE.UINT16,
                                    value = new FWP_VALUE0.Union { uint16 = (ushort)startPort }
                                },
                                valueHigh = new FWP_VALUE0
                                {
                                    type = FWP_DATA_TYPE.UINT16,
                                    value = new FWP_VALUE0.Union { uint16 = (ushort)endPort }
                                }
                            };

                            filterConditions[count].fieldKey = FWPM_CONDITION_IP_REMOTE_PORT;
                            filterConditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_RANGE;
                            filterConditions[count].conditionValue = new FWP_CONDITION_VALUE0
                            {
                                type = FWP_DATA_TYPE.RANGE_TYPE,
                                value = new FWP_CONDITION_VALUE0.Union
                                {
                                    rangeValue = InteropExtensions.MarshalToPtr(portRange, Marshal.AllocCoTaskMem, out _)
                                }
                            };
                        }
                        else
                        {
                            throw new ArgumentException($"The Port range of {flowInfo.ApplicationName} is invalid {startPort} - {endPort}");
                        }
                    }
                    else
                    {
                        throw new ArgumentException($"Invalid port range of {flowInfo.ApplicationName}, unable to determine port range {destination.ports}");
                    }
                }
                else
                {
                    // UInt16.Parse throws FormatException for text that is not numeric and
                    // OverflowException for values above 65535.
                    filterConditions[count].fieldKey = FWPM_CONDITION_IP_REMOTE_PORT;
                    filterConditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL;
                    filterConditions[count].conditionValue = new FWP_CONDITION_VALUE0
                    {
                        type = FWP_DATA_TYPE.UINT16,
                        value = new FWP_CONDITION_VALUE0.Union { uint16 = UInt16.Parse(destination.ports) }
                    };
                }

                count++;
            }

            // Enum.TryParse ignores case, but the Equals checks that follow do not. So "tcp"
            // parses, yet only the exact enum name adds this condition. The enum's numeric value,
            // cast to a byte, is the value matched.
            if (destination.protocol != null && (Enum.TryParse(destination.protocol, true, out PROTOCOL_TYPE protocol) &&
               (destination.protocol.Equals(PROTOCOL_TYPE.TCP.ToString()) ||
                destination.protocol.Equals(PROTOCOL_TYPE.UDP.ToString()) ||
                destination.protocol.Equals(PROTOCOL_TYPE.UDPLite.ToString()) ||
                destination.protocol.Equals(PROTOCOL_TYPE.ICMP.ToString()))))
            {
                filterConditions[count].fieldKey = FWPM_CONDITION_IP_PROTOCOL;
                filterConditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL;
                filterConditions[count].conditionValue = new FWP_CONDITION_VALUE0
                {
                    type = FWP_DATA_TYPE.UINT8,
                    value = new FWP_CONDITION_VALUE0.Union { uint8 = (byte)protocol }
                };
                count++;
            }
            // Copies only the filled slots. If none of the listed protocols applied, count is 0
            // and the filter gets an empty condition array.
            var final = new FWPM_FILTER_CONDITION0[count];
            Array.Copy(filterConditions,final,count);

            // The condition array is marshaled into one CoTaskMem block. The range and mask values
            // it points to remain separate allocations made above.
            filter.filterConditions = InteropExtensions.MarshalToPtr(final, Marshal.AllocCoTaskMem, out _);
            filter.numFilterConditions = (uint)count;

            return filter;
        }

        /// <summary>
        /// Builds the traffic-steering filter for one destination at one of the TS layers: the
        /// same conditions and provider context as an application filter.
        /// </summary>
        private static FWPM_FILTER0 CreateTsFlowFilter(ApplicationFlowInfo flowInfo, System.Guid layer, System.Guid callout, System.Guid providerContextId, Models.DestinationDetails destination)
        {
            var filter = CreateAppFlowFilter(flowInfo, layer, callout, providerContextId, destination);
            // Only the display name changes, so the conditions, provider context and any exception
            // all come from CreateAppFlowFilter.
            filter.displayData.name = "TS Filter " + flowInfo.ApplicationName;
            return filter;
        }

        /// <summary>
        /// Builds the outbound transport-layer IPv4 filter whose conditions cover the distinct
        /// destinations in _encapsConditionState. Every condition uses the remote-address field, so
        /// WFP combines them with OR: a packet matches if its remote address matches any one of
        /// them. Unlike the application filter, it sets no provider context and applies no limit on
        /// range width. Invalid ranges and subnets are skipped rather than thrown, but a bad single
        /// address still throws.
        /// </summary>
        private FWPM_FILTER0 CreatePacketEncapFilter(bool setFilterKey = true)
        {
            var filter = new FWPM_FILTER0();
            // When false, filterKey is left at its default value.
            if (setFilterKey)
            {
                filter.filterKey = MPA_TRANSPORT_ENCAPS_FILTER_V4;
            };
            filter.layerKey = FWPM_LAYER_OUTBOUND_TRANSPORT_V4;
            filter.displayData.name = "MPA Filter Driver Encapsulation Filter";
            filter.displayData.description = "Filter for application destination addresses";
            filter.action.type = FWP_ACTION_TYPE.CALLOUT_UNKNOWN;
            filter.action.calloutKey = MPA_TRANSPORT_ENCAPS_CALLOUT_V4;
            filter.subLayerKey = Services.FlowService.SUBLAYER_KEY;
            filter.weight.type = FWP_DATA_TYPE.UINT64;
            filter.weight.value.uint64 = InteropExtensions.MarshalToPtr<ulong>(UInt64.MaxValue, Marshal.AllocCoTaskMem, out int _);
            filter.providerKey = InteropExtensions.MarshalToPtr(PROVIDER_KEY, Marshal.AllocCoTaskMem, out _);

            // Sized to the number of state entries as an upper bound. Duplicates and skipped
            // entries leave trailing slots unused, and the copy below trims them off.
            FWPM_FILTER_CONDITION0[] filterConditions = new FWPM_FILTER_CONDITION0[_encapsConditionState.Count];

            var count = 0;
            var usedValues = new List<string>();
            foreach (var (app, destination) in _encapsConditionState)
            {
                if (!usedValues.Contains(destination.destination))
                {
                    if (destination.destination.Contains('-'))
                    {
                        var addressRanges = destination.destination.Split('-');
                        if (addressRanges.Length == 2)
                        {
                            var isValidStart = IPAddress.TryParse(addressRanges[0], out var startAddress);
                            var isValidEnd = IPAddress.TryParse(addressRanges[1], out var endAddress);

                            if (isValidStart && isValidEnd)
                            {
                                // These bounds go through UlongByteSwap on the raw bytes instead
                                // of the Array.Reverse step used in CreateAppFlowFilter.
                                var ipRange = new FWP_RANGE0
                                {
                                    valueLow = new FWP_VALUE0
                                    {
                                        type = FWP_DATA_TYPE.UINT32,
                                        value = new FWP_VALUE0.Union { uint32 = UlongByteSwap(BitConverter.ToUInt32(startAddress.GetAddressBytes(), 0)) }
                                    },
                                    valueHigh = new FWP_VALUE0
                                    {
                                        type = FWP_DATA_TYPE.UINT32,
                                        value = new FWP_VALUE0.Union { uint32 = UlongByteSwap(BitConverter.ToUInt32(endAddress.GetAddressBytes(), 0)) }
                                    }
                                };

                                // RANGE_TYPE holds a pointer, so the range struct is copied into
                                // HGlobal memory.
                                var valuePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWP_RANGE0)));
                                Marshal.StructureToPtr(ipRange, valuePtr, false);

                                filterConditions[count].fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS;
                                filterConditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_RANGE;
                                filterConditions[count].conditionValue = new FWP_CONDITION_VALUE0
                                    {
                                        type = FWP_DATA_TYPE.RANGE_TYPE,
                                        value = new FWP_CONDITION_VALUE0.Union
                                        {
                                            rangeValue = valuePtr
                                        }
                                    };

                                count++;

                                usedValues.Add(destination.destination);
                            }
                            else
                            {
                                // The invalid range is logged and skipped, and building goes on
                                // with the next entry.
                                _logService.LogInfo($"Invalid range IP address, start ip {addressRanges[0]} - end ip {addressRanges[1]}");
                            }
                        }
                        else
                        {
                            _logService.LogInfo($"Invalid range IP address, unable to determine ip range {destination.destination}");
                        }
                    }
                    else if (destination.destination.Contains('/'))
                    {
                        var split = destination.destination.Split('/');
                        var isValidBaseAddress = IPAddress.TryParse(split[0], out var baseAddress);
                        var isValidMaskBit = Int32.TryParse(split[1], out var maskBit);

                        uint mask = maskBit >= 32 ? uint.MaxValue : ~(uint.MaxValue >> maskBit);
                        // An unparseable base address or prefix skips the entry without a log
                        // line, and it is not recorded in usedValues.
                        if (isValidBaseAddress && isValidMaskBit)
                        {
                            filterConditions[count].fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS;
                            filterConditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL;
                            var fwpV4AddrAndMask = new FWP_V4_ADDR_AND_MASK
                            {
                                addr = new IN_ADDR(UlongByteSwap(BitConverter.ToUInt32(baseAddress.GetAddressBytes(), 0))),
                                mask = new IN_ADDR(mask)
                            };

                            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(fwpV4AddrAndMask));
                            Marshal.StructureToPtr(fwpV4AddrAndMask, ptr, false);

                            filterConditions[count].conditionValue = new FWP_CONDITION_VALUE0
                            {
                                type = FWP_DATA_TYPE.V4_ADDR_MASK,
                                value = new FWP_CONDITION_VALUE0.Union
                                {
                                    v4AddrMask = ptr,
                                }
                            };

                            count++;

                            usedValues.Add(destination.destination);
                        }
                    }
                    else
                    {
                        // IPAddress.Parse throws on invalid text, which ends the whole build
                        // instead of skipping the entry.
                        var ipAddress = IPAddress.Parse(destination.destination);

                        filterConditions[count].fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS;
                        filterConditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL;
                        filterConditions[count].conditionValue = new FWP_CONDITION_VALUE0
                        {
                            type = FWP_DATA_TYPE.UINT32,
                            value = new FWP_CONDITION_VALUE0.Union
                            {
                                uint32 = UlongByteSwap(BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0))
                            }
                        };

                        count++;

                        usedValues.Add(destination.destination);
                    }
                }
            }
            var final = new FWPM_FILTER_CONDITION0[count];
            Array.Copy(filterConditions, final, count);

            filter.filterConditions = InteropExtensions.MarshalToPtr(final, Marshal.AllocCoTaskMem, out _);
            filter.numFilterConditions = (uint)count;

            return filter;
        }

        /// <summary>
        /// Builds the inbound IP-packet layer filter with one equality condition on remote address
        /// for each entry of _privateVpnAddresses, which are already held as integers. All
        /// conditions share one field, so they are combined with OR. Every slot is filled, so the
        /// full array is marshaled without trimming. An empty collection gives zero conditions.
        /// </summary>
        private FWPM_FILTER0 CreatePacketDeEncapFilter()
        {
            var filter = new FWPM_FILTER0
            {
                filterKey = MPA_PACKET_DEENCAPS_FILTER_V4,
                layerKey = FWPM_LAYER_INBOUND_IPPACKET_V4,
                displayData = new FWPM_DISPLAY_DATA0
                {
                    name = "MPA Filter Driver De-Encapsulation Filter",
                    description = "Filter for remote VPN addresses"
                },
                action = new FWPM_ACTION0
                {
                    type = FWP_ACTION_TYPE.CALLOUT_UNKNOWN,
                    calloutKey = MPA_PACKET_DE_ENCAPS_CALLOUT_V4
                },
                subLayerKey = Services.FlowService.SUBLAYER_KEY,
                weight = new FWP_VALUE0
                {
                    type = FWP_DATA_TYPE.UINT64,
                    value = new FWP_VALUE0.Union { uint64 = InteropExtensions.MarshalToPtr(UInt64.MaxValue, Marshal.AllocCoTaskMem, out int _) }
                },
                providerKey = InteropExtensions.MarshalToPtr(PROVIDER_KEY, Marshal.AllocCoTaskMem, out _)
            };

            FWPM_FILTER_CONDITION0[] filterConditions = new FWPM_FILTER_CONDITION0[_privateVpnAddresses.Count];
            var count = 0;
            foreach (var address in _privateVpnAddresses)
            {
                filterConditions[count].fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS;
                filterConditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL;
                // Each stored integer passes through UlongByteSwap, the same step the other
                // builders apply after reading address bytes.
                filterConditions[count].conditionValue = new FWP_CONDITION_VALUE0
                {
                    type = FWP_DATA_TYPE.UINT32,
                    value = new FWP_CONDITION_VALUE0.Union
                    {
                        uint32 = UlongByteSwap(address)
                    }
                };

                count++;
            }

            filter.filterConditions = InteropExtensions.MarshalToPtr(filterConditions, Marshal.AllocCoTaskMem, out _);
            filter.numFilterConditions = (uint)count;

            return filter;
        }

        /// <summary>
        /// Builds a callout filter whose conditions are remote port 53 AND a remote address equal
        /// to any of the servers. The port and address conditions have different fields and combine
        /// with AND; the address conditions share a field and combine with OR. An EMPTY weight
        /// leaves the weight for the filter engine to assign. It sets the provider context flag,
        /// like the application filter.
        /// </summary>
        private FWPM_FILTER0 CreateDnsFlowFilter(System.Guid layer, System.Guid calloutKey, string applicationId, System.Guid providerContextKey, List<string> servers)
        {
            _logService.LogInfo("Start create DNS flow filter for " + applicationId + "!!!");
            var filter = new FWPM_FILTER0 
            {
                layerKey = layer,
            };
            filter.displayData.name = "MPA DNS filter " + applicationId;
            filter.action = new FWPM_ACTION0
            {
                type = FWP_ACTION_TYPE.CALLOUT_UNKNOWN,
                calloutKey = calloutKey
            };
            filter.subLayerKey = SUBLAYER_KEY;
            filter.weight = new FWP_VALUE0
            {
                type = FWP_DATA_TYPE.EMPTY
            };
            filter.flags = FWPM_FILTER_FLAG.FWPM_FILTER_FLAG_HAS_PROVIDER_CONTEXT;
            filter.providerKey = InteropExtensions.MarshalToPtr(PROVIDER_KEY, Marshal.AllocCoTaskMem, out _);
            filter.context.providerContextKey = providerContextKey;

            // Slot 0 holds the port and slots 1..n hold the servers. For example, two servers give
            // three conditions; an empty list leaves only the port condition.
            var count = servers.Count + 1;
            FWPM_FILTER_CONDITION0[] filterConditions = new FWPM_FILTER_CONDITION0[count];

            filterConditions[0] = new FWPM_FILTER_CONDITION0
            {
                fieldKey =FWPM_CONDITION_IP_REMOTE_PORT,
                matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL
            };
            filterConditions[0].conditionValue = new FWP_CONDITION_VALUE0
            {
                type = FWP_DATA_TYPE.UINT16,
                value = new FWP_CONDITION_VALUE0.Union
                {
                    uint16 = 53
                }
            };

            for (var i = 1; i < count; i++)
            {
                filterConditions[i] = new FWPM_FILTER_CONDITION0
                {
                    fieldKey =FWPM_CONDITION_IP_REMOTE_ADDRESS,
                    matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL
                };

                // The index is offset by one because slot 0 is the port condition. IPAddress.Parse
                // throws on a server string that is not an address, which aborts the build.
                var ip = IPAddress.Parse(servers[i-1]);
                filterConditions[i].conditionValue = new FWP_CONDITION_VALUE0
                {
                    type = FWP_DATA_TYPE.UINT32,
                    value = new FWP_CONDITION_VALUE0.Union
                    {
                        uint32 = UlongByteSwap(BitConverter.ToUInt32(ip.GetAddressBytes(), 0))
                    }
                };
            }

            filter.filterConditions = InteropExtensions.MarshalToPtr(filterConditions, Marshal.AllocCoTaskMem, out _);
            filter.numFilterConditions=(uint)filterConditions.Length;
            _logService.LogInfo("Create DNS flow filter for " + applicationId + " done!!!");
            return filter;
        }
    }
}
