namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "webservice".
    /// </summary>
    public static class WebService
    {
        public static readonly string[] FIELDS =
        {
            "name",
            "description"
        };

        public static readonly string[] KEYS =
        {
            "name"
        };
    }
}
