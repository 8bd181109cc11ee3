using System;
using System.Collections.Generic;
using dradaria.agent.framework;

namespace dradaria.agent.ncentralassettag
{
    public class NcentralAssetTag : IDisposable
    {
        private readonly IAgentLog m_logger;

        public NcentralAssetTag(IAgentLog logger, string arg)
        {
            m_logger = logger;
        }

        public Dictionary<string, string> CheckValues()
        {
            throw new NotImplementedException("NcentralAssetTag comes with the asset tag issue");
        }

        public Dictionary<string, string> CreateNcentralAssetTag(Dictionary<string, string> values)
        {
            throw new NotImplementedException("NcentralAssetTag comes with the asset tag issue");
        }

        public void Dispose()
        {
        }
    }
}
