namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "PageFile".
    /// </summary>
    public static class PageFileKeys
    {
        public static readonly string[] FIELDS =
        {
            "FileName",
            "FileSize"
        };

        public static readonly string[] KEYS =
        {
            "FileName"
        };
    }
}
