namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "ServerFeature".
    /// </summary>
    public static class ServerFeaturesKeys
    {
        public static readonly string[] FIELDS =
        {
            "ID",
            "ParentID",
            "Name"
        };

        public static readonly string[] KEYS =
        {
            "ID"
        };
    }
}
