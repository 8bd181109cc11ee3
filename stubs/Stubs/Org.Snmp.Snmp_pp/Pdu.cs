// Stand-in for the Org.Snmp.Snmp_pp (SNMP++) v1/v2c client library (not available here):
// the PDU, its variable bindings and their values.
using System.Collections.Generic;
using SnmpWire;

namespace Org.Snmp.Snmp_pp
{
    public enum PduType { Get = WirePdu.GET, GetNext = WirePdu.GETNEXT, Response = WirePdu.RESPONSE, GetBulk = WirePdu.GETBULK }

    /// <summary>
    /// The SMI syntax codes a value reports: its BER tag.
    /// </summary>
    public static class SnmpConstants
    {
        public const int SMI_NOSUCHOBJECT = Ber.NOSUCHOBJECT;
        public const int SMI_NOSUCHINSTANCE = Ber.NOSUCHINSTANCE;
    }

    public class Oid
    {
        private readonly string m_oid;

        public Oid(string oid)
        {
            m_oid = oid.Trim('.');
        }

        public override string ToString()
        {
            return m_oid;
        }
    }

    /// <summary>
    /// A value of a variable binding: its SMI syntax and its content.
    /// </summary>
    public class SnmpSyntax
    {
        internal SnmpSyntax(byte tag, byte[] content)
        {
            SmiSyntax = tag;
            Bytes = content;
        }

        public int SmiSyntax { get; private set; }

        /// <summary>The content octets as received (e.g. a PhysAddress).</summary>
        public byte[] Bytes { get; private set; }

        public override string ToString()
        {
            return Ber.Format((byte)SmiSyntax, Bytes);
        }
    }

    public class Vb
    {
        public Vb(Oid oid)
        {
            Oid = oid;
            Value = new SnmpSyntax(Ber.NULL, new byte[0]);
        }

        public Oid Oid { get; private set; }
        public SnmpSyntax Value { get; internal set; }
    }

    public class Pdu
    {
        public Pdu(PduType type, Oid oid)
        {
            Type = type;
            Vbs = new[] { new Vb(oid) };
            MaxRepetitions = 10;
        }

        internal Pdu(PduType type, IList<WireVarBind> varBinds)
        {
            Type = type;
            Vbs = new Vb[varBinds.Count];
            for (int i = 0; i < varBinds.Count; i++)
                Vbs[i] = new Vb(new Oid(varBinds[i].Oid)) { Value = new SnmpSyntax(varBinds[i].Tag, varBinds[i].Content) };
        }

        public PduType Type { get; private set; }
        public Vb[] Vbs { get; private set; }

        /// <summary>How many successors of each OID a GetBulk asks for.</summary>
        public int MaxRepetitions { get; set; }
    }
}
