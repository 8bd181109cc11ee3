/*
 * Column list and key for computer-system records. ProbeSelfDiscovery fills only NetbiosName,
 * Domain and SystemType, so through CimHelper.AddCimDataTable the other nine columns of its record
 * are empty strings; NetbiosName is the only key.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "ComputerSystem".
    /// </summary>
    public static class ComputerSystemKeys
    {
        public static readonly string[] FIELDS =
        {
            "NetbiosName",
            "Domain",
            "Manufacturer",
            "Model",
            "SystemType",
            "ChassisType",
            "SerialNumber",
            "UUID",
            "productnumber",
            "TotalPhysicalMemory",
            "PopulatedMemory_Slots",
            "TotalMemory_Slots"
        };

        public static readonly string[] KEYS =
        {
            "NetbiosName"
        };
    }
}
