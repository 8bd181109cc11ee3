namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// A MIB object a discovery job asks the SNMP devices for.
    /// </summary>
    public class T_MIBOID
    {
        /// <summary>
        /// MIBOID and Index are passed to NAMIBSetting as given.
        /// </summary>
        public string MIBOID { get; set; }
        public string Index { get; set; }
    }
}
