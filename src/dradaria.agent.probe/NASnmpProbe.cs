/*
 * Collects what an SNMP device reports into result lists keyed by SNMPQueries, with each list
 * holding string-keyed rows. ScanAsset and ScanIMR fill those keys through helpers that build rows
 * from single Gets or from column walks. Walk caches each column in m_columns, so a column used by
 * several helpers, or inside a loop, goes over the network once per probe. All traffic passes
 * through Request: v3 uses the SolarWinds SNMPManager with one reused SNMPRequest, while v1 and
 * v2c use SNMP++. Get and Walk catch and log failures, so a missing object gives null or fewer
 * rows instead of an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.exception;
using Org.Snmp.Snmp_pp;
using SolarWinds.Net.SNMP;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Reads what an SNMP device tells of itself (system group, IF-MIB, IP-MIB, HOST-RESOURCES-MIB, ENTITY-MIB,
    /// vendor tables and the job's own MIB objects) with the profile the scanner found to work:
    /// SNMP++ for v1/v2c, the SolarWinds client for v3. Each result is a list of rows (Dictionary&lt;string, string&gt;).
    /// </summary>
    public class NASnmpProbe
    {
        /// <summary>
        /// ScanAsset fills seven of these keys and ScanIMR fills the other eight, so each key comes
        /// from exactly one scan.
        /// </summary>
        public enum SNMPQueries { CPU, CUCM, DELLRAIDCONTROLLERBATTERY, INT, INT64, LD, MAD, MIB, Network, RAID, RAM, SNMPOperatingSystem, SNMPSUCCESS, SW, phyEntity }

        /// <summary>
        /// Public keys of the rows that Memory builds.
        /// </summary>
        public const string RamUnit = "RamUnit";
        public const string RamUnitCount = "RamUnitCount";

        /// <summary>
        /// Each GetBulk asks for up to 25 values, so a 60-row column is walked in three requests
        /// (25, 25, then 10 plus the value that leaves the column).
        /// </summary>
        private const int MAX_REPETITIONS = 25;

        /// <summary>
        /// Scalars such as this one end in .0; the table columns below have no index and are walked
        /// by Walk.
        /// </summary>
        private const string SYS_DESCR = "1.3.6.1.2.1.1.1.0";
        /// <summary>
        /// Read only by OperatingSystem; on other devices the Get simply returns null.
        /// </summary>
        private const string FORTIGATE_VERSION = "1.3.6.1.4.1.12356.101.4.1.1.0";
        private const string IF_DESCR = "1.3.6.1.2.1.2.2.1.2";
        private const string IF_TYPE = "1.3.6.1.2.1.2.2.1.3";
        private const string IF_SPEED = "1.3.6.1.2.1.2.2.1.5";
        private const string IF_PHYSADDRESS = "1.3.6.1.2.1.2.2.1.6";
        private const string IF_HIGHSPEED = "1.3.6.1.2.1.31.1.1.1.15";
        private const string IF_ALIAS = "1.3.6.1.2.1.31.1.1.1.18";
        /// <summary>
        /// This column is indexed by IP address, so its row keys are dotted addresses and its
        /// values are interface indexes.
        /// </summary>
        private const string IP_ADENTIFINDEX = "1.3.6.1.2.1.4.20.1.2";
        private const string HR_STORAGE_TYPE = "1.3.6.1.2.1.25.2.3.1.2";
        private const string HR_STORAGE_DESCR = "1.3.6.1.2.1.25.2.3.1.3";
        private const string HR_STORAGE_UNITS = "1.3.6.1.2.1.25.2.3.1.4";
        private const string HR_STORAGE_SIZE = "1.3.6.1.2.1.25.2.3.1.5";
        /// <summary>
        /// A value, not a column: it is compared with the text of hrStorageType cells.
        /// </summary>
        private const string HR_STORAGE_RAM = "1.3.6.1.2.1.25.2.1.2";
        private const string HR_DEVICE_TYPE = "1.3.6.1.2.1.25.3.2.1.2";
        private const string HR_DEVICE_DESCR = "1.3.6.1.2.1.25.3.2.1.3";
        /// <summary>
        /// Also a value, compared with hrDeviceType cells to pick out processors.
        /// </summary>
        private const string HR_DEVICE_PROCESSOR = "1.3.6.1.2.1.25.3.1.3";
        private const string HR_DISK_ACCESS = "1.3.6.1.2.1.25.3.6.1.1";
        private const string HR_DISK_MEDIA = "1.3.6.1.2.1.25.3.6.1.2";
        private const string HR_DISK_CAPACITY = "1.3.6.1.2.1.25.3.6.1.4";
        private const string HR_SWRUN_NAME = "1.3.6.1.2.1.25.4.2.1.2";
        private const string ENT_SERIAL = "1.3.6.1.2.1.47.1.1.1.1.11";
        private const string ENT_MANUFACTURER = "1.3.6.1.2.1.47.1.1.1.1.12";
        private const string ENT_MODEL = "1.3.6.1.2.1.47.1.1.1.1.13";
        // CISCO-CCM-MIB ccmTable: ccmName, ccmVersion
        private const string CCM_NAME = "1.3.6.1.4.1.9.9.156.1.1.2.1.2";
        private const string CCM_VERSION = "1.3.6.1.4.1.9.9.156.1.1.2.1.4";
        // LSI MegaRAID SAS MIB (Intel RAID controllers) adapter table: model, serial number
        private const string RAID_ADAPTER_MODEL = "1.3.6.1.4.1.3582.4.1.4.1.3.1.12";
        private const string RAID_ADAPTER_SERIAL = "1.3.6.1.4.1.3582.4.1.4.1.3.1.13";
        // Dell StorageManagement-MIB batteryConnectionTable: batteryConnectionControllerNumber
        private const string DELL_BATTERY_CONTROLLER = "1.3.6.1.4.1.674.10893.1.20.130.16.1.5";

        /// <summary>
        /// Shared by all probes.
        /// </summary>
        private static readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NASnmpProbe)));

        private readonly IPAddress m_ip;
        private readonly SnmpProperties m_config;
        private readonly ArrayList m_mibOids;
        /// <summary>
        /// Column OID mapped to its rows by index; it is never cleared, so a probe keeps each
        /// column as it was first walked.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, SnmpValue>> m_columns = new Dictionary<string, Dictionary<string, SnmpValue>>();
        /// <summary>
        /// Built on first use by V3Request and reused for every later v3 query.
        /// </summary>
        private SNMPRequest m_v3Request;

        /// <summary>
        /// The element type that m_mibOids must hold, since MibObjects casts each element to it.
        /// </summary>
        public class NAMIBSetting
        {
            public NAMIBSetting(string mibOid, string index)
            {
                MibOid = mibOid;
                Index = index;
            }

            public string MibOid { get; private set; }
            public string Index { get; private set; }
        }

        /// <summary>
        /// One value of an answer; Text is null for noSuchObject, noSuchInstance and endOfMibView.
        /// </summary>
        private class SnmpValue
        {
            /// <summary>
            /// The full dotted OID returned by the device.
            /// </summary>
            public string Oid;
            public string Text;
            /// <summary>
            /// The raw value bytes; Network reads the MAC address from them.
            /// </summary>
            public byte[] Bytes;
        }

        public NASnmpProbe(IPAddress ip, SnmpProperties config, ArrayList mibOids)
        {
            m_ip = ip;
            m_config = config;
            // A null list becomes empty, so MibObjects gives no rows.
            m_mibOids = mibOids ?? new ArrayList();
        }

        private bool IsV3
        {
            // Only the exact text "3" selects v3; every other value goes the SNMP++ way.
            get { return m_config.SNMPVersion == "3"; }
        }

        private int Port
        {
            // v3 has its own port setting; v1 and v2c share SNMPPort.
            get { return IsV3 ? m_config.v3.snmpV3Port : m_config.SNMPPort; }
        }

        /// <summary>
        /// Whether the device answers sysDescr with the profile the scanner found.
        /// </summary>
        public bool InitialTest()
        {
            // When the scanner found no working profile, no request is sent.
            if (!m_config.validProperties)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} no working SNMP profile", m_ip);
                return false;
            }
            // True only when sysDescr comes back as a real value.
            return Get(SYS_DESCR) != null;
        }

        public bool PrecheckInitialTest(out string errorMessage)
        {
            if (!m_config.validProperties)
            {
                errorMessage = "SNMP not enabled or no SNMP profile answered; ";
                return false;
            }
            // For example "SNMP v2 port 161", used as the start of every message below.
            string snmp = string.Format("SNMP v{0} port {1}", m_config.SNMPVersion, Port);
            try
            {
                // Calls Request directly instead of Get so that the exception text can reach
                // errorMessage.
                List<SnmpValue> values = Request(SNMPQueryType.Get, SYS_DESCR);
                if (values.Count == 1 && values[0].Text != null)
                {
                    errorMessage = snmp + " accessible; ";
                    return true;
                }
                // The device answered, but with noSuchObject or an unexpected number of values.
                errorMessage = snmp + " accessible, sysDescr not readable; ";
            }
            catch (Exception e)
            {
                errorMessage = snmp + " not accessible; " + e.Message;
            }
            return false;
        }

        /// <summary>
        /// The dictionary must already exist; keys already present are overwritten.
        /// </summary>
        public void ScanAsset(ref Dictionary<SNMPQueries, ArrayList> results)
        {
            results[SNMPQueries.SNMPOperatingSystem] = OperatingSystem();
            results[SNMPQueries.Network] = Network();
            results[SNMPQueries.CPU] = Processors();
            results[SNMPQueries.RAM] = Memory();
            results[SNMPQueries.LD] = LogicalDisks();
            results[SNMPQueries.MAD] = Disks();
            // hrSWRunName gives one row per running process, keyed by its index.
            results[SNMPQueries.SW] = Table("Index", new[] { "Name" }, HR_SWRUN_NAME);
        }

        public void ScanIMR(ref Dictionary<SNMPQueries, ArrayList> results)
        {
            // RAID rows carry no index key, only the two adapter columns.
            results[SNMPQueries.RAID] = Table(null, new[] { "controllername", "serialnumber" }, RAID_ADAPTER_MODEL, RAID_ADAPTER_SERIAL);
            results[SNMPQueries.DELLRAIDCONTROLLERBATTERY] = Table("batteryindex", new[] { "controllerindex" }, DELL_BATTERY_CONTROLLER);
            results[SNMPQueries.INT] = Table("Index", new[] { "Descr", "Type", "ifSpeed", "ifAlias" }, IF_DESCR, IF_TYPE, IF_SPEED, IF_ALIAS);
            results[SNMPQueries.INT64] = Interfaces64();
            results[SNMPQueries.MIB] = MibObjects();
            results[SNMPQueries.CUCM] = Table("Index", new[] { "ccmName", "ccmVersion" }, CCM_NAME, CCM_VERSION);
            results[SNMPQueries.phyEntity] = Table("Index", new[] { "Model", "Serialnumber", "Manufacturer" }, ENT_MODEL, ENT_SERIAL, ENT_MANUFACTURER);
            // A single row describing the profile that worked.
            results[SNMPQueries.SNMPSUCCESS] = new ArrayList { Profile() };
        }

        private ArrayList OperatingSystem()
        {
            ArrayList rows = new ArrayList();
            // No row at all when sysDescr is not answered.
            string caption = Get(SYS_DESCR);
            if (caption != null)
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                row["Caption"] = caption;
                string version = Get(FORTIGATE_VERSION);
                // Version is present only on devices that answer the FortiGate object.
                if (version != null)
                    row["Version"] = version;
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// One row per interface and IP address (an interface without address gives one row with IPAddr "").
        /// </summary>
        private ArrayList Network()
        {
            ArrayList rows = new ArrayList();
            // Both lookups are walked once before the loop and then only read.
            Dictionary<string, SnmpValue> physAddresses = Walk(IF_PHYSADDRESS);
            Dictionary<string, SnmpValue> addressIfIndex = Walk(IP_ADENTIFINDEX);
            foreach (KeyValuePair<string, SnmpValue> descr in Walk(IF_DESCR))
            {
                SnmpValue physAddress;
                // For example, bytes 00 1A 2B 3C 4D 5E give "00-1A-2B-3C-4D-5E", which becomes
                // "001a2b3c4d5e"; with no ifPhysAddress row the MAC is "".
                string mac = physAddresses.TryGetValue(descr.Key, out physAddress)
                    ? BitConverter.ToString(physAddress.Bytes).Replace("-", "").ToLowerInvariant() : string.Empty;
                List<string> addresses = new List<string>();
                foreach (KeyValuePair<string, SnmpValue> address in addressIfIndex)
                {
                    if (address.Value.Text == descr.Key)
                        addresses.Add(address.Key);
                }
                // The placeholder still gives the interface one row.
                if (addresses.Count == 0)
                    addresses.Add(string.Empty);
                foreach (string address in addresses)
                {
                    Dictionary<string, string> row = new Dictionary<string, string>();
                    row["Index"] = descr.Key;
                    row["Description"] = descr.Value.Text;
                    row["PhyAddr"] = mac;
                    row["IPAddr"] = address;
                    rows.Add(row);
                }
            }
            return rows;
        }

        private ArrayList Processors()
        {
            ArrayList rows = new ArrayList();
            Dictionary<string, SnmpValue> descriptions = Walk(HR_DEVICE_DESCR);
            foreach (KeyValuePair<string, SnmpValue> type in Walk(HR_DEVICE_TYPE))
            {
                // Only rows whose hrDeviceType is hrDeviceProcessor become rows.
                if (type.Value.Text != HR_DEVICE_PROCESSOR)
                    continue;
                Dictionary<string, string> row = new Dictionary<string, string>();
                row["Index"] = type.Key;
                // Text gives "" when the description column has no cell at this index.
                row["Description"] = Text(descriptions, type.Key);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// The hrStorageRam row: allocation unit (bytes) and size (in units).
        /// </summary>
        private ArrayList Memory()
        {
            ArrayList rows = new ArrayList();
            // Usually one row matches; each match gives its own row.
            foreach (KeyValuePair<string, SnmpValue> type in Walk(HR_STORAGE_TYPE))
            {
                if (type.Value.Text != HR_STORAGE_RAM)
                    continue;
                Dictionary<string, string> row = new Dictionary<string, string>();
                // Walk is called inside the loop, but only the first call reaches the device;
                // later calls read the cache.
                row[RamUnit] = Text(Walk(HR_STORAGE_UNITS), type.Key);
                row[RamUnitCount] = Text(Walk(HR_STORAGE_SIZE), type.Key);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Every hrStorage row; DriveType is the hrStorageType OID.
        /// </summary>
        private ArrayList LogicalDisks()
        {
            ArrayList rows = new ArrayList();
            foreach (KeyValuePair<string, SnmpValue> type in Walk(HR_STORAGE_TYPE))
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                row["Index"] = type.Key;
                // The key "Volumn" is used as it stands.
                row["Volumn"] = Text(Walk(HR_STORAGE_DESCR), type.Key);
                row["UnitSize"] = Text(Walk(HR_STORAGE_UNITS), type.Key);
                row["UnitCount"] = Text(Walk(HR_STORAGE_SIZE), type.Key);
                // The hrStorageType OID text is stored as is, not mapped to a name.
                row["DriveType"] = type.Value.Text;
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// hrDiskStorage rows: media type and access codes as numbers, capacity in KB, the device's description.
        /// </summary>
        private ArrayList Disks()
        {
            ArrayList rows = new ArrayList();
            // Rows come from hrDiskStorageTable, whose index is shared with hrDeviceTable, so the
            // description is found under the same key.
            foreach (KeyValuePair<string, SnmpValue> media in Walk(HR_DISK_MEDIA))
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                row["Description"] = Text(Walk(HR_DEVICE_DESCR), media.Key);
                row["Type"] = media.Value.Text;
                row["Capability"] = Text(Walk(HR_DISK_ACCESS), media.Key);
                row["Capacity"] = Text(Walk(HR_DISK_CAPACITY), media.Key);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// ifXTable rows, ifSpeed64 from ifHighSpeed (Mbit/s) in bit/s like ifSpeed.
        /// </summary>
        private ArrayList Interfaces64()
        {
            ArrayList rows = new ArrayList();
            foreach (KeyValuePair<string, SnmpValue> speed in Walk(IF_HIGHSPEED))
            {
                ulong mbits;
                Dictionary<string, string> row = new Dictionary<string, string>();
                row["Index64"] = speed.Key;
                row["Descr64"] = Text(Walk(IF_DESCR), speed.Key);
                row["Type64"] = Text(Walk(IF_TYPE), speed.Key);
                row["ifAlias64"] = Text(Walk(IF_ALIAS), speed.Key);
                // For example, ifHighSpeed "1000" gives "1000000000"; a missing or non-numeric
                // value gives "".
                row["ifSpeed64"] = ulong.TryParse(speed.Value.Text, out mbits) ? (mbits * 1000000).ToString() : string.Empty;
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// The job's MIB objects (MIBOID.Index); an object the device lacks gives no row.
        /// </summary>
        private ArrayList MibObjects()
        {
            ArrayList rows = new ArrayList();
            foreach (NAMIBSetting setting in m_mibOids)
            {
                // For example, MibOid "1.3.6.1.2.1.1.5." with Index "0" gives "1.3.6.1.2.1.1.5.0";
                // an empty Index uses MibOid unchanged.
                string oid = string.IsNullOrEmpty(setting.Index) ? setting.MibOid : setting.MibOid.TrimEnd('.') + "." + setting.Index;
                string value = Get(oid);
                // A null value comes from a missing object, an error, or no answer; in each case
                // the setting gives no row.
                if (value == null)
                    continue;
                Dictionary<string, string> row = new Dictionary<string, string>();
                row["MIBOID"] = setting.MibOid;
                row["Index"] = setting.Index;
                row["Value"] = value;
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// The profile that worked, in the keys of the snmpdiscoveryresult table.
        /// </summary>
        private Dictionary<string, string> Profile()
        {
            // The v3 settings are read only where IsV3 holds, so for v1 and v2c those columns are
            // "".
            SNMPV3Properties v3 = m_config.v3;
            Dictionary<string, string> row = new Dictionary<string, string>();
            row["version"] = m_config.SNMPVersion;
            // The row holds the working credentials, including passwords, exactly as configured.
            row["community"] = IsV3 ? string.Empty : m_config.SNMPCommunity;
            row["userName"] = IsV3 ? v3.snmpV3UserName : string.Empty;
            row["contextName"] = IsV3 ? v3.snmpContextName : string.Empty;
            row["authType"] = IsV3 ? v3.snmpV3AuthType : string.Empty;
            row["authPassword"] = IsV3 ? v3.snmpV3AuthPassword : string.Empty;
            row["encryptionType"] = IsV3 ? v3.snmpV3EncryptionType : string.Empty;
            row["encryptionPassword"] = IsV3 ? v3.snmpV3EncryptionPassword : string.Empty;
            row["port"] = Port.ToString();
            // Retry and timeout come from the settings of the version in use.
            row["retry"] = (IsV3 ? v3.snmpV3Retry : m_config.SNMPRetry).ToString();
            row["timeout"] = (IsV3 ? v3.snmpV3Timeout : m_config.SNMPTimeout).ToString();
            return row;
        }

        /// <summary>
        /// One row per row of the first column: the row index under indexKey (unless null), then each column's value under its key.
        /// </summary>
        private ArrayList Table(string indexKey, string[] keys, params string[] columns)
        {
            ArrayList rows = new ArrayList();
            // The first column decides which rows exist; the other columns are looked up by the
            // same index and give "" when they have no cell there.
            foreach (KeyValuePair<string, SnmpValue> cell in Walk(columns[0]))
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                if (indexKey != null)
                    row[indexKey] = cell.Key;
                // keys[i] names columns[i], so keys must have at least as many entries as columns.
                for (int i = 0; i < columns.Length; i++)
                    row[keys[i]] = Text(Walk(columns[i]), cell.Key);
                rows.Add(row);
            }
            return rows;
        }

        private static string Text(Dictionary<string, SnmpValue> column, string index)
        {
            SnmpValue value;
            // Walk never stores a null Text, so a walked column gives either its text or "" here.
            return column.TryGetValue(index, out value) ? value.Text : string.Empty;
        }

        /// <summary>
        /// The value of one object, or null when the device lacks it or does not answer.
        /// </summary>
        private string Get(string oid)
        {
            try
            {
                List<SnmpValue> values = Request(SNMPQueryType.Get, oid);
                // Exactly one value is expected; a noSuch or endOfMibView answer has null Text, so
                // the result is null.
                return values.Count == 1 ? values[0].Text : null;
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} SNMP get {1} failed: {2}", m_ip, oid, e.Message);
                return null;
            }
        }

        /// <summary>
        /// One column of a table, by row index (the OID arcs after the column), walked with GetBulk
        /// (GetNext in v1) until the answers leave the column; each column is walked once per probe.
        /// </summary>
        private Dictionary<string, SnmpValue> Walk(string column)
        {
            Dictionary<string, SnmpValue> rows;
            // A cached column is returned as it was stored, even if its walk ended early after an
            // error.
            if (m_columns.TryGetValue(column, out rows))
                return rows;
            rows = new Dictionary<string, SnmpValue>();
            // The trailing dot keeps column ...2.2.1.2 from matching OIDs under ...2.2.1.20.
            string prefix = column + ".";
            string current = column;
            try
            {
                bool more = true;
                while (more)
                {
                    // v1 has no GetBulk, so it walks one GetNext per row; v2 and v3 use GetBulk.
                    List<SnmpValue> values = Request(m_config.SNMPVersion == "1" ? SNMPQueryType.GetNext : SNMPQueryType.GetBulk, current);
                    // An empty answer ends the walk.
                    more = values.Count > 0;
                    foreach (SnmpValue value in values)
                    {
                        // The walk stops at an exception value, at an OID outside the column, or
                        // at an OID not after the current one; the last case stops a device that
                        // repeats itself from looping forever.
                        if (value.Text == null || !value.Oid.StartsWith(prefix) || CompareOids(value.Oid, current) <= 0)
                        {
                            more = false;
                            break;
                        }
                        // The key is the index after the column, for example
                        // "1.3.6.1.2.1.2.2.1.2.3" gives "3".
                        rows[value.Oid.Substring(prefix.Length)] = value;
                        // The next request continues after the last OID accepted.
                        current = value.Oid;
                    }
                }
            }
            catch (Exception e)
            {
                // v1 ends a walk past the last object with noSuchName
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} SNMP walk of {1} ended after {2} rows: {3}", m_ip, column, rows.Count, e.Message);
            }
            // Stored even when empty or partial, so a failed column is not asked for again.
            m_columns[column] = rows;
            return rows;
        }

        /// <summary>
        /// Compares arc by arc as numbers: "1.10" sorts after "1.9", and "1.3" sorts before
        /// "1.3.1". A non-numeric arc makes ulong.Parse throw, which Walk catches.
        /// </summary>
        private static int CompareOids(string a, string b)
        {
            string[] x = a.Split('.');
            string[] y = b.Split('.');
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                int order = ulong.Parse(x[i]).CompareTo(ulong.Parse(y[i]));
                if (order != 0)
                    return order;
            }
            return x.Length.CompareTo(y.Length);
        }

        /// <summary>
        /// One Get, GetNext or GetBulk for one OID, through the library of the profile's version.
        /// </summary>
        private List<SnmpValue> Request(SNMPQueryType type, string oid)
        {
            List<SnmpValue> values = new List<SnmpValue>();
            if (IsV3)
            {
                // The shared request is changed on every call: its query type and its single OID
                // are reset each time.
                SNMPRequest request = V3Request();
                request.QueryType = type;
                request.OIDs.Clear();
                request.OIDs.Add(oid);
                // A new manager is made and disposed for each query.
                using (SNMPManager manager = new SNMPManager())
                {
                    SNMPResponse response = manager.Query(request);
                    // A protocol or transport error becomes an exception; Get turns it into null,
                    // and Walk ends there.
                    if (response.ErrorNumber != 0)
                        throw new GenericException(response.ErrorDescription);
                    foreach (COID coid in response.OIDs)
                    {
                        bool exists = coid.ValueType != SNMPValueType.NoSuchObject && coid.ValueType != SNMPValueType.NoSuchInstance
                            && coid.ValueType != SNMPValueType.EndOfMibView;
                        // Exception values keep their OID but get null Text, which is how Get and
                        // Walk recognise them.
                        values.Add(new SnmpValue { Oid = coid.OID, Text = exists ? Convert.ToString(coid.Value) : null, Bytes = coid.Bytes });
                    }
                }
                return values;
            }

            // v3 was handled above, so here any version other than "2" is sent as v1.
            SnmpVersion version = m_config.SNMPVersion == "2" ? SnmpVersion.Ver2 : SnmpVersion.Ver1;
            // The community fills both community arguments of the target; retry and timeout come
            // from the v1/v2c settings.
            CTarget target = new CTarget(new UdpAddress(m_ip.ToString(), m_config.SNMPPort), version,
                m_config.SNMPCommunity, m_config.SNMPCommunity, m_config.SNMPRetry, m_config.SNMPTimeout);
            PduType pduType = type == SNMPQueryType.Get ? PduType.Get : type == SNMPQueryType.GetNext ? PduType.GetNext : PduType.GetBulk;
            // The SNMP++ session is opened for IPv6 when the device address is IPv6.
            using (Snmp snmp = new Snmp(m_ip.AddressFamily == AddressFamily.InterNetworkV6))
            {
                Pdu pdu = new Pdu(pduType, new Oid(oid));
                // Set on every PDU but used only by GetBulk.
                pdu.MaxRepetitions = MAX_REPETITIONS;
                foreach (Vb vb in snmp.Invoke(pdu, target).Vbs)
                {
                    // Syntaxes from SMI_NOSUCHOBJECT upward are treated as exception values and
                    // get null Text.
                    bool exists = vb.Value.SmiSyntax < SnmpConstants.SMI_NOSUCHOBJECT;
                    values.Add(new SnmpValue { Oid = vb.Oid.ToString(), Text = exists ? vb.Value.ToString() : null, Bytes = vb.Value.Bytes });
                }
            }
            return values;
        }

        /// <summary>
        /// The v3 request of this probe, its session (engine, keys) kept for all its queries.
        /// </summary>
        private SNMPRequest V3Request()
        {
            // Built once per probe, so every v3 query reuses the same request and its session
            // handle.
            if (m_v3Request != null)
                return m_v3Request;
            SNMPV3Properties v3 = m_config.v3;
            SNMPRequest request = new SNMPRequest();
            request.IPAddress = m_ip.ToString();
            request.TargetPort = v3.snmpV3Port;
            // snmpV3Timeout is read as milliseconds.
            request.Timeout = TimeSpan.FromMilliseconds(v3.snmpV3Timeout);
            request.Retries = v3.snmpV3Retry;
            request.SNMPVersion = 3;
            request.MaxReps = MAX_REPETITIONS;
            request.SessionHandle.Username = v3.snmpV3UserName;
            request.SessionHandle.ContextName = v3.snmpContextName;
            request.SessionHandle.AuthPassword = v3.snmpV3AuthPassword;
            request.SessionHandle.EncryptionPassword = v3.snmpV3EncryptionPassword;
            // Matching ignores case, so "md5" selects MD5; any other text, null included, gives
            // None.
            switch ((v3.snmpV3AuthType ?? string.Empty).ToUpperInvariant())
            {
                case "MD5": request.SessionHandle.AuthType = SNMPAuth.MD5; break;
                case "SHA1": request.SessionHandle.AuthType = SNMPAuth.SHA1; break;
                default: request.SessionHandle.AuthType = SNMPAuth.None; break;
            }
            // The names must match with their spaces: "AES 128" selects AES128, but "AES128" gives
            // None.
            switch ((v3.snmpV3EncryptionType ?? string.Empty).ToUpperInvariant())
            {
                case "DES 56": request.SessionHandle.PrivacyType = SNMPPriv.DES; break;
                case "AES 128": request.SessionHandle.PrivacyType = SNMPPriv.AES128; break;
                case "AES 192": request.SessionHandle.PrivacyType = SNMPPriv.AES192; break;
                case "AES 256": request.SessionHandle.PrivacyType = SNMPPriv.AES256; break;
                default: request.SessionHandle.PrivacyType = SNMPPriv.None; break;
            }
            // With no authentication the level is NoAuthNoPriv even when a privacy type is set;
            // with authentication but no privacy it is AuthNoPriv.
            request.SessionHandle.SecurityFlag = request.SessionHandle.AuthType == SNMPAuth.None ? SNMPv3SecurityOption.NoAuthNoPriv
                : request.SessionHandle.PrivacyType == SNMPPriv.None ? SNMPv3SecurityOption.AuthNoPriv : SNMPv3SecurityOption.AuthPriv;
            m_v3Request = request;
            return m_v3Request;
        }
    }
}
