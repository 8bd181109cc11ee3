/*
 * Column list and key for media-access-device records. UniqueID, the first of six columns, is the
 * only key, and values follow this FIELDS order when laid out by CimHelper.AddCimDataTable.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "MediaAccessDevice".
    /// </summary>
    public static class MediaAccessDeviceKeys
    {
        public static readonly string[] FIELDS =
        {
            "UniqueID",
            "Capabilities",
            "Capacity",
            "MediaType",
            "Model",
            "SerialNumber"
        };

        public static readonly string[] KEYS =
        {
            "UniqueID"
        };
    }
}
