namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// One CIM table of an asset: its name, field names, key fields and records.
    /// </summary>
    public class T_CimData
    {
        public string CimTableName { get; set; }
        public string[] CimFieldNames { get; set; }
        public string[] CimKeyNames { get; set; }
        public T_CimRecord[] CimRecords { get; set; }
    }
}
