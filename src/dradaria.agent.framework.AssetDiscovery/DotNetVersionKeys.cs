namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "DotNetVersion".
    /// </summary>
    public static class DotNetVersionKeys
    {
        public static readonly string[] FIELDS =
        {
            "DotNetVersionValue"
        };

        public static readonly string[] KEYS =
        {
            "DotNetVersionValue"
        };
    }
}
