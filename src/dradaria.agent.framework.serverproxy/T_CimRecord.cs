namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// One record of a CIM table: its values in the order of the table's field names.
    /// </summary>
    public class T_CimRecord
    {
        public string[] CimValueFields { get; set; }
    }
}
