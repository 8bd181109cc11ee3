namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "PhyEntity".
    /// </summary>
    public static class PhyEntityKeys
    {
        public static readonly string[] FIELDS =
        {
            "Index",
            "Model",
            "Serialnumber",
            "Manufacturer"
        };

        public static readonly string[] KEYS =
        {
            "Index"
        };
    }
}
