using System;
using dradaria.agent.framework;

namespace dradaria.agent.framework.AssetDiscovery
{
    public static class DiscoveryUtil
    {
        public static string CleanupApplicationDisplayName(string displayName, IAgentLog logger)
        {
            throw new NotImplementedException("DiscoveryUtil comes with the Windows PC issue");
        }
    }
}
