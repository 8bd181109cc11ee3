namespace dradaria.agent.probe
{
    /// <summary>
    /// Connection details (credentials, ports) that a probe is handed.
    /// </summary>
    public interface IConnectionInfoProvider
    {
    }
}
