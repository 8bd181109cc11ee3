using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;

namespace dradaria.agent.module.common
{
    /// <summary>
    /// Reads the Backup Exec jobs from the Backup Exec database (BEDB) on the device's SQL Server instance.
    /// </summary>
    public static class BackupExecDiscovery
    {
        // The latest run of each job in the job history (JobHistorySummary), in BackupKeys.BACKUPSET_FIELDS order.
        private const string JOBS =
            "SELECT 'BackupExec', CONVERT(nvarchar(50), JobID), JobName, CONVERT(nvarchar(20), JobType), ServerName," +
            " CONVERT(nvarchar(19), EndTime, 120), CONVERT(nvarchar(20), FinalJobStatus), CONVERT(nvarchar(20), TotalDataSizeBytes)" +
            " FROM (SELECT *, ROW_NUMBER() OVER (PARTITION BY JobID ORDER BY EndTime DESC) AS Latest FROM JobHistorySummary) AS History" +
            " WHERE Latest = 1";

        /// <summary>
        /// One row per job, with the BackupKeys.BACKUPSET_FIELDS names; logs in with the SQL account and password.
        /// </summary>
        public static List<Dictionary<string, string>> DoBackupExecDiscovery(IAgentLog logger, string instance, string account, string password, string database, string ip)
        {
            SqlConnectionStringBuilder connection = new SqlConnectionStringBuilder();
            connection.DataSource = string.IsNullOrEmpty(instance) ? ip : ip + "\\" + instance;
            connection.InitialCatalog = database;
            connection.UserID = account;
            connection.Password = password;
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0}: reading Backup Exec jobs from database {1}", connection.DataSource, database);
            }

            List<Dictionary<string, string>> jobs = new List<Dictionary<string, string>>();
            using (SqlConnection sql = new SqlConnection(connection.ConnectionString))
            using (SqlCommand command = new SqlCommand(JOBS, sql))
            {
                sql.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, string> job = new Dictionary<string, string>();
                        for (int i = 0; i < BackupKeys.BACKUPSET_FIELDS.Length; i++)
                        {
                            job[BackupKeys.BACKUPSET_FIELDS[i]] = Convert.ToString(reader[i]);
                        }
                        jobs.Add(job);
                    }
                }
            }
            return jobs;
        }
    }
}
