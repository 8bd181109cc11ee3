using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Tells whether TCP ports of a device accept a connection.
    /// </summary>
    public class NAPortProbe
    {
        private const int TIMEOUT_MS = 2000;

        public bool TCPScan(IPAddress ip, int port)
        {
            // The client is made for the address's own family, so IPv6 targets connect too.
            using (TcpClient client = new TcpClient(ip.AddressFamily))
            {
                try
                {
                    IAsyncResult result = client.BeginConnect(ip, port, null, null);
                    // Waits at most 2 s. On timeout it returns false, and disposing the client
                    // drops the pending attempt.
                    if (!result.AsyncWaitHandle.WaitOne(TIMEOUT_MS))
                        return false;
                    // EndConnect throws SocketException when the port refuses, which gives false.
                    client.EndConnect(result);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Scans each port of the list; the out list holds the ports that answered.
        /// </summary>
        public void TCPScan(IPAddress ip, ArrayList ports, out ArrayList openPorts)
        {
            openPorts = new ArrayList();
            // Every item must be a boxed int, or the cast throws InvalidCastException. Ports are
            // tried one after another, so n silent ports take about n × 2 s.
            foreach (int port in ports)
            {
                if (TCPScan(ip, port))
                    openPorts.Add(port);
            }
        }
    }
}
