using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Vanara.PInvoke;
using static Vanara.PInvoke.FwpUClnt;
using System.ComponentModel;
using RenbeRel.Models;

namespace RenbeRel.Services
{
    /// <summary>Defines the <see cref="FlowService" />.</summary>
    public partial class FlowService
    {
        /// <summary>Opens the device.</summary>
        /// <param name="deviceName">The device name.</param>
        /// <returns>The device handle.</returns>
        private IntPtr OpenDevice(string deviceName)
        {
            // FileOptions.Asynchronous opens the handle for overlapped I/O, which completion-port
            // reads require. FileShare.None makes the open exclusive, so a second open fails while
            // this handle is held.
            IntPtr handle = CreateFile(deviceName, FileAccess.ReadWrite, FileShare.None, IntPtr.Zero, FileMode.Open, FileOptions.Asynchronous, IntPtr.Zero);

            // Failure is INVALID_HANDLE_VALUE (-1), not zero, and that value is still returned to
            // the caller. PublishIoctlEvent tests for -1.
            if (handle == new IntPtr(-1))
            {
                // The last error is read before logging, because any later call may overwrite it.
                var message = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                _logService.LogError("Open device failed with error " + message);
                return handle;
            }

            _logService.LogInfo("Open device ok!");
            return handle;
        }

        /// <summary>Closes the device.</summary>
        /// <param name="hdl">The device handle.</param>
        private void CloseDevice(IntPtr hdl)
        {
            CloseHandle(hdl);
            _logService.LogInfo("Close device!");
        }

        /// <summary>
        /// Closes the driver channel: the device, which completes its pended reads, then the
        /// completion port and the thread handle. The handle is left at -1, so later messages are
        /// dropped until the channel is opened again.
        /// </summary>
        private void CloseDevice()
        {
            lock (ioctlLock)
            {
                if (driverHandle == IntPtr.Zero || driverHandle == new IntPtr(-1))
                {
                    return;
                }

                CloseDevice(driverHandle);
                driverHandle = new IntPtr(-1);
                CloseHandle(completionPortHandle);
                CloseHandle(completionPortThreadHandle);
                completionPortHandle = IntPtr.Zero;
                completionPortThreadHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Opens the flow driver, binds it to a new completion port served by its own thread, and
        /// pends one log read and one statistics read.
        /// </summary>
        private void InitIoctl()
        {
            lock (ioctlLock)
            {
                exitcompletionPortThread = false;
                driverHandle = OpenDevice(DEVICE_NAME);
                if (driverHandle == new IntPtr(-1))
                {
                    return;
                }

                completionPortHandle = CreateIoCompletionPort(driverHandle, IntPtr.Zero, UIntPtr.Zero, 0);
                if (completionPortHandle == IntPtr.Zero)
                {
                    _logService.LogError("Create completion port failed with error " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                    CloseDevice();
                    return;
                }

                // The delegate is kept in a field, because the native thread calls it for as long
                // as the channel is open.
                _completionPortThreadProc = port => { CompletionPortHandler(port); return 0; };
                completionPortThreadHandle = CreateThread(IntPtr.Zero, 0, Marshal.GetFunctionPointerForDelegate(_completionPortThreadProc), completionPortHandle, 0, out _);
                QueueIoctlLogEvent();
                QueueIoctlStatEvent();
            }
        }

        /// <summary>Pends a read of the next driver log line.</summary>
        private void QueueIoctlLogEvent()
        {
            QueueIoctlEvent<OvlEventWrapper>(IOCTL_MPA_LOG_EVENT, EventMsgSize);
        }

        /// <summary>Pends a read of the next driver statistics event.</summary>
        private void QueueIoctlStatEvent()
        {
            QueueIoctlEvent<OvlStatWrapper>(IOCTL_MPA_STAT_EVENT, EventStatSize);
        }

        /// <summary>
        /// Pends one event read. Its sequence number goes to the driver as input and comes back in
        /// the reply, which removes the request from the pending table.
        /// </summary>
        private void QueueIoctlEvent<T>(uint ioctl, uint replySize) where T : struct
        {
            var sequence = Interlocked.Increment(ref _eventSequence) - 1;
            _pendingEventIoctl[sequence] = ioctl;
            if (!SendIoctl<T>(ioctl, BitConverter.GetBytes(sequence), replySize))
            {
                _pendingEventIoctl.TryRemove(sequence, out _);
            }
        }

        /// <summary>
        /// Sends the session end of an application to the driver. The driver completes the request
        /// with the Buffer it applied.
        /// </summary>
        private void SetSessionExpireToFlow(ApplicationFlowInfo flowInfo)
        {
            var buffer = new Buffer
            {
                appId = new Guid(flowInfo.ApplicationId),
                sessionTime = (ulong)(flowInfo.ApplicationSession.ExpireTime - DateTime.UnixEpoch).TotalSeconds
            };
            _logService.LogInfo($"Set session end {buffer.sessionTime} of app {flowInfo.ApplicationName} to the driver");
            SendIoctl<OvlWrapper>(IOCTL_MPA_NOTIFICATION_SESSION_EXPIRE_TIME, StructToBytes(buffer), BufferSize);
        }

        /// <summary>
        /// Sends one overlapped request. Its OVERLAPPED heads a zeroed block of type T, whose
        /// ReturnedSequence receives the reply; the completion port handler frees the block, or
        /// this method does when the request fails at once.
        /// </summary>
        private bool SendIoctl<T>(uint ioctl, byte[] input, uint replySize) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            var overlapped = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, overlapped, size);
            var reply = IntPtr.Add(overlapped, (int)Marshal.OffsetOf<T>(nameof(OvlWrapper.ReturnedSequence)));

            if (DeviceIoControl(driverHandle, ioctl, input, input.Length, reply, (int)replySize, out _, overlapped))
            {
                return true;
            }

            var error = Marshal.GetLastWin32Error();
            if (error == ERROR_IO_PENDING)
            {
                return true;
            }

            _logService.LogError($"IOCTL {ioctl:X} failed with error " + new Win32Exception(error).Message);
            Marshal.FreeHGlobal(overlapped);
            return false;
        }

        /// <summary>Builds an IOCTL control code.</summary>
        private static uint CTLCODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            // This uses the same bit layout as the Windows CTL_CODE macro: device type in bits
            // 16–31, access in 14–15, function in 2–13, method in 0–1. Nothing is masked, so a
            // function above 0xFFF spills into the access bits. Device 0x22, function 0x800,
            // method 0 and access 0 give 0x222000.
            return (DeviceType << 16) | (Access << 14) | (Function << 2) | Method;
        }

        /// <summary>Converts a structure to a byte array.</summary>
        /// <typeparam name="T">The structure type.</typeparam>
        /// <param name="obj">The structure.</param>
        /// <returns>The bytes of the structure.</returns>
        public static byte[] StructToBytes<T>(T obj) where T : struct
        {
            // Marshal.SizeOf gives the unmanaged layout size, which is what the driver sees, not
            // the managed size.
            int size = Marshal.SizeOf(obj);
            byte[] bytes = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);

            try
            {
                // fDeleteOld is false because the block is fresh from AllocHGlobal and holds
                // nothing to release.
                Marshal.StructureToPtr(obj, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            return bytes;
        }

        /// <summary>Converts a byte array to a structure.</summary>
        /// <typeparam name="T">The structure type.</typeparam>
        /// <param name="bytes">The bytes.</param>
        /// <returns>The structure.</returns>
        private static T BytesToStruct<T>(byte[] bytes) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));

            // Longer arrays are accepted, and only the first size bytes are read.
            if (bytes.Length < size)
            {
                throw new ArgumentException("The byte array is too short.");
            }

            IntPtr ptr = Marshal.AllocHGlobal(size);

            try
            {
                Marshal.Copy(bytes, 0, ptr, size);
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>Processes a driver log event.</summary>
        /// <param name="overlapped">The overlapped structure.</param>
        private void ProcessLogEvent(IntPtr overlapped)
        {
            try
            {
                var eventMsg = BytesToStruct<EventMsg>(Marshal.PtrToStructure<OvlEventWrapper>(overlapped).ReturnedSequence);
                // length bounds the decoded text. A length past the end of bytes throws and is
                // only logged below.
                var text = Encoding.UTF8.GetString(eventMsg.bytes, 0, (int)eventMsg.length);
                _logService.LogInfo("Driver Log: " + text);
                // The completed request is dropped from the pending table by its sequence number.
                _pendingEventIoctl.TryRemove(eventMsg.eventSequence, out _);
            }
            catch (Exception e)
            {
                _logService.LogError($"CompletionPortThread error: {e}");
            }
            finally
            {
                // The block is freed and a new log request queued even when parsing failed, so one
                // log read stays outstanding. The old block is never reused after the free.
                Marshal.FreeHGlobal(overlapped);
                QueueIoctlLogEvent();
            }
        }

        /// <summary>Processes a driver statistics event.</summary>
        /// <param name="overlapped">The overlapped structure.</param>
        private void ProcessStatsEvent(IntPtr overlapped)
        {
            try
            {
                var wrapper = Marshal.PtrToStructure<OvlStatWrapper>(overlapped);
                _logService.LogInfo("Received Stats Event");

                var eventStat = BytesToStruct<EventStat>(wrapper.ReturnedSequence);
                _logService.LogInfo($"Sequence {eventStat.eventSequence}");

                _logService.LogInfo($"Driver Flow Stat: Appid={eventStat.appId} Flow={eventStat.flowTuple.localAddress}:{eventStat.flowTuple.localPort}->{eventStat.flowTuple.remoteAddress}:{eventStat.flowTuple.remotePort},protocol={eventStat.flowTuple.protocol}");
                _logService.LogInfo($"                  dropped={eventStat.packetCount.dropped}, discarded={eventStat.packetCount.discarded},error={eventStat.packetCount.error},sent={eventStat.packetCount.sent},received={eventStat.packetCount.received},last send={eventStat.packetCount.lastSendTime}");

                _pendingEventIoctl.TryRemove(eventStat.eventSequence, out _);
                _logService.LogInfo($"{_pendingEventIoctl.Count} queued events remain");
            }
            catch (Exception e)
            {
                _logService.LogError($"CompletionPortThread error: {e}");
            }
            finally
            {
                // As with log events, the block is freed and the next stats request queued
                // whatever the outcome.
                Marshal.FreeHGlobal(overlapped);
                QueueIoctlStatEvent();
            }
        }

        /// <summary>Processes a notification buffer.</summary>
        /// <param name="overlapped">The overlapped structure.</param>
        private void ProcessIoctlBuffer(IntPtr overlapped)
        {
            try
            {
                var wrapper = Marshal.PtrToStructure<OvlWrapper>(overlapped);
                _logService.LogInfo("Received sequence");

                var buffer = BytesToStruct<Buffer>(wrapper.ReturnedSequence);
                _logService.LogInfo($">>> Notification received AppId={buffer.appId}");
                _logService.LogInfo($">>> Notification received SessionTime={buffer.sessionTime}");
            }
            catch (Exception e)
            {
                _logService.LogError($"Exception: {e}");
            }
            finally
            {
                // Unlike log and stats events, nothing is re-queued here, so each notification
                // request completes once.
                Marshal.FreeHGlobal(overlapped);
            }
        }

        /// <summary>Handles the completion port.</summary>
        /// <param name="PortHandle">The completion port handle.</param>
        private void CompletionPortHandler(IntPtr PortHandle)
        {
            uint byteCount = 0;
            IntPtr completionKey = IntPtr.Zero;
            IntPtr overlapped = IntPtr.Zero;

            // The exit flag is only re-read after a completion is dequeued, since the wait below
            // is infinite (uint.MaxValue).
            while (!exitcompletionPortThread)
            {
                var success = GetQueuedCompletionStatus(PortHandle, out byteCount, out completionKey, out overlapped, uint.MaxValue);

                // Completions carrying zero bytes are not dispatched.
                if (byteCount != 0)
                {
                    if (overlapped == IntPtr.Zero)
                    {
                        _logService.LogInfo("unrecoverable error");
                    }
                    else if (success)
                    {
                        // Replies are told apart only by byte count, so EventMsgSize,
                        // EventStatSize and BufferSize must all differ. If two were equal, the
                        // earlier branch would take both.
                        if (byteCount == EventMsgSize)
                        {
                            ProcessLogEvent(overlapped);
                        }
                        else if (byteCount == EventStatSize)
                        {
                            ProcessStatsEvent(overlapped);
                        }
                        else if (byteCount == BufferSize)
                        {
                            ProcessIoctlBuffer(overlapped);
                        }
                        else
                        {
                            _logService.LogError($"Unknown IOCTL response. byteCount {byteCount}");
                        }
                    }
                    else
                    {
                        var error = Marshal.GetLastWin32Error();
                        _logService.LogError("GetQueuedCompletionStatus failed with error " + new Win32Exception(error).Message);
                    }
                }
            }
        }

        /// <summary>De-initializes the IOCTL handling.</summary>
        public void DeInitIoctl()
        {
            // The flag is set before the device closes, so the completion thread stops looping
            // once it wakes.
            exitcompletionPortThread = true;
            CloseDevice();
        }

        /// <summary>Publishes an IOCTL event.</summary>
        /// <param name="ioctlMessage">The IOCTL message.</param>
        public void PublishIoctlEvent(IoctlMessage ioctlMessage)
        {
            // The lock serializes every driver request against use of the handle. A handle left at
            // -1 by a failed open turns every message into a no-op.
            lock (ioctlLock)
            {
                if (driverHandle == new IntPtr(-1))
                {
                    return;
                }

                switch (ioctlMessage.type)
                {
                    case IoctlMessageType.CloseDevie:
                        CloseDevice(driverHandle);
                        break;
                    // Session information and session expiration both go to
                    // SetSessionExpireToFlow.
                    case IoctlMessageType.SessionInformation:
                        SetSessionExpireToFlow(ioctlMessage.data);
                        break;
                    // AppInfo messages are accepted and ignored.
                    case IoctlMessageType.AppInfo:
                        break;
                    case IoctlMessageType.SessionExpiration:
                        SetSessionExpireToFlow(ioctlMessage.data);
                        break;
                }
            }
        }

        /// <summary>Gets the provider key.</summary>
        public static Guid PROVIDER_KEY { get; } = new Guid(0xa89491c1, 0x5a8d, 0x4ff0, 0x9c, 0xc6, 0xa, 0x81, 0xc6, 0xba, 0xd, 0x2c);

        /// <summary>Gets the sublayer key.</summary>
        public static Guid SUBLAYER_KEY { get; } = new Guid(0xbfbbde13, 0x5c09, 0x45b0, 0x80, 0x42, 0xe4, 0x32, 0xbc, 0x2e, 0xa8, 0x0e);

        /// <summary>Gets the TS TUNNEL BYPASS CALLOUT V4.</summary>
        public static Guid TS_TUNNEL_BYPASS_CALLOUT_V4 { get; } = new Guid(0x97baac76, 0xb589, 0x4c80, 0x90, 0x2a, 0xd3, 0x60, 0x4a, 0x5f, 0xde, 0xbc);

        /// <summary>Gets the TS TUNNEL BYPASS CALLOUT V6.</summary>
        public static Guid TS_TUNNEL_BYPASS_CALLOUT_V6 { get; } = new Guid(0x27a26b09, 0x99e9, 0x48d4, 0xa3, 0x84, 0xce, 0x6b, 0x87, 0xc7, 0x56, 0xbe);

        /// <summary>Gets the MPA FLOW ALE AUTH CONNECT CALLOUT V4.</summary>
        public static Guid MPA_FLOW_ALE_AUTH_CONNECT_CALLOUT_V4 { get; } = new Guid(0x3fc02205, 0xadca, 0x43c8, 0xad, 0x7c, 0x24, 0x37, 0x8d, 0x1f, 0xbb, 0x35);

        /// <summary>Gets the MPA FLOW ALE FLOW ESTABLISHED CALLOUT V4.</summary>
        public static Guid MPA_FLOW_ALE_FLOW_ESTABLISHED_CALLOUT_V4 { get; } = new Guid(0x04c8d873, 0x4fa7, 0x4ff6, 0xb3, 0xb6, 0x1a, 0x7f, 0x5a, 0xc5, 0x5a, 0x80);

        /// <summary>Gets the MPA FLOW ALE BIND REDIRECT CALLOUT V4.</summary>
        public static Guid MPA_FLOW_ALE_BIND_REDIRECT_CALLOUT_V4 { get; } = new Guid(0x155f480e, 0xd94f, 0x40d2, 0x89, 0xd8, 0xf7, 0x40, 0x47, 0xae, 0x4e, 0x1f);

        /// <summary>Gets the MPA FLOW ALE CONNECT REDIRECT CALLOUT V4.</summary>
        public static Guid MPA_FLOW_ALE_CONNECT_REDIRECT_CALLOUT_V4 { get; } = new Guid(0x76cdfc4f, 0x14e7, 0x47b7, 0xbc, 0x3d, 0x58, 0x41, 0xe7, 0x55, 0xa5, 0x5d);

        /// <summary>Gets the MPA INBOUND TRANSPORT CALLOUT V4.</summary>
        public static Guid MPA_INBOUND_TRANSPORT_CALLOUT_V4 { get; } = new Guid(0x316ebef7, 0xc83e, 0x4ea4, 0xb2, 0x00, 0xaa, 0x74, 0x04, 0x97, 0xa1, 0x33);

        /// <summary>Gets the MPA INBOUND TRANSPORT CALLOUT V4 DISCARD.</summary>
        public static Guid MPA_INBOUND_TRANSPORT_CALLOUT_V4_DISCARD { get; } = new Guid(0x1541d096, 0xf975, 0x44e6, 0x89, 0xc5, 0x16, 0x3d, 0xe0, 0x00, 0xf6, 0x93);

        /// <summary>Gets the MPA FLOW CALLOUT V6.</summary>
        public static Guid MPA_FLOW_CALLOUT_V6 { get; } = new Guid(0xed32cc53, 0x948e, 0x478a, 0x94, 0xbb, 0x8e, 0x45, 0x9c, 0x10, 0x7c, 0x5e);

        /// <summary>Gets the MPA PACKET ENCAPS CALLOUT V4.</summary>
        public static Guid MPA_PACKET_ENCAPS_CALLOUT_V4 { get; } = new Guid(0x484738b7, 0xb71e, 0x466b, 0x99, 0x29, 0x3e, 0x7a, 0xfc, 0xb5, 0x63, 0x54);

        /// <summary>Gets the MPA PACKET ENCAPS CALLOUT V6.</summary>
        public static Guid MPA_PACKET_ENCAPS_CALLOUT_V6 { get; } = new Guid(0xdca4ce9b, 0x95a9, 0x423b, 0xbc, 0xd1, 0x7b, 0xe6, 0xf7, 0x17, 0xb7, 0xf9);

        /// <summary>Gets the MPA PACKET DE ENCAPS CALLOUT V4.</summary>
        public static Guid MPA_PACKET_DE_ENCAPS_CALLOUT_V4 { get; } = new Guid(0x78d89b62, 0xa803, 0x45BE, 0x98, 0xE5, 0x17, 0x78, 0xa5, 0xe8, 0x8b, 0x1E);

        /// <summary>Gets the MPA PACKET DE ENCAPS CALLOUT V6.</summary>
        public static Guid MPA_PACKET_DE_ENCAPS_CALLOUT_V6 { get; } = new Guid(0xb76d71de, 0x1507, 0x4D79, 0xA2, 0x4B, 0xD1, 0x23, 0x1C, 0xA4, 0x9D, 0x61);

        /// <summary>Gets the MPA TRANSPORT ENCAPS CALLOUT V4.</summary>
        public static Guid MPA_TRANSPORT_ENCAPS_CALLOUT_V4 { get; } = new Guid(0x199e6c63, 0xb4b9, 0x4af1, 0x93, 0xcd, 0x28, 0x57, 0x3f, 0x2e, 0xcc, 0x59);

        /// <summary>Gets the DNS FLOW ALE AUTH CONNECT CALLOUT V4.</summary>
        public static Guid DNS_FLOW_ALE_AUTH_CONNECT_CALLOUT_V4 { get; } = new Guid(0xe0badd07, 0x5037, 0x4e39, 0xa7, 0x24, 0x83, 0x76, 0xb2, 0xeb, 0x64, 0xfe);

        /// <summary>Gets the DNS FLOW ALE FLOW ESTABLISHED CALLOUT V4.</summary>
        public static Guid DNS_FLOW_ALE_FLOW_ESTABLISHED_CALLOUT_V4 { get; } = new Guid(0xA03FB47F, 0x69FF, 0x48B1, 0xA0, 0x80, 0xA4, 0x26, 0x00, 0xE1, 0xCE, 0x53);

        /// <summary>Gets the DNS FLOW ALE BIND REDIRECT CALLOUT V4.</summary>
        public static Guid DNS_FLOW_ALE_BIND_REDIRECT_CALLOUT_V4 { get; } = new Guid(0xd3c49baf, 0x360B, 0x437E, 0xB7, 0x88, 0xBB, 0x19, 0xFB, 0xBE, 0xDC, 0x4A);

        /// <summary>Gets the DNS FLOW ALE CONNECT REDIRECT CALLOUT V4.</summary>
        public static Guid DNS_FLOW_ALE_CONNECT_REDIRECT_CALLOUT_V4 { get; } = new Guid(0xec5bb1b8, 0x06db, 0x4f6a, 0x86, 0x00, 0x53, 0x46, 0x66, 0x31, 0xcb, 0x50);

        /// <summary>Gets the DNS FLOW DATAGRAM DATA CALLOUT V4.</summary>
        public static Guid DNS_FLOW_DATAGRAM_DATA_CALLOUT_V4 { get; } = new Guid(0x34f9457b, 0x9e5a, 0x4d83, 0x95, 0xb2, 0x68, 0xa4, 0x96, 0x0f, 0x65, 0xd7);

        /// <summary>Gets the DNS FLOW STREAM DATA CALLOUT V4.</summary>
        public static Guid DNS_FLOW_STREAM_DATA_CALLOUT_V4 { get; } = new Guid(0xe8491837, 0x0999, 0x499a, 0xba, 0x95, 0x40, 0x07, 0x9d, 0xd4, 0xfd, 0x96);

        /// <summary>Gets the DNS FLOW CALLOUT V6.</summary>
        public static Guid DNS_FLOW_CALLOUT_V6 { get; } = new Guid(0x243acd7c, 0xd6b5, 0x4c3d, 0xbd, 0x33, 0x75, 0xe5, 0x28, 0xfa, 0x91, 0x15);

        /// <summary>Gets the MPA PACKET ENCAPS FILTER V4.</summary>
        public static Guid MPA_PACKET_ENCAPS_FILTER_V4 { get; } = new Guid("6c666fae-3839-4048-b78e-13900b85579b");

        /// <summary>Gets the MPA PACKET DEENCAPS FILTER V4.</summary>
        public static Guid MPA_PACKET_DEENCAPS_FILTER_V4 { get; } = new Guid(0x2cfc037f, 0xbc9d, 0x4e5a, 0xb6, 0x15, 0x01, 0xd4, 0x18, 0x7c, 0x85, 0x3d);

        /// <summary>Gets the MPA TRANSPORT ENCAPS FILTER V4.</summary>
        public static Guid MPA_TRANSPORT_ENCAPS_FILTER_V4 { get; } = new Guid("6E0BBBF8-2B7A-494A-B828-BA466607E2BD");

        /// <summary>Gets the TS FLOW ALE AUTH CONNECT CALLOUT V4.</summary>
        public static Guid TS_FLOW_ALE_AUTH_CONNECT_CALLOUT_V4 { get; } = new Guid(0xa0e8b8bf, 0x9e60, 0x44b6, 0xaf, 0x1a, 0xac, 0x6c, 0xab, 0xd1, 0x0a, 0x1f);

        /// <summary>Gets the TS FLOW ALE FLOW ESTABLISHED CALLOUT V4.</summary>
        public static Guid TS_FLOW_ALE_FLOW_ESTABLISHED_CALLOUT_V4 { get; } = new Guid(0x94a964d7, 0x1b8f, 0x4be0, 0xb8, 0x3f, 0x9d, 0xc8, 0x87, 0x83, 0x34, 0x53);

        /// <summary>Gets or creates the sublayer.</summary>
        /// <returns>The <see cref="Win32Error"/>.</returns>
        private Vanara.PInvoke.Win32Error GetOrCreateSublayer()
        {
            // Any lookup failure, not only absence, falls through to creating the sublayer.
            var result = Vanara.PInvoke.FwpUClnt.FwpmSubLayerGetByKey0(engineHandle, SUBLAYER_KEY, out var existingSublayer);

            // An existing sublayer is reused as found; its name, description and weight are not
            // updated.
            if (result == Win32Error.ERROR_SUCCESS && existingSublayer.Value.HasValue)
            {
                _logService.LogInfo($"Sublayer {SUBLAYER_KEY} already exists");
                return result;
            }

            _logService.LogInfo($"Can not get sublayer. Error {result}. Create new sublayer");

            // Weight 0 is the lowest sublayer weight in WFP, so this sublayer ranks below every
            // sublayer with a higher weight.
            var sublayer = new FWPM_SUBLAYER0()
            {
                subLayerKey = SUBLAYER_KEY,

                displayData =
                {
                    name = SUBLAYER_NAME,
                    description = SUBLAYER_DESCRIPTION
                },

                weight = 0
            };

            // If the same key was added by someone else after the lookup, the add fails and that
            // error is returned.
            result = Vanara.PInvoke.FwpUClnt.FwpmSubLayerAdd0(engineHandle, in sublayer, SecurityDescriptor);

            return result;
        }

        /// <summary>Gets or creates the provider that owns the provider contexts and filters.</summary>
        /// <returns>The <see cref="Win32Error"/>.</returns>
        private Win32Error GetOrCreateProvider()
        {
            var result = FwpmProviderGetByKey0(engineHandle, PROVIDER_KEY, out var existingProvider);
            if (result == Win32Error.ERROR_SUCCESS && existingProvider.Value.HasValue)
            {
                _logService.LogInfo($"Provider {PROVIDER_KEY} already exists");
                return result;
            }

            _logService.LogInfo($"Can not get provider. Error {result}. Create new provider");
            var provider = new FWPM_PROVIDER0
            {
                providerKey = PROVIDER_KEY,
                displayData =
                {
                    name = PROVIDER_NAME,
                    description = PROVIDER_DESCRIPTION
                }
            };

            return FwpmProviderAdd0(engineHandle, in provider, SecurityDescriptor);
        }

        private Win32Error TsTunnelBypassCallout()
        {
            return GetOrAddCalloutGroup((TS_TUNNEL_BYPASS_CALLOUT_V4, FWPM_LAYER_ALE_AUTH_CONNECT_V4));
        }

        private Win32Error MpaFlowCallout()
        {
            return GetOrAddCalloutGroup((MPA_FLOW_ALE_AUTH_CONNECT_CALLOUT_V4, FWPM_LAYER_ALE_AUTH_CONNECT_V4),
                (MPA_INBOUND_TRANSPORT_CALLOUT_V4, FWPM_LAYER_INBOUND_TRANSPORT_V4),
                (MPA_INBOUND_TRANSPORT_CALLOUT_V4_DISCARD, FWPM_LAYER_INBOUND_TRANSPORT_V4_DISCARD));
        }

        private Win32Error TSFlowCallout()
        {
            return GetOrAddCalloutGroup((TS_FLOW_ALE_AUTH_CONNECT_CALLOUT_V4, FWPM_LAYER_ALE_AUTH_CONNECT_V4),
                (TS_FLOW_ALE_FLOW_ESTABLISHED_CALLOUT_V4, FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4));
        }

        private Win32Error MpaPacketEncapsCallout()
        {
            return GetOrAddCalloutGroup((MPA_TRANSPORT_ENCAPS_CALLOUT_V4, FWPM_LAYER_OUTBOUND_TRANSPORT_V4));
        }

        private Win32Error MpaPacketDeEncapsCallout()
        {
            return GetOrAddCalloutGroup((MPA_PACKET_DE_ENCAPS_CALLOUT_V4, FWPM_LAYER_INBOUND_IPPACKET_V4));
        }

        private Win32Error DnsFlowCallout()
        {
            return GetOrAddCalloutGroup((DNS_FLOW_ALE_CONNECT_REDIRECT_CALLOUT_V4, FWPM_LAYER_ALE_CONNECT_REDIRECT_V4),
                (DNS_FLOW_ALE_FLOW_ESTABLISHED_CALLOUT_V4, FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4),
                (DNS_FLOW_DATAGRAM_DATA_CALLOUT_V4, FWPM_LAYER_DATAGRAM_DATA_V4));
        }

        /// <summary>
        /// Adds each callout (key, layer) the engine does not hold yet, so that filters can name it;
        /// the driver registers the classify functions under the same keys. Stops at the first
        /// failure.
        /// </summary>
        private Win32Error GetOrAddCalloutGroup(params (Guid calloutKey, Guid layerKey)[] callouts)
        {
            foreach (var (calloutKey, layerKey) in callouts)
            {
                var result = FwpmCalloutGetByKey0(engineHandle, calloutKey, out var existingCallout);
                if (result == Win32Error.ERROR_SUCCESS && existingCallout.Value.HasValue)
                {
                    continue;
                }

                var callout = new FWPM_CALLOUT0
                {
                    calloutKey = calloutKey,
                    displayData =
                    {
                        name = $"{PROVIDER_NAME} callout {calloutKey}"
                    },
                    applicableLayer = layerKey
                };
                result = FwpmCalloutAdd0(engineHandle, in callout, SecurityDescriptor, out _);
                if (result != Win32Error.ERROR_SUCCESS)
                {
                    _logService.LogError($"Add callout {calloutKey} failed with error code: {result}");
                    return result;
                }
            }

            return Win32Error.ERROR_SUCCESS;
        }

        /// <summary>Gets or add callouts.</summary>
        /// <returns>The <see cref="Win32Error"/>.</returns>
        private Vanara.PInvoke.Win32Error GetOrAddCallouts()
        {
            // Callouts are registered in this order, and the first failure returns at once.
            // Callouts already added are not removed here.
            var result = TsTunnelBypassCallout();
            if (result != Win32Error.ERROR_SUCCESS)
            {
                return result;
            }

            result = MpaFlowCallout();
            if (result != Win32Error.ERROR_SUCCESS)
            {
                return result;
            }

            result = TSFlowCallout();
            if (result != Win32Error.ERROR_SUCCESS)
            {
                return result;
            }

            result = MpaPacketEncapsCallout();
            if (result != Win32Error.ERROR_SUCCESS)
            {
                return result;
            }

            result = MpaPacketDeEncapsCallout();
            if (result != Win32Error.ERROR_SUCCESS)
            {
                return result;
            }

            // This result is returned as is, so success means all six groups registered.
            result = DnsFlowCallout();

            return result;
        }
    }
}
