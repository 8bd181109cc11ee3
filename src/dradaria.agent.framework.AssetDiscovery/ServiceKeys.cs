/*
 * Column names of the CIMService table and its key column. A service's name is what tells its
 * records apart, so two entries sharing a name collide.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "CIMService".
    /// </summary>
    public static class ServiceKeys
    {
        public static readonly string[] FIELDS =
        {
            "ServiceName",
            "ExecutableName",
            "Caption",
            "StartupType",
            "UserAccount",
            "SWRunSNMPindex"
        };

        public static readonly string[] KEYS =
        {
            "ServiceName"
        };
    }
}
