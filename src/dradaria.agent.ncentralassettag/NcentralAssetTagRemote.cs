using System;
using System.Collections.Generic;
using dradaria.agent.framework;

namespace dradaria.agent.ncentralassettag
{
    public class NcentralAssetTagRemote : IDisposable
    {
        public NcentralAssetTagRemote(IAgentLog logger, string userName, string password, string ip)
        {
        }

        public Dictionary<string, string> CreateNcentralAssetTagRemote(Dictionary<string, string> values, bool flag)
        {
            throw new NotImplementedException("NcentralAssetTagRemote comes with the asset tag issue");
        }

        public void Dispose()
        {
        }
    }
}
