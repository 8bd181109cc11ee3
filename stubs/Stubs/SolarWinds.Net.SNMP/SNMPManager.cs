// Stand-in for the SolarWinds.Net.SNMP v3 client library (not available here).
using System;
using System.Collections.Generic;

namespace SolarWinds.Net.SNMP
{
    public enum SNMPAuth { None, MD5, SHA1 }
    public enum SNMPPriv { None, DES, DES56, AES128, AES192, AES256 }
    public enum SNMPQueryType { Get, GetNext, GetBulk }
    public enum SNMPValueType { NULL, OBJECTIDENTIFIER, NoSuchObject, NoSuchInstance }
    public enum SNMPv3SecurityOption { NoAuthNoPriv, AuthNoPriv, AuthPriv }

    public class COID
    {
        public object Value { get; set; }
        public SNMPValueType ValueType { get; set; }
    }

    public class SNMPSessionHandle
    {
        public string Username { get; set; }
        public string ContextName { get; set; }
        public SNMPv3SecurityOption SecurityFlag { get; set; }
        public SNMPAuth AuthType { get; set; }
        public SNMPPriv PrivacyType { get; set; }
        public string AuthPassword { get; set; }
        public string PrivacyPassword { get; set; }
        public string EncryptionPassword { get; set; }
        public object SessionState { get; set; }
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
        public int SourcePort { get; set; }
        public int RequestID { get; set; }
        public int MaxReps { get; set; }
        public SNMPQueryType QueryType { get; set; }
        public List<string> OIDs { get; private set; }
        public SNMPSessionHandle SessionHandle { get; private set; }
    }

    public class SNMPResponse
    {
        public object TimeStamp { get; set; }
        public object SNMPErrorStatus { get; set; }
        public List<COID> OIDs { get; set; }
        public int ErrorNumber { get; set; }
        public string ErrorDescription { get; set; }
    }

    public class SNMPManager : IDisposable
    {
        public SNMPResponse Query(SNMPRequest request)
        {
            throw new NotImplementedException("the SNMP v3 client comes with the SNMP issue");
        }

        public void Dispose()
        {
        }
    }
}
