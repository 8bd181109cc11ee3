namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "application_pool".
    /// </summary>
    public static class ApplicationPool
    {
        public static readonly string[] FIELDS =
        {
            "name",
            "poolstate"
        };

        public static readonly string[] KEYS =
        {
            "name"
        };
    }
}
