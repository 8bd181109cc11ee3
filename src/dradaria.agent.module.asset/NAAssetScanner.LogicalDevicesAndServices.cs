/*
 * Turns cached WMI and SNMP probe results for one scanned host into CIM data tables added to
 * tCims, covering media access devices, logical drives, services, batteries and the motherboard.
 * Each Populate entry point adds a tag to m_history, then tries the WMI builder first and falls
 * back to the SNMP builder when the WMI one returns false. WMI builders only read wmiResults when
 * wmiScanStatus is Succeeded. SNMP builders call TrySNMP while snmpStatus is still Init, so
 * whichever runs first triggers the probe and later ones reuse snmpResults. Most builders wrap
 * each row in its own try, so a malformed record is logged and skipped rather than losing the
 * whole table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using dradaria.agent.probe;
using dradaria.agent.framework;
using dradaria.agent.module.asset.util;
using Renci.SshNet;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.util;
using dradaria.agent.framework.serverproxy;
using Microsoft.Win32;

namespace dradaria.agent.module.asset {
    public partial class NAAssetScanner {
        /// <summary>
        /// Builds MediaAccessDevice rows from the SNMP MAD result list and returns true only when
        /// at least one row was added to tCims. Any exception outside the per-row try is logged at
        /// debug level and yields false, with no table added.
        /// </summary>
        private bool PopulateSNMPMAD ( ) {
            List < Dictionary < string , string > > tsData = null;
            long capacityBytes = 0;
            string strType = null;
            bool retValue = false;
            Dictionary < string , string > tdsPara = null;

            try {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateSNMPMAD" , m_ScanIP );
                }

                // Runs the SNMP probe lazily if no SNMP consumer has run yet. If TrySNMP leaves
                // snmpStatus at anything other than Succeeded, the next check skips all work and
                // false is returned.
                if ( NAScanEngineStatus.Init == snmpStatus ) {
                    TrySNMP ( );
                }

                if ( NAScanEngineStatus.Succeeded == snmpStatus ) {
                    // A successful probe may still lack the MAD query result; in that case no
                    // table is produced and false is returned.
                    if ( snmpResults.ContainsKey ( NASnmpProbe.SNMPQueries.MAD ) ) {
                        tsData = new List < Dictionary < string , string > > ( );
                        foreach ( Dictionary < string , string > mad in snmpResults [ NASnmpProbe.SNMPQueries.MAD ] ) {
                            try {
                                // A new dictionary per row is required, since tsData keeps
                                // references to each one.
                                tdsPara = new Dictionary < string , string > ( );
                                CimHelper.AddDataValue ( tdsPara , "UniqueID" , mad [ "Description" ] );
                                // Only the exact string "1" gives readWrite; every other value,
                                // including an empty one, gives readOnly. A missing Capability key
                                // throws from the dictionary indexer, which the per-row catch
                                // turns into a skipped row.
                                CimHelper.AddDataValue ( tdsPara , "Capabilities" , mad [ "Capability" ].Equals ( "1" ) ? "readWrite" : "readOnly" );
                                // Capacity is scaled by 1024, e.g. "2048" becomes 2097152. Zero or
                                // negative values become 0. A non-numeric value throws
                                // FormatException and the row is skipped.
                                capacityBytes = long.Parse ( mad [ "Capacity" ] ) > 0 ? long.Parse ( mad [ "Capacity" ] ) * 1024 : 0;
                                CimHelper.AddDataValue ( tdsPara , "Capacity" , capacityBytes.ToString ( ) ); //*1024 to convert to byte

                                // Reset on every row so that a row whose Type matches no case gets
                                // null rather than the previous row's type.
                                strType = null;
                                // Only the first character of Type is examined, so "3" and "31"
                                // both map to hardDisk. An empty Type string throws
                                // IndexOutOfRangeException and the row is skipped. Any first
                                // character outside 1 to 8 leaves strType null.
                                switch ( mad [ "Type" ] [ 0 ] ) {
                                    case '1':
                                        strType = "other";
                                        break;
                                    case '2':
                                        strType = "unknown";
                                        break;
                                    case '3':
                                        strType = "hardDisk";
                                        break;
                                    case '4':
                                        strType = "floppyDisk";
                                        break;
                                    case '5':
                                        strType = "opticalDiskROM"; // CDROM
                                        break;
                                    case '6':
                                        strType = "opticalDiskWORM";
                                        break;
                                    case '7':
                                        strType = "opticalDiskRW";
                                        break;
                                    case '8':
                                        strType = "ramDisk";
                                        break;
                                }
                                CimHelper.AddDataValue ( tdsPara , "MediaType" , strType );
                                tsData.Add ( tdsPara );
                            }
                            catch ( Exception exc ) {
                                if ( logger.IsDebugEnabled ) {
                                    logger.DebugFormat ( "{0} PrepareData, SNMPQueries.MAD, Exception: {1}" , m_ScanIP , exc.ToString ( ) );
                                }
                            }
                        }
                        // The table is added only when at least one row survived, so the caller
                        // can tell from the return value whether SNMP produced data.
                        if ( tsData.Count != 0 ) {
                            CimHelper.AddCimDataTable ( tCims , "MediaAccessDevice" , MediaAccessDeviceKeys.FIELDS , MediaAccessDeviceKeys.KEYS , tsData.ToArray ( ) );
                            retValue = true;
                        }
                    }
                }
            }
            catch ( Exception ex ) {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateSNMPMAD Exception {1}" , m_ScanIP , ex.ToString ( ) );
                }
            }
            return retValue;
        }

        // populate logical drive info
        private void PopulateLogicalDevice ( ) {
            if ( logger.IsDebugEnabled ) {
                logger.DebugFormat ( "{0} Prepare Data: PopulateLogicalDevice" , m_ScanIP );
            }

            // Records this step in the scan history string.
            m_history += "data_LD ";
            if ( PopulateWMILD ( ) ) { }
            else {
                if ( m_isSnmpEnabled ) {
                    PopulateSNMPLD ( );
                }
            }
        }

        /// <summary>
        /// Builds LogicalDevice rows from Win32_LogicalDisk results and returns true when at least
        /// one row was added to tCims.
        /// </summary>
        private bool PopulateWMILD ( ) {
            ArrayList results;
            List < Dictionary < string , string > > tsData = null;
            Dictionary < string , string > tdsPara;
            bool retValue = false;
            try {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateWMILD" , m_ScanIP );
                }
                // Both a succeeded WMI scan and a non-null result list for this query are needed;
                // otherwise false is returned and the caller falls back to SNMP.
                if ( NAScanEngineStatus.Succeeded == wmiScanStatus ) {
                    if ( wmiResults != null && wmiResults.ContainsKey ( NAWmiProbe.WMI_QUERIES.WQL_Win32_LogicalDisk ) ) {
                        results = wmiResults [ NAWmiProbe.WMI_QUERIES.WQL_Win32_LogicalDisk ];
                        if ( results != null ) {
                            if ( logger.IsDebugEnabled ) {
                                logger.DebugFormat ( "{0} PrepareData: WMI_QUERIES.WQL_Win32_LogicalDisk({1})" , m_ScanIP , results.Count );
                            }

                            tsData = new List < Dictionary < string , string > > ( );
                            // The cast to NAProbeResults happens in the loop header, outside the
                            // per-row try. An element of another type therefore throws to the
                            // outer catch, which ends the loop without adding the table.
                            foreach ( NAProbeResults < string , string > result in results ) {
                                try {
                                    tdsPara = new Dictionary < string , string > ( );
                                    CimHelper.AddDataValue ( tdsPara , "VolumeName" , FilterAscii ( result [ "DeviceID" ] ) );
                                    // A null or empty Size is stored as "0", so MaxCapacity always
                                    // has a numeric string.
                                    CimHelper.AddDataValue ( tdsPara , "MaxCapacity" , ( string.IsNullOrEmpty ( result [ "Size" ] ) ? "0" : result [ "Size" ] ) );
                                    CimHelper.AddDataValue ( tdsPara , "ProviderName" , FilterAscii ( result [ "ProviderName" ] ) );
                                    CimHelper.AddDataValue ( tdsPara , "DriveType" , result [ "DriveType" ] );
                                    // UniqueID is resolved from the local drive via
                                    // GetVolumeInformation only when the agent runs in AGENTBASE
                                    // deployment. Other deployments leave that field out.
                                    if ( ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.AGENTBASE ) {
                                        CimHelper.AddDataValue ( tdsPara , "UniqueID" , GetVolumeInformation.GetHardDriveName ( result [ "DeviceID" ] , result [ "DriveType" ] , logger ) );
                                    }
                                    tsData.Add ( tdsPara );
                                }
                                catch ( Exception exc ) {
                                    if ( logger.IsDebugEnabled ) {
                                        logger.DebugFormat ( "{0} PrepareData, WQL_Win32_LogicalDisk, Exception: {1}" , m_ScanIP , exc.ToString ( ) );
                                    }
                                }
                            }
                            if ( tsData.Count != 0 ) {
                                CimHelper.AddCimDataTable ( tCims , "LogicalDevice" , LogicalDeviceKeys.FIELDS , LogicalDeviceKeys.KEYS , tsData.ToArray ( ) );
                                retValue = true;
                            }
                        }
                    }
                }
            }
            catch ( Exception ex ) {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateWMILD Exception {1}" , m_ScanIP , ex.ToString ( ) );
                }
            }
            return retValue;
        }

        /// <summary>
        /// Builds LogicalDevice rows from the SNMP LD list and tries to tie each one to a single
        /// media access device through MapLogicalDrives. Returns true when at least one row was
        /// added.
        /// </summary>
        private bool PopulateSNMPLD ( ) {
            List < Dictionary < string , string > > tsData = null;
            long capacityBytes = 0;
            bool retValue = false;
            Dictionary < string , string > tdsPara = null;
            string uniqueId = "";
            try {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateSNMPLD" , m_ScanIP );
                }

                // this happens if SNMP Devices is the 1st Task.
                if ( NAScanEngineStatus.Init == snmpStatus ) {
                    TrySNMP ( );
                }

                if ( NAScanEngineStatus.Succeeded == snmpStatus ) {
                    if ( snmpResults.ContainsKey ( NASnmpProbe.SNMPQueries.LD ) ) {
                        tsData = new List < Dictionary < string , string > > ( );
                        foreach ( Dictionary < string , string > ld in snmpResults [ NASnmpProbe.SNMPQueries.LD ] ) {
                            try {
                                tdsPara = new Dictionary < string , string > ( );
                                // "Volumn" is the key under which the SNMP probe result carries
                                // the volume label.
                                CimHelper.AddDataValue ( tdsPara , "VolumeName" , ld [ "Volumn" ] );
                                // For example, a UnitCount of 1000 and a UnitSize of 4096 give
                                // 4096000. A non-numeric value in either field throws and drops
                                // the row.
                                capacityBytes = long.Parse ( ld [ "UnitCount" ] ) * long.Parse ( ld [ "UnitSize" ] ); // total available size in bytes
                                CimHelper.AddDataValue ( tdsPara , "MaxCapacity" , capacityBytes.ToString ( ) );
                                // Converts the SNMP storage type to the same numeric drive-type
                                // codes the WMI path stores.
                                CimHelper.AddDataValue ( tdsPara , "DriveType" , MapDriveType ( ld [ "DriveType" ] ) );
                                // Keeps the SNMP row index so this logical device can be
                                // correlated with its SNMP source.
                                CimHelper.AddDataValue ( tdsPara , "StorageSNMPIndex" , ld [ "Index" ] );
                                // Cleared per row so an id found for one logical drive is never
                                // carried over to the next.
                                uniqueId = "";

                                // The whole LD and MAD lists are passed because MapLogicalDrives
                                // decides uniqueness by counting entries across them, not by
                                // looking at this row alone.
                                if ( snmpResults.ContainsKey ( NASnmpProbe.SNMPQueries.MAD ) ) {
                                    uniqueId = MapLogicalDrives ( ld [ "DriveType" ] , snmpResults [ NASnmpProbe.SNMPQueries.LD ] , snmpResults [ NASnmpProbe.SNMPQueries.MAD ] , logger );
                                }
                                // An empty result means no unambiguous match was found, so
                                // UniqueID is left out of the row instead of being stored empty.
                                if ( !string.IsNullOrEmpty ( uniqueId ) ) {
                                    CimHelper.AddDataValue ( tdsPara , "UniqueID" , uniqueId );
                                }
                                tsData.Add ( tdsPara );
                            }
                            catch ( Exception exc ) {
                                if ( logger.IsDebugEnabled ) {
                                    logger.DebugFormat ( "{0} PrepareData, SNMPQueries.LD, Exception: {1}" , m_ScanIP , exc.ToString ( ) );
                                }
                            }
                        }

                        if ( tsData.Count != 0 ) {
                            CimHelper.AddCimDataTable ( tCims , "LogicalDevice" , LogicalDeviceKeys.FIELDS , LogicalDeviceKeys.KEYS , tsData.ToArray ( ) );
                            retValue = true;
                        }
                    }
                }
            }
            catch ( Exception ex ) {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateSNMPLD Exception {1}" , m_ScanIP , ex.ToString ( ) );
                }
            }
            return retValue;
        }

        /// <summary>
        /// Matches on the trailing character via EndsWith, so "4", "x.4" and "14" all map to "3".
        /// Several inputs share a code: 1 and 3 give "0", 5 and 6 give "2", 2 and 8 give "6".
        /// Anything else gives "0". A null input throws, which in PopulateSNMPLD is caught per row.
        /// </summary>
        private string MapDriveType ( string strSnmpType ) {
            if ( strSnmpType.EndsWith ( "1" ) )
            {
                return "0"; //unknown
            }
            else if ( strSnmpType.EndsWith ( "2" ) ) {
                return "6"; //ram disk
            }
            else if ( strSnmpType.EndsWith ( "3" ) ) {
                return "0";
            }
            else if ( strSnmpType.EndsWith ( "4" ) ) {
                return "3"; //local disk
            }
            else if ( strSnmpType.EndsWith ( "5" ) ) {
                return "2";
            }
            else if ( strSnmpType.EndsWith ( "6" ) ) {
                return "2";
            }
            else if ( strSnmpType.EndsWith ( "7" ) ) {
                return "5"; //CD_ROM
            }
            else if ( strSnmpType.EndsWith ( "8" ) ) {
                return "6"; // RAM_DISK
            }
            return "0";
        }

        /// <summary>
        /// Returns a media access device Description as the unique id for a logical drive, but only
        /// when exactly one candidate of the matching kind exists; otherwise it returns an empty
        /// string. m_logger only decides whether messages are written, and they are written through
        /// the logger field. Any exception, such as a missing key or an empty Type string, yields
        /// an empty string.
        /// </summary>
        public string MapLogicalDrives ( string drivetype , ArrayList allLDs , ArrayList alMADs , IAgentLog m_logger ) {
            int numberOfdisks = 0;
            int numberOffloppy = 0;
            int numberOfCdrom = 0;
            string uniqueId = "";
            try {
                if ( m_logger != null ) {
                    logger.DebugFormat ( "drivetype  [{0}]" , drivetype );
                }
                // Fixed-disk branch. Only the MAD list is counted, not the logical drives, so with
                // one hard disk every fixed partition gets the same Description as its id.
                if ( drivetype.EndsWith ( "4" ) ) // physical disk
                {
                    if ( m_logger != null ) {
                        logger.DebugFormat ( "Disk partition detected {0}" , drivetype );
                    }
                    // Keeps the last matching Description, but it is returned only when the count
                    // ends at exactly one. For example, a single MAD of Type "3" with Description
                    // "Disk0" returns "Disk0", while two such MADs return "".
                    foreach ( Dictionary < string , string > mad in alMADs ) {
                        if ( mad [ "Type" ] [ 0 ] == '3' ) {
                            numberOfdisks++;
                            uniqueId = mad [ "Description" ];
                        }
                    }
                    // if number of drives > 1 then there are multiple drives / parititions 
                    if ( numberOfdisks == 0 || numberOfdisks > 1 ) {
                        if ( m_logger != null ) {
                            logger.DebugFormat ( "number of physical disks are [{0}] setting return to empty" , numberOfdisks );
                        }

                        return "";
                    }
                    if ( m_logger != null ) {
                        logger.DebugFormat ( "number of physical disk is 1 setting unqiue Id to [{0}] " , uniqueId );
                    }
                    return uniqueId;
                }
                else if ( drivetype.EndsWith ( "6" ) || drivetype.EndsWith ( "5" ) ) // for removable and floppies do a floppy to floopy match if there is just 1 we are good
                {
                    int numberofFloppyandRemovable = 0;
                    if ( m_logger != null ) {
                        logger.DebugFormat ( "Floppy disk detected {0}" , drivetype );
                    }

                    // SNMP returns removable drives as floppy, so no prediction is made when there is more than 1 floppy or removable drive
                    foreach ( Dictionary < string , string > ld in allLDs ) {
                        // Every entry in allLDs must carry DriveType. A missing key throws to the
                        // outer catch and yields "".
                        if ( ld [ "DriveType" ].EndsWith ( "6" ) || ld [ "DriveType" ].EndsWith ( "5" ) ) {
                            numberofFloppyandRemovable += 1;
                        }
                    }

                    if ( m_logger != null ) {
                        logger.DebugFormat ( "numberofFloppyandRemovable [{0}]" , numberofFloppyandRemovable );
                    }
                    // With two or more removable or floppy logical drives, no single device can be
                    // matched to this one, so the method returns without reading the MAD list.
                    if ( numberofFloppyandRemovable > 1 ) {
                        return "";
                    }

                    // Only MADs whose Type starts with '4' count as candidates here. Exactly one
                    // such MAD supplies the id; zero or several give "".
                    foreach ( Dictionary < string , string > mad in alMADs ) {
                        if ( ( mad [ "Type" ] [ 0 ] == '4' ) ) // look for unique floppy
                        {
                            numberOffloppy++;
                            uniqueId = mad [ "Description" ];
                        }
                    }
                    // if number of drives > 1 then there are multiple drives / parititions 
                    if ( numberOffloppy == 0 || numberOffloppy > 1 ) {
                        if ( m_logger != null ) {
                            logger.DebugFormat ( "number of floppy disks is [{0}] setting unique id to empty" , numberOffloppy );
                        }
                        return "";
                    }

                    if ( m_logger != null ) {
                        logger.DebugFormat ( "number of floppy disks is 1  setting unique id to empty [{0}]" , uniqueId );
                    }

                    return uniqueId;
                }
                else if ( drivetype.EndsWith ( "7" ) ) // for CD / DVD again matching 1 to 1 is ok
                {
                    if ( m_logger != null ) {
                        logger.DebugFormat ( "CD/DVD detected {0}" , drivetype );
                    }
                    foreach ( Dictionary < string , string > mad in alMADs ) {
                        if ( ( mad [ "Type" ] [ 0 ] == '5' ) || ( mad [ "Type" ] [ 0 ] == '6' ) || ( mad [ "Type" ] [ 0 ] == '7' ) ) // case for CD / DVD and drive types as CD or Floppy as an invalid soltuion
                        {
                            numberOfCdrom++;
                            uniqueId = mad [ "Description" ];
                        }
                    }
                    // if number of drives > 1 then there are multiple drives / parititions 
                    if ( numberOfCdrom == 0 || numberOfCdrom > 1 ) {
                        if ( m_logger != null ) {
                            logger.DebugFormat ( "number of CD/DVD is [{0}] setting unique id to empty" , numberOfCdrom );
                        }
                        return "";
                    }

                    if ( m_logger != null ) {
                        logger.DebugFormat ( "number of CD/DVD is 1 setting unqiue Id to " , uniqueId );
                    }

                    return uniqueId;
                }
                else {
                    if ( m_logger != null ) {
                        logger.DebugFormat ( "Drive type isn't a disk . floopy or CD/ DVD passing unique Id matching " , drivetype );
                    }


                }
            }
            catch ( Exception ex ) {
                if ( m_logger != null ) {
                    logger.ErrorFormat ( "Error While executing MapLogicalDrives {0} " , ex );
                }
                return "";
            }
            return "";
        }

        // populate service info
        private void PopulateService ( ) {
            if ( logger.IsDebugEnabled ) {
                logger.DebugFormat ( "{0} Prepare Data: PopulateService" , m_ScanIP );
            }

            // Records this step in the scan history string.
            m_history += "data_service ";
            if ( PopulateWMIService ( ) ) {
            }
            else {
                PopulateSNMPService ( );
            }
        }

        /// <summary>
        /// Builds CIMService rows from Win32_Service results and returns true when at least one row
        /// was added to tCims.
        /// </summary>
        private bool PopulateWMIService ( ) {
            ArrayList results = null;
            List < Dictionary < string , string > > tsData = null;
            Dictionary < string , string > tdsPara = null;
            bool retValue = false;

            try {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateWMIService" , m_ScanIP );
                }

                if ( NAScanEngineStatus.Succeeded == wmiScanStatus ) {
                    if ( wmiResults != null && wmiResults.ContainsKey ( NAWmiProbe.WMI_QUERIES.WQL_Win32_Service ) ) {
                        results = wmiResults [ NAWmiProbe.WMI_QUERIES.WQL_Win32_Service ];
                        if ( results != null ) {
                            if ( logger.IsDebugEnabled ) {
                                logger.DebugFormat ( "{0} PrepareData: WMI_QUERIES.WQL_Win32_Service({1})" , m_ScanIP , results.Count );
                            }
                            tsData = new List < Dictionary < string , string > > ( );
                            foreach ( NAProbeResults < string , string > result in results ) {
                                try {
                                    // The name is filtered before the emptiness check, so a
                                    // service whose filtered name is null or empty produces no
                                    // row.
                                    string strName = FilterAscii ( result [ "Name" ] );
                                    if ( !string.IsNullOrEmpty ( strName ) ) {
                                        tdsPara = new Dictionary < string , string > ( );
                                        CimHelper.AddDataValue ( tdsPara , "ServiceName" , strName );
                                        // The executable name comes from the service's PathName
                                        // through GetExeName, and the result is filtered
                                        // afterwards.
                                        CimHelper.AddDataValue ( tdsPara , "ExecutableName" , FilterAscii ( GetExeName ( result [ "PathName" ] , logger ) ) );
                                        CimHelper.AddDataValue ( tdsPara , "StartupType" , FilterAscii ( result [ "StartMode" ] ) );
                                        // StartName is the account the service is configured to
                                        // run under.
                                        CimHelper.AddDataValue ( tdsPara , "UserAccount" , FilterAscii ( result [ "StartName" ] ) );
                                        CimHelper.AddDataValue ( tdsPara , "Caption" , FilterAscii ( result [ "Caption" ] ) );
                                        tsData.Add ( tdsPara );
                                    }
                                }
                                catch ( Exception exc ) {
                                    if ( logger.IsDebugEnabled ) {
                                        logger.DebugFormat ( "{0} PrepareData, WQL_Win32_Service, Exception: {1}" , m_ScanIP , exc.ToString ( ) );
                                    }
                                }
                            }
                            if ( tsData.Count != 0 ) {
                                CimHelper.AddCimDataTable ( tCims , "CIMService" , ServiceKeys.FIELDS , ServiceKeys.KEYS , tsData.ToArray ( ) );
                                retValue = true;
                            }
                        }
                    }
                }
            }
            catch ( Exception ex ) {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateWMIService Exception {1}" , m_ScanIP , ex.ToString ( ) );
                }
            }
            return retValue;
        }

        /// <summary>
        /// Builds CIMService rows from the SNMP SW list and returns true when at least one row was
        /// added. SNMP offers only one name per entry, so that name fills ServiceName,
        /// ExecutableName and Caption alike.
        /// </summary>
        private bool PopulateSNMPService ( ) {
            List < Dictionary < string , string > > tsData = null;
            Dictionary < string , string > tdsPara = null;
            bool retValue = false;

            try {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateSNMPService" , m_ScanIP );
                }
                // Triggers the SNMP probe if no earlier SNMP consumer has run it yet.
                if ( NAScanEngineStatus.Init == snmpStatus ) {
                    TrySNMP ( );
                }
                if ( NAScanEngineStatus.Succeeded == snmpStatus ) {
                    if ( snmpResults.ContainsKey ( NASnmpProbe.SNMPQueries.SW ) ) {
                        tsData = new List < Dictionary < string , string > > ( );
                        foreach ( Dictionary < string , string > info in snmpResults [ NASnmpProbe.SNMPQueries.SW ] ) {
                            // This Name lookup sits outside the per-row try, so an entry without a
                            // Name key throws to the outer catch. That ends the loop, and rows
                            // gathered so far are never added.
                            if ( !string.IsNullOrEmpty ( info [ "Name" ] ) ) {
                                try {
                                    tdsPara = new Dictionary < string , string > ( );
                                    CimHelper.AddDataValue ( tdsPara , "ServiceName" , info [ "Name" ] );
                                    CimHelper.AddDataValue ( tdsPara , "ExecutableName" , info [ "Name" ] );
                                    // Keeps the SNMP index of the entry so the service can be
                                    // traced back to its SNMP row.
                                    CimHelper.AddDataValue ( tdsPara , "SWRunSNMPindex" , info [ "Index" ] );
                                    CimHelper.AddDataValue ( tdsPara , "Caption" , info [ "Name" ] );
                                    tsData.Add ( tdsPara );
                                }
                                catch ( Exception exc ) {
                                    if ( logger.IsDebugEnabled ) {
                                        logger.DebugFormat ( "{0} PrepareData, SNMPQueries.SW, Exception: {1}" , m_ScanIP , exc.ToString ( ) );
                                    }
                                }
                            }
                        }
                        if ( tsData.Count != 0 ) {
                            CimHelper.AddCimDataTable ( tCims , "CIMService" , ServiceKeys.FIELDS , ServiceKeys.KEYS , tsData.ToArray ( ) );
                            retValue = true;
                        }
                    }
                }
            }
            catch ( Exception ex ) {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateWMIService Exception {1}" , m_ScanIP , ex.ToString ( ) );
                }
            }
            return retValue;
        }
        /// <summary>
        /// Merges Win32_Battery and Win32_PortableBattery results into one Battery table keyed on
        /// DeviceID. There is no per-row try, so any exception abandons the whole table. When the
        /// WMI scan succeeded, the table is added even if it has no rows.
        /// </summary>
        private void PopulateBattery ( ) {
            try {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateBattery" , m_ScanIP );
                }

                // Records this step in the scan history string.
                m_history += "data_Battery ";
                if ( NAScanEngineStatus.Succeeded == wmiScanStatus ) {
                    List < Dictionary < string , string > > tsData = new List < Dictionary < string , string > > ( );
                    ArrayList results;

                    if ( wmiResults != null && wmiResults.ContainsKey ( NAWmiProbe.WMI_QUERIES.WQL_Win32_Battery ) ) {
                        results = wmiResults [ NAWmiProbe.WMI_QUERIES.WQL_Win32_Battery ];
                        if ( results != null ) {
                            if ( logger.IsDebugEnabled ) {
                                logger.DebugFormat ( "{0} PrepareData: WMI_QUERIES.WQL_Win32_Battery({1})" , m_ScanIP , results.Count );
                            }

                            foreach ( Dictionary < string , string > battery in results ) {
                                // Entries without a DeviceID or a Name are skipped, since DeviceID
                                // is the merge key for the portable-battery pass.
                                if ( !string.IsNullOrEmpty ( battery [ "DeviceID" ] ) && !string.IsNullOrEmpty ( battery [ "Name" ] ) ) {  // DeviceID, Name must be defined
                                    Dictionary < string , string > tdtPara = new Dictionary < string , string > ( );
                                    CimHelper.AddDataValue ( tdtPara , "BatteryDeviceID" , battery [ "DeviceID" ] );
                                    CimHelper.AddDataValue ( tdtPara , "BatteryName" , FilterAscii ( battery [ "Name" ] ) );
                                    CimHelper.AddDataValue ( tdtPara , "Description" , battery [ "Description" ] );
                                    CimHelper.AddDataValue ( tdtPara , "Chemistry" , battery [ "Chemistry" ] );
                                    CimHelper.AddDataValue ( tdtPara , "DesignVoltage" , battery [ "DesignVoltage" ] );
                                    CimHelper.AddDataValue ( tdtPara , "DesignCapacity" , battery [ "DesignCapacity" ] );
                                    tsData.Add ( tdtPara );
                                }
                            }
                        }
                    }

                    // Runs after the Win32_Battery pass on purpose, so portable entries can find
                    // and extend rows created there.
                    if ( wmiResults != null && wmiResults.ContainsKey ( NAWmiProbe.WMI_QUERIES.WQL_Win32_PortableBattery ) ) {
                        results = wmiResults [ NAWmiProbe.WMI_QUERIES.WQL_Win32_PortableBattery ];
                        if ( results != null ) {
                            if ( logger.IsDebugEnabled ) {
                                logger.DebugFormat ( "{0} PrepareData: WMI_QUERIES.WQL_Win32_PortableBattery({1})" , m_ScanIP , results.Count );
                            }

                            Dictionary < string , string > tdt = null;
                            string strDeviceId;
                            foreach ( Dictionary < string , string > battery in results ) {
                                // Reset per entry so a match from an earlier entry is not reused.
                                tdt = null;
                                if ( !string.IsNullOrEmpty ( battery [ "DeviceID" ] ) && !string.IsNullOrEmpty ( battery [ "Name" ] ) ) {  // DeviceID, Name must be defined
                                    // Linear search for an existing row with the same
                                    // BatteryDeviceID. For example, if Win32_Battery gave "B1" and
                                    // the portable query also gives "B1", that row gains Location
                                    // and the manufacturer fields. A portable "B2" gets a new row
                                    // with the base fields and then the same extra fields.
                                    foreach ( Dictionary < string , string > bat in tsData ) {
                                        strDeviceId = CimHelper.FindDataValue ( bat , "BatteryDeviceID" );
                                        if ( strDeviceId.CompareTo ( battery [ "DeviceID" ] ) == 0 ) // to merge the battery already found by WMI_QUERIES.WQL_Win32_Battery
                                        {
                                            tdt = bat;
                                            break;
                                        }
                                    }
                                    if ( tdt == null ) // to merge the battery already found by WMI_QUERIES.WQL_Win32_Battery
                                    {
                                        tdt = new Dictionary < string , string > ( );
                                        CimHelper.AddDataValue ( tdt , "BatteryDeviceID" , battery [ "DeviceID" ] );
                                        CimHelper.AddDataValue ( tdt , "BatteryName" , FilterAscii ( battery [ "Name" ] ) );
                                        CimHelper.AddDataValue ( tdt , "Description" , battery [ "Description" ] );
                                        CimHelper.AddDataValue ( tdt , "Chemistry" , battery [ "Chemistry" ] );
                                        CimHelper.AddDataValue ( tdt , "DesignVoltage" , battery [ "DesignVoltage" ] );
                                        CimHelper.AddDataValue ( tdt , "DesignCapacity" , battery [ "DesignCapacity" ] );
                                        tsData.Add ( tdt );
                                    }

                                    // Applied to both merged and new rows, so these three fields
                                    // come only from the portable-battery query.
                                    CimHelper.AddDataValue ( tdt , "Location" , battery [ "Location" ] );
                                    CimHelper.AddDataValue ( tdt , "Manufacturer" , battery [ "Manufacturer" ] );
                                    // The WMI property ManufactureDate is stored under the key
                                    // ManufacturerDate.
                                    CimHelper.AddDataValue ( tdt , "ManufacturerDate" , battery [ "ManufactureDate" ] );
                                }
                            }
                        }
                    }
                    // Added without a row-count check, unlike the other builders in this class.
                    CimHelper.AddCimDataTable ( tCims , "Battery" , BatteryKeys.FIELDS , BatteryKeys.KEYS , tsData.ToArray ( ) );
                }
            }
            catch ( Exception ex ) {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateBattery Exception {1}" , m_ScanIP , ex.ToString ( ) );
                }
            }
        }

        /// <summary>
        /// Motherboard data comes from WMI only; there is no SNMP fallback, and the boolean result
        /// is not used.
        /// </summary>
        private void PopulateMotherBoard ( ) {
            try {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateMotherBoard" , m_ScanIP );
                }

                // Records this step in the scan history string.
                m_history += "data_Board ";
                PopulateWMIMotherboard ( );
            }
            catch ( Exception ex ) {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateMotherBoard Exception {1}" , m_ScanIP , ex.ToString ( ) );
                }
            }
        }

        /// <summary>
        /// Builds Motherboard rows from Win32_BaseBoard results, replacing placeholder serial
        /// numbers with SerialNumberHelper. Returns true when at least one row was added to tCims.
        /// </summary>
        private bool PopulateWMIMotherboard ( ) {
            ArrayList results = null;
            List < Dictionary < string , string > > tsData = null;
            Dictionary < string , string > tdsPara;
            bool retValue = false;

            try {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateWMIMotherboard" , m_ScanIP );
                }

                if ( NAScanEngineStatus.Succeeded == wmiScanStatus ) {
                    if ( wmiResults != null && wmiResults.ContainsKey ( NAWmiProbe.WMI_QUERIES.WQL_Win32_BaseBoard ) ) {
                        results = wmiResults [ NAWmiProbe.WMI_QUERIES.WQL_Win32_BaseBoard ];
                        if ( results != null ) {
                            if ( logger.IsDebugEnabled ) {
                                logger.DebugFormat ( "{0} PrepareData: WMI_QUERIES.WQL_Win32_BaseBoard({1})" , m_ScanIP , results.Count );
                            }

                            tsData = new List < Dictionary < string , string > > ( );
                            foreach ( NAProbeResults < string , string > result in results ) {
                                try {
                                    tdsPara = new Dictionary < string , string > ( );
                                    CimHelper.AddDataValue ( tdsPara , "Manufacturer" , result [ "Manufacturer" ] );
                                    CimHelper.AddDataValue ( tdsPara , "Product" , result [ "Product" ] );
                                    CimHelper.AddDataValue ( tdsPara , "Version" , result [ "Version" ] );
                                    // SystemEnclosureSerialNumber is an instance field,
                                    // overwritten for each board, so after the loop it holds the
                                    // value from the last board processed.
                                    SystemEnclosureSerialNumber = GetValue ( result , "SerialNumber" );
                                    // The comparisons ignore case. "unknown" and "None" are always
                                    // replaced by SerialNumberHelper, even when it is empty.
                                    // "Default string" is replaced only when SerialNumberHelper
                                    // has a value; otherwise the raw value is kept, so a board
                                    // reporting "Default string" with no helper value stores
                                    // "Default string".
                                    if ( string.Compare ( SystemEnclosureSerialNumber , "unknown" , true ) == 0 ||
                                     string.Compare ( SystemEnclosureSerialNumber , "None" , true ) == 0 ||
                                    ( string.Compare ( SystemEnclosureSerialNumber , "Default string" , true ) == 0 && !string.IsNullOrEmpty ( SerialNumberHelper ) )
                                        ) {
                                        // this is for Mother Board item only
                                        // if the value is Default string or Unknown or None, take the value from WMI_QUERIES.WQL_Win32_ComputerSystemProduct
                                        SystemEnclosureSerialNumber = string.Empty;
                                        if ( logger.IsDebugEnabled ) {
                                            logger.DebugFormat ( "PopulateWMIMotherboard: setting motherboard serial number to Win32_ComputerSystemProduct Identifying number: {0}" , SerialNumberHelper );
                                        }
                                        // The field was cleared above while the row receives the
                                        // helper value, so the two no longer agree for this board.
                                        CimHelper.AddDataValue ( tdsPara , "SerialNumber" , SerialNumberHelper );
                                    }
                                    else {
                                        // The raw result value is stored here, not the value
                                        // GetValue returned for the placeholder check.
                                        CimHelper.AddDataValue ( tdsPara , "SerialNumber" , result [ "SerialNumber" ] );
                                    }
                                    tsData.Add ( tdsPara );
                                }
                                catch ( Exception exc ) {
                                    if ( logger.IsDebugEnabled ) {
                                        logger.DebugFormat ( "{0} PrepareData, PopulateWMIMotherboard, Exception: {1}" , m_ScanIP , exc.ToString ( ) );
                                    }
                                }
                            }
                            // The table is added only when at least one board row was built.
                            if ( tsData.Count != 0 ) {
                                CimHelper.AddCimDataTable ( tCims , "Motherboard" , MotherboardKeys.FIELDS , MotherboardKeys.KEYS , tsData.ToArray ( ) );
                                retValue = true;
                            }
                        }
                    }
                }
            }
            catch ( Exception ex ) {
                if ( logger.IsDebugEnabled ) {
                    logger.DebugFormat ( "{0} Prepare Data: PopulateWMIMotherboard Exception {1}" , m_ScanIP , ex.ToString ( ) );
                }
            }
            return retValue;
        }

    }
}
