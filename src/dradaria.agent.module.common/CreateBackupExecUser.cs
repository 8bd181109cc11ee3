using System.Data.SqlClient;
using dradaria.agent.framework;

namespace dradaria.agent.module.common
{
    /// <summary>
    /// Gives the discovery account read access to the Backup Exec database: connects to the device's SQL Server
    /// instance as the agent (Windows authentication), creates the SQL login with its password if it is missing,
    /// and a db_datareader user for it in the database.
    /// </summary>
    public static class CreateBackupExecUser
    {
        private const string CREATE =
            "DECLARE @sql nvarchar(max);" +
            "IF SUSER_ID(@account) IS NULL" +
            " BEGIN SET @sql = N'CREATE LOGIN ' + QUOTENAME(@account) + N' WITH PASSWORD = ' + QUOTENAME(@password, '''') + N', CHECK_POLICY = OFF'; EXEC (@sql); END;" +
            "IF USER_ID(@account) IS NULL" +
            " BEGIN SET @sql = N'CREATE USER ' + QUOTENAME(@account) + N' FOR LOGIN ' + QUOTENAME(@account); EXEC (@sql);" +
            " EXEC sp_addrolemember N'db_datareader', @account; END;";

        public static void Execute(IAgentLog logger, string ip, string account, string password, string instance, string database)
        {
            SqlConnectionStringBuilder connection = new SqlConnectionStringBuilder();
            connection.DataSource = string.IsNullOrEmpty(instance) ? ip : ip + "\\" + instance;
            connection.InitialCatalog = database;
            connection.IntegratedSecurity = true;
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0}: granting {1} read access to Backup Exec database {2}", connection.DataSource, account, database);
            }

            using (SqlConnection sql = new SqlConnection(connection.ConnectionString))
            using (SqlCommand command = new SqlCommand(CREATE, sql))
            {
                command.Parameters.AddWithValue("@account", account);
                command.Parameters.AddWithValue("@password", password);
                sql.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
