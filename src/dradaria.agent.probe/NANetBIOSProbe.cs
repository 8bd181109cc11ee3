using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Finds a device by a NetBIOS node-status (NBSTAT, RFC 1002 4.2.17/4.2.18) request to its UDP port 137:
    /// its unique name, its group (workgroup or domain) name and the MAC of the adapter that answered.
    /// </summary>
    public class NANetBIOSProbe
    {
        public enum NBT_ATTRIBUTES { MAC, Name, Domain }

        private const int NBT_PORT = 137;
        private const int TIMEOUT_MS = 1000;
        private const ushort NBSTAT = 0x21;
        private const ushort GROUP_NAME = 0x8000;
        private const byte WORKSTATION = 0x00;
        private const byte SERVER = 0x20;

        public bool AssetScan(IPAddress ip, ref Dictionary<NBT_ATTRIBUTES, string> results)
        {
            byte[] answer = NodeStatus(ip);
            if (answer == null)
                return false;

            string name = null;
            string domain = null;
            string mac = null;
            if (!ParseNodeStatus(answer, ref name, ref domain, ref mac))
                return false;

            if (results == null)
                results = new Dictionary<NBT_ATTRIBUTES, string>();
            if (name != null)
                results[NBT_ATTRIBUTES.Name] = name;
            if (domain != null)
                results[NBT_ATTRIBUTES.Domain] = domain;
            results[NBT_ATTRIBUTES.MAC] = mac;
            return true;
        }

        public bool PrecheckScan(IPAddress ip, out string errorMessage)
        {
            if (NodeStatus(ip) == null)
            {
                errorMessage = "NetBios port " + NBT_PORT + " not accessible; ";
                return false;
            }
            errorMessage = "NetBios port " + NBT_PORT + " accessible; ";
            return true;
        }

        /// <summary>
        /// Sends the node-status request for the name "*" and returns the answer, or null when none came in time.
        /// </summary>
        private static byte[] NodeStatus(IPAddress ip)
        {
            ushort transactionId = (ushort)new Random().Next(1, 0xFFFF);
            List<byte> request = new List<byte>();
            // NAME_TRN_ID, a query (opcode 0, no flags), QDCOUNT 1
            request.AddRange(new byte[] { (byte)(transactionId >> 8), (byte)transactionId, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            // QUESTION_NAME "*" (the root label and its end), QUESTION_TYPE NBSTAT, QUESTION_CLASS IN
            request.AddRange(EncodeName("*"));
            request.AddRange(new byte[] { 0x00, 0x00, (byte)NBSTAT, 0x00, 0x01 });

            using (UdpClient client = new UdpClient(ip.AddressFamily))
            {
                client.Client.ReceiveTimeout = TIMEOUT_MS;
                try
                {
                    client.Connect(ip, NBT_PORT);
                    client.Send(request.ToArray(), request.Count);
                    DateTime deadline = DateTime.Now.AddMilliseconds(TIMEOUT_MS);
                    while (DateTime.Now < deadline)
                    {
                        IPEndPoint from = null;
                        byte[] answer = client.Receive(ref from);
                        // a response (QR bit) to this request
                        if (answer.Length >= 12 && answer[0] == (byte)(transactionId >> 8) && answer[1] == (byte)transactionId && (answer[2] & 0x80) != 0)
                            return answer;
                    }
                }
                catch (SocketException)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// The first-level encoding of a NetBIOS name (RFC 1001 14.1): padded to 16 bytes, each half byte as a letter from 'A'.
        /// </summary>
        private static byte[] EncodeName(string name)
        {
            byte[] padded = new byte[16];
            byte[] raw = Encoding.ASCII.GetBytes(name);
            Array.Copy(raw, padded, raw.Length);
            byte[] encoded = new byte[33];
            encoded[0] = 32;
            for (int i = 0; i < 16; i++)
            {
                encoded[1 + 2 * i] = (byte)('A' + (padded[i] >> 4));
                encoded[2 + 2 * i] = (byte)('A' + (padded[i] & 0x0F));
            }
            return encoded;
        }

        /// <summary>
        /// Reads the NODE_NAME_ARRAY and the unit id of a node-status answer: the unique workstation (or else server) name,
        /// the group name of suffix 00 and the MAC as "AA:BB:CC:DD:EE:FF".
        /// </summary>
        private static bool ParseNodeStatus(byte[] answer, ref string name, ref string domain, ref string mac)
        {
            int answers = (answer[6] << 8) | answer[7];
            if (answers < 1)
                return false;
            // the RR_NAME: labels up to the empty one, or a pointer
            int pos = 12;
            while (pos < answer.Length && answer[pos] != 0 && (answer[pos] & 0xC0) != 0xC0)
                pos += answer[pos] + 1;
            pos += pos < answer.Length && answer[pos] != 0 ? 2 : 1;
            // RR_TYPE, RR_CLASS, TTL, RDLENGTH
            if (pos + 11 > answer.Length || ((answer[pos] << 8) | answer[pos + 1]) != NBSTAT)
                return false;
            pos += 10;

            int count = answer[pos++];
            if (pos + count * 18 + 6 > answer.Length)
                return false;
            string server = null;
            for (int i = 0; i < count; i++, pos += 18)
            {
                string entry = Encoding.ASCII.GetString(answer, pos, 15).TrimEnd(' ', '\0');
                byte suffix = answer[pos + 15];
                bool group = (((answer[pos + 16] << 8) | answer[pos + 17]) & GROUP_NAME) != 0;
                if (group)
                {
                    if (suffix == WORKSTATION && domain == null)
                        domain = entry;
                }
                else if (suffix == WORKSTATION && name == null)
                    name = entry;
                else if (suffix == SERVER && server == null)
                    server = entry;
            }
            if (name == null)
                name = server;

            mac = string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                answer[pos], answer[pos + 1], answer[pos + 2], answer[pos + 3], answer[pos + 4], answer[pos + 5]);
            return true;
        }
    }
}
