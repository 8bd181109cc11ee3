// Stand-in for the SolarWinds.Net.SNMP v3 client library (not available here):
// a request, the session (user, security level, keys) it runs in, and the answer.
using System;
using System.Collections.Generic;
using SnmpWire;

namespace SolarWinds.Net.SNMP
{
    public enum SNMPAuth { None, MD5, SHA1 }
    public enum SNMPPriv { None, DES, AES128, AES192, AES256 }
    public enum SNMPQueryType { Get = WirePdu.GET, GetNext = WirePdu.GETNEXT, GetBulk = WirePdu.GETBULK }
    public enum SNMPv3SecurityOption { NoAuthNoPriv, AuthNoPriv, AuthPriv }

    /// <summary>
    /// The syntax of a value: its BER tag.
    /// </summary>
    public enum SNMPValueType
    {
        NULL = Ber.NULL, OBJECTIDENTIFIER = Ber.OID,
        NoSuchObject = Ber.NOSUCHOBJECT, NoSuchInstance = Ber.NOSUCHINSTANCE, EndOfMibView = Ber.ENDOFMIBVIEW
    }

    /// <summary>
    /// One variable binding of an answer.
    /// </summary>
    public class COID
    {
        internal COID(WireVarBind vb)
        {
            OID = vb.Oid;
            ValueType = (SNMPValueType)vb.Tag;
            Bytes = vb.Content;
            Value = Ber.Format(vb.Tag, vb.Content);
        }

        public string OID { get; private set; }

        /// <summary>The value as text: numbers in decimal, OIDs and addresses dotted, printable strings as is.</summary>
        public object Value { get; private set; }

        /// <summary>The content octets as received (e.g. a PhysAddress).</summary>
        public byte[] Bytes { get; private set; }

        public SNMPValueType ValueType { get; private set; }
    }

    public class SNMPSessionHandle
    {
        public string Username { get; set; }
        public string ContextName { get; set; }
        public SNMPv3SecurityOption SecurityFlag { get; set; }
        public SNMPAuth AuthType { get; set; }
        public SNMPPriv PrivacyType { get; set; }
        public string AuthPassword { get; set; }
        public string EncryptionPassword { get; set; }

        /// <summary>What the session learnt of the agent: its engine, boots and time, and the keys localised to it.</summary>
        public object SessionState { get; internal set; }
    }

    public class SNMPRequest
    {
        public SNMPRequest()
        {
            OIDs = new List<string>();
            SessionHandle = new SNMPSessionHandle();
        }

        public string IPAddress { get; set; }
        public TimeSpan Timeout { get; set; }
        public int Retries { get; set; }
        public int SNMPVersion { get; set; }
        public int TargetPort { get; set; }
        public int SourcePort { get; internal set; }
        public int RequestID { get; internal set; }
        public int MaxReps { get; set; }
        public SNMPQueryType QueryType { get; set; }
        public List<string> OIDs { get; private set; }
        public SNMPSessionHandle SessionHandle { get; private set; }
    }

    public class SNMPResponse
    {
        internal SNMPResponse()
        {
            TimeStamp = DateTime.Now;
            OIDs = new List<COID>();
            SNMPErrorStatus = WirePdu.ErrorName(0);
            ErrorDescription = string.Empty;
        }

        public object TimeStamp { get; internal set; }

        /// <summary>The error-status name the agent answered with, or what went wrong before.</summary>
        public object SNMPErrorStatus { get; internal set; }

        public List<COID> OIDs { get; private set; }

        /// <summary>0, the agent's error-status, or a negative SNMPManager error (no answer, a report, a bad answer).</summary>
        public int ErrorNumber { get; internal set; }

        public string ErrorDescription { get; internal set; }
    }
}
