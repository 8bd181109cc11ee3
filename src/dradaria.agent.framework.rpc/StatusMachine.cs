namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// The agent's service state, as the modules see it.
    /// </summary>
    public class StatusMachine
    {
        private static readonly StatusMachine instance = new StatusMachine();

        public static StatusMachine Instance { get { return instance; } }

        public AgentStatus Status { get; set; }
    }
}
