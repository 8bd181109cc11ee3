/*
 * Column list and key for motherboard records. The key is the pair Product and SerialNumber, the
 * second and fourth of the four columns.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "Motherboard".
    /// </summary>
    public static class MotherboardKeys
    {
        public static readonly string[] FIELDS =
        {
            "Manufacturer",
            "Product",
            "Version",
            "SerialNumber"
        };

        public static readonly string[] KEYS =
        {
            "Product",
            "SerialNumber"
        };
    }
}
