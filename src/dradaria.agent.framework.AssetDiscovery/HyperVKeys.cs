/*
 * Column list and key for guest records. The first column, guestname, is the only key, and the
 * other five columns follow it in the order CimHelper.AddCimDataTable lays values out.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "hyperv_guest".
    /// </summary>
    public static class HyperVKeys
    {
        public static readonly string[] FIELDS =
        {
            "guestname",
            "processID",
            "installdate",
            "EnabledState",
            "StatusDescriptions",
            "namespace"
        };

        public static readonly string[] KEYS =
        {
            "guestname"
        };
    }
}
