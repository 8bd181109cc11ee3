/*
 * Column list and key for discovery-health records. After discoverytype come six access methods
 * (wmi, registryqueries, netbios, snmp, adminshare, ssh) and then a result column for each, in the
 * same order; discoverytype is the only key.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "cimdiscoveryhealth".
    /// </summary>
    public static class PreCheck
    {
        public static readonly string[] FIELDS =
        {
            "discoverytype",
            "wmi",
            "registryqueries",
            "netbios",
            "snmp",
            "adminshare",
            "ssh",
            "wmiresult",
            "registryqueriesresult",
            "netbiosresult",
            "snmpresult",
            "adminshareresult",
            "sshresult"
        };

        public static readonly string[] KEYS =
        {
            "discoverytype"
        };
    }
}
