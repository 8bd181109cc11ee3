namespace dradaria.agent.framework.wmi.common
{
    /// <summary>
    /// Where and as whom a WMI probe connects.
    /// </summary>
    public class WMIConnection
    {
        /// <summary>
        /// This is a plain holder, and values are kept as set with no checks.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        public string HostName { get; set; }
    }
}
