/*
 * Column list and key for logical-device records. VolumeName is the only key, and records built
 * through CimHelper.AddCimDataTable hold their six values in this order.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "LogicalDevice".
    /// </summary>
    public static class LogicalDeviceKeys
    {
        public static readonly string[] FIELDS =
        {
            "VolumeName",
            "UniqueID",
            "MaxCapacity",
            "ProviderName",
            "DriveType",
            "StorageSNMPIndex"
        };

        public static readonly string[] KEYS =
        {
            "VolumeName"
        };
    }
}
