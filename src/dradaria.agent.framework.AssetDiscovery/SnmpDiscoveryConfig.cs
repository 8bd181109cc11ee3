namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// One SNMP profile of a discovery job: "1", "2" (v1/v2c community) or "3" (v3 user).
    /// </summary>
    public class SnmpDiscoveryConfig
    {
        public string Version { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public SNMPV3Properties snmpV3Properties { get; set; }
        public SnmpProperties snmpV1V2Properties { get; set; }
    }
}
