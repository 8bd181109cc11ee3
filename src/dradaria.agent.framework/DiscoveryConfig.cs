namespace dradaria.agent.framework
{
    /// <summary>
    /// Discovery settings: scan thread pool size and idle time (ms), the longest a scan step
    /// may run (minutes), and whether SNMP is turned off for VMware ESX hosts.
    /// </summary>
    public class DiscoveryConfig
    {
        private static readonly DiscoveryConfig instance = new DiscoveryConfig();

        public static DiscoveryConfig Instance { get { return instance; } }

        public int MaxThreadLiveTime { get { return AgentSettings.GetInt("MaxThreadLiveTime", 30); } }
        public bool DisableSNMPForVMware { get { return bool.Parse(AgentSettings.Get("DisableSNMPForVMware", "true")); } }
        public int ThreadIdleTimeOut { get { return AgentSettings.GetInt("ThreadIdleTimeOut", 60000); } }
        public int MaxScanThreadCount { get { return AgentSettings.GetInt("MaxScanThreadCount", 10); } }
    }
}
