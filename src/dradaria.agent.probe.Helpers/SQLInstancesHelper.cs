using System;
using System.Collections;

namespace dradaria.agent.probe.Helpers
{
    public static class SQLInstancesHelper
    {
        public static void GetSQLInstancesFromRegistryRemote(out ArrayList instances, string userName, string password, string ip, bool is64)
        {
            throw new NotImplementedException("SQLInstancesHelper comes with the Windows PC issue");
        }
    }
}
