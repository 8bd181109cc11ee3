/*
 * Column list and key for battery records. When used with CimHelper.AddCimDataTable each record's
 * values follow this FIELDS order, and BatteryDeviceID, the first column, is the only key.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "Battery".
    /// </summary>
    public static class BatteryKeys
    {
        public static readonly string[] FIELDS =
        {
            "BatteryDeviceID",
            "BatteryName",
            "Description",
            "Chemistry",
            "DesignVoltage",
            "DesignCapacity",
            "Location",
            "Manufacturer",
            "ManufacturerDate"
        };

        public static readonly string[] KEYS =
        {
            "BatteryDeviceID"
        };
    }
}
