using System;
using System.Collections.Generic;
using dradaria.agent.framework;

namespace dradaria.agent.framework.AssetDiscovery
{
    public static class RemoteExecutionWrapper
    {
        public static void ExecuteOSDiscoveryScript(Dictionary<string, string> osInfo, string ip, string userName, string password, IAgentLog logger)
        {
            throw new NotImplementedException("RemoteExecutionWrapper comes with the Windows PC issue");
        }

        public static bool ExecuteNetworkDiscoveryScript(List<Dictionary<string, string>> nacs, List<Dictionary<string, string>> adapters, string ip, string userName, string password, IAgentLog logger)
        {
            throw new NotImplementedException("RemoteExecutionWrapper comes with the Windows PC issue");
        }

        public static bool ExecuteHostnameDiscoveryScript(Dictionary<string, string> result, string ip, string userName, string password, IAgentLog logger)
        {
            throw new NotImplementedException("RemoteExecutionWrapper comes with the Windows PC issue");
        }
    }
}
