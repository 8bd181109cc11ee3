/*
 * Runs the discovery scan for one IP address, with an SNMP credential choice made once at
 * construction and a directory lookup of computers shared by all scanners. Each constructor copies
 * the target and its settings, loads WMI and AMT credentials from the global credential config,
 * and walks the SNMP profiles in `prop`, keeping the first that answers a test. A thread timer,
 * when created, re-arms itself until the work item has outlived its allowed minutes, then raises
 * the completion handler with a "timeout" result. `GetADSIResult` fills a static cache of
 * operating-system data keyed by lowercase computer name under a lock, and refreshes it after 23
 * hours.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Net;
using static System.Net.Mime.MediaTypeNames;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;

using log4net;
using log4net.Core;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.Threading;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.probe;
using dradaria.agent.module.asset;

using System.DirectoryServices;

/// <summary>
/// Asset Discovery Probe header
/// </summary>
namespace dradaria.agent.module.asset
{
    /// <summary>
    /// Probe class to retrieve asset information of the computer
    /// </summary>
    public partial class NAAssetScanner
    {
        #region Constant  Definition
        private const string DEFAULT_PROVIDER = "LDAP://";
        private const string DEFAULT_NAMINGCONTEXT = "rootDSE";

        /// <summary>
        /// Age in hours at which the cached directory results are dropped and rebuilt; the check is
        /// `&gt;=`, so a cache exactly 23.0 hours old is already refreshed.
        /// </summary>
        private const int UpdateThresholdInHour = 23;
        #endregion //Constant Definitions
        #region property
        public string SystemEnclosureSerialNumber { get; set; }
        public string SerialNumberHelper { get; set; }
        public string HostName
        {
            get { return m_host; }
        }
        public string ScanIP
        {
            get { return m_ScanIP; }
        }

        public string FQDN
        {
            get { return fqdn; }
        }

        /// <summary>
        /// Timer callback that enforces the maximum run time. It reads m_workItemInfo, so that
        /// field must be set before the timer is started.
        /// </summary>
        public void OnTimerEvent(object stateInfo)
        {
            // Elapsed whole minutes since the work item began; the cast truncates, so 60.9 minutes
            // counts as 60 and does not exceed a limit of 60.
            int currentDuration = (int)(new TimeSpan(DateTime.Now.Ticks).Subtract(new TimeSpan(m_workItemInfo.ExecutionTimestamp.Ticks)).TotalMinutes);
            // Strictly greater than: with a limit of 60 minutes, the scan times out only once 61
            // or more whole minutes have passed.
            if (currentDuration > DiscoveryConfig.Instance.MaxThreadLiveTime)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat("Scan {0} reaches the max live time({1} ticks), the scan history is {2}", m_ScanIP, m_MaxLiveTime, m_history);
                // Once reported as timed out the timer is not re-armed, so the callback does not
                // fire again.
                TimeoutScanner();
            }
            else
                m_Timer.Change(m_MaxLiveTime, 0);
        }
        #endregion // On TimerEvent

        #region Timeout Scanner()
        /// <summary>
        /// Time out scanner
        /// </summary>
        private void TimeoutScanner()
        {
            // Raises the completion handler with a "timeout" result for this address.
            // scanCompleteHandler must already be assigned, because it is invoked directly.
            if (logger.IsDebugEnabled)
                logger.DebugFormat("{0} NAAssetScanner stopped (timed out)", m_ScanIP );

            //报告关闭事件
            NAAssetScannerCompleteEventArgs args = new NAAssetScannerCompleteEventArgs(m_ipaddr, "timeout");
            // The handler runs synchronously on the timer thread that detected the overrun.
            scanCompleteHandler(this, args);
        }
        #endregion

        #region StopScanner()
        /// <summary>
        /// Completes the scanner event.  Triggers events with success or with-error message
        /// </summary>
        private void StopScanner() {
            // Raises the completion handler for this address with the result string "nok". As in
            // TimeoutScanner, scanCompleteHandler must be assigned before this is called.
            if (logger.IsDebugEnabled)
                logger.DebugFormat("{0} NAAssetScanner stopped", m_ScanIP);

            NAAssetScannerCompleteEventArgs args = new NAAssetScannerCompleteEventArgs(m_ipaddr, "nok");
            scanCompleteHandler(this, args); 
        }

        #region GetADSIResult()

        /// <summary>
        /// Returns the shared cache of directory computer records, rebuilding it when it is empty
        /// or stale. The lock on the cache object serializes callers, so only one of them runs the
        /// directory query while the others wait and then see the filled cache.
        /// </summary>
        private static Hashtable GetADSIResult()
        {
            bool lockTaken = false;
            try
            {
                // The `ref lockTaken` form records whether the lock was really acquired, so the
                // finally block releases it only in that case.
                Monitor.Enter(m_ADSIResults, ref lockTaken);

                TimeSpan span = System.DateTime.Now - lastUpdated;
                if (span.TotalHours >= UpdateThresholdInHour)
                    // the last update is over 23 hours ago, then clear the data and re-scan
                    m_ADSIResults.Clear();

                // Check, if the cache is empty, then re-scan then results are got
                if (m_ADSIResults.Count == 0)
                {
                    // Scan 3 times, exist if it is successful
                    for (int i = 0; i < 3; i++)
                    {
                        // Up to three query passes with a one-second pause between failures. A
                        // failed pass can leave entries from records it had already read, and the
                        // next pass skips those names as duplicates.
                        if (ADSIPreScan())
                            break;

                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("ADSIPreScan failed, retry {0}", i);

                        Thread.Sleep(1000);
                    }

                    // Stamped even when all three passes fail. An empty cache still forces a new
                    // query on the next call, because the Count == 0 test is made regardless of
                    // the timestamp.
                    lastUpdated = DateTime.Now;
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(m_ADSIResults);
            }

            // The shared table itself is returned after the lock is released.
            return m_ADSIResults;
        }
        #endregion




        #region ADSIPreScan()
        /// <summary>
        /// Queries the domain's Computers container and adds one attribute dictionary per computer
        /// to m_ADSIResults. It returns true when the search returns a result collection, including
        /// one with no usable entries, and false when any exception is thrown. It does not clear
        /// the cache, so it depends on GetADSIResult clearing the cache and holding the lock.
        /// </summary>
        private static bool ADSIPreScan()
        {
            // pre-scan ADSI before start all scanners, cache results.

            if (logger.IsDebugEnabled)
                logger.Debug("ADSI pre-scan started");

            bool result = false; ;
            try
            {
                string strDefaultNamingContext;
                // Binds with Secure authentication and null user and password, so the bind uses
                // the identity of the running process.
                using (DirectoryEntry rootDSE = new DirectoryEntry(string.Format("{0}{1}",
                    DEFAULT_PROVIDER,
                    DEFAULT_NAMINGCONTEXT),
                    null,
                    null,
                    AuthenticationTypes.Secure))
                {
                    object strObjValue = rootDSE.Properties["defaultNamingContext"].Value;
                    // If the attribute cannot be read, the exception is caught below and the pass
                    // returns false.
                    strDefaultNamingContext = strObjValue.ToString();

                    if (logger.IsDebugEnabled)
                        logger.DebugFormat("ADSI pre-scan GetComputerAttributes: DirectoryEntry  DefaultDomain({0}):",
                            strDefaultNamingContext);
                }

                using (DirectoryEntry computers = new DirectoryEntry(string.Format("{0}{1}{2}",
                        DEFAULT_PROVIDER,
                        "CN=Computers,",
                        strDefaultNamingContext),
                        null,
                        null,
                        AuthenticationTypes.Secure))
                {
                    //ADSI all checks out, begin searching
                    using DirectorySearcher DS = new DirectorySearcher(computers);
                    // Subtree scope also returns computer objects in containers nested below
                    // Computers.
                    DS.SearchScope = SearchScope.Subtree;
                    DS.Filter = "(objectClass=computer)";
                    // Only these four attributes are fetched. Name and operatingSystem are
                    // required below, and the version and service pack are added only when they
                    // are present.
                    DS.PropertiesToLoad.Add("Name");
                    DS.PropertiesToLoad.Add("operatingSystem");
                    DS.PropertiesToLoad.Add("operatingSystemVersion");
                    DS.PropertiesToLoad.Add("operatingSystemServicePack");

                    //get the results here.
                    using SearchResultCollection results = DS.FindAll();
                    // Any returned collection counts as success, even one that yields no cached
                    // entries.
                    if (results != null)
                    {
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("ADSI pre-scan retrieved {0} devices information", results.Count);

                        // such enough information retrieved.
                        int cachedCount = 0;
                        // Records without a name or without an operating system are skipped, so
                        // every cached dictionary has NAME, OS and DOMAIN entries.
                        foreach (SearchResult item in results)
                        {
                            string strName = "";
                            string strNameOS = "";
                            if (item.Properties.Contains("Name"))
                            {
                                // Only the first value of the attribute is used.
                                strName = item.Properties["Name"][0].ToString();
                            }
                            if (string.IsNullOrEmpty(strName))
                                continue;

                            if (item.Properties.Contains("operatingSystem"))
                            {
                                strNameOS = item.Properties["operatingSystem"][0].ToString();
                            }
                            if (string.IsNullOrEmpty(strNameOS))
                                continue;

                            Dictionary<ADSI_ATTRIBUTES, string> adsiResult = new Dictionary<ADSI_ATTRIBUTES, string>();
                            adsiResult.Add(ADSI_ATTRIBUTES.NAME, strName);
                            adsiResult.Add(ADSI_ATTRIBUTES.OS, strNameOS);
                            // DOMAIN holds the naming context in its distinguished-name form, such
                            // as "DC=corp,DC=local", not a dotted domain name.
                            adsiResult.Add(ADSI_ATTRIBUTES.DOMAIN, strDefaultNamingContext);

                            if (item.Properties.Contains("operatingSystemVersion"))
                            {
                                adsiResult.Add(ADSI_ATTRIBUTES.OS_VERSION, item.Properties["operatingSystemVersion"][0].ToString());
                            }
                            if (item.Properties.Contains("operatingSystemServicePack"))
                            {
                                adsiResult.Add(ADSI_ATTRIBUTES.OS_SP, item.Properties["operatingSystemServicePack"][0].ToString());
                            }

                            // Avoid duplicate devices records added
                            if (!m_ADSIResults.ContainsKey(strName.ToLower()))
                            {
                                // The key is lowercased, so "PC01" and "pc01" are the same entry
                                // and the first record read is the one kept.
                                m_ADSIResults.Add(strName.ToLower(), adsiResult);
                                // Counts only entries newly added, so the debug line after a
                                // skipped duplicate repeats the previous count.
                                cachedCount++;
                            }

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("ADSI pre-scan {0}th device GetComputerAttributes: Name({1}), OS({2})",
                                    cachedCount, strName, adsiResult[ADSI_ATTRIBUTES.OS]);
                        }

                        // Logs the total size of the cache, which can include entries from an
                        // earlier failed pass.
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("ADSI pre-scan cached {0} devices information",
                                m_ADSIResults.Count);

                        // With no exception and a collection returned, GetADSIResult stops
                        // retrying.
                        result = true;
                    }
                    else
                    {
                        if (logger.IsDebugEnabled)
                            logger.Debug("ADSI pre-scan retrieved 0 devices information");
                    }
                }
            }
            catch (DirectoryServicesCOMException e)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("ADSI pre-scan: DirectoryServicesCOMException {0}", e.ToString());

                // False makes GetADSIResult wait one second and try again, up to three passes in
                // all.
                result = false;
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("ADSI pre-scan: DirectoryServicesCOMException {0}", e.ToString());

                // Any other failure, such as a missing naming-context value, also ends the pass as
                // a failure.
                result = false;
            }

            return result;
        }
        #endregion

        #endregion // Call completion

        #region data members
        private string m_host = "";
        private string fqdn = "";
        private DateTime m_start;
        private IPAddress m_ipaddr;
        private bool isEsx;
        private bool isMacOrLinuxDevice;
        private string m_wmiUserName = "";
        private string m_wmiPassword = "";
        private string m_AMTUserName = "";
        private string m_AMTPassword = "";
        private string passwordSsh;
        /// <summary>
        /// The SNMP profile in use. InitializeScanProperty overwrites it while testing profiles and
        /// replaces it with the tested copy when a profile succeeds.
        /// </summary>
        SnmpProperties snmpCfg = new SnmpProperties();
        SnmpDiscoveryConfig snmpDiscoveryConfig = new SnmpDiscoveryConfig();
        private List<SNMPV3Properties> v3PropertyList = new List<SNMPV3Properties>();
        private bool m_isProbeTaggingEnabled = true;
        private string m_ScanIP = "";
        private string m_hyperVNameSpace = "";
        /// <summary>
        /// The default is overwritten by both parameterized constructors, which compute it from the
        /// configured minutes.
        /// </summary>
        private int m_MaxLiveTime = 3600000; //60 minutes
        private string m_history = "";
        private string agentFolder = "";
        private string probeFolder = "";
        private string branovikFolderProbe = "";
        private string branovikFolderAgent = "";
        private string driveProbe = "";
        private string driveAgent = "";
        private string targetPath = "";
        private string branovikFolderPath = "";
        private string tagValueWMI = "";
        private string tagValueReg = "";
        private string tagValueFile = "";

        private NAScanEngineStatus m_Ping;
        private NAScanEngineStatus wmiScanStatus;
        private NAScanEngineStatus m_NetBIOS;
        private NAScanEngineStatus snmpStatus;
        private NAScanEngineStatus m_VMWare;
        private NAPortProbe portProbe = null;
        private NAWmiProbe wmiProbe = null;
        private NANetBIOSProbe nbtProbe = null;
        private NASnmpProbe snmpProbe = null;
        private NAPingProbe pingProbe = null;
        private NABackupProbe asigra_backupProbe = null;
        private Dictionary<NAWmiProbe.WMI_QUERIES, ArrayList> wmiResults = null;
        private Dictionary<NANetBIOSProbe.NBT_ATTRIBUTES, string> nbtResults = null;
        private Dictionary<NAPingProbe.PING_QUERIES, List<Dictionary<NAPingProbe.PING_ATTRIBUTES, string>>> pingResults = null;
        private Dictionary<NASnmpProbe.SNMPQueries, ArrayList> snmpResults = null;
        private Dictionary<NABackupProbe.BACKUP_TYPES, List<Dictionary<string, string>>> backupResults = null;
        private Dictionary<string, string> alDiscoveryPrecheck = null;
        private ArrayList portResults = null;
        private List<T_CimData> tCims = null;
        private List<T_KeyValuePair> tKeyValuePairs = null;
        private T_DiscoverService[] m_ports;
        private ArrayList m_miboids;
        private Hashtable m_prop;
        private Boolean m_isSnmpEnabled;
        /// <summary>
        /// Stays null when createTimer is false or when the parameterless constructor is used, so
        /// no timeout checking happens for those instances.
        /// </summary>
        private Timer m_Timer = null;
        private string scheduletype;
        private bool parseLocSuccessed = false;
        /// <summary>
        /// Receives the "timeout" and "nok" completion results; it is called without a null check.
        /// </summary>
        private NAAssetScannerCompleteHandler scanCompleteHandler;

        /// <summary>
        /// Public so its owner can attach the work item. OnTimerEvent reads its ExecutionTimestamp
        /// as the start of the run.
        /// </summary>
        public NASWorkItemInfo m_workItemInfo = null;

        public DateTime StartTime
        {
            get { return m_start; }
        }
        public string Scheduletype
        {
            get { return scheduletype; }
            set { scheduletype = value; }
        }
        #endregion
        #region constructor
        /// <summary>
        /// A call with exactly five arguments binds to this overload, because C# prefers it over
        /// the one whose optional parameter would be omitted. This overload always creates the
        /// timer.
        /// </summary>
        public NAAssetScanner(IPAddress ipaddr, T_DiscoverService[] ports, ArrayList miboids, Hashtable prop, string scheduletype)
        {
            // The target and the property table must be stored before InitializeScanProperty runs,
            // because it reads m_prop.
            m_ScanIP = ipaddr.ToString();
            m_ipaddr = ipaddr;
            m_ports = ports;
            m_miboids = miboids;
            m_prop = prop;
            InitializeConfiguration();
            InitializeScanProperty();

            // This Timer constructor leaves the timer unstarted with an infinite due time; it does
            // not fire until a Change call arms it.
            m_Timer = new Timer(this.OnTimerEvent);
            // Minutes converted to milliseconds: 60 gives 60 × 60 × 1000 = 3,600,000, the same as
            // the field default.
            m_MaxLiveTime = DiscoveryConfig.Instance.MaxThreadLiveTime * 60 * 1000;

            this.Scheduletype = scheduletype;

            if (logger.IsDebugEnabled)
                logger.DebugFormat("NAAssetScanner {0} Constructor, ScheduleType : {1}", m_ScanIP, this.Scheduletype);



        }

        /// <summary>
        /// NAAssetScanner constructor
        /// </summary>
        /// <param name="ipaddr"></param>
        /// <param name="ports"></param>
        /// <param name="miboids"></param>
        /// <param name="prop"></param>
        /// <param name="scheduletype">Parameter added for specifying the call type as manual or Scheduled</param>
        public NAAssetScanner(IPAddress ipaddr, T_DiscoverService[] ports, ArrayList miboids, Hashtable prop, string scheduletype, bool createTimer = true)
        {
            // Same set-up as the five-argument overload, except that the timer can be left out.
            m_ScanIP = ipaddr.ToString();
            m_ipaddr = ipaddr;
            m_ports = ports;
            m_miboids = miboids;
            m_prop = prop;
            InitializeConfiguration();
            InitializeScanProperty();

            if (createTimer)
            {
                m_Timer = new Timer(this.OnTimerEvent);
            }

            // Computed even without a timer, so the value matches the configured limit on every
            // instance.
            m_MaxLiveTime = DiscoveryConfig.Instance.MaxThreadLiveTime * 60 * 1000;


            this.Scheduletype = scheduletype;

            if (logger.IsDebugEnabled)
                logger.DebugFormat("NAAssetScanner {0} Constructor, ScheduleType : {1}", m_ScanIP, this.Scheduletype);

        }


        /// <summary>
        /// Constructor to be called for checking which SNMP credentials did not work
        /// </summary>
        public NAAssetScanner()
        {

        }


        #endregion
        #region method
        /// <summary>
        /// The entrance to get the initialize configuration of the scan engine
        /// </summary>
        private void InitializeConfiguration()
        {
            // Each credential is copied only when it is non-null, so a missing value leaves the
            // field as an empty string rather than null.
            if (null != CredentialsConfig.Instance.AgentUserName)
            {
                m_wmiUserName = CredentialsConfig.Instance.AgentUserName;
            }

            if (null != CredentialsConfig.Instance.AgentPassword)
            {
                m_wmiPassword = CredentialsConfig.Instance.AgentPassword;
            }

            if (null != CredentialsConfig.Instance.AMTUserName)
            {
                m_AMTUserName = CredentialsConfig.Instance.AMTUserName;
            }

            if (null != CredentialsConfig.Instance.AMTPassword)
            {
                m_AMTPassword = CredentialsConfig.Instance.AMTPassword;
            }
        }
        /// <summary>
        /// Initialize information use for dicovery
        /// </summary>
        public void InitializeScanProperty()
        {
            // This initial instance is discarded, because checkSnmpSuccessfulConfiguration assigns
            // the out parameter.
            SnmpProperties tempSnmpCfg = new SnmpProperties();
            // The parameterless constructor leaves m_prop null, so calling this on such an
            // instance does nothing.
            if(m_prop == null) { return; }

            if (m_prop.Contains("SNMPEnabled"))
            {
                // Boolean.Parse accepts "true" or "false" in any letter case; any other text
                // throws a FormatException out of the constructor.
                m_isSnmpEnabled = Boolean.Parse((String)m_prop["SNMPEnabled"]);
            }
            // If the key is absent the flag keeps its default of false, so SNMP is skipped.
            if (!m_isSnmpEnabled)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("SNMP is not enabled. Return from InitializingScanProperty.");
                return;
            }
            if (m_prop.Contains("SNMPDiscoveryConfig"))
            {
                // The presence check uses the literal key and the read uses
                // Keys.SNMP_DISCOVERYCONFIG, so both must name the same entry for the cast to find
                // the list.
                List<SnmpDiscoveryConfig> snmpDiscoveryConfigTemp = (List<SnmpDiscoveryConfig>)(m_prop[Keys.SNMP_DISCOVERYCONFIG]);
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("Number of discoveryconfig found: [{0}]", snmpDiscoveryConfigTemp.Count);
                List<SnmpDiscoveryConfig> snmpDiscoveryConfigList = new List<SnmpDiscoveryConfig>();

                // These three passes reorder the profiles by version, v3 first, then v2, then v1.
                // For example, [v1 A, v3 B, v2 C] becomes [B, C, A]. A profile whose Version is
                // not "1", "2" or "3" is dropped.
                foreach (SnmpDiscoveryConfig snmpDiscoveryConfigTempElement in snmpDiscoveryConfigTemp.ToArray())
                {
                    if (snmpDiscoveryConfigTempElement.Version == "3")
                    {
                        snmpDiscoveryConfigList.Add(snmpDiscoveryConfigTempElement);
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("v3 username sorted  : [{0}]", snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3UserName);
                    }
                }
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("Number of v3 discoveryconfig found: [{0}]", snmpDiscoveryConfigList.Count);

                foreach (SnmpDiscoveryConfig snmpDiscoveryConfigTempElement in snmpDiscoveryConfigTemp.ToArray())
                {
                    if (snmpDiscoveryConfigTempElement.Version == "2")
                    {
                        snmpDiscoveryConfigList.Add(snmpDiscoveryConfigTempElement);
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("v2 Community sorted  : [{0}]", "****");
                    }
                }
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("Number of v2+v3 discoveryconfig found: [{0}]", snmpDiscoveryConfigList.Count);

                foreach (SnmpDiscoveryConfig snmpDiscoveryConfigTempElement in snmpDiscoveryConfigTemp.ToArray())
                {
                    if (snmpDiscoveryConfigTempElement.Version == "1")
                    {
                        snmpDiscoveryConfigList.Add(snmpDiscoveryConfigTempElement);
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("v1 Community sorted  : [{0}]", "****");
                    }
                }
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("Number of v1+v2+v3 discoveryconfig found: [{0}]", snmpDiscoveryConfigList.Count);


                // Profiles are tested in the sorted order, and the first that passes the check
                // ends the loop. If none pass, snmpCfg keeps the values of the last profile tried,
                // with validProperties false.
                if (snmpDiscoveryConfigTemp.Count > 0)
                {
                    foreach (SnmpDiscoveryConfig snmpDiscoveryConfigTempElement in snmpDiscoveryConfigList.ToArray())
                    {
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("snmpDiscoveryConfig.Version: {0}", snmpDiscoveryConfigTempElement.Version);

                        if (snmpDiscoveryConfigTempElement.Version == "3")
                        {
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("Preparing to check ProfileID: [{0}] ProfileName[{1}]"
                                    , snmpDiscoveryConfigTempElement.ID, snmpDiscoveryConfigTempElement.Name);

                            // The v3 settings are copied field by field into the shared snmpCfg.
                            // Fields of both the v3 block and the v1/v2 block live on the same
                            // object, so values from earlier attempts remain until they are
                            // overwritten.
                            snmpCfg.v3.snmpV3UserName = snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3UserName;
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3UserName: [{0}]", snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3UserName);

                            snmpCfg.v3.snmpContextName = snmpDiscoveryConfigTempElement.snmpV3Properties.snmpContextName;
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpContextName: [{0}]", snmpDiscoveryConfigTempElement.snmpV3Properties.snmpContextName);

                            snmpCfg.v3.snmpV3AuthType = snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3AuthType;
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3AuthType: [{0}]", snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3AuthType);

                            snmpCfg.v3.snmpV3AuthPassword = snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3AuthPassword;

                            snmpCfg.v3.snmpV3EncryptionType = snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3EncryptionType;
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3EncryptionType: [{0}]", snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3EncryptionType);

                            snmpCfg.v3.snmpV3EncryptionPassword = snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3EncryptionPassword;

                            snmpCfg.v3.snmpV3Port = snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3Port;
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3Port: [{0}]", snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3Port);

                            snmpCfg.v3.snmpV3Retry = snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3Retry;
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3Retry: [{0}]", snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3Retry);

                            snmpCfg.v3.snmpV3Timeout = snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3Timeout;
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3Timeout: [{0}]", snmpDiscoveryConfigTempElement.snmpV3Properties.snmpV3Timeout);

                            // On success the tested copy replaces snmpCfg. The Version and
                            // validProperties values set on the old object just before are
                            // therefore not carried over.
                            if (checkSnmpSuccessfulConfiguration(3, snmpCfg, out tempSnmpCfg))
                            {
                                logger.InfoFormat("Found successful snmpv3 context [{0}] user [{1}]", tempSnmpCfg.v3.snmpContextName, tempSnmpCfg.v3.snmpV3UserName);
                                logger.InfoFormat("                 Profile ID [{0}] ProfileName [{1}]", snmpDiscoveryConfigTempElement.ID, snmpDiscoveryConfigTempElement.Name);

                                snmpCfg.SNMPVersion = "3";
                                snmpCfg.validProperties = true;
                                snmpCfg = tempSnmpCfg;
                                break;
                            }
                            // Marks the failed attempt so that, if the loop ends without a
                            // success, snmpCfg is flagged invalid.
                            snmpCfg.validProperties = false;
                        }
                        else if (snmpDiscoveryConfigTempElement.Version == "1" || snmpDiscoveryConfigTempElement.Version == "2")
                        {
                            // Version "1" profiles are also tested with the argument 2. The
                            // version string itself is copied into SNMPVersion.
                            snmpCfg.SNMPCommunity = snmpDiscoveryConfigTempElement.snmpV1V2Properties.SNMPCommunity;
                            snmpCfg.SNMPPort = snmpDiscoveryConfigTempElement.snmpV1V2Properties.SNMPPort;
                            snmpCfg.SNMPRetry = snmpDiscoveryConfigTempElement.snmpV1V2Properties.SNMPRetry;
                            snmpCfg.SNMPVersion = snmpDiscoveryConfigTempElement.Version;
                            snmpCfg.SNMPTimeout = snmpDiscoveryConfigTempElement.snmpV1V2Properties.SNMPTimeout;

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("Preparing to check ProfileID: [{0}] ProfileName[{1}]"
                                    , snmpDiscoveryConfigTempElement.ID, snmpDiscoveryConfigTempElement.Name);
                                logger.DebugFormat("snmpV1V2Properties.SNMPCommunity: [{0}]", "****");

                                logger.DebugFormat("snmpV1V2Properties.SNMPPort: [{0}]", snmpDiscoveryConfigTempElement.snmpV1V2Properties.SNMPPort);

                                logger.DebugFormat("snmpV1V2Properties.SNMPRetry: [{0}]", snmpDiscoveryConfigTempElement.snmpV1V2Properties.SNMPRetry);

                                logger.DebugFormat("snmpCfg.SNMPVersion: [{0}]", snmpCfg.SNMPVersion);
                                logger.DebugFormat("SNMP Version: [{0}]", snmpDiscoveryConfigTempElement.Version);

                                logger.DebugFormat("snmpCfg.SNMPTimeout: [{0}]", snmpCfg.SNMPTimeout);
                            }

                            //checking Successful SnmpConfiguration
                            if (checkSnmpSuccessfulConfiguration(2, snmpCfg, out tempSnmpCfg))
                            {
                                logger.InfoFormat("Found successful snmpv1/2 version [{0}] community [{1}] SNMPPort[{2}]", tempSnmpCfg.SNMPVersion, "****", tempSnmpCfg.SNMPPort);
                                logger.InfoFormat("                 Profile ID [{0}] ProfileName [{1}]", snmpDiscoveryConfigTempElement.ID, snmpDiscoveryConfigTempElement.Name);

                                snmpCfg.SNMPVersion = snmpDiscoveryConfigTempElement.Version;
                                snmpCfg.validProperties = true;
                                snmpCfg = tempSnmpCfg;
                                break;
                            }
                            snmpCfg.validProperties = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps an authentication name from the profile to the SNMP library's enum, ignoring case.
        /// "md5" gives MD5 and "sha1" gives SHA1, while null, "none" and any other text, such as
        /// "SHA-256", give None.
        /// </summary>
        public SolarWinds.Net.SNMP.SNMPAuth checkAuthType(string authType)
        {
            if (authType != null)
            {
                if (authType.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    return SolarWinds.Net.SNMP.SNMPAuth.None;
                }

                else if (authType.Equals("MD5", StringComparison.OrdinalIgnoreCase))
                {
                    return SolarWinds.Net.SNMP.SNMPAuth.MD5;
                }

                else if (authType.Equals("SHA1", StringComparison.OrdinalIgnoreCase))
                {
                    return SolarWinds.Net.SNMP.SNMPAuth.SHA1;
                }

                else
                {
                    return SolarWinds.Net.SNMP.SNMPAuth.None;
                }
            }

            return SolarWinds.Net.SNMP.SNMPAuth.None;
        }

        /// <summary>
        /// Maps an encryption name to the library's privacy enum, ignoring case. The names include
        /// a space: "aes 128" gives AES128, but "AES128" and null give None.
        /// </summary>
        public SolarWinds.Net.SNMP.SNMPPriv checkEncryptType(string encryptionType)
        {
            if (encryptionType != null)
            {
                if (encryptionType.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    return SolarWinds.Net.SNMP.SNMPPriv.None;
                }
                else if (encryptionType.Equals("DES 56", StringComparison.OrdinalIgnoreCase))
                {
                    return SolarWinds.Net.SNMP.SNMPPriv.DES;
                }
                else if (encryptionType.Equals("AES 128", StringComparison.OrdinalIgnoreCase))
                {
                    return SolarWinds.Net.SNMP.SNMPPriv.AES128;
                }
                else if (encryptionType.Equals("AES 192", StringComparison.OrdinalIgnoreCase))
                {
                    return SolarWinds.Net.SNMP.SNMPPriv.AES192;
                }
                else if (encryptionType.Equals("AES 256", StringComparison.OrdinalIgnoreCase))
                {
                    return SolarWinds.Net.SNMP.SNMPPriv.AES256;
                }
                else
                {
                    return SolarWinds.Net.SNMP.SNMPPriv.None;
                }
            }

            return SolarWinds.Net.SNMP.SNMPPriv.None;
        }


        /// <summary>
        /// Chooses the security level from the two type names. An authentication type of "none"
        /// gives NoAuthNoPriv whatever the encryption is. Otherwise an encryption type of "none"
        /// gives AuthNoPriv, and anything else gives AuthPriv. Both strings must be non-null,
        /// because ToLower is called on them.
        /// </summary>
        public SolarWinds.Net.SNMP.SNMPv3SecurityOption authPrivToUse(SNMPV3Properties v3)
        {
            // Each branch below assigns the value again, so this starting value is never the one
            // returned.
            SolarWinds.Net.SNMP.SNMPv3SecurityOption secOption = SolarWinds.Net.SNMP.SNMPv3SecurityOption.AuthPriv;
            if (v3.snmpV3AuthType.ToLower().Equals("none"))
            {
                secOption = SolarWinds.Net.SNMP.SNMPv3SecurityOption.NoAuthNoPriv;
            }
            else if (v3.snmpV3EncryptionType.ToLower().Equals("none"))
            {
                secOption = SolarWinds.Net.SNMP.SNMPv3SecurityOption.AuthNoPriv;
            }
            else
            {
                secOption = SolarWinds.Net.SNMP.SNMPv3SecurityOption.AuthPriv;
            }

            return secOption;
        }
        #endregion // method...
    }
}
