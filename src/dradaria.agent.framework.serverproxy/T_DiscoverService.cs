namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// A TCP service a discovery job looks for: its port and name.
    /// </summary>
    public class T_DiscoverService
    {
        /// <summary>
        /// This is a plain holder, and nothing here checks the port's range.
        /// </summary>
        public int Port { get; set; }
        public string ServiceName { get; set; }
    }
}
