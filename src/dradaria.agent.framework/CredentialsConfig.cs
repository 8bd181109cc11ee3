namespace dradaria.agent.framework
{
    /// <summary>
    /// The credentials the agent uses for WMI, the remote registry and the shares of a device.
    /// </summary>
    public class CredentialsConfig
    {
        private static readonly CredentialsConfig instance = new CredentialsConfig();

        public static CredentialsConfig Instance { get { return instance; } }

        public string AgentUserName { get { return AgentSettings.Get("AgentUserName", null); } }
        public string AgentPassword { get { return AgentSettings.Get("AgentPassword", null); } }
        public string AMTUserName { get { return AgentSettings.Get("AMTUserName", null); } }
        public string AMTPassword { get { return AgentSettings.Get("AMTPassword", null); } }
    }
}
