/*
 * Column list and key for processor records. CPUID, the first of seven columns, is the only key,
 * and values follow this FIELDS order when laid out by CimHelper.AddCimDataTable.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "Processor".
    /// </summary>
    public static class ProcessorKeys
    {
        public static readonly string[] FIELDS =
        {
            "CPUID",
            "ProcessorID",
            "Name",
            "Description",
            "ProcessorType",
            "MaxClockSpeed",
            "NumberCpuCores"
        };

        public static readonly string[] KEYS =
        {
            "CPUID"
        };
    }
}
