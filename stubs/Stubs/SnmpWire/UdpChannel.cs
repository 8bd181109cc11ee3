// Shared by the stand-ins for the two SNMP client libraries (SolarWinds.Net.SNMP, Org.Snmp.Snmp_pp):
// one UDP socket that sends a request and waits for its answer, with timeout and retries.
using System;
using System.Net;
using System.Net.Sockets;

namespace SnmpWire
{
    internal sealed class UdpChannel : IDisposable
    {
        private readonly AddressFamily m_family;
        private Socket m_socket;

        public UdpChannel(AddressFamily family)
        {
            m_family = family;
        }

        public int LocalPort
        {
            get { return m_socket == null || m_socket.LocalEndPoint == null ? 0 : ((IPEndPoint)m_socket.LocalEndPoint).Port; }
        }

        /// <summary>
        /// Sends the request (once more per retry after each timeout) and returns the first datagram
        /// from the target that accept takes, or null when none came.
        /// </summary>
        public byte[] Exchange(IPEndPoint target, byte[] request, int timeoutMs, int retries, Func<byte[], bool> accept)
        {
            if (m_socket == null)
                m_socket = new Socket(m_family, SocketType.Dgram, ProtocolType.Udp);
            if (target.AddressFamily != m_family && m_family == AddressFamily.InterNetworkV6)
                target = new IPEndPoint(target.Address.MapToIPv6(), target.Port);
            byte[] buffer = new byte[65536];
            for (int attempt = 0; attempt <= Math.Max(retries, 0); attempt++)
            {
                m_socket.SendTo(request, target);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(timeoutMs, 1));
                while (true)
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || !m_socket.Poll(left * 1000, SelectMode.SelectRead))
                        break;
                    EndPoint from = new IPEndPoint(m_family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    int received;
                    try
                    {
                        received = m_socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    if (!from.Equals(target))
                        continue;
                    byte[] answer = new byte[received];
                    Buffer.BlockCopy(buffer, 0, answer, 0, received);
                    try
                    {
                        if (accept(answer))
                            return answer;
                    }
                    catch (Exception)
                    {
                        // not a message of ours: keep waiting
                    }
                }
            }
            return null;
        }

        public void Dispose()
        {
            if (m_socket != null)
                m_socket.Close();
            m_socket = null;
        }
    }
}
