using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.AssetDiscovery
{
    public class ProbeSelfDiscovery
    {
        private readonly IAgentLog m_logger;

        public ProbeSelfDiscovery(IAgentLog logger)
        {
            m_logger = logger;
        }

        public T_AssetData DoSelfDiscoveryScan(List<T_KeyValuePair> keyValuePairs)
        {
            throw new NotImplementedException("ProbeSelfDiscovery comes with the asset tag issue");
        }
    }
}
