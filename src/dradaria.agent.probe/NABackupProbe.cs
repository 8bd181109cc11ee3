using System;
using System.Collections.Generic;

namespace dradaria.agent.probe
{
    public class NABackupProbe
    {
        public enum BACKUP_TYPES { ASIGRA, EXEC, BKUPEXEC }

        public NABackupProbe(int port, string userName, string password)
        {
            Port = port;
            Username = userName;
            Password = password;
        }

        public int Port { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }

        public void DoXADisco(string ip, Dictionary<BACKUP_TYPES, List<Dictionary<string, string>>> results)
        {
            throw new NotImplementedException("NABackupProbe comes with the backups issue");
        }
    }
}
