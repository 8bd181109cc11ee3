namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// The CIM tables a probe gathered about one device.
    /// </summary>
    public class T_CimHolder
    {
        public T_CimData[] CimDataArray { get; set; }

        public bool HasTable(string tableName)
        {
            if (CimDataArray == null)
                return false;
            foreach (T_CimData cim in CimDataArray)
            {
                if (cim.CimTableName == tableName)
                    return true;
            }
            return false;
        }
    }
}
