// Shared by the stand-ins for the two SNMP client libraries (SolarWinds.Net.SNMP, Org.Snmp.Snmp_pp):
// the BER encoding of SNMP messages (X.690 subset of RFC 3416 / RFC 3412), written from the RFCs.
using System;
using System.Collections.Generic;
using System.Text;

namespace SnmpWire
{
    /// <summary>
    /// One BER element: its tag and where its content lies in the message.
    /// </summary>
    internal struct BerNode
    {
        public byte Tag;
        public int Start;
        public int Length;
    }

    internal static class Ber
    {
        public const byte INTEGER = 0x02, OCTETSTRING = 0x04, NULL = 0x05, OID = 0x06, SEQUENCE = 0x30;
        public const byte IPADDRESS = 0x40, COUNTER32 = 0x41, GAUGE32 = 0x42, TIMETICKS = 0x43, OPAQUE = 0x44, COUNTER64 = 0x46;
        public const byte NOSUCHOBJECT = 0x80, NOSUCHINSTANCE = 0x81, ENDOFMIBVIEW = 0x82;

        public static byte[] Tlv(byte tag, byte[] content)
        {
            List<byte> result = new List<byte>(content.Length + 6);
            result.Add(tag);
            if (content.Length < 0x80)
            {
                result.Add((byte)content.Length);
            }
            else
            {
                List<byte> length = new List<byte>();
                for (int n = content.Length; n > 0; n >>= 8)
                    length.Insert(0, (byte)n);
                result.Add((byte)(0x80 | length.Count));
                result.AddRange(length);
            }
            result.AddRange(content);
            return result.ToArray();
        }

        public static byte[] Sequence(byte tag, params byte[][] parts)
        {
            List<byte> content = new List<byte>();
            foreach (byte[] part in parts)
                content.AddRange(part);
            return Tlv(tag, content.ToArray());
        }

        public static byte[] Integer(long value)
        {
            List<byte> content = new List<byte>();
            do
            {
                content.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!((value == 0 && content[0] < 0x80) || (value == -1 && content[0] >= 0x80)));
            return Tlv(INTEGER, content.ToArray());
        }

        public static byte[] Octets(byte[] value)
        {
            return Tlv(OCTETSTRING, value ?? new byte[0]);
        }

        public static byte[] Oid(string oid)
        {
            string[] arcs = oid.Trim('.').Split('.');
            List<byte> content = new List<byte>();
            uint[] values = new uint[arcs.Length];
            for (int i = 0; i < arcs.Length; i++)
                values[i] = uint.Parse(arcs[i]);
            if (values.Length < 2)
                throw new FormatException("An OID has at least two arcs: " + oid);
            AddArc(content, values[0] * 40 + values[1]);
            for (int i = 2; i < values.Length; i++)
                AddArc(content, values[i]);
            return Tlv(OID, content.ToArray());
        }

        private static void AddArc(List<byte> content, uint arc)
        {
            int at = content.Count;
            content.Add((byte)(arc & 0x7f));
            for (arc >>= 7; arc > 0; arc >>= 7)
                content.Insert(at, (byte)(0x80 | (arc & 0x7f)));
        }

        /// <summary>
        /// Reads the element at pos and moves pos past it.
        /// </summary>
        public static BerNode Read(byte[] data, ref int pos)
        {
            BerNode node = new BerNode();
            // Each tag is read as a single byte. The X.690 high-tag-number form, where the low
            // five bits are all ones and more tag bytes follow, is not handled, so its next byte
            // would be taken as the length.
            node.Tag = data[pos++];
            int length = data[pos++];
            if (length >= 0x80)
            {
                int count = length & 0x7f;
                // Full BER under X.690 allows the indefinite length (count 0) and length fields of
                // any size. Here both are refused with a FormatException, so only definite lengths
                // of up to four octets are read.
                if (count == 0 || count > 4)
                    throw new FormatException("Unsupported BER length");
                length = 0;
                for (int i = 0; i < count; i++)
                    length = (length << 8) | data[pos++];
            }
            if (length < 0 || pos + length > data.Length)
                throw new FormatException("BER element runs past the message");
            node.Start = pos;
            node.Length = length;
            pos += length;
            return node;
        }

        public static BerNode Read(byte[] data)
        {
            int pos = 0;
            return Read(data, ref pos);
        }

        public static List<BerNode> Children(byte[] data, BerNode parent)
        {
            List<BerNode> children = new List<BerNode>();
            int pos = parent.Start;
            while (pos < parent.Start + parent.Length)
                children.Add(Read(data, ref pos));
            return children;
        }

        public static byte[] Content(byte[] data, BerNode node)
        {
            byte[] content = new byte[node.Length];
            Buffer.BlockCopy(data, node.Start, content, 0, node.Length);
            return content;
        }

        public static long ToLong(byte[] content)
        {
            long value = content.Length > 0 && content[0] >= 0x80 ? -1 : 0;
            foreach (byte b in content)
                value = (value << 8) | b;
            return value;
        }

        public static ulong ToULong(byte[] content)
        {
            ulong value = 0;
            foreach (byte b in content)
                value = (value << 8) | b;
            return value;
        }

        public static string ToOid(byte[] content)
        {
            List<string> arcs = new List<string>();
            ulong arc = 0;
            foreach (byte b in content)
            {
                arc = (arc << 7) | (uint)(b & 0x7f);
                if ((b & 0x80) != 0)
                    continue;
                if (arcs.Count == 0)
                {
                    ulong first = Math.Min(arc / 40, 2);
                    arcs.Add(first.ToString());
                    arcs.Add((arc - first * 40).ToString());
                }
                else
                {
                    arcs.Add(arc.ToString());
                }
                arc = 0;
            }
            return string.Join(".", arcs.ToArray());
        }

        /// <summary>
        /// The value as the libraries show it: numbers in decimal, OIDs and addresses dotted,
        /// octet strings as text when printable, else as hex bytes.
        /// </summary>
        public static string Format(byte tag, byte[] content)
        {
            switch (tag)
            {
                case INTEGER:
                    return ToLong(content).ToString();
                case COUNTER32:
                case GAUGE32:
                case TIMETICKS:
                case COUNTER64:
                    return ToULong(content).ToString();
                case IPADDRESS:
                    return string.Join(".", Array.ConvertAll(content, b => b.ToString()));
                case OID:
                    return ToOid(content);
                case OCTETSTRING:
                case OPAQUE:
                    return Text(content);
                case NOSUCHOBJECT:
                    return "noSuchObject";
                case NOSUCHINSTANCE:
                    return "noSuchInstance";
                case ENDOFMIBVIEW:
                    return "endOfMibView";
                default:
                    return string.Empty;
            }
        }

        private static string Text(byte[] content)
        {
            int length = content.Length;
            while (length > 0 && content[length - 1] == 0)
                length--;
            for (int i = 0; i < length; i++)
            {
                if (content[i] < 0x20 && content[i] != '\t' && content[i] != '\r' && content[i] != '\n')
                    return BitConverter.ToString(content).Replace('-', ' ');
            }
            return Encoding.UTF8.GetString(content, 0, length);
        }
    }
}
