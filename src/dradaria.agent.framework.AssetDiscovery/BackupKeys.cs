/*
 * Two separate column sets, each a FIELDS and KEYS pair: backup sets keyed by DiscoveryType plus
 * BackupSetID, and discovery configuration keyed by DiscoveryType plus TargetURI. Every key column
 * is also a field of its own set, so a record laid out by CimHelper.AddCimDataTable holds the key
 * values at the positions FIELDS gives them.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schemas of the CIM tables "BackupJob" (backup sets) and "BackupDiscoConfig".
    /// </summary>
    public static class BackupKeys
    {
        public static readonly string[] BACKUPSET_FIELDS =
        {
            "DiscoveryType",
            "BackupSetID",
            "BackupSetName",
            "BackupSetType",
            "Computer",
            "LastBackupTime",
            "LastBackupStatus",
            "BackupSize"
        };

        public static readonly string[] BACKUPSET_KEYS =
        {
            "DiscoveryType",
            "BackupSetID"
        };

        public static readonly string[] BACKUPCONFIG_FIELDS =
        {
            "DiscoveryType",
            "TargetURI",
            "Port",
            "Instance",
            "DBName",
            "Account",
            "Password"
        };

        public static readonly string[] BACKUPCONFIG_KEYS =
        {
            "DiscoveryType",
            "TargetURI"
        };
    }
}
