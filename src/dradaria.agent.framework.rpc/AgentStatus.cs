/*
 * The service states the agent can be in, which StatusMachine holds for modules.
 */
namespace dradaria.agent.framework.rpc
{
    public enum AgentStatus
    {
        RUNNING,
        STOPPING,
        Unloading,
        SERVICE_STATUS_SHUTDOWN
    }
}
