namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "Port".
    /// </summary>
    public static class PortsKeys
    {
        public static readonly string[] FIELDS =
        {
            "Port",
            "ServiceName"
        };

        public static readonly string[] KEYS =
        {
            "Port"
        };
    }
}
