namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "MappedDrive".
    /// </summary>
    public static class MappedDriveKeys
    {
        public static readonly string[] FIELDS =
        {
            "DriveName",
            "RemotePath"
        };

        public static readonly string[] KEYS =
        {
            "DriveName"
        };
    }
}
