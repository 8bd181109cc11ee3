/*
 * Column list and key for controller-battery records. KEYS repeats FIELDS exactly, so both index
 * columns together form the key and the record carries no other values.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "dellcontrollerbattery".
    /// </summary>
    public static class DellRaidControllerBattery
    {
        public static readonly string[] FIELDS =
        {
            "batteryindex",
            "controllerindex"
        };

        public static readonly string[] KEYS =
        {
            "batteryindex",
            "controllerindex"
        };
    }
}
