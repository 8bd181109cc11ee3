namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "MIBOID".
    /// </summary>
    public static class MIBKeys
    {
        public static readonly string[] FIELDS =
        {
            "MIBOID",
            "Index",
            "Value"
        };

        public static readonly string[] KEYS =
        {
            "MIBOID",
            "Index"
        };
    }
}
