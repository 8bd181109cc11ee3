using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Submits the modules' responses to the N-central server, one at a time, in order.
    /// </summary>
    public class DataSender
    {
        private static readonly DataSender instance = new DataSender();
        private readonly object m_lock = new object();

        public static DataSender getInstance()
        {
            return instance;
        }

        public void EnqueueForSubmit(DTOResponse response, int jobId)
        {
            lock (m_lock)
            {
                ServerProxy.Instance.Submit(response);
            }
        }
    }
}
