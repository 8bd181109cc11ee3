namespace dradaria.agent.framework
{
    /// <summary>
    /// Logger interface handed to the helpers and probes.
    /// </summary>
    public interface IAgentLog
    {
        bool IsDebugEnabled { get; }
        void DebugFormat(string format, params object[] args);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }
}
