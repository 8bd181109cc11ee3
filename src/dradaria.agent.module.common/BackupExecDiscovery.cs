using System;
using System.Collections.Generic;
using dradaria.agent.framework;

namespace dradaria.agent.module.common
{
    public static class BackupExecDiscovery
    {
        public static List<Dictionary<string, string>> DoBackupExecDiscovery(IAgentLog logger, string instance, string account, string password, string database, string ip)
        {
            throw new NotImplementedException("BackupExecDiscovery comes with the backups issue");
        }
    }
}
