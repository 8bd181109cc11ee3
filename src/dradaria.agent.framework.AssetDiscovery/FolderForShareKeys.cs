namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "FolderForShare".
    /// </summary>
    public static class FolderForShareKeys
    {
        public static readonly string[] FIELDS =
        {
            "ShareName",
            "Path"
        };

        public static readonly string[] KEYS =
        {
            "ShareName"
        };
    }
}
