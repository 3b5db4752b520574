using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RenbeRel.Services
{
    /// <summary>
    /// Health probe of one gateway over UDP: a datagram goes to the gateway's tunnel address on the
    /// policy's probe port, and any reply means the gateway is alive.
    /// </summary>
    public class ProbeService : IDisposable
    {
        private Socket _socket;
        private uint _sequence;

        /// <summary>
        /// Connects a UDP socket to ip:port, so only that address's replies are received and an ICMP
        /// port unreachable from it is reported on the socket.
        /// </summary>
        public void Create(string ip, int port)
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.Connect(IPAddress.Parse(ip), port);
        }

        /// <summary>
        /// Sends a numbered probe every shortMs until a reply arrives or longMs have passed. Returns
        /// true on a reply, false when none came in time, and null when the gateway refused the probe
        /// (nothing listens on the port). Cancelling the token throws OperationCanceledException.
        /// </summary>
        public async Task<bool?> Probe(int longMs, int shortMs, CancellationToken token)
        {
            long deadline = Environment.TickCount64 + longMs;
            byte[] request = new byte[4];
            byte[] reply = new byte[1500];

            while (Environment.TickCount64 < deadline)
            {
                BinaryPrimitives.WriteUInt32BigEndian(request, ++_sequence);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
                wait.CancelAfter((int)Math.Min(shortMs, deadline - Environment.TickCount64));
                try
                {
                    await _socket.SendAsync(request, SocketFlags.None, token);
                    await _socket.ReceiveAsync(reply, SocketFlags.None, wait.Token);
                    return true;
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // no reply within shortMs: send again
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused ||
                                                e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    return null;
                }
            }

            return false;
        }

        /// <summary>
        /// Closing the socket also ends a probe that is waiting for a reply.
        /// </summary>
        public void Dispose()
        {
            _socket?.Dispose();
        }
    }
}
