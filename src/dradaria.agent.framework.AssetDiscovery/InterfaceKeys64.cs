/*
 * The same five-column layout as InterfaceKeys with each name suffixed 64, so the two tables keep
 * separate column names; ifIndex64 is the only key.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "Interface_64".
    /// </summary>
    public static class InterfaceKeys64
    {
        public static readonly string[] FIELDS =
        {
            "ifIndex64",
            "InterfacePort64",
            "InterfaceTypeID64",
            "ifAlias64",
            "ifSpeed64"
        };

        public static readonly string[] KEYS =
        {
            "ifIndex64"
        };
    }
}
