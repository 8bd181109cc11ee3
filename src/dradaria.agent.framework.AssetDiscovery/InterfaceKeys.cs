/*
 * Column list and key for interface records, keyed on ifIndex alone. Values are laid out in this
 * FIELDS order when built through CimHelper.AddCimDataTable.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "Interface".
    /// </summary>
    public static class InterfaceKeys
    {
        public static readonly string[] FIELDS =
        {
            "ifIndex",
            "InterfacePort",
            "InterfaceTypeID",
            "ifAlias",
            "ifSpeed"
        };

        public static readonly string[] KEYS =
        {
            "ifIndex"
        };
    }
}
