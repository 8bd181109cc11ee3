/*
 * Locates one device at m_ipaddr by trying discovery methods in a fixed order and reads asset-tag
 * and install-folder data from the WMI results. ScanDevice checks TCP port 135 and runs WMI; if
 * that fails it falls back to NetBIOS, SNMP, ping, an SSH port check and tryVMWare, stopping at
 * the first that succeeds. Each Try* method records its outcome in its own status field and adds a
 * token to m_history. CheckNcentralTagWMI, CheckNcentralTagReg and the two install-folder checks
 * all read wmiResults, so they only find data after the WMI step of ScanDevice has filled it.
 * ParseFileLocation sets branovikFolderPath, agentFolder, targetPath and a WNetConnection, and the
 * Copy* methods and CheckNcentralTagFile read those to copy XML files into the temp folder under a
 * name built from the IP.
 */
using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.module.common;
using dradaria.agent.probe;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Permissions;


namespace dradaria.agent.module.asset
{
    public partial class NAAssetScanner
    {
        #region worker methods

        #region scan private helper methods
        /// <summary>
        /// Returns true as soon as one method detects the device, so later methods run only when
        /// earlier ones fail. A false result means every step in the chain failed or was skipped.
        /// Only a WMI success returns before wmiScanStatus is set to Failed.
        /// </summary>
        private bool ScanDevice()
        {
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0} Scan start locating the device", m_ScanIP);
            }

            // Re-arms m_Timer to fire once after m_MaxLiveTime with period 0, so the live-time
            // limit is counted from the start of locating rather than from when the timer was
            // created.
            if (m_Timer != null)
            {
                m_Timer.Change(m_MaxLiveTime, 0);
            }

            // While the agent is unloading, the scanner is stopped and the device is reported as
            // not found without any probe being sent.
            if (StatusMachine.Instance.Status == AgentStatus.Unloading)
            {
                StopScanner();
                return false;
            }
            //test wmi port first, since it's guaranteed that WMI port should be open or
            //something's wrong with the network settings.
            //
            portProbe = new NAPortProbe();
            // m_history collects one space-separated token per step attempted. For example, a run
            // that fails WMI and then succeeds on NetBIOS leaves "wmi_port wmi_scan Net_scan ".
            m_history += "wmi_port ";
            // When port 135 is closed, the WMI scan is skipped and control goes straight to the
            // fallback chain.
            if (!portProbe.TCPScan(m_ipaddr, 135))
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} WMI port not accessible", m_ScanIP);
                }
            }
            else
            {
                //now try wmi scan, with provided username and password
                m_history += "wmi_scan ";
                // For a local address this connection keeps its default fields, and only the probe
                // flag differs.
                WMIConnection wmiConnection = new WMIConnection();

                // A local target gets NAWmiProbe(false) and no credentials. A remote target gets
                // NAWmiProbe(true) and the stored WMI user name, password and IP string as host
                // name.
                if (NADnsProbe.IsLocal(m_ipaddr))
                {
                    wmiProbe = new NAWmiProbe(false);
                    // don't need to set a new connection since executed locally 
                }
                else
                {
                    wmiProbe = new NAWmiProbe(true);
                    wmiConnection.UserName = m_wmiUserName;
                    wmiConnection.Password = m_wmiPassword;
                    wmiConnection.HostName = m_ipaddr.ToString();
                }

                // On success, wmiResults is filled through ref. The tag and folder helpers below
                // later read this dictionary.
                if (wmiProbe.Scan(wmiConnection, m_ipaddr, ref wmiResults))
                {
                    wmiScanStatus = NAScanEngineStatus.Succeeded;
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} wmi scan succeeded", m_ScanIP);
                    }
                    // discover the HYPER-V NameSpace
                    m_hyperVNameSpace = wmiProbe.getDiscoveredHyperVNameSpace();
                    // Returning here skips every fallback probe, so m_NetBIOS, snmpStatus, m_Ping
                    // and m_VMWare are not updated by this run.
                    return true;
                }
                else
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} wmi scan failed", m_ScanIP);
                    }
                }
            }
            //backup schemes if WMI failed
            wmiScanStatus = NAScanEngineStatus.Failed;


            // The fallback order is NetBIOS, SNMP, ping, SSH port and then tryVMWare. Each step's
            // result field is compared with Succeeded right after the call.
            TryNetBios();
            if (NAScanEngineStatus.Succeeded == m_NetBIOS)
            {
                return true;
            }

            // If SNMP is disabled, TrySNMP sets snmpStatus to Failed without probing, so the chain
            // moves straight on to ping.
            TrySNMP();
            if (NAScanEngineStatus.Succeeded == snmpStatus)
            {
                return true;
            }


            TryPing();
            if (NAScanEngineStatus.Succeeded == m_Ping)
            {
                return true;
            }



            // The SSH step only checks whether TCP port 22 accepts a connection. It reuses the
            // port probe created before the WMI check and adds no token to m_history.
            bool isSSHPort = false;
            // An exception from the port probe is logged and treated the same as a closed port, so
            // isSSHPort stays false.
            try
            {
                // Test for SSH port
                if (portProbe.TCPScan(m_ipaddr, 22))
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} SSH port accessible", m_ScanIP);
                    }
                    isSSHPort = true;
                }
                else
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} SSH port not accessible", m_ScanIP);
                    }
                }
            }
            catch (System.Exception ex)
            {
                logger.ErrorFormat("{0} error scaning SSH port using TCP port scan {1}", m_ScanIP, ex);
            }
            if (isSSHPort)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Device detected using SSH port scan", m_ScanIP);
                }
                return true;
            }

            // tryVMWare leaves m_VMWare unchanged when no credentials are configured or an
            // exception is caught. In those cases this comparison sees whatever value the field
            // already held.
            tryVMWare();
            if (NAScanEngineStatus.Succeeded == m_VMWare)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the NetBIOS probe, writing its data into nbtResults through ref and its outcome
        /// into m_NetBIOS.
        /// </summary>
        private void TryNetBios()
        {
            // Unlike ScanDevice, this does not return after StopScanner, so the NetBIOS probe
            // still runs during unloading. TrySNMP, TrySNMPIntMib, TryPing, TryBackups and
            // tryVMWare use the same pattern.
            if (StatusMachine.Instance.Status == AgentStatus.Unloading)
            {
                StopScanner();
            }

            m_history += "Net_scan ";
            nbtProbe = new NANetBIOSProbe();
            if (nbtProbe.AssetScan(m_ipaddr, ref nbtResults))
            {
                m_NetBIOS = NAScanEngineStatus.Succeeded;
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} NetBIOS scan succeeded", m_ScanIP);
                }
                return;

            }

            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0} NetBIOS scan failed", m_ScanIP);
            }
            // Failed is written explicitly, so a value left over from an earlier scan cannot make
            // ScanDevice's check pass.
            m_NetBIOS = NAScanEngineStatus.Failed;

        }

        /// <summary>
        /// Runs SNMP only when m_isSnmpEnabled is set. After InitialTest passes, it collects both
        /// asset and IMR query results into a fresh snmpResults dictionary.
        /// </summary>
        private void TrySNMP()
        {
            // The disabled path returns before the unloading check and before adding to m_history,
            // so no snmp_scan token appears for it.
            if (!m_isSnmpEnabled)
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat(" TrySNMP() is false for IP: {0}", m_ScanIP);
                }
                snmpStatus = NAScanEngineStatus.Failed;
                return;
            }

            if (StatusMachine.Instance.Status == AgentStatus.Unloading)
            {
                StopScanner();
            }

            m_history += "snmp_scan ";
            // A new probe is built on every call from m_ipaddr, snmpCfg and m_miboids, replacing
            // the one kept in snmpProbe.
            snmpProbe = new NASnmpProbe(m_ipaddr, snmpCfg, m_miboids);
            // InitialTest gates the rest. If it fails, no queries are sent and snmpResults keeps
            // its earlier contents.
            if (snmpProbe.InitialTest())
            {
                // A new dictionary replaces the old one before querying, so results from a
                // previous SNMP run are not mixed in.
                snmpResults = new Dictionary<NASnmpProbe.SNMPQueries, ArrayList>();
                // ScanAsset and ScanIMR write into the same dictionary, each presumably under its
                // own SNMPQueries keys.
                snmpProbe.ScanAsset(ref snmpResults);
                snmpProbe.ScanIMR(ref snmpResults);
                snmpStatus = NAScanEngineStatus.Succeeded;
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} SNMP succeeded", m_ScanIP);
                }
                return;
            }
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0} SNMP failed", m_ScanIP);
            }
            snmpStatus = NAScanEngineStatus.Failed;

        }

        /// <summary>
        /// Does the same as TrySNMP but runs only ScanIMR and does not check m_isSnmpEnabled. It
        /// shares snmpProbe, snmpResults and snmpStatus with TrySNMP, so whichever of the two runs
        /// last decides their values.
        /// </summary>
        private void TrySNMPIntMib()
        {
            if (StatusMachine.Instance.Status == AgentStatus.Unloading)
            {
                StopScanner();
            }

            m_history += "snmp_scanIM ";
            snmpProbe = new NASnmpProbe(m_ipaddr, snmpCfg, m_miboids);
            if (snmpProbe.InitialTest())
            {
                snmpResults = new Dictionary<NASnmpProbe.SNMPQueries, ArrayList>();
                // Only IMR results are collected here, so snmpResults holds no asset-query entries
                // after this call.
                snmpProbe.ScanIMR(ref snmpResults);
                snmpStatus = NAScanEngineStatus.Succeeded;
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} SNMP succeeded", m_ScanIP);
                }
                return;
            }
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0} SNMP failed", m_ScanIP);
            }
            snmpStatus = NAScanEngineStatus.Failed;

        }

        /// <summary>
        /// Runs the ping probe, writing its data into pingResults through ref and its outcome into
        /// m_Ping. Failure explicitly sets Failed.
        /// </summary>
        private void TryPing()
        {
            if (StatusMachine.Instance.Status == AgentStatus.Unloading)
            {
                StopScanner();
            }

            m_history += "ping_scan ";
            pingProbe = new NAPingProbe();
            if (pingProbe.AssetScan(m_ipaddr, ref pingResults))
            {
                m_Ping = NAScanEngineStatus.Succeeded;
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} ping scan succeeded", m_ScanIP);
                }
                return;

            }

            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0} ping scan failed", m_ScanIP);
            }
            m_Ping = NAScanEngineStatus.Failed;

        }


        /// <summary>
        /// Runs the enabled backup discoveries for this IP, using settings from m_prop. It returns
        /// true if at least one of them completes without an exception. A failure in one does not
        /// stop the other.
        /// </summary>
        private bool TryBackups()
        {
            if (StatusMachine.Instance.Status == AgentStatus.Unloading)
            {
                StopScanner();
            }

            m_history += "backups_scan ";

            // Defaults apply when m_prop lacks the matching keys: port 4411 and empty user name
            // and password.
            int xaPort = 4411;
            String xaUsername = String.Empty;
            String xaPassword = String.Empty;
            bool hasBackupDetails = false;
            //Asigra Related
            if (m_prop.ContainsKey(Keys.ASIGRA_DISCO_PORT))
            {
                // int.Parse sits outside any try block here, so a non-numeric port value throws a
                // FormatException out of TryBackups.
                xaPort = int.Parse((String)m_prop[Keys.ASIGRA_DISCO_PORT]);
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0}: XAPORT: {1}", m_ScanIP, xaPort);
                }
            }
            if (m_prop.ContainsKey(Keys.ASIGRA_DISCO_USERNAME))
            {
                xaUsername = (String)m_prop[Keys.ASIGRA_DISCO_USERNAME];
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0}: XAUSERNAME: {1}", m_ScanIP, xaUsername);
                }
            }
            // The password value itself is never logged, only the fact that it was received.
            if (m_prop.ContainsKey(Keys.ASIGRA_DISCO_PASSWORD))
            {
                xaPassword = (String)m_prop[Keys.ASIGRA_DISCO_PASSWORD];
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0}: XAPASSWORD received", m_ScanIP);
                }
            }

            // The XA probe is built even when XA discovery is not enabled. It is only used inside
            // the enabled branch.
            asigra_backupProbe = new NABackupProbe(xaPort, xaUsername, xaPassword);
            // The flag is read with bool.Parse on the value's string form. "True" and "false" in
            // any casing work; any other text throws outside the try block.
            if (m_prop.ContainsKey(Keys.ASSET_DISCO_ASIGRA) && bool.Parse(m_prop[Keys.ASSET_DISCO_ASIGRA].ToString()))
            {
                // NAAssetMgr.XA_ENABLED is static, so once any scanner sees the flag it stays set
                // for every scanner in the process.
                if (!NAAssetMgr.XA_ENABLED)
                {
                    NAAssetMgr.XA_ENABLED = true;
                }
                try
                {
                    // DoXADisco writes into the shared backupResults collection. Any exception
                    // counts as failure and is logged only at debug level.
                    asigra_backupProbe.DoXADisco(m_ipaddr.ToString(), backupResults);
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} asigra scan succeeded", m_ScanIP);
                    }
                    // This is reached only if DoXADisco returned normally.
                    hasBackupDetails = true;
                }
                catch (Exception)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} asigra scan failed", m_ScanIP);
                    }
                }
            }

            // This uses the same bool.Parse rule as the XA flag and sets the static
            // NAAssetMgr.EXEC_ENABLED the same way.
            if (m_prop.ContainsKey(Keys.ASSET_DISCO_BACKUP_EXEC) && bool.Parse(m_prop[Keys.ASSET_DISCO_BACKUP_EXEC].ToString()))
            {
                if (!NAAssetMgr.EXEC_ENABLED)
                {
                    NAAssetMgr.EXEC_ENABLED = true;
                }
                try
                {
                    // All four settings are pulled from m_prop inside the try block, so a failure
                    // here is caught and logged with the other EXEC errors.
                    string execInstance = Utility.ExtractParameter(m_prop, Keys.EXEC_DISCO_INSTANCE);
                    string execAccount = Utility.ExtractParameter(m_prop, Keys.EXEC_DISCO_ACCOUNT);
                    string execPassword = Utility.ExtractParameter(m_prop, Keys.EXEC_DISCO_PASSWORD);
                    string execDatabase = Utility.ExtractParameter(m_prop, Keys.EXEC_DISCO_DB);
                    String ip = m_ipaddr.ToString();


                    // CreateBackupExecUser.Execute runs first, with the same account, password,
                    // instance and database that the discovery call then uses.
                    CreateBackupExecUser.Execute(logger, ip, execAccount, execPassword, execInstance, execDatabase);
                    // Each dictionary in the returned list is one dataset. Its count is logged
                    // below as "datasets found".
                    List<Dictionary<string, string>> lstbackupexec = BackupExecDiscovery.DoBackupExecDiscovery(logger, execInstance, execAccount, execPassword, execDatabase, ip);
                    // The list is stored under the EXEC key of backupResults, next to whatever
                    // DoXADisco added.
                    backupResults.Add(NABackupProbe.BACKUP_TYPES.EXEC, lstbackupexec);
                    hasBackupDetails = true;

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} BackupExec datasets found : {1}", m_ScanIP, lstbackupexec.Count);
                    }


                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} backup exec scan succeeded", m_ScanIP);
                    }

                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("{0} backup exec scan failed: Exception: {1}", m_ScanIP, e);
                    }
                }
            }
            // This is false when neither discovery is enabled, or when every enabled one threw.
            return hasBackupDetails;
        }


        /// <summary>
        /// Checks whether the address is the platform's hypervisor host through NAVMwareProbe,
        /// using credentials from IsVMwareEnabled. Null credentials mean that check is switched
        /// off.
        /// </summary>
        private void tryVMWare()
        {
            if (StatusMachine.Instance.Status == AgentStatus.Unloading)
            {
                StopScanner();
            }
            try
            {
                VMwareCredentals creds = IsVMwareEnabled();
                // With no credentials the method returns without touching m_VMWare and without
                // adding to m_history.
                if (creds == null)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} vmware not enabled, vmware scan skipped", m_ScanIP);
                    }
                    return;
                }

                NAVMwareProbe vmWareProbe = new NAVMwareProbe(m_ipaddr.ToString(), creds);
                // IsVmware decides the result. True sets m_VMWare to Succeeded and false sets it
                // to Failed.
                if (vmWareProbe.IsVmware())
                {
                    m_VMWare = NAScanEngineStatus.Succeeded;
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} vmware scan succeeded", m_ScanIP);
                    }
                    return;

                }
                else
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} vmware scan failed", m_ScanIP);
                    }
                    m_VMWare = NAScanEngineStatus.Failed;
                    return;
                }
            }
            catch (System.Exception e)
            {
                // An exception from creating or querying the probe is logged, and m_VMWare keeps
                // its previous value.
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} vmware scan failed: Exception: {1}", m_ScanIP, e);
                }
            }
        }

        /// <summary>
        /// Chooses the folder that holds the tag file, preferring the agent's install data over the
        /// probe's. For a remote device it also builds the admin-share root in targetPath and a
        /// WNetConnection using the WMI credentials. It returns true only when a branovik folder
        /// was found and no exception occurred.
        /// </summary>
        private bool ParseFileLocation(out WNetConnection wnetConnection)
        {
            // The connection stays null for a local device or when an exception stops parsing
            // early. Callers then copy from the local path.
            wnetConnection = null; //Set WNetConnection as null as this should be null to start with

            //If files are located in not the default Branovik Folder attempt to recover the path from the WMI Query and try again
            logger.DebugFormat("WMI query unsuccessful trying to get the Asset Tag from File");
            // The out arguments of the two checks below write straight into class fields.
            // branovikFolderAgent, agentFolder and driveAgent stay set for CopyApplianceConfig and
            // later calls.
            bool pathParseSuccessful = false;

            try
            {
                logger.DebugFormat("Parsing File location");

                //Probe or Agent could have been used to get the tag information.
                //Agent's folder information will take precedence over the probe's
                if (CheckAgentInstallFolder(out branovikFolderAgent, out agentFolder, out driveAgent))
                {
                    logger.DebugFormat("Agent Folder From Agent         [{0}] ", agentFolder);
                    logger.DebugFormat("N-able Folder From Agent        [{0}] ", branovikFolderAgent);
                    logger.DebugFormat("Drive of From Agent Folder      [{0}] ", driveAgent);
                }
                else
                {
                    logger.DebugFormat("Agent Folder parsing From Agent returned false ");
                }
                //check the probe folder
                if (CheckProbeInstallFolder(out branovikFolderProbe, out probeFolder, out driveProbe))
                {

                    logger.DebugFormat("Probe Folder From probe         [{0}] ", probeFolder);
                    logger.DebugFormat("N-able Folder Folder From Probe [{0}] ", branovikFolderProbe);
                    logger.DebugFormat("Drive of From Probe Folder      [{0}] ", driveProbe);
                }
                else
                {
                    logger.DebugFormat("Probe Folder parsing From probe returned false ");
                }


                // The agent result wins whenever it is non-empty, so the probe's folder is used
                // only as a fallback.
                if (!string.IsNullOrEmpty(branovikFolderAgent))
                {
                    branovikFolderPath = branovikFolderAgent;
                    pathParseSuccessful = true;
                }
                else if (!string.IsNullOrEmpty(branovikFolderProbe))
                {
                    branovikFolderPath = branovikFolderProbe;

                    pathParseSuccessful = true;
                }
                else
                {
                    logger.DebugFormat("Warning branovik folder was not found!, Canceling File tag Retrieval");
                    pathParseSuccessful = false;
                }

                //If the device is remote, make preperations to access the remote device.
                if (!NADnsProbe.IsLocal(m_ipaddr))
                {
                    // The remote branch runs even when no branovik folder was found, so
                    // wnetConnection can be created while the method returns false.
                    if (!string.IsNullOrEmpty(driveAgent))
                    {
                        targetPath = @"\\" + m_ipaddr.ToString() + @"\" + driveAgent + @"$";
                        logger.DebugFormat("TargetPath is using agent [{0}] ", targetPath);
                    }
                    else if (!string.IsNullOrEmpty(driveProbe))
                    {
                        targetPath = @"\\" + m_ipaddr.ToString() + @"\" + driveProbe + @"$";
                        logger.DebugFormat("TargetPath is using probe  [{0}] ", targetPath);
                    }
                    // The WNetConnection is created with the WMI user name and password for
                    // targetPath. The caller receives it through the out parameter.
                    wnetConnection = new WNetConnection(m_wmiUserName, m_wmiPassword, targetPath);
                }
                else
                {
                    logger.DebugFormat("probe discovery of local IP [{0}] ", m_ipaddr);
                }


            }
            catch (System.Exception e)
            {
                // Any exception makes the result false, whatever the earlier steps had set.
                logger.DebugFormat("Error Trying to Parse the location [{0}] ", e);
                pathParseSuccessful = false;
            }
            return pathParseSuccessful;
        }

        /// <summary>
        /// Returns the first WQL_NcentralAssetTag row whose Id trims to "1" and whose UUID trims to
        /// exactly 52 characters. The trimmed UUID is the tag. Rows that fail these tests are
        /// skipped.
        /// </summary>
        private bool CheckNcentralTagWMI(out string NcentralAssetTagWMI)
        {
            NcentralAssetTagWMI = string.Empty;
            try
            {
                // A missing wmiResults or missing key means WMI never produced this query, and the
                // result is false with an empty tag.
                if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_NcentralAssetTag))
                {
                    ArrayList list = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_NcentralAssetTag];
                    if (list != null)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_NcentralAssetTag({1})", m_ScanIP, list.Count);
                        }
                        // Each row is cast to NAProbeResults<string, string>. A row of another
                        // type throws, and the outer catch turns that into false.
                        foreach (NAProbeResults<string, string> row in list)
                        {
                            try
                            {
                                string WMI_Id = row["Id"];
                                string WMI_Uuid = row["UUID"];
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("WMI id=[{0}] and WMI NcentralAssetTag=[{1}]", WMI_Id, WMI_Uuid);
                                }
                                // Whitespace is trimmed before both tests. For example, Id " 1 "
                                // and a UUID of 52 characters plus a trailing space are accepted,
                                // while a 51-character UUID is skipped.
                                if (!string.IsNullOrEmpty(WMI_Uuid) && WMI_Uuid.Trim().Length == 52
                                && !string.IsNullOrEmpty(WMI_Id) && string.Equals("1", WMI_Id.Trim()))
                                {
                                    NcentralAssetTagWMI = WMI_Uuid.Trim();
                                    return true;
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("{0} PrepareData, CheckNcentralTagWMI, Exception: {1}", m_ScanIP, e.ToString());
                                }
                                // An exception on any row ends the whole search with false instead
                                // of moving on to the next row.
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData,General CheckNcentralTagWMI, Exception: {1}", m_ScanIP, e.ToString());
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Works like CheckNcentralTagWMI but reads the registry-based query, and the only test is
        /// the 52-character length of the trimmed NcentralAssetTag value.
        /// </summary>
        private bool CheckNcentralTagReg(out string NcentralAssetTagReg)
        {
            NcentralAssetTagReg = string.Empty;
            try
            {
                if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.REG_NcentralAssetTag))
                {
                    ArrayList list = wmiResults[NAWmiProbe.WMI_QUERIES.REG_NcentralAssetTag];
                    if (list != null)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.REG_NcentralAssetTag({1})", m_ScanIP, list.Count);
                        }
                        foreach (NAProbeResults<string, string> row in list)
                        {
                            try
                            {
                                string REG_Uuid = row["NcentralAssetTag"];
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Registry and Registry NcentralAssetTag=[{0}]", REG_Uuid);
                                }
                                // The first row that passes returns. A row with an empty or
                                // wrongly sized value is skipped and the loop goes on.
                                if (!string.IsNullOrEmpty(REG_Uuid) && REG_Uuid.Trim().Length == 52)
                                {
                                    NcentralAssetTagReg = REG_Uuid.Trim();
                                    return true;
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("{0} PrepareData, CheckNcentralTagReg, Exception: {1}", m_ScanIP, e.ToString());
                                }
                                // As in the WMI check, an exception on one row stops the search
                                // and returns false.
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData,General CheckNcentralTagReg, Exception: {1}", m_ScanIP, e.ToString());
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Takes the first agent-location row with a non-empty WorkingDir, which holds a path that
        /// includes the file name. The first GetParent gives agentFolder, the next gives
        /// branovikFolder, and drive is the first character of the path root.
        /// </summary>
        private bool CheckAgentInstallFolder(out string branovikFolder, out string agentFolder, out string drive)
        {
            agentFolder = string.Empty;
            branovikFolder = string.Empty;
            drive = string.Empty;
            try
            {
                // Without this query result the method returns false with all three outputs empty.
                // ParseFileLocation then falls back to the probe's values.
                if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.REG_NcTag_AgentFileLocation))
                {
                    ArrayList list = wmiResults[NAWmiProbe.WMI_QUERIES.REG_NcTag_AgentFileLocation];
                    if (list != null)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.REG_NcTag_AgentFileLocation({1})", m_ScanIP, list.Count);
                        }
                        foreach (NAProbeResults<string, string> row in list)
                        {
                            try
                            {

                                string pathToCheckAgent = row["WorkingDir"]; // "WorkingDir" contains the full folder path including file name
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Full folder Path=[{0}]", pathToCheckAgent);
                                    //[Service\Working_Dir] is a round about way of getting the path that saves AD asset tag
                                    //Hence we need to add a partial path for the file to be accessed.
                                }
                                // Rows with an empty WorkingDir are skipped. The first non-empty
                                // one decides the result, and later rows are never read.
                                if (!string.IsNullOrEmpty(pathToCheckAgent))
                                {
                                    // Get the parent folder address.
                                    DirectoryInfo parentDir = null;
                                    parentDir = GetParent(pathToCheckAgent);

                                    if (parentDir != null)
                                    {
                                        // The first character of the path root is taken as the
                                        // drive. For example, D:\Work\Agent\bin\agent.exe gives
                                        // root D:\ and drive "D".
                                        drive = System.IO.Path.GetPathRoot(pathToCheckAgent).Substring(0, 1);
                                        agentFolder = parentDir.FullName;
                                        // The second GetParent climbs one more level from
                                        // agentFolder to reach the branovik folder.
                                        parentDir = GetParent(parentDir.FullName);
                                    }

                                    if (parentDir != null)
                                    {
                                        branovikFolder = parentDir.FullName;
                                    }
                                    // True is returned once a non-empty path was seen, even if
                                    // GetParent gave null and the outputs stayed empty.
                                    // ParseFileLocation therefore checks the folder strings rather
                                    // than this result.
                                    return true;
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("{0} PrepareData, CheckAgentInstallFolder, Exception: {1}", m_ScanIP, e.ToString());
                                }
                                // An exception here, for example from Substring on an empty path
                                // root, returns false. Outputs set before the exception keep their
                                // values.
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData,General CheckAgentInstallFolder, Exception: {1}", m_ScanIP, e.ToString());
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Mirrors CheckAgentInstallFolder for the probe-location query, filling probeFolder,
        /// branovikFolder and drive from the first non-empty WorkingDir. The same rules apply on
        /// empty paths and exceptions.
        /// </summary>
        private bool CheckProbeInstallFolder(out string branovikFolder, out string probeFolder, out string drive)
        {
            probeFolder = string.Empty;
            branovikFolder = string.Empty;
            drive = string.Empty;
            try
            {
                if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.REG_NcTag_ProbeFileLocation))
                {
                    ArrayList list = wmiResults[NAWmiProbe.WMI_QUERIES.REG_NcTag_ProbeFileLocation];
                    if (list != null)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.REG_NcTag_ProbeFileLocation({1})", m_ScanIP, list.Count);
                        }
                        foreach (NAProbeResults<string, string> row in list)
                        {
                            try
                            {
                                string pathToCheckProbe = row["WorkingDir"];// "WorkingDir" contains the full folder path including file name
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Full folder Path=[{0}]", pathToCheckProbe);
                                    //[Service\Working_Dir] is a round about way of getting the path that saves AD asset tag
                                    //Hence we need to add a partial path for the file to be accessed. 
                                }
                                if (!string.IsNullOrEmpty(pathToCheckProbe))
                                {
                                    // Get the parent folder address.
                                    DirectoryInfo parentDir = null;
                                    parentDir = GetParent(pathToCheckProbe);

                                    if (parentDir != null)
                                    {
                                        drive = System.IO.Path.GetPathRoot(pathToCheckProbe).Substring(0, 1);
                                        probeFolder = parentDir.FullName;

                                        parentDir = GetParent(parentDir.FullName);
                                    }

                                    if (parentDir != null)
                                    {
                                        branovikFolder = parentDir.FullName;
                                    }
                                    // As in the agent check, true only means a non-empty path was
                                    // found. The folder outputs may still be empty.
                                    return true;
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("{0} PrepareData, CheckProbeInstallFolder, Exception: {1}", m_ScanIP, e.ToString());
                                }
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData,General CheckAgentInstallFolder, Exception: {1}", m_ScanIP, e.ToString());
                }
                return false;
            }
            return false;
        }


        /// <summary>
        /// Copies fileName from branovikFolder to &lt;temp&gt;\&lt;IP&gt;.xml and reads the
        /// NcentralAssetTag value under /NcentralAsset into fileValue, then deletes the copy. With
        /// a connection it copies through targetPath; with none it copies from the full local path.
        /// It returns true whenever the copy exists, even if ReadXMLTag left fileValue empty.
        /// </summary>
        private bool CheckNcentralTagFile(WNetConnection m_wnetConnection, string targetPath, string branovikFolder, string fileName, string IP, out string fileValue)
        {
            bool isValueFound = false;
            fileValue = string.Empty;
            // Every call for the same IP uses the same temp file name, <IP>.xml, which
            // CopyNcentralTag and CopyAdminShareTag also write to.
            string tempFolder = Utility.GetTempFolder();
            string filelocationcopyfrom = string.Empty;
            logger.DebugFormat("File name is [{0}] ", fileName);
            string filelocationfull = Path.Combine(branovikFolder, fileName);

            logger.DebugFormat("filelocationfull to be  copied from is [{0}] ", filelocationfull);
            // The drive root is stripped so that the remainder can go under the admin share. For
            // example, C:\Prog\X\NcentralAsset.xml has root C:\ of length 3, leaving
            // Prog\X\NcentralAsset.xml.
            filelocationcopyfrom = filelocationfull.Substring(Path.GetPathRoot(filelocationfull).Length);
            logger.DebugFormat("filelocationfull to be  copied from , with drive info removed is [{0}] ", filelocationcopyfrom);
            if (!string.IsNullOrEmpty(filelocationcopyfrom))
            {

                // All leading backslashes and forward slashes are trimmed, so appending after
                // targetPath plus "\" never produces a doubled separator.
                if (filelocationcopyfrom.StartsWith("\\")
                    || filelocationcopyfrom.StartsWith("\\\\")
                    || filelocationcopyfrom.StartsWith("/")
                    || filelocationcopyfrom.StartsWith("//"))
                {
                    char[] trimmer = { '\\', '/' };
                    filelocationcopyfrom = filelocationcopyfrom.TrimStart(trimmer);
                }

                string filelocationcopyto = Path.Combine(tempFolder, IP + ".xml");
                logger.DebugFormat("Full Uri is [{0}] ", targetPath + "\\" + filelocationcopyfrom);
                logger.DebugFormat("filelocation copied to is [{0}] ", filelocationcopyto);
                if (!string.IsNullOrEmpty(filelocationcopyto))
                {
                    if (m_wnetConnection != null)
                    {
                        FileIOHelper.CopySimple(m_wnetConnection, (targetPath + "\\" + filelocationcopyfrom), filelocationcopyto, false);
                    }
                    else
                    {
                        // Without a connection, the original full path is copied on this machine,
                        // matching the local case in ParseFileLocation.
                        FileIOHelper.CopySimple(m_wnetConnection, filelocationfull, filelocationcopyto, false);
                    }


                    // The existence check is what decides the result. A copy that did not produce
                    // the file leaves isValueFound false.
                    if (File.Exists(filelocationcopyto))
                    {
                        // fileValue is filled by ReadXMLTag and is not checked for being empty
                        // before the method reports success.
                        ReadXMLTag(filelocationcopyto, "/NcentralAsset", "NcentralAssetTag", out fileValue);
                        logger.DebugFormat("Deleting the File");
                        FileIOHelper.Delete(filelocationcopyto, logger);
                        // The temp copy is deleted before the result is returned, so a later call
                        // for the same IP starts without it.
                        isValueFound = true;
                    }

                }
            }
            return isValueFound;
        }

        /// <summary>
        /// Copies NcentralAsset.xml from branovikFolderPath to &lt;temp&gt;\&lt;IP&gt;.xml without
        /// reading it. It depends on ParseFileLocation having set branovikFolderPath and
        /// targetPath, and any exception is only logged at debug level.
        /// </summary>
        private void CopyNcentralTag(object obj)
        {
            try
            {
                WNetConnection m_wnetConnection = null;
                // A null argument is allowed and selects the local copy path below. A non-null
                // value must be a WNetConnection, or the cast throws and is caught.
                if (obj != null) { m_wnetConnection = (WNetConnection)obj; }
                string fileName = "NcentralAsset.xml";
                string tempFolder = Utility.GetTempFolder();
                string filelocationcopyfrom = string.Empty;
                logger.DebugFormat("File name is [{0}] ", fileName);
                // If branovikFolderPath is null, Path.Combine throws, and the catch below only
                // logs it.
                string filelocationfull = Path.Combine(branovikFolderPath, fileName);
                logger.DebugFormat("filelocationfull to be  copied from is [{0}] ", filelocationfull);
                filelocationcopyfrom = filelocationfull.Substring(Path.GetPathRoot(filelocationfull).Length);
                logger.DebugFormat("filelocationfull to be  copied from , with drive info removed is [{0}] ", filelocationcopyfrom);
                if (!string.IsNullOrEmpty(filelocationcopyfrom))
                {

                    if (filelocationcopyfrom.StartsWith("\\")
                        || filelocationcopyfrom.StartsWith("\\\\")
                        || filelocationcopyfrom.StartsWith("/")
                        || filelocationcopyfrom.StartsWith("//"))
                    {
                        char[] trimmer = { '\\', '/' };
                        filelocationcopyfrom = filelocationcopyfrom.TrimStart(trimmer);
                    }

                    // This is the same destination name that CheckNcentralTagFile and
                    // CopyAdminShareTag use, so a later reader finds the tag in one place
                    // whichever method copied it.
                    string filelocationcopyto = Path.Combine(tempFolder, m_ipaddr.ToString() + ".xml");
                    logger.DebugFormat("Full Uri is [{0}] ", targetPath + "\\" + filelocationcopyfrom);
                    logger.DebugFormat("filelocation copied to is [{0}] ", filelocationcopyto);

                    if (!string.IsNullOrEmpty(filelocationcopyto))
                    {
                        if (m_wnetConnection != null)
                        {
                            logger.DebugFormat("m_wnetConnection isn't null");
                            FileIOHelper.CopySimple(m_wnetConnection, (targetPath + "\\" + filelocationcopyfrom), filelocationcopyto, false);
                        }
                        else
                        {
                            logger.DebugFormat("m_wnetConnection is null");
                            FileIOHelper.CopySimple(m_wnetConnection, filelocationfull, filelocationcopyto, false);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                logger.DebugFormat("Attempting to Access to Admin$ Failed [{0}] ", e);
            }
        }


        /// <summary>
        /// Copies ApplianceConfig.xml from the Config subfolder of agentFolder to
        /// &lt;temp&gt;\&lt;IP&gt;_ApplianceConfig.xml. It uses the same root-stripping and
        /// share-path rules as CopyNcentralTag.
        /// </summary>
        private void CopyApplianceConfig(object obj)
        {
            try
            {
                WNetConnection m_wnetConnection = null;
                if (obj != null) { m_wnetConnection = (WNetConnection)obj; }
                // agentFolder is the field set by CheckAgentInstallFolder, so only the agent's
                // location is used here, never the probe's.
                string folderName = agentFolder + "\\Config";
                string fileName = "ApplianceConfig.xml";
                string tempFolder = Utility.GetTempFolder();
                string filelocationcopyfrom = string.Empty;
                logger.DebugFormat("File name is [{0}] ", fileName);
                string filelocationfull = Path.Combine(folderName, fileName);
                logger.DebugFormat("filelocationfull to be  copied from is [{0}] ", filelocationfull);
                filelocationcopyfrom = filelocationfull.Substring(Path.GetPathRoot(filelocationfull).Length);
                logger.DebugFormat("filelocationfull to be  copied from , with drive info removed is [{0}] ", filelocationcopyfrom);
                if (!string.IsNullOrEmpty(filelocationcopyfrom))
                {
                    if (filelocationcopyfrom.StartsWith("\\")
                        || filelocationcopyfrom.StartsWith("\\\\")
                        || filelocationcopyfrom.StartsWith("/")
                        || filelocationcopyfrom.StartsWith("//"))
                    {
                        char[] trimmer = { '\\', '/' };
                        filelocationcopyfrom = filelocationcopyfrom.TrimStart(trimmer);
                    }

                    // The _ApplianceConfig suffix keeps this copy apart from the <IP>.xml tag file
                    // in the same temp folder.
                    string filelocationcopyto = Path.Combine(tempFolder, m_ipaddr.ToString() + "_ApplianceConfig.xml");
                    logger.DebugFormat("Full Uri is [{0}] ", targetPath + "\\" + filelocationcopyfrom);
                    logger.DebugFormat("filelocation copied to is [{0}] ", filelocationcopyto);

                    if (!string.IsNullOrEmpty(filelocationcopyto))
                    {
                        if (m_wnetConnection != null)
                        {
                            logger.DebugFormat("m_wnetConnection isn't null");
                            FileIOHelper.CopySimple(m_wnetConnection, (targetPath + "\\" + filelocationcopyfrom), filelocationcopyto, false);
                        }
                        else
                        {
                            logger.DebugFormat("m_wnetConnection is null");
                            FileIOHelper.CopySimple(m_wnetConnection, filelocationfull, filelocationcopyto, false);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                logger.DebugFormat("Attempting to Access to Ncenral Tag Failed [{0}] ", e);
            }
        }

        /// <summary>
        /// Copies NcentralAsset.xml from the Temp folder under the device's ADMIN$ share to
        /// &lt;temp&gt;\&lt;IP&gt;.xml. Unlike the other copy methods, it does not depend on any
        /// folder found through WMI.
        /// </summary>
        private void CopyAdminShareTag(object obj)
        {
            try
            {
                // A null argument passes this cast and is handed to CopySimple as null. Any other
                // type throws and is logged by the catch.
                WNetConnection m_wnetConnection = (WNetConnection)obj;

                string adminSharePath = "";
                string nablefolder = "Temp";
                string newFileName = "NcentralAsset.xml";
                logger.DebugFormat("Trying to access admin$ as last attempt to get NcentralTag");
                adminSharePath = @"\\" + m_ipaddr.ToString() + @"\ADMIN$\";

                string fileLocation = adminSharePath + nablefolder + @"\" + newFileName;
                string tempFolder = Utility.GetTempFolder();
                // This writes to the same <temp>\<IP>.xml name as CopyNcentralTag, so a successful
                // copy replaces or supplies the file that the tag reader expects.
                string newFileLocation = Path.Combine(tempFolder, m_ipaddr.ToString() + ".xml");
                logger.DebugFormat("File copied from [{0}] to [{1}] ", fileLocation, newFileLocation);
                FileIOHelper.CopySimple(m_wnetConnection, fileLocation, newFileLocation, false);

            }
            catch (System.Exception e)
            {
                logger.DebugFormat("Attempting to Access to Admin$ Failed [{0}] ", e);
            }
        }


        #endregion



        #endregion

    }
}
