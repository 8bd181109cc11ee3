/*
 * Column names of the snmpdiscoveryresult table, from the SNMP version through the v1/v2c
 * community and v3 user settings to port, retry and timeout. Only version is a key, so the table
 * holds one record per SNMP version.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "snmpdiscoveryresult".
    /// </summary>
    public static class SnmpDiscoveryResultKeys
    {
        public static readonly string[] FIELDS =
        {
            "version",
            "community",
            "userName",
            "contextName",
            "authType",
            "authPassword",
            "encryptionType",
            "encryptionPassword",
            "port",
            "retry",
            "timeout"
        };

        public static readonly string[] KEYS =
        {
            "version"
        };
    }
}
