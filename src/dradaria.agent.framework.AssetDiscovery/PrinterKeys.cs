namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "Printer".
    /// </summary>
    public static class PrinterKeys
    {
        public static readonly string[] FIELDS =
        {
            "Name",
            "Path",
            "Port",
            "SystemDefault"
        };

        public static readonly string[] KEYS =
        {
            "Path"
        };
    }
}
