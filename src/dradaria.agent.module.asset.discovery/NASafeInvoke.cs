using System;
using dradaria.agent.framework;

namespace dradaria.agent.module.asset.discovery
{
    public static class NASafeInvoke
    {
        public static bool GetRealMacNEW(string ip, ref string mac, ref uint exceptionCode, IAgentLog logger)
        {
            throw new NotImplementedException("NASafeInvoke comes with the NetBIOS issue");
        }
    }
}
