namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "Cucmdiscovery".
    /// </summary>
    public static class CUCMKeys
    {
        public static readonly string[] FIELDS =
        {
            "ccmName",
            "ccmVersion",
            "Index"
        };

        public static readonly string[] KEYS =
        {
            "Index"
        };
    }
}
