/*
 * Column names of the sql_wmi_commands table and its key. Each record is identified by its
 * instance name alone, not by instance id.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "sql_wmi_commands".
    /// </summary>
    public static class SQLInstanceKeys
    {
        public static readonly string[] FIELDS =
        {
            "instancename",
            "instanceid",
            "edition",
            "version",
            "patchlevel"
        };

        public static readonly string[] KEYS =
        {
            "instancename"
        };
    }
}
