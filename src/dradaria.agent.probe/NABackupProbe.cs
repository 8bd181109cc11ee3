using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml;
using dradaria.agent.framework.AssetDiscovery;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Asks an Asigra DS-Client for its backup sets.
    /// </summary>
    public class NABackupProbe
    {
        public enum BACKUP_TYPES { ASIGRA, EXEC }

        public NABackupProbe(int port, string userName, string password)
        {
            Port = port;
            Username = userName;
            Password = password;
        }

        public int Port { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }

        /// <summary>
        /// One request, GET /backupsets on the DS-Client's port with the user and password (basic authentication);
        /// the answer lists one BackupSet element per set, its attributes named as BackupKeys.BACKUPSET_FIELDS.
        /// Adds one row per set under ASIGRA; a refused login or no answer throws (WebException).
        /// </summary>
        public void DoXADisco(string ip, Dictionary<BACKUP_TYPES, List<Dictionary<string, string>>> results)
        {
            XmlDocument answer = new XmlDocument();
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));
                answer.LoadXml(client.DownloadString("http://" + ip + ":" + Port + "/backupsets"));
            }

            List<Dictionary<string, string>> sets = new List<Dictionary<string, string>>();
            foreach (XmlElement set in answer.DocumentElement.SelectNodes("BackupSet"))
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                foreach (string field in BackupKeys.BACKUPSET_FIELDS)
                {
                    row[field] = set.GetAttribute(field);
                }
                row["DiscoveryType"] = "XABackup";
                sets.Add(row);
            }
            results[BACKUP_TYPES.ASIGRA] = sets;
        }
    }
}
