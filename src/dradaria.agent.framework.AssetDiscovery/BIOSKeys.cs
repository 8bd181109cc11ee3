/*
 * Column list and key for BIOS records. Through CimHelper.AddCimDataTable each record gets its
 * values in this FIELDS order, and SerialNumber alone is named as key.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "BIOS".
    /// </summary>
    public static class BIOSKeys
    {
        public static readonly string[] FIELDS =
        {
            "Manufacturer",
            "SerialNumber",
            "SMBIOSBIOSVersion",
            "SMBIOSVersion",
            "ReleaseDate",
            "CurrentLanguage"
        };

        public static readonly string[] KEYS =
        {
            "SerialNumber"
        };
    }
}
