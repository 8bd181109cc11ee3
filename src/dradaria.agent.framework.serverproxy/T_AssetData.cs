namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// One discovered asset as submitted to the N-central server.
    /// </summary>
    public class T_AssetData
    {
        public string HostName { get; set; }
        public string ScanIp { get; set; }
        public string FQDN { get; set; }
        public T_CimData[] CimData { get; set; }
        public T_KeyValuePair[] KeyValuePairs { get; set; }
    }
}
