namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// An SNMP v3 profile: user, context, auth and privacy types and passwords, port, retries, timeout (ms).
    /// </summary>
    public class SNMPV3Properties
    {
        public string snmpV3UserName { get; set; }
        public string snmpContextName { get; set; }
        public string snmpV3AuthType { get; set; }
        public string snmpV3AuthPassword { get; set; }
        public string snmpV3EncryptionType { get; set; }
        public string snmpV3EncryptionPassword { get; set; }
        public int snmpV3Port { get; set; }
        public int snmpV3Retry { get; set; }
        public int snmpV3Timeout { get; set; }
    }
}
