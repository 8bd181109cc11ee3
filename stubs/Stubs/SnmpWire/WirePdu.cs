// Shared by the stand-ins for the two SNMP client libraries (SolarWinds.Net.SNMP, Org.Snmp.Snmp_pp):
// an SNMP PDU (RFC 3416) with its variable bindings, as it goes over the wire.
using System.Collections.Generic;

namespace SnmpWire
{
    internal class WireVarBind
    {
        public string Oid;
        public byte Tag = Ber.NULL;
        public byte[] Content = new byte[0];
    }

    internal class WirePdu
    {
        public const byte GET = 0xa0, GETNEXT = 0xa1, RESPONSE = 0xa2, GETBULK = 0xa5, REPORT = 0xa8;

        private static readonly string[] ERRORS =
        {
            "noError", "tooBig", "noSuchName", "badValue", "readOnly", "genErr", "noAccess", "wrongType",
            "wrongLength", "wrongEncoding", "wrongValue", "noCreation", "inconsistentValue", "resourceUnavailable",
            "commitFailed", "undoFailed", "authorizationError", "notWritable", "inconsistentName"
        };

        public byte Type;
        public int RequestId;
        /// <summary>error-status; non-repeaters in a GetBulk request.</summary>
        public int ErrorStatus;
        /// <summary>error-index; max-repetitions in a GetBulk request.</summary>
        public int ErrorIndex;
        public List<WireVarBind> VarBinds = new List<WireVarBind>();

        public static string ErrorName(int status)
        {
            return status >= 0 && status < ERRORS.Length ? ERRORS[status] : "error " + status;
        }

        public byte[] Encode()
        {
            List<byte[]> varBinds = new List<byte[]>();
            foreach (WireVarBind vb in VarBinds)
                varBinds.Add(Ber.Sequence(Ber.SEQUENCE, Ber.Oid(vb.Oid), Ber.Tlv(vb.Tag, vb.Content)));
            return Ber.Sequence(Type, Ber.Integer(RequestId), Ber.Integer(ErrorStatus), Ber.Integer(ErrorIndex),
                Ber.Sequence(Ber.SEQUENCE, varBinds.ToArray()));
        }

        public static WirePdu Decode(byte[] data, BerNode node)
        {
            List<BerNode> parts = Ber.Children(data, node);
            WirePdu pdu = new WirePdu();
            pdu.Type = node.Tag;
            pdu.RequestId = (int)Ber.ToLong(Ber.Content(data, parts[0]));
            pdu.ErrorStatus = (int)Ber.ToLong(Ber.Content(data, parts[1]));
            pdu.ErrorIndex = (int)Ber.ToLong(Ber.Content(data, parts[2]));
            foreach (BerNode vbNode in Ber.Children(data, parts[3]))
            {
                List<BerNode> vb = Ber.Children(data, vbNode);
                pdu.VarBinds.Add(new WireVarBind
                {
                    Oid = Ber.ToOid(Ber.Content(data, vb[0])),
                    Tag = vb[1].Tag,
                    Content = Ber.Content(data, vb[1])
                });
            }
            return pdu;
        }
    }
}
