/*
 * Column names of the Memory table and its key column. Records are told apart by memory slot
 * location alone.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "Memory".
    /// </summary>
    public static class RAMKeys
    {
        public static readonly string[] FIELDS =
        {
            "Location",
            "Manufacturer",
            "PartNumber",
            "SerialNumber",
            "Type",
            "Capacity",
            "Speed"
        };

        /// <summary>
        /// Location is the only key, so two modules in the same slot count as one record.
        /// </summary>
        public static readonly string[] KEYS =
        {
            "Location"
        };
    }
}
