/*
 * String keys under which task parameters and scan properties are stored in hashtables.
 * Utility.ExtractParameter reads them and gives an empty string for a missing key. Hashtable
 * compares string keys case-sensitively by default, so each value must match the sender's key
 * exactly. A different value silently reads as "" rather than failing. The constant names can
 * differ from their values, as with ASSET_DISCO_ASIGRA, and only the values matter to a lookup.
 */
namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Keys of the task parameters and of the scan properties handed to the asset module.
    /// </summary>
    public static class Keys
    {
        public const string TASK_ID = "TaskId";
        public const string APPLIANCE_ID = "ApplianceId";
        public const string ASSET_DISCO_JOBID = "AssetDiscoJobId";
        public const string ASSET_DISCO_JOBNAME = "AssetDiscoJobName";
        public const string ASSET_DISCO_IPRANGE = "AssetDiscoIPRange";
        public const string ASSET_DISCO_NETMASK = "AssetDiscoNetmask";
        public const string ASSET_DISCO_PORTS = "AssetDiscoPorts";
        public const string ASSET_DISCO_PROPERTY = "AssetDiscoProperty";
        public const string ASSET_DISCO_MIBOID = "AssetDiscoMIBOID";

        /// <summary>
        /// Asigra settings: an enabled flag plus the port and account to use.
        /// </summary>
        public const string ASSET_DISCO_ASIGRA = "AsigraDiscoEnabled";
        public const string ASIGRA_DISCO_PORT = "AsigraDiscoPort";
        public const string ASIGRA_DISCO_USERNAME = "AsigraDiscoUserName";
        public const string ASIGRA_DISCO_PASSWORD = "AsigraDiscoPassword";
        /// <summary>
        /// Backup Exec settings: an enabled flag plus instance, account, password and database.
        /// </summary>
        public const string ASSET_DISCO_BACKUP_EXEC = "BackupExecDiscoEnabled";
        public const string EXEC_DISCO_INSTANCE = "BackupExecDiscoInstance";
        public const string EXEC_DISCO_ACCOUNT = "BackupExecDiscoAccount";
        public const string EXEC_DISCO_PASSWORD = "BackupExecDiscoPassword";
        public const string EXEC_DISCO_DB = "BackupExecDiscoDB";

        /// <summary>
        /// Credentials and device-kind keys for devices reached over SSH.
        /// </summary>
        public const string SSH_CREDENTIALS = "SSHCredentials";
        public const string MAC_DEVICE = "MacDevice";
        public const string Linux_DEVICE = "LinuxDevice";

        /// <summary>
        /// The key under which the job's SNMP profiles are passed.
        /// </summary>
        public const string SNMP_DISCOVERYCONFIG = "SNMPDiscoveryConfig";

        /// <summary>
        /// VMware settings come in two parallel sets, CIM and web. Each set has a flag key and two
        /// port keys, so a change to one set usually needs the matching change in the other.
        /// </summary>
        public const string VMware_ENABLED = "VMwareEnabled";
        public const string VMware_CREDENTIALS = "VMwareCredentials";
        public const string VMware_CIM_CUSTOM_DEFAULT_PORTS_FLAG = "VMwareCIMCustomDefaultPortsFlag";
        public const string VMware_CIM_CUSTOM_DEFAULT_DISCO_PORTS = "VMwareCIMCustomDefaultDiscoPorts";
        public const string VMware_CIM_CUSTOM_DISCO_PORTS = "VMwareCIMCustomDiscoPorts";
        public const string VMware_WEB_CUSTOM_DEFAULT_PORTS_FLAG = "VMwareWebCustomDefaultPortsFlag";
        public const string VMware_WEB_CUSTOM_DEFAULT_DISCO_PORTS = "VMwareWebCustomDefaultDiscoPorts";
        public const string VMware_WEB_CUSTOM_DISCO_PORTS = "VMwareWebCustomDiscoPorts";
    }
}
