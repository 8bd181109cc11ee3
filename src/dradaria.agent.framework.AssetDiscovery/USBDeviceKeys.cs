namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "USBDevice".
    /// </summary>
    public static class USBDeviceKeys
    {
        public static readonly string[] FIELDS =
        {
            "Caption",
            "Manufacturer",
            "Status"
        };

        public static readonly string[] KEYS =
        {
            "Caption"
        };
    }
}
