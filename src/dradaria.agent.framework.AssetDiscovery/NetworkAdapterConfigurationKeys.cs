/*
 * Table name and column list for network-adapter configuration records. CLASS_NAME holds the table
 * name string, and the key is the pair MACAddress and IPAddresses, the first two of eight columns,
 * laid out in this order when built through CimHelper.AddCimDataTable.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "NetworkAdapterConfiguration".
    /// </summary>
    public static class NetworkAdapterConfigurationKeys
    {
        public const string CLASS_NAME = "NetworkAdapterConfiguration";

        public static readonly string[] FIELDS =
        {
            "MACAddress",
            "IPAddresses",
            "Description",
            "HostName",
            "Gateway",
            "DHCPServer",
            "DNSServer",
            "AdapterType"
        };

        public static readonly string[] KEYS =
        {
            "MACAddress",
            "IPAddresses"
        };
    }
}
