// Stand-in for the Org.Snmp.Snmp_pp (SNMP++) v1/v2c client library (not available here).
using System;

namespace Org.Snmp.Snmp_pp
{
    public enum PduType { Get, GetNext, GetBulk }
    public enum SnmpError { NoSuchName }
    public enum SnmpVersion { Ver1, Ver2 }

    public static class SnmpConstants
    {
        public const int SMI_NOSUCHOBJECT = 0x80;
        public const int SMI_NOSUCHINSTANCE = 0x81;
    }

    public class SnmpException : Exception
    {
        public SnmpException(SnmpError error, int index, string message) : base(message)
        {
        }
    }

    public class UdpAddress
    {
        public UdpAddress(string address, int port)
        {
        }
    }

    public class CTarget
    {
        public CTarget(UdpAddress address, SnmpVersion version, string readCommunity, string writeCommunity, int retries, int timeout)
        {
        }
    }

    public class Oid
    {
        public Oid(string oid)
        {
        }
    }

    public class SnmpSyntax
    {
        public int SmiSyntax { get; set; }
    }

    public class Vb
    {
        public Vb(Oid oid)
        {
        }

        public SnmpSyntax Value { get; set; }
    }

    public class Pdu
    {
        public Pdu(PduType type, Oid oid)
        {
        }

        public Vb[] Vbs { get; set; }
    }

    public class Snmp : IDisposable
    {
        public Snmp(bool flag)
        {
        }

        public Pdu Invoke(Pdu pdu, CTarget target)
        {
            throw new NotImplementedException("the SNMP v1/v2c client comes with the SNMP issue");
        }

        public void Dispose()
        {
        }
    }
}
