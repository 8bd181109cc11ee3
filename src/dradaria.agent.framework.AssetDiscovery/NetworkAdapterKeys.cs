/*
 * Table name and column list for network-adapter records. CLASS_NAME holds the table name string,
 * and AdapterID, the first of five columns, is the only key.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "NetworkAdapter".
    /// </summary>
    public static class NetworkAdapterKeys
    {
        public const string CLASS_NAME = "NetworkAdapter";

        public static readonly string[] FIELDS =
        {
            "AdapterID",
            "MACAddress",
            "Description",
            "Manufacturer",
            "PNPDeviceID"
        };

        public static readonly string[] KEYS =
        {
            "AdapterID"
        };
    }
}
