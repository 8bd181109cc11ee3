namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "teamviewer".
    /// </summary>
    public static class TeamViewerKeys
    {
        public static readonly string[] FIELDS =
        {
            "id",
            "version"
        };

        public static readonly string[] KEYS =
        {
            "id"
        };
    }
}
