namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// The SNMP settings a scanner uses for one device: version, v1/v2c community or v3 profile.
    /// </summary>
    public class SnmpProperties
    {
        private readonly SNMPV3Properties m_v3 = new SNMPV3Properties();

        public SNMPV3Properties v3 { get { return m_v3; } }
        public string SNMPVersion { get; set; }
        public string SNMPCommunity { get; set; }
        public int SNMPPort { get; set; }
        public int SNMPRetry { get; set; }
        public int SNMPTimeout { get; set; }
        public bool validProperties { get; set; }
    }
}
