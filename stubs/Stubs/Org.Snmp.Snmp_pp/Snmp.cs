// Stand-in for the Org.Snmp.Snmp_pp (SNMP++) v1/v2c client library (not available here):
// the session that sends a PDU to a target with a community over UDP (RFC 1157, RFC 1901).
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SnmpWire;

namespace Org.Snmp.Snmp_pp
{
    public enum SnmpVersion { Ver1 = 0, Ver2 = 1 }

    public class UdpAddress
    {
        public UdpAddress(string address, int port)
        {
            EndPoint = new IPEndPoint(IPAddress.Parse(address), port);
        }

        internal IPEndPoint EndPoint { get; private set; }
    }

    public class CTarget
    {
        /// <param name="writeCommunity">Unused: this client only reads.</param>
        /// <param name="timeout">How long to wait for each answer, in milliseconds.</param>
        public CTarget(UdpAddress address, SnmpVersion version, string readCommunity, string writeCommunity, int retries, int timeout)
        {
            Address = address;
            Version = version;
            ReadCommunity = readCommunity ?? string.Empty;
            Retries = retries;
            Timeout = timeout;
        }

        internal UdpAddress Address { get; private set; }
        internal SnmpVersion Version { get; private set; }
        internal string ReadCommunity { get; private set; }
        internal int Retries { get; private set; }
        internal int Timeout { get; private set; }
    }

    public class Snmp : IDisposable
    {
        private static int s_requestId = new Random().Next(1, int.MaxValue / 2);
        private readonly UdpChannel m_channel;

        public Snmp(bool bindIPv6)
        {
            m_channel = new UdpChannel(bindIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
        }

        /// <summary>
        /// Sends the PDU (a read, so with the read community) and returns the agent's response.
        /// </summary>
        /// <exception cref="SnmpException">No answer within the target's timeout and retries, or an error-status.</exception>
        public Pdu Invoke(Pdu pdu, CTarget target)
        {
            if (pdu.Type == PduType.GetBulk && target.Version == SnmpVersion.Ver1)
                throw new ArgumentException("SNMPv1 has no GetBulk");
            WirePdu request = new WirePdu { Type = (byte)pdu.Type, RequestId = Interlocked.Increment(ref s_requestId) };
            if (pdu.Type == PduType.GetBulk)
                request.ErrorIndex = pdu.MaxRepetitions;
            foreach (Vb vb in pdu.Vbs)
                request.VarBinds.Add(new WireVarBind { Oid = vb.Oid.ToString() });
            byte[] message = Ber.Sequence(Ber.SEQUENCE, Ber.Integer((int)target.Version),
                Ber.Octets(Encoding.ASCII.GetBytes(target.ReadCommunity)), request.Encode());

            WirePdu response = null;
            byte[] answer = m_channel.Exchange(target.Address.EndPoint, message, target.Timeout, target.Retries, data =>
            {
                BerNode top = Ber.Read(data);
                var parts = Ber.Children(data, top);
                if (Ber.ToLong(Ber.Content(data, parts[0])) != (int)target.Version)
                    return false;
                response = WirePdu.Decode(data, parts[2]);
                return response.Type == WirePdu.RESPONSE && response.RequestId == request.RequestId;
            });
            if (answer == null)
                throw new SnmpException(SnmpError.Timeout, 0, string.Format("No answer from {0}", target.Address.EndPoint));
            if (response.ErrorStatus != 0)
                throw new SnmpException((SnmpError)response.ErrorStatus, response.ErrorIndex, WirePdu.ErrorName(response.ErrorStatus));
            return new Pdu(PduType.Response, response.VarBinds);
        }

        public void Dispose()
        {
            m_channel.Dispose();
        }
    }
}
