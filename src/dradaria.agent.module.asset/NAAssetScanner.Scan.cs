using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.util;
using dradaria.agent.probe;
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.Security.Cryptography;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.ncentralassettag;

namespace dradaria.agent.module.asset {
    public partial class NAAssetScanner
    {
        public object Scan(object obj) {

            RunDiscoveryPrecheck();
            if (logger.IsDebugEnabled) {
                logger.DebugFormat("{0} Scan started, the thread is {1}", (object)this.m_ScanIP, (object)this.m_workItemInfo.ThreadName);
            }

            bool flag = false;
            this.isEsx = false;
            this.isMacOrLinuxDevice = false;

            try
            {
                SystemEnclosureSerialNumber = string.Empty;

                SerialNumberHelper = string.Empty;


                this.m_start = DateTime.Now;
                flag = this.ScanDevice();
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("{0} Scan for IP {1}", (object)this.m_ScanIP, flag ? (object)"succeeded" : (object)"failed");
                }
            
                if (flag)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} Scan started populating result", (object)this.m_ScanIP);
                    }
                    this.tCims = new List<T_CimData>();
                    string[] strArray = new string[37]
            {
              "DetectVmWare",
              "PopulateComputerSystem",
              "PopulateOperatingSystem",
              "PopulateNetworkConfiguration",
              "PopulateProcessor",
              "PopulateApplication",
              "PopulateFoldershare",
              "PopulateDotNetVersion",
              "PopulateMappedDrive",
              "PopulatePagefile",
              "PopulatePatchOther",
              "PopulateVideoController",
              "PopulateMediaAccessDevice",
              "PopulateLogicalDevice",
              "PopulateService",
              "PopulateBattery",
              "PopulateMotherBoard",
              "PopulateUSBDevices",
              "PopulatePrinters",
              "PopulateRAID",
              "PopulateDellRAIDControllerBattery",
              "PopulateInterface",
              "PopulateVMware",
              "PopulateMIB",
              "PopulatePorts",
              "PopulateBackupInfo",
              "PopulateBIOS",
              "PopulateServerFeature",
              "PopulatePhyEntity",
              "PopulateCUCM",
              "PopulateTeamViewer",
              "PopulateSQLInstances",
              "PopulateHyperVGuests",
              "PopulateApplicationPool",
              "PopulateWebService",
              "PopulateSNMPDiscoverySuccess",
                "PreCheckData"
            };
                foreach (string name in strArray)
                {
                    MethodInfo method = typeof(NAAssetScanner).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, (Binder)null, Type.EmptyTypes, (ParameterModifier[])null);
                    if (method != (MethodInfo)null)
                    {
                        this.m_workItemInfo.ExecutionTimestamp = DateTime.Now;
                        method.Invoke((object)this, (object[])null);
                    }
                    if (method == (MethodInfo)null && logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Can't find reflected method '{0}' by name to execute", (object)name);
                    }
                }
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Scan finished populating result", (object)this.m_ScanIP);
                }
            }
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("WMI query returned as {0}", (object)this.wmiScanStatus);
            }

            if (flag && NAScanEngineStatus.Succeeded == this.wmiScanStatus)
                    {
                    WNetConnection wnetconn = null;
                    try
                    {
                        logger.InfoFormat($"WMI query is Successful checking for Registry and WMI Asset Tag values");

                        if (CheckNcentralTagWMI(out tagValueWMI))
                        {
                            logger.DebugFormat("Ncentral Asset WMI value [{0}] ", (object)tagValueWMI);
                        }
                        if (CheckNcentralTagReg(out tagValueReg))
                        {
                            logger.DebugFormat("Ncentral Asset Registry value [{0}] ", (object)tagValueReg);
                        }

                        if (!string.IsNullOrEmpty(tagValueWMI) && (tagValueWMI.Trim().Length == 52))
                        {
                            logger.InfoFormat($"Passing WMI value as extra details");
                            this.tKeyValuePairs = new List<T_KeyValuePair>();
                            T_KeyValuePair keaPair = new T_KeyValuePair();
                            keaPair.Key = "NcentralTag";
                            keaPair.Value = tagValueWMI.Trim();
                            this.tKeyValuePairs.Add(keaPair);                    
                        }
                        else if(!string.IsNullOrEmpty(tagValueReg) && (tagValueReg.Trim().Length == 52))
                        {
                            logger.InfoFormat($"Passing Registry value as extra details");
                            this.tKeyValuePairs = new List<T_KeyValuePair>();
                            T_KeyValuePair keaPair = new T_KeyValuePair();
                            keaPair.Key = "NcentralTag";
                            keaPair.Value = tagValueReg.Trim();
                            this.tKeyValuePairs.Add(keaPair);                     
                        }
                        else
                        {
                            // trying to retrieve the remote file
                            
                            logger.DebugFormat($"Ncentral Tag Not found in WMI or Registry trying to retrieve the File Tag");
                            logger.DebugFormat($"Ncentral Tag Trying to parse the location for Asset Tag");
                            parseLocSuccessed = this.ParseFileLocation(out wnetconn);

                            try
                            {
                                logger.DebugFormat("Checking branovikFolderPath [[{0}]", (object)branovikFolderPath);

                                if (!string.IsNullOrEmpty(branovikFolderPath))
                                {
                                    if (wnetconn != null)
                                    {
                                        wnetconn.Connect();
                                    }
                                    logger.DebugFormat("branovikFolderPath is [{0}] ", (object)branovikFolderPath);
                                    logger.DebugFormat("Targetpath is [{0}] ", (object)targetPath);

                                    string tempFldr = Utility.GetTempFolder();
                                Thread thrd = new Thread(new ParameterizedThreadStart(this.CopyNcentralTag));

                                thrd.Name = "CopyNcentralTag";
                                thrd.Start(wnetconn);

                                bool didComplete = thrd.Join(new TimeSpan(0, 2, 0));

                                try
                                    {
                                        if (!didComplete)
                                        {
                                        logger.DebugFormat($"copy Ncentral Tag remotely Timed out aborting the thread");
                                        thrd.Abort();
                                        }
                                }
                                catch (Exception ex)
                                    {
                                        logger.ErrorFormat("copy Ncentral Tag thread aborted {0}", (object)ex);
                                    }


                                    if (wnetconn != null)
                                    {
                                        wnetconn.Dispose();
                                        wnetconn = null;

                                    }

                                    string tagPath = Path.Combine(tempFldr, m_ipaddr.ToString() + ".xml");
                                    if (File.Exists(tagPath))
                                    {
                                        this.ReadXMLTag(tagPath, "/NcentralAsset", "NcentralAssetTag", out tagValueFile);
                                        logger.DebugFormat($"Deleting the File");
                                        FileIOHelper.Delete(tagPath, logger);
                                    }
                                    if (!string.IsNullOrEmpty(tagValueFile) && (tagValueFile.Trim().Length == 52))
                                    {
                                        logger.InfoFormat($"Passing File value as extra details");

                                        this.tKeyValuePairs = new List<T_KeyValuePair>();
                                        T_KeyValuePair keaPair = new T_KeyValuePair();
                                        keaPair.Key = "NcentralTag";
                                        keaPair.Value = tagValueFile.Trim();
                                        this.tKeyValuePairs.Add(keaPair);
                                    }
                                    else
                                    {
                                        logger.InfoFormat($"Ncentral Asset tagValueFile is empty or corrupted");
                                    }
                                }
                                else
                                {
                                    logger.DebugFormat($"Couldn't get Asset Tag file branovikFolder path is null or empty");
                                }
                            }

                            catch(Exception ex)
                            {
                                logger.ErrorFormat("Exception occurred during Ncentral File Tag Check {0} ", (object)ex);
                            }
                        }

                        logger.DebugFormat($"Checking if probe tagging is enabled");
                        if (m_prop.Contains("NcentralAssetTaggingEnabled"))
                        {
                            try
                            {
                                logger.DebugFormat($"Property NcentralAssetTaggingEnabled Found parsing... ");
                                m_isProbeTaggingEnabled = bool.Parse((string)m_prop["NcentralAssetTaggingEnabled"]);
                                logger.DebugFormat("m_isProbeTaggingEnabled is [{0}]", (object)m_isProbeTaggingEnabled);
                            }
                            catch(Exception ex)
                            {
                                logger.ErrorFormat("Error parsing NcentralAssetTaggingEnabled {0}", (object)ex);
                                m_isProbeTaggingEnabled = false;
                            }
                        }
                        else
                        {
                            logger.ErrorFormat($"NcentralAssetTaggingEnabled was not found");
                        m_isProbeTaggingEnabled = false;
                        }
                    try
                    {
                        if (m_isProbeTaggingEnabled)
                        {
                            logger.DebugFormat($"Checking if probe tagging is required");
                            bool taggingRequiredWMI = false;
                            bool taggingRequiredRegistry = false;
                            string UUID = "";
                            CheckTagRequired(tagValueWMI, out taggingRequiredWMI, tagValueReg, out taggingRequiredRegistry, tagValueFile, out UUID);

                            logger.DebugFormat("UUID is [{0}]", (object)UUID);
                            logger.DebugFormat("New WMI tagging is required is      [{0}]", (object)taggingRequiredWMI);
                            logger.DebugFormat("New Registry tagging is required is [{0}]", (object)taggingRequiredRegistry);

                            Dictionary<string, string> inputData = new Dictionary<string, string>();
                            Dictionary<string, string> tagresult = new Dictionary<string, string>();
                            if (taggingRequiredWMI)
                                inputData.Add("wmi", UUID);
                            if (taggingRequiredRegistry)
                                inputData.Add("registry", UUID);

                            string tagWMI = "";
                            string tagRegistry = "";
                            if (taggingRequiredWMI || taggingRequiredRegistry)
                            {
                                using (NcentralAssetTagRemote NCAsset = new NcentralAssetTagRemote(logger, m_wmiUserName,
                                            m_wmiPassword,
                                            m_ipaddr.ToString()))
                                {
                                    tagresult = NCAsset.CreateNcentralAssetTagRemote(inputData, true);
                                }

                                tagresult.TryGetValue("wmi", out tagWMI);
                                tagWMI = string.IsNullOrEmpty(tagWMI) ? string.Empty : tagWMI.Trim();

                                tagresult.TryGetValue("registry", out tagRegistry);
                                tagRegistry = string.IsNullOrEmpty(tagRegistry) ? string.Empty : tagRegistry.Trim();
                            }
                            else
                            {
                                logger.DebugFormat($"Probe Tagging isn't required");
                            }

                            if (taggingRequiredWMI)
                            {
                                if (!string.IsNullOrEmpty(tagWMI))
                                {
                                    logger.DebugFormat("tagWMI was successful [{0}]", (object)tagWMI);
                                    if (this.tKeyValuePairs == null)
                                    {
                                        logger.InfoFormat("Passing WMI value as extra details after tagging by Probe");
                                        this.tKeyValuePairs = new List<T_KeyValuePair>();
                                        T_KeyValuePair keaPair = new T_KeyValuePair();
                                        keaPair.Key = "NcentralTag";
                                        keaPair.Value = tagWMI;
                                        this.tKeyValuePairs.Add(keaPair);
                                    }
                                }
                                else
                                {
                                    logger.DebugFormat($"tagWMI was not successful");
                                }
                            }

                            if (taggingRequiredRegistry)
                            {
                                if (!string.IsNullOrEmpty(tagRegistry))
                                {
                                    logger.DebugFormat("tagRegistry was successful [{0}]", (object)tagRegistry);
                                    if (this.tKeyValuePairs == null)
                                    {
                                        logger.InfoFormat("Passing Registry value as extra details after tagging by Probe");
                                        this.tKeyValuePairs = new List<T_KeyValuePair>();
                                        T_KeyValuePair keaPair = new T_KeyValuePair();
                                        keaPair.Key = "NcentralTag";
                                        keaPair.Value = tagRegistry;
                                        this.tKeyValuePairs.Add(keaPair);
                                    }
                                }
                                else
                                {
                                    logger.DebugFormat($"tagRegistry was not successful");
                                }
                            }
                        }
                        else
                        {
                            logger.DebugFormat($"Probe tagging isn't enabled skipping the , probe tag functions ,device is agent or probe tagging is set to false");
                        }
                    }
                    catch(Exception ex)
                    {
                        logger.ErrorFormat("Exception occurred during probe tagging{0} ", (object)ex);
                    }
                        try
                        {
                            logger.DebugFormat($"Trying to Retrieve Agent Appliance ID from ApplainceConfig agent folder");
                            if (!parseLocSuccessed || wnetconn == null)
                            {
                                this.ParseFileLocation(out wnetconn);
                            }

                            if (!string.IsNullOrEmpty(this.agentFolder))
                            {
                                if (wnetconn != null)
                                {
                                    wnetconn.Connect();
                                }

                                string tempFldr = Utility.GetTempFolder();
                                Thread thrd = new Thread(new ParameterizedThreadStart(this.CopyApplianceConfig));
                                thrd.Name = "CopyApplianceConfig";
                                thrd.Start(wnetconn);

                                bool didComplete = thrd.Join(new TimeSpan(0, 2, 0));

                                try
                                {
                                    if (!didComplete)
                                    {
                                        logger.DebugFormat($"copy Apppliace Config remotely Timed out aborting the thread");
                                        thrd.Abort();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.DebugFormat("thread aborted {0}", (object)ex);
                                }
                                if (wnetconn != null)
                                {
                                    wnetconn.Dispose();
                                    wnetconn = null;

                                }

                                string ApplianceConfigPath = Path.Combine(tempFldr, m_ipaddr.ToString() + "_ApplianceConfig.xml");
                                string ApplianceID = string.Empty;
                                if (File.Exists(ApplianceConfigPath))
                                {
                                    this.ReadXMLTag(ApplianceConfigPath, "/ApplianceConfig", "ApplianceID", out ApplianceID);
                                    logger.DebugFormat($"Deleting the File");
                                    FileIOHelper.Delete(ApplianceConfigPath, logger);
                                }

                                logger.DebugFormat("Appliance ID is [{0}]", (object)ApplianceID);
                                if (!string.IsNullOrEmpty(ApplianceID))
                                {

                                    logger.InfoFormat($"Passing Appliance ID as extra details");
                                    if (this.tKeyValuePairs == null)
                                    {
                                        this.tKeyValuePairs = new List<T_KeyValuePair>();
                                    }
                                    T_KeyValuePair keaPair = new T_KeyValuePair();
                                    keaPair.Key = "Appliance ID";
                                    keaPair.Value = ApplianceID;
                                    this.tKeyValuePairs.Add(keaPair);
                                }
                                else
                                {
                                    logger.WarnFormat("ApplainceID returned null or empty from [{0}]", (object)m_ipaddr.ToString());
                                }
                            }
                            else
                            {
                                logger.WarnFormat("Agent folder not Found [{0}]", (object)this.agentFolder);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.DebugFormat("Exception occurred during Appliance ID check {0} ", (object)ex);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.DebugFormat("Exception occurred during tag, check tag or check appliance config {0} ", (object)ex);
                    }

                }

            if (flag && !isMacOrLinuxDevice && NAScanEngineStatus.Succeeded != this.wmiScanStatus)
                    {
                        logger.DebugFormat($"Trying to access admin$ as last attempt to get NcentralTag");
                        string adminPath = "";
                        string tagadmin = "";
                        adminPath = @"\\" + m_ipaddr.ToString() + @"\ADMIN$\";
                        logger.DebugFormat("TargetPath is using agent [{0}] ", (object)adminPath);
                        WNetConnection notWMIRemoteConnection = new WNetConnection(m_wmiUserName, m_wmiPassword, this.targetPath);
                        try
                        {
                            string tempPath = "Temp";
                            string targetFile = @"NcentralAsset.xml";

                            Thread thrd = new Thread(new ParameterizedThreadStart(this.CopyAdminShareTag));
                            thrd.Name = "copyAdminShareTagThread";
                            thrd.Start(notWMIRemoteConnection);

                            bool didComplete = thrd.Join(new TimeSpan(0, 2, 0));

                            if (!didComplete)
                            {
                                logger.DebugFormat($"copy Ncentral Tag remotely Timed out aborting the thread");
                                thrd.Abort();
                            }

                            if (notWMIRemoteConnection != null)
                            {
                                notWMIRemoteConnection.Dispose();
                                notWMIRemoteConnection = null;

                            }
                            string orginalFileTagPath = targetPath + tempPath + @"\" + targetFile;
                            string tempFldr = Utility.GetTempFolder();
                            string newTagFilePath = Path.Combine(tempFldr, m_ipaddr.ToString() + ".xml");

                            logger.DebugFormat("File copied from [{0}] to [{1}] ", (object)orginalFileTagPath, (object)newTagFilePath);
                            if (File.Exists(newTagFilePath))
                            {
                                this.ReadXMLTag(newTagFilePath, "/NcentralAsset", "NcentralAssetTag", out tagadmin);
                                logger.DebugFormat($"Deleting the File");
                                FileIOHelper.Delete(newTagFilePath, logger);
                            }

                            logger.DebugFormat("Ncetral asset Tag under Admin Share value is [{0}] ", (object)tagadmin);
                            logger.DebugFormat("Asset Tag from windows Temp is [{0}] ", (object)tagadmin);

                            if (!string.IsNullOrEmpty(tagadmin) && (tagadmin.Trim().Length == 52))
                            {
                                if (this.tKeyValuePairs == null)
                                {
                                    this.tKeyValuePairs = new List<T_KeyValuePair>();
                                    T_KeyValuePair keaPair = new T_KeyValuePair();
                                    keaPair.Key = "NcentralTag";
                                    keaPair.Value = tagadmin.Trim();
                                    this.tKeyValuePairs.Add(keaPair);
                                }
                                else
                                {
                                    T_KeyValuePair keaPair = new T_KeyValuePair();
                                    keaPair.Key = "NcentralTag";
                                    keaPair.Value = tagadmin.Trim();
                                    this.tKeyValuePairs.Insert(0, keaPair);
                                }

                                logger.DebugFormat("adding Asset Tag to Key Value pairs count is [{0}] ", (object)this.tKeyValuePairs.Count);
                            }
                        }

                        catch (Exception ex)
                        {
                            if (notWMIRemoteConnection != null)
                            {
                                notWMIRemoteConnection.Dispose();
                                notWMIRemoteConnection = null;
                            }
                            logger.DebugFormat("Exception during copy from shared admin  {0} ", (object)ex);

                        }
                }
            }
            catch (ThreadAbortException ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} Scan: ThreadAbortException {1}", (object)this.m_ScanIP, (object)ex);
                }
                Thread.ResetAbort();
                this.tCims = new List<T_CimData>();
                this.StopScanner();
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} Scan: Exception ({1})", (object)this.m_ScanIP, (object)ex.ToString());
                }
                flag = false;
            }
            if (this.scanCompleteHandler != null)
            {
                NAAssetScannerCompleteEventArgs e = new NAAssetScannerCompleteEventArgs(this.m_ipaddr, flag ? "ok" : "nok");
                this.scanCompleteHandler.Invoke(this, e);
            }
            if (this.m_Timer != null)
            {
                try
                {
                    this.m_Timer.Dispose();
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("{0} Scan: Exception Caught calling dispose on m_Timer: ({1})", (object)this.m_ScanIP, (object)ex.Message);
                    }
                }
            }
            return (object)true;
        }

        public bool ScanSNMP()
        {
            bool flag = false;
            try
            {
                this.m_start = DateTime.Now;
                this.TrySNMP();
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("SNMP scan for IP: {0} Status:  {1}", (object)this.m_ScanIP, (object)this.snmpStatus.ToString());
                }

                if (NAScanEngineStatus.Succeeded == this.snmpStatus)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} Scan started populating result", (object)this.m_ScanIP);
                    }
                    flag = true;
                    this.tCims = new List<T_CimData>();
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPApplication isn't supported", (object)this.m_ScanIP);
                    this.PopulateSNMPLD();
                    this.PopulateSNMPMAD();
                    this.PopulateSNMPProcessor();
                    this.PopulateSNMPService();
                    this.PopulateOperatingSystem();
                    this.PopulateRAID();
                    this.PopulateDellRAIDControllerBattery();
                    this.PopulateInterface();
                    this.PopulateMIB();
                    this.PopulateCUCM();
                    this.PopulatePhyEntity();
                    this.PopulateSNMPDiscoverySuccess();

                    List<Dictionary<string, string>> AdapterInfoTalbe = new List<Dictionary<string, string>>();
                    List<Dictionary<string, string>> IPConfigurationTalbe = new List<Dictionary<string, string>>();

                    if (this.PopulateSNMPNetwork(ref AdapterInfoTalbe, ref IPConfigurationTalbe))
                    {
                        this.CompletePopulateNetwork(AdapterInfoTalbe, IPConfigurationTalbe);
                    }

                    Dictionary<string, string> area = new Dictionary<string, string>();
                    
                    this.PopulateSNMPComputer(ref area);
                    CimHelper.AddCimDataTable(this.tCims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, area);

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} Scan finished populating result", (object)this.m_ScanIP);
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} Scan: ThreadAbortException {1}", (object)this.m_ScanIP, (object)ex);
                }
                Thread.ResetAbort();
                this.tCims = new List<T_CimData>();
                this.StopScanner();
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} Scan: Exception ({1})", (object)this.m_ScanIP, (object)ex.ToString());
                }
                flag = false;
            }

            return flag;
        }

        private void DetectVmWare()
        {
            bool flag = false;
            try
            {
                if (dradaria.agent.framework.DiscoveryConfig.Instance.DisableSNMPForVMware)
                {
                    flag = true;
                }
            }
            catch (Exception ex)
            {

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("Config for DiscoveryConfig.Instance.DisableSNMPForVMware was not available. Agent was not upgrated.", (object)ex.Message);
                }
            }

            try
            {
                if (flag)
                {
                    VMwareCredentals vMwareCredentals = this.IsVMwareEnabled();
                    if ((object)vMwareCredentals != null)
                    {
                        NAVMwareProbe navMwareProbe = new NAVMwareProbe(this.m_ipaddr.ToString(), (IConnectionInfoProvider)vMwareCredentals);
                        bool flag2 = navMwareProbe.IsVmware();
                        if (flag2 && !navMwareProbe.IsVCenter)
                        {
                            this.isEsx = true;
                            this.m_isSnmpEnabled = false;
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat(" ** NOTE ** Setting SNMP to false for IP: {0} because this device is ESX box.", (object)this.m_ScanIP);
                            }
                        }
                    }
                }
                else if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat(" ** NOTE ** SNMP for VMware is enabled as per discovery config.", new object[0]);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR Failed to check if box is ESX for IP: {0} Error: {1} ", (object)this.m_ScanIP, (object)ex.Message);
                }
            }
        }
    }
}
