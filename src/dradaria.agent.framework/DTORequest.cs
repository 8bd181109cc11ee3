using System.Collections;

namespace dradaria.agent.framework
{
    /// <summary>
    /// A task handed to a module by the agent: its parameters and how it was scheduled.
    /// </summary>
    public class DTORequest
    {
        private readonly Hashtable m_taskParameter;
        private readonly string m_schedulerType;

        public DTORequest(Hashtable taskParameter, string schedulerType)
        {
            m_taskParameter = taskParameter;
            m_schedulerType = schedulerType;
        }

        public Hashtable getTaskParameter()
        {
            return m_taskParameter;
        }

        public string GetSchdulerType()
        {
            return m_schedulerType;
        }
    }
}
