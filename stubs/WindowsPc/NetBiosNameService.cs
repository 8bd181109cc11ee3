// Part of the Windows PC stand-in: the NetBIOS name service of the PC (UDP 137, RFC 1001/1002), as far as
// a node-status (NBSTAT) request goes. It answers with the PC's names - its computer name, unique, as
// workstation <00> and server <20>, and its workgroup or domain as group <00> - and the MAC of its adapter.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WindowsPc
{
    public static class NetBiosNameService
    {
        private const int PORT = 137;
        private const int NBSTAT = 0x21;
        private const int ACTIVE = 0x0400;
        private const int GROUP = 0x8000;

        /// <summary>
        /// Answers node-status requests on UDP 137 of the address, in the background.
        /// </summary>
        public static void Start(IPAddress address, string name, string workgroup, string mac)
        {
            UdpClient server = new UdpClient(new IPEndPoint(address, PORT));
            byte[] nodeStatus = NodeStatus(name, workgroup, mac);
            Thread thread = new Thread(() => Serve(server, nodeStatus, name, workgroup));
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Serve(UdpClient server, byte[] nodeStatus, string name, string workgroup)
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] request;
                try
                {
                    request = server.Receive(ref from);
                }
                catch (SocketException)
                {
                    // an ICMP error for an earlier answer
                    continue;
                }
                // a query (no QR bit, opcode 0) with one question: a name of 32 encoded bytes, its type and class
                if (request.Length < 12 + 34 + 4 || (request[2] & 0xF8) != 0 || request[12] != 32)
                    continue;
                int type = (request[12 + 34] << 8) | request[12 + 35];
                string asked = DecodeName(request, 13);
                if (type != NBSTAT || (asked != "*" && !string.Equals(asked, name, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(asked, workgroup, StringComparison.OrdinalIgnoreCase)))
                    continue;

                List<byte> answer = new List<byte>();
                // header: the request's id, response + authoritative answer, one answer record
                answer.AddRange(new byte[] { request[0], request[1], 0x84, 0x00, 0, 0, 0, 1, 0, 0, 0, 0 });
                // RR_NAME as asked, NBSTAT, class IN, TTL 0, RDLENGTH
                answer.AddRange(new ArraySegment<byte>(request, 12, 34));
                answer.AddRange(new byte[] { 0, NBSTAT, 0, 1, 0, 0, 0, 0, (byte)(nodeStatus.Length >> 8), (byte)nodeStatus.Length });
                answer.AddRange(nodeStatus);
                try
                {
                    server.Send(answer.ToArray(), answer.Count, from);
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// The RDATA of the answer: NUM_NAMES, the NODE_NAME entries and the statistics, whose first 6 bytes are the MAC.
        /// </summary>
        private static byte[] NodeStatus(string name, string workgroup, string mac)
        {
            List<byte> data = new List<byte>();
            data.Add(3);
            AddName(data, name, 0x00, ACTIVE);
            AddName(data, name, 0x20, ACTIVE);
            AddName(data, workgroup, 0x00, GROUP | ACTIVE);
            string hex = mac.Replace(":", "").Replace("-", "");
            byte[] statistics = new byte[46];
            for (int i = 0; i < 6; i++)
                statistics[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            data.AddRange(statistics);
            return data.ToArray();
        }

        private static void AddName(List<byte> data, string name, byte suffix, int flags)
        {
            data.AddRange(Encoding.ASCII.GetBytes(name.ToUpperInvariant().PadRight(15).Substring(0, 15)));
            data.Add(suffix);
            data.Add((byte)(flags >> 8));
            data.Add((byte)flags);
        }

        /// <summary>
        /// The name of a first-level encoded NetBIOS name (RFC 1001 14.1), without its padding and suffix.
        /// </summary>
        private static string DecodeName(byte[] packet, int offset)
        {
            StringBuilder name = new StringBuilder();
            for (int i = 0; i < 15; i++)
                name.Append((char)(((packet[offset + 2 * i] - 'A') << 4) | (packet[offset + 2 * i + 1] - 'A')));
            return name.ToString().TrimEnd(' ', '\0');
        }
    }
}
