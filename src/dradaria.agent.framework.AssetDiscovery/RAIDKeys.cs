namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "intelraid".
    /// </summary>
    public static class RAIDKeys
    {
        public static readonly string[] FIELDS =
        {
            "controllername",
            "serialnumber"
        };

        public static readonly string[] KEYS =
        {
            "serialnumber"
        };
    }
}
