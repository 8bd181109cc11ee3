using System;
using dradaria.agent.framework;

namespace dradaria.agent.module.common
{
    public static class CreateBackupExecUser
    {
        public static void Execute(IAgentLog logger, string ip, string account, string password, string instance, string database)
        {
            throw new NotImplementedException("CreateBackupExecUser comes with the backups issue");
        }
    }
}
